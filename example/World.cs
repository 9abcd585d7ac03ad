using StandTurn;
using UnityEngine;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// The loader's and the game's part: the plugin is added as BepInEx adds it, then a small world is
/// built with the Valheim stand-in. The tests use it too.
/// </summary>
public sealed class World
{
  public readonly Plugin Plugin;
  public readonly Player Player;
  public readonly ItemDrop.ItemData Sword, Shield, Wood;
  public readonly ItemStand Wall, Floor, Far;

  public World()
  {
    Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    ZInput.Initialize();
    ObjectDB.instance = new ObjectDB();
    Player = new GameObject("Player").AddComponent<Player>();
    Sword = Item("SwordIron", true, false, 0);
    Shield = Item("ShieldWood", true, true, 1);
    Wood = Item("Wood", false, false, 0);
    Wall = Stand("itemstand", new Vector3(0f, 1.6f, 2f), ItemStand.Orientation.WallAttached);
    Floor = Stand("itemstandh", new Vector3(1.5f, 0.8f, 1f), ItemStand.Orientation.HorizontalTopOnly);
    Far = Stand("itemstand", new Vector3(0f, 1.6f, 20f), ItemStand.Orientation.WallAttached);
  }

  ItemDrop.ItemData Item(string name, bool attachable, bool styled, int variant)
  {
    var prefab = new GameObject(name);
    if (attachable)
    {
      var model = new GameObject("attach");
      model.transform.SetParent(prefab.transform, false);
      model.transform.localPosition = new Vector3(0f, 0.1f, 0.05f);
      model.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
      if (styled) new GameObject("model").AddComponent<ItemStyle>().transform.SetParent(model.transform, false);
    }
    ObjectDB.instance.m_items.Add(prefab);
    var item = new ItemDrop.ItemData { m_dropPrefab = prefab, m_variant = variant };
    Player.GetInventory().AddItem(item);
    return item;
  }

  /// <summary>
  /// Wall stands face the player: their forward points out of the wall.
  /// </summary>
  public static ItemStand Stand(string name, Vector3 position, ItemStand.Orientation type)
  {
    var stand = new GameObject(name);
    stand.transform.position = position;
    if (type == ItemStand.Orientation.WallAttached) stand.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
    stand.AddComponent<ZNetView>();
    ItemStand itemStand = stand.AddComponent<ItemStand>();
    itemStand.m_orientationType = type;
    return itemStand;
  }

  public static void Frames(int count) { for (int i = 0; i < count; i++) Engine.RunFrame(); }
  public static void Tap(ButtonControl button) { button.Press(); Frames(1); button.Release(); Frames(1); }

  /// <summary>
  /// Destroying everything destroys the plugin too, which removes its patches.
  /// </summary>
  public void Destroy() { foreach (Component c in Object.FindObjectsByType<Component>(FindObjectsSortMode.None)) Object.Destroy(c.gameObject); }
}
