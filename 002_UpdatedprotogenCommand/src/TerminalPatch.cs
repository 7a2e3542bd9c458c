/*
 * Harmony prefix on Terminal.OnSubmit, set to run first. When the text just submitted reads
 * "protogen", it toggles the protogen through Plugin.TryToggle, shows a one-line status node and
 * skips the game's own command handling. Any other input passes through untouched.
 */
namespace UpdatedprotogenCommand;

using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

[HarmonyPatch(typeof(Terminal), "OnSubmit")]
internal static class TerminalPatch
{
    private static TerminalNode response;

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Terminal __instance)
    {
        // Returning true lets the original OnSubmit run.
        if (!__instance.terminalInUse || __instance.textAdded <= 0 || __instance.screenText == null)
        {
            return true;
        }

        var screen = __instance.screenText.text;
        // textAdded counts the characters typed since the last node, so the command is read from
        // the end, for example a screen of 120 characters with 8 typed gives a substring from
        // index 112.
        var start = screen.Length - __instance.textAdded;
        if (start < 0 || !IsProtogenCommand(screen.Substring(start)))
        {
            return true;
        }

        string line;
        if (Plugin.TryToggle(out var on))
        {
            line = on ? "Protogen online.\n\n" : "Protogen offline.\n\n";
        }
        else
        {
            line = "Protogen unavailable.\n\n";
        }

        __instance.LoadNewNode(Response(line));
        // Gives focus back to the input field so typing can continue straight away.
        __instance.screenText.ActivateInputField();
        __instance.screenText.Select();
        return false;
    }

    /// <summary>
    /// Drops punctuation, then trims and lowercases, so "Protogen!" and " protogen. " both match.
    /// Inner spaces are kept.
    /// </summary>
    private static bool IsProtogenCommand(string typed)
    {
        var letters = new StringBuilder(typed.Length);
        foreach (var letter in typed)
        {
            if (!char.IsPunctuation(letter))
            {
                letters.Append(letter);
            }
        }

        return letters.ToString().Trim().ToLowerInvariant() == "protogen";
    }

    /// <summary>
    /// A single TerminalNode is created lazily and reused, and its text is replaced on each call.
    /// </summary>
    private static TerminalNode Response(string line)
    {
        if (response == null)
        {
            response = ScriptableObject.CreateInstance<TerminalNode>();
            response.clearPreviousText = false;
            response.terminalEvent = "";
            response.maxCharactersToType = 25;
        }

        response.displayText = line;
        return response;
    }
}
