/*
 * Defines the mod's options, keeps a live record of sky conditions, and sets up the visuals when
 * the game camera appears. At startup the plugin object binds every config entry and only then
 * applies the Harmony patches, so patch code always finds the entries it reads already bound. The
 * EnvMan patch copies light, fog, wetness and cloud values into the static SkyState on each
 * environment update, and StarVisibility turns those values into a single 0 to 1 factor. The
 * GameCamera patch reads the Yggdrasil, StarSky and Viti switches to decide which visual objects
 * to create. The sky options exist only when StarSky was on at startup.
 */
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace StarNav
{
    /// <summary>
    /// Plugin entry point that BepInEx creates once; all settings are static so that patches and
    /// other classes can read them without a reference to this object.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class StarNavPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx plugin id and the Harmony instance id, so UnpatchAll(GUID) in
        /// OnDestroy removes exactly the patches applied under this string.
        /// </summary>
        public const string GUID = "author.starnav";
        public const string NAME = "StarNav";
        public const string VERSION = "1.3.0";

        /// <summary>
        /// Assigned from the plugin's own logger in Awake, so it is null until Awake has run.
        /// </summary>
        public static ManualLogSource Log;
        public static StarNavPlugin Instance;

        // General
        public static ConfigEntry<bool> StarSky;       // master switch for the star sky
        public static ConfigEntry<bool> DebugCommands; // expose the development sub-commands

        // World tweaks
        public enum YggdrasilMode { Keep, Dim, Hide }
        /// <summary>
        /// Any value other than Keep makes the GameCamera patch call YggdrasilTweak.Create; Keep
        /// leaves the tree untouched.
        /// </summary>
        public static ConfigEntry<YggdrasilMode> Yggdrasil;
        /// <summary>
        /// Bound for all modes, but described as taking effect only when Yggdrasil is Dim; its
        /// range is clamped to 0.05 to 1.
        /// </summary>
        public static ConfigEntry<float> YggdrasilDim;

        // Star sky
        public static ConfigEntry<float> LatitudeDeg, DaysPerYear, StartDayOfYear;
        public static ConfigEntry<float> LimitingMagnitude, StarBrightness, StarSize;
        public static ConfigEntry<bool> HideVanillaStars;
        public static ConfigEntry<string> ShaderName;
        public static ConfigEntry<float> TwinkleStrength, TwinkleSpeed;
        public static ConfigEntry<bool> MeteorsEnabled;
        public static ConfigEntry<float> MeteorMinInterval, MeteorMaxInterval;
        public static ConfigEntry<bool> ShowConstellationLines;
        public static ConfigEntry<float> ConstellationLineAlpha;
        public static ConfigEntry<bool> ForceAlwaysVisible;       // debug: all stars, ignore day/fog/clouds
        public static ConfigEntry<float> DayStarMagnitude;        // brightest stars stay faintly visible by day
        public static ConfigEntry<float> DayStarVisibility;
        public static ConfigEntry<float> FogClearDensity;
        public static ConfigEntry<float> FogThickDensity;
        public static ConfigEntry<float> CloudClearOpacity;
        public static ConfigEntry<float> CloudOvercastOpacity;

        // Console / in-game commands
        public static ConfigEntry<bool> EnableConsole;  // enable F5 console without the -console launch arg

        // Compass
        public static ConfigEntry<bool> CompassEnabled;
        public static ConfigEntry<bool> CompassShowDegrees;   // also print the numeric heading (less immersive)
        public static ConfigEntry<bool> CompassStrip;         // allow wearing the compass in the utility slot (HUD strip mode)
        public static ConfigEntry<float> CompassShowSeconds;  // 0 = toggle on/off with the hotbar key
        public static ConfigEntry<float> CompassSize;         // size of the big raised compass, px
        public static ConfigEntry<bool> CompassShowStarNames; // name the star the compass is pointing at
        public static ConfigEntry<float> CompassWidth;        // heading strip width, in px
        public static ConfigEntry<float> CompassYOffset;      // distance from the top of the screen, in px
        public static ConfigEntry<string> CompassRecipe;      // crafting cost "Item:Amount,Item:Amount"
        /// <summary>
        /// One entry per boss territory. Awake builds the array at BossAltars.Territories.Length,
        /// so the number of attunement tiers follows the territory list.
        /// </summary>
        public static ConfigEntry<string>[] TierMaterials;    // attunement cost per boss tier
        public static ConfigEntry<float> AltarDiscoverRadius; // how close to an altar counts as knowing it
        public static ConfigEntry<float> HaloStrength;        // size/brightness of the golden halo
        public static ConfigEntry<int> CompassStationLevel;   // workbench level

        // Viti beacon
        public static ConfigEntry<bool> VitiEnabled;          // master switch for the Viti structure
        public static ConfigEntry<string> VitiCost;           // refund items for old automatic Viti beacons
        public static ConfigEntry<float> VitiBodyScale;       // model + collider scale multiplier
        public static ConfigEntry<float> VitiBeamRange;       // beam stays full brightness within this many metres
        public static ConfigEntry<float> VitiBeamFade;        // beam fades out to nothing by this distance
        public static ConfigEntry<float> VitiBeamHeight;      // pillar height in metres
        public static ConfigEntry<float> VitiBeamWidth;       // pillar base width at close range, metres
        public static ConfigEntry<float> VitiBeamStrength;    // overall brightness (night; day is much dimmer)
        public static ConfigEntry<float> VitiWeatherGlow;     // how strongly clouds/rain catch the beam
        public static ConfigEntry<float> VitiMistClearRadius; // radius (m) in which Mistlands Viti placements clear mist

        // Live sky state (filled by the EnvMan patch)
        public static class SkyState
        {
            /// <summary>
            /// Copied from the nightInt argument of EnvMan.SetEnv and used as StarVisibility's
            /// darkness input.
            /// </summary>
            public static float NightInt;
            public static float DayInt;
            public static float FogDensity;
            public static bool Wet;
            /// <summary>
            /// Weighted sum of the four time-of-day cloud opacities, each multiplied by its
            /// matching intensity in the SetEnv patch.
            /// </summary>
            public static float CloudOpacity; // blended cloud opacity right now
            public static float RainCloudAlpha;
            /// <summary>
            /// Time.time of the latest SetEnv call, so readers can tell how long ago the values
            /// were refreshed.
            /// </summary>
            public static float LastUpdate;

            /// <summary>
            /// Multiplies a smoothed night ramp by the stronger of the fog and cloud dimmings and
            /// by a wetness factor, giving 0 to 1. It reads the FogClear, FogThick, CloudClear and
            /// CloudOvercast entries, so it may only run when BindSkyOptions has bound them.
            /// </summary>
            public static float StarVisibility()
            {
                // dark by night, fade to nothing in fog or under clouds
                float night = Mathf.Clamp01((NightInt - 0.12f) / 0.55f);
                // Eases both ends of the ramp. The 0.5 from the example stays 0.5 (0.25 × 2),
                // while 0.25 becomes 0.156, so stars appear gently.
                night = night * night * (3f - 2f * night); // smoothstep
                // Fog at or below the clear density gives 1, and fog at or above the thick density
                // gives 0. With the defaults 0.013 and 0.045, a density of 0.029 gives 1 - 0.016 /
                // 0.032 = 0.5. The Max keeps the divisor positive when the two settings are equal
                // or reversed.
                float fog = Mathf.Clamp01(1f - (FogDensity - FogClearDensity.Value) /
                                         Mathf.Max(0.001f, FogThickDensity.Value - FogClearDensity.Value));
                // Same ramp for clouds, but the span is never below 0.5. With the defaults 9.5 and
                // 16, an opacity of 12.75 gives 1 - 3.25 / 6.5 = 0.5.
                float cloud = Mathf.Clamp01(1f - (CloudOpacity - CloudClearOpacity.Value) /
                                           Mathf.Max(0.5f, CloudOvercastOpacity.Value - CloudClearOpacity.Value));
                // Rain or other wet weather cuts visibility to 35 percent on top of the other
                // factors.
                float storm = Wet ? 0.35f : 1f;
                // Min means the worse of fog and cloud decides, rather than both dimming together.
                // Example: a full night (1), clear fog (1), cloud at 12.75 (0.5) and wet weather
                // gives 1 × 0.5 × 0.35 = 0.175.
                return night * Mathf.Min(fog, cloud) * storm;
            }
        }

        /// <summary>
        /// Kept so OnDestroy can undo exactly the patches applied in Awake.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Runs once per game session. It binds the settings in sections, then applies the patches,
        /// then starts the star catalog preload.
        /// </summary>
        private void Awake()
        {
            // Set first so anything triggered during the rest of Awake can already reach the
            // plugin.
            Instance = this;
            Log = Logger;

            // This flag is read straight away to decide whether the sky options are bound.
            // Changing it therefore only affects which options exist after the next start.
            StarSky = Config.Bind("1 - General", "StarSky", false,
                "EXPERIMENTAL: draw a real star sky (work in progress, off by default). The compass works without it.");
            DebugCommands = Config.Bind("1 - General", "DebugCommands", false,
                "Expose the developer sub-commands of 'starnav' (test, matrix, sky, shader, queue, size, bright, force).");
            Yggdrasil = Config.Bind("2 - World", "Yggdrasil", YggdrasilMode.Keep,
                "The giant world tree across the sky: Keep as vanilla, Dim it so it no longer dominates, or Hide it entirely.");
            YggdrasilDim = Config.Bind("2 - World", "YggdrasilDimAmount", 0.3f,
                new ConfigDescription("Brightness of the tree when Yggdrasil = Dim (1 = vanilla).",
                    new AcceptableValueRange<float>(0.05f, 1f)));

            // Skipping BindSkyOptions leaves every star sky entry null, so code reading those
            // entries must only run when StarSky is true, as the GameCamera patch ensures for
            // StarField.
            if (StarSky.Value)
                BindSkyOptions();

            EnableConsole = Config.Bind("1 - General", "EnableConsole", false,
                "Enable the in-game console (F5) without the -console launch option, so 'starnav' commands can be used.");

            CompassEnabled = Config.Bind("3 - Compass", "CompassEnabled", true,
                "Add the craftable Compass utility item.");
            CompassShowDegrees = Config.Bind("3 - Compass", "ShowDegrees", false,
                "Also print the numeric heading when the compass is raised (less immersive).");
            CompassStrip = Config.Bind("3 - Compass", "HudStrip", false,
                "Alternative HUD mode: allow wearing the compass in the utility slot (from the inventory) to get a permanent heading strip at the top of the screen.");
            // The range of 0 to 60 is enforced by the config system. Any nonzero value is treated
            // as a timeout in seconds.
            CompassShowSeconds = Config.Bind("3 - Compass", "RaisedSeconds", 0f,
                new ConfigDescription("0 = toggle: the raised compass stays up until its hotbar key is pressed again. Otherwise it lowers by itself after this many seconds.",
                    new AcceptableValueRange<float>(0f, 60f)));
            CompassSize = Config.Bind("3 - Compass", "RaisedSize", 300f,
                new ConfigDescription("Size of the raised compass in pixels.",
                    new AcceptableValueRange<float>(120f, 800f)));
            CompassShowStarNames = Config.Bind("3 - Compass", "ShowStarNames", true,
                "With the compass equipped, name the bright star you are looking at.");
            CompassWidth = Config.Bind("3 - Compass", "StripWidth", 480f,
                new ConfigDescription("Width of the heading strip in pixels.", new AcceptableValueRange<float>(200f, 1200f)));
            CompassYOffset = Config.Bind("3 - Compass", "StripTopOffset", 12f,
                new ConfigDescription("Distance from the top of the screen in pixels.", new AcceptableValueRange<float>(0f, 600f)));
            // Stored as plain text; this method does not parse it. The default asks for one Bronze
            // and two FineWood.
            CompassRecipe = Config.Bind("3 - Compass", "Recipe", "Bronze:1,FineWood:2",
                "Crafting cost as PrefabName:Amount pairs separated by commas.");
            CompassStationLevel = Config.Bind("3 - Compass", "WorkbenchLevel", 1,
                new ConfigDescription("Required workbench level.", new AcceptableValueRange<int>(1, 7)));

            // Attunement: one material cost per boss tier.
            string[] defaultTierMaterials = {
                "Flint:5,Resin:5",
                "SurtlingCore:2,Bronze:2",
                "ElderBark:5,Iron:2",
                "Obsidian:5,Silver:2",
                "BlackMetal:2,Tar:2",
                "BlackMarble:5,Sap:3", "Flametal:2,Grausten:5", "FrostCore:3,Obsidian:5",
            };
            // The defaults list below must hold at least as many strings as there are territories,
            // because index i is read for every tier.
            TierMaterials = new ConfigEntry<string>[BossAltars.Territories.Length];
            // Each tier gets its own key, e.g. i = 0 gives "Tier2_" plus the territory name
            // without spaces, described as upgrade 1 of N and quality 2. Item quality 1 is
            // therefore the unattuned compass.
            for (int i = 0; i < TierMaterials.Length; i++)
            {
                // Spaces are removed only for the config key; the description keeps the readable
                // name.
                string boss = BossAltars.TerritoryName(BossAltars.Territories[i]);
                TierMaterials[i] = Config.Bind("4 - Attunement", $"Tier{i + 2}_{boss.Replace(" ", "")}", defaultTierMaterials[i],
                    $"Materials to attune the compass to the {boss} (upgrade {i + 1} of {TierMaterials.Length}, quality {i + 2}). PrefabName:Amount pairs, comma separated.");
            }
            // Range 10 to 200 metres.
            AltarDiscoverRadius = Config.Bind("4 - Attunement", "AltarDiscoverRadius", 50f,
                new ConfigDescription("How close (metres) you must come to a boss altar for the compass to learn where it is. Reading a vegvisir also teaches it.",
                    new AcceptableValueRange<float>(10f, 200f)));
            HaloStrength = Config.Bind("4 - Attunement", "HaloStrength", 1f,
                new ConfigDescription("Brightness of the golden halo around an attuned compass.", new AcceptableValueRange<float>(0.2f, 2f)));

            VitiEnabled = Config.Bind("5 - Viti", "VitiEnabled", true,
                "Add the Viti, a buildable beacon (hammer > Misc) whose pillar of light can be seen from afar.");
            // Used only for refunds of older automatic beacons, according to its own description.
            VitiCost = Config.Bind("5 - Viti", "Cost", "Bronze:10,FineWood:10,SurtlingCore:2",
                "Refund recipe for older automatic Viti beacons. New biome variants use local materials.");
            // Range and fade distance are separate entries. Nothing here checks that the fade
            // distance is larger than the full-brightness range.
            VitiBeamRange = Config.Bind("5 - Viti", "BeamRange", 1200f,
                new ConfigDescription("Distance (metres) up to which a Viti's light pillar is fully visible.",
                    new AcceptableValueRange<float>(100f, 5000f)));
            VitiBeamFade = Config.Bind("5 - Viti", "BeamFadeRange", 2000f,
                new ConfigDescription("Distance (metres) at which the pillar has faded out completely.",
                    new AcceptableValueRange<float>(100f, 8000f)));
            VitiBeamHeight = Config.Bind("5 - Viti", "BeamHeight", 400f,
                new ConfigDescription("Height of the light pillar in metres.",
                    new AcceptableValueRange<float>(50f, 2000f)));
            VitiBeamWidth = Config.Bind("5 - Viti", "BeamWidth", 1.25f,
                new ConfigDescription("Width of the light pillar at close range in metres.",
                    new AcceptableValueRange<float>(1f, 40f)));
            VitiBeamStrength = Config.Bind("5 - Viti", "BeamStrength", 1f,
                new ConfigDescription("Brightness of the pillars (night). By day they show at about a third of this.",
                    new AcceptableValueRange<float>(0.1f, 3f)));
            VitiWeatherGlow = Config.Bind("5 - Viti", "WeatherGlow", 1f,
                new ConfigDescription("How strongly Viti light catches in clouds and rain. Set to 0 to disable.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // A value of 0 switches mist clearing off entirely.
            VitiMistClearRadius = Config.Bind("5 - Viti", "MistClearRadius", 50f,
                new ConfigDescription("Radius in metres cleared by a placed Mistlands Viti. Set to 0 to disable mist clearing.",
                    new AcceptableValueRange<float>(0f, 100f)));
            VitiBodyScale = Config.Bind("5 - Viti", "BodyScale", 0.9f,
                new ConfigDescription("Scale multiplier for the Viti model and its collision.",
                    new AcceptableValueRange<float>(0.5f, 2f)));

            // Created only after every option above is bound, so patched methods that read config
            // do not meet unbound entries.
            _harmony = new Harmony(GUID);
            // Applies every [HarmonyPatch] class in this assembly, including the three below.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            Game.isModded = true;

            // Started last, after the patches are live.
            StarCatalog.PreloadAsync();
            // Reports whether the sky was enabled at startup, which also tells whether the sky
            // options were bound.
            Log.LogInfo($"{NAME} {VERSION} loaded (compass on, star sky {(StarSky.Value ? "on" : "off")})");
        }

        /// <summary>
        /// Binds the experimental sky section. It is called from Awake only when StarSky is on, so
        /// these keys appear in the config file only after the sky has been enabled once.
        /// </summary>
        private void BindSkyOptions()
        {
            LatitudeDeg = Config.Bind("9 - Experimental star sky", "LatitudeDeg", 53.9f,
                new ConfigDescription("Observer latitude in degrees. Default 53.9 = Minsk, Belarus. Polaris sits this high above the northern horizon.",
                    new AcceptableValueRange<float>(-89f, 89f)));
            DaysPerYear = Config.Bind("9 - Experimental star sky", "DaysPerYear", 365f,
                new ConfigDescription("How many in-game days make one sidereal year. The night sky drifts through the seasons over this many days (set lower for faster variety, e.g. 60).",
                    new AcceptableValueRange<float>(2f, 10000f)));
            // Together with DaysPerYear this ties game days to a point in the real year. With 365
            // days per year, game day 1 maps to real day 355.
            StartDayOfYear = Config.Bind("9 - Experimental star sky", "StartDayOfYear", 355f,
                new ConfigDescription("Real-world day of the year (1-365) that game day 1 corresponds to. 355 = around the winter solstice (Orion high at midnight). 172 = summer (Cygnus/Lyra/Aquila overhead).",
                    new AcceptableValueRange<float>(1f, 365f)));
            LimitingMagnitude = Config.Bind("9 - Experimental star sky", "LimitingMagnitude", 6.8f,
                new ConfigDescription("Faintest stars drawn. 6.0 ~ naked eye in a dark site; 7.0 = everything in the catalog (brings out the Milky Way).",
                    new AcceptableValueRange<float>(2f, 7f)));
            StarBrightness = Config.Bind("9 - Experimental star sky", "StarBrightness", 1f,
                new ConfigDescription("Overall brightness multiplier.", new AcceptableValueRange<float>(0.1f, 6f)));
            StarSize = Config.Bind("9 - Experimental star sky", "StarSize", 1f,
                new ConfigDescription("Overall star size multiplier.", new AcceptableValueRange<float>(0.3f, 6f)));
            HideVanillaStars = Config.Bind("9 - Experimental star sky", "HideVanillaStars", true,
                "Zero out the vanilla skybox star cubemap (which rotates with the sun and is useless for navigation).");
            ShaderName = Config.Bind("9 - Experimental star sky", "ShaderName", "Sprites/Default",
                "Shader used for the star quads. Alternatives if stars look wrong: 'Custom/Particle (Unlit)', 'Legacy Shaders/Particles/Additive', 'Particles/Standard Unlit'.");
            TwinkleStrength = Config.Bind("9 - Experimental star sky", "TwinkleStrength", 1f,
                new ConfigDescription("Scintillation amount. Stars near the horizon twinkle most, like in reality. 0 disables.",
                    new AcceptableValueRange<float>(0f, 3f)));
            TwinkleSpeed = Config.Bind("9 - Experimental star sky", "TwinkleSpeed", 1f,
                new ConfigDescription("Scintillation speed multiplier.", new AcceptableValueRange<float>(0.1f, 5f)));
            MeteorsEnabled = Config.Bind("9 - Experimental star sky", "MeteorsEnabled", true, "Occasional shooting stars.");
            // The minimum and maximum use the same 2 to 3600 range and are bound independently, so
            // nothing here forces the minimum below the maximum.
            MeteorMinInterval = Config.Bind("9 - Experimental star sky", "MeteorMinInterval", 25f,
                new ConfigDescription("Minimum seconds between meteors (real time, at night).", new AcceptableValueRange<float>(2f, 3600f)));
            MeteorMaxInterval = Config.Bind("9 - Experimental star sky", "MeteorMaxInterval", 110f,
                new ConfigDescription("Maximum seconds between meteors.", new AcceptableValueRange<float>(2f, 3600f)));
            ShowConstellationLines = Config.Bind("9 - Experimental star sky", "ShowConstellationLines", false,
                "Draw faint constellation figures (toggle in game with the 'starnav lines' console command).");
            ConstellationLineAlpha = Config.Bind("9 - Experimental star sky", "ConstellationLineAlpha", 0.12f,
                new ConfigDescription("Opacity of constellation lines.", new AcceptableValueRange<float>(0.02f, 1f)));
            ForceAlwaysVisible = Config.Bind("9 - Experimental star sky", "ForceAlwaysVisible", false,
                "Debug/fantasy: every star at full brightness all the time (no day/fog/cloud fade), all layers drawn above the clouds. Toggle in game with 'starnav force'.");
            // The key name (AlwaysVisibleMagnitude) differs from the field name; renaming either
            // changes which config line is read. A lower magnitude means fewer, brighter stars,
            // and -5 effectively leaves none.
            DayStarMagnitude = Config.Bind("9 - Experimental star sky", "AlwaysVisibleMagnitude", 2.5f,
                new ConfigDescription("Stars brighter than this magnitude (plus Polaris) stay faintly visible even by day and through mist/fog, as navigation aids. 2.5 = about 90 stars (all the main constellation stars); 0.6 = about ten. Set to -5 to disable.",
                    new AcceptableValueRange<float>(-5f, 3f)));
            DayStarVisibility = Config.Bind("9 - Experimental star sky", "AlwaysVisibleStrength", 0.8f,
                new ConfigDescription("How strongly those navigation stars show through daylight and mist (0 = not at all, 1 = as bright as at night).",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Plain floats without a range. Equal or reversed clear and thick values are handled
            // only by the divisor guard in StarVisibility.
            FogClearDensity = Config.Bind("9 - Experimental star sky", "FogClearDensity", 0.013f,
                "Fog density at/below which the night counts as clear (a normal clear night is ~0.010). See 'starnav' for the live value.");
            FogThickDensity = Config.Bind("9 - Experimental star sky", "FogThickDensity", 0.045f,
                "Fog density at/above which stars are completely hidden.");
            // Guarded in StarVisibility by a span of at least 0.5, so a span smaller than that is
            // treated as 0.5.
            CloudClearOpacity = Config.Bind("9 - Experimental star sky", "CloudClearOpacity", 9.5f,
                "Vanilla cloud-opacity value at/below which the sky counts as clear (stars fully visible). Use 'starnav info' in the console to see the live value.");
            CloudOvercastOpacity = Config.Bind("9 - Experimental star sky", "CloudOvercastOpacity", 16f,
                "Cloud-opacity value at/above which stars are completely hidden.");
        }

        /// <summary>
        /// Removes only patches registered under this plugin's GUID. The null-conditional covers an
        /// Awake that stopped before the Harmony instance was created.
        /// </summary>
        private void OnDestroy()
        {
            _harmony?.UnpatchAll(GUID);
        }
    }

    // Track day/night and weather state so the star field fades in and out.
    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    internal static class EnvMan_SetEnv_Patch
    {
        /// <summary>
        /// Runs after every EnvMan.SetEnv call and copies the frame's light and weather into
        /// SkyState. Fog is read from RenderSettings after the original method has run.
        /// </summary>
        static void Postfix(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt)
        {
            StarNavPlugin.SkyState.NightInt = nightInt;
            StarNavPlugin.SkyState.DayInt = dayInt;
            StarNavPlugin.SkyState.FogDensity = RenderSettings.fogDensity;
            StarNavPlugin.SkyState.Wet = env.m_isWet;
            StarNavPlugin.SkyState.RainCloudAlpha = env.m_rainCloudAlpha;
            // Each opacity is weighted by its intensity. For example, nightInt 0.5 and eveningInt
            // 0.5 with opacities 10 and 14 give 12.
            StarNavPlugin.SkyState.CloudOpacity =
                env.m_cloudOpacityNight * nightInt + env.m_cloudOpacityDay * dayInt +
                env.m_cloudOpacityMorning * morningInt + env.m_cloudOpacityEvening * eveningInt;
            // Written last, so a reader that checks it sees a timestamp taken after all the other
            // fields were updated.
            StarNavPlugin.SkyState.LastUpdate = Time.time;
        }
    }

    // Allow the in-game console (F5) without needing the -console launch option.
    [HarmonyPatch(typeof(Console), "IsConsoleEnabled")]
    internal static class Console_IsConsoleEnabled_Patch
    {
        /// <summary>
        /// Only ever forces the result to true and never clears it, so the vanilla launch option
        /// keeps working when EnableConsole is off.
        /// </summary>
        static void Postfix(ref bool __result)
        {
            if (StarNavPlugin.EnableConsole.Value) __result = true;
        }
    }

    // Set up the sky tweaks, star field and beacons once the game camera exists.
    [HarmonyPatch(typeof(GameCamera), "Awake")]
    internal static class GameCamera_Awake_Patch
    {
        /// <summary>
        /// Creates the visual objects each time a game camera wakes. Each creator is called only
        /// when its config switch is on, in the order tree tweak, star field, beacons.
        /// </summary>
        static void Postfix(GameCamera __instance)
        {
            // One try block covers all three creators, so an exception in an earlier one skips the
            // ones after it. The exception is logged and not rethrown, so GameCamera.Awake itself
            // still finishes.
            try
            {
                if (StarNavPlugin.Yggdrasil.Value != StarNavPlugin.YggdrasilMode.Keep)
                    YggdrasilTweak.Create();
                // This guard is also what keeps StarField from reading the sky options while they
                // are unbound.
                if (StarNavPlugin.StarSky.Value)
                    StarField.Create(__instance);
                // The camera instance is passed to the beacons and the star field; the tree tweak
                // is created without it.
                if (StarNavPlugin.VitiEnabled.Value)
                    VitiBeams.Create(__instance);
            }
            catch (System.Exception ex)
            {
                StarNavPlugin.Log.LogError("Failed to create star field: " + ex);
            }
        }
    }
}
