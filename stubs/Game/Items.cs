// Stand-in for the game's classes: items, the inventory, the object database and recipes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class StringExtensionMethods
{
    // The same in every run, unlike string.GetHashCode (FNV-1a).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // Gives other values than the game's own GetStableHashCode, which uses a different
            // formula, so hashes from this stub do not match the game's.
            int h = (int)2166136261;
            foreach (char c in str) h = (h ^ c) * 16777619;
            return h;
        }
    }
}

public static class Utils
{
    // "Wood(Clone)" -> "Wood".
    public static string GetPrefabName(GameObject go)
    {
        // Cuts only at '(', unlike the game, which also cuts at the first space, so "Black
        // metal(Clone)" gives "Black metal" here but "Black" in the game.
        int i = go.name.IndexOf('(');
        return i < 0 ? go.name : go.name.Substring(0, i).Trim();
    }
}

public class StatusEffect : ScriptableObject { }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { Material = 1, Utility = 18, Tool = 19 }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_dlc = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value;
            public float m_weight = 1f;
            public bool m_teleportable = true, m_questItem, m_useDurability;
            public StatusEffect m_equipStatusEffect, m_setStatusEffect;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1, m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        // Shares m_shared with the original, as the game's items do.
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public bool IsEquipable() => m_shared.m_itemType == ItemType.Utility || m_shared.m_itemType == ItemType.Tool;
    }
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name, int quality = -1) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (var item in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || itemQuality >= 0 && item.m_quality != itemQuality) continue;
            int n = Math.Min(item.m_stack, amount);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }

    // Tops up stacks of the same item and quality, then takes free slots row by row.
    public bool AddItem(GameObject prefab, int amount, int quality = 1)
    {
        var template = prefab.GetComponent<ItemDrop>().m_itemData;
        while (amount > 0)
        {
            var item = m_inventory.Find(i => i.m_shared.m_name == template.m_shared.m_name && i.m_quality == quality
                                             && i.m_stack < i.m_shared.m_maxStackSize);
            if (item == null)
            {
                var slot = FindEmptySlot();
                if (slot.x < 0) return false;
                item = template.Clone();
                item.m_stack = 0;
                item.m_quality = quality;
                item.m_equipped = false;
                item.m_gridPos = slot;
                item.m_dropPrefab = prefab;
                m_inventory.Add(item);
            }
            int n = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize) - item.m_stack);
            item.m_stack += n;
            amount -= n;
        }
        return true;
    }

    Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    readonly Dictionary<string, GameObject> m_itemByName = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void UpdateRegisters()
    {
        m_itemByName.Clear();
        foreach (var go in m_items)
            if (go != null) m_itemByName[go.name] = go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) => m_itemByName.TryGetValue(name, out var go) ? go : null;

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}
