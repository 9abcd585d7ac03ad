/*
 * Lets a player turn, re-orient and offset the item shown on an item stand, and mutes other input
 * while that editing is active. Each stand's angle, facing, stand rotation and offset are read
 * from its networked ZDO and composed by GameAccess.Apply onto the visual item's transform. While
 * Plugin.BlockActions is set, Harmony postfixes and prefixes force button, key, shortcut, timer
 * and axis reads to false or zero, except movement controls and bindings allowed by InputCapture
 * or InputPolicy. InputCapture.Read raises a thread-static depth so that its own key queries are
 * not muted by those patches. AngleMath and FacingRotation hold the math: angles are wrapped into
 * [0,360), and quaternions are composed and normalized, falling back to identity.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace StandTurn
{
  internal static class GameAccess
  {
    /// <summary>
    /// Each private member is resolved by name once, when the class is first used, and the same
    /// accessor is then shared by every stand.
    /// </summary>
    internal static readonly AccessTools.FieldRef<ItemStand, ZNetView> View = AccessTools.FieldRefAccess<ItemStand, ZNetView>("m_nview");
    internal static readonly AccessTools.FieldRef<ItemStand, GameObject> Visual = AccessTools.FieldRefAccess<ItemStand, GameObject>("m_visualItem");
    internal static readonly AccessTools.FieldRef<ItemStand, ItemDrop.ItemData> QueuedItem = AccessTools.FieldRefAccess<ItemStand, ItemDrop.ItemData>("m_queuedItem");
    internal static readonly Func<ItemStand, ItemDrop.ItemData, bool> CanAttach = AccessTools.MethodDelegate<Func<ItemStand, ItemDrop.ItemData, bool>>(AccessTools.Method(typeof(ItemStand), "CanAttach"));
    internal static readonly Func<ItemStand, int> Orientation = AccessTools.MethodDelegate<Func<ItemStand, int>>(AccessTools.Method(typeof(ItemStand), "GetOrientation"));
    internal static readonly Action<ItemStand> UpdateAttach = AccessTools.MethodDelegate<Action<ItemStand>>(AccessTools.Method(typeof(ItemStand), "UpdateAttach"));
    internal static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    internal static readonly AccessTools.FieldRef<Player, float> MaxDistance = AccessTools.FieldRefAccess<Player, float>("m_maxInteractDistance");
    /// <summary>
    /// Passing true to Assembly.GetType makes a missing type throw during type initialization
    /// instead of returning null.
    /// </summary>
    private static readonly Type EquipmentVisualType = typeof(ItemStand).Assembly.GetType("IEquipmentVisual", true);

    /// <summary>
    /// Searches inactive children too and calls the component's Setup with the variant through
    /// reflection; if no child has the component, nothing happens.
    /// </summary>
    internal static void SetupEquipment(GameObject model, int variant)
    {
      Component visual = model.GetComponentInChildren(EquipmentVisualType, true);
      if (visual) EquipmentVisualType.GetMethod("Setup").Invoke(visual, new object[] { variant });
    }

    internal static bool Valid(ItemStand stand) { return stand && View(stand) && View(stand).IsValid(); }
    /// <summary>
    /// Only the two plain stand prefabs qualify, matched by object name after Unity's "(Clone)"
    /// suffix is removed; guardian-power stands and stands whose item cannot be removed are
    /// rejected.
    /// </summary>
    internal static bool Supported(ItemStand stand) { if (!Valid(stand) || stand.m_guardianPower || !stand.m_canBeRemoved) return false; string name = stand.gameObject.name.Replace("(Clone)", "").Trim(); return name == "itemstand" || name == "itemstandh"; }
    /// <summary>
    /// Any stored value is wrapped on read, e.g. -90 reads as 270 and NaN reads as 0.
    /// </summary>
    internal static float ReadAngle(ItemStand stand) { return AngleMath.Normalize(View(stand).GetZDO().GetFloat(Plugin.AngleKey, 0)); }
    internal static FacingRotation ReadFacing(ItemStand stand) { return ReadQuaternion(stand, Plugin.FacingKey); }
    internal static FacingRotation ReadRotation(ItemStand stand) { return ReadQuaternion(stand, Plugin.RotationKey); }
    internal static Vector3 ReadOffset(ItemStand stand) { Vector3 offset = View(stand).GetZDO().GetVec3(Plugin.OffsetKey, Vector3.zero); return new Vector3(PositionMath.Clean(offset.x), PositionMath.Clean(offset.y), PositionMath.Clean(offset.z)); }
    /// <summary>
    /// An absent key yields identity, and a zero-length stored value also normalizes to identity.
    /// </summary>
    private static FacingRotation ReadQuaternion(ItemStand stand, string key) { Quaternion value = View(stand).GetZDO().GetQuaternion(key, Quaternion.identity); return new FacingRotation(value.x, value.y, value.z, value.w).Normalized(); }
    internal static Quaternion ToQuaternion(FacingRotation facing) { FacingRotation value = facing.Normalized(); return new Quaternion(value.X, value.Y, value.Z, value.W); }

    /// <summary>
    /// Chooses the configured axis by orientation type, uses up when the configured vector is near
    /// zero, and converts it from the stand's space into the parent's local space, which is the
    /// same space as the target's localPosition.
    /// </summary>
    internal static Vector3 Axis(ItemStand stand, Transform parent)
    {
      Vector3 axis = stand.m_orientationType == ItemStand.Orientation.HorizontalTopOnly ? Plugin.Instance.HorizontalAxis.Value : Plugin.Instance.VerticalAxis.Value;
      if (axis.sqrMagnitude < 0.001f) axis = Vector3.up;
      return parent.InverseTransformDirection(stand.transform.TransformDirection(axis.normalized)).normalized;
    }

    /// <summary>
    /// The LookRotation arguments make the frame's local x map onto the axis and its local y onto
    /// the reference direction, because right equals up crossed with forward. That is why rotations
    /// about Vector3.right in frame space turn around the configured axis.
    /// </summary>
    internal static Quaternion RotationFrame(ItemStand stand, Transform parent)
    {
      Vector3 axis = Axis(stand, parent);
      Vector3 forwardAxis = stand.m_orientationType == ItemStand.Orientation.HorizontalTopOnly ? Vector3.forward : Vector3.up;
      Vector3 forward = parent.InverseTransformDirection(stand.transform.TransformDirection(forwardAxis));
      forward = Vector3.ProjectOnPlane(forward, axis);
      // When the reference direction is parallel to the axis, its projection vanishes, so the
      // stand's right and then its forward direction are tried instead.
      if (forward.sqrMagnitude < 0.001f) forward = Vector3.ProjectOnPlane(parent.InverseTransformDirection(stand.transform.right), axis);
      if (forward.sqrMagnitude < 0.001f) forward = Vector3.ProjectOnPlane(parent.InverseTransformDirection(stand.transform.forward), axis);
      return Quaternion.LookRotation(Vector3.Cross(axis, forward.normalized), forward.normalized);
    }

    /// <summary>
    /// Builds the same composition that Apply uses, but re-expressed relative to the mounting
    /// rotation, and returns it as Euler angles in degrees.
    /// </summary>
    internal static Vector3 DisplayAngles(ItemStand stand, Transform parent, Quaternion mounting, float angle, FacingRotation facing, FacingRotation standRotation)
    {
      Quaternion frame = Quaternion.Inverse(RotationFrame(stand, parent)) * mounting;
      return (ToQuaternion(standRotation) * Quaternion.AngleAxis(angle, Vector3.right) * frame * ToQuaternion(facing) * Quaternion.Inverse(frame)).eulerAngles;
    }

    /// <summary>
    /// Position is first turned about the axis by the radial angle and then by the stand rotation,
    /// which is conjugated into the frame so its x, y and z follow the axis frame. Facing is
    /// multiplied on the right, so it turns the item about its own local axes.
    /// </summary>
    internal static void Apply(Transform target, Vector3 position, Quaternion rotation, ItemStand stand, float angle, FacingRotation facing, FacingRotation standRotation, Vector3 offset)
    {
      Vector3 axis = Axis(stand, target.parent);
      Quaternion radial = Quaternion.AngleAxis(AngleMath.Normalize(angle), axis);
      Quaternion frame = RotationFrame(stand, target.parent);
      Quaternion fixedRotation = frame * ToQuaternion(standRotation) * Quaternion.Inverse(frame);
      // localPosition must be assigned before the offset is added, because the offset is added in
      // world space.
      target.localPosition = fixedRotation * (radial * position);
      // The offset is mapped through the frame and parent only, not through the radial or stand
      // rotation, so it stays fixed relative to the stand while the item spins. Its x component
      // runs along the axis.
      target.position += target.parent.TransformDirection(frame * offset);
      target.localRotation = fixedRotation * radial * rotation * ToQuaternion(facing);
    }
  }

  [HarmonyPatch]
  internal static class RawButtonPatch
  {
    /// <summary>
    /// Patching these three getters covers every Input System button query, including the game's
    /// own.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods() { foreach (string name in new[] { "isPressed", "wasPressedThisFrame", "wasReleasedThisFrame" }) yield return AccessTools.PropertyGetter(typeof(ButtonControl), name); }

    /// <summary>
    /// Priority.Last runs this after other postfixes, so the forced false is the final result.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ButtonControl __instance, ref bool __result)
    {
      // Movement bindings, and any control that sits under a stick, keep reporting normally.
      if (InputCapture.Blocking && !InputCapture.AllowsControl(__instance)) __result = false;
    }
  }

  internal static class InputCapture
  {
    /// <summary>
    /// A depth counter, rather than a flag, keeps nested reads correct; while it is above zero on
    /// this thread, Blocking is false.
    /// </summary>
    [ThreadStatic] private static int ownReadDepth;
    private static readonly HashSet<InputControl> locomotion = new HashSet<InputControl>();

    internal static bool Blocking { get { return ownReadDepth == 0 && Plugin.BlockActions; } }

    /// <summary>
    /// The set reflects the bindings as of the last call only. If ZInput does not exist yet, the
    /// set stays empty and only stick controls pass.
    /// </summary>
    internal static void RefreshBindings()
    {
      locomotion.Clear();
      if (ZInput.instance == null) return;
      foreach (string name in new[] { "Forward", "Backward", "Left", "Right", "Jump", "JoyJump" })
      {
        ZInput.ButtonDef button = ZInput.instance.GetButtonDef(name);
        if (button?.ButtonAction != null) foreach (InputControl control in button.ButtonAction.controls) locomotion.Add(control);
      }
    }

    internal static bool AllowsControl(InputControl control)
    {
      if (locomotion.Contains(control)) return true;
      // Walks up the control tree, so sub-buttons of a stick, such as its up or left direction,
      // are allowed.
      for (InputControl parent = control.parent; parent != null; parent = parent.parent) if (parent is StickControl) return true;
      return false;
    }

    internal struct Snapshot
    {
      internal bool Edit, Cancel, Confirm, Reset, Turn, CycleAxis, ToggleMode, Fine, OtherHeld;
      internal float Wheel;
    }

    internal static Snapshot Read(Key edit, Key turn, Key axis, Key mode)
    {
      // The increment is paired with the decrement in finally, so an exception inside cannot leave
      // input muted or unmuted.
      ownReadDepth++;
      try
      {
        Keyboard keyboard = Keyboard.current;
        Mouse mouse = Mouse.current;
        var snapshot = new Snapshot
        {
          Edit = keyboard != null && keyboard[edit].wasPressedThisFrame,
          Cancel = keyboard != null && keyboard.escapeKey.wasPressedThisFrame || mouse != null && mouse.rightButton.wasPressedThisFrame,
          Confirm = mouse != null && mouse.leftButton.wasPressedThisFrame,
          Reset = keyboard != null && keyboard.rKey.wasPressedThisFrame,
          Turn = keyboard != null && keyboard[turn].wasPressedThisFrame,
          CycleAxis = keyboard != null && keyboard[axis].wasPressedThisFrame,
          ToggleMode = keyboard != null && keyboard[mode].wasPressedThisFrame,
          Fine = keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed),
          Wheel = mouse == null ? 0f : mouse.scroll.ReadValue().y
        };
        // OtherHeld becomes true when any disallowed button on a keyboard, mouse or gamepad is
        // down. AnyKeyControl is skipped because it reads pressed whenever any key is down,
        // including allowed movement keys.
        foreach (InputDevice device in InputSystem.devices)
        {
          if (!(device is Keyboard || device is Mouse || device is Gamepad)) continue;
          foreach (InputControl control in device.allControls)
            if (control is ButtonControl button && !(button is AnyKeyControl) && !AllowsControl(button) && button.isPressed) snapshot.OtherHeld = true;
        }
        return snapshot;
      }
      finally { ownReadDepth--; }
    }
  }

  /// <summary>
  /// Gates input after an edit ends. Finish(10) blocks through frame 11 and waits for a release. If
  /// Poll(false, 15) then sees everything released, frames 15 and 16 stay blocked and frame 17 is
  /// free.
  /// </summary>
  internal sealed class InputReleaseGate
  {
    private bool waiting;
    private int throughFrame = -1;
    internal bool Blocks(int frame) { return waiting || frame <= throughFrame; }
    internal void Finish(int frame) { waiting = true; throughFrame = frame + 1; }
    internal void Poll(bool held, int frame) { if (!(waiting && !held)) return; waiting = false; throughFrame = frame + 1; }
  }

  [HarmonyPatch]
  internal static class ShortcutInputPatch
  {
    /// <summary>
    /// Collects the KeyboardShortcut queries plus bool-returning key and mouse queries on ZInput,
    /// UnityEngine.Input and every concrete IInputSystem in BepInEx's assembly. Methods without an
    /// IL body are skipped, and the GetButton names are taken from UnityEngine.Input only.
    /// </summary>
    internal static IEnumerable<MethodBase> Targets()
    {
      foreach (string name in new[] { nameof(KeyboardShortcut.IsDown), nameof(KeyboardShortcut.IsPressed), nameof(KeyboardShortcut.IsUp) }) yield return AccessTools.Method(typeof(KeyboardShortcut), name);
      var inputTypes = new List<Type> { typeof(ZInput), typeof(UnityEngine.Input) };
      foreach (Type type in typeof(BaseUnityPlugin).Assembly.GetTypes())
        if (!type.IsInterface && !type.IsAbstract && typeof(IInputSystem).IsAssignableFrom(type)) inputTypes.Add(type);
      foreach (Type type in inputTypes)
        foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly))
          if (method.ReturnType == typeof(bool) && method.GetMethodBody() != null &&
              (method.Name == "GetKey" || method.Name == "GetKeyDown" || method.Name == "GetKeyUp" ||
               method.Name == "GetMouseButton" || method.Name == "GetMouseButtonDown" || method.Name == "GetMouseButtonUp" ||
               (type == typeof(UnityEngine.Input) && (method.Name == nameof(UnityEngine.Input.GetButton) || method.Name == nameof(UnityEngine.Input.GetButtonDown) || method.Name == nameof(UnityEngine.Input.GetButtonUp)))))
            yield return method;
    }
    private static IEnumerable<MethodBase> TargetMethods() { return Targets(); }

    [HarmonyPriority(Priority.First)]
    private static bool Prefix(ref bool __result)
    {
      // When not blocking, the original runs untouched. Otherwise the original is skipped and the
      // result is false, and the last-priority postfix enforces false again after other patches.
      if (!InputCapture.Blocking) return true;
      __result = false;
      return false;
    }

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ref bool __result) { if (InputCapture.Blocking) __result = false; }
  }

  [HarmonyPatch]
  internal static class ButtonDefinitionPatch
  {
    private static IEnumerable<MethodBase> TargetMethods() { foreach (string name in new[] { "Held", "Pressed", "Released" }) yield return AccessTools.PropertyGetter(typeof(ZInput.ButtonDef), name); }

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ZInput.ButtonDef __instance, ref bool __result)
    {
      // This checks Plugin.BlockActions directly rather than Blocking, so disallowed actions stay
      // false even during InputCapture.Read.
      if (Plugin.BlockActions && !InputPolicy.AllowsAction(__instance.Name)) __result = false;
    }
  }

  [HarmonyPatch]
  internal static class ActionTimerPatch
  {
    private static IEnumerable<MethodBase> TargetMethods()
    {
      yield return AccessTools.Method(typeof(ZInput), "GetButtonPressedTimer");
      yield return AccessTools.Method(typeof(ZInput), "GetButtonLastPressedTimer");
    }

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(string name, MethodBase __originalMethod, ref float __result)
    {
      // A blocked action reports that it was last pressed the maximum time ago, and that it has
      // been held for zero time.
      if (Plugin.BlockActions && !InputPolicy.AllowsAction(name)) __result = __originalMethod.Name == "GetButtonLastPressedTimer" ? float.MaxValue : 0f;
    }
  }

  [HarmonyPatch]
  internal static class LegacyAxisPatch
  {
    private static IEnumerable<MethodBase> TargetMethods()
    {
      yield return AccessTools.Method(typeof(UnityEngine.Input), nameof(UnityEngine.Input.GetAxis));
      yield return AccessTools.Method(typeof(UnityEngine.Input), nameof(UnityEngine.Input.GetAxisRaw));
    }

    [HarmonyPriority(Priority.First)]
    private static bool Prefix(string __0, ref float __result)
    {
      if (!Plugin.BlockActions || InputPolicy.AllowsLegacyAxis(__0)) return true;
      __result = 0f;
      return false;
    }

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(string __0, ref float __result) { if (Plugin.BlockActions && !InputPolicy.AllowsLegacyAxis(__0)) __result = 0f; }
  }

  internal static class InputPolicy
  {
    /// <summary>
    /// These are the same action names whose controls RefreshBindings collects.
    /// </summary>
    internal static bool AllowsAction(string name) { return name == "Forward" || name == "Backward" || name == "Left" || name == "Right" || name == "Jump" || name == "JoyJump"; }
    internal static bool AllowsLegacyAxis(string name) { return name == "Horizontal" || name == "Vertical" || name == "Mouse X" || name == "Mouse Y"; }
  }

  internal static class AngleMath
  {
    /// <summary>
    /// C# % keeps the dividend's sign, so adding 360 and taking the remainder again maps negatives
    /// into range: -30 gives 330, and 725 gives 5.
    /// </summary>
    internal static float Normalize(float value) { if (float.IsNaN(value) || float.IsInfinity(value)) return 0; return (value % 360f + 360f) % 360f; }
    /// <summary>
    /// Only the wheel's sign matters: an angle of 350, a wheel of +0.5 and a step of 15 give 5. A
    /// zero, NaN or infinite wheel just re-wraps the angle.
    /// </summary>
    internal static float Scroll(float angle, float wheel, float step) { return float.IsNaN(wheel) || float.IsInfinity(wheel) || wheel == 0 ? Normalize(angle) : Normalize(angle + Math.Sign(wheel) * step); }
  }

  /// <summary>
  /// A quaternion stored as X, Y, Z, W components, with W as the scalar part.
  /// </summary>
  internal struct FacingRotation
  {
    internal float X, Y, Z, W;
    internal FacingRotation(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    internal static FacingRotation Identity { get { return new FacingRotation(0, 0, 0, 1); } }

    internal FacingRotation Normalized()
    {
      double length = Math.Sqrt((double)X * X + (double)Y * Y + (double)Z * Z + (double)W * W);
      // The length is computed in double precision; a zero, NaN or infinite length returns
      // identity, so (0,0,0,2) becomes (0,0,0,1).
      return double.IsNaN(length) || double.IsInfinity(length) || length < 0.000001 ? Identity : new FacingRotation((float)(X / length), (float)(Y / length), (float)(Z / length), (float)(W / length));
    }

    internal FacingRotation Turn(int axis, float degrees) { return Rotate(axis, degrees, false); }
    internal FacingRotation TurnFixed(int axis, float degrees) { return Rotate(axis, degrees, true); }

    private FacingRotation Rotate(int axis, float degrees, bool fixedAxis)
    {
      // Dividing by 360 instead of 180 yields the half-angle a unit quaternion needs: 90 degrees
      // gives sine and cosine of 45 degrees, about 0.7071. A value of -90 wraps to 270, which
      // gives the negated quaternion for the same rotation.
      double radians = AngleMath.Normalize(degrees) * Math.PI / 360.0;
      float sine = (float)Math.Sin(radians), cosine = (float)Math.Cos(radians);
      // Axis 0, 1 and 2 are x, y and z; any other value leaves the vector part at zero, so the
      // orientation does not change.
      FacingRotation step = new FacingRotation(axis == 0 ? sine : 0, axis == 1 ? sine : 0, axis == 2 ? sine : 0, cosine), current = Normalized();
      // The product below is current times step, which turns about the item's own axis. Swapping
      // the operands gives step times current, which turns about the fixed axis.
      if (fixedAxis) (current, step) = (step, current);
      return new FacingRotation(current.W * step.X + current.X * step.W + current.Y * step.Z - current.Z * step.Y, current.W * step.Y - current.X * step.Z + current.Y * step.W + current.Z * step.X,
        current.W * step.Z + current.X * step.Y - current.Y * step.X + current.Z * step.W, current.W * step.W - current.X * step.X - current.Y * step.Y - current.Z * step.Z).Normalized();
    }

    internal bool SameOrientation(FacingRotation other)
    {
      FacingRotation a = Normalized(), b = other.Normalized();
      // The absolute dot product treats q and -q as the same orientation, and the threshold allows
      // only tiny differences.
      return Math.Abs((double)a.X * b.X + (double)a.Y * b.Y + (double)a.Z * b.Z + (double)a.W * b.W) > 0.9999999;
    }
  }
}
