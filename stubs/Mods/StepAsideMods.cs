// Plain stand-ins for three other mods that do part of Tempest's work: installed plugins with
// their GUIDs and names, nothing more. Tempest's matching module stands down when one is loaded.
using BepInEx;

namespace Mods
{
    /// <summary>Stand-in for WildWeather, a weather-events mod.</summary>
    [BepInPlugin("com.example.wildweather", "WildWeather", "1.0.0")]
    public sealed class WildWeather : BaseUnityPlugin { }

    /// <summary>Stand-in for NoFogBruh, a weather-filter mod.</summary>
    [BepInPlugin("example.mods.nofogbruh", "NoFogBruh", "1.0.0")]
    public sealed class NoFogBruh : BaseUnityPlugin { }

    /// <summary>Stand-in for the admin tool, which sets the sky itself.</summary>
    [BepInPlugin("com.example.valheimadmintool", "Valheim_Admin_Tool", "1.0.0")]
    public sealed class AdminTool : BaseUnityPlugin { }
}
