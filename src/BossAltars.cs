/*
 * Keeps a per-biome list of boss altar positions for the local character, fed by the Harmony
 * postfix when a vegvisir reveals a boss pin and by Tick's periodic scan of nearby offering bowls.
 * Both routes go through Discover, which loads the character's saved list on first use, maps the
 * point to a biome, ignores biomes outside Territories and keeps the point only if nothing within
 * 25 metres is already known, then rewrites the saved string. Nearest and All read the same shared
 * dictionary, which is reloaded whenever the local Player object changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace StarNav
{
    /// <summary>
    /// Tracks discovered boss altars per biome, saved with the character. Altars are found two ways:
    /// a vegvisir reveal, or a periodic scan of offering bowls within a configurable radius.
    /// </summary>
    public static class BossAltars
    {
        /// <summary>
        /// The saved value is biome:x:z entries joined by ';', with the biome as its integer enum
        /// value.
        /// </summary>
        const string SaveKey = "starnav.altars";
        const float DedupeMeters = 25f;

        /// <summary>
        /// Every stored position has y set to 0, so all distance checks compare only the ground
        /// plane.
        /// </summary>
        static readonly Dictionary<Heightmap.Biome, List<Vector3>> s_altars = new Dictionary<Heightmap.Biome, List<Vector3>>();
        /// <summary>
        /// A different Player object from this one makes EnsureLoaded clear the dictionary and
        /// reload it.
        /// </summary>
        static Player s_loadedFor;
        /// <summary>
        /// Tick does nothing until Time.time reaches this, which spaces scans three seconds apart.
        /// </summary>
        static float s_nextScan;

        /// <summary>Biomes that have a boss altar, in progression order.</summary>
        public static readonly Heightmap.Biome[] Territories =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        public static string TerritoryName(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.Meadows: return "Meadows";
                case Heightmap.Biome.BlackForest: return "Black Forest";
                case Heightmap.Biome.Swamp: return "Swamp";
                case Heightmap.Biome.Mountain: return "Mountain";
                case Heightmap.Biome.Plains: return "Plains";
                case Heightmap.Biome.Mistlands: return "Mistlands";
                case Heightmap.Biome.AshLands: return "Ashlands";
                case Heightmap.Biome.DeepNorth: return "Deep North";
                default: return b.ToString();
            }
        }

        /// <summary>Progression tier of a territory (2 for the first), or 0 if it is not in the list.</summary>
        public static int TierFor(Heightmap.Biome b)
        {
            for (int i = 0; i < Territories.Length; i++)
                if (Territories[i] == b) return i + 2; // Meadows is the first boss, tier 2
            return 0;
        }

        static void EnsureLoaded(Player p)
        {
            if (p == null || s_loadedFor == p) return;
            s_altars.Clear();
            s_loadedFor = p;
            // A missing key or empty string leaves the lists empty; entries without exactly three
            // parts or that fail to parse are skipped, and AddInternal also drops saved points
            // that fall within 25 metres of one already loaded.
            if (p.m_customData != null && p.m_customData.TryGetValue(SaveKey, out string raw) && !string.IsNullOrEmpty(raw))
            {
                foreach (string entry in raw.Split(';'))
                {
                    string[] parts = entry.Split(':');
                    if (parts.Length != 3) continue;
                    if (int.TryParse(parts[0], out int biome) && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                        float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                        AddInternal((Heightmap.Biome)biome, new Vector3(x, 0f, z));
                }
            }
            StarNavPlugin.Log.LogInfo($"Boss altars known to this character: {Count()}");
        }

        static void Save(Player p)
        {
            if (p == null || p.m_customData == null) return;
            var entries = new List<string>();
            foreach (var kv in s_altars)
                foreach (var v in kv.Value)
                    entries.Add($"{(int)kv.Key}:{v.x.ToString("0", CultureInfo.InvariantCulture)}:{v.z.ToString("0", CultureInfo.InvariantCulture)}");
            p.m_customData[SaveKey] = string.Join(";", entries);
        }

        static bool AddInternal(Heightmap.Biome biome, Vector3 pos)
        {
            if (!s_altars.TryGetValue(biome, out var list))
            {
                list = new List<Vector3>();
                s_altars[biome] = list;
            }
            pos.y = 0f;
            // The duplicate check is linear and only within the same biome's list; a repeat report
            // within 25 metres returns false, so Discover neither saves nor logs.
            foreach (var existing in list)
                if (Vector3.Distance(existing, pos) < DedupeMeters) return false;
            list.Add(pos);
            return true;
        }

        public static int Count()
        {
            int n = 0;
            foreach (var kv in s_altars) n += kv.Value.Count;
            return n;
        }

        /// <summary>Biome at a world position, using the world generator when available.</summary>
        public static Heightmap.Biome BiomeAt(Vector3 pos)
        {
            var b = Heightmap.Biome.None;
            // Exceptions from the generator are swallowed and, like a None result, fall back to
            // Heightmap.FindBiome.
            try { if (WorldGenerator.instance != null) b = WorldGenerator.instance.GetBiome(pos); } catch { }
            if (b == Heightmap.Biome.None) b = Heightmap.FindBiome(pos);
            return b;
        }

        /// <summary>Records a boss altar at world pos if one has not been recorded already.</summary>
        public static void Discover(Vector3 pos, string how)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            EnsureLoaded(p);
            Heightmap.Biome biome = BiomeAt(pos);
            // Positions whose biome is not in Territories, None included, are ignored.
            if (TierFor(biome) == 0) return;
            if (AddInternal(biome, pos))
            {
                Save(p);
                StarNavPlugin.Log.LogInfo($"Boss altar recorded in {TerritoryName(biome)} at ({pos.x:0}, {pos.z:0}) via {how}");
            }
        }

        /// <summary>Known altar nearest the supplied reference point in a territory, or null if none known.</summary>
        public static Vector3? Nearest(Heightmap.Biome biome, Vector3 from)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return null;
            EnsureLoaded(p);
            if (!s_altars.TryGetValue(biome, out var list) || list.Count == 0) return null;
            // With bestD at MaxValue the first element always wins the first comparison; squared
            // distance gives the same ordering as distance without a square root.
            Vector3 best = list[0];
            float bestD = float.MaxValue;
            // Flattening the reference point to y 0 matches the stored positions, so height never
            // affects which altar is nearest.
            from.y = 0f;
            foreach (var v in list)
            {
                float d = (v - from).sqrMagnitude;
                if (d < bestD) { bestD = d; best = v; }
            }
            return best;
        }

        /// <summary>All known altars grouped by biome, for display.</summary>
        public static IEnumerable<KeyValuePair<Heightmap.Biome, List<Vector3>>> All()
        {
            Player p = Player.m_localPlayer;
            EnsureLoaded(p);
            // This is the live dictionary, not a copy, so callers see later discoveries; with no
            // local player EnsureLoaded returns early and whatever was last loaded is returned.
            return s_altars;
        }

        /// <summary>Periodic scan for offering bowls near the player, so altars are recorded even if no
        /// reveal reported the position.</summary>
        public static void Tick()
        {
            if (Time.time < s_nextScan) return;
            s_nextScan = Time.time + 3f;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            float r = StarNavPlugin.AltarDiscoverRadius.Value;
            Vector3 here = p.transform.position;
            // Every scan looks at all loaded bowls, and Discover's duplicate check keeps repeated
            // scans of the same bowl from adding it again.
            var bowls = UnityEngine.Object.FindObjectsOfType<OfferingBowl>();
            foreach (var bowl in bowls)
            {
                // A destroyed Unity object compares equal to null, so destroyed bowls are skipped.
                if (bowl == null) continue;
                if (Vector3.Distance(bowl.transform.position, here) <= r)
                    Discover(bowl.transform.position, "visit");
            }
        }
    }

    /// <summary>Records a boss altar when a vegvisir reveals a boss location.</summary>
    [HarmonyPatch(typeof(Game), "RPC_DiscoverLocationResponse")]
    static class Game_DiscoverLocationResponse_Patch
    {
        /// <summary>
        /// Harmony matches these parameters by name to the patched method's arguments and runs this
        /// after it; any exception is logged instead of reaching the game's RPC handling.
        /// </summary>
        static void Postfix(string pinName, int pinType, Vector3 pos)
        {
            try
            {
                if (pinType == (int)Minimap.PinType.Boss)
                    BossAltars.Discover(pos, "vegvisir");
            }
            catch (Exception e) { StarNavPlugin.Log.LogWarning($"Altar discovery via vegvisir failed: {e.Message}"); }
        }
    }
}
