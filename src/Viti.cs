/*
 * Clones a stock guard-stone prefab into an automatic beacon piece plus one variant per territory,
 * registers them with ZNetScene and the hammer's piece table, and tracks each placed beacon in
 * ZoneSystem global keys. The ZNetScene.Awake and ObjectDB patches both call into VitiPiece, and
 * whichever runs second completes the setup, because the table entry needs the prefabs to exist.
 * Each placed instance runs VitiBeacon, which picks its look, writes its registry entry when this
 * peer owns the object, and removes that entry when the piece is destroyed. The Piece and Player
 * patches store the paid cost at placement, swap it in as the refund on removal, and skip charging
 * during free builds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StarNav
{
    /// <summary>
    /// Static home for prefab creation, piece-table setup, cost parsing and the global-key
    /// registry; all state here is process-wide and outlives world reloads.
    /// </summary>
    public static class VitiPiece
    {
        /// <summary>
        /// One decoded registry entry: the global key without its value, the piece position, the
        /// beam origin and the territory the beacon registered with.
        /// </summary>
        public struct Beacon
        {
            public string Key;
            public Vector3 Pos;
            public Vector3 FlamePos;
            public Heightmap.Biome Biome;
        }

        public const string PrefabName = "StarNav_Viti";
        public const string TokenName = "$piece_starnav_viti";
        public const string TokenDesc = "$piece_starnav_viti_description";
        public const string KeyPrefix = "starnav_viti_";
        private const string BasePrefab = "guard_stone";

        /// <summary>
        /// Inactive, DontDestroyOnLoad parent of every cloned prefab, so the clones stay inactive,
        /// do not run their scripts and survive scene changes.
        /// </summary>
        private static GameObject s_container;
        /// <summary>
        /// Doubles as the built-once flag: once non-null, EnsurePrefabs returns at once and the
        /// registration hooks treat the prefabs as ready.
        /// </summary>
        private static GameObject s_prefab;
        private const string TestCost = "Wood:1";
        /// <summary>
        /// Read by the HaveRequirements and ConsumeResources patches; while true, compass recipes
        /// count as affordable and their tier requirements go uncharged.
        /// </summary>
        public static bool FreeBuild;

        // Test seam: pin the upright's flame and decoration to one territory.
        public static Heightmap.Biome? ForceLook;
        /// <summary>
        /// Biome variants in the order of BossAltars.Territories; RegisterInObjectDB and
        /// HammerTokens walk this list.
        /// </summary>
        private static readonly List<GameObject> s_biomePrefabs = new List<GameObject>();
        // Paid-cost key. Older pieces without this key keep the current-cost refund.
        private static readonly int PaidCostKey = "starnav_viti_paid_cost".GetStableHashCode();

        public static bool Enabled => StarNavPlugin.VitiEnabled.Value;

        // Built once, on the first ZNetScene.Awake; the piece table waits for the ObjectDB.
        private static void EnsurePrefabs(ZNetScene scene)
        {
            // A failed lookup leaves s_prefab null, so the next ZNetScene.Awake or ObjectDB hook
            // tries again.
            if (s_prefab != null)
                return;

            GameObject source = FindPrefab(scene, BasePrefab);
            if (source == null)
            {
                StarNavPlugin.Log.LogWarning($"Viti: base prefab '{BasePrefab}' not found (yet)");
                return;
            }

            if (s_container == null)
            {
                s_container = new GameObject("StarNav_PiecePrefabs");
                s_container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_container);
            }

            // The automatic prefab is built first; for Biome.None, CreatePrefab gives it a child
            // variant for every territory.
            s_prefab = CreatePrefab(source, scene, Heightmap.Biome.None);
            foreach (Heightmap.Biome biome in BossAltars.Territories)
                s_biomePrefabs.Add(CreatePrefab(source, scene, biome));
            StarNavPlugin.Log.LogInfo($"Viti prefabs created (automatic and {s_biomePrefabs.Count} biome variants)");
        }

        private static GameObject CreatePrefab(GameObject source, ZNetScene scene,
            Heightmap.Biome fixedBiome)
        {
            // Biome.None marks the automatic piece, which chooses its look at runtime; any other
            // value pins the prefab to that territory.
            bool automatic = fixedBiome == Heightmap.Biome.None;
            // Instantiating under the inactive container keeps the clone inactive, so the guard
            // stone's scripts do not run on the template.
            var prefab = UnityEngine.Object.Instantiate(source, s_container.transform);
            // Names differ per variant, for example StarNav_Viti_<int of biome>, so each clone has
            // its own name in the scene's prefab list.
            prefab.name = automatic ? PrefabName : $"{PrefabName}_{(int)fixedBiome}";

            // The ward behaviour, its radius projector and its effect area are removed so the
            // beacon keeps only the stone's body and piece logic.
            foreach (var privateArea in prefab.GetComponentsInChildren<PrivateArea>(true))
                UnityEngine.Object.DestroyImmediate(privateArea);
            foreach (var projector in prefab.GetComponentsInChildren<CircleProjector>(true))
                UnityEngine.Object.DestroyImmediate(projector);
            foreach (var area in prefab.GetComponentsInChildren<EffectArea>(true))
                UnityEngine.Object.DestroyImmediate(area);

            if (prefab.TryGetComponent<WearNTear>(out var wear))
            {
                // Clearing the wear-state models stops WearNTear from switching visuals that
                // ApplyLook has hidden in favour of the variant.
                wear.m_new = null; wear.m_worn = null; wear.m_broken = null;
                wear.m_snowWorn = null; wear.m_snowBroken = null;
            }

            // Reuses the guard stone's Piece component when present and adds one otherwise.
            var piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            piece.m_name = automatic ? TokenName : VariantToken(fixedBiome);
            piece.m_description = TokenDesc;
            piece.m_icon = VitiIcons.Get(fixedBiome);
            piece.m_onlyInBiome = fixedBiome;
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_usage = Piece.UsageTagFlags.BuildMode;
            piece.m_enabled = true;
            piece.m_groundOnly = true;
            piece.m_allowedInDungeons = false;
            piece.m_canBeRemoved = true;
            // Costs start empty; RegisterInObjectDB fills them once the ObjectDB can resolve item
            // names.
            piece.m_resources = Array.Empty<Piece.Requirement>();
            piece.m_craftingStation = null;

            var variantRoot = new GameObject("StarNav_Variants");
            variantRoot.transform.SetParent(prefab.transform, false);
            // The automatic prefab receives one child per territory, all inactive; a fixed variant
            // receives only its own child, left active.
            foreach (Heightmap.Biome biome in BossAltars.Territories)
            {
                if (!automatic && biome != fixedBiome)
                    continue;

                var variant = new GameObject($"Variant_{(int)biome}");
                variant.transform.SetParent(variantRoot.transform, false);
                bool built = false;
                try
                {
                    // FindPrefab is passed as a lookup so VitiLooks can copy other scene prefabs
                    // into the variant body.
                    built = VitiLooks.Build(variant, biome, name =>
                        FindPrefab(scene, name));
                }
                catch (Exception exception)
                {
                    StarNavPlugin.Log.LogWarning($"Viti body for {BossAltars.TerritoryName(biome)} failed: {exception.Message}");
                }
                if (!built)
                {
                    // No body could be built for this biome: drop the variant.
                    UnityEngine.Object.DestroyImmediate(variant);
                    continue;
                }
                // Automatic variants stay hidden until VitiBeacon.ApplyLook activates the one
                // matching the placement's biome.
                variant.SetActive(!automatic);
            }

            var beacon = prefab.AddComponent<VitiBeacon>();
            beacon.FixedBiome = fixedBiome;
            // Fixed variants apply their look on the template itself, so every instance and the
            // build ghost already show the territory body.
            if (!automatic)
                beacon.ApplyLook(fixedBiome);
            return prefab;
        }

        private static string VariantToken(Heightmap.Biome biome) => $"{TokenName}_{(int)biome}";

        /// <summary>
        /// A VitiBeacon component is the marker for every Viti prefab, both automatic and
        /// per-biome.
        /// </summary>
        internal static bool IsViti(Piece piece) =>
            piece != null && piece.TryGetComponent<VitiBeacon>(out _);

        // Reduce a variant to its visuals: strip scripts, colliders and bodies, and keep
        // the fire's enabled object lit.
        public static void StripToVisual(GameObject v)
        {
            // The flame object is read before the Fireplace is destroyed, because the reference is
            // lost along with the script.
            GameObject torchFlame = null;
            var torch = v.GetComponentInChildren<Fireplace>(true);
            if (torch != null)
                torchFlame = torch.m_enabledObject;
            // The null test skips components that were already destroyed earlier in this loop.
            foreach (var behaviour in v.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != null) UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (var collider in v.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            foreach (var body in v.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(body);
            // Once the script is gone nothing else switches the flame on, so it is forced active
            // to keep the torch lit.
            if (torchFlame != null)
                torchFlame.SetActive(true);
        }

        private static GameObject FindPrefab(ZNetScene scene, string name)
        {
            if (scene != null)
            {
                // The lists are scanned by name first because the registration hook runs as a
                // prefix to ZNetScene.Awake; GetPrefab is the last resort.
                foreach (var go in scene.m_prefabs)
                    if (go != null && go.name == name) return go;
                foreach (var go in scene.m_nonNetViewPrefabs)
                    if (go != null && go.name == name) return go;
                return scene.GetPrefab(name);
            }
            return null;
        }

        /// Hook from ZNetScene.Awake patch: build our prefabs and make them instantiable.
        public static void RegisterInZNetScene(ZNetScene scene)
        {
            // When the feature is disabled nothing is built or added, so the prefabs never reach
            // the scene.
            if (!Enabled || scene == null)
                return;
            EnsurePrefabs(scene);
            if (s_prefab == null) return;

            // Contains checks keep repeated Awake calls, one per world load, from adding duplicate
            // prefab entries.
            if (!scene.m_prefabs.Contains(s_prefab))
                scene.m_prefabs.Add(s_prefab);
            foreach (GameObject prefab in s_biomePrefabs)
                if (!scene.m_prefabs.Contains(prefab))
                    scene.m_prefabs.Add(prefab);
            // The ObjectDB may already exist: configure the hammer now.
            if (ObjectDB.instance != null)
                RegisterInObjectDB(ObjectDB.instance, scene);
        }

        /// Hook from ObjectDB Awake paths: add the beacon to the hammer's table. The ObjectDB
        /// must stay independent of whether the Viti prefabs have been built yet.
        public static void RegisterInObjectDB(ObjectDB db, ZNetScene scene = null)
        {
            // The scene falls back to ZNetScene.instance so the ObjectDB patches, which pass no
            // scene, can still build the prefabs.
            if (!Enabled || db == null) return;
            if (scene == null) scene = ZNetScene.instance;
            if (s_prefab == null && scene != null)
                EnsurePrefabs(scene);
            if (s_prefab == null)
            {
                // RegisterInZNetScene later calls this method again once the prefabs exist.
                StarNavPlugin.Log.LogInfo("Viti: ObjectDB ready before ZNetScene; will add to the hammer when the prefab exists");
                return;
            }

            // Null-conditional steps mean a missing hammer, ItemDrop or shared data all end in the
            // same warning.
            var hammer = db.GetItemPrefab("Hammer");
            var table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table == null)
            {
                StarNavPlugin.Log.LogWarning("Viti: hammer piece table not found");
                return;
            }
            // The workbench is attached only if found; ConfigurePiece leaves an earlier station in
            // place when this is null.
            var bench = FindPrefab(scene, "piece_workbench")?.GetComponent<CraftingStation>();
            // The automatic prefab is passed show=false, so it gets its configured cost but is
            // always kept out of the hammer table.
            bool changed = ConfigurePiece(table, s_prefab, ParseRequirements(db, StarNavPlugin.VitiCost.Value), bench, false);
            foreach (var prefab in s_biomePrefabs)
            {
                var cost = ParseRequirements(db, BiomeCost(prefab.GetComponent<VitiBeacon>().FixedBiome));
                // A variant is shown only if both of its materials resolved; for example
                // "Wood:40,Stone:40" gives two requirements, while one unknown item gives one and
                // hides that variant.
                changed |= ConfigurePiece(table, prefab, cost, bench, cost.Length == 2);
            }
            if (changed)
                StarNavPlugin.Log.LogInfo($"Viti added to the hammer ({s_biomePrefabs.FindAll(table.m_pieces.Contains).Count} biome variants, {VitiBuilding.BaseAmount} per local material × next beacon number, cap {VitiBuilding.BiomeLimit} per biome, workbench: {bench != null})");

            AddLocalization(Localization.instance);
        }

        /// <summary>
        /// Sets cost and station, then adds or removes the prefab from the table; returns true only
        /// when the table's list actually changed.
        /// </summary>
        private static bool ConfigurePiece(PieceTable table, GameObject prefab,
            Piece.Requirement[] cost, CraftingStation station, bool show)
        {
            var piece = prefab.GetComponent<Piece>();
            piece.m_resources = cost;
            if (station != null)
                piece.m_craftingStation = station;
            if (!show)
                return table.m_pieces.Remove(prefab);
            if (table.m_pieces.Contains(prefab))
                return false;
            table.m_pieces.Add(prefab);
            return true;
        }

        // Names of the biome variants in the hammer's table; the UpdateAvailable patch
        // marks them as known.
        internal static IEnumerable<string> HammerTokens(PieceTable table)
        {
            // Yields nothing until the prefabs exist, leaving the UpdateAvailable set untouched.
            if (!Enabled || s_prefab == null) yield break;
            foreach (var prefab in s_biomePrefabs)
                if (table.m_pieces.Contains(prefab))
                    yield return prefab.GetComponent<Piece>().m_name;
        }

        private static string BiomeCost(Heightmap.Biome biome)
        {
            // Each biome's variant costs 40 of two local materials.
            string resources = biome switch
            {
                Heightmap.Biome.Meadows => "Wood,Stone",
                Heightmap.Biome.BlackForest => "RoundLog,SurtlingCore",
                Heightmap.Biome.Swamp => "ElderBark,IronScrap",
                Heightmap.Biome.Mountain => "Obsidian,Crystal",
                Heightmap.Biome.Plains => "Tar,BlackMetalScrap",
                Heightmap.Biome.Mistlands => "BlackMarble,YggdrasilWood",
                Heightmap.Biome.AshLands => "Grausten,FlametalOreNew",
                Heightmap.Biome.DeepNorth => "Frostwood,FrostCore",
                _ => throw new ArgumentOutOfRangeException(nameof(biome))
            };
            // Every material gets the amount 40; Meadows, for example, becomes "Wood:40,Stone:40".
            // Territories missing from the switch throw.
            return string.Join(",", resources.Split(',')
                .Select(resource => $"{resource}:{VitiBuilding.BaseAmount}")
                .ToArray());
        }

        // Record what a builder paid: the removal refund pays back this record,
        // not today's cost. "free" = nothing was paid.
        internal static void RecordPaidCost(Piece.Requirement[] paid, ZDO data)
        {
            // The record uses item prefab names so ParseRequirements can resolve it again at
            // removal.
            var parts = new List<string>();
            foreach (var requirement in paid)
                parts.Add($"{requirement.m_resItem.gameObject.name}:{requirement.m_amount}");
            // "free" tells an empty payment apart from a piece with no record, which reads back as
            // the empty default.
            data.Set(PaidCostKey, parts.Count == 0 ? "free" : string.Join(",", parts));
        }

        // What removing this Viti pays back: its paid cost, else the current cost,
        // and the test cost for a biome variant without a paid-cost record.
        internal static Piece.Requirement[] RefundCost(Piece piece, VitiBeacon beacon)
        {
            var nview = piece.GetComponent<ZNetView>();
            // Without a networked object or an ObjectDB there is no record to read, so the current
            // cost is refunded.
            if (nview == null || !nview.IsValid() || ObjectDB.instance == null)
                return piece.m_resources;
            string spec = nview.GetZDO().GetString(PaidCostKey, "");
            if (spec == "free")
                return Array.Empty<Piece.Requirement>();
            if (spec.Length == 0)
            {
                if (beacon.FixedBiome == Heightmap.Biome.None)
                    return piece.m_resources;
                // A biome variant without a record refunds the fixed test cost, one Wood, instead
                // of its current cost.
                spec = TestCost;
            }
            return ParseRequirements(ObjectDB.instance, spec);
        }

        /// <summary>
        /// Parses "Name:amount,Name:amount"; blank entries and unknown items are skipped, so the
        /// result may be shorter than the list.
        /// </summary>
        private static Piece.Requirement[] ParseRequirements(ObjectDB db, string spec)
        {
            var list = new List<Piece.Requirement>();
            foreach (var raw in spec.Split(','))
            {
                var parts = raw.Trim().Split(':');
                if (parts.Length == 0 || parts[0].Length == 0) continue;
                int amount = 1;
                // A missing or unparsable amount leaves 0 or 1 here, and Mathf.Max below turns
                // both into 1; for example "Stone:x" costs 1 Stone.
                if (parts.Length > 1) int.TryParse(parts[1].Trim(), out amount);
                string resourceName = parts[0].Trim();
                GameObject resourcePrefab = db.GetItemPrefab(resourceName);
                // Fall back to a case-insensitive name match.
                if (resourcePrefab == null)
                {
                    // Walks every item prefab, so a spelling like "wood" still resolves to the
                    // Wood item.
                    foreach (var p in db.m_items)
                        if (p != null && string.Equals(p.name, resourceName, StringComparison.OrdinalIgnoreCase))
                        { resourcePrefab = p; break; }
                }
                if (resourcePrefab == null)
                {
                    StarNavPlugin.Log.LogWarning($"Viti cost: unknown item '{parts[0].Trim()}'");
                    continue;
                }
                list.Add(new Piece.Requirement
                {
                    m_resItem = resourcePrefab.GetComponent<ItemDrop>(),
                    m_amount = Mathf.Max(1, amount),
                    m_recover = true
                });
            }
            return list.ToArray();
        }

        /// <summary>
        /// AddWord is looked up by reflection; if it is not found, AddLocalization does nothing.
        /// </summary>
        private static readonly MethodInfo s_addWord =
            AccessTools.Method(typeof(Localization), "AddWord");

        public static void AddLocalization(Localization loc)
        {
            if (s_addWord == null || loc == null) return;
            try
            {
                // Tokens are registered without their leading '$'.
                s_addWord.Invoke(loc, new object[] { TokenName.Substring(1), "Viti" });
                s_addWord.Invoke(loc, new object[] { TokenDesc.Substring(1),
                    "A beacon whose pillar of light reaches the next headland." });
                foreach (Heightmap.Biome biome in BossAltars.Territories)
                    s_addWord.Invoke(loc, new object[] { VariantToken(biome).Substring(1),
                        $"Viti ({BossAltars.TerritoryName(biome)})" });
            }
            catch (Exception e)
            {
                // Any reflection failure is logged and the tokens stay untranslated; the build
                // pieces themselves are unaffected.
                StarNavPlugin.Log.LogWarning($"Viti localization failed: {e.Message}");
            }
        }

        // -- Registry (ZoneSystem global keys, key = position) ----
        public static string KeyFor(Vector3 pos)
            => KeyPrefix + Enc(pos.x) + "_" + Enc(pos.y) + "_" + Enc(pos.z);

        /// <summary>
        /// Rounds to a whole number and writes negatives with an 'm' prefix, keeping '-' out of
        /// keys; for example -7.6 rounds to -8 and is written as "m8".
        /// </summary>
        private static string Enc(float v)
        {
            int r = Mathf.RoundToInt(v);
            return r >= 0 ? r.ToString() : "m" + (-r);
        }

        /// <summary>
        /// Inverse of Enc: "m8" gives -8 and "31" gives 31; any other text fails.
        /// </summary>
        private static bool Dec(string s, out float v)
        {
            v = 0f;
            bool neg = s.StartsWith("m");
            if (neg) s = s.Substring(1);
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                return false;
            v = neg ? -i : i;
            return true;
        }

        /// <summary>
        /// Decodes every beacon global key; entries that do not parse are skipped instead of
        /// failing the whole read.
        /// </summary>
        public static List<Beacon> ReadRegistry()
        {
            var list = new List<Beacon>();
            if (ZoneSystem.instance == null) return list;
            foreach (string kv in ZoneSystem.instance.GetGlobalKeys())
            {
                if (!kv.StartsWith(KeyPrefix, StringComparison.Ordinal)) continue;
                // A value looks like "starnav_viti_12_31_m8 <biome> x,y,z x,y,z": the key, then
                // the space-separated value that Register writes.
                var parts = kv.Split(' ');
                var segs = parts[0].Substring(KeyPrefix.Length).Split('_');
                // 3 segs: position-only key; 5 segs: position plus the placing ZDO's id.
                if (segs.Length != 3 && segs.Length != 5) continue;
                if (!Dec(segs[0], out float x) || !Dec(segs[1], out float y) || !Dec(segs[2], out float z))
                    continue;
                // An entry without a biome field leaves biome at 0.
                int.TryParse(parts.Length > 1 ? parts[1] : "", out int biome);
                var biomeEnum = (Heightmap.Biome)biome;
                var pos = new Vector3(x, y, z);
                // Older entries carry only the rounded key position, so the beam origin is
                // estimated from the height offset for that biome.
                var flame = pos + Vector3.up * VitiLooks.LegacyBeamHeightOffset(biomeEnum); // legacy
                // Four fields mean Register wrote exact three-decimal positions, which replace the
                // rounded ones.
                if (parts.Length == 4 && TryReadPosition(parts[2], out var piecePos)
                    && TryReadPosition(parts[3], out var flamePos))
                {
                    pos = piecePos;
                    flame = flamePos;
                }
                list.Add(new Beacon { Key = parts[0], Pos = pos, FlamePos = flame, Biome = biomeEnum });
            }
            return list;
        }

        /// Invariant three-decimal form used in the registry value.
        private static string FormatPosition(Vector3 position)
            => FormattableString.Invariant($"{position.x:F3},{position.y:F3},{position.z:F3}");

        /// <summary>
        /// Needs exactly three invariant-culture floats, for example "12.400,30.600,-7.600";
        /// anything else fails and leaves position at default.
        /// </summary>
        private static bool TryReadPosition(string value, out Vector3 position)
        {
            position = default;
            var parts = value.Split(',');
            if (parts.Length != 3)
                return false;
            var culture = CultureInfo.InvariantCulture;
            if (!float.TryParse(parts[0], NumberStyles.Float, culture, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float, culture, out float y)
                || !float.TryParse(parts[2], NumberStyles.Float, culture, out float z))
                return false;
            position = new Vector3(x, y, z);
            return true;
        }

        public static void Register(string key, Vector3 pos, Heightmap.Biome biome,
            Vector3 flame)
        {
            var zs = ZoneSystem.instance;
            if (zs == null) return;
            // Stores the biome as an integer followed by the exact piece and flame positions.
            string value = $"{(int)biome} {FormatPosition(pos)} {FormatPosition(flame)}";
            // Only writes when the entry is missing or differs, so a repeated Start with the same
            // data does not re-set the key.
            if (!zs.GetGlobalKey(key, out string existing) || existing != value)
                zs.SetGlobalKey(key + " " + value);
        }

        public static void Unregister(string key)
        {
            if (ZoneSystem.instance == null) return;
            ZoneSystem.instance.RemoveGlobalKey(key);
        }
    }

    /// Per-instance script: the world-side registration and the mist clearing.
    public class VitiBeacon : MonoBehaviour
    {
        /// <summary>
        /// ZDO field holding the registry key chosen at placement, so later loads and removal use
        /// the same entry.
        /// </summary>
        private static readonly int RegistryKeyField = "starnav_viti_registry".GetStableHashCode();

        /// <summary>
        /// Copied from the prefab; Biome.None means the look and registry biome are taken from the
        /// placement position.
        /// </summary>
        public Heightmap.Biome FixedBiome;

        private ZNetView _nview;

        private void Start()
        {
            _nview = GetComponent<ZNetView>();
            // Without a valid view only the look is applied; registration and removal tracking
            // need the ZDO.
            bool valid = _nview != null && _nview.IsValid();
            Heightmap.Biome biome = FixedBiome;
            if (biome == Heightmap.Biome.None)
            {
                biome = BossAltars.BiomeAt(transform.position);
                // Test seam: a forced look, applied by the owner only, like the registration.
                if (VitiPiece.ForceLook.HasValue && (!valid || _nview.IsOwner()))
                    biome = VitiPiece.ForceLook.Value;
                ApplyLook(biome);
            }

            if (!valid) return;
            // The mist clearing is added only for Mistlands beacons.
            if (biome == Heightmap.Biome.Mistlands)
                AddMistClearing();

            // Registry: only the owning peer writes (global keys synchronize).
            try
            {
                // Only the owner writes, so peers never write competing entries for the same
                // beacon.
                if (_nview.IsOwner())
                    RegisterBeam(biome, RegistryKey(_nview.GetZDO()));
            }
            catch (Exception e)
            {
                StarNavPlugin.Log.LogWarning($"Viti register: {e.Message}");
            }
            var wear = GetComponent<WearNTear>();
            // The removal handler is attached only for valid views, which guarantees _nview is set
            // when OnDestroyed runs.
            if (wear != null) wear.m_onDestroyed += OnDestroyed;
        }

        // The key adds the ZDO's id to the position, so two uprights at the same
        // spot keep separate registry entries.
        internal string RecordPlacement(ZDO data)
        {
            // For example a beacon at (12.4, 30.6, -7.6) gets
            // "starnav_viti_12_31_m8_<UserID>_<ID>", the five-segment form ReadRegistry accepts.
            string key = VitiPiece.KeyFor(transform.position)
                + "_" + data.m_uid.UserID.ToString(CultureInfo.InvariantCulture)
                + "_" + data.m_uid.ID.ToString(CultureInfo.InvariantCulture);
            data.Set(RegistryKeyField, key);
            // Registers with FixedBiome; Register rewrites the entry whenever its value changes,
            // so a later call from Start with the resolved biome replaces it.
            RegisterBeam(FixedBiome, key);
            return key;
        }

        /// <summary>
        /// Beacons without a stored key fall back to the three-segment position key.
        /// </summary>
        private string RegistryKey(ZDO data) => data.GetString(RegistryKeyField, VitiPiece.KeyFor(transform.position));

        // The variant's flame anchor gives the beam position; the height estimate is the fallback.
        private void RegisterBeam(Heightmap.Biome biome, string key)
        {
            // The anchor sits inside the active variant, so it exists only when that territory's
            // body was built.
            var anchor = transform.Find($"StarNav_Variants/Variant_{(int)biome}/{VitiLooks.FlameOriginName}");
            VitiPiece.Register(key, transform.position, biome,
                anchor != null ? anchor.position : transform.position + Vector3.up * VitiLooks.LegacyBeamHeightOffset(biome));
        }

        private void AddMistClearing()
        {
            float radius = StarNavPlugin.VitiMistClearRadius.Value;
            // A radius of zero or less turns the clearing off.
            if (radius <= 0f) return;
            var go = new GameObject("Viti mist clearing");
            // Components are added while inactive so they first enable with their final settings.
            go.SetActive(false); // configure while inactive
            go.transform.SetParent(transform, false);
            // The clearing sits one unit above the beacon's pivot.
            go.transform.localPosition = Vector3.up;
            var ff = go.AddComponent<ParticleSystemForceField>();
            ff.shape = ParticleSystemForceFieldShape.Sphere;
            ff.startRange = 0f;
            ff.endRange = radius;
            ff.gravityFocus = 0f;
            // Negative gravity pushes particles away from the centre, across the sphere out to
            // endRange.
            ff.gravity = -12f;
            go.AddComponent<Demister>();
            go.SetActive(true);
        }

        private void OnDestroyed()
        {
            try
            {
                string key = RegistryKey(_nview.GetZDO());
                // The removal is noted before the registry entry is deleted.
                VitiBuilding.NoteRemoval(key);
                VitiPiece.Unregister(key);
            }
            catch (Exception e)
            {
                StarNavPlugin.Log.LogWarning($"Viti unregister: {e.Message}");
            }
        }

        // Show only the variant for this biome; when one exists, hide the base
        // piece's own colliders, renderers, lights and other children.
        internal void ApplyLook(Heightmap.Biome biome)
        {
            // Prefabs without the variant root keep their base look.
            var root = transform.Find("StarNav_Variants");
            if (root == null) return;
            string want = "Variant_" + (int)biome;
            bool any = false;
            foreach (Transform child in root)
            {
                bool active = child.name == want;
                child.gameObject.SetActive(active);
                any |= active;
            }
            // The configured scale is applied even when no variant matches.
            root.localScale = Vector3.one * StarNavPlugin.VitiBodyScale.Value;
            if (!any) return; // no variant for this biome: keep the base look
            // Only components on the root object are switched off; the base piece's children are
            // handled below.
            foreach (var c in GetComponents<Collider>()) c.enabled = false;
            foreach (var r in GetComponents<Renderer>()) r.enabled = false;   // guard stone
            foreach (var l in GetComponents<Light>()) l.enabled = false;      // ward light
            // Cap-stone mesh is a child, not a component:
            foreach (Transform child in transform)
                if (child != root) child.gameObject.SetActive(false);
        }
    }

    // -- Harmony patches for Viti pieces ------------

    /// Build and register the Viti prefabs as the scene wakes.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class ZNetScene_Awake_Viti_Patch
    {
        /// <summary>
        /// Very high priority lets the prefabs join m_prefabs before other prefixes and before
        /// Awake processes the list.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        static void Prefix(ZNetScene __instance)
        {
            try { VitiPiece.RegisterInZNetScene(__instance); }
            catch (Exception e) { StarNavPlugin.Log.LogError($"Viti ZNetScene registration failed: {e}"); }
        }
    }

    /// Add the beacon to the hammer's table for both a first build and a reload
    /// of an existing world.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class ObjectDB_Awake_Viti_Patch
    {
        static void Postfix(ObjectDB __instance)
        {
            // Exceptions are logged so a registration failure does not interrupt ObjectDB startup.
            try { VitiPiece.RegisterInObjectDB(__instance); }
            catch (Exception e) { StarNavPlugin.Log.LogError($"Viti ObjectDB registration failed: {e}"); }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    static class ObjectDB_CopyOtherDB_Viti_Patch
    {
        static void Postfix(ObjectDB __instance)
        {
            // Runs again after CopyOtherDB so the copied database also gets the hammer entries and
            // costs.
            try { VitiPiece.RegisterInObjectDB(__instance); }
            catch (Exception e) { StarNavPlugin.Log.LogError($"Viti ObjectDB registration failed: {e}"); }
        }
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    static class Localization_SetupLanguage_Viti_Patch
    {
        static void Postfix(Localization __instance)
        {
            if (VitiPiece.Enabled) VitiPiece.AddLocalization(__instance);
        }
    }

    /// Treat the hammer's Viti variants as known pieces so they show in the build menu.
    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    static class PieceTable_UpdateAvailable_Viti_Patch
    {
        /// <summary>
        /// The caller's set is left unchanged; a copy with the same comparer is made only if some
        /// variant token is missing.
        /// </summary>
        static void Prefix(PieceTable __instance, ref HashSet<string> __0)
        {
            HashSet<string> cloned = null;
            foreach (string token in VitiPiece.HammerTokens(__instance))
                if (!__0.Contains(token))
                {
                    if (cloned == null) cloned = new HashSet<string>(__0, __0.Comparer);
                    cloned.Add(token);
                }
            // Replacing the argument makes the original method see the extended copy.
            if (cloned != null) __0 = cloned;
        }
    }

    /// Viti placements are recorded once the piece's ZNetView has its ZDO and
    /// this peer owns it.
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    static class Piece_SetCreator_Viti_Patch
    {
        static void Postfix(Piece __instance)
        {
            if (!__instance.TryGetComponent<VitiBeacon>(out var beacon)) return;
            var nview = __instance.GetComponent<ZNetView>();
            // Only the owner records, since it is the peer allowed to write the ZDO.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            VitiBuilding.RecordPlacement(beacon, nview.GetZDO());
        }
    }

    /// A Viti beacon's removal refunds its recorded paid cost.
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    static class Piece_DropResources_Viti_Patch
    {
        static void Prefix(Piece __instance, out Piece.Requirement[] __state)
        {
            __state = null;
            if (!__instance.TryGetComponent<VitiBeacon>(out var beacon)) return;
            // The refund is resolved before swapping, while m_resources still holds the current
            // cost for the fallback cases.
            var refund = VitiPiece.RefundCost(__instance, beacon);
            __state = __instance.m_resources;
            // The original method drops whatever m_resources holds, so the refund list is put
            // there for the duration of the call.
            __instance.m_resources = refund;
        }

        /// <summary>
        /// Finalizers run even when the original throws, so the piece always gets its own cost
        /// back; non-Viti pieces leave __state null and are untouched.
        /// </summary>
        static void Finalizer(Piece __instance, Piece.Requirement[] __state)
        {
            if (__state != null) __instance.m_resources = __state;
        }
    }

    /// While a free build runs, the compass's recipe counts as affordable.
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    static class Player_HaveRequirements_Recipe_Patch
    {
        // Returning false skips the original check and reports the compass recipe as affordable.
        static bool Prefix(Recipe recipe, ref bool __result)
        {
            if (VitiPiece.FreeBuild && recipe != null && recipe.m_item != null
                && recipe.m_item.m_itemData.m_shared.m_name == CompassItem.TokenName)
            {
                __result = true;
                return false;
            }
            return true;
        }
    }

    /// A quoted payment replaces the charged list; during a free build the compass
    /// tier requirements are not charged.
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    static class Player_ConsumeResources_Patch
    {
        static bool Prefix(Player __instance, ref Piece.Requirement[] __0)
        {
            // One payment list, never two charges: while quoted, its applied list stands.
            if (VitiBuilding.UseQuotedPayment(__instance, ref __0))
                return __0.Length != 0;
            if (!VitiPiece.FreeBuild || __0 == null)
                return true;
            // If any requirement object is a tier requirement key, the whole list goes uncharged.
            foreach (var r in __0)
                if (r != null && CompassItem.TierRequirements.ContainsKey(r))
                    return false;
            return true;
        }
    }
}
