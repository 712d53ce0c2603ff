/*
 * Runs after Harpoon.OnTriggerEnter and, only when the mode is active, the harpoon is a drill and
 * the coil option is on, resolves its target to an EnemyIdentifier and starts GravityFloat.
 */
using HarmonyLib;
using UnityEngine;

namespace GalvaDex.RobloxMode
{
    [HarmonyPatch(typeof(Harpoon), "OnTriggerEnter")]
    static class HarpoonHitPatch
    {
        static void Postfix(Harpoon __instance)
        {
            if (!ModeManager.IsActive || __instance == null) return;
            if (!__instance.drill) return;                       // gravity coil = drill variant
            if (!Plugin.Instance.CoilEnabled.Value) return;

            // Read the harpoon's private `target` field.
            object tgt = Traverse.Create(__instance).Field("target").GetValue();

            EnemyIdentifier eid = null;
            // A wrapper target holds the identifier directly, while a component target is searched
            // upward through its parents; the Unity null test skips destroyed objects, and any
            // other target leaves eid null.
            if (tgt is EnemyIdentifierIdentifier eidf)
                eid = eidf.eid;
            else if (tgt is Component c && c != null)
                eid = c.GetComponentInParent<EnemyIdentifier>();

            if (eid != null)
                GravityFloat.Begin(__instance, eid);
        }
    }
}
