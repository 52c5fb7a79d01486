/*
 * Finds which of three known plugin sources are installed and bundles them into one decision,
 * which lists the matching sources in the fixed Sources order.
 */
namespace ZalraRia.Tempest.Integration;

using System;
using System.Collections.Generic;
using System.Linq;

public static class ModuleStepAside
{
    public static readonly ModuleSource WildWeather =
        new("com.example.wildweather", "WildWeather", TempestModule.Events, "Wild Weather", "WildWeather");

    public static readonly ModuleSource NoFogBruh =
        new("example.mods.nofogbruh", "NoFogBruh", TempestModule.Filter);

    public static readonly ModuleSource AdminTool =
        new("com.example.valheimadmintool", "Valheim_Admin_Tool", TempestModule.Override);

    public static IReadOnlyList<ModuleSource> Sources { get; } = Array.AsReadOnly(new[] { WildWeather, NoFogBruh, AdminTool });

    public static ModuleStepAsideDecision Decide(IEnumerable<InstalledPlugin> installed)
    {
        if (installed == null) throw new ArgumentNullException(nameof(installed));
        // Listed once, so every source's check walks the same snapshot without enumerating the
        // input again.
        var present = installed.ToList();
        return new ModuleStepAsideDecision(
            Sources.Where(s => present.Any(s.Matches)).ToList());
    }
}
