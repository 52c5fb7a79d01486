/*
 * Drives whole jobs of the plugin through GameHost: load and teardown, the settings file, the
 * event schedule and its saved record, the blizzard sky, notices, the warning sound and badge, the
 * console command and the personal override. Each test starts a fresh host, optionally with
 * settings text, then sends console lines and waits in game seconds while reading back log lines
 * and game state.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;
using ZalraRia.Tempest.Config;

namespace ZalraRia.Tempest.Tests;

/// <summary>One test a job, run through the plugin as the loader stand-in starts it.</summary>
public class JobTests
{
    /// <summary>
    /// Turns on the weather commands and the personal override, which the cheat-gated commands
    /// below need.
    /// </summary>
    const string Cheats = "[Cheats]\nWeather Commands = true\nPersonal Weather Override = true\n";

    [Fact]
    public void LoadStartsEveryPartAndQuitTearsItDown()
    {
        // Loading logs registration, marks the plugin ready, adds the tempest command, patches
        // environment selection and adds Tempest_Blizzard.
        using var game = new GameHost();
        Assert.Contains(game.Lines, l => l.Contains("Tempest registered"));
        Assert.True(Runtime.Plugin.Ready);
        Assert.Contains(Jotunn.Managers.CommandManager.Instance.CustomCommands, c => c.Name == "tempest");
        var available = typeof(EnvMan).GetMethod(nameof(EnvMan.GetAvailableEnvironments));
        Assert.Contains(Runtime.Plugin.Guid, Harmony.GetPatchInfo(available).Owners);
        Assert.Contains(EnvMan.instance.m_environments, e => e.m_name == "Tempest_Blizzard");
        // Quitting undoes each part: not ready, settings released and no patches left under the
        // plugin id.
        game.Quit();
        Assert.False(Runtime.Plugin.Ready);
        Assert.Null(Runtime.Plugin.Settings);
        Assert.Empty(Harmony.GetPatchInfo(available)?.Owners ?? []);
    }

    [Fact]
    public void SettingsFileHoldsEverySettingAndUpgradesTheOldDefault()
    {
        // The saved biome list equals an earlier default, which loading extends with DeepNorth and
        // logs.
        using var game = new GameHost("[Schedule]\nBlizzard Biomes = Meadows, BlackForest\n");
        string file = File.ReadAllText(game.SettingsPath);
        foreach (TempestSetting setting in TempestSettings.All)
        {
            Assert.Contains("[" + setting.Section + "]", file);
            Assert.Contains("\n" + setting.Key + " = ", file);
        }
        Assert.Contains("Blizzard Biomes = Meadows, BlackForest, DeepNorth", file);
        Assert.Contains(game.Lines, l => l.Contains("saved earlier default updated"));
    }

    [Fact]
    public void ScheduleRollsAnEventIntoTheWorldThatSurvivesARestart()
    {
        string root;
        // Only blizzards can roll, with chance 1 each day and no gap between events.
        using (var game = new GameHost("[Schedule]\nBlizzard Chance Per Day = 1\nMinimum Days Between Events = 0\nThunderstorm Chance Per Day = 0\n"
            + "Dense Fog Chance = 0\nAsh Storm Chance = 0\nMeteor Shower Chance = 0\n"))
        {
            root = game.Root;
            // Waits up to 180 × 10 game seconds for the start line.
            for (int i = 0; i < 180 && !game.Lines.Any(l => l.Contains("Weather event started: Blizzard")); i++) game.Wait(10);
            // The event is kept in a world global key whose text starts with "t1;".
            Assert.True(ZoneSystem.instance.GetGlobalKey("mw.tempest.event", out string record));
            Assert.StartsWith("t1;", record);
            game.Quit();
            // A new host on the same root reloads that world and still reports the blizzard in its
            // Warning phase.
            using var again = new GameHost(root: root);
            again.Wait(2);
            Assert.Contains(again.Console("tempest status"), l => l.StartsWith("Blizzard (Warning)"));
        }
    }

    [Fact]
    public void BlizzardSkyIsTheFreezingClone()
    {
        using var game = new GameHost(Cheats);
        game.Console("tempest blizzard now");
        game.Wait(1);
        // With "now" the blizzard sky is up within a second, and that sky freezes.
        Assert.Equal("Tempest_Blizzard", game.Environment);
        Assert.True(EnvMan.instance.GetCurrentEnvironment().m_isFreezing);
    }

    [Fact]
    public void NoticesFollowTheWindowsAndStaySilentInARaid()
    {
        using var game = new GameHost(Cheats);
        // The start notice still reaches the HUD log with the inventory open. The flag is reset in
        // finally so later steps see it closed.
        Windows.Inventory = true;
        try { game.Console("tempest blizzard now"); Assert.Contains(game.Wait(2), l => l == "[hud log] Blizzard has begun."); }
        finally { Windows.Inventory = false; }
        var home = Player.m_localPlayer.transform.position;
        // Even after moving away and stopping, the passed notice arrives within 120 s.
        GameSession.MoveTo(WorldGenerator.CentreOf(Heightmap.Biome.AshLands));
        game.Wait(1);
        game.Console("tempest stop");
        // Left before the clearing, the player is still told that the storm has passed.
        Assert.Contains(game.Wait(120), l => l.EndsWith("Blizzard has passed."));
        GameSession.MoveTo(home);
        // While a raid runs, no start notice is shown.
        RandEventSystem.instance.SetRandomEvent(new RandomEvent { m_name = "raid", m_pos = Player.m_localPlayer.transform.position });
        game.Console("tempest storm now");
        Assert.DoesNotContain(game.Wait(3), l => l.Contains("has begun"));
    }

    [Fact]
    public void WarningPlaysItsSoundOnceAndTheBadgeCountsDown()
    {
        using var game = new GameHost(Cheats);
        game.Console("tempest blizzard");
        var shown = game.Wait(5);
        // The warning sound plays once in the first 5 s and not again in the next 5, while the
        // visible badge names the blizzard.
        Assert.Single(shown, l => l.StartsWith("[sound] sfx_Frost_Start"));
        Assert.Contains(shown, l => l.Contains("Weather warning: Blizzard"));
        var badge = Cyribex.Crucible.UI.KitHudPanel.All.Single(p => p.Visible);
        Assert.StartsWith("Blizzard", badge.Describe());
        Assert.DoesNotContain(game.Wait(5), l => l.StartsWith("[sound]"));
    }

    [Fact]
    public void ConsoleCommandObeysTheCheatAndReportsTheOutcome()
    {
        using (var off = new GameHost())
        {
            // Without the cheat, the command is refused with a fixed line.
            Assert.Equal(new[] { "That cheat is turned off on this world." }, off.Console("tempest blizzard now"));
        }
        using var game = new GameHost(Cheats + "[Schedule]\nLightning Storm Chance = 0\n");
        Assert.Equal(new[] { "No weather event right now." }, game.Console("tempest status"));
        Assert.Equal(new[] { "Thunderstorm summoned." }, game.Console("tempest storm now"));
        // A second event is refused while one is under way, and stop names the event it ends.
        Assert.Contains("A weather event is already under way", game.Console("tempest fog now").Single());
        Assert.Equal(new[] { "Thunderstorm stopped." }, game.Console("tempest stop"));
    }

    [Fact]
    public void PersonalOverrideHoldsUntilResetOrAnEvent()
    {
        using var game = new GameHost(Cheats);
        // An override with freeze holds Misty, and reset clears the debug environment.
        game.Console("tempest override Misty freeze");
        game.Wait(1);
        Assert.Equal("Misty", game.Environment);
        game.Console("tempest override reset");
        Assert.Equal("", EnvMan.instance.m_debugEnv);
        game.Console("tempest override Misty");
        // A started event replaces a plain override, and a line mentioning the override is logged.
        game.Console("tempest blizzard now");
        Assert.Contains(game.Wait(2), l => l.Contains("override") || l.Contains("Override"));
        Assert.Equal("Tempest_Blizzard", game.Environment);
    }
}
