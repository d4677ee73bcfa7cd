// Stand-in for the game's own classes (Valheim, global namespace): items and inventories (Vector2i, ItemDrop, Inventory, InventoryGrid). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2i other && Equals(other); }
    public override int GetHashCode() { return x * 1000003 ^ y; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        [NonSerialized]
        public GameObject m_dropPrefab;

        // Shallow copy: the clone shares m_shared and m_dropPrefab, as in the game.
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public override string ToString()
        {
            return (m_dropPrefab ? m_dropPrefab.name : m_shared.m_name) + " x" + m_stack + " at " + m_gridPos;
        }
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
    }

    private void Awake()
    {
        // A world copy points back at its prefab by name, as the game does.
        string prefabName = gameObject.name.Replace("(Clone)", "").Trim();
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab)
        {
            m_itemData.m_dropPrefab = prefab;
        }
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || !item.m_dropPrefab)
        {
            return null;
        }
        GameObject dropped = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = dropped.GetComponent<ItemDrop>();
        if (!drop)
        {
            return null;
        }
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_gridPos = new Vector2i(0, 0);
        return drop;
    }
}

public class Inventory
{
    public Action m_onChanged;

    private readonly string m_name;
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// bkg is ignored, and name is stored but never read. The game's Inventory keeps the background
    /// sprite for its grid screen.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    }

    /// <summary>
    /// This matches an item by its drop prefab's name when it has one, and by m_shared.m_name
    /// otherwise. The game's CountItems compares m_shared.m_name with the name given.
    /// </summary>
    public int CountItems(string prefabName)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (KindOf(item) == prefabName)
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        return item != null && Fits(item, stack <= 0 ? item.m_stack : stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop)
        {
            return false;
        }
        ItemDrop.ItemData probe = drop.m_itemData.Clone();
        probe.m_dropPrefab = prefab;
        return Fits(probe, stack <= 0 ? probe.m_stack : stack);
    }

    // Tops up stacks of the same kind, then puts the rest (this same instance) into the first free cell.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return false;
        }
        bool added = Add(item);
        Changed();
        return added;
    }

    // Adds a copy of amount of item at cell (x, y): into an empty cell or, when allowMerge, onto a
    // stack of the same kind with room for all of it. Nothing changes unless all of amount fits.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowMerge)
    {
        if (item == null || amount <= 0 || !InGrid(x, y))
        {
            return false;
        }
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        else if (allowMerge && SameKind(at, item) && at.m_shared.m_maxStackSize - at.m_stack >= amount)
        {
            at.m_stack += amount;
        }
        else
        {
            return false;
        }
        Changed();
        return true;
    }

    // Moves the whole stack when it all fits here; otherwise nothing moves.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || ReferenceEquals(fromInventory, this) || !Fits(item, item.m_stack))
        {
            return;
        }
        fromInventory.m_inventory.Remove(item);
        Add(item);
        fromInventory.Changed();
        Changed();
    }

    // Moves amount of item to cell (x, y): into an empty cell (the same instance when it is the
    // whole stack) or onto a stack of the same kind, as far as it has room. True when all moved.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null || !InGrid(x, y))
        {
            return false;
        }
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (ReferenceEquals(at, item))
        {
            return true;
        }
        if (amount <= 0 || (at != null && !SameKind(at, item)))
        {
            return false;
        }
        int moved = at == null ? amount : Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
        if (moved <= 0)
        {
            return false;
        }
        if (at == null && moved == item.m_stack)
        {
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else
        {
            if (at == null)
            {
                at = item.Clone();
                at.m_stack = 0;
                at.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(at);
            }
            at.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack <= 0)
            {
                fromInventory.m_inventory.Remove(item);
            }
        }
        fromInventory.Changed();
        if (!ReferenceEquals(fromInventory, this))
        {
            Changed();
        }
        return moved == amount;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    private void Changed()
    {
        m_onChanged?.Invoke();
    }

    internal static string KindOf(ItemDrop.ItemData item)
    {
        return item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
    }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return KindOf(a) == KindOf(b) && a.m_quality == b.m_quality;
    }

    private bool InGrid(int x, int y)
    {
        return x >= 0 && y >= 0 && x < m_width && y < m_height;
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    private bool Fits(ItemDrop.ItemData item, int stack)
    {
        int room = 0;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (!ReferenceEquals(other, item) && SameKind(other, item))
            {
                room += Math.Max(0, other.m_shared.m_maxStackSize - other.m_stack);
            }
        }
        int emptyCells = 0;
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    emptyCells++;
                }
            }
        }
        return room + emptyCells * Math.Max(1, item.m_shared.m_maxStackSize) >= stack;
    }

    private bool Add(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (item.m_stack <= 0)
            {
                return true;
            }
            if (!ReferenceEquals(other, item) && SameKind(other, item))
            {
                int moved = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
                if (moved > 0)
                {
                    other.m_stack += moved;
                    item.m_stack -= moved;
                }
            }
        }
        // The rest fills free cells a full stack at a time; this instance takes the last part.
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        while (item.m_stack > 0)
        {
            Vector2i cell = FindEmptySlot();
            if (cell.x < 0)
            {
                return false;
            }
            ItemDrop.ItemData part = item;
            if (item.m_stack > max)
            {
                part = item.Clone();
                part.m_stack = max;
                item.m_stack -= max;
            }
            part.m_gridPos = cell;
            m_inventory.Add(part);
            if (ReferenceEquals(part, item))
            {
                return true;
            }
        }
        return true;
    }
}

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;

    internal void SetInventory(Inventory inventory)
    {
        m_inventory = inventory;
    }

    // Drag and drop, as in the game: the item on its own cell stays; a whole stack dropped on another
    // kind (other name, other quality, or an unstackable item) swaps the two; anything else moves.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData itemAt = m_inventory.GetItemAt(pos.x, pos.y);
        if (ReferenceEquals(itemAt, item))
        {
            return true;
        }
        if (itemAt != null && amount == item.m_stack && (itemAt.m_shared.m_name != item.m_shared.m_name || itemAt.m_quality != item.m_quality || itemAt.m_shared.m_maxStackSize == 1))
        {
            fromInventory.RemoveItem(item);
            fromInventory.MoveItemToThis(m_inventory, itemAt, itemAt.m_stack, item.m_gridPos.x, item.m_gridPos.y);
            m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}
