/*
 * Lets the local player preview and adjust the rotation and position of an item before it is
 * attached to an item stand, or re-edit an item already mounted, and stores the result as four
 * custom values on the stand's network object. Harmony patches turn the stand's use-item call into
 * BeginAttach, which opens a Session. Each frame, Update runs Tick, which reads input, changes the
 * session's angle, facing, rotation and offset, and pushes them into a ghost preview or the
 * stand's existing StandVisual. Confirming sets Waiting and requests ownership of the stand. Once
 * this client owns it, Commit writes the values and runs the game's own attach with
 * AllowVanillaAttach raised, restoring the saved values if the attach fails. While a session is
 * open, and on frames the release gate still blocks, the other patches suppress scroll, hotbar,
 * control and button input unless InputPolicy allows the action.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StandTurn
{
    [BepInPlugin(Id, "Item Stand Rotation", ModVersion)]
    [DefaultExecutionOrder(-10000)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "com.soldevia.standturn";
        public const string ModVersion = "0.5.1";
        /// <summary>
        /// These four keys are written together in Commit, restored together when an attach fails,
        /// and reset together in StandVisualPatch when the stand becomes empty.
        /// </summary>
        internal const string AngleKey = "StandTurn.Angle.v1";
        internal const string FacingKey = "StandTurn.Facing.v1";
        internal const string RotationKey = "StandTurn.Rotation.v1";
        internal const string OffsetKey = "StandTurn.Offset.v1";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static Harmony patches reach the running
        /// plugin only through this field.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Raised only inside Commit, around the game's UseItem call, so StandUsePatch lets the
        /// original method attach the item instead of opening another preview. The finally block in
        /// Commit lowers it again even when the attach throws.
        /// </summary>
        internal static bool AllowVanillaAttach;

        Harmony harmony;
        readonly InputReleaseGate releaseGate = new();
        Session session;
        ConfigEntry<float> step;
        ConfigEntry<float> fineStep;
        ConfigEntry<float> moveStep;
        ConfigEntry<float> fineMoveStep;
        ConfigEntry<Key> editKey, facingKey, axisKey, modeKey;
        internal ConfigEntry<Vector3> VerticalAxis, HorizontalAxis;

        internal static bool Busy => Instance && Instance.session != null;
        /// <summary>
        /// Besides an open session, this also blocks on frames releaseGate reports as blocked. The
        /// gate is fed the held-input state each frame through Poll and the ending frame through
        /// Finish.
        /// </summary>
        internal static bool BlockActions => Instance && (Busy || Instance.releaseGate.Blocks(Time.frameCount));

        void Awake()
        {
            Instance = this;
            // The AcceptableValueRange limits the degrees a single wheel event can turn, here 1 to
            // 90.
            step = Config.Bind("Controls", "RotationStep", 15f, new ConfigDescription("Degrees per wheel event.", new AcceptableValueRange<float>(1f, 90f)));
            fineStep = Config.Bind("Controls", "FineRotationStep", 1f, new ConfigDescription("Degrees per wheel event while holding Shift.", new AcceptableValueRange<float>(.1f, 15f)));
            editKey = Config.Bind<Key>("Controls", "EditKey", Key.F8, "Start editing the mounted item on the stand you are looking at.");
            facingKey = Config.Bind<Key>("Controls", "FacingKey", Key.F, "Turn 90 degrees around the selected stand axis during preview/edit. Press twice for 180 degrees.");
            axisKey = Config.Bind<Key>("Controls", "FacingAxisKey", Key.T, "Cycle stand-relative rotation axes X (wall rotation), Y (surface-up), Z (across surface). Starts on X.");
            modeKey = Config.Bind<Key>("Controls", "MoveModeKey", Key.G, "Toggle rotate/move mode during preview/edit.");
            moveStep = Config.Bind("Controls", "MoveStep", .05f, new ConfigDescription("Meters per wheel event in move mode.", new AcceptableValueRange<float>(.001f, 1f)));
            fineMoveStep = Config.Bind("Controls", "FineMoveStep", .01f, new ConfigDescription("Meters per wheel event with Shift in move mode.", new AcceptableValueRange<float>(.001f, .1f)));
            VerticalAxis = Config.Bind("Axes", "VerticalStandNormal", Vector3.forward,
                "Surface normal in vertical stand ROOT local coordinates. Restart after changes. Default: 0,0,1.");
            HorizontalAxis = Config.Bind("Axes", "HorizontalStandNormal", Vector3.up,
                "Surface normal in horizontal stand ROOT local coordinates. Restart after changes. Default: 0,1,0.");
            // If patching throws, any patches already applied are removed and the component is
            // disabled, so Unity stops calling Update and the plugin stays inert.
            try { harmony = new Harmony(Id); harmony.PatchAll(typeof(Plugin).Assembly); Logger.LogInfo("Item Stand Rotation " + ModVersion + " loaded. Game: " + Version.GetVersionString(false)); }
            catch (Exception e) { harmony?.UnpatchSelf(); enabled = false; Logger.LogError("StandTurn could not bind to this game version; disabled. " + e); }
        }

        void Update()
        {
            // Any exception during a frame ends the session through Finish, so no ghost preview or
            // captured input is left behind.
            try { Tick(); } catch (Exception e) { Logger.LogError("StandTurn canceled an interaction: " + e); Finish(); Notify("StandTurn canceled. See BepInEx LogOutput.log."); }
        }

        void Tick()
        {
            var input = InputCapture.Read(editKey.Value, facingKey.Value, axisKey.Value, modeKey.Value);
            // Poll runs every frame, even with no session open, so the gate always sees the
            // current held state.
            releaseGate.Poll(input.OtherHeld, Time.frameCount);
            var player = Player.m_localPlayer;
            // Losing the local player, the keyboard, or the player's ability to take input ends
            // any open session.
            if (!player || Keyboard.current == null || !GameAccess.TakeInput(player)) { if (Busy) Finish(); return; }

            if (session == null)
            {
                // Editing can only start when no session is open, input isn't blocked, and the
                // hovered stand is supported and already holds an item.
                if (!BlockActions && input.Edit)
                {
                    var hover = player.GetHoverObject();
                    var stand = hover ? hover.GetComponentInParent<ItemStand>() : null;
                    if (GameAccess.Supported(stand) && stand.HaveAttachment()) BeginEdit(stand);
                }
                return;
            }

            // Validate runs every frame, so a change made by anyone else to the stand, the item or
            // access cancels the session.
            if (!Validate(session, player)) { Finish(); Notify("StandTurn canceled: stand, item, or access changed."); return; }
            if (input.Cancel) { Finish(); return; }
            if (session.Waiting)
            {
                // The deadline is 5 seconds of unscaled time from confirmation. While waiting, the
                // only remaining steps are polling for ownership and committing once it arrives.
                if (Time.unscaledTime > session.Deadline) { Finish(); Notify("StandTurn: ownership request timed out; nothing placed."); return; }
                if (GameAccess.View(session.Stand).IsOwner()) Commit();
                return;
            }
            // The mode toggles before Reset is handled, so a reset pressed in the same frame
            // applies to the new mode.
            if (input.ToggleMode) session.Moving = !session.Moving;
            if (input.Reset)
            {
                // In move mode Reset clears only the offset; in rotate mode it clears the angle,
                // facing and rotation but keeps the offset.
                if (session.Moving) session.Offset = Vector3.zero;
                else { session.Angle = 0f; session.Facing = session.Rotation = FacingRotation.Identity; }
            }
            // The selected axis cycles 0, 1, 2, 0. The same index picks both the rotation axis and
            // the offset component.
            if (input.CycleAxis) session.Axis = (session.Axis + 1) % 3;
            if (input.Turn && !session.Moving) session.Rotation = session.Rotation.TurnFixed(session.Axis, 90f);
            { float wheel = input.Wheel;
              // Only one offset component moves at a time. For example, with Axis 1, an offset y
              // of 0.05, a downward wheel and Shift held, Scroll returns 0.04.
              if (session.Moving) session.Offset[session.Axis] = PositionMath.Scroll(session.Offset[session.Axis], wheel, input.Fine ? fineMoveStep.Value : moveStep.Value);
              else if (!float.IsNaN(wheel) && !float.IsInfinity(wheel) && wheel != 0f) session.Rotation = session.Rotation.TurnFixed(session.Axis, Math.Sign(wheel) * (input.Fine ? fineStep.Value : step.Value)); }
            // A new attach has a Ghost and no Existing; an edit has Existing and no Ghost. Each
            // receives the same live pose.
            session.Ghost?.SetPose(session.Angle, session.Facing, session.Rotation, session.Offset);
            if (session.Existing)
            {
                session.Existing.PreviewAngle = session.Angle;
                session.Existing.PreviewFacing = session.Facing;
                session.Existing.PreviewRotation = session.Rotation;
                session.Existing.PreviewOffset = session.Offset;
                session.Existing.Refresh();
            }

            if (input.Confirm)
            {
                // Waiting is set before ownership is checked. If the stand is already owned,
                // Commit runs at once. Otherwise the RPC is sent and later frames poll IsOwner
                // until the deadline.
                session.Waiting = true;
                session.Deadline = Time.unscaledTime + 5f;
                var view = GameAccess.View(session.Stand);
                if (view.IsOwner()) Commit(); else view.InvokeRPC("RequestOwn");
            }
        }

        internal bool BeginAttach(ItemStand stand, ItemDrop.ItemData item)
        {
            // Any earlier session is closed before a new one is built.
            Finish();
            var player = Player.m_localPlayer;
            if (!player || !GameAccess.TakeInput(player) || !CanReach(stand, player) || !GameAccess.CanAttach(stand, item)) return false;
            // A non-null queued item means the stand already has an attach pending, so a second
            // preview is refused.
            if (GameAccess.QueuedItem(stand) != null) { Notify("This stand is already attaching an item."); return false; }
            var next = Snapshot(stand);
            next.Item = item;
            // The attached-item hash is taken from the drop prefab's name. Commit later compares
            // it with GetAttachedItem to confirm the item really landed.
            next.ItemHash = item.m_dropPrefab.name.GetStableHashCode();
            next.Ghost = new PreviewVisual(stand, item, next.Orientation);
            InputCapture.RefreshBindings();
            session = next;
            return true;
        }

        void BeginEdit(ItemStand stand)
        {
            if (!CanReach(stand, Player.m_localPlayer) || !GameAccess.Visual(stand)) return;
            var next = Snapshot(stand);
            next.Editing = true;
            // An edit starts from the values already stored on the stand, so the visual opens in
            // its current pose.
            next.Angle = next.SavedAngle;
            next.Facing = next.SavedFacing;
            next.Rotation = next.SavedRotation;
            next.Offset = next.SavedOffset;
            // An existing StandVisual is reused if present; Capture runs before the preview values
            // are set.
            next.Existing = stand.GetComponent<StandVisual>() ?? stand.gameObject.AddComponent<StandVisual>();
            next.Existing.Capture();
            next.Existing.PreviewAngle = next.Angle;
            next.Existing.PreviewFacing = next.Facing;
            next.Existing.PreviewRotation = next.Rotation;
            next.Existing.PreviewOffset = next.Offset;
            InputCapture.RefreshBindings();
            session = next;
        }

        /// <summary>
        /// Records the stand's stored pose and item identity at the start of a session. Validate
        /// compares against this every frame. Quality defaults to 1 when the stand has no stored
        /// value.
        /// </summary>
        static Session Snapshot(ItemStand stand)
        {
            var zdo = GameAccess.View(stand).GetZDO();
            return new()
            { Stand = stand, SavedAngle = GameAccess.ReadAngle(stand), Orientation = GameAccess.Orientation(stand), SavedFacing = GameAccess.ReadFacing(stand), SavedRotation = GameAccess.ReadRotation(stand), Axis = 0, SavedOffset = GameAccess.ReadOffset(stand),
              ItemHash = stand.GetAttachedItem(), Variant = zdo.GetInt(ZDOVars.s_variant), Quality = zdo.GetInt(ZDOVars.s_quality, 1) };
        }

        static bool CanReach(ItemStand stand, Player player)
        {
            // The stand must be valid, lie within the game's interaction distance of the player's
            // eye point, and pass the private-area access check.
            return GameAccess.Valid(stand) && player &&
                   Vector3.Distance(player.GetEyePoint(), stand.transform.position) <= GameAccess.MaxDistance(player) &&
                   PrivateArea.CheckAccess(stand.transform.position, 0f, false, false);
        }

        static bool Validate(Session s, Player player)
        {
            // Any change to the stand's orientation type or its four stored values since the
            // snapshot fails validation.
            if (!CanReach(s.Stand, player) || !GameAccess.TakeInput(player) || GameAccess.Orientation(s.Stand) != s.Orientation ||
                GameAccess.ReadAngle(s.Stand) != s.SavedAngle || !GameAccess.ReadFacing(s.Stand).SameOrientation(s.SavedFacing) || !GameAccess.ReadRotation(s.Stand).SameOrientation(s.SavedRotation) || !GameAccess.ReadOffset(s.Stand).Equals(s.SavedOffset)) return false;
            // An attach needs the stand still empty, the item still in the inventory, and the item
            // still attachable.
            if (!s.Editing) return !s.Stand.HaveAttachment() && player.GetInventory().ContainsItem(s.Item) && GameAccess.CanAttach(s.Stand, s.Item);
            var zdo = GameAccess.View(s.Stand).GetZDO();
            // An edit needs the same item, variant and quality that were mounted when editing
            // began.
            return s.Stand.HaveAttachment() && s.Stand.GetAttachedItem() == s.ItemHash &&
                   zdo.GetInt(ZDOVars.s_variant) == s.Variant && zdo.GetInt(ZDOVars.s_quality, 1) == s.Quality;
        }

        void Commit()
        {
            var s = session; var player = Player.m_localPlayer;
            // Validity and ownership are checked again at commit time, because ownership may have
            // arrived frames after confirmation.
            if (!Validate(s, player) || !GameAccess.View(s.Stand).IsOwner()) { Finish(); return; }
            var zdo = GameAccess.View(s.Stand).GetZDO();
            bool ok = false;
            try
            {
                // The angle is normalized before storing; the other three values are stored as
                // they are.
                zdo.Set(AngleKey, AngleMath.Normalize(s.Angle));
                zdo.Set(FacingKey, GameAccess.ToQuaternion(s.Facing));
                zdo.Set(RotationKey, GameAccess.ToQuaternion(s.Rotation));
                zdo.Set(OffsetKey, s.Offset);
                if (s.Editing) ok = true;
                else
                {
                    AllowVanillaAttach = true;
                    if (s.Stand.UseItem(player, s.Item)) GameAccess.UpdateAttach(s.Stand);
                    // Success is judged by the stand's actual state, not by UseItem's return
                    // value: it must now hold an item with the recorded hash.
                    ok = s.Stand.HaveAttachment() && s.Stand.GetAttachedItem() == s.ItemHash;
                }
            }
            finally
            {
                AllowVanillaAttach = false;
                // The saved values are written back only while this client still owns a valid
                // stand.
                if (!ok && GameAccess.Valid(s.Stand) && GameAccess.View(s.Stand).IsOwner())
                {
                    zdo.Set(AngleKey, s.SavedAngle);
                    zdo.Set(FacingKey, GameAccess.ToQuaternion(s.SavedFacing));
                    zdo.Set(RotationKey, GameAccess.ToQuaternion(s.SavedRotation));
                    zdo.Set(OffsetKey, s.SavedOffset);
                }
                // If the game queued this item for a delayed UpdateAttach, the invoke is cancelled
                // and the queue cleared, so the attach does not run after the session has ended.
                if (!s.Editing && GameAccess.Valid(s.Stand) && GameAccess.QueuedItem(s.Stand) == s.Item)
                { s.Stand.CancelInvoke("UpdateAttach"); GameAccess.QueuedItem(s.Stand) = null; }
                Finish();
            }
            // The message is shown after Finish, so it appears once the session is already closed.
            Notify(ok ? "Item Stand Rotation: placement saved." : "Item Stand Rotation: item could not be attached.");
        }

        void Finish()
        {
            // The session field is cleared before cleanup, so a repeated call to Finish returns at
            // once.
            var s = session;
            session = null;
            if (s == null) return;
            s.Ghost?.Dispose();
            // The preview fields are set to null and the visual refreshed; this replaces the
            // session's pose on the mounted item.
            if (s.Existing) { s.Existing.PreviewAngle = null; s.Existing.PreviewFacing = null; s.Existing.PreviewRotation = null; s.Existing.PreviewOffset = null; s.Existing.Refresh(); }
            releaseGate.Finish(Time.frameCount);
        }

        internal void ReportPreviewError(Exception error)
        {
            Finish();
            Logger.LogError("Could not create item preview: " + error);
            Notify("StandTurn: preview unavailable; item was not placed.");
        }
        static void Notify(string text) { if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text); }

        void OnGUI()
        {
            if (session == null) return;
            // Font size scales with screen height relative to 1080, clamped to 0.8–1.5. At 720
            // pixels the ratio of 0.667 clamps to 0.8, giving 17 × 0.8 = 13.6, which rounds to 14.
            var style = new GUIStyle(GUI.skin.box)
            { fontSize = Mathf.RoundToInt(17f * Mathf.Clamp(Screen.height / 1080f, .8f, 1.5f)),
              alignment = TextAnchor.MiddleCenter, wordWrap = true, richText = true };
            // The displayed angles come from the existing visual when editing, otherwise from the
            // ghost, and are zero if neither exists.
            var angles = session.Existing ? session.Existing.DisplayAngles(session.Angle, session.Facing, session.Rotation)
                : session.Ghost?.DisplayAngles(session.Angle, session.Facing, session.Rotation) ?? Vector3.zero;
            string counts = AxisCounter(0, angles.x) + "     " + AxisCounter(1, angles.y) + "     " + AxisCounter(2, angles.z);
            counts = "Rotation: " + counts + "\nPosition: " + PositionCounter(0) + "     " + PositionCounter(1) + "     " + PositionCounter(2);
            // Move cues differ because horizontal stands use a different frame for the offset
            // axes.
            bool horizontal = session.Stand.m_orientationType == ItemStand.Orientation.HorizontalTopOnly;
            string cue = session.Moving
                ? horizontal ? "X: up/down   Y: forward/back   Z: sideways" : "X: into/out of wall   Y: up/down   Z: sideways"
                : "X: wall rotation   Y: surface-up   Z: across surface";
            string text = session.Waiting ? "Item Stand Rotation • Waiting for stand ownership…\n" + counts + "\nRight-click / Esc: cancel"
                : "Item Stand Rotation • " + (session.Editing ? "Edit" : "Preview") + " • " + (session.Moving ? "MOVE" : "ROTATE") + "\n"
                + counts + "\n" + $"{cue}\n{modeKey.Value}: rotate/move   {axisKey.Value}: X → Y → Z   Scroll: {(session.Moving ? "move" : "rotate")} selected axis   Shift: fine\n"
                + (session.Moving ? "R: reset position" : $"{facingKey.Value}: +90° on selected axis   R: reset rotation")
                + "\nLeft-click: confirm   Right-click / Esc: cancel\nMovement, jump and look remain available; other controls are captured.";
            // The panel is at most 800 pixels wide and keeps a 12-pixel margin each side on narrow
            // screens. Its bottom edge sits 130 pixels above the bottom of the screen.
            float width = Mathf.Min(800f, Screen.width - 24f);
            float height = style.CalcHeight(new GUIContent(text), width) + 12f;
            GUI.Box(new Rect((Screen.width - width) / 2f, Screen.height - 130f - height, width, height), text, style);
        }

        string AxisCounter(int axis, float degrees)
        {
            // The angle is rounded to one decimal, then normalized. The selected axis is
            // highlighted in yellow only in rotate mode.
            float value = AngleMath.Normalize((float)Math.Round(degrees, 1));
            string text = $"{"XYZ"[axis]}: {value:0.#}°";
            return axis == session.Axis && !session.Moving ? $"<color=#FFFF00><b>{text}</b></color>" : text;
        }

        string PositionCounter(int axis)
        {
            // The offset is rounded to millimetres for display; the highlight applies only in move
            // mode.
            float value = (float)Math.Round(session.Offset[axis], 3);
            string text = $"{"XYZ"[axis]}: {value:0.###} m";
            return axis == session.Axis && session.Moving ? $"<color=#FFFF00><b>{text}</b></color>" : text;
        }
        /// <summary>
        /// Ends any session, removes the patches, strips every StandVisual from the scene, and
        /// clears the static instance.
        /// </summary>
        void OnDestroy() { Finish(); harmony?.UnpatchSelf(); foreach (var visual in FindObjectsByType<StandVisual>(FindObjectsSortMode.None)) Destroy(visual); Instance = null; }
        /// <summary>
        /// Losing window focus ends any open session.
        /// </summary>
        void OnApplicationFocus(bool focused) { if (!focused) Finish(); }

        /// <summary>
        /// The Saved fields hold the stand's stored pose from Snapshot. Angle, Facing, Rotation and
        /// Offset hold the live edit. Axis stays within 0 to 2.
        /// </summary>
        sealed class Session
        {
            internal ItemStand Stand; internal ItemDrop.ItemData Item;
            internal PreviewVisual Ghost; internal StandVisual Existing;
            internal FacingRotation Facing = FacingRotation.Identity, Rotation = FacingRotation.Identity;
            internal int ItemHash, Variant, Quality, Orientation;
            internal float Angle, SavedAngle, Deadline;
            internal FacingRotation SavedFacing, SavedRotation;
            internal int Axis;
            internal Vector3 Offset, SavedOffset;
            internal bool Editing, Waiting, Moving;
        }
    }

    [HarmonyPatch(typeof(ItemStand), "Awake")]
    static class StandAwakePatch
    {
        /// <summary>
        /// Every supported stand gets a StandVisual when it wakes, unless one is already attached.
        /// </summary>
        static void Postfix(ItemStand __instance) { if (GameAccess.Supported(__instance) && !__instance.GetComponent<StandVisual>()) __instance.gameObject.AddComponent<StandVisual>(); }
    }

    [HarmonyPatch(typeof(ItemStand), "SetVisualItem")]
    static class StandVisualPatch
    {
        static void Postfix(ItemStand __instance)
        {
            // When a supported stand has no attachment, its owner resets the four stored values.
            // The next item then starts from a neutral pose.
            if (GameAccess.Supported(__instance) && !__instance.HaveAttachment() && GameAccess.View(__instance).IsOwner())
            {
                GameAccess.View(__instance).GetZDO().Set(Plugin.AngleKey, 0f);
                GameAccess.View(__instance).GetZDO().Set(Plugin.FacingKey, Quaternion.identity);
                GameAccess.View(__instance).GetZDO().Set(Plugin.RotationKey, Quaternion.identity);
                GameAccess.View(__instance).GetZDO().Set(Plugin.OffsetKey, Vector3.zero);
            }
            var visual = __instance.GetComponent<StandVisual>();
            if (visual) visual.Refresh();
        }
    }

    [HarmonyPatch(typeof(ItemStand), "UseItem")]
    static class StandUsePatch
    {
        static bool Prefix(ItemStand __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // The original UseItem runs when a commit is in progress, the plugin is missing or
            // disabled, another character is using the stand, the stand is unsupported, or the
            // stand is already occupied.
            if (Plugin.AllowVanillaAttach || !Plugin.Instance || !Plugin.Instance.enabled || user != Player.m_localPlayer ||
                !GameAccess.Supported(__instance) || __instance.HaveAttachment()) return true;
            // The use is reported as handled and the original is skipped, even if BeginAttach
            // declines to open a preview.
            __result = true;
            try { Plugin.Instance.BeginAttach(__instance, item); }
            catch (Exception e) { Plugin.Instance.ReportPreviewError(e); }
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemStand), "Interact")]
    static class StandInteractPatch { static bool Prefix(ref bool __result) { if (!Plugin.Busy) return true; __result = false; return false; } }

    [HarmonyPatch(typeof(ItemStand), "GetHoverText")]
    static class StandHoverPatch
    {
        static void Postfix(ItemStand __instance, ref string __result)
        {
            // The hint is added only for supported stands and only when no session is open.
            if (GameAccess.Supported(__instance) && !Plugin.Busy)
                __result += __instance.HaveAttachment() ? "\n[Item Stand Rotation] Edit: configured EditKey (F8 default)" : "\n[Item Stand Rotation] Use an item hotbar key to preview";
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    static class ScrollPatch { static void Postfix(ref float __result) { if (Plugin.BlockActions) __result = 0f; } }

    [HarmonyPatch(typeof(Player), "UseHotbarItem")]
    static class HotbarPatch
    { static bool Prefix(Player __instance) => __instance != Player.m_localPlayer || !Plugin.BlockActions; }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    static class ControlsPatch
    {
        static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
            ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool dodge, ref bool crouch, ref bool run, ref bool autoRun)
        {
            if (__instance != Player.m_localPlayer || !Plugin.BlockActions) return;
            // Attack, block, dodge, crouch, run and autorun are cleared. The stored autorun flag
            // is cleared too, while movement, jump and look are left untouched.
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = dodge = crouch = run = autoRun = false;
            __instance.m_autoRun = false;
        }
    }

    [HarmonyPatch]
    static class ActionButtonPatch
    {
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton));
            yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown));
            yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonUp));
        }

        /// <summary>
        /// Priority.Last makes this postfix run after other postfixes, so the block applies to
        /// their result.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(string name, ref bool __result)
        {
            if (Plugin.BlockActions && !InputPolicy.AllowsAction(name))
                __result = false;
        }
    }

    static class PositionMath
    {
        internal static float Clean(float value)
        {
            // NaN and infinities become 0, so a bad value cannot spread into the stored offset.
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
        }

        internal static float Scroll(float current, float wheel, float step)
        {
            // Nothing changes when the wheel is zero or not finite, or when the step is not a
            // finite positive number. An infinite step passes the positive test but Clean turns it
            // to 0, which rejects it.
            current = Clean(current);
            return !float.IsNaN(wheel) && !float.IsInfinity(wheel) && wheel != 0f && step > 0f && Clean(step) != 0f
                ? Clean((float)Math.Round(current + Math.Sign(wheel) * step, 4))
                : current;
        }
    }
}
