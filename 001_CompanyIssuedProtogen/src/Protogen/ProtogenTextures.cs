/*
 * Generates each player's procedural fur textures and hands them to the protogen's renderers
 * through MaterialPropertyBlocks. BuildTextures takes the player's icon and extracts a dark flag
 * and two dominant colours. It then picks one detail pattern per body part from a number seeded by
 * player ID and colour, and blends the masks over a flat base colour into a ProtogenTextureKit.
 * ApplyTextures puts the kit's blocks on the body, ears and tail renderers. UpdateSuit separately
 * copies the current suit texture onto the body's suit slot and onto the tank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CompanyIssuedProtogen.Tools;

namespace CompanyIssuedProtogen.Protogen;

/// <summary>
/// Per-player output of BuildTextures: the colours drive pattern choice and tinting, the textures
/// are generated, and each property block points one renderer at one texture.
/// </summary>
internal class ProtogenTextureKit
{
    public Boolean isDark;
    public Color mainColor;
    public Color secondaryColor;

    public Texture2D icon;
    public Texture2D body;
    public Texture2D ears;
    public Texture2D tail;

    public MaterialPropertyBlock iconProp;
    public MaterialPropertyBlock bodyProp;
    public MaterialPropertyBlock earsProp;
    public MaterialPropertyBlock tailProp;
}

internal class ProtogenTextures
{
    public static void ApplyTextures(ProtogenHandler protogen, ProtogenTextureKit texKit)
    {
        // Body material slots: slot 0 carries the generated fur and slot 2 the emissive icon; slot
        // 1 is left to UpdateSuit.
        protogen.bodyRenderer.SetPropertyBlock(texKit.iconProp, 2);
        protogen.bodyRenderer.SetPropertyBlock(texKit.bodyProp, 0);
        protogen.earsRenderer.SetPropertyBlock(texKit.earsProp);
        protogen.tailRenderer.SetPropertyBlock(texKit.tailProp);
    }

    public static void UpdateSuit(ProtogenHandler protogen)
    {
        // Indexes the unlockables list by the player's currentSuitID, so that ID must name an
        // entry that has a suit material; only slot 1 and the tank change, so the fur blocks stay
        // in place.
        var property = CreateProperty(StartOfRound.Instance.unlockablesList.unlockables[protogen.player.currentSuitID].suitMaterial.mainTexture);
        protogen.bodyRenderer.SetPropertyBlock(property, 1);
        protogen.tankRenderer.SetPropertyBlock(property);
    }

    public static ProtogenTextureKit BuildTextures(ulong playerID)
    {
        var kit = new ProtogenTextureKit();
        kit.icon = ProtogenUtil.GetPlayerIcon(playerID);
        // Must run before RandomizeTextures, which reads isDark and both colours as base colour,
        // detail colour and salt.
        TextureTools.DominantColors(kit.icon, out kit.isDark, out kit.mainColor, out kit.secondaryColor);
        RandomizeTextures(playerID, ref kit);

        kit.iconProp = CreateEmissiveProperty(kit.icon);
        kit.bodyProp = CreateProperty(kit.body);
        kit.tailProp = CreateProperty(kit.tail);
        kit.earsProp = CreateProperty(kit.ears);

        return kit;
    }

    private static void RandomizeTextures(UInt64 seed, ref ProtogenTextureKit kit)
    {
        var bodyColors = RandomizeBody(seed, kit);
        var earsColors = RandomizeEars(seed, kit);
        var tailColors = RandomizeTail(seed, kit);

        // RGB24 with mipmaps drops alpha; Apply uploads the pixels and builds the mip chain.
        kit.body = new Texture2D(1024, 1024, TextureFormat.RGB24, true);
        kit.ears = new Texture2D(512, 512, TextureFormat.RGB24, true);
        kit.tail = new Texture2D(512, 512, TextureFormat.RGB24, true);

        kit.body.SetPixels(0, 0, 1024, 1024, bodyColors);
        kit.ears.SetPixels(0, 0, 512, 512, earsColors);
        kit.tail.SetPixels(0, 0, 512, 512, tailColors);

        kit.body.Apply();
        kit.ears.Apply();
        kit.tail.Apply();
    }

    public static Color[] RandomizeBody(UInt64 seed, ProtogenTextureKit kit)
    {
        var magic = 45634;
        var salt = kit.mainColor;

        // With four choices, index is GenerateRandomNumber(...) % 4; a draw of 10 gives index 2,
        // and the deck entry at that index chooses the pattern.
        var choice = DeckShuffle(seed, 4);
        var index = (Int32)(GenerateRandomNumber(salt, magic, seed) % choice.Count());
        Color[] detail = null;

        switch (choice[index])
        {
            case 0: detail = ProtogenPrefabs.fur_body_striped.GetPixels(); break;
            case 1: detail = ProtogenPrefabs.fur_body_spotty.GetPixels(); break;
            case 2: detail = ProtogenPrefabs.fur_body_shade.GetPixels(); break;
            case 3: detail = ProtogenPrefabs.fur_body_regal.GetPixels(); break;
        }

        // A dark icon uses the main colour as the base and the secondary colour for detail; a
        // light icon swaps the two.
        var result = TextureTools.FlatColor(1024, 1024, kit.isDark ? kit.mainColor : kit.secondaryColor);

        var fur = ProtogenPrefabs.fur_body_suit.GetPixels();
        var paws = ProtogenPrefabs.fur_body_paws.GetPixels();
        var paws_detail = ProtogenPrefabs.fur_body_paws_detail.GetPixels();

        var detail_color = kit.isDark ? kit.secondaryColor : kit.mainColor;
        var paws_color = kit.isDark ? Color.white : Color.black;
        // Example: black paws, main (1,0,0) and secondary (0,0,1) give (0.5,0,0) after the first
        // lerp and (0.375,0,0.25) after the second.
        var paws_detail_color = Color.Lerp(paws_color, kit.mainColor, 0.5f);
        paws_detail_color = Color.Lerp(paws_detail_color, kit.secondaryColor, 0.25f);

        // Every mask is read at the same index i, so each needs at least as many pixels as the
        // 1024×1024 result. Layers apply in order, and the fur alpha step runs last over
        // everything.
        for (var i = 0; i < result.Length; i++)
        {
            if (detail != null)
                result[i] = PixelKit.Lerp_Mask(result[i], detail[i], detail_color);

            result[i] = PixelKit.Lerp_Mask(result[i], paws[i], paws_detail_color);
            result[i] = PixelKit.Lerp_Mask(result[i], paws_detail[i], paws_color);
            result[i] = PixelKit.Lerp_Alpha(result[i], fur[i]);
        }

        return result;
    }

    public static Color[] RandomizeEars(UInt64 seed, ProtogenTextureKit kit)
    {
        // Each part uses a different magic, so the ears and tail get their own draws from the same
        // seed and salt.
        var magic = 185139221;
        var salt = kit.mainColor;

        var choice = DeckShuffle(seed, 2);
        var index = (Int32)(GenerateRandomNumber(salt, magic, seed) % choice.Count());
        Color[] detail = null;

        switch (choice[index])
        {
            case 0: detail = ProtogenPrefabs.fur_ears_striped.GetPixels(); break;
            case 1: detail = ProtogenPrefabs.fur_ears_tipped.GetPixels(); break;
        }

        var result = TextureTools.FlatColor(512, 512, kit.isDark ? kit.mainColor : kit.secondaryColor);

        var fur = ProtogenPrefabs.fur_ears_inner.GetPixels();
        var detail_color = kit.isDark ? kit.secondaryColor : kit.mainColor;

        for (var i = 0; i < result.Length; i++)
        {
            if (detail != null)
                result[i] = PixelKit.Lerp_Mask(result[i], detail[i], detail_color);

            // The inner-ear mask is painted last, in the detail colour.
            result[i] = PixelKit.Lerp_Mask(result[i], fur[i], detail_color);
        }

        return result;
    }

    public static Color[] RandomizeTail(UInt64 seed, ProtogenTextureKit kit)
    {
        var magic = 9472735;
        var salt = kit.mainColor;

        var choice = DeckShuffle(seed, 4);
        var index = (Int32)(GenerateRandomNumber(salt, magic, seed) % choice.Count());
        Color[] detail = null;

        switch (choice[index])
        {
            case 0: detail = ProtogenPrefabs.fur_tail_striped.GetPixels(); break;
            case 1: detail = ProtogenPrefabs.fur_tail_spotty.GetPixels(); break;
            case 2: detail = ProtogenPrefabs.fur_tail_shapes.GetPixels(); break;
            case 3: detail = ProtogenPrefabs.fur_tail_regal.GetPixels(); break;
        }

        var result = TextureTools.FlatColor(512, 512, kit.isDark ? kit.mainColor : kit.secondaryColor);
        var detail_color = kit.isDark ? kit.secondaryColor : kit.mainColor;

        for (var i = 0; i < result.Length; i++)
        {
            if (detail != null)
                result[i] = PixelKit.Lerp_Mask(result[i], detail[i], detail_color);
        }

        return result;
    }

    /// <summary>
    /// _BaseColorMap is the HDRP Lit base colour texture, so the block swaps the texture per
    /// renderer without touching the shared material.
    /// </summary>
    public static MaterialPropertyBlock CreateProperty(Texture texture)
    {
        var property = new MaterialPropertyBlock();
        property.SetTexture("_BaseColorMap", texture);
        return property;
    }

    /// <summary>
    /// Also fills the emissive map with the same texture, so the icon also feeds the material's
    /// emission.
    /// </summary>
    public static MaterialPropertyBlock CreateEmissiveProperty(Texture texture)
    {
        var property = new MaterialPropertyBlock();
        property.SetTexture("_BaseColorMap", texture);
        property.SetTexture("_EmissiveColorMap", texture);
        return property;
    }

    /// <summary>
    /// Builds 0..size-1, putting each choice at the front when the shifted seed is zero and at the
    /// back otherwise. Seed 0 gives the reverse, [3,2,1,0] for size 4. Seed 2^63 gives [3,1,0,2],
    /// because shifting it left once clears its only bit. Any other seed gives 0..size-1 in order.
    /// </summary>
    public static List<Int32> DeckShuffle(UInt64 seed, Int32 size)
    {
        var result = new List<Int32>();
        for (var choice = 0; choice < size; choice++)
        {
            if ((seed << (result.Count % 2)) == 0)
                result.Insert(0, choice);
            else
                result.Add(choice);
        }
        return result;
    }

    public static UInt32 GenerateRandomNumber(Color salt, Int32 magic, UInt64 seed)
    {
        // The colour sum (0 to 3 for normal channels) times magic is truncated to a UInt64 and
        // XORed with the seed. The low 32 bits of that value become the System.Random seed, so the
        // same seed, colour and magic give the same four bytes on the same runtime.
        var random = new System.Random((Int32)((UInt64)((salt.r + salt.g + salt.b) * magic) ^ seed));
        var bytes = new System.Byte[4];
        random.NextBytes(bytes);
        // Reads the four random bytes as one unsigned 32-bit number in the machine's byte order.
        return BitConverter.ToUInt32(bytes, 0);
    }
}
