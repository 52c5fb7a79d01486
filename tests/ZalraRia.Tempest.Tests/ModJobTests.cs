/*
 * Checks where the plugin meets other mods. Loading a mod that overlaps one module makes only that
 * module stand down and report it. Published capabilities let others read the current event and
 * diagnostics. While another mod shows the weather, the plugin hides its own warning text and
 * badge. Each case starts a GameHost with the other mod's type loaded alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalraRia.Tempest.Integration;

namespace ZalraRia.Tempest.Tests;

/// <summary>What meets other mods (module step-aside, capabilities, Cairn's weather display),
/// run through the plugin with the stand-ins of those mods loaded.</summary>
public class ModJobTests
{
    /// <summary>
    /// The cheats are on, so a refusal below comes from stepping aside and not from a cheat being
    /// off.
    /// </summary>
    const string Cheats = "[Cheats]\nWeather Commands = true\nPersonal Weather Override = true\n";

    [Theory]
    [InlineData(typeof(Mods.WildWeather), TempestModule.Events, "WildWeather", "tempest blizzard now")]
    [InlineData(typeof(Mods.NoFogBruh), TempestModule.Filter, "NoFogBruh", null)]
    [InlineData(typeof(Mods.AdminTool), TempestModule.Override, "Valheim_Admin_Tool", "tempest override Misty")]
    public void MatchingModuleStandsDownForTheOtherMod(Type mod, TempestModule module, string name, string verb)
    {
        using var game = new GameHost(Cheats, null, mod);
        // Exactly one step-aside report, naming this product, the module in lower case and the
        // other mod.
        var report = Assert.Single(Cyribex.Crucible.Plugin.Services.StepAside.Reports);
        Assert.Equal(("com.cyribex.tempest", module.ToString().ToLowerInvariant(), name), (report.Product, report.Module, report.Source.Name));
        Assert.Contains(game.Lines, l => l.StartsWith("[Info : Tempest]") && l.Contains(name));
        // Every module except the matching one stays active.
        foreach (TempestModule each in Enum.GetValues<TempestModule>())
            Assert.Equal(each != module, Runtime.TempestModules.Active(each));
        // A command of the stood-down module is refused with one fixed line; the filter case has
        // no command to try.
        if (verb != null) Assert.Equal(new[] { "Tempest is not active right now." }, game.Console(verb));
    }

    [Fact]
    public void CapabilitiesGiveTheViewItsDetailAndTheDiagnostics()
    {
        using var game = new GameHost(Cheats);
        var capabilities = Cyribex.Crucible.Plugin.Services.Capabilities;
        var version = new Version(1, 0);
        // The view, its detailed form and the diagnostics list all resolve at version 1.0.
        Assert.True(capabilities.TryResolve("cyribex.weather.events", version, out Func<Tuple<int, int, float, int, bool, int>> view));
        Assert.True(capabilities.TryResolve("cyribex.weather.events.detail", version, out Func<Tuple<int, int, float, int, bool, int, string>> detail));
        Assert.True(capabilities.TryResolve("cyribex.diagnostics.com.cyribex.tempest", version, out Func<IReadOnlyList<string>> diagnostics));
        var idle = view();
        // With no event the first two items are 0 and the fifth false. The sixth does not move
        // between calls while nothing changes.
        Assert.Equal((0, 0, false), (idle.Item1, idle.Item2, idle.Item5));
        Assert.Equal(idle.Item6, view().Item6);

        game.Console("tempest blizzard");
        game.Wait(1);
        var warning = view();
        // A warning sets the first two items to 1 and the fifth to true, and moves the sixth on by
        // one. The fourth must equal 1 | 8 | 64, and the third lies between 290 and 300 after one
        // second.
        Assert.Equal((1, 1, true, idle.Item6 + 1), (warning.Item1, warning.Item2, warning.Item5, warning.Item6));
        Assert.Equal(1 | 8 | 64, warning.Item4);
        Assert.InRange(warning.Item3, 290f, 300f);
        var precise = detail();
        // The detail adds the event's name in lower case.
        Assert.Equal((1, 1, "blizzard"), (precise.Item1, precise.Item2, precise.Item7));
        Assert.Contains(diagnostics(), l => l.StartsWith("event: Blizzard") && l.EndsWith("Warning"));

        game.Wait(300);
        var active = view();
        // After 300 s the second item reaches 2 and the sixth moves on once more.
        Assert.Equal((2, warning.Item6 + 1), (active.Item2, active.Item6));
        game.Console("tempest stop");
        game.Wait(120);
        // Stopping and waiting 120 s clears the first item, moves the sixth again, and diagnostics
        // report no event.
        Assert.Equal((0, active.Item6 + 1), (view().Item1, view().Item6));
        Assert.Contains("event: none", diagnostics());
    }

    [Fact]
    public void WhileCairnShowsTheWeatherTempestShowsNoNoticeAndNoBadge()
    {
        using var game = new GameHost(Cheats, null, typeof(Mods.Cairn));
        Assert.True(Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve("cyribex.cairn.weather_display", new Version(1, 0), out Func<bool> displays) && displays());
        Assert.Equal(new[] { "Blizzard summoned." }, game.Console("tempest blizzard"));
        var shown = game.Wait(5);
        // The warning sound still plays, but no warning text, badge or start notice appears, even
        // after the event begins.
        Assert.Contains(shown, l => l.StartsWith("[sound] sfx_Frost_Start"));
        Assert.DoesNotContain(shown, l => l.Contains("Weather warning"));
        Assert.DoesNotContain(Cyribex.Crucible.UI.KitHudPanel.All, p => p.Visible);
        Assert.DoesNotContain(game.Wait(300), l => l.Contains("has begun"));
        Assert.DoesNotContain(Cyribex.Crucible.UI.KitHudPanel.All, p => p.Visible);
    }
}
