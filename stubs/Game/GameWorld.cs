// Stand-in for the game's own world (not a game class): GameWorld builds the local game and plays the host's part for example/ and tests.
//
// Host API (all static):
//   Create()                          builds ZNet (a local game that is its own server, local peer uid LocalUid),
//                                     ZRoutedRpc, ZNetScene with every content prefab (under an inactive container),
//                                     the hammer table "_HammerPieceTable" and the local admin Player at the origin,
//                                     who already knows Wood and Stone. Idempotent.
//   Player Player / PieceTable Hammer the local player and the hammer's piece table.
//   ItemDrop.ItemData CreateItem(string prefabName, int stack = 1)   a new item of that prefab (null if unknown).
//   bool GiveItem(string prefabName, int amount)                     adds it to the player's inventory (Inventory.AddItem).
//   bool LearnItem(string prefabName)                                Player.AddKnownItem with a new item of that prefab.
//   void OpenHammer()                                                Player.SetPlaceMode(Hammer).
//   bool SelectPiece(string name)    by piece m_name or prefab name: selects its category in the hammer, then
//                                     Player.SetSelectedPiece(column, row); false if the build menu does not list it.
//   GameObject PlaceSelectedPiece(Vector3 position, float yawDegrees = 0)   see Player.PlaceSelectedPiece.
//   void Hover(GameObject target)    what the player looks at; Player.LastHoverText holds the HUD text after a frame.
//   bool OpenContainer(GameObject target) / void CloseContainer(GameObject target)   Container.Interact / Close.
//   InventoryGrid GridFor(Inventory inventory)   the (cached) drag-and-drop grid showing that inventory.
//   void SetOwner(GameObject target, long uid)   hands the object's ZDO to another peer (LocalUid to take it back).
//   void BecomeClient(long serverUid = 2000)     this game joins another server: ZNet is no longer the server and
//                                     a new ZRoutedRpc routes to serverUid (calls to it are printed as sent).
//   void SetLocalAdmin(bool admin)   the local player's admin flag (matters as a client; a host is always admin-or-host).
//   ZNetPeer AddPeer(long uid, string hostName, bool admin)   a connected peer; admin puts its host name in the admin list.
//   bool DeliverRoutedCall(long senderUid, string method, params object[] args)   runs the handler registered under
//                                     method with that sender, as when the peer's routed call arrives; false if none.
using System.Collections.Generic;
using UnityEngine;

public static class GameWorld
{
    public const long LocalUid = 1000L;

    private static readonly Dictionary<Inventory, InventoryGrid> Grids = new Dictionary<Inventory, InventoryGrid>();
    private static Material s_material;

    public static Player Player => Player.m_localPlayer;

    public static PieceTable Hammer => ZNetScene.instance ? ZNetScene.instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>() : null;

    private static readonly string[] MeatItems =
    {
        "RawMeat", "DeerMeat", "NeckTail", "BjornMeat", "SerpentMeat", "WolfMeat", "LoxMeat", "ChickenMeat", "HareMeat",
        "BugMeat", "AsksvinMeat", "VoltureMeat", "BoneMawSerpentMeat", "MooseMeat", "SealBlubber",
        "CookedMeat", "CookedDeerMeat", "NeckTailGrilled", "CookedBjornMeat", "SerpentMeatCooked", "CookedWolfMeat",
        "CookedLoxMeat", "CookedChickenMeat", "CookedHareMeat", "CookedBugMeat", "CookedAsksvinMeat", "CookedVoltureMeat",
        "CookedBoneMawSerpentMeat", "CookedMooseMeat", "CookedSealBlubber", "Entrails"
    };

    private static readonly string[] FishItems =
    {
        "FishRaw", "FishAnglerRaw", "Fish1", "Fish2", "Fish3", "Fish4_cave", "Fish5", "Fish6", "Fish7", "Fish8", "Fish9",
        "Fish10", "Fish11", "Fish12", "FishCooked", "SmokedFish"
    };

    public static void Create()
    {
        if (ZNet.instance != null && Player.m_localPlayer)
        {
            return;
        }
        ZNet.instance = new ZNet(LocalUid);
        ZRoutedRpc.instance = new ZRoutedRpc(LocalUid);
        ZNetScene scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        ZNetScene.instance = scene;
        s_material = new Material(Shader.Find("Standard")) { name = "stand_in" };

        foreach (string name in MeatItems)
        {
            Item(name, 20, new Vector3(0.3f, 0.12f, 0.12f));
        }
        foreach (string name in FishItems)
        {
            Item(name, 20, new Vector3(0.5f, 0.1f, 0.15f));
        }
        ItemDrop wood = Item("Wood", 50, new Vector3(1f, 0.2f, 0.2f));
        Item("LeatherScraps", 50, new Vector3(0.3f, 0.02f, 0.3f));
        Item("Flint", 50, new Vector3(0.1f, 0.1f, 0.1f));
        ItemDrop stone = Item("Stone", 50, new Vector3(0.2f, 0.2f, 0.2f));
        Item("Honey", 50, new Vector3(0.1f, 0.15f, 0.1f));

        GameObject firePit = SimplePiece("fire_pit", "$piece_firepit", Piece.PieceCategory.Misc, new Vector3(1.5f, 0.3f, 1.5f), Req(stone, 5), Req(wood, 2));
        GameObject workbench = SimplePiece("piece_workbench", "$piece_workbench", Piece.PieceCategory.Crafting, new Vector3(2f, 1f, 1f), Req(wood, 10));
        workbench.AddComponent<CraftingStation>();
        GameObject wall = SimplePiece("wood_wall", "$piece_woodwall", Piece.PieceCategory.Building, new Vector3(2f, 2f, 0.2f), Req(wood, 2));
        GameObject barrel = Barrel(Req(wood, 10));
        CookingStation(Req(wood, 4));

        GameObject tableObject = NewPrefab("_HammerPieceTable");
        PieceTable table = tableObject.AddComponent<PieceTable>();
        table.m_categories.AddRange(new[] { Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting, Piece.PieceCategory.Building, Piece.PieceCategory.Furniture });
        table.m_categoryLabels.AddRange(new[] { "Misc", "Crafting", "Building", "Furniture" });
        table.m_pieces.AddRange(new[] { firePit, workbench, wall, barrel });

        GameObject playerObject = new GameObject("Player");
        Player player = playerObject.AddComponent<Player>();
        Player.m_localPlayer = player;
        player.LearnMaterial("$item_wood");
        player.LearnMaterial("$item_stone");
        // In play the game hides and locks the cursor.
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
    }

    public static ItemDrop.ItemData CreateItem(string prefabName, int stack = 1)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        return item;
    }

    public static bool GiveItem(string prefabName, int amount)
    {
        ItemDrop.ItemData item = CreateItem(prefabName, amount);
        return item != null && Player.GetInventory().AddItem(item);
    }

    public static bool LearnItem(string prefabName)
    {
        ItemDrop.ItemData item = CreateItem(prefabName);
        if (item == null)
        {
            return false;
        }
        Player.AddKnownItem(item);
        return true;
    }

    public static void OpenHammer()
    {
        Player.SetPlaceMode(Hammer);
    }

    public static bool SelectPiece(string name)
    {
        PieceTable table = Player.GetBuildPieces();
        if (!table)
        {
            return false;
        }
        foreach (Piece.PieceCategory category in table.m_categories)
        {
            List<Piece> pieces = table.GetAvailableInCategory(category);
            for (int i = 0; i < pieces.Count; i++)
            {
                if (pieces[i] && (pieces[i].m_name == name || pieces[i].gameObject.name == name))
                {
                    table.SetCategory(category);
                    Player.SetSelectedPiece(new Vector2Int(i % PieceTable.Columns, i / PieceTable.Columns));
                    return true;
                }
            }
        }
        return false;
    }

    public static GameObject PlaceSelectedPiece(Vector3 position, float yawDegrees = 0f)
    {
        return Player.PlaceSelectedPiece(position, Quaternion.Euler(0f, yawDegrees, 0f));
    }

    public static void Hover(GameObject target)
    {
        Player.SetHoverObject(target);
    }

    public static bool OpenContainer(GameObject target)
    {
        Container container = target ? target.GetComponentInParent<Container>() : null;
        return container && container.Interact(Player, false, false);
    }

    public static void CloseContainer(GameObject target)
    {
        Container container = target ? target.GetComponentInParent<Container>() : null;
        if (container)
        {
            container.Close();
        }
    }

    public static InventoryGrid GridFor(Inventory inventory)
    {
        if (!Grids.TryGetValue(inventory, out InventoryGrid grid) || !grid)
        {
            grid = new GameObject("InventoryGrid").AddComponent<InventoryGrid>();
            grid.SetInventory(inventory);
            Grids[inventory] = grid;
        }
        return grid;
    }

    public static void SetOwner(GameObject target, long uid)
    {
        ZNetView view = target ? target.GetComponentInParent<ZNetView>() : null;
        if (view && view.GetZDO() != null)
        {
            view.GetZDO().SetOwner(uid);
        }
    }

    public static void BecomeClient(long serverUid = 2000L)
    {
        ZNet.instance.SetServer(false);
        ZRoutedRpc.instance = new ZRoutedRpc(serverUid);
    }

    public static void SetLocalAdmin(bool admin)
    {
        ZNet.instance.SetLocalAdmin(admin);
    }

    public static ZNetPeer AddPeer(long uid, string hostName, bool admin)
    {
        return ZNet.instance.AddPeer(uid, hostName, admin);
    }

    public static bool DeliverRoutedCall(long senderUid, string method, params object[] args)
    {
        return ZRoutedRpc.instance != null && ZRoutedRpc.instance.Deliver(senderUid, method, args);
    }

    // ---- content ----

    private static GameObject NewPrefab(string name)
    {
        GameObject prefab = new GameObject(name);
        ZNetScene.instance.AddPrefab(prefab);
        return prefab;
    }

    private static GameObject Child(Transform parent, string name, Vector3 localPosition)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    private static Mesh MakeMesh(string name, Vector3 size)
    {
        return new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
    }

    private static MeshRenderer MeshPart(Transform parent, string name, Vector3 localPosition, Vector3 size)
    {
        GameObject part = Child(parent, name, localPosition);
        part.AddComponent<MeshFilter>().sharedMesh = MakeMesh(name, size);
        MeshRenderer renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { s_material };
        return renderer;
    }

    private static Piece.Requirement Req(ItemDrop item, int amount)
    {
        return new Piece.Requirement { m_resItem = item, m_amount = amount };
    }

    private static ItemDrop Item(string name, int maxStack, Vector3 size)
    {
        GameObject prefab = NewPrefab(name);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        MeshPart(prefab.transform, "model", new Vector3(0f, size.y / 2f, 0f), size);
        prefab.AddComponent<BoxCollider>().size = size;
        return drop;
    }

    // Piece, ZNetView (before any component that reads it in Awake) and WearNTear on the root.
    private static GameObject PieceRoot(string prefabName, string pieceName, Piece.PieceCategory category, params Piece.Requirement[] resources)
    {
        GameObject prefab = NewPrefab(prefabName);
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = pieceName;
        piece.m_description = pieceName + "_description";
        piece.m_category = category;
        piece.m_resources = resources;
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<WearNTear>();
        return prefab;
    }

    private static GameObject SimplePiece(string prefabName, string pieceName, Piece.PieceCategory category, Vector3 size, params Piece.Requirement[] resources)
    {
        GameObject prefab = PieceRoot(prefabName, pieceName, category, resources);
        MeshPart(prefab.transform, "model", new Vector3(0f, size.y / 2f, 0f), size);
        BoxCollider collider = prefab.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, size.y / 2f, 0f);
        collider.size = size;
        return prefab;
    }

    private static GameObject Barrel(Piece.Requirement wood)
    {
        GameObject prefab = PieceRoot("piece_chest_barrel", "$piece_chest_barrel", Piece.PieceCategory.Furniture, wood);
        Container container = prefab.AddComponent<Container>();
        container.m_name = "Barrel";
        container.m_width = 6;
        container.m_height = 2;
        CapsuleCollider capsule = prefab.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.6f, 0f);
        capsule.radius = 0.5f;
        capsule.height = 1.2f;
        MeshPart(prefab.transform, "barrel", new Vector3(0f, 0.6f, 0f), new Vector3(1f, 1.2f, 1f));
        return prefab;
    }

    // Iron cooking station: main parts (LOD0), a lower-LOD part (LOD1), a skinned chain, blocking
    // boxes and a trigger. The model sits off-centre and below ground so the mod has to re-align it.
    private static void CookingStation(Piece.Requirement resource)
    {
        GameObject prefab = PieceRoot("piece_cookingstation_iron", "$piece_cookingstation_iron", Piece.PieceCategory.Crafting, resource);
        Texture2D texture = new Texture2D(64, 64);
        prefab.GetComponent<Piece>().m_icon = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        prefab.GetComponent<Piece>().m_icon.name = "cookingstation_iron_icon";

        GameObject model = Child(prefab.transform, "model", new Vector3(0.2f, -0.1f, 0f));
        GameObject frame = Child(model.transform, "frame", Vector3.zero);
        MeshRenderer legLeft = MeshPart(frame.transform, "iron_leg_left", new Vector3(-0.9f, 0.6f, 0f), new Vector3(0.08f, 1.2f, 0.08f));
        MeshRenderer legRight = MeshPart(frame.transform, "iron_leg_right", new Vector3(0.9f, 0.6f, 0f), new Vector3(0.08f, 1.2f, 0.08f));
        MeshRenderer bar = MeshPart(frame.transform, "iron_bar", new Vector3(0f, 1.15f, 0f), new Vector3(1.9f, 0.06f, 0.06f));
        MeshRenderer grate = MeshPart(model.transform, "iron_grate", new Vector3(0f, 0.35f, 0f), new Vector3(1.2f, 0.04f, 0.8f));
        MeshRenderer lod1 = MeshPart(model.transform, "iron_rack_lod1", new Vector3(0f, 0.6f, 0f), new Vector3(2f, 1.2f, 0.8f));

        GameObject chain = Child(frame.transform, "chain", new Vector3(0f, 0.9f, 0f));
        SkinnedMeshRenderer skinned = chain.AddComponent<SkinnedMeshRenderer>();
        skinned.sharedMesh = MakeMesh("iron_chain", new Vector3(0.05f, 0.5f, 0.05f));
        skinned.localBounds = skinned.sharedMesh.bounds;
        skinned.sharedMaterials = new[] { s_material };

        LODGroup lodGroup = prefab.AddComponent<LODGroup>();
        lodGroup.SetLODs(new[]
        {
            new LOD(0.25f, new Renderer[] { legLeft, legRight, bar, grate }),
            new LOD(0.05f, new Renderer[] { lod1 })
        });

        GameObject colliders = Child(prefab.transform, "collider", Vector3.zero);
        BoxCollider left = colliders.AddComponent<BoxCollider>();
        left.center = new Vector3(-0.9f, 0.5f, 0f);
        left.size = new Vector3(0.1f, 1.2f, 0.1f);
        BoxCollider right = colliders.AddComponent<BoxCollider>();
        right.center = new Vector3(0.9f, 0.5f, 0f);
        right.size = new Vector3(0.1f, 1.2f, 0.1f);
        BoxCollider top = colliders.AddComponent<BoxCollider>();
        top.center = new Vector3(0f, 1.05f, 0f);
        top.size = new Vector3(1.9f, 0.1f, 0.1f);
        BoxCollider use = Child(prefab.transform, "use", new Vector3(0f, 0.6f, 0f)).AddComponent<BoxCollider>();
        use.isTrigger = true;
        use.size = new Vector3(2f, 1.2f, 1f);
    }
}
