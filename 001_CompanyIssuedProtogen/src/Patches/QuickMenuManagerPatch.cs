/*
 * When the quick menu adds a user to its player list or removes one, every player that has a
 * protogen handler refreshes its cosmetics. A join or leave therefore updates the custom bodies of
 * all players, not only the one who changed. Both postfixes ignore the menu instance and walk
 * StartOfRound.Instance.allPlayerScripts.
 */
using HarmonyLib;
using GameNetcodeStuff;
using CompanyIssuedProtogen.Protogen;

namespace CompanyIssuedProtogen.Patches;

[HarmonyPatch]
internal static class QuickMenuManagerPatch
{
    [HarmonyPatch(typeof(QuickMenuManager), "AddUserToPlayerList")]
    [HarmonyPostfix]
    public static void AddUserToPlayerList_Postfix_Patch(QuickMenuManager __instance)
    {
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            ProtogenHandler handler;
            if (ProtogenManager.HasProtogen(player, out handler))
            {
                handler.UpdateCosmetics();
            }
        }
    }

    [HarmonyPatch(typeof(QuickMenuManager), "RemoveUserFromPlayerList")]
    [HarmonyPostfix]
    public static void RemoveUserFromPlayerList_Postfix_Patch(QuickMenuManager __instance)
    {
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            ProtogenHandler handler;
            if (ProtogenManager.HasProtogen(player, out handler))
            {
                handler.UpdateCosmetics();
            }
        }
    }
}
