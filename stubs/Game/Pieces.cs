// Stand-in for the game's own classes (Valheim, global namespace): build pieces (Piece, PieceTable, WearNTear, CraftingStation) and Container. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    // Values from Max on are free for new categories (Jotunn adds them).
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        Building = 2,
        Furniture = 3,
        Max = 4,
        All = 100
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    // Called on a new placement; the creator is kept in the ZDO when this peer owns it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsOwner())
        {
            view.GetZDO().Set("creator", uid);
        }
    }
}

public class CraftingStation : MonoBehaviour
{
}

public class WearNTear : MonoBehaviour
{
    public bool m_autoCreateFragments = true;
}

public class PieceTable : MonoBehaviour
{
    public const int Columns = 10;

    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public List<Piece> m_enabledPieces = new List<Piece>();

    private List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    private Piece.PieceCategory m_selectedCategory;
    private readonly Dictionary<Piece.PieceCategory, Vector2Int> m_selectedPiece = new Dictionary<Piece.PieceCategory, Vector2Int>();

    // A piece is available when the recipe is known or the player knows every material it needs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        // hideUnavailable is ignored in this stub. The game uses it to leave out pieces whose
        // requirements the player doesn't meet.
        int count = (int)Piece.PieceCategory.Max;
        foreach (Piece.PieceCategory category in m_categories)
        {
            count = Math.Max(count, (int)category + 1);
        }
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (piece && piece.m_category != Piece.PieceCategory.All)
            {
                count = Math.Max(count, (int)piece.m_category + 1);
            }
        }
        while (m_availablePiecesByCategory.Count < count)
        {
            m_availablePiecesByCategory.Add(new List<Piece>());
        }
        foreach (List<Piece> list in m_availablePiecesByCategory)
        {
            list.Clear();
        }
        m_availablePieces.Clear();
        m_enabledPieces.Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece || (int)piece.m_category < 0 || (int)piece.m_category >= count)
            {
                continue;
            }
            bool known = noPlacementCost || (knownRecipies != null && knownRecipies.Contains(piece.m_name)) || KnowsMaterials(piece, player);
            if (!known)
            {
                continue;
            }
            m_availablePieces.Add(piece);
            if (piece.m_enabled)
            {
                m_enabledPieces.Add(piece);
            }
            m_availablePiecesByCategory[(int)piece.m_category].Add(piece);
        }
    }

    private static bool KnowsMaterials(Piece piece, Player player)
    {
        if (!player)
        {
            return false;
        }
        foreach (Piece.Requirement requirement in piece.m_resources ?? new Piece.Requirement[0])
        {
            if (requirement != null && requirement.m_resItem && !player.IsMaterialKnown(requirement.m_resItem.m_itemData.m_shared.m_name))
            {
                return false;
            }
        }
        return true;
    }

    public Piece GetPiece(Vector2Int p)
    {
        List<Piece> pieces = GetAvailableInCategory(m_selectedCategory);
        int index = p.y * Columns + p.x;
        return p.x >= 0 && p.x < Columns && index >= 0 && index < pieces.Count ? pieces[index] : null;
    }

    public Vector2Int GetSelectedIndex()
    {
        return m_selectedPiece.TryGetValue(m_selectedCategory, out Vector2Int p) ? p : new Vector2Int(0, 0);
    }

    public void SetSelected(Vector2Int p)
    {
        m_selectedPiece[m_selectedCategory] = p;
    }

    public Piece GetSelectedPiece()
    {
        return GetPiece(GetSelectedIndex());
    }

    public void SetCategory(Piece.PieceCategory category)
    {
        m_selectedCategory = category;
    }

    // Host: the pieces the last UpdateAvailable listed under a category (build menu order).
    public List<Piece> GetAvailableInCategory(Piece.PieceCategory category)
    {
        int index = (int)category;
        return index >= 0 && index < m_availablePiecesByCategory.Count ? m_availablePiecesByCategory[index] : new List<Piece>();
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;

    private Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null)
        {
            return;
        }
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        bool empty = m_inventory == null || m_inventory.GetAllItems().Count == 0;
        return m_name + (empty ? " (empty)" : "") + "\n[E] Open";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // character and alt are ignored here. The game checks the character's access and whether
        // the container is already in use, but this opens it whenever it has an inventory and hold
        // is false.
        if (hold || m_inventory == null)
        {
            return false;
        }
        m_inUse = true;
        InventoryGui.Visible = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsInUse()
    {
        return m_inUse;
    }

    // Host: the player closes the container window, and the inventory screen with it.
    public void Close()
    {
        m_inUse = false;
        InventoryGui.Visible = false;
    }

    public bool IsOpen()
    {
        return m_inUse;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}
