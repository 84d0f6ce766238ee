/*
 * Adds one console command, "starnav", when the game builds its terminal command list, and keeps
 * the compass's hotbar icon matched to the compass HUD. The command reads an optional first word,
 * checks it against two gate sets (developer flag and star-sky flag), then sends it to a switch.
 * Each case reads or flips static state on StarNavPlugin config entries, StarField, VitiPiece,
 * BossAltars or EnvMan and writes its answer back to the console context. Words the switch does
 * not know, including the default "info", fall through to a status report. The second patch runs
 * after every hotbar icon refresh and uses reflection to show or hide the equipped marker on each
 * compass slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace StarNav
{
    /// <summary>
    /// Console command "starnav": status info, known boss altars, lit Vitis, HUD mode,
    /// constellation lines, a time-of-day override and developer diagnostics.
    /// Registered once the game builds its command list.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Terminal_InitTerminal_Patch
    {
        /// <summary>
        /// Set on the first run and never cleared, so the command object is built only once per
        /// process however many times InitTerminal runs.
        /// </summary>
        private static bool s_done;

        /// <summary>
        /// The command object is only constructed here and never stored in a field; the lambda runs
        /// each time the command is typed.
        /// </summary>
        private static void Postfix()
        {
            if (s_done)
                return;
            s_done = true;

            new Terminal.ConsoleCommand("starnav", "StarNav: starnav info | altars | viti | hud | tod <0-1|off>", delegate (Terminal.ConsoleEventArgs args)
            {
                // With no word after "starnav" this becomes "info", which has no case and so lands
                // in the status report. Lowercasing with the invariant culture makes "ALTARS" and
                // "altars" pick the same case.
                string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "info";
                // Words in this set are refused unless DebugCommands is on. The developer-only
                // words items, where, free, look and pieces are not listed here, so each of those
                // cases checks the flag itself.
                var devOnly = new HashSet<string>{ "sky","shader","size","bright","force","matrix","matrix2","queue","test","test2","test3","test4","test5" };
                // The developer check runs first, so a developer word typed with both flags off
                // reports the DebugCommands message, not the star-sky message.
                if (devOnly.Contains(sub) && !StarNavPlugin.DebugCommands.Value)
                {
                    args.Context.AddString("Developer command; set DebugCommands=true in the config to enable.");
                    return;
                }
                // Words that need the star sky on: lines and time plus every word of the developer
                // set. altars, viti, hud, tod, the developer-only words outside the set, and info
                // are not blocked by StarSky=false.
                var skyOnly = new HashSet<string>{ "lines","time","sky","shader","size","bright","force","matrix","matrix2","queue","test","test2","test3","test4","test5" };
                if (skyOnly.Contains(sub) && !StarNavPlugin.StarSky.Value)
                {
                    args.Context.AddString("The star sky is off (StarSky=false in the config).");
                    return;
                }
                switch (sub)
                {
                    case "altars":
                    {
                        // Counts every listed position across all territories; it is used only to
                        // choose the empty-list message.
                        int n = 0;
                        foreach (var kvp in BossAltars.All())
                            foreach (Vector3 pos in kvp.Value)
                            {
                                n++;
                                // Only x and z are printed, rounded to whole metres; height is
                                // dropped.
                                args.Context.AddString(string.Format("{0} altar at ({1:0}, {2:0})", BossAltars.TerritoryName(kvp.Key), pos.x, pos.z));
                            }
                        if (n == 0)
                            args.Context.AddString("No boss altars known to this character yet.");
                        break;
                    }
                    case "items":
                    {
                        if (!StarNavPlugin.DebugCommands.Value)
                        {
                            args.Context.AddString("Developer command; set DebugCommands=true in the config to enable.");
                            break;
                        }
                        // An empty filter matches every name, because every string contains the
                        // empty string.
                        string filter = args.Length > 2 ? args[2].ToLowerInvariant() : "";
                        int n = 0;
                        if (ObjectDB.instance != null)
                            foreach (GameObject go in ObjectDB.instance.m_items)
                                if (go != null && go.name.ToLowerInvariant().Contains(filter))
                                {
                                    // Post-increment means the first 40 matches are printed and
                                    // later ones are only counted. For example, with 45 matches,
                                    // names 1 to 40 appear and n ends at 45.
                                    if (n++ < 40)
                                        args.Context.AddString(go.name);
                                }
                        break;
                    }
                    case "where":
                    {
                        if (!StarNavPlugin.DebugCommands.Value)
                        {
                            args.Context.AddString("Developer command; set DebugCommands=true in the config to enable.");
                            break;
                        }
                        Player player = Player.m_localPlayer;
                        // Without a local player or zone system the case prints nothing at all.
                        if (player == null || ZoneSystem.instance == null)
                            break;
                        // Location names passed to FindClosestLocation one by one. A name with no
                        // known instance is skipped without a message.
                        string[] probes = {
                            "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing",
                            "Mistlands_DvergrBossEntrance1", "FaderLocation", "PlaceofMystery",
                            "DeepNorth_Boss", "DeepNorthBoss"
                        };
                        int found = 0;
                        foreach (string probe in probes)
                        {
                            ZoneSystem.LocationInstance li;
                            if (!ZoneSystem.instance.FindClosestLocation(probe, player.transform.position, out li))
                                continue;
                            Vector3 d = li.m_position - player.transform.position;
                            // Zeroing height makes distance and heading purely horizontal. For
                            // example, d = (30, 50, 40) becomes (30, 0, 40), giving 50 m, not the
                            // full 3D length of about 71 m.
                            d.y = 0f;
                            args.Context.AddString(string.Format("{0}: {1:0} m toward {2} at ({3:0}, {4:0})  [{5}]",
                                probe, d.magnitude, CompassHud.CardinalName(Astronomy.HeadingDeg(d)), li.m_position.x, li.m_position.z,
                                BossAltars.TerritoryName(BossAltars.BiomeAt(li.m_position))));

                            // Beyond printing, each found location is registered with BossAltars
                            // under the tag "debug where", so afterwards it also appears in
                            // "starnav altars" and to the compass.
                            BossAltars.Discover(li.m_position, "debug where");
                            found++;
                        }
                        if (found == 0)
                            args.Context.AddString("No altar locations known here (on a dedicated server only the host has them).");
                        else
                            args.Context.AddString("(debug) these altars are now known to the compass.");
                        break;
                    }
                    case "free":
                        if (!StarNavPlugin.DebugCommands.Value)
                        {
                            args.Context.AddString("Developer command; set DebugCommands=true in the config to enable.");
                            break;
                        }
                        // This flips a static field on VitiPiece, not a config entry like the
                        // toggles further down.
                        VitiPiece.FreeBuild = !VitiPiece.FreeBuild;
                        args.Context.AddString("(debug) Free build of StarNav things (Viti, compass upgrades): " + (VitiPiece.FreeBuild ? "ON" : "off"));
                        break;
                    case "look":
                    {
                        if (!StarNavPlugin.DebugCommands.Value)
                        {
                            args.Context.AddString("Developer command; set DebugCommands=true in the config to enable.");
                            break;
                        }
                        string want = args.Length > 2 ? args[2].ToLowerInvariant() : "off";
                        // Cleared first, so an argument that matches no territory (including the
                        // default "off") leaves the look chosen by biome.
                        VitiPiece.ForceLook = null;
                        // Names are compared with spaces removed and in lower case against the
                        // typed prefix. The loop never breaks, so if several territories match,
                        // the last one in Territories order wins.
                        foreach (Heightmap.Biome b in BossAltars.Territories)
                            if (BossAltars.TerritoryName(b).Replace(" ", "").ToLowerInvariant().StartsWith(want))
                                VitiPiece.ForceLook = b;
                        args.Context.AddString("(debug) Viti look: " + (VitiPiece.ForceLook.HasValue ? BossAltars.TerritoryName(VitiPiece.ForceLook.Value) + " (for Vitis placed from now on)" : "by biome"));
                        break;
                    }
                    case "viti":
                    {
                        // Every lit beacon in the world is listed, with no distance limit.
                        List<VitiPiece.Beacon> beacons = VitiPiece.ReadRegistry();
                        if (beacons.Count == 0)
                        {
                            args.Context.AddString("No Viti lit in this world.");
                            break;
                        }
                        // With no local player, distances and headings are measured from the world
                        // origin.
                        Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                        foreach (VitiPiece.Beacon b in beacons)
                        {
                            Vector3 d = b.Pos - from;
                            d.y = 0f;
                            args.Context.AddString(string.Format("Viti ({0}) {1:0} m toward {2}",
                                BossAltars.TerritoryName(b.Biome), d.magnitude, CompassHud.CardinalName(Astronomy.HeadingDeg(d)))
                                + (StarNavPlugin.DebugCommands.Value ? string.Format(" at ({0:0}, {1:0})", b.Pos.x, b.Pos.z) : ""));
                        }
                        break;
                    }
                    case "pieces":
                    {
                        if (!StarNavPlugin.DebugCommands.Value)
                        {
                            args.Context.AddString("Developer command; set DebugCommands=true in the config to enable.");
                            break;
                        }
                        string filter = args.Length > 2 ? args[2].ToLowerInvariant() : "";
                        int n = 0;
                        // Same capped listing as "items", but over the scene's registered prefabs
                        // rather than item prefabs.
                        if (ZNetScene.instance != null)
                            foreach (GameObject go in ZNetScene.instance.m_prefabs)
                                if (go != null && go.name.ToLowerInvariant().Contains(filter))
                                {
                                    if (n++ < 40)
                                        args.Context.AddString(go.name);
                                }
                        break;
                    }
                    case "hud":
                        // Each call flips the config value, so typing it twice restores the
                        // previous mode.
                        StarNavPlugin.CompassStrip.Value = !StarNavPlugin.CompassStrip.Value;
                        args.Context.AddString("Compass HUD strip mode: " + (StarNavPlugin.CompassStrip.Value ? "on (wear it in the utility slot)" : "off (use from the hotbar)"));
                        break;
                    case "lines":
                        StarNavPlugin.ShowConstellationLines.Value = !StarNavPlugin.ShowConstellationLines.Value;
                        args.Context.AddString("Constellation lines: " + (StarNavPlugin.ShowConstellationLines.Value ? "on" : "off"));
                        break;
                    case "sky":
                    {
                        if (StarField.Instance != null)
                        {
                            StarField.Instance.DumpSkyRenderers();
                            args.Context.AddString("Sky renderers written to BepInEx/LogOutput.log");
                        }
                        break;
                    }
                    case "shader":
                        if (StarField.Instance != null && args.Length > 2)
                        {
                            // The console splits arguments on spaces, but shader names contain
                            // them. The code therefore takes the raw argument string from where
                            // the first shader word begins. For example, "starnav shader Legacy
                            // Shaders/Particles/Additive" gives args[2] = "Legacy" and rest =
                            // "Legacy Shaders/Particles/Additive".
                            string rest = args.ArgsAll.Substring(args.ArgsAll.IndexOf(args[2], StringComparison.Ordinal));
                            args.Context.AddString("Star shader now: " + StarField.Instance.SetShader(rest));
                        }
                        else
                            args.Context.AddString("usage: starnav shader <Shader/Name>   e.g. 'Custom/Particle (Unlit)', 'Legacy Shaders/Particles/Additive', 'Sprites/Default', 'UI/Default'");
                        break;
                    case "size":
                        // The number is parsed with the invariant culture, so "1.5" works whatever
                        // the system locale is. Out-of-range input is clamped: 10 becomes 6 and
                        // 0.1 becomes 0.3. The stars are then rebuilt with the new size.
                        if (StarField.Instance != null && args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float sz))
                        {
                            StarNavPlugin.StarSize.Value = Mathf.Clamp(sz, 0.3f, 6f);
                            StarField.Instance.RebuildStars();
                            args.Context.AddString("Star size x" + StarNavPlugin.StarSize.Value);
                        }
                        else
                            args.Context.AddString("usage: starnav size <0.3-6>");
                        break;
                    case "bright":
                        // Unlike size, this does not need a StarField instance and does not
                        // rebuild the stars; it only stores the clamped value, from 0.1 to 6.
                        if (args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float br))
                        {
                            StarNavPlugin.StarBrightness.Value = Mathf.Clamp(br, 0.1f, 6f);
                            args.Context.AddString("Star brightness x" + StarNavPlugin.StarBrightness.Value);
                        }
                        else
                            args.Context.AddString("usage: starnav bright <0.1-6>");
                        break;
                    case "force":
                        StarNavPlugin.ForceAlwaysVisible.Value = !StarNavPlugin.ForceAlwaysVisible.Value;
                        args.Context.AddString("Force all stars visible: " + (StarNavPlugin.ForceAlwaysVisible.Value ? "ON" : "off"));
                        break;
                    case "matrix2":
                        if (StarField.Instance != null)
                            args.Context.AddString(StarField.Instance.ToggleMatrix2());
                        break;
                    case "matrix":
                        if (StarField.Instance != null)
                            args.Context.AddString(StarField.Instance.ToggleMatrix());
                        break;
                    case "queue":
                        // The number is parsed with the current culture and passed on unclamped;
                        // the range in the usage text is not enforced here.
                        if (StarField.Instance != null && args.Length > 2 && int.TryParse(args[2], out int q))
                        {
                            StarField.Instance.SetQueue(q);
                            args.Context.AddString("Star render queue " + q);
                        }
                        else
                            args.Context.AddString("usage: starnav queue <2500-3500>");
                        break;
                    case "test4":
                        if (StarField.Instance != null)
                            args.Context.AddString(StarField.Instance.ToggleTestSingles());
                        break;
                    case "test5":
                        if (StarField.Instance != null)
                            args.Context.AddString(StarField.Instance.ToggleTestRotQuad());
                        break;
                    case "test2":
                        // test2 and test3 call the same toggle, with true and false respectively.
                        if (StarField.Instance != null)
                            args.Context.AddString(StarField.Instance.ToggleTestFans(true));
                        break;
                    case "test3":
                        if (StarField.Instance != null)
                            args.Context.AddString(StarField.Instance.ToggleTestFans(false));
                        break;
                    case "test":
                        if (StarField.Instance != null)
                        {
                            StarField.Instance.ToggleTestQuad();
                            args.Context.AddString("Toggled test quad (look straight up)");
                        }
                        break;
                    case "tod":
                        if (EnvMan.instance != null)
                        {
                            // A missing argument counts as "off", and "-1" also releases the
                            // override.
                            string arg = args.Length > 2 ? args[2].ToLowerInvariant() : "off";
                            if (arg == "off" || arg == "-1")
                            {
                                EnvMan.instance.m_debugTimeOfDay = false;
                                args.Context.AddString("Time of day: back to world clock");
                            }
                            else if (float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float tod))
                            {
                                EnvMan.instance.m_debugTimeOfDay = true;
                                // Mathf.Repeat wraps any number into the range 0 to 1. For
                                // example, 1.25 becomes 0.25 and -0.3 becomes 0.7.
                                EnvMan.instance.m_debugTime = Mathf.Repeat(tod, 1f);
                                args.Context.AddString(string.Format("Time of day fixed at {0:0.00} (0 = midnight, 0.25 = sunrise, 0.5 = noon, 0.75 = sunset). 'starnav tod off' to release.",
                                    EnvMan.instance.m_debugTime));
                            }
                        }
                        break;
                    case "time":
                        if (EnvMan.instance != null)
                            args.Context.AddString(string.Format("Day {0}  fraction {1:0.000}  LST {2:0.0}°",
                                EnvMan.instance.GetDay(), EnvMan.instance.GetDayFraction(), StarField.ComputeLst()));
                        break;
                    default:
                    {
                        // Either value may be missing; visibility then prints 0 and the LST and
                        // camera lines are skipped.
                        StarField field = StarField.Instance;
                        Camera cam = StarField.MainCamera;
                        args.Context.AddString($"{StarNavPlugin.NAME} {StarNavPlugin.VERSION}  star sky " + (StarNavPlugin.StarSky.Value ? "on" : "off"));
                        args.Context.AddString(string.Format("night {0:0.00}  day {1:0.00}  fog {2:0.0000}  clouds {3:0.00}  wet {4}  -> visibility {5:0.00}",
                            StarNavPlugin.SkyState.NightInt, StarNavPlugin.SkyState.DayInt, StarNavPlugin.SkyState.FogDensity, StarNavPlugin.SkyState.CloudOpacity,
                            StarNavPlugin.SkyState.Wet, field != null ? field.Visibility : 0f));
                        if (field != null)
                            args.Context.AddString(string.Format("LST {0:0.0}°", field.CurrentLstDeg));
                        if (cam != null)
                            args.Context.AddString(string.Format("Looking heading {0:000}°  alt {1:0}°  far plane {2:0}",
                                Astronomy.HeadingDeg(cam.transform.forward), Astronomy.AltitudeDeg(cam.transform.forward), cam.farClipPlane));
                        args.Context.AddString("Compass equipped: " + CompassItem.IsEquipped());
                        break;
                    }
                }
            }, false, false, false, false, false, false, null, false, false, false);
        }
    }

    /// <summary>
    /// After the hotbar redraws its icons, keep the compass slot's equipped marker in step
    /// with whether the compass HUD is raised.
    /// </summary>
    [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
    internal static class HotkeyBar_UpdateIcons_Patch
    {
        /// <summary>
        /// Treats hotbar element i as inventory slot (i, 0), the first row, and finds a compass by
        /// its shared name token. Each compass slot's equipped marker is shown while the HUD is
        /// raised and hidden otherwise. SetActive is called only when the state differs, so
        /// repeated refreshes change nothing.
        /// </summary>
        private static void Postfix(HotkeyBar __instance, Player player)
        {
            // If the m_elements lookup failed when the type loaded, the patch does nothing.
            if (player == null || s_elements == null)
                return;
            System.Collections.IList elements = s_elements.GetValue(__instance) as System.Collections.IList;
            Inventory inventory = player.GetInventory();
            if (elements == null || inventory == null)
                return;
            bool raised = CompassHud.Instance != null && CompassHud.Instance.IsRaised;
            for (int i = 0; i < elements.Count; i++)
            {
                ItemDrop.ItemData item = inventory.GetItemAt(i, 0);
                if (item == null || item.m_shared == null || item.m_shared.m_name != CompassItem.TokenName)
                    continue;
                object element = elements[i];
                // Found on the first compass match from the element's runtime type, then reused.
                // If the lookup returns null, the ?. below skips the icon, and since the field
                // stays null the lookup is tried again on the next compass.
                if (s_equiped == null)
                    s_equiped = AccessTools.Field(element.GetType(), "m_equiped");
                GameObject icon = s_equiped?.GetValue(element) as GameObject;
                if (icon != null && icon.activeSelf != raised)
                    icon.SetActive(raised);
            }
        }

        /// <summary>
        /// Cached reflection handle for the per-element marker field; it starts empty and is filled
        /// by the lookup above.
        /// </summary>
        private static System.Reflection.FieldInfo s_equiped;

        /// <summary>
        /// Resolved once when the patch type initialises; it is null if HotkeyBar has no such
        /// field.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_elements = AccessTools.Field(typeof(HotkeyBar), "m_elements");
    }
}
