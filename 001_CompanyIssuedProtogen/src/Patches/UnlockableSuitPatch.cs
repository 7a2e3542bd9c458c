/*
 * After the game switches a player's suit, that player's protogen handler, if any, refreshes its
 * cosmetics.
 */
using HarmonyLib;
using GameNetcodeStuff;
using CompanyIssuedProtogen.Protogen;

namespace CompanyIssuedProtogen.Patches;

[HarmonyPatch]
internal class UnlockableSuitPatch
{
    [HarmonyPatch(typeof(UnlockableSuit), "SwitchSuitForPlayer")]
    [HarmonyPostfix]
    public static void UnlockableSuitPatch_SwitchSuitForPlayer_Postfix_Patch(UnlockableSuit __instance, PlayerControllerB player, int suitID, bool playAudio)
    {
        ProtogenHandler handler;
        if (ProtogenManager.HasProtogen(player, out handler))
        {
            handler.UpdateCosmetics();
        }
    }
}
