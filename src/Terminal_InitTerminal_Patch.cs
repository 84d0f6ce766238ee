/*
 * Adds one "starnav" console command the first time Terminal.InitTerminal runs. The handler takes
 * the word after "starnav" as a subcommand, turns away developer subcommands unless DebugCommands
 * is set and star-sky subcommands unless StarSky is set, and then flips plugin config entries,
 * forwards to StarField, or pins EnvMan's time of day. Words that match no case fall into the
 * default branch, which prints a status report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace StarNav
{
    /// <summary>Console commands for tweaking the star field live.</summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Terminal_InitTerminal_Patch
    {
        /// <summary>
        /// Set by the first Postfix, so the command object is built only once however many times
        /// InitTerminal runs.
        /// </summary>
        private static bool s_done;

        private static void Postfix()
        {
            if (s_done) return;
            s_done = true;
            // The help text lists only the subcommands meant for normal play; the developer ones
            // below are left out of it.
            new Terminal.ConsoleCommand("starnav", "StarNav: starnav info | hud | tod <0-1|off> | time | lines",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // Lower-cased with the invariant culture, so "HUD" and "hud" match the same
                    // case. A bare "starnav" becomes "info", which has no case of its own and so
                    // prints the default status report.
                    string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "info";
                    // Iteration-only commands are hidden from normal play (and ignored if typed) unless DebugCommands is on.
                    HashSet<string> devOnly = new HashSet<string> { "sky", "shader", "size", "bright", "force", "matrix", "matrix2", "queue", "test", "test2", "test3", "test4", "test5" };
                    // This check runs before the sky check, so a developer word typed while both
                    // settings are off reports the DebugCommands message.
                    if (devOnly.Contains(sub) && !StarNavPlugin.DebugCommands.Value)
                    {
                        args.Context.AddString("Developer command; set DebugCommands=true in the config to enable.");
                        return;
                    }
                    // Holds every developer word plus "lines" and "time", so turning DebugCommands
                    // on does not get past a disabled sky. Only "hud", "tod" and the default
                    // report work with StarSky off.
                    HashSet<string> skyOnly = new HashSet<string> { "lines", "time", "sky", "shader", "size", "bright", "force", "matrix", "matrix2", "queue", "test", "test2", "test3", "test4", "test5" };
                    if (skyOnly.Contains(sub) && !StarNavPlugin.StarSky.Value)
                    {
                        args.Context.AddString("The star sky is off (StarSky=false in the config).");
                        return;
                    }
                    switch (sub)
                    {
                        case "hud":
                            // When this is turned off, CompassHud's once-a-second check unequips a
                            // worn compass, and the raise hotkey is then the only view.
                            StarNavPlugin.CompassStrip.Value = !StarNavPlugin.CompassStrip.Value;
                            args.Context.AddString("Compass HUD strip mode: " + (StarNavPlugin.CompassStrip.Value ? "on (wear it in the utility slot)" : "off (use from the hotbar)"));
                            break;
                        case "lines":
                            StarNavPlugin.ShowConstellationLines.Value = !StarNavPlugin.ShowConstellationLines.Value;
                            args.Context.AddString("Constellation lines: " + (StarNavPlugin.ShowConstellationLines.Value ? "on" : "off"));
                            break;
                        case "sky":
                            // If no StarField exists, nothing is printed at all.
                            if (StarField.Instance != null)
                            {
                                StarField.Instance.DumpSkyRenderers();
                                args.Context.AddString("Sky renderers written to BepInEx/LogOutput.log");
                            }
                            break;
                        case "shader":
                            if (StarField.Instance != null && args.Length > 2)
                            {
                                // Takes the rest of the raw argument text from where args[2]
                                // starts, so a shader name with spaces stays whole, e.g. "Legacy
                                // Shaders/Particles/Additive".
                                string name = args.ArgsAll.Substring(args.ArgsAll.IndexOf(args[2], StringComparison.Ordinal));
                                args.Context.AddString("Star shader now: " + StarField.Instance.SetShader(name));
                            }
                            else args.Context.AddString("usage: starnav shader <Shader/Name>   e.g. 'Custom/Particle (Unlit)', 'Legacy Shaders/Particles/Additive', 'Sprites/Default', 'UI/Default'");
                            break;
                        case "size":
                            // Parsed with the invariant culture, so "1.5" is read the same in
                            // every locale. The value is clamped before it is stored, e.g. 10
                            // becomes 6, and RebuildStars runs after the store so it picks up the
                            // new size.
                            if (StarField.Instance != null && args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float sz))
                            {
                                StarNavPlugin.StarSize.Value = Mathf.Clamp(sz, 0.3f, 6f);
                                StarField.Instance.RebuildStars();
                                args.Context.AddString("Star size x" + StarNavPlugin.StarSize.Value);
                            }
                            else args.Context.AddString("usage: starnav size <0.3-6>");
                            break;
                        case "bright":
                            // Unlike "size", this case needs no StarField and calls no rebuild; it
                            // only stores the value clamped to 0.1–6.
                            if (args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float br))
                            {
                                StarNavPlugin.StarBrightness.Value = Mathf.Clamp(br, 0.1f, 6f);
                                args.Context.AddString("Star brightness x" + StarNavPlugin.StarBrightness.Value);
                            }
                            else args.Context.AddString("usage: starnav bright <0.1-6>");
                            break;
                        case "force":
                            StarNavPlugin.ForceAlwaysVisible.Value = !StarNavPlugin.ForceAlwaysVisible.Value;
                            args.Context.AddString("Force all stars visible: " + (StarNavPlugin.ForceAlwaysVisible.Value ? "ON" : "off"));
                            break;
                        case "matrix2":
                            // The toggle methods return their own status line, which is echoed to
                            // the console as-is.
                            if (StarField.Instance != null) args.Context.AddString(StarField.Instance.ToggleMatrix2());
                            break;
                        case "matrix":
                            if (StarField.Instance != null) args.Context.AddString(StarField.Instance.ToggleMatrix());
                            break;
                        case "queue":
                            // Parsed with the current culture and passed on unclamped; the
                            // 2500–3500 range appears only in the usage text.
                            if (StarField.Instance != null && args.Length > 2 && int.TryParse(args[2], out int q))
                            {
                                StarField.Instance.SetQueue(q);
                                args.Context.AddString("Star render queue " + q);
                            }
                            else args.Context.AddString("usage: starnav queue <2500-3500>");
                            break;
                        case "test4":
                            if (StarField.Instance != null) args.Context.AddString(StarField.Instance.ToggleTestSingles());
                            break;
                        case "test5":
                            if (StarField.Instance != null) args.Context.AddString(StarField.Instance.ToggleTestRotQuad());
                            break;
                        case "test2":
                            // "test2" and "test3" share one StarField method and differ only in
                            // the boolean passed to it.
                            if (StarField.Instance != null) args.Context.AddString(StarField.Instance.ToggleTestFans(true));
                            break;
                        case "test3":
                            if (StarField.Instance != null) args.Context.AddString(StarField.Instance.ToggleTestFans(false));
                            break;
                        case "test":
                            if (StarField.Instance != null)
                            {
                                StarField.Instance.ToggleTestQuad();
                                args.Context.AddString("Toggled test quad (look straight up)");
                            }
                            break;
                        case "tod":
                            // With no EnvMan instance, nothing happens and nothing is printed.
                            if (EnvMan.instance != null)
                            {
                                // A missing value counts as "off", so "starnav tod" on its own
                                // goes back to the world clock.
                                string v = args.Length > 2 ? args[2].ToLowerInvariant() : "off";
                                if (v == "off" || v == "-1")
                                {
                                    EnvMan.instance.m_debugTimeOfDay = false;
                                    args.Context.AddString("Time of day: back to world clock");
                                }
                                else if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float dtf))
                                {
                                    EnvMan.instance.m_debugTimeOfDay = true;
                                    // Mathf.Repeat wraps the value into [0,1): 1.25 becomes 0.25,
                                    // -0.25 becomes 0.75, and 1 becomes 0.
                                    EnvMan.instance.m_debugTime = Mathf.Repeat(dtf, 1f);
                                    args.Context.AddString($"Time of day fixed at {EnvMan.instance.m_debugTime:0.00} (0 = midnight, 0.25 = sunrise, 0.5 = noon, 0.75 = sunset). 'starnav tod off' to release.");
                                }
                            }
                            break;
                        case "time":
                            if (EnvMan.instance != null)
                                args.Context.AddString($"Day {EnvMan.instance.GetDay()}  fraction {EnvMan.instance.GetDayFraction():0.000}  LST {StarField.ComputeLst():0.0}°");
                            break;
                        default:
                            // Either of these may be null. Visibility is then shown as 0, and the
                            // LST or camera line is skipped.
                            StarField sf = StarField.Instance;
                            Camera cam = StarField.MainCamera;
                            args.Context.AddString("StarNav 1.0.0  star sky " + (StarNavPlugin.StarSky.Value ? "on" : "off"));
                            args.Context.AddString($"night {StarNavPlugin.SkyState.NightInt:0.00}  day {StarNavPlugin.SkyState.DayInt:0.00}  fog {StarNavPlugin.SkyState.FogDensity:0.0000}  clouds {StarNavPlugin.SkyState.CloudOpacity:0.00}  wet {StarNavPlugin.SkyState.Wet}  -> visibility {(sf != null ? sf.Visibility : 0f):0.00}");
                            if (sf != null) args.Context.AddString($"LST {sf.CurrentLstDeg:0.0}°");
                            // The "000" format zero-pads the heading, so 7.4° prints as "007°".
                            if (cam != null) args.Context.AddString($"Looking heading {Astronomy.HeadingDeg(cam.transform.forward):000}°  alt {Astronomy.AltitudeDeg(cam.transform.forward):0}°  far plane {cam.farClipPlane:0}");
                            args.Context.AddString("Compass equipped: " + CompassItem.IsEquipped());
                            break;
                    }
                });
        }
    }
}
