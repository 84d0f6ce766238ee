// Stand-in for the game's classes: the humanoid and the player (equipment, walking, looking,
// requirements, building and dismantling) and the character's saved profile.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public ItemDrop.ItemData m_rightItem, m_utilityItem;
    public float m_walkSpeed = 1.6f;
    protected Vector3 m_currentVel;

    public Inventory GetInventory() => m_inventory;
    public Vector3 GetVelocity() => m_currentVel;
    public bool IsRunning() => m_currentVel.magnitude > m_walkSpeed * 1.5f;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    // A hotbar key or an inventory click: equipable items go on or off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        // A non-equipable item only gets "$msg_cantuse" in this stub, where the game also lets
        // food and other consumables be used.
        if (item.IsEquipable())
        {
            if (item.m_equipped) UnequipItem(item);
            else EquipItem(item);
        }
        else Message(MessageHud.MessageType.Center, "$msg_cantuse");
    }

    /// <summary>
    /// Only utility items and tools can be equipped here, each into its one slot; the game also
    /// equips weapons, shields and armour.
    /// </summary>
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
        {
            UnequipItem(m_utilityItem);
            m_utilityItem = item;
        }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)
        {
            UnequipItem(m_rightItem);
            m_rightItem = item;
        }
        else return false;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_rightItem == item) m_rightItem = null;
        item.m_equipped = false;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAltBuild }

    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public long m_playerID = new System.Random().Next(1, int.MaxValue);
    public bool m_noPlacementCost, m_hideUnavailable;
    public float m_lookPitch;
    // Placement: where the ghost stands, a press of the place button, and the last piece placed.
    public Vector3? m_placementPoint;
    public bool m_placePressed;
    public Piece m_placedPiece;
    Heightmap.Biome m_currentBiome;
    Vector3 m_moveTarget;
    float m_moveSpeed;

    public bool PlacementCostDisabled => m_noPlacementCost;

    void Awake() => m_localPlayer = this;
    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    void Update()
    {
        float dt = Time.deltaTime;
        m_currentVel = Vector3.zero;
        Vector3 d = m_moveTarget - transform.position;
        if (m_moveSpeed > 0f)
        {
            if (d.magnitude <= m_moveSpeed * dt) { transform.position = m_moveTarget; m_moveSpeed = 0f; }
            else { m_currentVel = d.normalized * m_moveSpeed; transform.position += m_currentVel * dt; }
        }
        m_currentBiome = Heightmap.FindBiome(transform.position);
        if (InPlaceMode()) UpdatePlacement(true, dt);
    }

    public void MoveTo(Vector3 target, float speed) { m_moveTarget = target; m_moveSpeed = speed; }
    public bool IsMoving() => m_moveSpeed > 0f;

    public void SetLook(float heading, float pitch)
    {
        transform.rotation = Quaternion.Euler(0f, heading, 0f);
        m_lookPitch = Mathf.Clamp(pitch, -89f, 89f);
    }

    public Quaternion GetLookRotation() => Quaternion.Euler(-m_lookPitch, transform.eulerAngles.y, 0f);
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public long GetPlayerID() => m_playerID;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    // ---- requirements ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (var req in recipe.m_resources)
        {
            if (req.m_resItem == null) continue;
            int need = req.GetAmount(qualityLevel) * amount;
            if (need > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation != null && mode == RequirementMode.CanBuild
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        if (m_noPlacementCost || mode == RequirementMode.IsKnown) return true;
        foreach (var req in piece.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // ---- building ----

    public PieceTable GetBuildPieces() => m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
    public bool InPlaceMode() => GetBuildPieces() != null;

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!base.EquipItem(item, triggerEquipEffects)) return false;
        if (InPlaceMode()) UpdateAvailablePiecesList();
        return true;
    }

    public void UpdateAvailablePiecesList() =>
        GetBuildPieces()?.UpdateAvailable(m_knownRecipes, this, m_hideUnavailable, m_noPlacementCost);

    public bool SetSelectedPiece(Piece piece) => GetBuildPieces() != null && GetBuildPieces().SetSelected(piece);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePlacement(bool takeInput, float dt)
    {
        var piece = GetBuildPieces()?.GetSelectedPiece();
        if (takeInput && m_placePressed && piece != null)
        {
            m_placePressed = false;
            TryPlacePiece(piece);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TryPlacePiece(Piece piece)
    {
        // Without a point given, the piece goes 2 m ahead of the player's feet; the game places it
        // where the placement ghost stands, found by a ray from the camera.
        Vector3 pos = m_placementPoint ?? transform.position + transform.forward * 2f;
        if (piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(pos) & piece.m_onlyInBiome) == 0)
        {
            Message(MessageHud.MessageType.Center, "$msg_wrongbiome");
            return false;
        }
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, pos) == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        var go = Instantiate(piece.gameObject, pos, Quaternion.identity);
        m_placedPiece = go.GetComponent<Piece>();
        m_placedPiece.SetCreator(GetPlayerID());
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        return true;
    }

    // Dismantles the nearest piece within reach.
    public bool RemovePiece()
    {
        // The nearest removable networked piece within 8 m is dismantled, wherever the player
        // looks; the game takes the piece hit by a ray along the camera's view.
        var piece = FindObjectsOfType<Piece>().Where(p => p.m_canBeRemoved && p.GetComponent<ZNetView>() != null)
            .OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
        if (piece == null || Vector3.Distance(piece.transform.position, transform.position) > 8f) return false;
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, piece.transform.position) == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        var wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else
        {
            piece.DropResources();
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        return true;
    }

    // ---- the character, kept across logins ----

    public void Save(PlayerProfile profile)
    {
        profile.m_playerID = m_playerID;
        profile.m_position = transform.position;
        profile.m_heading = transform.eulerAngles.y;
        profile.m_pitch = m_lookPitch;
        profile.m_customData = new Dictionary<string, string>(m_customData);
        profile.m_knownRecipes = new HashSet<string>(m_knownRecipes);
        profile.m_items = m_inventory.GetAllItems().Select(i => new PlayerProfile.SavedItem
            { m_prefab = i.m_dropPrefab.name, m_stack = i.m_stack, m_quality = i.m_quality, m_equipped = i.m_equipped, m_gridPos = i.m_gridPos }).ToList();
    }

    // Items are made again from their prefabs, as the game loads them by name.
    public void Load(PlayerProfile profile)
    {
        m_playerID = profile.m_playerID;
        transform.position = profile.m_position;
        SetLook(profile.m_heading, profile.m_pitch);
        m_customData = new Dictionary<string, string>(profile.m_customData);
        m_knownRecipes = new HashSet<string>(profile.m_knownRecipes);
        foreach (var saved in profile.m_items)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(saved.m_prefab);
            if (prefab == null) continue;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = saved.m_stack;
            item.m_quality = saved.m_quality;
            item.m_gridPos = saved.m_gridPos;
            item.m_dropPrefab = prefab;
            item.m_equipped = false;
            m_inventory.m_inventory.Add(item);
            if (saved.m_equipped) EquipItem(item);
        }
    }
}

public class PlayerProfile
{
    public class SavedItem { public string m_prefab; public int m_stack, m_quality; public bool m_equipped; public Vector2i m_gridPos; }

    public long m_playerID;
    public Vector3 m_position;
    public float m_heading, m_pitch;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public List<SavedItem> m_items = new List<SavedItem>();
}
