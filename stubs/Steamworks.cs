// Stand-in for Steamworks: the avatars that Steam holds for each Steam id.
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamFriends
    {
        private static readonly Dictionary<ulong, Image> Avatars = new();

        /// <summary>
        /// The host gives a Steam id its avatar; null takes it away.
        /// </summary>
        public static void SetAvatar(ulong steamId, Image? avatar)
        {
            if (avatar.HasValue)
            {
                Avatars[steamId] = avatar.Value;
            }
            else
            {
                Avatars.Remove(steamId);
            }
        }

        public static Task<Image?> GetLargeAvatarAsync(ulong steamId) =>
            Task.FromResult(Avatars.TryGetValue(steamId, out var avatar) ? avatar : (Image?)null);
    }
}

namespace Steamworks.Data
{
    /// <summary>
    /// RGBA bytes, four a pixel, row by row from the top.
    /// </summary>
    public struct Image
    {
        public uint Width;
        public uint Height;
        public byte[] Data;
    }
}
