using System.Linq;
using CompanyIssuedProtogen.Protogen;
using GameNetcodeStuff;
using UnityEngine;

/// <summary>
/// Drives the game stand-in the way a player would.
/// </summary>
internal static class Play
{
    public static PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;

    /// <summary>
    /// A new round with the local player first, run for one frame.
    /// </summary>
    public static StartOfRound Begin(int players = 2, bool asHost = true)
    {
        Host.HeldKeys.Clear();
        var round = StartOfRound.Begin(players, asHost);
        Host.Step();
        return round;
    }

    public static void Press(KeyCode key)
    {
        Host.HeldKeys.Add(key);
        Host.Step();
        Host.HeldKeys.Remove(key);
        Host.Step();
    }

    public static bool Wears(PlayerControllerB player) => ProtogenManager.HasProtogen(player, out _);

    /// <summary>
    /// The bone of that name under a root, depth first.
    /// </summary>
    public static Transform Bone(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    /// <summary>
    /// The player's own rig, which the protogen follows.
    /// </summary>
    public static Transform Rig(PlayerControllerB player) => player.GetComponentInChildren<LODGroup>().transform.Find("metarig");

    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Xunit.Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");

    public static ProtogenHandler Protogen(PlayerControllerB player) => ProtogenManager.HasProtogen(player, out var protogen) ? protogen : null;
}
