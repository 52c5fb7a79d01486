// Plain stand-in for Cairn, the maker's HUD mod: an installed plugin that offers
// "cyribex.cairn.weather_display" 1.0 through Crucible, a Func<bool> telling whether its weather
// display is on. That is a setting of its own, in its own config file, on by default.
using System;
using BepInEx;
using BepInEx.Configuration;

namespace Mods
{
    /// <summary>Stand-in for Cairn, whose HUD can show the weather.</summary>
    [BepInPlugin("com.cyribex.cairn", "Cairn", "1.0.0")]
    [BepInDependency("com.cyribex.crucible")]
    public sealed class Cairn : BaseUnityPlugin
    {
        const string Display = "cyribex.cairn.weather_display";
        ConfigEntry<bool> weatherDisplay;

        private void Awake()
        {
            weatherDisplay = Config.Bind("HUD", "Weather Display", true, "Show the weather and coming weather events on Cairn's HUD.");
            Func<bool> displays = () => weatherDisplay.Value;
            ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.Add(Display, new Version(1, 0), displays, this);
            Logger.LogInfo("Cairn weather display is " + (weatherDisplay.Value ? "on" : "off") + ".");
        }

        private void OnDestroy() => ZalraRia.Cyribex.Crucible.Plugin.Services?.Capabilities.Remove(Display);
    }
}
