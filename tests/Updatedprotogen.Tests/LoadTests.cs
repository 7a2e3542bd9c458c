/*
 * Checks the start-up that PluginsFixture already ran. It looks for the loaded message in the
 * captured console, for bundle textures of the expected sizes and an expression material, and for
 * a config file with a [General] section and a Toggle key in the fixture's temporary config
 * folder.
 */
using System.IO;
using BepInEx;
using CompanyIssuedProtogen.Protogen;
using Xunit;

[Collection("Plugins")]
public class LoadTests
{
    [Fact]
    public void PluginLoadsTheBundleAndBindsTheToggle()
    {
        Assert.Contains("Plugin Updatedprotogen is loaded!", PluginsFixture.Log);
        Assert.NotNull(ProtogenPrefabs.prefab_body);
        Assert.NotNull(ProtogenPrefabs.fur_body_suit);
        Assert.Equal(1024, ProtogenPrefabs.fur_body_striped.width);
        Assert.Equal(512, ProtogenPrefabs.fur_tail_regal.height);
        Assert.NotNull(ProtogenExpressions.GetFacialMaterial(FacialExpression.Crash));
        Assert.Contains("[General]", File.ReadAllText(Path.Combine(Paths.ConfigPath, "Updatedprotogen.cfg")));
        Assert.Contains("Toggle = ", File.ReadAllText(Path.Combine(Paths.ConfigPath, "Updatedprotogen.cfg")));
    }
}
