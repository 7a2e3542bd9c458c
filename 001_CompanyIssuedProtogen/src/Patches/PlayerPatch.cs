/*
 * Harmony hooks on the game's player controller keep a custom body applied to players. Start,
 * DisablePlayerModel and SpawnPlayerAnimation postfixes and a SpawnDeadBody prefix all run
 * PatchAllPlayer, which passes every player with an enabled ProtogenSync to ProtogenManager.Apply.
 * The Update postfix polls the plugin's toggle, and OnDestroy drops the player's entry from
 * ProtogenManager. ShowVanillaBody and HideVanillaBody turn the game's own player renderers on or
 * off.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using CompanyIssuedProtogen.Protogen;

namespace CompanyIssuedProtogen.Patches;

[HarmonyPatch]
internal static class PlayerPatch
{
    /// <summary>
    /// Only a player that has a ProtogenSync component reporting Enabled is passed to Apply with
    /// true. Other players are left as they are, so this never brings back the vanilla body.
    /// </summary>
    public static void AutoPatchVisuals(PlayerControllerB player)
    {
        // Unity's overloaded bool check is false both for null and for a destroyed object.
        if (!player)
        {
            return;
        }

        var sync = player.GetComponent<ProtogenSync>();
        if (sync != null && sync.Enabled)
        {
            ProtogenManager.Apply(player, true);
        }
    }

    public static void ShowVanillaBody(PlayerControllerB player)
    {
        if (!player)
        {
            return;
        }

        if (player.thisPlayerModel)
        {
            player.thisPlayerModel.enabled = true;
        }
        if (player.thisPlayerModelLOD1)
        {
            player.thisPlayerModelLOD1.enabled = true;
        }
        if (player.thisPlayerModelLOD2)
        {
            player.thisPlayerModelLOD2.enabled = true;
        }
        // For the local player, the arms renderer is on only outside third-person view. Remote
        // players' arms are not touched.
        if (ProtogenUtil.IsLocal(player) && player.thisPlayerModelArms)
        {
            player.thisPlayerModelArms.enabled = !ProtogenUtil.IsLocalThirdPerson(player);
        }

        // After the direct renderers, the LODGroup and its children named LOD1 to LOD3 are turned
        // back on. Without a LODGroup the method stops here, and a missing child or renderer is
        // skipped.
        LODGroup group = player.GetComponentInChildren<LODGroup>();
        if (!group)
        {
            return;
        }

        group.enabled = true;
        string[] lodNames = { "LOD1", "LOD2", "LOD3" };
        for (int i = 0; i < lodNames.Length; i++)
        {
            Transform child = group.transform.Find(lodNames[i]);
            if (child != null)
            {
                SkinnedMeshRenderer smr = child.GetComponent<SkinnedMeshRenderer>();
                if (smr)
                {
                    smr.enabled = true;
                }
            }
        }
    }

    /// <summary>
    /// This mirrors ShowVanillaBody, but it has no null or destroyed check on player. The local
    /// arms are hidden only once ProtogenArms.Ready is true, so the first-person arms stay visible
    /// until then.
    /// </summary>
    public static void HideVanillaBody(PlayerControllerB player)
    {
        if (player.thisPlayerModel)
        {
            player.thisPlayerModel.enabled = false;
        }
        if (player.thisPlayerModelLOD1)
        {
            player.thisPlayerModelLOD1.enabled = false;
        }
        if (player.thisPlayerModelLOD2)
        {
            player.thisPlayerModelLOD2.enabled = false;
        }
        if (ProtogenArms.Ready && ProtogenUtil.IsLocal(player) && player.thisPlayerModelArms)
        {
            player.thisPlayerModelArms.enabled = false;
        }

        LODGroup group = player.GetComponentInChildren<LODGroup>();
        if (!group)
        {
            return;
        }

        group.enabled = false;
        string[] lodNames = { "LOD1", "LOD2", "LOD3" };
        for (int i = 0; i < lodNames.Length; i++)
        {
            Transform child = group.transform.Find(lodNames[i]);
            if (child != null)
            {
                SkinnedMeshRenderer smr = child.GetComponent<SkinnedMeshRenderer>();
                if (smr)
                {
                    smr.enabled = false;
                }
            }
        }
    }

    /// <summary>
    /// This needs StartOfRound.Instance to exist. It visits every entry in allPlayerScripts, and
    /// AutoPatchVisuals skips entries with no enabled sync.
    /// </summary>
    public static void PatchAllPlayer()
    {
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            AutoPatchVisuals(player);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyPostfix]
    static void PlayerControllerB_Update_Postfix_Patch()
    {
        // This postfix runs after each PlayerControllerB's Update, so with several player objects
        // the toggle is polled once per player in each frame.
        Plugin.PollToggle();
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Start")]
    [HarmonyPostfix]
    static void PlayerControllerB_Start_Postfix_Patch(PlayerControllerB __instance)
    {
        PatchAllPlayer();
    }

    [HarmonyPatch(typeof(PlayerControllerB), "DisablePlayerModel")]
    [HarmonyPostfix]
    public static void PlayerControllerB_DisablePlayerModel_Postfix_Patch(PlayerControllerB __instance)
    {
        PatchAllPlayer();
    }

    [HarmonyPatch(typeof(PlayerControllerB), "SpawnPlayerAnimation")]
    [HarmonyPostfix]
    public static void PlayerControllerB_SpawnPlayerAnimation_Postfix_Patch(PlayerControllerB __instance)
    {
        PatchAllPlayer();
    }

    [HarmonyPatch(typeof(PlayerControllerB), "SpawnDeadBody")]
    [HarmonyPrefix]
    public static void PlayerControllerB_SpawnDeadBody_Prefix_Patch(PlayerControllerB __instance, PlayerControllerB deadPlayerController)
    {
        // The deadPlayerController argument is used when it is set and alive. Otherwise the
        // patched instance is used.
        PlayerControllerB current = deadPlayerController ? deadPlayerController : __instance;
        // As a prefix, this reapplies the bodies and sets validDeadbody before the game's own
        // dead-body spawning runs.
        PatchAllPlayer();
        ProtogenHandler handler;
        if (current && ProtogenManager.HasProtogen(current, out handler))
        {
            handler.validDeadbody = true;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "OnDestroy")]
    [HarmonyPostfix]
    static void PlayerControllerB_OnDestroy_Postfix_Patch(ref PlayerControllerB __instance)
    {
        ProtogenManager.RemoveProtogen(__instance);
    }
}
