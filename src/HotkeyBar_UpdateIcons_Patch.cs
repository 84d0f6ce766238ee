/*
 * After the hotbar refreshes its icons, finds slots in the inventory's first row holding a compass
 * and sets each one's equipped marker active exactly when the compass view is raised. The element
 * type is reached only by reflection, with its marker field resolved from the first compass slot
 * seen.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StarNav
{
// The compass occupies a hotbar slot; that slot's equipped marker follows whether the compass
// view is raised.
[HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
internal static class HotkeyBar_UpdateIcons_Patch
{
    private static readonly FieldInfo s_elements = AccessTools.Field(typeof(HotkeyBar), "m_elements");
    private static FieldInfo s_equiped;

    private static void Postfix(HotkeyBar __instance, Player player)
    {
        if (player == null || s_elements == null)
        {
            return;
        }
        IList elements = s_elements.GetValue(__instance) as IList;
        Inventory inv = player.GetInventory();
        if (elements == null || inv == null)
        {
            return;
        }
        bool raised = CompassHud.Instance != null && CompassHud.Instance.IsRaised;
        for (int i = 0; i < elements.Count; i++)
        {
            // Hotbar element i is taken to match inventory cell (i, 0), the first row.
            ItemDrop.ItemData item = inv.GetItemAt(i, 0);
            if (item == null || item.m_shared == null || item.m_shared.m_name != CompassItem.TokenName)
            {
                continue;
            }
            object element = elements[i];
            if (s_equiped == null)
            {
                // Resolved from the element's runtime type on the first compass slot and cached
                // from then on.
                s_equiped = AccessTools.Field(element.GetType(), "m_equiped");
            }
            GameObject equiped = s_equiped?.GetValue(element) as GameObject;
            // SetActive is called only when the state differs.
            if (equiped != null && equiped.activeSelf != raised)
            {
                equiped.SetActive(raised);
            }
        }
    }
}
}
