/*
 * Harmony postfixes on the game's dead-body component keep each body's skinned mesh in step with
 * its player's protogen validDeadbody flag. After Start, ChangeMesh and OnDestroy,
 * ApplyValidBodyMesh looks the body's player up in ProtogenManager and does nothing for players
 * without a protogen.
 */
using CompanyIssuedProtogen.Protogen;

using HarmonyLib;

using UnityEngine;

namespace CompanyIssuedProtogen.Patches;

[HarmonyPatch]
internal static class DeadBodyPatch
{
    public static void ApplyValidBodyMesh(ref DeadBodyInfo __instance)
    {
        if (ProtogenManager.HasProtogen(__instance.playerScript, out var protogen))
        {
            var mesh = __instance.GetComponentInChildren<SkinnedMeshRenderer>();
            // A known cause of death hides the first active skinned mesh in the body's hierarchy
            // and marks the protogen body valid; Unknown shows that mesh again.
            if (__instance.causeOfDeath != CauseOfDeath.Unknown)
            {
                //Ignore everything and apply deathbody.
                protogen.validDeadbody = true;
                mesh.enabled = false;
            }
            else
            {
                protogen.validDeadbody = false;
                mesh.enabled = true;
            }
        }
    }

    [HarmonyPatch(typeof(DeadBodyInfo), "Start")]
    [HarmonyPostfix]
    private static void DeadBodyPatch_Start_Postfix_Patch(ref DeadBodyInfo __instance)
    {
        ApplyValidBodyMesh(ref __instance);
    }

    [HarmonyPatch(typeof(DeadBodyInfo), "ChangeMesh")]
    [HarmonyPostfix]
    private static void DeadBodyPatch_ChangeMesh_Postfix_Patch(ref DeadBodyInfo __instance)
    {
        ApplyValidBodyMesh(ref __instance);
    }

    [HarmonyPatch(typeof(DeadBodyInfo), "OnDestroy")]
    [HarmonyPostfix]
    private static void DeadBodyPatch_OnDestroy_Postfix_Patch(ref DeadBodyInfo __instance)
    {
        ApplyValidBodyMesh(ref __instance);
        // Runs after ApplyValidBodyMesh, so PatchAllPlayer sees the already updated validDeadbody
        // flag.
        PlayerPatch.PatchAllPlayer();
    }
}
