/*
 * Player helpers for the protogen code. They tell whether a player is the local one and whether an
 * optional third-person mod is on, choose a player's numeric ID, and fetch a player's avatar
 * texture. The third-person toggle is found by reflection once and cached as a delegate, so the
 * code runs whether or not that mod is installed. Fetching an avatar blocks the caller until Steam
 * answers.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;

using GameNetcodeStuff;

using Steamworks;
using Steamworks.Data;

using UnityEngine;

namespace CompanyIssuedProtogen.Protogen;

// Helper functions shared between the protogen patches.
internal static class ProtogenUtil
{
    /// <summary>
    /// Resolution runs only once: the flag stops repeat lookups even when the result is null, and a
    /// null delegate makes third person count as off.
    /// </summary>
    private static bool thirdPersonResolved;
    private static Func<bool> thirdPersonEnabled;

    public static bool IsLocal(PlayerControllerB player)
    {
        return player == GameNetworkManager.Instance.localPlayerController;
    }

    // True for the local player while a third-person mod is enabled.
    public static bool IsLocalThirdPerson(PlayerControllerB player)
    {
        return IsLocal(player) && IsThirdPersonEnabled();
    }

    private static bool IsThirdPersonEnabled()
    {
        if (!thirdPersonResolved)
        {
            thirdPersonResolved = true;
            thirdPersonEnabled = ResolveThirdPerson();
        }

        if (thirdPersonEnabled == null)
            return false;

        try
        {
            // Any exception from the reflected getters is treated as third person being off.
            return thirdPersonEnabled();
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Finds LCThirdPerson without a hard reference.
    private static Func<bool> ResolveThirdPerson()
    {
        Type pluginType = null;
        // Takes the first loaded assembly that defines the type; assemblies loaded after the first
        // check are never searched.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            pluginType = assembly.GetType("LCThirdPerson.ThirdPersonPlugin");
            if (pluginType != null)
                break;
        }

        if (pluginType == null)
        {
            Debug.Log("Updatedprotogen: no third-person mod found, so your body stays hidden in first person.");
            return null;
        }

        var instanceProperty = pluginType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
        var enabledProperty = pluginType.GetProperty("Enabled", BindingFlags.Public | BindingFlags.Instance);
        if (instanceProperty == null || enabledProperty == null)
        {
            Debug.Log("Updatedprotogen: third-person mod is present, but its toggle could not be read.");
            return null;
        }

        Debug.Log("Updatedprotogen: showing your protogen while third person is on.");
        // The delegate reads Instance on every call, so it follows the live toggle; only a
        // non-null instance whose Enabled is a true bool counts.
        return () =>
        {
            var instance = instanceProperty.GetValue(null, null);
            return instance != null && enabledProperty.GetValue(instance, null) is bool enabled && enabled;
        };
    }

    public static UInt64 GetPlayerID(PlayerControllerB player)
    {
        // The number depends on the session type, so the same player gets a different ID offline
        // than on Steam.
        if (GameNetworkManager.Instance.disableSteam)
            return player.actualClientId;

        return player.playerSteamId;
    }

    // Steam avatar, falling back to the default icon offline or if the fetch fails.
    public static Texture2D GetPlayerIcon(UInt64 steamID)
    {
        Texture2D icon = null;
        if (!GameNetworkManager.Instance.disableSteam)
        {
            // Not the best option, but I can't do anything about synchronous code that needs it.
            var avatar = GetAvatarSynchronously(steamID);
            if (avatar.HasValue)
                icon = HUDManager.GetTextureFromImage(avatar);
        }

        if (!icon)
            icon = UnityEngine.Object.Instantiate(ProtogenPrefabs.icon_default);

        return icon;
    }

    private static Image? GetAvatarSynchronously(UInt64 steamID)
    {
        try
        {
            // Task.Run moves the async call off the calling thread, and Wait blocks until it
            // finishes. The inner catch logs Steam errors and yields null, and the outer catch
            // covers failures from running or waiting on the task.
            var task = Task.Run<Image?>(async () =>
            {
                try
                {
                    return await SteamFriends.GetLargeAvatarAsync(steamID);
                }
                catch (Exception ex)
                {
                    Debug.Log(ex);
                    return null;
                }
            });

            task.Wait();
            return task.Result;
        }
        catch (Exception ex)
        {
            Debug.Log(ex);
            return null;
        }
    }
}
