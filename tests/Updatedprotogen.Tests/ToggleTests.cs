/*
 * Tests of the keyboard toggle and of how the worn protogen spreads to other players. Each key
 * test sets the static `Plugin.Toggle` shortcut before `Play.Begin`, presses keys through `Play`
 * or `Host`, then checks `Play.Wears` and the game's own player model. The last two tests skip the
 * key: one calls the sync component's server RPC, the other flips its `Enabled` field on a
 * non-host client and watches the next step apply it. `Plugin.Toggle` is shared by every test in
 * the "Plugins" collection, so each test sets it again first.
 */
using BepInEx.Configuration;
using CompanyIssuedProtogen;
using CompanyIssuedProtogen.Protogen;
using UnityEngine;
using Xunit;

[Collection("Plugins")]
public class ToggleTests
{
    [Fact]
    public void BoundKeyTurnsTheProtogenOnAndOff()
    {
        Plugin.Toggle.Value = new KeyboardShortcut(KeyCode.F);
        Play.Begin();

        // Take the log length first so that `Substring` checks only lines written by this press;
        // an earlier "On" tip would otherwise satisfy `Contains`.
        var logged = PluginsFixture.Log.Length;
        Play.Press(KeyCode.F);
        Assert.True(Play.Wears(Play.Local));
        // Wearing the protogen disables the game's own player model.
        Assert.False(Play.Local.thisPlayerModel.enabled);
        Assert.Contains("Tip: Protogen / On", PluginsFixture.Log.Substring(logged));

        logged = PluginsFixture.Log.Length;
        Play.Press(KeyCode.F);
        Assert.False(Play.Wears(Play.Local));
        // Turning it off enables the game's model again.
        Assert.True(Play.Local.thisPlayerModel.enabled);
        Assert.Contains("Tip: Protogen / Off", PluginsFixture.Log.Substring(logged));
    }

    [Fact]
    public void UnboundKeyDoesNothing()
    {
        // `KeyCode.None` leaves the toggle unbound, so pressing F afterwards must not turn the
        // protogen on.
        Plugin.Toggle.Value = new KeyboardShortcut(KeyCode.None);
        Play.Begin();
        Play.Press(KeyCode.F);
        Assert.False(Play.Wears(Play.Local));
    }

    [Fact]
    public void HeldKeyTogglesOnce()
    {
        Plugin.Toggle.Value = new KeyboardShortcut(KeyCode.F);
        Play.Begin();
        Host.HeldKeys.Add(KeyCode.F);
        // F stays down for five steps. If the protogen flipped on every frame, it would end in the
        // opposite state to a clean single toggle, so ending up worn shows the press was counted
        // once.
        Host.Steps(5);
        Host.HeldKeys.Remove(KeyCode.F);
        Assert.True(Play.Wears(Play.Local));
    }

    [Fact]
    public void KeyIsIgnoredWhileTypingOrInTheQuickMenu()
    {
        Plugin.Toggle.Value = new KeyboardShortcut(KeyCode.F);
        Play.Begin();
        Play.Local.isTypingChat = true;
        Play.Press(KeyCode.F);
        Assert.False(Play.Wears(Play.Local));

        // Clear the chat flag first so that the second press tests only the open quick menu.
        Play.Local.isTypingChat = false;
        Play.Local.quickMenuManager.isMenuOpen = true;
        Play.Press(KeyCode.F);
        Assert.False(Play.Wears(Play.Local));
    }

    [Fact]
    public void ServerRpcForAnotherPlayerGivesThatPlayerAProtogen()
    {
        var round = Play.Begin();
        var other = round.allPlayerScripts[1];
        // The RPC goes through the other player's `ProtogenSync`, so only that player changes and
        // the local player stays as they were.
        other.GetComponent<ProtogenSync>().SetEnabledServerRpc(true);
        Assert.True(Play.Wears(other));
        Assert.False(Play.Wears(Play.Local));
    }

    [Fact]
    public void ClientThatJoinsSeesProtogensAlreadyWorn()
    {
        // Begin a two-player round as a client, not as host, as a player who has just joined
        // would.
        var round = StartOfRound.Begin(2, asHost: false);
        var other = round.allPlayerScripts[1];
        // Setting `Enabled` directly does not build the protogen at once; it appears only after
        // the next `Host.Step`.
        other.GetComponent<ProtogenSync>().Enabled = true;
        Assert.False(Play.Wears(other));
        Host.Step();
        Assert.True(Play.Wears(other));
    }
}
