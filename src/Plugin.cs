/*
 * Binds the plugin's settings to the BepInEx config file, installs its Harmony patches, and keeps
 * a shared record of the sky conditions that star visibility is worked out from. Awake runs first:
 * it binds the general, world and compass settings, binds the experimental sky group only when
 * StarSky is on, and only then patches the assembly, so patched methods find their entries already
 * bound. Each time the game sets its environment, the EnvMan postfix copies night and day
 * intensity, fog density, wetness and a blended cloud opacity into SkyState. StarVisibility
 * combines those values into one 0..1 factor. The GameCamera postfix creates the tree tweak and
 * the star field as their settings ask, and OnDestroy removes the patches.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace StarNav
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class StarNavPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// GUID is also the Harmony instance id used in Awake, so UnpatchSelf in OnDestroy removes
        /// only the patches made under this id.
        /// </summary>
        public const string GUID = "modder.starnav";
        public const string NAME = "StarNav";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Log and Instance are assigned at the start of Awake and stay null until then.
        /// </summary>
        public static ManualLogSource Log;
        public static StarNavPlugin Instance;

        // 1 - General
        public static ConfigEntry<bool> StarSky;
        public static ConfigEntry<bool> DebugCommands;

        // 2 - World
        public enum YggdrasilMode { Keep, Dim, Hide }
        /// <summary>
        /// Read in the GameCamera patch: any value other than Keep makes it call
        /// YggdrasilTweak.Create.
        /// </summary>
        public static ConfigEntry<YggdrasilMode> Yggdrasil;
        public static ConfigEntry<float> YggdrasilDim;

        // 9 - Experimental star sky (work in progress, off by default)
        public static ConfigEntry<bool> ForceAlwaysVisible;
        /// <summary>
        /// The entries from here to CloudOvercastOpacity, except EnableConsole, are bound only in
        /// BindSkyOptions. They stay null while StarSky is off, so nothing may read them then.
        /// </summary>
        public static ConfigEntry<float> DayStarMagnitude;
        public static ConfigEntry<float> DayStarVisibility;
        /// <summary>
        /// EnableConsole is bound unconditionally because the console patch reads it on every call,
        /// whatever StarSky is set to.
        /// </summary>
        public static ConfigEntry<bool> EnableConsole;
        public static ConfigEntry<float> LatitudeDeg;
        public static ConfigEntry<float> DaysPerYear;
        public static ConfigEntry<float> StartDayOfYear;
        public static ConfigEntry<float> LimitingMagnitude;
        public static ConfigEntry<float> StarBrightness;
        public static ConfigEntry<float> StarSize;
        public static ConfigEntry<bool> HideVanillaStars;
        public static ConfigEntry<string> ShaderName;
        public static ConfigEntry<float> TwinkleStrength;
        public static ConfigEntry<float> TwinkleSpeed;
        public static ConfigEntry<bool> MeteorsEnabled;
        public static ConfigEntry<float> MeteorMinInterval;
        public static ConfigEntry<float> MeteorMaxInterval;
        public static ConfigEntry<bool> ShowConstellationLines;
        public static ConfigEntry<float> ConstellationLineAlpha;
        public static ConfigEntry<float> FogClearDensity;
        public static ConfigEntry<float> FogThickDensity;
        public static ConfigEntry<float> CloudClearOpacity;
        public static ConfigEntry<float> CloudOvercastOpacity;

        // 3 - Compass
        public static ConfigEntry<bool> CompassEnabled;
        public static ConfigEntry<bool> CompassShowDegrees;
        public static ConfigEntry<bool> CompassStrip;
        public static ConfigEntry<float> CompassShowSeconds;
        public static ConfigEntry<float> CompassSize;
        public static ConfigEntry<bool> CompassShowStarNames;
        public static ConfigEntry<float> CompassWidth;
        public static ConfigEntry<float> CompassYOffset;
        public static ConfigEntry<string> CompassRecipe;
        public static ConfigEntry<int> CompassStationLevel;

        /// <summary>
        /// Kept so that OnDestroy can undo exactly what PatchAll applied.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // StarSky is read only once here to decide whether the sky group gets bound, so that
            // group follows the value the setting had at startup.
            StarSky = Config.Bind("1 - General", "StarSky", false,
                "EXPERIMENTAL: draw a real star sky (work in progress, off by default). The compass works without it.");
            DebugCommands = Config.Bind("1 - General", "DebugCommands", false,
                "Expose the developer sub-commands of 'starnav' (test, matrix, sky, shader, queue, size, bright, force).");
            Yggdrasil = Config.Bind("2 - World", "Yggdrasil", YggdrasilMode.Keep,
                "The giant world tree across the sky: Keep as vanilla, Dim it so it no longer dominates, or Hide it entirely.");
            // BepInEx clamps the value loaded from the file into 0.05..1, so later readers can
            // rely on that range.
            YggdrasilDim = Config.Bind("2 - World", "YggdrasilDimAmount", 0.3f,
                new ConfigDescription("Brightness of the tree when Yggdrasil = Dim (1 = vanilla).",
                    new AcceptableValueRange<float>(0.05f, 1f)));

            // BepInEx writes an entry to the config file only once it is bound, so the
            // experimental section appears there only while StarSky is on.
            if (StarSky.Value)
                BindSkyOptions();

            EnableConsole = Config.Bind("1 - General", "EnableConsole", false,
                "Enable the in-game console (F5) without the -console launch option, so 'starnav' commands can be used.");

            // 3 - Compass
            CompassEnabled = Config.Bind("3 - Compass", "CompassEnabled", true,
                "Add the craftable Compass utility item.");
            CompassShowDegrees = Config.Bind("3 - Compass", "ShowDegrees", false,
                "Also print the numeric heading when the compass is raised (less immersive).");
            CompassStrip = Config.Bind("3 - Compass", "HudStrip", false,
                "Alternative HUD mode: allow wearing the compass in the utility slot (from the inventory) to get a permanent heading strip at the top of the screen.");
            // Range 0..60, where 0 selects toggle behaviour rather than a zero-second timeout.
            CompassShowSeconds = Config.Bind("3 - Compass", "RaisedSeconds", 0f,
                new ConfigDescription("0 = toggle: the raised compass stays up until its hotbar key is pressed again. Otherwise it lowers by itself after this many seconds.",
                    new AcceptableValueRange<float>(0f, 60f)));
            CompassSize = Config.Bind("3 - Compass", "RaisedSize", 300f,
                new ConfigDescription("Size of the raised compass in pixels.",
                    new AcceptableValueRange<float>(120f, 800f)));
            CompassShowStarNames = Config.Bind("3 - Compass", "ShowStarNames", true,
                "With the compass equipped, name the bright star you are looking at.");
            CompassWidth = Config.Bind("3 - Compass", "StripWidth", 480f,
                new ConfigDescription("Width of the heading strip in pixels.",
                    new AcceptableValueRange<float>(200f, 1200f)));
            CompassYOffset = Config.Bind("3 - Compass", "StripTopOffset", 12f,
                new ConfigDescription("Distance from the top of the screen in pixels.",
                    new AcceptableValueRange<float>(0f, 600f)));
            // The default shows the expected format, with one PrefabName:Amount pair per
            // ingredient and commas between the pairs.
            CompassRecipe = Config.Bind("3 - Compass", "Recipe", "Bronze:1,FineWood:2",
                "Crafting cost as PrefabName:Amount pairs separated by commas.");
            CompassStationLevel = Config.Bind("3 - Compass", "WorkbenchLevel", 1,
                new ConfigDescription("Required workbench level.",
                    new AcceptableValueRange<int>(1, 7)));

            // Patching comes after every Bind call because the patches read EnableConsole,
            // Yggdrasil and StarSky. A patched method running before those entries were bound
            // would find them null.
            _harmony = new Harmony(GUID);
            // Applies every [HarmonyPatch] class in this assembly, including the three defined
            // below.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            Game.isModded = true;
            // The catalog preload starts whether or not StarSky is on.
            StarCatalog.PreloadAsync();

            Log.LogInfo(NAME + " " + VERSION + " loaded (compass on, star sky " +
                (StarSky.Value ? "on" : "off") + ")");
        }

        private void BindSkyOptions()
        {
            // The allowed range stops at ±89 rather than reaching ±90.
            LatitudeDeg = Config.Bind("9 - Experimental star sky", "LatitudeDeg", 53.9f,
                new ConfigDescription("Observer latitude in degrees. Default 53.9 = Minsk, Belarus. Polaris sits this high above the northern horizon.",
                    new AcceptableValueRange<float>(-89f, 89f)));
            DaysPerYear = Config.Bind("9 - Experimental star sky", "DaysPerYear", 365f,
                new ConfigDescription("How many in-game days make one sidereal year. The night sky drifts through the seasons over this many days (set lower for faster variety, e.g. 60).",
                    new AcceptableValueRange<float>(2f, 10000f)));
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
            MeteorMinInterval = Config.Bind("9 - Experimental star sky", "MeteorMinInterval", 25f,
                new ConfigDescription("Minimum seconds between meteors (real time, at night).",
                    new AcceptableValueRange<float>(2f, 3600f)));
            MeteorMaxInterval = Config.Bind("9 - Experimental star sky", "MeteorMaxInterval", 110f,
                new ConfigDescription("Maximum seconds between meteors.",
                    new AcceptableValueRange<float>(2f, 3600f)));
            ShowConstellationLines = Config.Bind("9 - Experimental star sky", "ShowConstellationLines", false,
                "Draw faint constellation figures (toggle in game with the 'starnav lines' console command).");
            ConstellationLineAlpha = Config.Bind("9 - Experimental star sky", "ConstellationLineAlpha", 0.12f,
                new ConfigDescription("Opacity of constellation lines.", new AcceptableValueRange<float>(0.02f, 1f)));
            ForceAlwaysVisible = Config.Bind("9 - Experimental star sky", "ForceAlwaysVisible", false,
                "Debug/fantasy: every star at full brightness all the time (no day/fog/cloud fade), all layers drawn above the clouds. Toggle in game with 'starnav force'.");
            // The field name and the config key differ (DayStarMagnitude vs
            // AlwaysVisibleMagnitude). Renaming the key would start a fresh entry and drop values
            // users have already saved.
            DayStarMagnitude = Config.Bind("9 - Experimental star sky", "AlwaysVisibleMagnitude", 2.5f,
                new ConfigDescription("Stars brighter than this magnitude (plus Polaris) stay faintly visible even by day and through mist/fog, as navigation aids. 2.5 = about 90 stars (all the main constellation stars); 0.6 = about ten. Set to -5 to disable.",
                    new AcceptableValueRange<float>(-5f, 3f)));
            DayStarVisibility = Config.Bind("9 - Experimental star sky", "AlwaysVisibleStrength", 0.8f,
                new ConfigDescription("How strongly those navigation stars show through daylight and mist (0 = not at all, 1 = as bright as at night).",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Pairs with FogThickDensity in StarVisibility, which expects clear to be below thick.
            // If thick is at or below clear, the 0.001 floor turns the fade into an almost hard
            // step.
            FogClearDensity = Config.Bind("9 - Experimental star sky", "FogClearDensity", 0.013f,
                "Fog density at/below which the night counts as clear (a normal clear night is ~0.010). See 'starnav' for the live value.");
            FogThickDensity = Config.Bind("9 - Experimental star sky", "FogThickDensity", 0.045f,
                "Fog density at/above which stars are completely hidden.");
            // Pairs with CloudOvercastOpacity in StarVisibility. If the gap between the two is
            // under 0.5, the code uses 0.5 as the fade width.
            CloudClearOpacity = Config.Bind("9 - Experimental star sky", "CloudClearOpacity", 9.5f,
                "Vanilla cloud-opacity value at/below which the sky counts as clear (stars fully visible). Use 'starnav info' in the console to see the live value.");
            CloudOvercastOpacity = Config.Bind("9 - Experimental star sky", "CloudOvercastOpacity", 16f,
                "Cloud-opacity value at/above which stars are completely hidden.");
        }

        private void OnDestroy()
        {
            // The null-conditional covers the case where Awake failed before _harmony was
            // assigned.
            _harmony?.UnpatchSelf();
        }

        /// <summary>Sky state captured from EnvMan, used to fade stars with night/fog/clouds.</summary>
        public static class SkyState
        {
            /// <summary>
            /// These fields are written only by the EnvMan postfix. Until its first run they are
            /// all 0, so NightInt of 0 makes StarVisibility return 0.
            /// </summary>
            public static float NightInt;
            public static float DayInt;
            public static float FogDensity;
            public static bool Wet;
            public static float CloudOpacity;
            public static float LastUpdate;

            /// <summary>0..1 visibility factor for stars right now.</summary>
            public static float StarVisibility()
            {
                // NightInt at or below 0.12 gives 0, and 0.67 or above gives 1. For example, 0.395
                // gives 0.275 / 0.55 = 0.5, and the smoothstep keeps that at 0.5 while softening
                // both ends.
                float night = UnityEngine.Mathf.Clamp01((NightInt - 0.12f) / 0.55f);
                night = night * night * (3f - 2f * night); // smoothstep

                // With the defaults (0.013 clear, 0.045 thick, a span of 0.032), a density of
                // 0.029 gives 1 - 0.016 / 0.032 = 0.5. Densities below the clear value clamp to 1.
                float fog = UnityEngine.Mathf.Clamp01(1f - (FogDensity - FogClearDensity.Value) /
                    UnityEngine.Mathf.Max(0.001f, FogThickDensity.Value - FogClearDensity.Value));
                // With the defaults (9.5 clear, 16 overcast, a span of 6.5), an opacity of 12.75
                // gives 1 - 3.25 / 6.5 = 0.5.
                float clouds = UnityEngine.Mathf.Clamp01(1f - (CloudOpacity - CloudClearOpacity.Value) /
                    UnityEngine.Mathf.Max(0.5f, CloudOvercastOpacity.Value - CloudClearOpacity.Value));

                // rainy nights are worse than dry clear ones
                float wetFactor = Wet ? 0.35f : 1f;
                // Only the worse of fog and clouds counts. For example, night 1, fog 0.5 and
                // clouds 0.8 give 0.5 when dry and 0.175 when wet. Because it reads the sky
                // entries, this method requires StarSky to have been on at startup.
                return night * UnityEngine.Mathf.Min(fog, clouds) * wetFactor;
            }
        }
    }

    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    internal static class EnvMan_SetEnv_Patch
    {
        /// <summary>
        /// Harmony fills these parameters by matching them to the patched method's parameter names,
        /// so they must keep those exact names.
        /// </summary>
        private static void Postfix(EnvSetup env, float dayInt, float nightInt,
            float morningInt, float eveningInt)
        {
            StarNavPlugin.SkyState.NightInt = nightInt;
            StarNavPlugin.SkyState.DayInt = dayInt;
            // As a postfix this runs after SetEnv, so it captures the fog density the call has
            // just applied.
            StarNavPlugin.SkyState.FogDensity = UnityEngine.RenderSettings.fogDensity;
            StarNavPlugin.SkyState.Wet = env.m_isWet;
            // Blends the four per-phase opacities, each weighted by its intensity. For example,
            // nightInt 0.5 and eveningInt 0.5 give the average of the night and evening values.
            StarNavPlugin.SkyState.CloudOpacity = env.m_cloudOpacityNight * nightInt +
                env.m_cloudOpacityDay * dayInt + env.m_cloudOpacityMorning * morningInt +
                env.m_cloudOpacityEvening * eveningInt;
            // Records in game seconds when the snapshot was last refreshed.
            StarNavPlugin.SkyState.LastUpdate = UnityEngine.Time.time;
        }
    }

    [HarmonyPatch(typeof(Console), "IsConsoleEnabled")]
    internal static class Console_IsConsoleEnabled_Patch
    {
        private static void Postfix(ref bool __result)
        {
            // The patch can only force the result to true and never overrides a true result to
            // false, so the game's own ways of enabling the console keep working.
            if (StarNavPlugin.EnableConsole.Value) __result = true;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "Awake")]
    internal static class GameCamera_Awake_Patch
    {
        private static void Postfix(GameCamera __instance)
        {
            // Catches failures so they don't escape the camera's Awake. An exception from either
            // Create call is logged under the star-field message.
            try
            {
                // The tree tweak is applied independently of StarSky.
                if (StarNavPlugin.Yggdrasil.Value != StarNavPlugin.YggdrasilMode.Keep)
                    YggdrasilTweak.Create();
                if (StarNavPlugin.StarSky.Value) StarField.Create(__instance);
            }
            catch (System.Exception ex)
            {
                StarNavPlugin.Log.LogError("Failed to create star field: " + ex);
            }
        }
    }
}
