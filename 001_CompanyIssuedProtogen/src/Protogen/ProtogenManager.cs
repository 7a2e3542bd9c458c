/*
 * Keeps a static registry of protogen handlers by player and a cache of texture kits by player ID.
 * Apply either hides the vanilla body and creates or reuses a handler, or removes the handler and
 * shows the vanilla body again. GetProtogen instantiates the body prefab with a new handler,
 * registers it, attaches it to the player, and then applies cosmetics from the texture kit cache.
 */
using System.Collections.Generic;
using CompanyIssuedProtogen.Patches;
using UnityEngine;

namespace CompanyIssuedProtogen.Protogen
{
    internal static class ProtogenManager
    {
        static Dictionary<GameNetcodeStuff.PlayerControllerB, ProtogenHandler> PlayerProtogens = new Dictionary<GameNetcodeStuff.PlayerControllerB, ProtogenHandler>();
        static Dictionary<ulong, ProtogenTextureKit> TextureKits = new Dictionary<ulong, ProtogenTextureKit>();
        static Stack<ProtogenHandler> ProtogenPool = new Stack<ProtogenHandler>();

        public static bool HasProtogen(GameNetcodeStuff.PlayerControllerB player, out ProtogenHandler protogen)
        {
            protogen = null;
            if (PlayerProtogens != null) PlayerProtogens.TryGetValue(player, out protogen);
            return protogen != null;
        }

        public static void Apply(GameNetcodeStuff.PlayerControllerB player, bool enabled)
        {
            if (!player) return;

            if (enabled)
            {
                PlayerPatch.HideVanillaBody(player);
                GetProtogen(player);
                return;
            }

            if (!HasProtogen(player, out ProtogenHandler protogen)) return;

            RemoveProtogen(player);
            PlayerPatch.ShowVanillaBody(player);
        }

        public static ProtogenHandler GetProtogen(GameNetcodeStuff.PlayerControllerB player)
        {
            if (!player) return null;

            // Entries whose handler was destroyed fail the Unity null check and are replaced.
            if (PlayerProtogens.TryGetValue(player, out ProtogenHandler protogen) && protogen)
                return protogen;
            PlayerProtogens.Remove(player);

            protogen = CreateProtogen();
            PlayerProtogens[player] = protogen;

            protogen.AttachToPlayer(player);
            // Cosmetics follow attachment, since UpdateCosmetics looks up the kit by the attached
            // player's ID.
            protogen.UpdateCosmetics();
            return protogen;
        }

        public static void RemoveProtogen(GameNetcodeStuff.PlayerControllerB player)
        {
            if (!player) return;

            if (PlayerProtogens.TryGetValue(player, out ProtogenHandler protogen) && protogen)
            {
                protogen.RemoveFromPlayer();
                // Destroy happens at the end of the frame, and the entry is already removed by
                // then, so the handler's OnDestroy call back here finds nothing to destroy.
                UnityEngine.Object.Destroy(protogen.gameObject);
            }

            PlayerProtogens.Remove(player);
        }

        public static ProtogenTextureKit GetTextureKit(ulong playerID)
        {
            // Each player ID's kit is built once and reused; this class never removes kits.
            if (!TextureKits.TryGetValue(playerID, out ProtogenTextureKit textureKit))
            {
                textureKit = ProtogenTextures.BuildTextures(playerID);
                TextureKits.Add(playerID, textureKit);
            }
            return textureKit;
        }

        private static ProtogenHandler CreateProtogen()
        {
            ProtogenHandler protogen = UnityEngine.Object.Instantiate(ProtogenPrefabs.prefab_body).AddComponent<ProtogenHandler>();
            protogen.Initialize();
            return protogen;
        }
    }
}
