// Starts the plugin as BepInEx would and plays the game's part from commands typed one a line (see
// README); after each, what is new is printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using StandTurn;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
var world = new World();
var stands = new Dictionary<string, ItemStand> { ["wall"] = world.Wall, ["floor"] = world.Floor, ["far"] = world.Far };
string box = "", line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
  string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
  if (word.Length == 0) continue;
  Console.WriteLine("> " + line.Trim());
  try { Run(word[0], word.Length > 1 ? word[1] : "", word.Length > 2 ? word[2] : ""); }
  catch (Exception e) when (e is ArgumentException or FormatException or KeyNotFoundException) { Console.WriteLine("? " + e.Message); }
  string drawn = string.Join("\n", GUI.Drawn);
  if (drawn != box) Console.WriteLine((box = drawn) == "" ? "[box closed]" : "[box]\n" + box);
}

void Run(string command, string arg, string value)
{
  switch (command)
  {
    case "look":
      stands.TryGetValue(arg, out ItemStand looked);
      world.Player.m_hovering = looked?.gameObject;
      if (looked) Console.WriteLine(looked.GetHoverText());
      World.Frames(1);
      break;
    case "key": Tap(Keyboard.current[Enum.Parse<Key>(arg, true)]); break;
    case "hold": Keyboard.current[Enum.Parse<Key>(arg, true)].Press(); World.Frames(1); break;
    case "release": Keyboard.current[Enum.Parse<Key>(arg, true)].Release(); World.Frames(1); break;
    case "click": Tap(arg == "right" ? Mouse.current.rightButton : Mouse.current.leftButton); break;
    case "scroll": Mouse.current.scroll.Set(new Vector2(0f, float.Parse(arg))); World.Frames(1); break;
    case "wait": World.Frames((int)Math.Round(float.Parse(arg) / Engine.FrameTime)); break;
    case "owner": GameAccess.View(stands[arg]).m_owner = value == "local"; World.Frames(1); break;
    case "grant":
      foreach (ItemStand stand in stands.Values) if (GameAccess.View(stand).m_ownRequested) { GameAccess.View(stand).m_ownRequested = false; GameAccess.View(stand).m_owner = true; }
      World.Frames(1);
      break;
    case "menu": world.Player.m_menuOpen = arg == "on"; World.Frames(1); break;
    case "focus": Engine.SetFocus(arg == "on"); World.Frames(1); break;
    case "show": foreach (var (name, stand) in stands) Show(name, stand); break;
    default: Console.WriteLine("? commands: look, key, hold, release, click, scroll, wait, owner, grant, menu, focus, show, quit"); break;
  }
}

// A person does not press a key within one frame of letting go of another, so a frame passes first.
void Tap(ButtonControl button) { World.Frames(1); World.Tap(button); }

void Show(string name, ItemStand stand)
{
  GameObject item = ObjectDB.instance.GetItemPrefab(stand.GetAttachedItem());
  Console.WriteLine($"{name}: {(item ? item.name : "empty")} variant {GameAccess.View(stand).GetZDO().GetInt(ZDOVars.s_variant)}; stored angle {GameAccess.ReadAngle(stand)}, facing {GameAccess.ToQuaternion(GameAccess.ReadFacing(stand)).eulerAngles}, " +
    $"rotation {GameAccess.ToQuaternion(GameAccess.ReadRotation(stand)).eulerAngles}, offset {GameAccess.ReadOffset(stand)}");
  for (int i = 0; i < stand.m_attachOther.childCount; i++)
  {
    Transform shown = stand.m_attachOther.GetChild(i);
    Console.WriteLine($"  {(shown.gameObject == GameAccess.Visual(stand) ? "visual item" : "preview copy")}: position {shown.localPosition}, euler {shown.localRotation.eulerAngles}");
  }
}
