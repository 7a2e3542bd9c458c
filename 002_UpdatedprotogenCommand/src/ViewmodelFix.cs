/*
 * Postfix on the protogen handler's LateUpdate that puts its arms renderer, and that renderer's
 * parent, on the same layer as the player's first-person arms model. Skinned arms are also set to
 * keep updating when offscreen. It does nothing if the fields are missing, the player or arms
 * model is absent, or the renderer is disabled.
 */
namespace UpdatedprotogenCommand;

using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch]
internal static class ViewmodelFix
{
    private static System.Reflection.MethodBase TargetMethod()
    {
        return AccessTools.Method("CompanyIssuedProtogen.Protogen.ProtogenHandler:LateUpdate");
    }

    private static void Postfix(MonoBehaviour __instance)
    {
        var rendererField = __instance.GetType().GetField("armsRenderer", BindingFlags.Instance | BindingFlags.NonPublic);
        var playerField = __instance.GetType().GetField("player", BindingFlags.Instance | BindingFlags.Public);
        if (rendererField is null || playerField is null)
        {
            return;
        }

        var renderer = rendererField.GetValue(__instance) as Renderer;
        var player = playerField.GetValue(__instance) as PlayerControllerB;
        if (!renderer || !player || !player.thisPlayerModelArms || !renderer.enabled)
        {
            return;
        }

        // Cameras choose what to draw by layer, so matching the vanilla arms' layer makes the
        // protogen arms visible to the same cameras.
        var layer = player.thisPlayerModelArms.gameObject.layer;
        renderer.gameObject.layer = layer;
        var parent = renderer.transform.parent;
        if (parent)
        {
            parent.gameObject.layer = layer;
        }

        if (renderer is SkinnedMeshRenderer skinned)
        {
            // Keeps the skinned mesh updating even when its bounds are judged offscreen.
            skinned.updateWhenOffscreen = true;
        }
    }
}
