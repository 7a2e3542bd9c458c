/*
 * Carries one player's look over the network. The owning client sends its configured look whenever
 * the config is dirty or nothing has been sent yet. The server stores it and rebroadcasts to all
 * clients, which unpack it, store it in Customization and rebuild that player's cosmetics. A
 * non-host owner asks the server once to replay every stored look, so a client that joins late
 * sees players who sent their looks earlier.
 */
namespace UpdatedprotogenCommand;

using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class ProtogenLookSync : NetworkBehaviour
{
    /// <summary>
    /// Set once this instance holds a real look that RequestLooksServerRpc can replay.
    /// </summary>
    private bool known;
    private bool asked;
    private bool sent;
    /// <summary>
    /// The defaults mean profile-picture mode, no colors (-1) and all patterns "Profile" (0).
    /// </summary>
    private bool useProfilePicture = true;
    private int primary = -1;
    private int secondary = -1;
    private int patterns;

    private void Update()
    {
        if (!IsSpawned)
        {
            return;
        }

        // The look is stored and rebuilt locally before the RPC, so the owner sees it at once.
        // Sent and Dirty are cleared only after every step succeeds, so a failure retries on the
        // next frame.
        if (IsOwner && (Customization.Dirty || !sent))
        {
            var look = Customization.LocalLook();
            var player = GetComponent<PlayerControllerB>();
            Customization.Remember(Customization.PlayerId(player), look);
            try
            {
                Customization.Rebuild(player);
                SetLookServerRpc(look.UseProfilePicture,
                    Customization.PackColor(look.HasPrimary, look.Primary),
                    Customization.PackColor(look.HasSecondary, look.Secondary),
                    Customization.PackPatterns(look));
                sent = true;
                Customization.Dirty = false;
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogWarning("Could not sync protogen colors: " + error.Message);
            }
        }

        // Only remote clients ask, because the host already holds every stored look.
        if (IsOwner && !IsServer && !asked)
        {
            asked = true;
            RequestLooksServerRpc();
        }
    }

    [ServerRpc]
    public void SetLookServerRpc(bool useProfilePicture, int primary, int secondary, int patterns)
    {
        this.useProfilePicture = useProfilePicture;
        this.primary = primary;
        this.secondary = secondary;
        this.patterns = patterns;
        known = true;
        SetLookClientRpc(useProfilePicture, primary, secondary, patterns);
    }

    [ClientRpc]
    public void SetLookClientRpc(bool useProfilePicture, int primary, int secondary, int patterns)
    {
        known = true;
        this.useProfilePicture = useProfilePicture;
        this.primary = primary;
        this.secondary = secondary;
        this.patterns = patterns;
        Customization.Remember(Customization.PlayerId(GetComponent<PlayerControllerB>()), Customization.Unpack(useProfilePicture, primary, secondary, patterns));
        Customization.Rebuild(GetComponent<PlayerControllerB>());
    }

    [ServerRpc]
    public void RequestLooksServerRpc()
    {
        if (!StartOfRound.Instance)
        {
            return;
        }

        var players = StartOfRound.Instance.allPlayerScripts;
        for (var i = 0; i < players.Length; i++)
        {
            if (!players[i])
            {
                continue;
            }

            var other = players[i].GetComponent<ProtogenLookSync>();
            if (other != null && other.known)
            {
                other.SetLookClientRpc(other.useProfilePicture, other.primary, other.secondary, other.patterns);
            }
        }
    }
}
