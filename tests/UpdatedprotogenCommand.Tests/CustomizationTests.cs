/*
 * Tests of the command plugin's look settings: colours, body pattern and profile picture.
 * `Setting` binds the same "Customization" config entries the plugin reads, and
 * `Customization.LocalLook` parses them. `PackColor`, `PackPatterns` and `Unpack` turn a look into
 * ints, and `ProtogenLookSync` carries those ints to the other players. Config changes take effect
 * on a `Host.Step`. Every test that changes config or a prefab texture restores it in `finally`,
 * because the plugin and its prefabs are shared across the collection.
 */
using BepInEx.Configuration;
using CompanyIssuedProtogen.Protogen;
using UnityEngine;
using UpdatedprotogenCommand;
using Xunit;

[Collection("Plugins")]
public class CustomizationTests
{
    private static readonly Color Red = new Color(1, 0, 0);
    /// <summary>
    /// 0x33AAFF as float channels; the parsing and packing tests compare against it exactly.
    /// </summary>
    private static readonly Color Sky = new Color(0x33 / 255f, 0xAA / 255f, 0xFF / 255f);

    /// <summary>
    /// Binding a section and key that already exist returns the plugin's own entry, so setting
    /// `Value` here changes what the plugin reads.
    /// </summary>
    private static ConfigEntry<T> Setting<T>(string key, T defaultValue) =>
        Object.FindObjectsOfType<Plugin>()[0].Config.Bind("Customization", key, defaultValue, "");

    /// <summary>
    /// Sets the look as a player editing the config would; the defaults come back afterwards.
    /// </summary>
    private static void Look(bool profile, string primary, string secondary, string body)
    {
        Setting("UseProfilePicture", true).Value = profile;
        Setting("PrimaryColor", "").Value = primary;
        Setting("SecondaryColor", "").Value = secondary;
        Setting("BodyPattern", "Profile").Value = body;
    }

    [Fact]
    public void ConfiguredColoursAndPatternRepaintTheLocalProtogen()
    {
        Play.Begin();
        ProtogenManager.Apply(Play.Local, true);
        var kit = ProtogenManager.GetTextureKit(Play.Local.playerSteamId);
        // Keep the pixels made from the kit alone; later steps must bring them back when a colour
        // is dropped.
        var generated = kit.body.GetPixels();
        var mask = ProtogenPrefabs.fur_body_striped;
        // The striped mask is a shared prefab texture, so its original pixels are saved for the
        // `finally` block.
        var blank = mask.GetPixels();
        try
        {
            var stripes = mask.GetPixels();
            // Pixel 0 becomes a black pattern pixel. Pixel 1 stays as it was, so one pixel should
            // get the secondary colour and the other the primary.
            stripes[0] = Color.black;
            mask.SetPixels(stripes);
            Look(false, "#33AAFF", "101820", "striped");
            Host.Step();
            // Both colours set: the dark layout, primary as base and secondary in the pattern.
            Assert.True(kit.body.GetPixels()[1] == Sky);
            Assert.True(kit.body.GetPixels()[0] == new Color(0x10 / 255f, 0x18 / 255f, 0x20 / 255f));
            // The ears take the primary colour as well, not only the body.
            Assert.True(kit.ears.GetPixels()[3] == Sky);

            // A colour that does not parse is left out and the kit's own kept.
            Look(false, "zz1122", "", "Profile");
            Host.Step();
            Assert.Equal(generated, kit.body.GetPixels());

            // With the profile picture on, the primary colour set here is ignored and the
            // generated body comes back.
            Look(true, "#33AAFF", "", "Profile");
            Host.Step();
            Assert.Equal(generated, kit.body.GetPixels());
        }
        finally
        {
            // Restore the mask and the default look, then step so that the texture kit is
            // repainted before the next test.
            mask.SetPixels(blank);
            Look(true, "", "", "Profile");
            Host.Step();
        }
    }

    [Fact]
    public void ColoursParseInEveryWrittenForm()
    {
        try
        {
            // A leading '#' is optional, case does not matter and surrounding spaces are trimmed.
            // Three digits expand, so "3AF" reads as 33AAFF.
            foreach (var text in new[] { "#33AAFF", "33aaff", " 3AF " })
            {
                Setting("PrimaryColor", "").Value = text;
                var look = Customization.LocalLook();
                Assert.True(look.HasPrimary && look.Primary == Sky, text);
            }
            // Empty text, five digits and non-hex letters all leave `HasPrimary` false.
            foreach (var text in new[] { "", "#33AAF", "GG0000" })
            {
                Setting("PrimaryColor", "").Value = text;
                Assert.False(Customization.LocalLook().HasPrimary, text);
            }
            // Pattern names match whatever their case and come back spelled as in the list,
            // "Regal".
            Setting("BodyPattern", "Profile").Value = "REGAL";
            Assert.Equal("Regal", Customization.LocalLook().Body);
        }
        finally
        {
            Look(true, "", "", "Profile");
        }
    }

    [Fact]
    public void LooksPackAndUnpack()
    {
        // Red is packed into the low byte: R 0x33, G 0xAA and B 0xFF give 0xFFAA33.
        Assert.Equal(0xFFAA33, Customization.PackColor(true, Sky));
        // -1 stands for "no colour".
        Assert.Equal(-1, Customization.PackColor(false, Sky));
        // The pattern int holds one byte per part: body 1, ear 2, tail 4. These read as Striped,
        // Tipped and Regal, and the -1 secondary leaves `HasSecondary` false.
        var look = Customization.Unpack(false, 0xFFAA33, -1, 1 | 2 << 8 | 4 << 16);
        Assert.True(look.HasPrimary && look.Primary == Sky && !look.HasSecondary);
        Assert.Equal(("Striped", "Tipped", "Regal"), (look.Body, look.Ear, look.Tail));
        Assert.Equal(1 | 2 << 8 | 4 << 16, Customization.PackPatterns(look));
        // Bytes past the end of a list fall back to its last pattern.
        var wild = Customization.Unpack(true, -1, -1, 0xFFFFFF);
        Assert.Equal(("Regal", "Tipped", "Regal"), (wild.Body, wild.Ear, wild.Tail));
    }

    [Fact]
    public void LooksReachEveryViewAndClientsThatJoin()
    {
        // A non-host client with two players, so the look has to come over the network.
        var round = StartOfRound.Begin(2, asHost: false);
        var other = round.allPlayerScripts[1];
        var sync = other.GetComponent<ProtogenLookSync>();
        // Primary 0x0000FF unpacks to pure red (R is the low byte), and secondary 0x00FF00 unpacks
        // to green.
        sync.SetLookServerRpc(false, 0x0000FF, 0x00FF00, 0);
        // The joining client has not heard of it yet.
        Customization.Remember(other.playerSteamId, Customization.Unpack(true, -1, -1, 0));
        other.GetComponent<ProtogenSync>().SetEnabledServerRpc(true);
        var kit = ProtogenManager.GetTextureKit(other.playerSteamId);
        Assert.False(kit.body.GetPixels()[0] == Red);

        Host.Step();
        // The next step delivers the remembered look and repaints the kit red.
        Assert.True(kit.body.GetPixels()[0] == Red);

        // Switching back to the profile picture with no colours repaints at once, without a step.
        sync.SetLookServerRpc(true, -1, -1, 0);
        Assert.False(kit.body.GetPixels()[0] == Red);
    }
}
