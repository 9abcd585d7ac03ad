// Stand-in for the game Valheim: item stands, the network view and its ZDO, the player, inventory,
// item database, wards and the game's input bindings, only as far as StandTurn and the example use
// them. There is no other peer: ownership is a field, and an ownership request waits until the host
// grants it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// Item stands are modelled around a ZDO that keeps values in a dictionary keyed by FNV-1a hashes
/// of their names, so string and hash setters meet in the same slot. Each frame, Player.Update
/// reads ZInput buttons for the local player, unless a menu is open. A hotbar key passes that
/// slot's item to the hovered stand's UseItem, which queues it. After 0.3 seconds, UpdateAttach
/// takes it from the inventory and writes its hash, variant and quality to the ZDO, but only when
/// the view is owner. The Use key calls Interact, which rebuilds the item from ObjectDB, adds it
/// back to the inventory and clears the stand.
/// </summary>
public static class Version { public static string GetVersionString(bool includeMercurialHash = false) { return "stand-in"; } }

public static class StringExtensionMethods
{
  /// <summary>
  /// FNV-1a, so the hash is the same on every run.
  /// </summary>
  public static int GetStableHashCode(this string str)
  {
    uint hash = 2166136261;
    foreach (char c in str) hash = unchecked((hash ^ c) * 16777619);
    return unchecked((int)hash);
  }
}

public static class ZDOVars
{
  public static readonly int s_item = "item".GetStableHashCode(), s_variant = "variant".GetStableHashCode(), s_quality = "quality".GetStableHashCode(), s_orientation = "orientation".GetStableHashCode();
}

public class ZDO
{
  readonly Dictionary<int, object> values = new Dictionary<int, object>();
  T Get<T>(int hash, T defaultValue) { return values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue; }
  public float GetFloat(string name, float defaultValue = 0f) { return Get(name.GetStableHashCode(), defaultValue); }
  public Vector3 GetVec3(string name, Vector3 defaultValue) { return Get(name.GetStableHashCode(), defaultValue); }
  public Quaternion GetQuaternion(string name, Quaternion defaultValue) { return Get(name.GetStableHashCode(), defaultValue); }
  public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
  public void Set(string name, object value) { Set(name.GetStableHashCode(), value); }
  public void Set(int hash, object value) { values[hash] = value; }
}

public class ZNetView : MonoBehaviour
{
  readonly ZDO m_zdo = new ZDO();
  public bool m_owner = true, m_ownRequested;
  public bool IsValid() { return this && m_zdo != null; }
  public ZDO GetZDO() { return m_zdo; }
  public bool IsOwner() { return m_owner; }
  // The stand registers its ownership request under "RequestOwn"; other names reach no handler.
  public void InvokeRPC(string method, params object[] parameters) { if (method == "RequestOwn") m_ownRequested = true; }
}

public class ItemDrop : MonoBehaviour
{
  public class ItemData
  {
    public GameObject m_dropPrefab;
    public int m_variant, m_quality = 1;
  }
}

public class ObjectDB
{
  public static ObjectDB instance = new ObjectDB();
  public readonly List<GameObject> m_items = new List<GameObject>();
  public GameObject GetItemPrefab(int hash) { return m_items.Find(item => item.name.GetStableHashCode() == hash); }
}

/// <summary>
/// Eight slots, the hotbar's.
/// </summary>
public class Inventory
{
  readonly ItemDrop.ItemData[] m_slots = new ItemDrop.ItemData[8];
  public bool ContainsItem(ItemDrop.ItemData item) { return item != null && Array.IndexOf(m_slots, item) >= 0; }
  public ItemDrop.ItemData GetItemAt(int slot) { return m_slots[slot]; }
  public bool AddItem(ItemDrop.ItemData item) { int slot = Array.IndexOf(m_slots, null); if (slot >= 0) m_slots[slot] = item; return slot >= 0; }
  public void RemoveItem(ItemDrop.ItemData item) { int slot = Array.IndexOf(m_slots, item); if (slot >= 0) m_slots[slot] = null; }
}

public interface IEquipmentVisual { void Setup(int style); }

public class ItemStyle : MonoBehaviour, IEquipmentVisual
{
  public int m_style;
  public void Setup(int style) { m_style = style; }
}

public class MessageHud { public enum MessageType { TopLeft, Center } }

public class Humanoid : MonoBehaviour
{
  /// <summary>
  /// What the character looks at; the host sets it, as there is no ray cast.
  /// </summary>
  public GameObject m_hovering;
  readonly Inventory m_inventory = new Inventory();
  public GameObject GetHoverObject() { return m_hovering; }
  public Inventory GetInventory() { return m_inventory; }
}

public class Player : Humanoid
{
  public static Player m_localPlayer;
  public bool m_autoRun, m_menuOpen;
  public Vector3 m_moveDir;
  public bool m_attack, m_attackHold, m_block, m_blockHold, m_jump;
  float m_maxInteractDistance = 5f;

  void Awake() { m_localPlayer = this; }
  bool TakeInput() { return !m_menuOpen; }
  public Vector3 GetEyePoint() { return transform.position + Vector3.up * 1.6f; }
  /// <summary>
  /// The message is only written to the console and its type is ignored, whereas the game shows it
  /// on the on-screen message HUD.
  /// </summary>
  public void Message(MessageHud.MessageType type, string msg) { Console.WriteLine("[Message] " + msg); }

  public void UseHotbarItem(int index)
  {
    ItemDrop.ItemData item = GetInventory().GetItemAt(index - 1);
    ItemStand stand = HoveredStand();
    if (item != null && stand) stand.UseItem(this, item);
  }

  public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
  {
    m_moveDir = movedir;
    m_attack = attack;
    m_attackHold = attackHold;
    m_block = block;
    m_blockHold = blockHold;
    m_jump = jump;
    if (autoRun) m_autoRun = !m_autoRun;
  }

  void Update()
  {
    if (this != m_localPlayer || !TakeInput()) return;
    for (int i = 1; i <= 8; i++) if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
    ItemStand stand = HoveredStand();
    if (stand && ZInput.GetButtonDown("Use")) stand.Interact(this, false, false);
    var move = new Vector3(Axis("Right", "Left"), 0f, Axis("Forward", "Backward"));
    SetControls(move, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), false, false, ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"),
      ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump"), false, false, false, false);
  }

  ItemStand HoveredStand() { return m_hovering ? m_hovering.GetComponentInParent<ItemStand>() : null; }
  static float Axis(string positive, string negative) { return (ZInput.GetButton(positive) ? 1f : 0f) - (ZInput.GetButton(negative) ? 1f : 0f); }
}

/// <summary>
/// A ward; m_permitted says whether the local player is on its list.
/// </summary>
public class PrivateArea : MonoBehaviour
{
  public float m_radius = 10f;
  public bool m_permitted;

  public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
  {
    // The flash and wardCheck arguments are ignored here, whereas the game makes a ward flash when
    // flash is set and the check is denied.
    return !UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None).Any(area => !area.m_permitted && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius);
  }
}

/// <summary>
/// The item is kept in the ZDO (name hash, variant, quality) and shown as a copy of the item prefab's
/// "attach" model under m_attachOther.
/// </summary>
public class ItemStand : MonoBehaviour
{
  public enum Orientation { WallAttached, HorizontalTopOnly }

  public UnityEngine.Object m_guardianPower;
  public bool m_canBeRemoved = true;
  public Orientation m_orientationType;
  public Transform m_attachOther;
  ZNetView m_nview;
  GameObject m_visualItem;
  ItemDrop.ItemData m_queuedItem;
  Humanoid m_queuedUser;

  void Awake()
  {
    m_nview = GetComponent<ZNetView>();
    // The prefab's attach point, made here as the host builds stands without prefabs.
    if (!m_attachOther) { m_attachOther = new GameObject("attach").transform; m_attachOther.SetParent(transform, false); }
    SetVisualItem(GetAttachedItem(), m_nview.GetZDO().GetInt(ZDOVars.s_variant));
  }

  bool CanAttach(ItemDrop.ItemData item) { return item?.m_dropPrefab && item.m_dropPrefab.transform.Find("attach"); }
  int GetOrientation() { return m_nview.GetZDO().GetInt(ZDOVars.s_orientation); }
  public bool HaveAttachment() { return GetAttachedItem() != 0; }
  public int GetAttachedItem() { return m_nview.GetZDO().GetInt(ZDOVars.s_item); }

  public bool UseItem(Humanoid user, ItemDrop.ItemData item)
  {
    if (HaveAttachment() || m_queuedItem != null || !CanAttach(item)) return false;
    m_queuedItem = item;
    m_queuedUser = user;
    Invoke(nameof(UpdateAttach), 0.3f);
    return true;
  }

  void UpdateAttach()
  {
    if (m_queuedItem == null || !m_nview.IsOwner()) return;
    ItemDrop.ItemData item = m_queuedItem;
    m_queuedItem = null;
    m_queuedUser.GetInventory().RemoveItem(item);
    ZDO zdo = m_nview.GetZDO();
    zdo.Set(ZDOVars.s_item, item.m_dropPrefab.name.GetStableHashCode());
    zdo.Set(ZDOVars.s_variant, item.m_variant);
    zdo.Set(ZDOVars.s_quality, item.m_quality);
    SetVisualItem(GetAttachedItem(), item.m_variant);
  }

  public bool Interact(Humanoid user, bool hold, bool alt)
  {
    if (hold || !HaveAttachment() || !m_canBeRemoved) return false;
    ZDO zdo = m_nview.GetZDO();
    user.GetInventory().AddItem(new ItemDrop.ItemData { m_dropPrefab = ObjectDB.instance.GetItemPrefab(GetAttachedItem()), m_variant = zdo.GetInt(ZDOVars.s_variant), m_quality = zdo.GetInt(ZDOVars.s_quality, 1) });
    zdo.Set(ZDOVars.s_item, 0);
    SetVisualItem(0, 0);
    return true;
  }

  public string GetHoverText() { return HaveAttachment() ? "Item stand (" + ObjectDB.instance.GetItemPrefab(GetAttachedItem())?.name + ")\n[E] Take" : "Item stand"; }

  void SetVisualItem(int itemHash, int variant)
  {
    if (m_visualItem) Destroy(m_visualItem);
    m_visualItem = null;
    GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
    Transform attach = prefab ? prefab.transform.Find("attach") : null;
    if (!attach) return;
    m_visualItem = Instantiate(attach.gameObject, m_attachOther);
    // Each orientation step is a quarter turn about the attach point's forward axis.
    m_visualItem.transform.localRotation = Quaternion.Euler(0f, 0f, 90f * GetOrientation()) * m_visualItem.transform.localRotation;
    (m_visualItem.GetComponentInChildren(typeof(IEquipmentVisual), true) as IEquipmentVisual)?.Setup(variant);
  }
}

/// <summary>
/// The game's input bindings: Held, Pressed and Released read the bound Input System controls.
/// </summary>
public class ZInput
{
  public static ZInput instance;
  readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

  public class ButtonDef
  {
    public string Name;
    public InputAction ButtonAction;
    IEnumerable<ButtonControl> Buttons { get { return ButtonAction.controls.OfType<ButtonControl>(); } }
    public bool Held { get { return Buttons.Any(b => b.isPressed); } }
    public bool Pressed { get { return Buttons.Any(b => b.wasPressedThisFrame); } }
    public bool Released { get { return Buttons.Any(b => b.wasReleasedThisFrame); } }
    internal float DownTime { get { return Buttons.Select(b => b.downTime).DefaultIfEmpty(float.NegativeInfinity).Max(); } }
  }

  /// <summary>
  /// Binds the game's buttons to the devices there are now; JoyJump has a control only when a gamepad
  /// was added first.
  /// </summary>
  public static void Initialize()
  {
    instance = new ZInput();
    Keyboard k = Keyboard.current;
    instance.Bind("Forward", k[Key.W]);
    instance.Bind("Backward", k[Key.S]);
    instance.Bind("Left", k[Key.A]);
    instance.Bind("Right", k[Key.D]);
    instance.Bind("Jump", k[Key.Space]);
    instance.Bind("JoyJump", InputSystem.devices.OfType<Gamepad>().Select(g => g.buttonSouth).ToArray());
    instance.Bind("Use", k[Key.E]);
    instance.Bind("Attack", Mouse.current.leftButton);
    instance.Bind("Block", Mouse.current.rightButton);
    for (int i = 1; i <= 8; i++) instance.Bind("Hotbar" + i, k[Key.Digit1 + i - 1]);
  }

  void Bind(string name, params InputControl[] controls)
  {
    var action = new InputAction();
    action.controls.AddRange(controls);
    m_buttons[name] = new ButtonDef { Name = name, ButtonAction = action };
  }

  public ButtonDef GetButtonDef(string name) { return m_buttons.TryGetValue(name, out ButtonDef button) ? button : null; }
  public static bool GetButton(string name) { return instance?.GetButtonDef(name)?.Held == true; }
  public static bool GetButtonDown(string name) { return instance?.GetButtonDef(name)?.Pressed == true; }
  public static bool GetButtonUp(string name) { return instance?.GetButtonDef(name)?.Released == true; }
  /// <summary>
  /// How long the button has been held, 0 when it is not.
  /// </summary>
  public static float GetButtonPressedTimer(string name) { ButtonDef button = instance?.GetButtonDef(name); return button != null && button.Held ? Time.unscaledTime - button.DownTime : 0f; }
  public static float GetButtonLastPressedTimer(string name) { ButtonDef button = instance?.GetButtonDef(name); return button == null ? float.MaxValue : Time.unscaledTime - button.DownTime; }
  public static float GetMouseScrollWheel() { return Mouse.current.scroll.ReadValue().y; }
}
