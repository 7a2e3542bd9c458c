/*
 * Checks the textures and materials the protogen wears: the texture kit built from a player's
 * Steam avatar, the fallback icon, dominant-colour picking, mask-driven ear colouring, suit
 * textures, and the face chosen from the player's state. Textures set per material slot are read
 * back through the renderer's property blocks, while the face is read from the shared material in
 * slot 3. Play.Begin starts each round, and Host.Step runs the frame in which a state change takes
 * effect.
 */
using System.Linq;
using CompanyIssuedProtogen;
using CompanyIssuedProtogen.Protogen;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using Xunit;
using Color = UnityEngine.Color;

[Collection("Plugins")]
public class LooksTests
{
    /// <summary>
    /// In bytes this is 51, 102 and 204, the values the kit's main colour is compared with.
    /// </summary>
    private static readonly Color Blue = new Color(0.2f, 0.4f, 0.8f);

    /// <summary>
    /// A 4x4 avatar: twelve pixels of one colour, four white.
    /// </summary>
    private static Image Avatar(Color colour)
    {
        // Scales a 0 to 1 channel to a byte with rounding; for example, 0.4 gives 102.
        byte B(float f) => (byte)Mathf.RoundToInt(f * 255);
        // Sixteen RGBA pixels, 64 bytes: indices 0 to 11 take the colour at full alpha and 12 to
        // 15 are white, so the colour covers three quarters of the image.
        var data = Enumerable.Range(0, 16).SelectMany(i => i < 12 ? new[] { B(colour.r), B(colour.g), B(colour.b), (byte)255 } : new byte[] { 255, 255, 255, 255 }).ToArray();
        return new Image { Width = 4, Height = 4, Data = data };
    }

    /// <summary>
    /// GetPropertyBlock clears the block first, so a slot with no block, or a property never set,
    /// gives null; slot -1 reads the whole-renderer block.
    /// </summary>
    private static Texture Slot(Renderer renderer, int slot, string property = "_BaseColorMap")
    {
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block, slot);
        return block.GetTexture(property);
    }

    [Fact]
    public void TexturesAreMadeFromTheSteamAvatar()
    {
        var other = Play.Begin().allPlayerScripts[1];
        other.playerSteamId = 4242;
        SteamFriends.SetAvatar(4242, Avatar(Blue));
        ProtogenManager.Apply(other, true);
        var protogen = Play.Protogen(other);
        var kit = ProtogenManager.GetTextureKit(4242);

        // A second lookup returns the same kit instance, so kits are kept per id.
        Assert.Same(kit, ProtogenManager.GetTextureKit(4242));
        // Blue fills twelve of the sixteen avatar pixels, so it becomes the main colour at byte
        // precision, 51, 102 and 204 over 255.
        Assert.True(kit.mainColor == new Color(51 / 255f, 102 / 255f, 204 / 255f));
        Assert.False(kit.isDark);
        Assert.Equal((1024, 512, 512), (kit.body.width, kit.ears.width, kit.tail.height));
        // Body slot 0 gets the body texture and slot 2 the icon as its emissive map, while the
        // ears and tail get theirs for the whole renderer.
        Assert.Same(kit.body, Slot(protogen.bodyRenderer, 0));
        Assert.Same(kit.icon, Slot(protogen.bodyRenderer, 2, "_EmissiveColorMap"));
        Assert.Same(kit.ears, Slot(protogen.earsRenderer, -1));
        Assert.Same(kit.tail, Slot(protogen.tailRenderer, -1));
        // Blank masks leave the light layout's base colour, the secondary one.
        Assert.True(kit.body.GetPixels()[500] == kit.secondaryColor);

        // Building again for the same id must give identical pixels, so the build is repeatable.
        var again = ProtogenTextures.BuildTextures(4242);
        Assert.Equal(kit.body.GetPixels(), again.body.GetPixels());
        Assert.Equal(kit.icon.GetPixels(), again.icon.GetPixels());
    }

    [Fact]
    public void WithoutSteamOrAvatarTheDefaultIconIsUsed()
    {
        var other = Play.Begin().allPlayerScripts[1];
        // Id 4343 has no avatar, so its icon must repeat the default icon's pixels.
        Assert.Equal(ProtogenPrefabs.icon_default.GetPixels(), ProtogenTextures.BuildTextures(4343).icon.GetPixels());

        SteamFriends.SetAvatar(other.playerSteamId, Avatar(Blue));
        // With Steam off, the player id must be the client id, and the icon must be a separate
        // texture holding the default's pixels.
        GameNetworkManager.Instance.disableSteam = true;
        var id = ProtogenUtil.GetPlayerID(other);
        Assert.Equal(other.actualClientId, id);
        var icon = ProtogenUtil.GetPlayerIcon(id);
        Assert.NotSame(ProtogenPrefabs.icon_default, icon);
        Assert.Equal(ProtogenPrefabs.icon_default.GetPixels(), icon.GetPixels());
        // Clearing the avatar keeps it from reaching later tests in the same process.
        SteamFriends.SetAvatar(other.playerSteamId, null);
    }

    [Fact]
    public void DominantColorsPicksTheCommonColourAndKeepsTheTwoApart()
    {
        // An all-black texture must count as dark, with black as the main colour and white as the
        // secondary.
        var texture = new Texture2D(4, 4);
        texture.SetPixels(TextureTools.FlatColor(4, 4, Color.black));
        TextureTools.DominantColors(texture, out var isDark, out var main, out var secondary);
        Assert.True(isDark);
        Assert.True(main == Color.black);
        Assert.True(secondary == Color.white);

        // Fourteen white pixels against two blue make white the main colour and the texture not
        // dark, with a different secondary colour.
        var pixels = TextureTools.FlatColor(4, 4, Color.white);
        pixels[0] = pixels[1] = Blue;
        texture.SetPixels(pixels);
        TextureTools.DominantColors(texture, out isDark, out main, out secondary);
        Assert.False(isDark);
        Assert.True(main == Color.white);
        Assert.True(secondary != main);
    }

    [Fact]
    public void MaskedPixelsTakeTheDetailColour()
    {
        var kit = new ProtogenTextureKit { isDark = true, mainColor = Color.black, secondaryColor = Blue };
        // The mask is a shared prefab texture, so its pixels are saved and then restored in
        // finally, leaving later tests unaffected.
        var mask = ProtogenPrefabs.fur_ears_inner;
        var blank = mask.GetPixels();
        try
        {
            var marked = mask.GetPixels();
            // Marking pixel 7 black in the mask must give that ear pixel the secondary colour,
            // while unmarked pixel 8 keeps the main colour.
            marked[7] = Color.black;
            mask.SetPixels(marked);
            var ears = ProtogenTextures.RandomizeEars(1, kit);
            Assert.True(ears[7] == Blue);
            Assert.True(ears[8] == Color.black);
        }
        finally
        {
            mask.SetPixels(blank);
        }
    }

    [Fact]
    public void SuitsShowOnTheBodyAndTank()
    {
        var round = Play.Begin();
        var other = round.allPlayerScripts[1];
        ProtogenManager.Apply(other, true);
        var protogen = Play.Protogen(other);
        Texture Suit(int id) => round.unlockablesList.unlockables[id].suitMaterial.mainTexture;
        // Suit 0 starts in body slot 1; switching to suit 2 through a suit rack must update both
        // body slot 1 and the tank.
        Assert.Same(Suit(0), Slot(protogen.bodyRenderer, 1));

        new GameObject("Suit rack").AddComponent<UnlockableSuit>().SwitchSuitForPlayer(other, 2, false);
        Assert.Same(Suit(2), Slot(protogen.bodyRenderer, 1));
        Assert.Same(Suit(2), Slot(protogen.tankRenderer, -1));

        // Players joining or leaving the lobby refresh every protogen.
        other.currentSuitID = 1;
        // currentSuitID is set directly first, so only the lobby join or leave can bring the new
        // suit into slot 1.
        other.quickMenuManager.AddUserToPlayerList(7, "Joiner", 3);
        Assert.Same(Suit(1), Slot(protogen.bodyRenderer, 1));
        other.currentSuitID = 0;
        other.quickMenuManager.RemoveUserFromPlayerList(3);
        Assert.Same(Suit(0), Slot(protogen.bodyRenderer, 1));
    }

    [Fact]
    public void FaceFollowsThePlayersStateInOrder()
    {
        var round = Play.Begin();
        var other = round.allPlayerScripts[1];
        ProtogenManager.Apply(other, true);
        var body = Play.Protogen(other).bodyRenderer;
        // Each expectation runs a frame first and then reads the face from material slot 3, so
        // every state change builds on the state set before it.
        void Expect(Texture face)
        {
            Host.Step();
            Assert.Same(face, body.sharedMaterials[3].GetTexture("_BaseColorMap"));
        }

        Expect(ProtogenPrefabs.face_default);
        round.fearLevel = 0.4f;
        Expect(ProtogenPrefabs.face_point);
        round.fearLevel = 0.9f;
        Expect(ProtogenPrefabs.face_paranoid);
        // Insanity 26 with fear at 0.9 must give crash, and dropping fear to 0 while insanity
        // stays must give paranoid.
        other.insanityLevel = 26;
        Expect(ProtogenPrefabs.face_crash);
        round.fearLevel = 0;
        Expect(ProtogenPrefabs.face_paranoid);
        // Insanity 1 with no fear must give point; emote 1 must give dance and emote 2 point
        // again.
        other.insanityLevel = 1;
        Expect(ProtogenPrefabs.face_point);
        other.performingEmote = true;
        other.playerBodyAnimator.SetInteger("emoteNumber", 1);
        Expect(ProtogenPrefabs.face_dance);
        other.playerBodyAnimator.SetInteger("emoteNumber", 2);
        Expect(ProtogenPrefabs.face_point);
        // All the faces shown so far use the lit shader.
        Assert.Same(Shader.Find("HDRP/Lit"), body.sharedMaterials[3].shader);
        other.isPlayerDead = true;
        Expect(ProtogenPrefabs.face_none);
        // The blank screen stays unlit, on the game's own unlit shader.
        Assert.Same(Shader.Find("HDRP/Unlit"), body.sharedMaterials[3].shader);
    }
}
