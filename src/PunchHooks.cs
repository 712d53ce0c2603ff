/*
 * Harmony postfixes on five Punch methods pass each stage to a RobloxArm on the same object.
 * PunchPatchUtil.Arm returns null outside the Roblox slot, so in that case none of the hooks do
 * anything. PunchStart also passes the start to JetpackArm and RocketArm when either is on the
 * object. Both ActiveEnd and PunchEnd call the arm's OnActiveEnd.
 */
using HarmonyLib;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// Punch 라이프사이클을 RobloxArm에 연결.
    /// </summary>
    [HarmonyPatch(typeof(Punch), "PunchStart")]
    internal static class PunchStartPatch
    {
        private static void Postfix(Punch __instance)
        {
            RobloxArm arm = PunchPatchUtil.Arm(__instance);
            if (arm != null) arm.OnPunchStart();
            // Roblox 슬롯에서는 JetpackArm / RocketArm 에도 펀치 시작을 전달
            if (ModeManager.IsActive && __instance != null)
            {
                JetpackArm ja = __instance.GetComponent<JetpackArm>();
                if (ja != null) ja.OnPunchStart();
                RocketArm ra = __instance.GetComponent<RocketArm>();
                if (ra != null) ra.OnPunchStart();
            }
        }
    }

    [HarmonyPatch(typeof(Punch), "ActiveStart")]
    internal static class PunchActiveStartPatch
    {
        private static void Postfix(Punch __instance)
        {
            RobloxArm arm = PunchPatchUtil.Arm(__instance);
            if (arm != null) arm.OnActiveStart();
        }
    }

    [HarmonyPatch(typeof(Punch), "ActiveEnd")]
    internal static class PunchActiveEndPatch
    {
        private static void Postfix(Punch __instance)
        {
            RobloxArm arm = PunchPatchUtil.Arm(__instance);
            if (arm != null) arm.OnActiveEnd();
        }
    }

    [HarmonyPatch(typeof(Punch), "PunchEnd")]
    internal static class PunchEndPatch
    {
        private static void Postfix(Punch __instance)
        {
            RobloxArm arm = PunchPatchUtil.Arm(__instance);
            // PunchEnd calls the same OnActiveEnd as the ActiveEnd hook, so the arm gets this call
            // from either path.
            if (arm != null) arm.OnActiveEnd();
        }
    }

    [HarmonyPatch(typeof(Punch), "Parry")]
    internal static class PunchParryPatch
    {
        private static void Postfix(Punch __instance)
        {
            RobloxArm arm = PunchPatchUtil.Arm(__instance);
            if (arm != null) arm.OnParry();
        }
    }

    internal static class PunchPatchUtil
    {
        internal static RobloxArm Arm(Punch p)
        {
            // Returning null outside the Roblox slot, or for a null Punch, turns every hook into a
            // no-op before GetComponent runs.
            if (!ModeManager.IsActive || p == null) return null;
            return p.GetComponent<RobloxArm>();
        }
    }
}
