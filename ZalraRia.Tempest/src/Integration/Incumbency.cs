/*
 * Decides which Tempest modules stand down because another installed mod covers them. ModuleSource
 * describes one such mod and Matches it against an InstalledPlugin. The matched sources go into
 * ModuleStepAsideDecision, which keeps the set of covered modules and one StepAsideNotice per
 * source, sorted by module. Each notice's text key comes from StepAsideNotice.KeyOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Tempest.Events;

namespace ZalraRia.Tempest.Integration;

public readonly struct InstalledPlugin(string guid, string name)
{
    public string Guid { get; } = guid ?? "";
    public string Name { get; } = name ?? "";
}

/// <summary>Another mod that covers one of Tempest's modules, matched by plugin GUID or name.</summary>
public sealed class ModuleSource
{
    internal ModuleSource(string guid, string name, TempestModule module, params string[] pluginNames)
    {
        Guid = guid;
        Name = name;
        Module = module;
        PluginNames = pluginNames;
    }

    public string Guid { get; }
    public string Name { get; }
    /// <summary>The part of Tempest the other mod covers.</summary>
    public TempestModule Module { get; }
    public IReadOnlyList<string> PluginNames { get; }
    public string ModuleId => Module.ToString().ToLowerInvariant();

    public bool Matches(InstalledPlugin plugin)
    {
        // Either test is enough: the GUID must match exactly, case included, while any listed
        // plugin name matches ignoring case.
        return string.Equals(plugin.Guid, Guid, StringComparison.Ordinal)
               || PluginNames.Any(n => string.Equals(n, plugin.Name, StringComparison.OrdinalIgnoreCase));
    }
}

public readonly struct StepAsideNotice(TempestModule module, string sourceName, string sourceGuid)
{
    public TempestModule Module { get; } = module;
    public string SourceName { get; } = sourceName;
    public string SourceGuid { get; } = sourceGuid;
    public string Key => KeyOf(Module);

    public static string KeyOf(TempestModule module)
    {
        // A module value named Filter gives step_aside_filter, which is one of the keys listed in
        // TempestTextKeys.All.
        return "step_aside_" + module.ToString().ToLowerInvariant();
    }
}

/// <summary>Which modules step aside because another mod covers them.</summary>
public sealed class ModuleStepAsideDecision
{
    private readonly HashSet<TempestModule> aside;

    internal ModuleStepAsideDecision(IReadOnlyList<ModuleSource> present)
    {
        Present = present;
        // Two sources for one module leave that module in the set only once but still give two
        // notices; OrderBy is stable, so those two keep their given order.
        aside = new HashSet<TempestModule>(present.Select(p => p.Module));
        Notices = present.OrderBy(p => p.Module)
            .Select(p => new StepAsideNotice(p.Module, p.Name, p.Guid))
            .ToList();
    }

    public IReadOnlyList<ModuleSource> Present { get; }
    public bool Any => aside.Count > 0;
    public bool SteppedAside(TempestModule module) => aside.Contains(module);
    /// <summary>One notice per present mod, ordered by module.</summary>
    public IReadOnlyList<StepAsideNotice> Notices { get; }
}
