/*
 * Tests that start the plugin in an in-process GameHost and watch what the game spawns through the
 * static UnityEngine.Object.OnSpawned hook. The hook records strike AOE positions, fire positions,
 * and strikes landing within 1 m of the player. onFlash lets a test react to each lightning flash
 * before its strike lands, either by walking onto it through Chase or by placing pieces there.
 * Each test sets config text, places pieces, issues console commands, then waits a set number of
 * seconds and asserts on the returned lines and recorded spawns. Dispose clears the static hook so
 * one test's lists never receive another's spawns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ZalraRia.Tempest.Tests;

/// <summary>Strikes, fires and hazards through the plugin in the stand-in world. Strikes
/// follow the event's random plan, so each test waits long enough and asserts what must hold.</summary>
public class StrikeJobTests : IDisposable
{
    /// <summary>
    /// A zero storm chance means only console commands start storms, and the trailing [Effects]
    /// header lets each test append effect keys directly.
    /// </summary>
    const string Cheats = "[Cheats]\nWeather Commands = true\n[Schedule]\nLightning Storm Chance = 0\n[Effects]\n";
    readonly List<Vector3> strikes = new(), fires = new();
    Action<Vector3> onFlash;
    int onPlayer;
    /// <summary>
    /// Time until which Chase ignores new flashes.
    /// </summary>
    float busy;

    public StrikeJobTests() => UnityEngine.Object.OnSpawned = made =>
    {
        if (made.name == "fx_Lightning(Clone)") onFlash?.Invoke(made.transform.position);
        if (made.name == "lightningAOE(Clone)") strikes.Add(made.transform.position);
        // Uses the player's position at spawn time, so a strike counts only if the player is
        // standing on it then.
        if (made.name == "lightningAOE(Clone)" && Flat(made.transform.position, Here) < 1f) onPlayer++;
        if (made.name.StartsWith("fire_")) fires.Add(made.transform.position);
    };

    public void Dispose() => UnityEngine.Object.OnSpawned = null;

    /// <summary>
    /// Horizontal distance that ignores height; for example, (0,5,0) and (3,0,4) are 5 apart.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
    static Vector3 At(float x, float z) => new Vector3(x, 0f, z);
    static Vector3 Here => Player.m_localPlayer.transform.position;

    /// <summary>Walks onto a flash and waits there for its strike.</summary>
    void Chase(Vector3 at)
    {
        if (Time.time < busy) return;
        // Allows at most one move every 1.5 s, so the player stays on a flash long enough for its
        // strike instead of jumping to each new flash.
        busy = Time.time + 1.5f;
        GameSession.MoveTo(at);
    }

    [Fact]
    public void StrikesMissBasesSpareThePlayerAndMeteorsHitBlunt()
    {
        using var game = new GameHost(Cheats + "Strikes Per Minute = 6\nLightning Storm Strike Multiplier = 5\nStrike Damage = 33\n"
            + "Strike Hurts Players = false\nStorm Hazards Affect Players = false\n");
        GameSession.Place("guard_stone", At(60, 0));
        GameSession.Place("piece_workbench", At(-50, 0));
        GameSession.Place("wood_wall", At(0, 50));
        game.Console("tempest lightning now");
        var shown = game.Wait(62);
        // 6 a minute times 5, less the third or so of the ring around the player that is spared.
        Assert.True(strikes.Count >= 10, strikes.Count + " strikes");
        // Each strike must stay outside the guard stone's 32 m and 20 m from the workbench and
        // wall.
        Assert.All(strikes, s => Assert.True(Flat(s, At(60, 0)) > 32f && Flat(s, At(-50, 0)) > 20f && Flat(s, At(0, 50)) > 20f, "struck at " + s));
        Assert.Contains(shown, l => l.StartsWith("[aoe] lightningAOE") && l.EndsWith(": 33 lightning within 6 m"));

        onFlash = Chase;
        shown = game.Wait(20);
        // The player was hit at least once, yet with Strike Hurts Players false no damage line may
        // appear.
        Assert.True(onPlayer > 0);
        Assert.DoesNotContain(shown, l => l.StartsWith("[damage] Player"));

        onFlash = null;
        game.Console("tempest stop");
        game.Wait(61);
        GameSession.MoveTo(WorldGenerator.CentreOf(Heightmap.Biome.Plains));
        game.Console("tempest meteorshower now");
        shown = game.Wait(62);
        Assert.True(shown.Any(l => l.StartsWith("[aoe] lightningAOE") && l.EndsWith(": 33 blunt within 6 m")), string.Join("\n", shown));
        Assert.Contains(shown, l => l.StartsWith("[sound] fx_goblinking_meteor_hit"));
        // Meteors deal blunt damage with the meteor sound, and nothing from lightning may show.
        Assert.DoesNotContain(shown, l => l.Contains("sfx_lightning_hit") || l.Contains(" lightning within"));
    }

    [Fact]
    public void DryStrikeSetsATreeAlightButNothingInsideAWard()
    {
        using var game = new GameHost(Cheats + "Strikes Per Minute = 30\nStrike Starts Fires = true\n");
        Vector3? ward = null;
        onFlash = at =>
        {
            // The first flash gets a ward placed exactly on it, and every flash gets a tree 2 m
            // east of it.
            if (ward == null) GameSession.Place("guard_stone", (ward = at).Value);
            GameSession.Place("Beech1", at + At(2, 0));
        };
        game.Console("tempest lightning now");
        game.Wait(30);
        // A strike at the ward's centre shows that wards stop fires, not strikes.
        Assert.Contains(strikes, s => Flat(s, ward.Value) < 1f);
        Assert.All(fires, f => Assert.True(Flat(f, ward.Value) > 31.9f, "fire at " + f));
        Assert.Contains(game.Lines, l => l.StartsWith("[fire] fire_house burning on Beech1"));
    }

    [Fact]
    public void StrikesShockAPlayerInReachAndAshBurnsOnlyInTheOpen()
    {
        using var game = new GameHost(Cheats + "Strikes Per Minute = 30\nStrike Hurts Players = false\nStorm Hazard Damage = 7\n");
        onFlash = Chase;
        game.Console("tempest storm now");
        var shown = game.Wait(20);
        Assert.Contains("[status] Player +Lightning", shown);
        Assert.Contains(shown, l => l.StartsWith("[damage] Player took 7 lightning"));
        game.Console("tempest stop");
        Assert.Contains("[status] Player -Lightning", game.Wait(2));

        onFlash = null;
        game.Wait(60);
        GameSession.MoveTo(WorldGenerator.CentreOf(Heightmap.Biome.AshLands));
        game.Console("tempest ashstorm now");
        shown = game.Wait(12);
        // With the player in the open, exactly three ash hits of 7 fire land in 12 s.
        Assert.Equal(3, shown.Count(l => l.StartsWith("[damage] Player took 7 fire")));
        Assert.Contains("[status] Player +Burning", shown);
        // A roof over the player must stop every further hazard hit.
        GameSession.Place("wood_roof", Here);
        Assert.DoesNotContain(game.Wait(12), l => l.StartsWith("[damage] Player"));
        game.Console("tempest stop");
        Assert.Contains("[status] Player -Burning", game.Wait(2));

        // Burning from another source outlasts the ash that found it.
        game.Wait(60);
        // Moves 40 m away so the roof no longer covers the player.
        GameSession.MoveTo(Here + At(40, 0));
        Player.m_localPlayer.GetSEMan().AddStatusEffect(SEMan.s_statusEffectBurning);
        game.Console("tempest ashstorm now");
        Assert.Contains(game.Wait(6), l => l.StartsWith("[damage] Player took 7 fire"));
        game.Console("tempest stop");
        // Burning added by another source must survive the stop, unlike the earlier Burning the
        // ash itself caused.
        Assert.DoesNotContain("[status] Player -Burning", game.Wait(2));
    }
}
