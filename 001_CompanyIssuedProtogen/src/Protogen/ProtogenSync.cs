/*
 * A per-player network behaviour carries one flag that says whether the protogen is shown. A
 * server RPC stores the flag and broadcasts it, and each client stores it and applies it through
 * ProtogenManager. A non-host owner, once spawned, asks one time for every player's current flag
 * to be broadcast again.
 */
using GameNetcodeStuff;
using Unity.Netcode;

namespace CompanyIssuedProtogen.Protogen;

public class ProtogenSync : NetworkBehaviour
{
    public bool Enabled;

    [ServerRpc]
    public void SetEnabledServerRpc(bool enabled)
    {
        Enabled = enabled;
        SetEnabledClientRpc(enabled);
    }

    [ClientRpc]
    public void SetEnabledClientRpc(bool enabled)
    {
        Enabled = enabled;
        ProtogenManager.Apply(GetComponent<PlayerControllerB>(), enabled);
    }

    [ServerRpc]
    public void RequestSyncServerRpc()
    {
        if (!StartOfRound.Instance)
            return;

        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (!player)
                continue;

            var sync = player.GetComponent<ProtogenSync>();
            if (sync)
                sync.SetEnabledClientRpc(sync.Enabled);
        }
    }

    private bool askedForSync;

    private void Update()
    {
        if (askedForSync || !IsOwner || IsServer || !IsSpawned)
            return;

        askedForSync = true;
        RequestSyncServerRpc();
    }
}
