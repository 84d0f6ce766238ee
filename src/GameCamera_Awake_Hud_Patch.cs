/*
 * Hooks the end of GameCamera.Awake to build the compass HUD, logging any exception instead of
 * letting it escape the patched method.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace StarNav
{
    /// <summary>GameCamera.Awake creates the compass HUD.</summary>
    [HarmonyPatch(typeof(GameCamera), "Awake")]
    internal static class GameCamera_Awake_Hud_Patch
    {
        private static void Postfix()
        {
            try { CompassHud.Create(); }
            catch (Exception e) { StarNavPlugin.Log.LogError("Compass HUD creation failed: " + e); }
        }
    }
}
