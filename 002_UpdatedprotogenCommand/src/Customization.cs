/*
 * Keeps each player's protogen look (colors and body, ear and tail patterns), reads the local
 * player's look from config, and packs looks into ints for the network and back. Looks are stored
 * per player id by Remember. Each time the protogen mod rebuilds cosmetics, AfterCosmetics
 * repaints that player's fur textures from the stored look. Dirty is raised by any config change
 * and is cleared by the sync behaviour once the new look has been sent. Painted records which
 * players carry custom textures, so a player who switches back to profile-picture mode gets the
 * generated textures restored once.
 */
namespace UpdatedprotogenCommand;

using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

internal static class Customization
{
    /// <summary>
    /// Index 0 of each array is "Profile", which means "keep the generated texture". PackPatterns
    /// and Unpack send indices into these arrays, so changing their order changes what other
    /// clients decode.
    /// </summary>
    private static readonly string[] BodyPatterns = { "Profile", "Striped", "Spotty", "Shade", "Regal" };
    private static readonly string[] EarPatterns = { "Profile", "Striped", "Tipped" };
    private static readonly string[] TailPatterns = { "Profile", "Striped", "Spotty", "Shapes", "Regal" };
    /// <summary>
    /// Keyed by PlayerId. Remember fills it, and PaintIfNeeded reads it.
    /// </summary>
    private static readonly Dictionary<ulong, Look> Looks = new();
    /// <summary>
    /// Holds the ids whose textures were overwritten by Paint, so Restore runs only for players
    /// that were actually repainted.
    /// </summary>
    private static readonly HashSet<ulong> Painted = new();
    /// <summary>
    /// Starts true so the owner's first Update sends a look even before any setting changes.
    /// </summary>
    internal static bool Dirty = true;
    private static ConfigEntry<bool> useProfilePicture;
    private static ConfigEntry<string> primaryColor;
    private static ConfigEntry<string> secondaryColor;
    private static ConfigEntry<string> bodyPattern;
    private static ConfigEntry<string> earPattern;
    private static ConfigEntry<string> tailPattern;

    /// <summary>
    /// Must run before LocalLook, which reads these entries. SettingChanged fires for any entry in
    /// the plugin's config file, not just these six.
    /// </summary>
    internal static void Bind(BaseUnityPlugin plugin)
    {
        useProfilePicture = plugin.Config.Bind("Customization", "UseProfilePicture", true,
            "Use your Steam profile picture for colors and patterns. Leave this on for the usual look.");
        primaryColor = plugin.Config.Bind("Customization", "PrimaryColor", "",
            "Fur color when profile picture is off. Example: #33AAFF");
        secondaryColor = plugin.Config.Bind("Customization", "SecondaryColor", "",
            "Accent color when profile picture is off. Example: #101820");
        bodyPattern = plugin.Config.Bind("Customization", "BodyPattern", "Profile",
            new ConfigDescription("Body pattern when profile picture is off. Profile keeps the generated one.", new AcceptableValueList<string>(BodyPatterns)));
        earPattern = plugin.Config.Bind("Customization", "EarPattern", "Profile",
            new ConfigDescription("Ear pattern when profile picture is off. Profile keeps the generated one.", new AcceptableValueList<string>(EarPatterns)));
        tailPattern = plugin.Config.Bind("Customization", "TailPattern", "Profile",
            new ConfigDescription("Tail pattern when profile picture is off. Profile keeps the generated one.", new AcceptableValueList<string>(TailPatterns)));
        plugin.Config.SettingChanged += (_, _) => Dirty = true;
        Plugin.Log.LogInfo("Customization is in the config. Profile picture colors stay the default.");
    }

    /// <summary>
    /// A blank or malformed hex color gives Has=false and white. An unknown pattern name falls back
    /// to "Profile" through Match.
    /// </summary>
    internal static Look LocalLook()
    {
        return new Look
        {
            UseProfilePicture = useProfilePicture.Value,
            HasPrimary = TryHex(primaryColor.Value, out var primary),
            HasSecondary = TryHex(secondaryColor.Value, out var secondary),
            Primary = primary,
            Secondary = secondary,
            Body = Match(bodyPattern.Value, BodyPatterns),
            Ear = Match(earPattern.Value, EarPatterns),
            Tail = Match(tailPattern.Value, TailPatterns)
        };
    }

    /// <summary>
    /// Overwrites any earlier look for the same id.
    /// </summary>
    internal static void Remember(ulong playerId, Look look) => Looks[playerId] = look;

    /// <summary>
    /// Invokes UpdateCosmetics on the player's handler, and CosmeticPatch's postfix then triggers
    /// the repaint. A missing player or handler does nothing.
    /// </summary>
    internal static void Rebuild(PlayerControllerB player)
    {
        if (!player)
        {
            return;
        }

        var handler = FindHandler(player);
        if (handler is not null)
        {
            handler.GetType().GetMethod("UpdateCosmetics")!.Invoke(handler, null);
        }
    }

    /// <summary>
    /// The same key must be used for Looks and GetTextureKit. It is the network client id when
    /// Steam is disabled and the Steam id otherwise, and 0 when there is no player.
    /// </summary>
    internal static ulong PlayerId(PlayerControllerB player)
    {
        if (!player)
        {
            return 0;
        }

        return GameNetworkManager.Instance && GameNetworkManager.Instance.disableSteam ? player.actualClientId : player.playerSteamId;
    }

    /// <summary>
    /// Returns -1 for "no color". Otherwise one byte per channel with red lowest, for example (0.2,
    /// 0.667, 1) → 51 | 170&lt;&lt;8 | 255&lt;&lt;16 = 16755251. A present color is at most
    /// 0xFFFFFF, so it can never equal -1.
    /// </summary>
    internal static int PackColor(bool has, Color color)
    {
        if (!has)
        {
            return -1;
        }

        var r = Mathf.Clamp(Mathf.RoundToInt(color.r * 255), 0, 255);
        var g = Mathf.Clamp(Mathf.RoundToInt(color.g * 255), 0, 255);
        var b = Mathf.Clamp(Mathf.RoundToInt(color.b * 255), 0, 255);
        return r | g << 8 | b << 16;
    }

    /// <summary>
    /// One byte per part, for example Striped body (1), Tipped ear (2), Regal tail (4) → 1 | 512 |
    /// 262144 = 262657.
    /// </summary>
    internal static int PackPatterns(Look look)
    {
        return Index(BodyPatterns, look.Body) | Index(EarPatterns, look.Ear) << 8 | Index(TailPatterns, look.Tail) << 16;
    }

    /// <summary>
    /// Reverses PackColor and PackPatterns. Out-of-range pattern bytes are clamped to the last
    /// entry (an ear byte of 9 gives "Tipped"), and negative colors come back unset and white.
    /// </summary>
    internal static Look Unpack(bool useProfilePicture, int primary, int secondary, int patterns)
    {
        return new Look
        {
            UseProfilePicture = useProfilePicture,
            HasPrimary = UnpackColor(primary, out var primaryColor),
            HasSecondary = UnpackColor(secondary, out var secondaryColor),
            Primary = primaryColor,
            Secondary = secondaryColor,
            Body = BodyPatterns[Mathf.Clamp(patterns & 255, 0, BodyPatterns.Length - 1)],
            Ear = EarPatterns[Mathf.Clamp(patterns >> 8 & 255, 0, EarPatterns.Length - 1)],
            Tail = TailPatterns[Mathf.Clamp(patterns >> 16 & 255, 0, TailPatterns.Length - 1)]
        };
    }

    /// <summary>
    /// Catches every exception so a reflection failure is logged instead of escaping from the
    /// patched UpdateCosmetics.
    /// </summary>
    internal static void AfterCosmetics(MonoBehaviour handler)
    {
        try
        {
            PaintIfNeeded(handler);
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning("Could not apply protogen colors: " + error.Message);
        }
    }

    private static void PaintIfNeeded(MonoBehaviour handler)
    {
        // The handler's public "player" field is read by reflection, and a missing field or player
        // ends the call.
        var playerField = handler.GetType().GetField("player");
        var player = playerField is null ? null : playerField.GetValue(handler) as PlayerControllerB;
        if (!player)
        {
            return;
        }

        var id = PlayerId(player);
        // With no stored look, or in profile-picture mode, textures are restored only if this id
        // was painted earlier. A custom look is repainted on every cosmetics update.
        if (!Looks.TryGetValue(id, out var look) || look.UseProfilePicture)
        {
            if (Painted.Remove(id))
            {
                Restore(id);
            }

            return;
        }

        Painted.Add(id);
        Paint(id, look);
    }

    /// <summary>
    /// Rebuilds the generated textures by calling the protogen mod's Randomize methods with the id
    /// and kit. A missing kit does nothing.
    /// </summary>
    private static void Restore(ulong id)
    {
        var kit = TextureKit(id);
        if (kit is null)
        {
            return;
        }

        var textures = AccessTools.TypeByName("CompanyIssuedProtogen.Protogen.ProtogenTextures")!;
        Write(kit, "body", (Color[])textures.GetMethod("RandomizeBody")!.Invoke(null, new object[] { id, kit }));
        Write(kit, "ears", (Color[])textures.GetMethod("RandomizeEars")!.Invoke(null, new object[] { id, kit }));
        Write(kit, "tail", (Color[])textures.GetMethod("RandomizeTail")!.Invoke(null, new object[] { id, kit }));
    }

    /// <summary>
    /// Overrides the kit's dark flag and colors only for the duration of painting, so "Profile"
    /// parts regenerated by the Randomize methods pick up the custom colors. The finally block puts
    /// the originals back even if a step throws.
    /// </summary>
    private static void Paint(ulong id, Look look)
    {
        var kit = TextureKit(id);
        if (kit is null)
        {
            return;
        }

        var originalDark = Field<bool>(kit, "isDark");
        var originalMain = Field<Color>(kit, "mainColor");
        var originalSecondary = Field<Color>(kit, "secondaryColor");
        // Dark is forced only when both colors are given. With just a primary set, dark and
        // secondary keep the kit's values and only main changes.
        var dark = (look.HasPrimary && look.HasSecondary) || originalDark;
        var main = look.HasPrimary ? look.Primary : originalMain;
        var secondary = look.HasSecondary ? look.Secondary : originalSecondary;

        var textures = AccessTools.TypeByName("CompanyIssuedProtogen.Protogen.ProtogenTextures")!;
        try
        {
            SetColors(kit, dark, main, secondary);
            // A named pattern selects a mask field by name, for example "Striped" →
            // "fur_body_striped".
            Write(kit, "body", look.Body == "Profile"
                ? (Color[])textures.GetMethod("RandomizeBody")!.Invoke(null, new object[] { id, kit })
                : PaintBody(dark, main, secondary, "fur_body_" + look.Body.ToLowerInvariant()));
            Write(kit, "ears", look.Ear == "Profile"
                ? (Color[])textures.GetMethod("RandomizeEars")!.Invoke(null, new object[] { id, kit })
                : PaintEars(dark, main, secondary, "fur_ears_" + look.Ear.ToLowerInvariant()));
            Write(kit, "tail", look.Tail == "Profile"
                ? (Color[])textures.GetMethod("RandomizeTail")!.Invoke(null, new object[] { id, kit })
                : PaintTail(dark, main, secondary, "fur_tail_" + look.Tail.ToLowerInvariant()));
        }
        finally
        {
            SetColors(kit, originalDark, originalMain, originalSecondary);
        }
    }

    private static void SetColors(object kit, bool dark, Color main, Color secondary)
    {
        kit.GetType().GetField("isDark")!.SetValue(kit, dark);
        kit.GetType().GetField("mainColor")!.SetValue(kit, main);
        kit.GetType().GetField("secondaryColor")!.SetValue(kit, secondary);
    }

    /// <summary>
    /// The base color is main when dark and secondary otherwise, and the accent is the other one.
    /// Masks blend by inverted red: red 0 gives full accent, red 0.25 gives 75% accent, red 1
    /// leaves the pixel unchanged. Layers apply in order (pattern, paw pads, paw detail, suit), and
    /// each mask only covers its own pixel count.
    /// </summary>
    private static Color[] PaintBody(bool dark, Color main, Color secondary, string maskField)
    {
        var pixels = Flat(1024, 1024, dark ? main : secondary);
        var pattern = Pixels(maskField);
        var paws = Pixels("fur_body_paws");
        var pawDetail = Pixels("fur_body_paws_detail");
        var suit = Pixels("fur_body_suit");
        var accent = dark ? secondary : main;
        var marks = dark ? Color.white : Color.black;
        // Half marks and half main, then moved a quarter of the way toward secondary.
        var pads = Color.Lerp(Color.Lerp(marks, main, 0.5f), secondary, 0.25f);

        for (var i = 0; i < pixels.Length; i++)
        {
            if (pattern is not null && i < pattern.Length)
            {
                pixels[i] = Color.Lerp(pixels[i], accent, 1 - pattern[i].r);
            }

            if (i < paws.Length)
            {
                pixels[i] = Color.Lerp(pixels[i], pads, 1 - paws[i].r);
            }

            if (i < pawDetail.Length)
            {
                pixels[i] = Color.Lerp(pixels[i], marks, 1 - pawDetail[i].r);
            }

            if (i < suit.Length)
            {
                // The suit texture is laid over the fur using its own alpha rather than a red
                // mask.
                pixels[i] = Color.Lerp(pixels[i], suit[i], suit[i].a);
            }
        }

        return pixels;
    }

    /// <summary>
    /// Same base, accent and mask rule as PaintBody, at 512×512. The inner-ear mask is blended
    /// after the pattern.
    /// </summary>
    private static Color[] PaintEars(bool dark, Color main, Color secondary, string maskField)
    {
        var pixels = Flat(512, 512, dark ? main : secondary);
        var pattern = Pixels(maskField);
        var inner = Pixels("fur_ears_inner");
        var accent = dark ? secondary : main;
        for (var i = 0; i < pixels.Length; i++)
        {
            if (pattern is not null && i < pattern.Length)
            {
                pixels[i] = Color.Lerp(pixels[i], accent, 1 - pattern[i].r);
            }

            if (i < inner.Length)
            {
                pixels[i] = Color.Lerp(pixels[i], accent, 1 - inner[i].r);
            }
        }

        return pixels;
    }

    private static Color[] PaintTail(bool dark, Color main, Color secondary, string maskField)
    {
        var pixels = Flat(512, 512, dark ? main : secondary);
        var pattern = Pixels(maskField);
        var accent = dark ? secondary : main;
        // Without a pattern texture the tail stays a flat base color.
        if (pattern is null)
        {
            return pixels;
        }

        for (var i = 0; i < pixels.Length && i < pattern.Length; i++)
        {
            pixels[i] = Color.Lerp(pixels[i], accent, 1 - pattern[i].r);
        }

        return pixels;
    }

    /// <summary>
    /// Skips the write when the texture is missing, pixels are null, or the sizes differ (a
    /// 1024×1024 array for a 512×512 texture). Apply uploads the changed pixels.
    /// </summary>
    private static void Write(object kit, string fieldName, Color[] pixels)
    {
        var texture = Field<Texture2D>(kit, fieldName);
        if (!texture || pixels is null || texture.width * texture.height != pixels.Length)
        {
            return;
        }

        texture.SetPixels(pixels);
        texture.Apply();
    }

    private static object? TextureKit(ulong id)
    {
        var manager = AccessTools.TypeByName("CompanyIssuedProtogen.Protogen.ProtogenManager")!;
        // Static GetTextureKit(id) on the protogen manager. The result can be null.
        return manager.GetMethod("GetTextureKit")!.Invoke(null, new object[] { id });
    }

    /// <summary>
    /// Reads the manager's non-public static PlayerProtogens map and calls TryGetValue through
    /// reflection. The out value comes back in arguments[1].
    /// </summary>
    private static object? FindHandler(PlayerControllerB player)
    {
        var manager = AccessTools.TypeByName("CompanyIssuedProtogen.Protogen.ProtogenManager")!;
        var field = manager.GetField("PlayerProtogens", BindingFlags.Static | BindingFlags.NonPublic)!;
        var protogens = field.GetValue(null)!;
        var arguments = new object?[] { player, null };
        return (bool)protogens.GetType().GetMethod("TryGetValue")!.Invoke(protogens, arguments)! ? arguments[1] : null;
    }

    private static T Field<T>(object kit, string name) => (T)kit.GetType().GetField(name)!.GetValue(kit)!;

    /// <summary>
    /// Static texture field on the prefabs type. Returns null when the texture is absent.
    /// </summary>
    private static Color[]? Pixels(string fieldName)
    {
        var prefabs = AccessTools.TypeByName("CompanyIssuedProtogen.Protogen.ProtogenPrefabs")!;
        var texture = prefabs.GetField(fieldName)!.GetValue(null) as Texture2D;
        return texture ? texture.GetPixels() : null;
    }

    private static Color[] Flat(int width, int height, Color color)
    {
        var pixels = new Color[width * height];
        for (var i = 0; i < pixels.Length; i++)
        {
            pixels[i] = color;
        }

        return pixels;
    }

    /// <summary>
    /// Case-insensitive lookup that returns the array's own spelling, or choices[0] ("Profile")
    /// when nothing matches.
    /// </summary>
    private static string Match(string value, string[] choices)
    {
        for (var i = 0; i < choices.Length; i++)
        {
            if (string.Equals(choices[i], value, StringComparison.OrdinalIgnoreCase))
            {
                return choices[i];
            }
        }

        return choices[0];
    }

    /// <summary>
    /// Exact ordinal match. An unknown value maps to 0.
    /// </summary>
    private static int Index(string[] choices, string value)
    {
        for (var i = 0; i < choices.Length; i++)
        {
            if (choices[i] == value)
            {
                return i;
            }
        }

        return 0;
    }

    /// <summary>
    /// A negative value means unset and yields false and white. Alpha is always 1.
    /// </summary>
    private static bool UnpackColor(int packed, out Color color)
    {
        color = Color.white;
        if (packed < 0)
        {
            return false;
        }

        color = new Color((packed & 255) / 255f, (packed >> 8 & 255) / 255f, (packed >> 16 & 255) / 255f, 1);
        return true;
    }

    /// <summary>
    /// Accepts an optional leading '#' and either 3 or 6 hex digits, so "#3AF" expands to "33AAFF".
    /// Any other length or a non-hex pair returns false and white.
    /// </summary>
    private static bool TryHex(string text, out Color color)
    {
        color = Color.white;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        text = text.Trim();
        if (text.StartsWith("#"))
        {
            text = text.Substring(1);
        }

        if (text.Length == 3)
        {
            text = $"{text[0]}{text[0]}{text[1]}{text[1]}{text[2]}{text[2]}";
        }

        if (text.Length != 6)
        {
            return false;
        }

        if (!byte.TryParse(text.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out var r))
        {
            return false;
        }

        if (!byte.TryParse(text.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out var g))
        {
            return false;
        }

        if (!byte.TryParse(text.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out var b))
        {
            return false;
        }

        color = new Color(r / 255f, g / 255f, b / 255f, 1);
        return true;
    }
}
