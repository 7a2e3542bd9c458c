/*
 * Plugin entry point. Awake sets up logging and config, applies every Harmony patch in this
 * assembly, disables the protogen mod's own keybind polling, and attaches ProtogenLookSync to
 * player objects through the netcode validator. TryToggle is the terminal command's action: it
 * flips the local player's protogen on or off and reports the new state back to TerminalPatch.
 */
namespace UpdatedprotogenCommand;

using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using RuntimeNetcodeRPCValidator;
using Unity.Netcode;
using UnityEngine;

[BepInPlugin("Updatedprotogen.Command", "Updatedprotogen", "1.1.14")]
[BepInDependency("Updatedprotogen", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("NicholaScott.BepInEx.RuntimeNetcodeRPCValidator", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    internal static BepInEx.Logging.ManualLogSource Log;
    private static readonly Harmony Harmony = new("Updatedprotogen.Command");

    private void Awake()
    {
        // Assigned first because Customization.Bind logs through it.
        Log = Logger;
        Customization.Bind(this);
        Harmony.PatchAll(typeof(Plugin).Assembly);
        // The target may not exist, so the method is patched only when found. A prefix returning
        // false skips the original, which leaves the terminal command as the toggle.
        var keybind = AccessTools.Method("CompanyIssuedProtogen.Plugin:PollToggle");
        if (keybind is not null)
        {
            Harmony.Patch(keybind, prefix: new HarmonyMethod(typeof(Plugin), nameof(SkipKeybind)));
        }
        var validator = new NetcodeValidator("Updatedprotogen.Command");
        validator.PatchAll();
        // Attaches ProtogenLookSync to networked objects that have a PlayerControllerB, so every
        // player can carry a synced look.
        validator.BindToPreExistingObjectByBehaviour<ProtogenLookSync, PlayerControllerB>();
        Log.LogInfo("Type protogen in the terminal to toggle it.");
    }

    private static bool SkipKeybind() => false;

    /// <summary>
    /// Returns false, with enabled left false, when there is no local player, the protogen types
    /// can't be found, or the player has no sync component. Otherwise it flips Enabled, applies it
    /// locally and returns the new state.
    /// </summary>
    internal static bool TryToggle(out bool enabled)
    {
        enabled = false;
        if (!GameNetworkManager.Instance || !GameNetworkManager.Instance.localPlayerController)
        {
            return false;
        }

        var player = GameNetworkManager.Instance.localPlayerController;
        // Looked up by assembly-qualified name, so a type is null if the Updatedprotogen assembly
        // is not loaded.
        var syncType = System.Type.GetType("CompanyIssuedProtogen.Protogen.ProtogenSync, Updatedprotogen");
        var managerType = System.Type.GetType("CompanyIssuedProtogen.Protogen.ProtogenManager, Updatedprotogen");
        if (syncType is null || managerType is null)
        {
            return false;
        }

        var sync = player.GetComponent(syncType);
        if (!sync)
        {
            return false;
        }

        var toggle = syncType.GetField("Enabled");
        var on = !(bool)toggle.GetValue(sync);
        toggle.SetValue(sync, on);
        managerType.GetMethod("Apply").Invoke(null, new object[] { player, on });
        enabled = on;

        // Sent only once the object is spawned. An RPC failure is logged, and the local toggle
        // stays in effect.
        if (sync is NetworkBehaviour network && network.IsSpawned)
        {
            try
            {
                syncType.GetMethod("SetEnabledServerRpc").Invoke(sync, new object[] { on });
            }
            catch (System.Exception error)
            {
                UnityEngine.Debug.LogWarning("Could not sync the protogen toggle: " + error.Message);
            }
        }

        return true;
    }
}
