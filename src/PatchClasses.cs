/*
 * Harmony patches on game types. Three postfixes pass each Revolver, Shotgun and Nailgun to
 * Plugin.OnWeaponEnabled when it becomes enabled, once the plugin is loaded. A postfix on V2.Start
 * adds a RobloxBoss14 component when RobloxBoss14.ShouldReplace agrees. Four prefixes on V2's
 * Update, FixedUpdate, LateUpdate and Dodge skip the game's method whenever RobloxBoss14.Blocks
 * returns true for that instance.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// 무기가 활성화될 때 Plugin 에 알려 무기 튜닝을 적용한다.
    /// </summary>
    [HarmonyPatch(typeof(Revolver), "OnEnable")]
    internal static class RevolverEnablePatch
    {
        private static void Postfix(Revolver __instance)
        {
            // Runs after the game's OnEnable, so any settings Plugin changes are applied after the
            // weapon's own setup.
            if (Plugin.Loaded) Plugin.Instance.OnWeaponEnabled(__instance);
        }
    }

    [HarmonyPatch(typeof(Shotgun), "OnEnable")]
    internal static class ShotgunEnablePatch
    {
        private static void Postfix(Shotgun __instance)
        {
            if (Plugin.Loaded) Plugin.Instance.OnWeaponEnabled(__instance);
        }
    }

    [HarmonyPatch(typeof(Nailgun), "OnEnable")]
    internal static class NailgunEnablePatch
    {
        private static void Postfix(Nailgun __instance)
        {
            if (Plugin.Loaded) Plugin.Instance.OnWeaponEnabled(__instance);
        }
    }

    /// <summary>
    /// Boss 14: Roblox 모드 V2 보스전 교체. 씬 V2 게임오브젝트에는 원작 V2 MonoBehaviour가 그대로 붙어 있으므로
    /// Start 직후 RobloxBoss14를 붙이고, 이후 원작 V2의 Update/FixedUpdate/LateUpdate/Dodge를 막아
    /// 원작 보스가 다시 행동하지 못하게 한다.
    /// </summary>
    [HarmonyPatch(typeof(V2), "Start")]
    internal static class V2StartPatch
    {
        private static void Postfix(V2 __instance)
        {
            if (!RobloxBoss14.ShouldReplace(__instance)) return;
            // If the component is already there, no second one is added.
            if (__instance.GetComponent<RobloxBoss14>() != null) return;
            try
            {
                RobloxBoss14 boss = __instance.gameObject.AddComponent<RobloxBoss14>();
                boss.Init(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Boss14] 보스 교체 실패 → 원작 V2 그대로: " + e);
                // The component added before Init threw is destroyed, so the V2 is left without
                // it.
                RobloxBoss14 half = __instance.GetComponent<RobloxBoss14>();
                if (half != null) UnityEngine.Object.Destroy(half);
            }
        }
    }

    [HarmonyPatch(typeof(V2), "Update")]
    internal static class V2UpdatePatch
    {
        /// <summary>
        /// When a Harmony prefix returns false, the original method is skipped. So the game's
        /// Update runs only when Blocks is false.
        /// </summary>
        private static bool Prefix(V2 __instance) { return !RobloxBoss14.Blocks(__instance); }
    }

    [HarmonyPatch(typeof(V2), "FixedUpdate")]
    internal static class V2FixedUpdatePatch
    {
        private static bool Prefix(V2 __instance) { return !RobloxBoss14.Blocks(__instance); }
    }

    [HarmonyPatch(typeof(V2), "LateUpdate")]
    internal static class V2LateUpdatePatch
    {
        private static bool Prefix(V2 __instance) { return !RobloxBoss14.Blocks(__instance); }
    }

    [HarmonyPatch(typeof(V2), "Dodge")]
    internal static class V2DodgePatch
    {
        private static bool Prefix(V2 __instance) { return !RobloxBoss14.Blocks(__instance); }
    }

}
