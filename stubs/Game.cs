// Stand-in for the host game's classes (global namespace): networking of one peer, players, pieces, durability, containers, wards, water, camera, input and UI state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Every object here is owned by session 1, a fixed id, whereas the host game's session id tells
/// one peer apart from many. IsOwner is therefore true for every view until SetOwner changes its
/// owner.
/// </summary>
public static class ZDOMan
{
    /// <summary>This process is one peer; its id.</summary>
    public static long GetSessionID() => 1L;
}

/// <summary>A networked object's shared state: typed values by key, and its owning peer.</summary>
public sealed class ZDO
{
    readonly Dictionary<string, object> values = new Dictionary<string, object>();
    long owner;
    public ZDO(long owner) { this.owner = owner; }
    public long GetOwner() => owner;
    public void SetOwner(long peer) => owner = peer;
    T Get<T>(string key, T fallback) => values.TryGetValue(key, out var v) && v is T t ? t : fallback;
    public void Set(string key, long value) => values[key] = value;
    public void Set(string key, bool value) => values[key] = value;
    public void Set(string key, float value) => values[key] = value;
    public void Set(string key, Vector3 value) => values[key] = value;
    public long GetLong(string key, long fallback = 0L) => Get(key, fallback);
    public bool GetBool(string key, bool fallback = false) => Get(key, fallback);
    public float GetFloat(string key, float fallback = 0f) => Get(key, fallback);
    public Vector3 GetVec3(string key, Vector3 fallback) => Get(key, fallback);
}

public sealed class ZNetView : MonoBehaviour
{
    public bool m_persistent, m_distant;
    ZDO zdo;
    readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
    void Awake() => zdo = new ZDO(ZDOMan.GetSessionID());
    void OnDestroy() => zdo = null;
    public bool IsValid() => zdo != null;
    public ZDO GetZDO() => zdo;
    public bool IsOwner() => zdo != null && zdo.GetOwner() == ZDOMan.GetSessionID();
    public void Register<T>(string name, Action<long, T> handler) => handlers[name] = handler;
    public void Register<T1, T2>(string name, Action<long, T1, T2> handler) => handlers[name] = handler;
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> handler) => handlers[name] = handler;
    public void Register<T1, T2, T3, T4>(string name, Action<long, T1, T2, T3, T4> handler) => handlers[name] = handler;
    /// <summary>Sends to the owner.</summary>
    public void InvokeRPC(string method, params object[] args) { if (zdo != null) InvokeRPC(zdo.GetOwner(), method, args); }
    /// <summary>Sends to a peer; only this process's peer is reachable here, and it hears itself as the sender.</summary>
    public void InvokeRPC(long target, string method, params object[] args)
    {
        if (target != ZDOMan.GetSessionID() || !handlers.TryGetValue(method, out var handler)) return;
        try { handler.DynamicInvoke(new object[] { ZDOMan.GetSessionID() }.Concat(args).ToArray()); }
        catch (System.Reflection.TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}

public sealed class ZSyncTransform : MonoBehaviour { public bool m_syncPosition = true, m_syncRotation = true, m_syncBodyVelocity; }

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface IDoodadController
{
    bool IsValid();
    Component GetControlledComponent();
    Vector3 GetPosition();
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    void OnUseStop(Player player);
}

public static class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }

public sealed class Localization
{
    public static Localization instance { get; } = new Localization();
    public string m_language = "English";
    readonly Dictionary<string, string> words = new Dictionary<string, string>();
    public void AddWord(string key, string word) => words[key] = word;
    /// <summary>Replaces each $token by its word; $KEY_button by the key bound to that button.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m =>
        m.Groups[1].Value.StartsWith("KEY_") ? ZInput.KeyName(m.Groups[1].Value.Substring(4)) :
        words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
}
public class Humanoid : Character { }

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    static long nextID = 1000;
    public Transform m_eye;
    public string m_attachAnimation = "";
    public bool m_dead, m_teleporting;
    public readonly List<string> m_messages = new List<string>();
    readonly Inventory m_inventory = new Inventory(8, 4);
    long m_playerID;
    Transform m_attachPoint;
    Vector3 m_detachOffset;
    IDoodadController m_doodadController;
    // What the player's controls ask for this frame.
    public Vector3 m_moveDir;
    public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_block, m_blockHold, m_jump, m_crouch, m_run, m_autoRun, m_dodge;

    /// <summary>Spawns a player; the first one spawned is the local player.</summary>
    public static Player Spawn(Vector3 position)
    {
        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        return go.AddComponent<Player>();
    }
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_playerID = ++nextID;
        m_eye = new GameObject("eye").transform;
        m_eye.SetParent(transform, false);
        m_eye.localPosition = new Vector3(0f, 1.7f, 0f);
        s_players.Add(this);
        if (!m_localPlayer) m_localPlayer = this;
    }
    void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    /// <summary>A seated player moves with the point it is attached to.</summary>
    void LateUpdate()
    {
        if (m_doodadController != null && !m_doodadController.IsValid()) StopDoodadControl();
        if (!m_attachPoint) return;
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
    }
    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p && p.m_playerID == playerID);
    public long GetPlayerID() => m_playerID;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public Inventory GetInventory() => m_inventory;
    public void Message(MessageHud.MessageType type, string text) => m_messages.Add(Localization.instance.Localize(text));
    public bool IsAttached() => m_attachPoint;
    public Transform GetAttachPoint() => m_attachPoint;
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos)
    {
        m_attachPoint = attachPoint;
        m_attachAnimation = attachAnimation;
        m_detachOffset = detachOffset;
        LateUpdate();
    }
    public void AttachStop()
    {
        if (!m_attachPoint) return;
        transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attachPoint = null;
    }
    public IDoodadController GetDoodadController() => m_doodadController;
    public void StartDoodadControl(IDoodadController controller) => m_doodadController = controller;
    public void StopDoodadControl()
    {
        var controller = m_doodadController;
        m_doodadController = null;
        if (controller != null && controller.IsValid()) controller.OnUseStop(this);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir; m_attack = attack; m_attackHold = attackHold; m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold; m_block = block; m_blockHold = blockHold; m_jump = jump;
        m_crouch = crouch; m_run = run; m_autoRun = autoRun; m_dodge = dodge;
    }
    /// <summary>Uses what the player looks at.</summary>
    public bool Interact(GameObject target, bool hold, bool alt)
    {
        var interactable = target.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }
    public string GetHoverText(GameObject target) => target.GetComponentInParent<Hoverable>()?.GetHoverText() ?? "";
    /// <summary>Builds a piece from a piece table's prefab.</summary>
    public GameObject PlacePiece(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        var placed = Instantiate(prefab, position, rotation);
        placed.GetComponent<Piece>()?.SetCreator(m_playerID);
        return placed;
    }
    /// <summary>Dismantles a piece with the hammer, refunding its recoverable resources.</summary>
    public bool RemovePiece(Piece piece)
    {
        var wear = piece.GetComponent<WearNTear>();
        if (!piece.m_canBeRemoved || (wear && !wear.CanBeRemoved())) return false;
        foreach (var resource in piece.m_resources) if (resource.m_recover) m_inventory.AddItem(resource.m_resItem, resource.m_amount);
        Destroy(piece.gameObject);
        return true;
    }
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    [Serializable]
    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        [Serializable] public sealed class SharedData { public string m_name = ""; public float m_weight = 1f; public int m_maxStackSize = 1; }
    }
}

public sealed class Inventory
{
    readonly int m_width, m_height;
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Inventory(int width, int height) { m_width = width; m_height = height; }
    /// <summary>Stacks onto stacks of the same item, then fills free slots; refuses what does not fit.</summary>
    public bool AddItem(ItemDrop prefab, int amount)
    {
        var shared = prefab.m_itemData.m_shared;
        var stacks = m_inventory.Where(i => i.m_shared == shared).ToList();
        if (amount > stacks.Sum(i => shared.m_maxStackSize - i.m_stack) + (m_width * m_height - m_inventory.Count) * shared.m_maxStackSize) return false;
        foreach (var stack in stacks)
        {
            int moved = Math.Min(amount, shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved; amount -= moved;
        }
        for (; amount > 0; amount -= shared.m_maxStackSize)
            m_inventory.Add(new ItemDrop.ItemData { m_shared = shared, m_stack = Math.Min(amount, shared.m_maxStackSize) });
        return true;
    }
    public float GetTotalWeight() => m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);
}

public sealed class CraftingStation : MonoBehaviour { public string m_name = ""; }
public sealed class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new List<GameObject>(); }
public sealed class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }
    [Serializable] public sealed class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public bool m_recover = true; }
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public bool m_noInWater, m_canBeRemoved = true;
    public int m_comfort;
    public GameObject m_comfortObject;
    public Requirement[] m_resources = new Requirement[0];
    ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();
    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator") : 0L;
    public void SetCreator(long playerID) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("creator", playerID); }
}

/// <summary>A piece's durability: health kept in the ZDO, lost to damage, destroyed at zero.</summary>
public sealed class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public List<Renderer> m_nonSolidRenderers = new List<Renderer>();
    public bool m_noSupportWear = true, m_noRoofWear = true, m_supports = true, m_staticPosition = true, m_snowDamageImmune, m_ashDamageImmune, m_burnable = true;
    public float m_health = 100f;
    ZNetView m_nview;
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }
    float Health => m_nview.GetZDO().GetFloat("health", m_health);
    public float GetHealthPercentage() => m_nview && m_nview.IsValid() ? Mathf.Clamp01(Health / m_health) : 1f;
    public void Damage(HitData hit) { if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        float health = Health - hit.m_damage;
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f) Destroy(gameObject);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_nview && m_nview.IsValid();
}

public sealed class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult }
    public HitType m_hitType;
    /// <summary>
    /// This is a single number here, while the host game's HitData carries damage split by type.
    /// WearNTear.RPC_Damage subtracts this number straight from health, with no resistances
    /// applied.
    /// </summary>
    public float m_damage;
    public long m_attacker;
    public bool HaveAttacker() => m_attacker != 0L;
}

/// <summary>A ward: covers a radius, can be disabled, and lets its creator and its permitted players in.</summary>
public sealed class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();
    void Awake() => m_allAreas.Add(this);
    void OnDestroy() => m_allAreas.Remove(this);
    bool IsEnabled() => m_enabled;
    bool IsInside(Vector3 point, float radius)
    {
        var offset = point - transform.position;
        offset.y = 0f;
        return offset.magnitude < m_radius + radius;
    }
    bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
    bool HaveLocalAccess()
    {
        var player = Player.m_localPlayer;
        var piece = GetComponent<Piece>();
        return player && ((piece && piece.GetCreator() == player.GetPlayerID()) || IsPermitted(player.GetPlayerID()));
    }
    /// <summary>Whether the local player may act at a point: every covering ward (enabled, or any with wardCheck) must let them in.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        m_allAreas.All(area => !area || !(wardCheck || area.IsEnabled()) || !area.IsInside(point, radius) || area.HaveLocalAccess());
}

public sealed class EffectList { }
public sealed class DropTable { }
/// <summary>The cart's own script.</summary>
public sealed class Vagon : MonoBehaviour { }
public sealed class Chair : MonoBehaviour { public Transform m_attachPoint; public string m_attachAnimation = "attach_chair"; }

public sealed class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public Sprite m_bkg;
    public EffectList m_openEffects = new EffectList(), m_closeEffects = new EffectList();
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_destroyedLootPrefab, m_open, m_closed;
    public int m_width = 3, m_height = 2;
    public Vagon m_wagon;
    public ZNetView m_rootObjectOverride;
    public bool m_checkGuardStone, m_autoDestroyEmpty;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    Inventory m_inventory;
    void Awake() => m_inventory = new Inventory(m_width, m_height);
    void OnDestroy() { if (InventoryGui.m_currentContainer == this) InventoryGui.m_currentContainer = null; }
    public Inventory GetInventory() => m_inventory;
    /// <summary>Opens the inventory, where the wards let the player in.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        InventoryGui.m_currentContainer = this;
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Open");
}

public enum LiquidType { Water, Tar }

/// <summary>A body of liquid: a trigger box whose top is its surface.</summary>
public sealed class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();
    public LiquidType m_liquidType;
    void Awake() => Instances.Add(this);
    void OnDestroy() => Instances.Remove(this);
    public LiquidType GetLiquidType() => m_liquidType;
    /// <summary>
    /// This returns the top of the collider's bounds as a flat surface and ignores point and
    /// waveFactor, whereas the host game's water surface includes waves.
    /// </summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => GetComponent<Collider>().bounds.max.y;
}

public static class Floating
{
    /// <summary>The surface of the liquid the point is in, else -10000.</summary>
    public static float GetLiquidLevel(Vector3 point, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        foreach (var volume in WaterVolume.Instances)
            if (volume && volume.isActiveAndEnabled && volume.GetLiquidType() == type && volume.GetComponent<Collider>().bounds.Contains(point))
                return volume.GetWaterSurface(point, waveFactor);
        return -10000f;
    }
}

/// <summary>The game camera: zooms with the wheel and is placed every frame through GetCameraPosition.</summary>
public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public static bool m_freeFly;
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 6f, m_minWaterDistance = 0.3f, m_nearClipPlaneMin = 0.1f, m_nearClipPlaneMax = 0.5f;
    public bool m_waterClipping;
    public LayerMask m_blockCameraMask;
    public Camera m_camera;
    void Awake()
    {
        instance = this;
        m_camera = gameObject.AddComponent<Camera>();
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool InFreeFly() => m_freeFly;
    void LateUpdate()
    {
        if (!Menu.IsVisible()) m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), m_minDistance, m_maxDistance);
        GetCameraPosition(Time.deltaTime, out var position, out var rotation);
        transform.position = position;
        transform.rotation = rotation;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        var player = Player.m_localPlayer;
        rot = player ? player.m_eye.rotation : transform.rotation;
        // The camera sits straight behind the eye at m_distance with no smoothing and no
        // obstruction test, so dt, m_blockCameraMask and the water settings take no part here. The
        // host game's camera pulls in against blocking geometry.
        pos = player ? player.m_eye.position - rot * Vector3.forward * m_distance : transform.position;
    }
}

/// <summary>Named buttons over the keys and mouse; the host turns the wheel.</summary>
public static class ZInput
{
    static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
    {
        ["Use"] = KeyCode.E, ["Hide"] = KeyCode.R, ["Block"] = KeyCode.Mouse1, ["AutoRun"] = KeyCode.Q,
        ["ToggleWalk"] = KeyCode.C, ["AutoPickup"] = KeyCode.V,
    };
    static float scroll;
    static int scrollFrame = -1;
    public static void Scroll(float value) { scroll = value; scrollFrame = Time.frameCount + 1; }
    public static float GetMouseScrollWheel() => scrollFrame == Time.frameCount ? scroll : 0f;
    internal static string KeyName(string button) => Buttons.TryGetValue(button, out var key) ? key.ToString() : button;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Buttons.TryGetValue(name, out var key) && Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => Buttons.TryGetValue(name, out var key) && Input.GetKeyUp(key);
}

// Open windows and text fields, which the host opens and closes.
public sealed class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}
public static class Console { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class TextInput { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class Menu { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class StoreGui { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class Minimap { public static bool m_open; public static bool IsOpen() => m_open; }
public static class InventoryGui
{
    public static bool m_visible;
    public static Container m_currentContainer;
    public static bool IsVisible() => m_visible || m_currentContainer;
}
public static class Hud
{
    public static bool m_pieceSelection, m_radial;
    public static bool IsPieceSelectionVisible() => m_pieceSelection;
    public static bool InRadial() => m_radial;
}
