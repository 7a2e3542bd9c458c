/*
 * Tests of the terminal "protogen" command. `Submit` opens the terminal, types and submits as a
 * player would, steps once, and returns the text the terminal shows. The tests check the replies
 * for on, off, an unknown word and a missing `ProtogenSync`. They also check that the toggle key
 * from the base plugin stops working while this plugin is loaded.
 */
using BepInEx.Configuration;
using CompanyIssuedProtogen.Protogen;
using UnityEngine;
using Xunit;

[Collection("Plugins")]
public class TerminalTests
{
    private static string Submit(string typed)
    {
        var terminal = Object.FindObjectsOfType<Terminal>()[0];
        terminal.BeginUsingTerminal();
        terminal.Type(typed);
        terminal.OnSubmit();
        Host.Step();
        return terminal.currentNode.displayText;
    }

    [Fact]
    public void ProtogenCommandTurnsItOnAndOff()
    {
        Play.Begin();
        // Trailing punctuation is ignored, and the second call shows that case and surrounding
        // spaces are ignored too.
        Assert.Equal("Protogen online.\n\n", Submit("Protogen!"));
        Assert.True(Play.Wears(Play.Local));
        Assert.Equal("Protogen offline.\n\n", Submit(" PROTOGEN "));
        Assert.False(Play.Wears(Play.Local));
    }

    [Fact]
    public void OtherWordsGoOnToTheGame()
    {
        Play.Begin();
        // "protogens" is not taken as the command; the game answers with its usual unknown-command
        // text.
        Assert.Equal("[No command called \"protogens\"]\n\n", Submit("protogens"));
        Assert.False(Play.Wears(Play.Local));
    }

    [Fact]
    public void WithoutProtogenSyncTheCommandIsUnavailable()
    {
        Play.Begin();
        // With the sync component gone, the command answers "unavailable" and changes nothing.
        Object.Destroy(Play.Local.GetComponent<ProtogenSync>());
        Assert.Equal("Protogen unavailable.\n\n", Submit("protogen"));
    }

    [Fact]
    public void TheToggleKeyDoesNothingWithTheCommandLoaded()
    {
        // F is bound in the base plugin's config, but with the command plugin loaded a press still
        // leaves the protogen off.
        CompanyIssuedProtogen.Plugin.Toggle.Value = new KeyboardShortcut(KeyCode.F);
        Play.Begin();
        Play.Press(KeyCode.F);
        Assert.False(Play.Wears(Play.Local));
    }
}
