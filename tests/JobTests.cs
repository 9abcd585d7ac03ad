/*
 * Integration tests that load the plugin into a simulated world, drive real keyboard, mouse and
 * gamepad controls through the input system, and check the stand's pose, hover text, drawn box and
 * ownership handling. WorldTest gives every test a fresh World; on dispose it releases every
 * button and runs three frames so the plugin sees nothing held, then destroys the world. Its
 * helpers turn a key or click into a tap, a wheel value into one frame of scroll, and compare
 * vectors and quaternions within a tolerance.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

// The plugin, its patches and the input devices are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StandTurn.Tests
{
  /// <summary>
  /// Each test loads the plugin into the example's world, as the example does, and tears it down.
  /// </summary>
  public abstract class WorldTest : IDisposable
  {
    protected World world = new World();

    public void Dispose()
    {
      // Releasing everything first keeps a key held by one test from leaking into the next test's
      // world.
      foreach (InputDevice device in InputSystem.devices) foreach (ButtonControl button in device.allControls.OfType<ButtonControl>()) button.Release();
      World.Frames(3);
      world.Destroy();
    }

    /// <summary>
    /// Joins every string GUI recorded as drawn, one per line; an empty result means the box is
    /// gone.
    /// </summary>
    protected static string Box { get { return string.Join("\n", GUI.Drawn); } }
    protected static void Tap(Key key) { World.Tap(Keyboard.current[key]); }
    protected static void Click() { World.Tap(Mouse.current.leftButton); }
    protected static void Scroll(float wheel) { Mouse.current.scroll.Set(new Vector2(0f, wheel)); World.Frames(1); }
    /// <summary>
    /// Hovering the stand and pressing a hotbar key starts a preview of that slot's item, slot one
    /// by default.
    /// </summary>
    protected void Preview(ItemStand stand, Key slot = Key.Digit1) { world.Player.m_hovering = stand.gameObject; Tap(slot); }
    /// <summary>
    /// Compares the stand's stored rotation with identity turned about fixed axis 0;
    /// SameOrientation accepts either quaternion sign.
    /// </summary>
    protected static bool Turned(ItemStand stand, float degrees) { return GameAccess.ReadRotation(stand).SameOrientation(FacingRotation.Identity.TurnFixed(0, degrees)); }
    protected static void Near(Vector3 expected, Vector3 actual) { Assert.True(Vector3.Distance(expected, actual) < 1e-4f, expected + " != " + actual); }
    /// <summary>
    /// An absolute dot product near 1 treats q and -q as equal, since both describe the same
    /// orientation.
    /// </summary>
    protected static void Near(Quaternion expected, Quaternion actual) { Assert.True(Math.Abs(expected.x * actual.x + expected.y * actual.y + expected.z * actual.z + expected.w * actual.w) > 0.99999f, expected.eulerAngles + " != " + actual.eulerAngles); }
  }

  public class JobTests : WorldTest
  {
    [Fact]
    public void LoadingBindsTheConfigPatchesTheGameAndAddsStandVisuals()
    {
      // The default world is destroyed so the plugin loads again with the config file already on
      // disk; the finally block deletes the file even if loading throws.
      world.Destroy();
      Directory.CreateDirectory("config");
      File.WriteAllText("config/com.soldevia.standturn.cfg", "[Controls]\nRotationStep = 30\n");
      try { world = new World(); } finally { File.Delete("config/com.soldevia.standturn.cfg"); }
      Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemStand), "UseItem")).Owners);
      Assert.True(world.Wall.GetComponent<StandVisual>() && world.Floor.GetComponent<StandVisual>());
      Preview(world.Wall);
      Scroll(1f);
      // One notch showing 30 proves the RotationStep from the file was read.
      Assert.Contains("X: 30°", Box);
    }

    [Fact]
    public void AttachPreviewsTheItemAndAttachesItInThePreviewedPose()
    {
      // A preview must not attach the item; its model is the first child of the attach point.
      Preview(world.Wall);
      Assert.False(world.Wall.HaveAttachment());
      Transform preview = world.Wall.m_attachOther.GetChild(0);
      Scroll(1f);
      // With no turn the visual sits at 45 about z, so one notch of 15 gives 60.
      Near(Quaternion.Euler(0f, 0f, 60f), preview.localRotation);
      foreach (Key key in new[] { Key.R, Key.F, Key.T, Key.G }) Tap(key);
      Scroll(1f);
      Tap(Key.R);
      Scroll(-1f);
      // The sequence ends at a stored turn of 90, which the visual shows as 45 + 90 = 135.
      Near(Quaternion.Euler(0f, 0f, 135f), preview.localRotation);
      Near(new Vector3(-0.1f, -0.05f, 0.05f), preview.localPosition);
      Click();
      // Unity's bool conversion is false for a destroyed object, so this proves the preview model
      // was removed.
      Assert.False(preview.gameObject);
      Assert.Equal("SwordIron".GetStableHashCode(), world.Wall.GetAttachedItem());
      Assert.False(world.Player.GetInventory().ContainsItem(world.Sword));
      Assert.True(Turned(world.Wall, 90f));
      // The stored offset is relative to the visual's base position, so it differs from the
      // visual's local position by that base.
      Near(new Vector3(0f, -0.05f, 0f), GameAccess.ReadOffset(world.Wall));
      Near(Quaternion.Euler(0f, 0f, 135f), GameAccess.Visual(world.Wall).transform.localRotation);
      Near(new Vector3(-0.1f, -0.05f, 0.05f), GameAccess.Visual(world.Wall).transform.localPosition);
    }

    [Fact]
    public void EditStoresTheNewPoseOnConfirmAndCancelKeepsTheOld()
    {
      Preview(world.Wall);
      Click();
      World.Frames(1);
      Transform visual = GameAccess.Visual(world.Wall).transform;
      // F8 opens an edit session on the already attached item.
      Tap(Key.F8);
      Scroll(1f);
      Near(Quaternion.Euler(0f, 0f, 60f), visual.localRotation);
      // Escape puts the visual back at 45 and leaves the stored turn at 0.
      Tap(Key.Escape);
      Near(Quaternion.Euler(0f, 0f, 45f), visual.localRotation);
      Assert.True(Turned(world.Wall, 0f));
      World.Frames(1);
      Tap(Key.F8);
      Scroll(-1f);
      Click();
      Near(Quaternion.Euler(0f, 0f, 30f), visual.localRotation);
      // One notch down stores -15, shown as 45 - 15 = 30.
      Assert.True(Turned(world.Wall, -15f));
    }

    [Fact]
    public void ConfirmOnAStandOwnedElsewhereCommitsWhenGrantedAndTimesOutAfterFiveSeconds()
    {
      // Clearing m_owner makes the stand owned elsewhere, so confirming must first request
      // ownership instead of writing the pose.
      GameAccess.View(world.Wall).m_owner = false;
      Preview(world.Wall);
      Click();
      Assert.True(GameAccess.View(world.Wall).m_ownRequested);
      Assert.False(world.Wall.HaveAttachment());
      // Granting ownership lets the pending confirm commit on the next frame.
      GameAccess.View(world.Wall).m_owner = true;
      World.Frames(1);
      Assert.True(world.Wall.HaveAttachment());

      World.Frames(2);
      GameAccess.View(world.Floor).m_owner = false;
      Preview(world.Floor, Key.Digit2);
      Tap(Key.F);
      Click();
      // After 240 frames the wait message is still drawn; ten frames later the request has timed
      // out, nothing is attached and the pose is untouched.
      World.Frames(240);
      Assert.Contains("Waiting for stand ownership", Box);
      World.Frames(10);
      Assert.Equal("", Box);
      Assert.False(world.Floor.HaveAttachment());
      Assert.True(Turned(world.Floor, 0f));
    }

    [Fact]
    public void SessionCapturesActionsButNotMovementUntilReleasedAndOneFrameMore()
    {
      // Reuses an existing gamepad or adds one, since devices outlive a single world.
      Gamepad pad = InputSystem.devices.OfType<Gamepad>().FirstOrDefault() ?? InputSystem.AddDevice<Gamepad>();
      ZInput.Initialize();
      Preview(world.Wall);
      Keyboard keys = Keyboard.current;
      // Movement controls (W, Space, south button, stick up) and action controls (E, 3, Q) are all
      // held during the session.
      foreach (ButtonControl button in new[] { keys[Key.W], keys[Key.Space], pad.buttonSouth, pad.leftStick.up, keys[Key.E], keys[Key.Digit3], keys[Key.Q] }) button.Press();
      Scroll(1f);
      // Movement still reaches the game while the session is open.
      Assert.True(ZInput.GetButton("Forward") && ZInput.GetButton("JoyJump") && pad.leftStick.up.isPressed && world.Player.m_jump);
      Assert.Equal(1f, Input.GetAxis("Vertical"));
      // Actions are masked at every level the game or a BepInEx shortcut could read them,
      // including held state, timers and the scroll wheel.
      Assert.False(ZInput.GetButtonDown("Use") || ZInput.GetButton("Hotbar3") || ZInput.instance.GetButtonDef("Use").Held || keys[Key.Q].isPressed || new KeyboardShortcut(Key.Q).IsPressed());
      Assert.Equal(0f, ZInput.GetButtonPressedTimer("Use"));
      Assert.Equal(float.MaxValue, ZInput.GetButtonLastPressedTimer("Use"));
      Assert.Equal(0f, ZInput.GetMouseScrollWheel());
      Assert.Equal(0f, Input.GetAxis("Mouse ScrollWheel"));
      world.Player.m_autoRun = true;
      // Attack, block and autorun requests passed to SetControls are dropped while actions are
      // blocked.
      world.Player.SetControls(Vector3.zero, true, true, false, false, true, true, false, false, false, true, false);
      Assert.False(world.Player.m_attack || world.Player.m_attackHold || world.Player.m_block || world.Player.m_autoRun);

      Tap(Key.Escape);
      // A click pressed right after Escape ends the session must still not turn into an attack.
      Mouse.current.leftButton.Press();
      World.Frames(1);
      Assert.False(world.Player.m_attack || world.Player.m_attackHold);
      // Blocking lasts until nothing is held: the release is seen on the first frame, the block
      // holds one frame more, and lifts on the third.
      foreach (ButtonControl button in new[] { keys[Key.Space], keys[Key.E], keys[Key.Digit3], keys[Key.Q], Mouse.current.leftButton }) button.Release();
      World.Frames(1);
      Assert.True(Plugin.BlockActions);
      World.Frames(1);
      Assert.True(Plugin.BlockActions);
      World.Frames(1);
      Assert.False(Plugin.BlockActions);
    }

    [Fact]
    public void HoverTextTellsWhatToPressOnSupportedStandsOutsideASession()
    {
      Assert.EndsWith("[Item Stand Rotation] Use an item hotbar key to preview", world.Wall.GetHoverText());
      // A stand with an unsupported prefab name gets only the plain text, with no hint.
      Assert.Equal("Item stand", World.Stand("itemstand_other", Vector3.zero, ItemStand.Orientation.WallAttached).GetHoverText());
      Preview(world.Wall);
      // The hint is hidden while a preview session is open; after attaching it switches to the
      // edit key.
      Assert.Equal("Item stand", world.Wall.GetHoverText());
      Click();
      Assert.EndsWith("[Item Stand Rotation] Edit: configured EditKey (F8 default)", world.Wall.GetHoverText());
    }

    [Fact]
    public void AStandEmptiedByItsOwnerResetsThePose()
    {
      Preview(world.Wall);
      Tap(Key.F);
      Tap(Key.G);
      Scroll(1f);
      Click();
      World.Frames(1);
      // E takes the item back; emptying the stand resets both the turn and the offset to zero.
      Tap(Key.E);
      Assert.False(world.Wall.HaveAttachment());
      Assert.Equal(world.Sword.m_dropPrefab, world.Player.GetInventory().GetItemAt(0).m_dropPrefab);
      Assert.True(Turned(world.Wall, 0f));
      Near(Vector3.zero, GameAccess.ReadOffset(world.Wall));
    }

    [Theory]
    [InlineData("pose")]
    [InlineData("reach")]
    [InlineData("menu")]
    [InlineData("focus")]
    public void SessionEndsWhenItCannotGoOn(string cause)
    {
      Preview(world.Wall);
      // Writing the angle key on the stand's ZDO changes the stored pose under the session; every
      // cause must close the box and remove the preview model within one frame.
      if (cause == "pose") GameAccess.View(world.Wall).GetZDO().Set(Plugin.AngleKey, 30f);
      if (cause == "reach") world.Player.transform.position = new Vector3(0f, 0f, -10f);
      if (cause == "menu") world.Player.m_menuOpen = true;
      if (cause == "focus") Engine.SetFocus(false);
      World.Frames(1);
      Assert.Equal("", Box);
      Assert.Equal(0, world.Wall.m_attachOther.childCount);
    }

    [Fact]
    public void DestroyingThePluginRemovesItsPatchesAndStandVisuals()
    {
      // Destroying the plugin's object must remove every patch owned by its Id and the StandVisual
      // components.
      UnityEngine.Object.Destroy(world.Plugin.gameObject);
      Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Id));
      Assert.False(world.Wall.GetComponent<StandVisual>());
      Preview(world.Wall);
      World.Frames(20);
      // With the plugin gone, a hotbar key on the stand attaches the item directly with no
      // preview.
      Assert.True(world.Wall.HaveAttachment());
    }
  }
}
