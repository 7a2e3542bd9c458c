// The host: BepInEx creates each plugin (001 first, then 002, which needs it), and the game runs a
// round with the local player and one other. Each line of standard input is typed into the
// terminal and submitted; the answer and who wears a protogen are printed. With the argument 001,
// only 001 is installed, and each line names a key that the local player presses instead.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "config");
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<CompanyIssuedProtogen.Plugin>();
var alone = args.Contains("001");
if (!alone)
{
    manager.AddComponent<UpdatedprotogenCommand.Plugin>();
}

var round = StartOfRound.Begin(2);
foreach (var player in round.allPlayerScripts)
{
    // Each Steam user has an avatar of one colour of their own.
    var shade = (byte)(60 + 120 * player.actualClientId);
    var pixels = Enumerable.Range(0, 64).SelectMany(_ => new byte[] { shade, 90, (byte)(255 - shade), 255 }).ToArray();
    SteamFriends.SetAvatar(player.playerSteamId, new Image { Width = 8, Height = 8, Data = pixels });
}
Host.Steps(3);

var terminal = UnityEngine.Object.FindObjectsOfType<Terminal>()[0];
if (!alone)
{
    terminal.BeginUsingTerminal();
}
string line;
while ((line = Console.ReadLine()) != null)
{
    if (!alone)
    {
        terminal.Type(line);
        terminal.OnSubmit();
    }
    else if (Enum.TryParse(line.Trim(), out KeyCode key))
    {
        // Held for one frame, then let go; a line that names no key presses nothing.
        Host.HeldKeys.Add(key);
        Host.Step();
        Host.HeldKeys.Remove(key);
    }
    Host.Steps(3);
    Console.WriteLine("> " + line);
    if (!alone)
    {
        Console.WriteLine(terminal.currentNode.displayText.TrimEnd());
    }
    var wearing = round.allPlayerScripts.Where(p => p.transform.Find("ProtoPrefab(Clone)")).Select(p => p.name);
    Console.WriteLine("Wearing a protogen: " + (wearing.Any() ? string.Join(", ", wearing) : "nobody"));
}
