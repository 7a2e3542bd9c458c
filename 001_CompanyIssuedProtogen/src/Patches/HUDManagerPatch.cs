/*
 * Hooks a postfix onto HUDManager.SetLevelOfPlayer that receives the player, level index and beta
 * flag, and leaves the game's result as it was.
 */
using CompanyIssuedProtogen.Protogen;

using HarmonyLib;

using GameNetcodeStuff;

namespace CompanyIssuedProtogen.Patches;

[HarmonyPatch]
internal static class HUDManagerPatch
{
    [HarmonyPatch(typeof(HUDManager), "SetLevelOfPlayer")]
    [HarmonyPostfix]
    public static void HUDManagerPatch_SetLevelOfPlayer_Postfix_Patch(
        ref HUDManager __instance, PlayerControllerB playerScript, int playerLevelIndex, bool hasBeta)
    {
    }
}
