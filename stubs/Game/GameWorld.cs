// Stand-in for the game's world: the small world that the example and the tests play in, built in
// the order the game wakes, and what a player does in it, each through the game's own methods.
// What the player would see is written to standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static class GameWorld
{
    static readonly string[] s_materials =
    {
        "Wood", "Stone", "RoundLog", "SurtlingCore", "ElderBark", "IronScrap", "Obsidian", "Crystal", "Tar",
        "BlackMetalScrap", "BlackMarble", "YggdrasilWood", "Grausten", "FlametalOreNew", "Frostwood", "FrostCore",
        "Bronze", "FineWood", "Flint", "Resin", "Iron", "Silver", "BlackMetal", "Sap", "Flametal"
    };
    // One boss location per territory but Deep North, at (1000 i + 500, 0, 0).
    static readonly string[] s_bossLocations =
        { "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance1", "FaderLocation" };

    static GameObject s_assets; // the prefabs: inactive, kept for the whole run
    static readonly List<GameObject> s_items = new List<GameObject>(), s_netPrefabs = new List<GameObject>();
    static PlayerProfile s_character;
    static bool s_worldCreated;

    static void Say(string text) => System.Console.WriteLine(text);
    static Player Me => Player.m_localPlayer;

    // ---- the world ----

    public static void Start(bool console)
    {
        Console.SetConsoleEnabled(console);
        if (ZNetScene.instance != null) return;
        if (Localization.instance == null)
        {
            Localization.instance = new Localization();
            Localization.instance.SetupLanguage("English");
        }
        if (s_assets == null) MakePrefabs();
        Login();
        Step(3);
    }

    static void Login()
    {
        WorldGenerator.instance = new WorldGenerator();
        Root<ZNet>("_ZNet");
        Root<ZNetScene>("_ZNetScene", s => s.m_prefabs = new List<GameObject>(s_netPrefabs));
        Root<ObjectDB>("_ObjectDB", db => db.m_items = new List<GameObject>(s_items));
        var zones = Root<ZoneSystem>("_ZoneSystem");
        // Location i stands at x = 1000 i + 500, the middle of ring i of WorldGenerator, so each
        // boss sits in its own biome: i = 0 gives 500 m, inside Meadows; the game instead scatters
        // locations over the generated world.
        for (int i = 0; i < s_bossLocations.Length; i++)
        {
            var at = new Vector3(1000f * i + 500f, 0f, 0f);
            zones.RegisterLocation(s_bossLocations[i], at);
            var altar = Body(new GameObject("offeraltar_" + s_bossLocations[i]), new Vector3(2f, 1f, 2f), new Color(0.4f, 0.4f, 0.45f));
            altar.transform.position = at;
            altar.AddComponent<OfferingBowl>();
        }
        MakeEnvironment();
        Root<Game>("_Game");
        Root<Player>("Player", p =>
        {
            if (s_character != null) { p.Load(s_character); return; }
            // A new character gets a hammer and already knows the workbench; in the game it starts
            // with no items and learns the workbench once it holds wood.
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
            p.m_knownRecipes.Add("$piece_workbench");
        });
        Root<GameCamera>("_GameMain", gc =>
        {
            var cam = gc.gameObject.AddComponent<Camera>();
            cam.tag = "MainCamera";
            cam.farClipPlane = 4000f;
        }).Follow();
        Root<Hud>("Hud");
        Root<HotkeyBar>("HotkeyBar");
        Root<Minimap>("Minimap");
        Root<Menu>("Menu");
        Root<InventoryGui>("InventoryGui");
        Root<MessageHud>("MessageHud");
        Root<Console>("Console");
        var tree = Body(new GameObject("Yggdrasil"), new Vector3(3000f, 200f, 3000f), new Color(0.55f, 0.6f, 0.5f), "Custom/Yggdrasil");
        tree.transform.position = new Vector3(0f, 1500f, 0f);
        RenderSettings.skybox = new Material(Shader.Find("Skybox/Procedural"));
        RenderSettings.skybox.SetFloat("_StarExposure", 1f);
        RenderSettings.fog = true;
        // A new world starts with a workbench next to the player.
        if (!s_worldCreated)
        {
            s_worldCreated = true;
            ZDOMan.instance.CreateNewZDO(new Vector3(0f, 0f, 4f), "piece_workbench".GetStableHashCode());
        }
    }

    // A scene object whose component wakes once setup has filled it.
    static T Root<T>(string name, Action<T> setup = null) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var c = go.AddComponent<T>();
        setup?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    static void MakeEnvironment()
    {
        var clouds = new GameObject("Clouds");
        MeshRenderer Layer(string name, float height, bool downside)
        {
            var go = new GameObject(name);
            go.transform.SetParent(clouds.transform, false);
            go.transform.localPosition = new Vector3(0f, height, 0f);
            go.transform.localScale = new Vector3(3000f, 1f, 3000f);
            if (downside) go.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = Plane();
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = new Material(Shader.Find("Unlit/Transparent")) { name = name, color = new Color(0.8f, 0.8f, 0.85f, 0.6f) };
            return r;
        }
        Root<EnvMan>("_EnvMan", env =>
        {
            env.m_clouds = Layer("cloud_plane", 200f, false);
            env.m_rainClouds = Layer("cloud_plane_rain", 150f, false);
            env.m_rainCloudsDownside = Layer("cloud_plane_rain_downside", 150f, true);
            env.m_environments = new List<EnvSetup>
            {
                Env("Clear", false, 0.010f, 0.006f, 6f, 4f, 0f),
                Env("Misty", false, 0.060f, 0.050f, 10f, 9f, 0f),
                Env("Rain", true, 0.020f, 0.015f, 18f, 17f, 1f),
                Env("Overcast", false, 0.015f, 0.012f, 17f, 16f, 0f),
            };
        });
    }

    static EnvSetup Env(string name, bool wet, float fogNight, float fogDay, float cloudNight, float cloudDay, float rain) => new EnvSetup
    {
        m_name = name, m_isWet = wet, m_rainCloudAlpha = rain,
        m_fogDensityNight = fogNight, m_fogDensityMorning = (fogNight + fogDay) / 2f, m_fogDensityDay = fogDay, m_fogDensityEvening = (fogNight + fogDay) / 2f,
        m_cloudOpacityNight = cloudNight, m_cloudOpacityMorning = (cloudNight + cloudDay) / 2f, m_cloudOpacityDay = cloudDay, m_cloudOpacityEvening = (cloudNight + cloudDay) / 2f,
    };

    // ---- the prefabs ----

    static void MakePrefabs()
    {
        s_assets = new GameObject("_Prefabs");
        s_assets.SetActive(false);
        Object.DontDestroyOnLoad(s_assets);
        var table = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        Item("Wishbone", ItemDrop.ItemData.ItemType.Utility, 1).m_equipStatusEffect = ScriptableObject.CreateInstance<StatusEffect>();
        Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1).m_buildPieces = table;
        foreach (string name in s_materials) Item(name, ItemDrop.ItemData.ItemType.Material, 50);
        s_netPrefabs.AddRange(s_items);

        var bench = BuildPiece("piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f), new Color(0.6f, 0.45f, 0.3f), "Wood:10");
        bench.GetComponent<Piece>().m_category = Piece.PieceCategory.Crafting;
        bench.GetComponent<Piece>().m_description = "$piece_workbench_description";
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        table.m_pieces.Add(bench);

        // The ward: body, collider and light on the root, a cap stone above.
        var ward = BuildPiece("guard_stone", "$piece_guardstone", new Vector3(0.6f, 1.6f, 0.6f), new Color(0.5f, 0.5f, 0.55f), "FineWood:5,SurtlingCore:1");
        ward.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.6f, 0.6f);
        ward.AddComponent<Light>().color = new Color(1f, 0.8f, 0.5f);
        ward.AddComponent<PrivateArea>();
        ward.AddComponent<CircleProjector>();
        ward.AddComponent<EffectArea>();
        var cap = Body(new GameObject("cap stone"), new Vector3(0.8f, 0.3f, 0.8f), new Color(0.45f, 0.45f, 0.5f));
        cap.transform.SetParent(ward.transform, false);
        cap.transform.localPosition = new Vector3(0f, 1.6f, 0f);

        BuildPiece("stone_floor_2x2", "$piece_stonefloor", new Vector3(2f, 0.5f, 2f), new Color(0.55f, 0.55f, 0.55f), "Stone:6");
        BuildPiece("stone_wall_2x1", "$piece_stonewall", new Vector3(2f, 1f, 0.5f), new Color(0.55f, 0.55f, 0.55f), "Stone:4");
        BuildPiece("Rock_4", "$piece_rock", new Vector3(2.5f, 1.8f, 2.2f), new Color(0.45f, 0.45f, 0.42f), "");
        BuildPiece("wood_pole2", "$piece_woodpole", new Vector3(0.2f, 2f, 0.2f), new Color(0.6f, 0.45f, 0.3f), "Wood:1");
        BuildPiece("stone_pillar", "$piece_stonepillar", new Vector3(0.5f, 2f, 0.5f), new Color(0.55f, 0.55f, 0.55f), "Stone:5");

        // The ground torch: its enabled object holds the flames and their light.
        var torch = BuildPiece("piece_groundtorch", "$piece_groundtorch", new Vector3(0.2f, 1.2f, 0.2f), new Color(0.4f, 0.3f, 0.2f), "Wood:2,Resin:2");
        var lit = new GameObject("_enabled");
        lit.transform.SetParent(torch.transform, false);
        var flames = new GameObject("flames");
        flames.transform.SetParent(lit.transform, false);
        flames.transform.localPosition = new Vector3(0f, 1.25f, 0f);
        flames.AddComponent<ParticleSystem>();
        flames.AddComponent<Light>().color = new Color(1f, 0.6f, 0.3f);
        torch.AddComponent<Fireplace>().m_enabledObject = lit;
    }

    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_assets.transform, false);
        return go;
    }

    static ItemDrop.ItemData.SharedData Item(string name, ItemDrop.ItemData.ItemType type, int stack)
    {
        var go = Prefab(name);
        var data = go.AddComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = go;
        data.m_shared = new ItemDrop.ItemData.SharedData
            { m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_maxStackSize = stack };
        s_items.Add(go);
        return data.m_shared;
    }

    // A networked piece with a box body; cost as "Item:amount,...".
    static GameObject BuildPiece(string name, string token, Vector3 size, Color color, string cost)
    {
        var go = Body(Prefab(name), size, color);
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_resources = cost.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Split(':')).Select(c =>
            new Piece.Requirement { m_resItem = s_items.Find(i => i.name == c[0]).GetComponent<ItemDrop>(), m_amount = int.Parse(c[1]) }).ToArray();
        go.AddComponent<WearNTear>();
        s_netPrefabs.Add(go);
        return go;
    }

    // A box standing on its base.
    static GameObject Body(GameObject go, Vector3 size, Color color, string shader = "Standard")
    {
        var mesh = new Mesh { name = "box" };
        var v = new List<Vector3>();
        for (int i = 0; i < 8; i++)
            v.Add(Vector3.Scale(size, new Vector3((i & 1) - 0.5f, (i >> 1 & 1), (i >> 2 & 1) - 0.5f)));
        mesh.vertices = v.ToArray();
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(shader)) { color = color };
        return go;
    }

    static Mesh Plane() => new Mesh
    {
        name = "plane",
        vertices = new[] { new Vector3(-1f, 0f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f), new Vector3(1f, 0f, -1f) },
        triangles = new[] { 0, 1, 2, 0, 2, 3 },
    };

    // ---- what the player does ----

    public static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++) Engine.Step(1f / 60f);
    }

    public static void Wait(float seconds) => Step(Mathf.Max(1, Mathf.RoundToInt(seconds * 60f)));

    // Walks there (at least at a run, at most 3 s on the way), then looks around for 3.5 s.
    public static void Goto(float x, float z)
    {
        var target = new Vector3(x, 0f, z);
        Me.MoveTo(target, Mathf.Max(7f, Vector3.Distance(Me.transform.position, target) / 3f));
        while (Me.IsMoving()) Step();
        Wait(3.5f);
    }

    // Heading 0 = north (+z), 90 = east (+x); pitch above the horizon.
    public static void Look(float heading, float pitch = 0f)
    {
        Me.SetLook(heading, pitch);
        Step();
    }

    public static bool Weather(string name)
    {
        var env = EnvMan.instance.m_environments.Find(e => e.m_name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (env == null) { Say("No such weather: " + name); return false; }
        EnvMan.instance.m_debugEnv = env.m_name;
        Step();
        return true;
    }

    // An item prefab by its prefab name or its shown name.
    static GameObject FindItem(string name)
    {
        var db = ObjectDB.instance;
        var prefab = db.GetItemPrefab(name) ?? db.m_items.Find(i => i != null && (i.name.Equals(name, StringComparison.OrdinalIgnoreCase)
            || Localization.instance.Localize(i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name).Equals(name, StringComparison.OrdinalIgnoreCase)));
        if (prefab == null) Say("No such item: " + name);
        return prefab;
    }

    static ItemDrop.ItemData FindOwned(string name)
    {
        var prefab = FindItem(name);
        string token = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : null;
        var item = Me.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == token).OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).FirstOrDefault();
        if (item == null && prefab != null) Say("You have no " + name);
        return item;
    }

    public static bool Give(string item, int amount = 1)
    {
        var prefab = FindItem(item);
        if (prefab == null) return false;
        bool added = Me.GetInventory().AddItem(prefab, amount);
        Me.Message(MessageHud.MessageType.TopLeft, added ? "$msg_added " + prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "Inventory full", amount);
        Step();
        return added;
    }

    // One line an item: prefab, shown name, count, quality, equipped, hotbar slot and its marker.
    public static List<string> ListInventory()
    {
        var bar = Object.FindObjectOfType<HotkeyBar>();
        return Me.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i =>
            $"{i.m_dropPrefab.name} ({Localization.instance.Localize(i.m_shared.m_name)}) x{i.m_stack} quality {i.m_quality}"
            + (i.m_equipped ? " equipped" : "")
            + (i.m_gridPos.y == 0 ? $" [hotbar {i.m_gridPos.x + 1}{(bar != null && bar.IsMarked(i.m_gridPos.x) ? ", marked" : "")}]" : "")).ToList();
    }

    public static bool Craft(string item)
    {
        var prefab = FindItem(item);
        var recipe = prefab == null ? null : ObjectDB.instance.m_recipes.Find(r => r.m_item != null && r.m_item.gameObject == prefab);
        if (recipe == null) { if (prefab != null) Say("No recipe for " + item); return false; }
        bool done = InventoryGui.instance.DoCrafting(Me, recipe);
        Step();
        return done;
    }

    public static bool Upgrade(string item)
    {
        var owned = FindOwned(item);
        var recipe = owned != null ? ObjectDB.instance.GetRecipe(owned) : null;
        if (recipe == null) { if (owned != null) Say("No recipe for " + item); return false; }
        bool done = InventoryGui.instance.DoCrafting(Me, recipe, owned);
        Step();
        return done;
    }

    // Presses the hotbar key of the item's slot (the inventory's first row).
    public static bool Use(string item)
    {
        var owned = FindOwned(item);
        if (owned == null) return false;
        if (owned.m_gridPos.y != 0) { Say(item + " is not on the hotbar"); return false; }
        Me.UseHotbarItem(owned.m_gridPos.x + 1);
        Step();
        return true;
    }

    // Clicks the item in the inventory.
    public static bool Equip(string item)
    {
        var owned = FindOwned(item);
        if (owned == null) return false;
        Me.UseItem(Me.GetInventory(), owned, true);
        Step();
        return true;
    }

    // Takes the hammer in hand and returns its table with what the player may build.
    static PieceTable Hammer()
    {
        var hammer = Me.GetInventory().GetAllItems().Find(i => i.m_shared.m_buildPieces != null);
        if (hammer == null) { Say("You have no hammer"); return null; }
        if (!hammer.m_equipped) Me.EquipItem(hammer);
        Me.UpdateAvailablePiecesList();
        return hammer.m_shared.m_buildPieces;
    }

    // The hammer's build menu: one line a piece, by category, with its cost.
    public static List<string> HammerMenu()
    {
        var table = Hammer();
        var lines = new List<string>();
        if (table == null) return lines;
        var loc = Localization.instance;
        for (int c = 0; c < table.m_availablePieces.Count; c++)
            foreach (var piece in table.m_availablePieces[c])
                lines.Add($"{(Piece.PieceCategory)c}: {loc.Localize(piece.m_name)} [{piece.name}] "
                    + string.Join(", ", piece.m_resources.Select(r => $"{loc.Localize(r.m_resItem.m_itemData.m_shared.m_name)} {r.m_amount}"))
                    + (piece.m_icon != null ? $" icon {piece.m_icon.name}" : ""));
        return lines;
    }

    static Piece FindPiece(string name)
    {
        var table = Hammer();
        var piece = table?.m_availablePieces.SelectMany(l => l).FirstOrDefault(p => p.name.Equals(name, StringComparison.OrdinalIgnoreCase)
            || Localization.instance.Localize(p.m_name).Equals(name, StringComparison.OrdinalIgnoreCase));
        if (piece == null && table != null) Say(name + " is not in the hammer");
        return piece;
    }

    // The build tooltip of a piece in the hammer.
    public static string Hover(string piece)
    {
        var p = FindPiece(piece);
        if (p == null) return null;
        Hud.instance.SetupPieceInfo(p);
        return Hud.instance.m_pieceInfo;
    }

    // Places the piece 2 m ahead, or at x z.
    public static Piece Build(string piece, float? x = null, float? z = null)
    {
        var p = FindPiece(piece);
        if (p == null) return null;
        Me.SetSelectedPiece(p);
        Me.m_placementPoint = x.HasValue && z.HasValue ? new Vector3(x.Value, 0f, z.Value) : (Vector3?)null;
        Me.m_placedPiece = null;
        Me.m_placePressed = true;
        Step(2);
        var placed = Me.m_placedPiece;
        if (placed != null)
            Say($"Placed {Localization.instance.Localize(placed.m_name)} at ({placed.transform.position.x:0.0}, {placed.transform.position.z:0.0})");
        return placed;
    }

    public static bool Remove()
    {
        bool removed = Me.RemovePiece();
        Say(removed ? "Dismantled" : "Nothing to dismantle here");
        Step(2);
        return removed;
    }

    // The object as a loaded world holds it: a networked object of this peer, placed by no one.
    public static GameObject Spawn(string prefab, float x, float z)
    {
        if (ZNetScene.instance.GetPrefab(prefab) == null) { Say("No such prefab: " + prefab); return null; }
        var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), prefab.GetStableHashCode());
        var go = ZNetScene.instance.CreateObject(zdo);
        Step(2);
        return go;
    }

    // Reads a vegvisir that points at the boss location nearest x z.
    public static bool Vegvisir(float x, float z)
    {
        var point = new Vector3(x, 0f, z);
        var locations = ZoneSystem.instance.m_locationInstances.Values;
        if (locations.Count == 0) return false;
        var nearest = locations.OrderBy(l => Vector3.Distance(l.m_position, point)).First();
        Game.instance.DiscoverClosestLocation(nearest.m_location.m_prefabName, point, nearest.m_location.m_prefabName, (int)Minimap.PinType.Boss);
        Step();
        return true;
    }

    // Logs out (the character is saved, the scene goes) and back in.
    public static void Relog()
    {
        s_character = new PlayerProfile();
        Me.Save(s_character);
        SceneManager.LoadScene("main");
        Step();
        Login();
        Step(3);
    }

    // A line typed into the in-game console.
    public static void Type(string line)
    {
        Console.instance.InputText(line);
        Step();
    }

    // What the HUD drew in the last frame.
    public static List<string> Screen() => GUI.Drawn.Select(d => d.ToString()).ToList();

    // The active renderers: path, position, scale and colour (a property block's colour first).
    public static List<string> Scene(string filter = null)
    {
        var lines = new List<string>();
        var block = new MaterialPropertyBlock();
        foreach (var r in Object.FindObjectsOfType<Renderer>())
        {
            if (!r.enabled || r.forceRenderingOff) continue;
            string path = r.name;
            for (var t = r.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
            if (filter != null && path.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
            r.GetPropertyBlock(block);
            Color c = r.sharedMaterial != null ? r.sharedMaterial.color : Color.white;
            if (block.GetColor("_Color") != default(Color)) c = block.GetColor("_Color");
            if (block.GetColor("_RendererColor") != default(Color)) c *= block.GetColor("_RendererColor");   // the tint multiplies
            Vector3 p = r.transform.position, s = r.transform.lossyScale;
            lines.Add($"{path} at ({p.x:0.0}, {p.y:0.0}, {p.z:0.0}) scale ({s.x:0.##}, {s.y:0.##}, {s.z:0.##}) colour ({c.r:0.00}, {c.g:0.00}, {c.b:0.00}, {c.a:0.00})");
        }
        return lines;
    }
}
