/*
 * Loads the mod's assets and hooks it into the game, then polls a configurable key each frame that
 * flips the local player's protogen on or off. The toggle flips the ProtogenSync flag on the
 * player, applies the look at once through ProtogenManager, and sends the new state by server RPC
 * when the sync object is spawned. TextureTools holds helpers that pick a main and a contrasting
 * colour from a texture and build single-colour pixel arrays.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using GameNetcodeStuff;
using RuntimeNetcodeRPCValidator;
using UnityEngine;
using CompanyIssuedProtogen.Protogen;

namespace CompanyIssuedProtogen
{
    [BepInPlugin("Updatedprotogen", "Updatedprotogen", "1.1.10")]
    [BepInDependency("NicholaScott.BepInEx.RuntimeNetcodeRPCValidator", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<KeyboardShortcut> Toggle;
        public static ManualLogSource Logger;
        private static bool keyWasHeld;

        private void Awake()
        {
            // Set first so every static member below, and the catch block, can log through it.
            Logger = base.Logger;
            try
            {
                Logger.LogInfo("Plugin Updatedprotogen");
                Logger.LogInfo("Dressing Up Protogens");
                // Nothing else is set up unless Init succeeds, so on failure Toggle stays null and
                // PollToggle returns early every frame.
                if (ProtogenPrefabs.Init())
                {
                    Logger.LogInfo("Teaching Protogens Emotions");
                    ProtogenExpressions.BuildExpressions();

                    Logger.LogInfo("Spray Painting Protogens");
                    Logger.LogInfo("Patching Protogens In.");

                    // Adding Harmony patches and netcode RPCs to the game so Protogens can work.
                    var harmony = new Harmony("PelnoTix.CompanyIssuedProtoGen");
                    harmony.PatchAll(Assembly.GetExecutingAssembly());
                    NetcodeValidator validator = new NetcodeValidator("Updatedprotogen");
                    validator.PatchAll();
                    // Pairs ProtogenSync with PlayerControllerB objects; PollToggle still checks
                    // for the component because the player can exist before it is attached.
                    validator.BindToPreExistingObjectByBehaviour<ProtogenSync, PlayerControllerB>();

                    // Defaults to KeyCode.None, which PollToggle treats as unbound, so the feature
                    // is inert until a key is set.
                    Toggle = Config.Bind(
                        "General",
                        "Toggle",
                        new KeyboardShortcut(KeyCode.None),
                        "Key to turn your protogen on or off. Unbound until you set one here. " +
                        "Ignored in the terminal, chat, and menus. Other players see the same choice.");

                    Logger.LogInfo("Protogen starts off. Set General.Toggle in the config to bind a key.");
                    Logger.LogInfo("Plugin Updatedprotogen is loaded!");
                }
                else
                {
                    Logger.LogError("Could not load assets...!");
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"Plugin Updatedprotogen failed to load: {e}");
            }
        }

        private void Update()
        {
            PollToggle();
        }

        /// <summary>
        /// Check the key by polling, so no input actions have to be built, and
        /// ignore it anywhere the key needs to work as normal typing.
        /// </summary>
        internal static void PollToggle()
        {
            // A null Toggle falls back to the default shortcut, whose MainKey is None, and so
            // returns below.
            var shortcut = Toggle?.Value ?? default;
            if (shortcut.MainKey == KeyCode.None)
            {
                // Clearing the held flag means a key bound while held later still needs a fresh
                // press.
                keyWasHeld = false;
                return;
            }
            // Returns before WasPressed, so keyWasHeld is not updated while there is no local
            // player.
            if (!GameNetworkManager.Instance || !GameNetworkManager.Instance.localPlayerController)
            {
                return;
            }

            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            if (!WasPressed(shortcut, player))
            {
                return;
            }

            ProtogenSync sync = player.GetComponent<ProtogenSync>();
            if (!sync)
            {
                Logger.LogWarning("Protogen toggle is not on the player yet.");
                return;
            }

            // State is flipped and applied locally before any network call, so the toggle still
            // works offline or when the RPC throws.
            bool turnOn = !sync.Enabled;
            sync.Enabled = turnOn;

            // Apply now instead of waiting for the server echo, then tell everyone else.
            ProtogenManager.Apply(player, turnOn);
            Logger.LogInfo(turnOn ? "Protogen on." : "Protogen off.");

            // The RPC is only sent once the network object is spawned; a failure is logged and the
            // local state is kept.
            if (sync.IsSpawned)
            {
                try
                {
                    sync.SetEnabledServerRpc(turnOn);
                }
                catch (Exception e)
                {
                    Logger.LogWarning($"Could not sync the protogen toggle: {e.Message}");
                }
            }

            if (HUDManager.Instance)
            {
                HUDManager.Instance.DisplayTip("Protogen", turnOn ? "On" : "Off", false, false, "CIPToggle");
            }
        }

        /// <summary>
        /// A press of the shortcut held together, and not while the player is
        /// typing, in the terminal, or in a menu.
        /// </summary>
        private static bool WasPressed(KeyboardShortcut shortcut, PlayerControllerB player)
        {
            // Edge detection: true only on the poll where the key goes from up to down, e.g. held
            // on three polls gives true, false, false.
            bool held = shortcut.IsPressed();
            bool pressed = held && !keyWasHeld && !IsUsingTextInterface(player);
            // Updated even while typing, so a key held when leaving chat does not fire until it is
            // released and pressed again.
            keyWasHeld = held;
            return pressed;
        }

        private static bool IsUsingTextInterface(PlayerControllerB player)
        {
            if (player.isTypingChat || player.inTerminalMenu || player.inSpecialMenu)
            {
                return true;
            }
            // The quick menu counts only when its manager exists and reports itself open.
            return player.quickMenuManager && player.quickMenuManager.isMenuOpen;
        }
    }

    public static class TextureTools
    {
        /// <summary>
        /// Aproximately Checks the "dominant" colors of a texture. So if there's mostly some white in it, 
        /// then the main color is white, and the next one is the second most dominant. 
        /// </summary>
        public static void DominantColors(Texture2D texture, out bool isDark, out Color mainColor, out Color secondaryColor)
        {
            Color[] pixels = texture.GetPixels();
            // Colours are dictionary keys, so only exactly equal pixels are counted together.
            Dictionary<Color, int> colorCounts = new Dictionary<Color, int>();
            Color mostDominantColor = Color.white;
            int maxCount = 0;
            Color mostSaturatedColor = Color.black;
            float maxSaturation = 0;
            Color averageColor = Color.black;

            foreach (Color pixel in pixels)
            {
                // Count the occurrences of each color
                if (colorCounts.ContainsKey(pixel))
                    colorCounts[pixel]++;
                else
                    colorCounts.Add(pixel, 1);

                // Check if it's the most dominant color so far
                if (colorCounts[pixel] > maxCount)
                {
                    maxCount = colorCounts[pixel];
                    mostDominantColor = pixel;
                }

                // Check for the most saturated color
                Color.RGBToHSV(pixel, out float hue, out float saturation, out float value);
                // Bright pixels are considered, and any pixel while the pick is still black; e.g.
                // a first white pixel has saturation 0, equal to maxSaturation 0, so black is
                // blended to mid grey.
                if (value > 0.5f || mostSaturatedColor == Color.black)
                {
                    if (saturation == maxSaturation)
                    {
                        // Ties in saturation blend halfway into the running pick instead of
                        // replacing it.
                        mostSaturatedColor = Color.Lerp(mostSaturatedColor, pixel, 0.5f);
                    }
                    else if (saturation > maxSaturation)
                    {
                        mostSaturatedColor = pixel;
                        maxSaturation = saturation;
                    }
                }
                averageColor += pixel;
            }

            // Calculate the average color
            averageColor /= pixels.Length;
            // Darkness is judged from the most frequent colour's HSV value, below 0.5 meaning
            // dark.
            Color.RGBToHSV(mostDominantColor, out float _, out float _, out float val);
            isDark = val < 0.5f;
            Color.RGBToHSV(averageColor, out float avgHue, out float avgSaturation, out float avgValue);
            Color.RGBToHSV(mostSaturatedColor, out float _, out float satSaturation, out float satValue);
            mainColor = mostDominantColor;
            // Uses the average hue, with saturation and value halfway between the average and the
            // most saturated pick.
            secondaryColor = Color.HSVToRGB(avgHue, Mathf.Lerp(avgSaturation, satSaturation, 0.5f), Mathf.Lerp(avgValue, satValue, 0.5f));
            // Exact match only; then white is used for a dark main colour and black otherwise, so
            // the two colours still differ.
            if (mainColor == secondaryColor){
                if (isDark)
                {
                    secondaryColor = Color.white;
                }
                else
                {
                    secondaryColor = Color.black;
                }
            }
        }
        /// <summary>
        /// Returns an array containing a given color, can be used to fill a texture with a single color.
        /// </summary>
        public static Color[] FlatColor(int width, int height, Color color)
        {
            // One entry per pixel, width times height, all set to the same colour.
            var colors = new Color[width * height];
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = color;
            }
            return colors;
        }
    }

}
