// Stand-in for the host game's prefab scene (global namespace): the vanilla prefabs the plugin names, with blank placeholder meshes.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's prefab registry. Starting it builds the vanilla prefabs, inactive, and then the modding library
/// announces that they are available.
/// </summary>
public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    /// <summary>
    /// Every placeholder model shares this one mesh, which has no vertices, so the models draw
    /// nothing. The game's own prefabs carry real meshes.
    /// </summary>
    static readonly Mesh Cube = new Mesh { name = "placeholder" };
    Transform root;

    void Awake()
    {
        instance = this;
        root = new GameObject("_Prefabs").transform;
        root.SetParent(transform, false);
        // Every prefab is parented under this inactive root, so each one is inactive in hierarchy
        // and its components never run Awake or Start, as game prefab assets never do. A clone
        // instantiated without a parent comes out active.
        root.gameObject.SetActive(false);
        BuildCart();
        var beam = Prefab("wood_beam"); Piece(beam, "$piece_woodbeam", 30f); Model(beam.transform, "new", new Vector3(2f, 0.26f, 0.26f));
        var chair = Prefab("piece_chair02"); Piece(chair, "$piece_chair", 100f);
        Model(Node(chair.transform, "New"), "high", new Vector3(0.8f, 1.3f, 0.8f));
        Seat(chair, new Vector3(0f, 0.5f, 0.1f), "attach_chair");
        var chest = Prefab("piece_chest_wood"); Piece(chest, "$piece_chestwood", 200f); chest.AddComponent<Container>().m_name = "$piece_chestwood";
        var lid = Node(chest.transform, "New");
        Model(lid, "woodchest", new Vector3(1.2f, 0.6f, 0.8f));
        Model(lid, "woodchesttop_closed", new Vector3(1.2f, 0.2f, 0.8f)).localPosition = new Vector3(0f, 0.4f, 0f);
        var raft = Prefab("Raft"); Piece(raft, "$ship_raft", 300f);
        Model(raft.transform, "ship", new Vector3(3f, 0.4f, 4f));
        Seat(Node(raft.transform, "mast").gameObject, new Vector3(0.3f, 0.2f, 0.4f), "attach_mast");
        var bench = Prefab("piece_workbench"); Piece(bench, "$piece_workbench", 1000f); bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        Model(Node(Item("SurtlingCore", 1f, 20).transform, "attach"), "core", Vector3.one * 0.3f);
        Model(Item("Copper", 10f, 30).transform, "model", new Vector3(0.4f, 0.2f, 0.3f));
        Item("RoundLog", 2f, 50); Item("BronzeNails", 0.5f, 100); Item("DeerHide", 1f, 50);
        Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        Jotunn.Managers.PrefabManager.Instance.VanillaPrefabsAvailable();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p && p.name == name);

    void BuildCart()
    {
        var cart = Prefab("Cart");
        Piece(cart, "$tool_cart", 400f);
        cart.AddComponent<Vagon>();
        cart.AddComponent<Rigidbody>().mass = 100f;
        cart.AddComponent<Joint>();
        cart.AddComponent<BoxCollider>().size = new Vector3(1.5f, 0.6f, 2.5f);
        var body = Model(cart.transform, "body", new Vector3(1.5f, 0.6f, 2.5f));
        body.gameObject.AddComponent<LODGroup>();
        foreach (var wheel in new[] { "Wheel1", "Wheel2" })
            Model(Node(cart.transform, wheel), "default", new Vector3(0.2f, 1f, 1f));
        var storage = Node(cart.transform, "Container").gameObject.AddComponent<Container>();
        storage.m_name = "$tool_cart"; storage.m_width = 6; storage.m_height = 3; storage.m_bkg = new Sprite { name = "cart_bkg" };
    }

    GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root, false);
        m_prefabs.Add(go);
        return go;
    }

    static void Piece(GameObject go, string name, float health)
    {
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Piece>().m_name = name;
        go.AddComponent<WearNTear>().m_health = health;
    }

    GameObject Item(string name, float weight, int stack)
    {
        var go = Prefab(name);
        go.AddComponent<ZNetView>();
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant(); shared.m_weight = weight; shared.m_maxStackSize = stack;
        return go;
    }

    static Transform Node(Transform parent, string name)
    {
        var node = new GameObject(name).transform;
        node.SetParent(parent, false);
        return node;
    }

    /// <summary>A placeholder model: the blank unit cube, scaled to the part's size.</summary>
    static Transform Model(Transform parent, string name, Vector3 size)
    {
        var node = Node(parent, name);
        node.localScale = size;
        node.gameObject.AddComponent<MeshFilter>().sharedMesh = Cube;
        node.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(name) };
        return node;
    }

    static void Seat(GameObject go, Vector3 attach, string animation)
    {
        var chair = go.AddComponent<Chair>();
        chair.m_attachPoint = Node(go.transform, "attachpoint");
        chair.m_attachPoint.localPosition = attach;
        chair.m_attachAnimation = animation;
    }
}
