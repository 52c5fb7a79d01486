/*
 * Runs the weather filter, seasonal weights and the config import through the loaded plugin inside
 * a GameHost session. Each test starts the host with settings text, drives the game's environment
 * manager, console or settings file, and checks the weighted choices at the player's spot, the
 * forced and debug environments, and the files left on disk.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Xunit;

namespace ZalraRia.Tempest.Tests;

/// <summary>The weather filter, seasonal weather and the NoFogBruh import, through the plugin
/// as the loader stand-in starts it.</summary>
public class FilterJobTests
{
    /// <summary>What the game may choose from where the player stands, as "name weight".</summary>
    static List<string> Choices() =>
        EnvMan.instance.GetAvailableEnvironments(new BiomeSector(Player.m_localPlayer.GetCurrentBiome()))
            .Select(e => e.m_environment + " " + e.m_weight.ToString(CultureInfo.InvariantCulture)).ToList();

    [Fact]
    public void FilterKeepsSwitchedOffWeathersOutOfEveryPathAndReappliesOnReload()
    {
        // Rain and Swamp Rain are switched off by name, and ThunderStorm through the other list.
        using var game = new GameHost("[Weather Filter - World]\nEnable Rain Weather = false\nEnable Swamp Rain Weather = false\n"
            + "[Weather Filter - Other]\nDisabled Environments = ThunderStorm\n");
        EnvMan env = EnvMan.instance;
        Assert.Equal(new[] { "Clear 5", "Misty 1", "LightRain 1" }, Choices());
        // Forcing a blocked environment is redirected to Clear.
        env.SetForceEnvironment("Rain");
        Assert.Equal("Clear", env.m_forceEnv);
        env.SetForceEnvironment("");
        // Setting a blocked environment directly does not take hold.
        env.SetEnv(env.GetEnv("ThunderStorm"), 1f, 0f, 0f, 0f, 0f);
        Assert.NotEqual("ThunderStorm", game.Environment);
        // A blocked debug environment is cleared within a second, while an allowed one is kept.
        env.m_debugEnv = "ThunderStorm";
        game.Wait(1);
        Assert.Equal("", env.m_debugEnv);
        env.m_debugEnv = "Misty";
        game.Wait(1);
        Assert.Equal("Misty", game.Environment);
        env.m_debugEnv = "";
        // Editing the file and reloading the config reapplies the filter at once: the current sky
        // drops to Clear and Misty leaves the list.
        File.WriteAllText(game.SettingsPath, File.ReadAllText(game.SettingsPath).Replace("Enable Misty Weather = true", "Enable Misty Weather = false"));
        Chainloader.PluginInfos[Runtime.Plugin.Guid].Instance.Config.Reload();
        Assert.Equal("Clear", game.Environment);
        Assert.Equal(new[] { "Clear 5", "LightRain 1" }, Choices());
        // In the swamp only Clear is left, at weight 1.
        GameSession.MoveTo(WorldGenerator.CentreOf(Heightmap.Biome.Swamp));
        game.Wait(1);
        Assert.Equal(new[] { "Clear 1" }, Choices());
        Assert.Equal("Clear", game.Environment);
    }

    [Fact]
    public void SeasonWeightsScaleTheChoicesAndTheWarningTakesTheSeasonalVariant()
    {
        using var game = new GameHost("[Cheats]\nWeather Commands = true\n[Seasonal Weather]\nWinter Weights = Rain=0, LightRain=4\n",
            mods: typeof(Mods.Solstice));
        game.Wait(2);
        // Before the season changes, Rain is still offered.
        Assert.Contains("Rain 1", Choices());
        Assert.True(Mods.Solstice.SetSeason(3));
        game.Wait(2);
        // In season 3 every entry is its winter variant: Rain Winter is gone and LightRain Winter
        // carries weight 4.
        Assert.Equal(new[] { "Clear Winter 5", "Misty Winter 1", "LightRain Winter 4", "ThunderStorm Winter 1" }, Choices());
        // The blizzard warning sky comes out as the seasonal variant, Misty Winter.
        game.Console("tempest blizzard");
        game.Wait(1);
        Assert.Equal("Misty Winter", game.Environment);
    }

    [Fact]
    public void ImportPreviewsThenAppliesNoFogBruhOnceWithABackup()
    {
        using var game = new GameHost();
        string config = Path.GetDirectoryName(game.SettingsPath);
        Assert.Contains("Nothing to import", game.Console("tempest import").Single());
        File.WriteAllText(Path.Combine(config, "vapok.mods.nofogbruh.cfg"),
            "[Weather Events - World]\nEnable Misty Weather = false\nEnable HeavyFog Weather = false\n");
        // The preview counts one switch and one other environment and writes them to a text file
        // without touching the settings.
        Assert.StartsWith("Import from NoFogBruh: 1 weather switches and 1 other", game.Console("tempest import").Single());
        Assert.Contains("Enable Misty Weather = false", File.ReadAllText(Path.Combine(config, "Cyribex", "tempest", "import-nofogbruh.txt")));
        Assert.DoesNotContain("Enable Misty Weather = false", File.ReadAllText(game.SettingsPath));
        // Apply writes both, leaves exactly one backup of the settings file, and removes Misty
        // from the choices.
        Assert.StartsWith("Imported 2 weather settings", game.Console("tempest import apply").Single());
        string settings = File.ReadAllText(game.SettingsPath);
        Assert.Contains("Enable Misty Weather = false", settings);
        Assert.Contains("Disabled Environments = HeavyFog", settings);
        Assert.Single(Directory.GetFiles(config, "com.cyribex.tempest.cfg.*.bak"));
        Assert.DoesNotContain(Choices(), c => c.StartsWith("Misty"));
        // Once applied, a second apply finds nothing new.
        Assert.Contains("Nothing to import", game.Console("tempest import apply").Single());
    }
}
