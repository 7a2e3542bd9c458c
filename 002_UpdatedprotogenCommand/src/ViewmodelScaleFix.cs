/*
 * Postfix on the protogen arm driver's LateUpdate that makes each view bone match its source bone.
 * View bones and sources are paired by index, up to the shorter array. Each view bone gets a local
 * scale chosen so its world scale equals the source's, then takes the source's world position and
 * rotation. Missing fields, arrays or bones are skipped.
 */
namespace UpdatedprotogenCommand;

using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch]
internal static class ViewmodelScaleFix
{
    private static System.Reflection.MethodBase TargetMethod()
    {
        return AccessTools.Method("CompanyIssuedProtogen.Protogen.ProtogenArmDriver:LateUpdate");
    }

    private static void Postfix(MonoBehaviour __instance)
    {
        var viewBonesField = __instance.GetType().GetField("viewBones", BindingFlags.Instance | BindingFlags.Public);
        var sourcesField = __instance.GetType().GetField("sources", BindingFlags.Instance | BindingFlags.NonPublic);
        if (viewBonesField is null || sourcesField is null)
        {
            return;
        }

        var viewBones = viewBonesField.GetValue(__instance) as Transform[];
        var sources = sourcesField.GetValue(__instance) as Transform[];
        if (viewBones is null || sources is null)
        {
            return;
        }

        var count = Math.Min(viewBones.Length, sources.Length);
        for (var i = 0; i < count; i++)
        {
            var view = viewBones[i];
            var source = sources[i];
            if (!view || !source)
            {
                continue;
            }

            // Dividing the wanted world scale by the parent's world scale gives the local scale,
            // for example a parent at 0.5 and a wanted scale of 1 gives 2. A bone with no parent
            // uses 1.
            var parent = view.parent ? view.parent.lossyScale : Vector3.one;
            var wanted = source.lossyScale;
            view.localScale = new Vector3(Divide(wanted.x, parent.x), Divide(wanted.y, parent.y), Divide(wanted.z, parent.z));
            view.SetPositionAndRotation(source.position, source.rotation);
        }
    }

    /// <summary>
    /// A parent axis near zero yields 1 instead of a huge or infinite scale.
    /// </summary>
    private static float Divide(float value, float parent) => Mathf.Abs(parent) < 0.0001f ? 1f : value / parent;
}
