/*
 * Builds a craftable utility item by cloning the Wishbone's ItemDrop, registers it with the
 * network scene and the item database, gives it a recipe with extra materials for each higher
 * quality, and hooks item use so the item toggles the compass view. The prefab, recipe and icon
 * are cached in static fields, so whichever registration runs first creates the prefab and later
 * calls reuse it. The ZNetScene prefix passes the Wishbone it finds in the scene's own prefab
 * list, while the ObjectDB registration looks the Wishbone up itself. ObjectDB registration also
 * fills TierRequirements, which the GetAmount patch reads to charge each tier's materials only at
 * that tier's quality.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StarNav
{
public static class CompassItem
{
    public const string PrefabName = "StarNav_Compass";
    /// <summary>
    /// The item is recognised everywhere by this name token, not by prefab: IsEquipped, the UseItem
    /// patch and the hotbar patch all compare m_name against it, and AddLocalization strips the
    /// leading '$' to get the key.
    /// </summary>
    public const string TokenName = "$item_starnav_compass";
    public const string TokenDesc = "$item_starnav_compass_description";
    private const string ClonePrefabName = "Wishbone"; // a resource-free ItemDrop in nearly every vanilla ObjectDB
    /// <summary>
    /// Parent of the cloned prefab; created once on the first successful clone and kept across
    /// scene loads.
    /// </summary>
    private static GameObject s_container;
    private static GameObject s_prefab;
    /// <summary>
    /// Created once; its station and resources are rebuilt on every ObjectDB registration.
    /// </summary>
    private static Recipe s_recipe;
    private static Sprite s_icon;
    /// <summary>
    /// Both reflected methods may resolve to null; each use checks for that before invoking.
    /// </summary>
    private static readonly MethodInfo s_addWord = AccessTools.Method(typeof(Localization), "AddWord");
    private static readonly MethodInfo s_updateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
    // Each attunement requirement on the recipe, with the quality it makes.
    public static readonly Dictionary<Piece.Requirement, int> TierRequirements = new Dictionary<Piece.Requirement, int>();

    /// <summary>
    /// Read from config on each access, so a change takes effect at the next registration or
    /// language setup.
    /// </summary>
    public static bool Enabled { get { return StarNavPlugin.CompassEnabled.Value; } }

    // Clones the Wishbone into an inactive holder and turns the clone into the compass. A source
    // can be passed in when the ObjectDB/ZNetScene lookups can't find the Wishbone yet.
    public static GameObject EnsurePrefab(GameObject source)
    {
        // Once a prefab exists, any passed source is ignored, so only the first successful call
        // clones.
        if (s_prefab != null)
        {
            return s_prefab;
        }
        if (source == null)
        {
            // ObjectDB is tried first, then ZNetScene; either may not exist yet this early.
            if (ObjectDB.instance != null) source = ObjectDB.instance.GetItemPrefab(ClonePrefabName);
            if (source == null && ZNetScene.instance != null) source = ZNetScene.instance.GetPrefab(ClonePrefabName);
        }
        if (source == null)
        {
            StarNavPlugin.Log.LogWarning("Could not find '" + ClonePrefabName + "' to clone the compass from (yet)");
            // s_prefab stays null here, so a later call with a source or a ready ObjectDB can
            // still create the prefab.
            return null;
        }
        if (s_container == null)
        {
            // Inactive holder, so the clone never wakes up in the scene.
            s_container = new GameObject("StarNav_Prefabs");
            s_container.SetActive(false);
            Object.DontDestroyOnLoad(s_container);
        }
        // Instantiating under the inactive holder keeps the copy inactive in the hierarchy.
        GameObject go = Object.Instantiate(source, s_container.transform);
        go.name = PrefabName;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) { StarNavPlugin.Log.LogError("Cloned prefab has no ItemDrop"); Object.Destroy(go); return null; }

        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = TokenName;
        shared.m_description = TokenDesc;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Utility; // worn in the utility slot like the Wishbone
        shared.m_equipStatusEffect = null;                      // wishbone points to nearest dungeon
        shared.m_setStatusEffect = null;
        shared.m_maxStackSize = 1;
        // One base quality plus one per territory; with 5 territories the compass goes up to
        // quality 6.
        shared.m_maxQuality = BossAltars.Territories.Length + 1;
        shared.m_weight = 0.5f;
        shared.m_value = 60;
        shared.m_teleportable = true;
        shared.m_questItem = false;
        shared.m_useDurability = false;
        shared.m_dlc = string.Empty; // the clone may carry a foreign DLC id that would hide it
        shared.m_icons = new[] { GetIcon() };
        // Points the item back at the compass prefab, so dropping it spawns a compass rather than
        // the cloned source.
        drop.m_itemData.m_dropPrefab = go;

        s_prefab = go;
        StarNavPlugin.Log.LogInfo("Compass prefab created");
        return s_prefab;
    }

    /// <summary>
    /// Searches the scene's own prefab list by name because this runs in the Awake prefix, before
    /// the scene's lookups are ready.
    /// </summary>
    public static void RegisterInZNetScene(ZNetScene scene)
    {
        if (!Enabled || scene == null)
        {
            return;
        }
        GameObject source = null;
        foreach (GameObject prefab in scene.m_prefabs)
        {
            if (prefab != null && prefab.name == ClonePrefabName)
            {
                source = prefab;
                break;
            }
        }
        GameObject compass = EnsurePrefab(source);
        if (compass == null)
        {
            return;
        }
        // The Contains check keeps the list free of duplicates when Awake runs again.
        if (!scene.m_prefabs.Contains(compass))
        {
            scene.m_prefabs.Add(compass);
        }
    }

    public static void RegisterInObjectDB(ObjectDB db)
    {
        if (!Enabled || db == null)
        {
            return;
        }
        GameObject compass = EnsurePrefab(null);
        if (compass == null)
        {
            return;
        }
        if (!db.m_items.Contains(compass))
        {
            db.m_items.Add(compass);
            // Invoked only when the compass was newly added to m_items.
            s_updateRegisters?.Invoke(db, null);
        }
        if (s_recipe == null)
        {
            s_recipe = ScriptableObject.CreateInstance<Recipe>();
            s_recipe.name = "Recipe_StarNav_Compass";
            s_recipe.m_item = compass.GetComponent<ItemDrop>();
            s_recipe.m_amount = 1;
            s_recipe.m_enabled = true;
            // Read only when the recipe is first created; later config changes don't reach the
            // existing recipe.
            s_recipe.m_minStationLevel = StarNavPlugin.CompassStationLevel.Value;
        }
        // Keeps the previously set station when no workbench can be found on this call.
        s_recipe.m_craftingStation = FindWorkbench() ?? s_recipe.m_craftingStation;
        // Base ingredients come first, then every tier's materials are appended to the same list.
        List<Piece.Requirement> resources = new List<Piece.Requirement>(ParseRequirements(db, StarNavPlugin.CompassRecipe.Value));
        // Cleared so requirements from an earlier registration aren't kept alongside the new ones.
        TierRequirements.Clear();
        // Tier index i maps to quality i + 2: TierMaterials[0] = "Iron:3" gives a 3-Iron
        // requirement for quality 2, TierMaterials[1] one for quality 3. An empty or invalid tier
        // entry falls back to 2 Bronze through ParseRequirements, so that tier still asks for
        // Bronze.
        for (int i = 0; i < StarNavPlugin.TierMaterials.Length; i++)
        {
            foreach (Piece.Requirement requirement in ParseRequirements(db, StarNavPlugin.TierMaterials[i].Value))
            {
                TierRequirements[requirement] = i + 2;
                resources.Add(requirement);
            }
        }
        s_recipe.m_resources = resources.ToArray();
        if (!db.m_recipes.Contains(s_recipe))
        {
            db.m_recipes.Add(s_recipe);
        }
        // Localization is added on every registration as well as on language setup.
        AddLocalization(Localization.instance);
    }

    /// <summary>
    /// Tries ZNetScene's prefab first, then scans every loaded CraftingStation for a GameObject
    /// named piece_workbench; returns null if neither finds one.
    /// </summary>
    private static CraftingStation FindWorkbench()
    {
        GameObject workbench = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
        if (workbench != null)
        {
            return workbench.GetComponent<CraftingStation>();
        }
        foreach (CraftingStation station in Resources.FindObjectsOfTypeAll<CraftingStation>())
        {
            if (station.gameObject.name == "piece_workbench")
            {
                return station;
            }
        }
        return null;
    }

    // "Item:amount,Item:amount"; falls back to 2 Bronze when nothing valid is listed.
    private static Piece.Requirement[] ParseRequirements(ObjectDB db, string spec)
    {
        List<Piece.Requirement> requirements = new List<Piece.Requirement>();
        foreach (string entry in spec.Split(','))
        {
            // "Iron:3" splits into ["Iron", "3"]; an empty entry, as from a trailing comma, leaves
            // parts[0] empty and is skipped.
            string[] parts = entry.Trim().Split(':');
            if (parts.Length == 0 || parts[0].Length == 0)
            {
                continue;
            }
            int amount = 1;
            if (parts.Length > 1)
            {
                // A failed parse sets amount to 0, which Mathf.Max lifts to 1, so "Iron:x" and
                // "Iron:-2" each cost 1.
                int.TryParse(parts[1].Trim(), out amount);
            }
            // The lookup uses the trimmed name; unknown items are logged and skipped.
            GameObject item = db.GetItemPrefab(parts[0].Trim());
            if (item == null)
            {
                StarNavPlugin.Log.LogWarning("Compass recipe: unknown item '" + parts[0] + "'");
                continue;
            }
            requirements.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = Mathf.Max(1, amount), m_recover = true });
        }
        // The fallback is added only when Bronze exists; otherwise the result is an empty array.
        if (requirements.Count == 0 && db.GetItemPrefab("Bronze") != null)
        {
            requirements.Add(new Piece.Requirement { m_resItem = db.GetItemPrefab("Bronze").GetComponent<ItemDrop>(), m_amount = 2, m_recover = true });
        }
        return requirements.ToArray();
    }

    /// <summary>
    /// AddWord takes the key without the leading '$'; any exception from the invoked method is
    /// logged and swallowed.
    /// </summary>
    public static void AddLocalization(Localization loc)
    {
        if (s_addWord == null || loc == null)
        {
            return;
        }
        try
        {
            s_addWord.Invoke(loc, new object[] { TokenName.Substring(1), "Compass" });
            s_addWord.Invoke(loc, new object[] { TokenDesc.Substring(1), "A lodestone needle floating in oil. Worn, it shows your heading at the top of the screen and names the bright stars you look at. Polaris marks true north." });
        }
        catch (System.Exception e)
        {
            StarNavPlugin.Log.LogWarning("Localization failed: " + e.Message);
        }
    }

    /// <summary>
    /// True when any equipped item in the local player's inventory carries the compass name token;
    /// false when there is no local player or inventory.
    /// </summary>
    public static bool IsEquipped()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return false;
        }
        Inventory inv = player.GetInventory();
        if (inv == null)
        {
            return false;
        }
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            if (item.m_equipped && item.m_shared != null && item.m_shared.m_name == TokenName)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns null when the resource is missing, ImageConversion.LoadImage can't be found,
    /// decoding fails or anything throws.
    /// </summary>
    public static Texture2D LoadPng(string resourceName)
    {
        try
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }
                byte[] bytes = new byte[stream.Length];
                int read = 0;
                // Read may return fewer bytes than asked, so it loops until the buffer is full or
                // the stream ends.
                while (read < bytes.Length)
                {
                    int n = stream.Read(bytes, read, bytes.Length - read);
                    if (n <= 0)
                    {
                        break;
                    }
                    read += n;
                }
                // The 2x2 size is a placeholder; LoadImage replaces it with the decoded image's
                // size.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.name = resourceName;
                tex.filterMode = FilterMode.Trilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                // ImageConversion lives in a module this assembly doesn't reference: reach it by reflection.
                MethodInfo loadImage = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                    ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                if (loadImage != null && (bool)loadImage.Invoke(null, new object[] { tex, bytes, false }))
                {
                    return tex;
                }
            }
        }
        catch (System.Exception e)
        {
            StarNavPlugin.Log.LogWarning("PNG " + resourceName + " failed: " + e.Message);
        }
        return null;
    }

    /// <summary>
    /// Cached after the first call; uses the embedded PNG when it loads and otherwise draws the
    /// icon.
    /// </summary>
    public static Sprite GetIcon()
    {
        if (s_icon != null)
        {
            return s_icon;
        }
        Texture2D tex = LoadPng("StarNav.compass_icon.png");
        if (tex != null)
        {
            // The whole texture with a centred pivot at 100 pixels per unit.
            s_icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            s_icon.name = "StarNav_CompassIcon";
            return s_icon;
        }
        return GetProceduralIcon();
    }

    // A drawn compass face: brass rim, parchment card, cardinal points with a red north.
    private static Sprite GetProceduralIcon()
    {
        const int size = 64;
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.name = "StarNav_CompassIcon";
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        Color[] pixels = new Color[size * size];
        // 31.5 is the centre between the middle pixels of a 64-pixel grid, and r below is scaled
        // so 1 means 32 pixels out.
        Vector2 center = new Vector2(31.5f, 31.5f);
        Color brass = new Color(0.78f, 0.62f, 0.28f);
        Color brassDark = new Color(0.45f, 0.33f, 0.12f);
        Color card = new Color(0.93f, 0.88f, 0.74f);
        Color ink = new Color(0.15f, 0.12f, 0.1f);
        Color north = new Color(0.75f, 0.15f, 0.12f);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                Vector2 offset = new Vector2(x, y) - center;
                float r = offset.magnitude / 32f;
                Color c = Color.clear;
                if (r < 0.98f)
                {
                    // In the rim band 0.8 < r < 0.98 the blend runs from 0.4 at the outer edge to
                    // 1 (full brass) at r = 0.8.
                    c = r > 0.8f ? Color.Lerp(brassDark, brass, Mathf.Clamp01((0.98f - r) / 0.18f) * 0.6f + 0.4f) : card;
                    if (r <= 0.8f)
                    {
                        // Atan2(x, y) makes angle 0 point to +y, the top of the texture, growing
                        // toward +x.
                        float angle = Mathf.Atan2(offset.x, offset.y);
                        // Angular distance to the nearest quarter turn: angle pi/2 + 0.05 gives
                        // Repeat(3pi/4 + 0.05, pi/2) = pi/4 + 0.05, minus pi/4 leaves 0.05.
                        float cardinal = Mathf.Abs(Mathf.Repeat(angle + Mathf.PI / 4f, Mathf.PI / 2f) - Mathf.PI / 4f);
                        float intercardinal = Mathf.Abs(Mathf.Repeat(angle + Mathf.PI / 8f, Mathf.PI / 4f) - Mathf.PI / 8f);
                        float taper = Mathf.Clamp01((0.75f - r) / 0.75f);
                        // The allowed width, 0.242 rad times taper, shrinks to 0 at r = 0.75, so
                        // the points narrow outward.
                        if (cardinal < 0.11f * taper * 2.2f && r < 0.75f)
                        {
                            // Only the point near angle 0 with positive y, the top one, is drawn
                            // red.
                            c = Mathf.Abs(angle) < 0.5f && offset.y > 0f ? north : ink;
                        }
                        else if (intercardinal < 0.07f * Mathf.Clamp01((0.5f - r) / 0.5f) * 2.2f && r < 0.5f)
                        {
                            c = Color.Lerp(ink, card, 0.45f);
                        }
                        if (r < 0.07f)
                        {
                            c = brass;
                        }
                        // Within 0.03 rad of a multiple of pi/8 in the band 0.72 to 0.78 draws one
                        // of 16 tick marks.
                        if (r > 0.72f && r < 0.78f && Mathf.Abs(Mathf.Repeat(angle, Mathf.PI / 8f) - Mathf.PI / 16f) > Mathf.PI / 16f - 0.03f)
                        {
                            c = ink;
                        }
                    }
                    // Alpha falls from 1 to 0 over the last pixel inside r = 0.98, giving a smooth
                    // edge; with size 64 it is fully opaque at r <= about 0.949.
                    c.a = Mathf.Clamp01((0.98f - r) * size * 0.5f);
                }
                // Rows are stored bottom-up, as SetPixels expects.
                pixels[y * size + x] = c;
            }
        }
        tex.SetPixels(pixels);
        // Uploads the pixels without mipmaps and leaves the texture readable.
        tex.Apply(false, false);
        s_icon = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        s_icon.name = "StarNav_CompassIcon";
        return s_icon;
    }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class ZNetScene_Awake_Patch
{
    // Before the scene processes its prefab list, so the compass is part of it.
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(ZNetScene __instance)
    {
        // Exceptions are caught and logged so a registration failure doesn't abort
        // ZNetScene.Awake.
        try
        {
            CompassItem.RegisterInZNetScene(__instance);
        }
        catch (System.Exception e)
        {
            StarNavPlugin.Log.LogError("Compass ZNetScene registration failed: " + e);
        }
    }
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDB_Awake_Patch
{
    /// <summary>
    /// Runs after ObjectDB.Awake, so the Wishbone and the other items can be found through the
    /// database.
    /// </summary>
    private static void Postfix(ObjectDB __instance)
    {
        try
        {
            CompassItem.RegisterInObjectDB(__instance);
        }
        catch (System.Exception e)
        {
            StarNavPlugin.Log.LogError("Compass ObjectDB registration failed: " + e);
        }
    }
}

// An ObjectDB filled by copying another one needs the compass and its recipe as well.
[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
internal static class ObjectDB_CopyOtherDB_Patch
{
    private static void Postfix(ObjectDB __instance)
    {
        try
        {
            CompassItem.RegisterInObjectDB(__instance);
        }
        catch (System.Exception e)
        {
            StarNavPlugin.Log.LogError("Compass ObjectDB(copy) registration failed: " + e);
        }
    }
}

[HarmonyPatch(typeof(Localization), "SetupLanguage")]
internal static class Localization_SetupLanguage_Patch
{
    /// <summary>
    /// Reapplied after each language setup, when the compass is enabled.
    /// </summary>
    private static void Postfix(Localization __instance)
    {
        if (CompassItem.Enabled)
        {
            CompassItem.AddLocalization(__instance);
        }
    }
}

// An attunement requirement is charged only when the quality it makes is crafted.
[HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
internal static class Requirement_GetAmount_Patch
{
    /// <summary>
    /// Only requirements listed in TierRequirements are changed: one mapped to quality 3 with
    /// m_amount 4 costs 4 when crafting quality 3 and 0 for any other quality. Base ingredients
    /// keep the game's result.
    /// </summary>
    private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
    {
        if (CompassItem.TierRequirements.TryGetValue(__instance, out int quality))
        {
            __result = qualityLevel == quality ? __instance.m_amount : 0;
        }
    }
}

// Using the local player's compass toggles the compass view instead of the normal use.
[HarmonyPatch(typeof(Humanoid), "UseItem")]
internal static class Humanoid_UseItem_Patch
{
    /// <summary>
    /// Returning false skips the game's UseItem; returning true leaves any other item, another
    /// character, or an inventory click while the strip is on to the normal handling.
    /// </summary>
    private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null || item.m_shared == null || item.m_shared.m_name != CompassItem.TokenName)
        {
            return true;
        }
        if (__instance != Player.m_localPlayer)
        {
            return true;
        }
        // Inventory clicks keep the game's normal handling when the strip is on.
        if (fromInventoryGui && StarNavPlugin.CompassStrip.Value)
        {
            return true;
        }
        // The use is consumed even when no CompassHud instance exists.
        CompassHud.Instance?.ToggleRaised(item);
        return false;
    }
}
}
