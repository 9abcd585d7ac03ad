// Stand-in for Unity's Input System package: a keyboard, a mouse and gamepads whose buttons know when
// they went down or up. Press, Release and Set are stand-in only; they take effect on the next frame
// that the engine stand-in runs.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
  public enum Key
  {
    None, Space, Enter, Tab, Escape, LeftShift, RightShift,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
  }

  public class InputControl { public InputControl parent { get; internal set; } }

  public class InputDevice : InputControl
  {
    public readonly List<InputControl> allControls = new List<InputControl>();
    protected T Add<T>(T control, InputControl parent = null) where T : InputControl { control.parent = parent ?? this; allControls.Add(control); return control; }
  }

  public sealed class Keyboard : InputDevice
  {
    public static Keyboard current { get; } = new Keyboard();
    readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
    public readonly AnyKeyControl anyKey;

    public Keyboard() { foreach (Key key in Enum.GetValues<Key>()) if (key != Key.None) keys[key] = Add(new KeyControl()); anyKey = Add(new AnyKeyControl()); }

    public KeyControl this[Key key] { get { return keys[key]; } }
    public KeyControl escapeKey { get { return this[Key.Escape]; } }
    public KeyControl rKey { get { return this[Key.R]; } }
    public KeyControl leftShiftKey { get { return this[Key.LeftShift]; } }
    public KeyControl rightShiftKey { get { return this[Key.RightShift]; } }
  }

  public sealed class Mouse : InputDevice
  {
    public static Mouse current { get; } = new Mouse();
    public readonly ButtonControl leftButton, rightButton;
    public readonly Vector2Control scroll;

    public Mouse() { leftButton = Add(new ButtonControl()); rightButton = Add(new ButtonControl()); scroll = Add(new Vector2Control()); }
  }

  public sealed class Gamepad : InputDevice
  {
    public readonly StickControl leftStick;
    public readonly ButtonControl buttonSouth;

    public Gamepad()
    {
      leftStick = Add(new StickControl());
      foreach (ButtonControl direction in new[] { leftStick.up, leftStick.down, leftStick.left, leftStick.right }) Add(direction, leftStick);
      buttonSouth = Add(new ButtonControl());
    }
  }

  public static class InputSystem
  {
    public static readonly List<InputDevice> devices = new List<InputDevice> { Keyboard.current, Mouse.current };
    internal static readonly List<Action> queued = new List<Action>();

    public static T AddDevice<T>() where T : InputDevice, new() { var device = new T(); devices.Add(device); return device; }

    /// <summary>
    /// Called by the engine stand-in at the start of each frame. The wheel reads zero unless moved in
    /// this frame.
    /// </summary>
    internal static void Advance()
    {
      Mouse.current.scroll.value = default;
      foreach (Action change in queued) change();
      queued.Clear();
    }
  }

  public sealed class InputAction { public readonly List<InputControl> controls = new List<InputControl>(); }
}

namespace UnityEngine.InputSystem.Controls
{
  public class ButtonControl : InputControl
  {
    internal bool held;
    int downFrame = -1, upFrame = -1;
    internal float downTime = float.NegativeInfinity;

    public bool isPressed { get { return held; } }
    public bool wasPressedThisFrame { get { return downFrame == Time.frameCount; } }
    public bool wasReleasedThisFrame { get { return upFrame == Time.frameCount; } }

    public void Press() { InputSystem.queued.Add(() => Set(true)); }
    public void Release() { InputSystem.queued.Add(() => Set(false)); }

    internal virtual void Set(bool down)
    {
      if (held == down) return;
      held = down;
      if (down) { downFrame = Time.frameCount; downTime = Time.unscaledTime; }
      else upFrame = Time.frameCount;
    }
  }

  public sealed class KeyControl : ButtonControl
  {
    // The keyboard's anyKey is held while any of its keys is.
    internal override void Set(bool down) { base.Set(down); var keyboard = (Keyboard)parent; keyboard.anyKey.Set(keyboard.allControls.Exists(control => control is KeyControl key && key.held)); }
  }

  public sealed class AnyKeyControl : ButtonControl { }

  public class Vector2Control : InputControl
  {
    internal Vector2 value;
    public Vector2 ReadValue() { return value; }
    public void Set(Vector2 next) { InputSystem.queued.Add(() => value = next); }
  }

  public sealed class StickControl : Vector2Control { public readonly ButtonControl up = new ButtonControl(), down = new ButtonControl(), left = new ButtonControl(), right = new ButtonControl(); }
}
