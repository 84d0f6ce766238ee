// Stand-in for the game's classes: build pieces, the hammer's piece table, stations and the
// components that guard stones, torches and altars carry.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Max = 4 }
    [Flags] public enum UsageTagFlags { BuildMode = 1 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel;
        public bool m_recover = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    static readonly int s_creatorHash = "creator".GetStableHashCode();

    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage = UsageTagFlags.BuildMode;
    public bool m_enabled = true, m_groundOnly, m_allowedInDungeons = true, m_canBeRemoved = true;
    public Heightmap.Biome m_onlyInBiome;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        var nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsOwner()) nview.GetZDO().Set(s_creatorHash, uid);
    }

    // The world modifier under which building costs nothing.
    public string FreeBuildKey() => "nobuildcost";

    // The game drops the recoverable requirements on the ground; here the remover picks them up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        foreach (var req in m_resources)
            if (req.m_resItem != null && req.m_recover && req.m_amount > 0)
                player.GetInventory().AddItem(req.m_resItem.gameObject, req.m_amount);
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<List<Piece>> m_availablePieces = new List<List<Piece>>();
    public Piece.PieceCategory m_selectedCategory;
    public int[] m_selectedPiece = new int[(int)Piece.PieceCategory.Max];

    // Keeps, per category, the pieces whose names the player knows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePieces.Add(new List<Piece>());
        foreach (var go in m_pieces)
        {
            var piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled || !noPlacementCost && !knownRecipies.Contains(piece.m_name)) continue;
            if (hideUnavailable && !player.HaveRequirements(piece, Player.RequirementMode.CanAltBuild)) continue;
            m_availablePieces[(int)piece.m_category].Add(piece);
        }
    }

    public bool SetSelected(Piece piece)
    {
        for (int c = 0; c < m_availablePieces.Count; c++)
        {
            int i = m_availablePieces[c].IndexOf(piece);
            if (i < 0) continue;
            m_selectedCategory = (Piece.PieceCategory)c;
            m_selectedPiece[c] = i;
            return true;
        }
        return false;
    }

    public Piece GetSelectedPiece()
    {
        int c = (int)m_selectedCategory;
        if (c >= m_availablePieces.Count) return null;
        var list = m_availablePieces[c];
        return m_selectedPiece[c] < list.Count ? list[m_selectedPiece[c]] : null;
    }
}

public class CraftingStation : MonoBehaviour
{
    static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;

    void Awake() => m_allStations.Add(this);
    void OnDestroy() => m_allStations.Remove(this);

    public int GetLevel() => 1; // no extensions in this world

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Find(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_snowWorn, m_snowBroken;
    public Action m_onDestroyed;

    // Dismantling: the resources come back, listeners hear of it, the networked object goes.
    public void Remove()
    {
        var piece = GetComponent<Piece>();
        if (piece != null) piece.DropResources();
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>
/// An empty component in this stub, whereas the game's guard stone keeps other players from
/// building within its radius.
/// </summary>
public class PrivateArea : MonoBehaviour { }
public class CircleProjector : MonoBehaviour { }
public class EffectArea : MonoBehaviour { }
public class OfferingBowl : MonoBehaviour { }

public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject;
    /// <summary>
    /// Fuel never burns down in this stub, so a lit fireplace stays lit, unlike the game's
    /// fireplaces, which use up their fuel over time and go out when it is gone.
    /// </summary>
    public float m_fuel = 1f;

    void Update() { if (m_enabledObject != null) m_enabledObject.SetActive(m_fuel > 0f); }
}

// Keeps the mist out of its force field's range.
public class Demister : MonoBehaviour
{
    public static readonly List<Demister> m_instances = new List<Demister>();
    public ParticleSystemForceField m_forceField;

    void Awake()
    {
        m_forceField = GetComponent<ParticleSystemForceField>();
        m_instances.Add(this);
    }

    void OnDestroy() => m_instances.Remove(this);

    public static bool IsClearOfMist(Vector3 point) =>
        m_instances.Exists(d => d != null && d.m_forceField != null && Vector3.Distance(d.transform.position, point) <= d.m_forceField.endRange);
}

public static class Cover
{
    // Under a roof when a piece's body spans the point from above.
    public static bool IsUnderRoof(Vector3 point)
    {
        foreach (var piece in UnityEngine.Object.FindObjectsOfType<Piece>())
            foreach (var r in piece.GetComponentsInChildren<MeshRenderer>())
            {
                var b = r.bounds;
                if (r.enabled && b.min.y > point.y && point.x >= b.min.x && point.x <= b.max.x && point.z >= b.min.z && point.z <= b.max.z)
                    return true;
            }
        return false;
    }
}
