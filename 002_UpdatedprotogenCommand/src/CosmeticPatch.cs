/*
 * Adds a postfix to the protogen handler's UpdateCosmetics method that hands each handler instance
 * to Customization.AfterCosmetics after the method returns.
 */
namespace UpdatedprotogenCommand;

using HarmonyLib;
using UnityEngine;

[HarmonyPatch]
internal static class CosmeticPatch
{
    private static System.Reflection.MethodBase TargetMethod()
    {
        return AccessTools.Method("CompanyIssuedProtogen.Protogen.ProtogenHandler:UpdateCosmetics");
    }

    private static void Postfix(MonoBehaviour __instance)
    {
        Customization.AfterCosmetics(__instance);
    }
}
