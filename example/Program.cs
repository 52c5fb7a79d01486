// The example host: does the game's part for Tempest from a terminal. It loads the plugins in the
// loader stand-in, opens a world and reads host lines from standard input; everything shown goes
// to standard output, a line each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Tempest.Example;

public static class Program
{
    const string Usage = "usage: Tempest.Example [--world NAME] [--dir GAMEFOLDER] [--mods NAME,NAME...]"
        + " [--server PORT | --dedicated PORT | --connect PORT] [--name PLAYER] [--no-tempest] [--no-crucible]";

    /// <summary>The other mods the loader can be told to load, by the name given to --mods.</summary>
    static readonly Dictionary<string, Type> Mods = new(StringComparer.OrdinalIgnoreCase)
    {
        ["wildweather"] = typeof(Mods.WildWeather), ["nofogbruh"] = typeof(Mods.NoFogBruh), ["admintool"] = typeof(Mods.AdminTool),
        ["cairn"] = typeof(Mods.Cairn), ["seasons"] = typeof(Mods.Solstice),
    };

    public static int Main(string[] args)
    {
        // The defaults are world "Tempest", a game folder "run" under the current directory and
        // player "Player". The session is single player with port 0 until a network flag is given.
        string world = "Tempest", dir = Path.Combine(Directory.GetCurrentDirectory(), "run"), playerName = "Player";
        var mods = new List<Type>();
        var role = GameRole.SinglePlayer;
        int port = 0;
        bool tempest = true, crucible = true;
        for (int i = 0; i < args.Length; i++)
        {
            // The value is the argument after the flag, or null when the flag comes last. Each
            // case that uses it steps past it with i++, so "--world Foo --name Bar" reads both
            // pairs. Flags that take no value (--no-tempest, --no-crucible) do not skip.
            string value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--world": world = value; i++; break;
                case "--dir": dir = Path.GetFullPath(value); i++; break;
                case "--mods":
                    // Names are split on commas with empty entries dropped, so "cairn,,seasons"
                    // gives two mods. The lookup ignores case, so "Cairn" works. A --mods with no
                    // value adds nothing.
                    foreach (string name in (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // The first unknown name ends the program with exit code 2 before any
                        // plugin is loaded. The error lists every known name.
                        if (!Mods.TryGetValue(name, out Type mod)) { System.Console.Error.WriteLine("unknown mod " + name + "; known: " + string.Join(", ", Mods.Keys)); return 2; }
                        mods.Add(mod);
                    }
                    i++;
                    break;
                // --server, --dedicated and --connect each overwrite both role and port, so the
                // last of them on the command line wins.
                case "--server": role = GameRole.ListenServer; port = int.Parse(value, CultureInfo.InvariantCulture); i++; break;
                case "--dedicated": role = GameRole.DedicatedServer; port = int.Parse(value, CultureInfo.InvariantCulture); i++; break;
                case "--connect": role = GameRole.Client; port = int.Parse(value, CultureInfo.InvariantCulture); i++; break;
                case "--name": playerName = value; i++; break;
                case "--no-tempest": tempest = false; break;
                case "--no-crucible": crucible = false; break;
                // Any unrecognised argument prints the usage to standard error and exits with code
                // 2, the same code as an unknown mod.
                default: System.Console.Error.WriteLine(Usage); return 2;
            }
        }
        // Each line is flushed as soon as it is written. A program reading this process through a
        // pipe therefore sees every line at once, not when the output buffer fills.
        GameOutput.Sink = line => { System.Console.Out.WriteLine(line); System.Console.Out.Flush(); };
        // Jotunn.Main is always loaded. Crucible and its UI plugin are dropped by --no-crucible.
        // Tempest's runtime needs both flags left on, so --no-crucible also drops Tempest.
        var plugins = new List<Type> { typeof(Jotunn.Main) };
        if (crucible) plugins.AddRange(new[] { typeof(ZalraRia.Cyribex.Crucible.Plugin), typeof(ZalraRia.Cyribex.Crucible.UI.CrucibleUiPlugin) });
        if (crucible && tempest) plugins.Add(typeof(ZalraRia.Tempest.Runtime.Plugin));
        // The chosen --mods types follow the plugins, in the order they were named.
        GameSession.Load(dir, plugins.Concat(mods), role == GameRole.DedicatedServer);
        GameSession.Open(world, role, port, playerName);
        // Single player advances game time only through wait lines. The network roles run frames
        // continuously so their peers keep being answered.
        if (role == GameRole.SinglePlayer) ReadLines();
        else RunLive();
        // Quit is reached in both modes when input ends or a quit line is read.
        GameSession.Quit();
        return 0;
    }

    /// <summary>Single player: game time passes only when a line says so.</summary>
    static void ReadLines()
    {
        string line;
        while ((line = System.Console.In.ReadLine()) != null)
        {
            // Input ends at end of stream or at the first line for which Run returns false.
            if (!Run(line.Trim())) break;
        }
    }

    /// <summary>A server or client runs in real time, ten frames a second, so its peers are
    /// answered while it waits for input; `wait N` lets N seconds pass before the next line.</summary>
    static void RunLive()
    {
        // A background thread copies standard input into this queue, so the frame loop never
        // blocks on a read. IsBackground keeps that thread from holding the process open while it
        // is still waiting in ReadLine.
        var lines = new System.Collections.Concurrent.BlockingCollection<string>();
        new System.Threading.Thread(() =>
        {
            string read;
            while ((read = System.Console.In.ReadLine()) != null) lines.Add(read);
            // Marking the queue complete at end of input lets IsCompleted turn true once every
            // queued line has been taken.
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // next is when the next frame is due and until is when input may be read again, both in
        // seconds since the clock started.
        double next = 0, until = 0;
        while (true)
        {
            // Lines are taken only after any wait has run out. Each handled line loops straight
            // back, so queued lines run one after another with no frame between them.
            if (clock.Elapsed.TotalSeconds >= until && lines.TryTake(out string line))
            {
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Only a lowercase "wait" is caught here. It holds input back in real time while
                // frames keep running; for example, "wait 2.5" at 10 s blocks input until 12.5 s.
                // The count defaults to 1 second. Other casings fall through to Run's wait case.
                if (words.Length > 0 && words[0] == "wait") until = clock.Elapsed.TotalSeconds + Number(words, 1, 1);
                else if (!Run(line.Trim())) return;
                continue;
            }
            // The loop ends only when input is finished, the queue is drained and any pending wait
            // has passed.
            if (lines.IsCompleted && clock.Elapsed.TotalSeconds >= until) return;
            // Frames are due on a fixed grid of multiples of FrameSeconds counted from the start.
            // When handling runs late, sleep comes out zero or negative and is skipped, so frames
            // run back to back until the grid is caught up.
            next += GameSession.FrameSeconds;
            double sleep = next - clock.Elapsed.TotalSeconds;
            if (sleep > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(sleep));
            // Each frame advances the game by exactly FrameSeconds, whatever time really passed.
            UnityEngine.Frames.Run(GameSession.FrameSeconds);
        }
    }

    /// <summary>One host line; false to quit.</summary>
    public static bool Run(string line)
    {
        // Empty entries are dropped, so repeated spaces between words do no harm.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and lines starting with '#' are skipped, and reading goes on.
        if (words.Length == 0 || words[0].StartsWith('#')) return true;
        // This is null when there is no local player, for example on a dedicated server. The cases
        // that use it check for null first.
        Player player = Player.m_localPlayer;
        // The command word ignores case, but arguments such as "open" or "start" are compared
        // exactly.
        switch (words[0].ToLowerInvariant())
        {
            case "quit":
                return false;
            case "wait":
                GameSession.Wait(Number(words, 1, 1));
                break;
            case "biome":
                // The biome name is parsed ignoring case. None or an unparsable name prints the
                // choices from WorldGenerator.Strips instead of moving.
                if (words.Length < 2 || !Enum.TryParse(words[1], true, out Heightmap.Biome biome) || biome == Heightmap.Biome.None) { Say("biome: one of " + string.Join(", ", WorldGenerator.Strips)); break; }
                GameSession.MoveTo(WorldGenerator.CentreOf(biome));
                break;
            case "goto":
                // The order is X, Z, then the optional Y, mapped to Vector3(x, y, z). Missing or
                // unreadable numbers become 0, so "goto 100 -50" moves to (100, 0, -50).
                GameSession.MoveTo(new Vector3(Number(words, 1, 0), Number(words, 3, 0), Number(words, 2, 0)));
                break;
            case "hud":
                var shown = ZalraRia.Cyribex.Crucible.UI.KitHudPanel.All.Where(p => p.Visible).ToList();
                if (shown.Count == 0) Say("[hud] nothing shown");
                foreach (var panel in shown) Say("[hud] " + panel.Id + ": " + panel.Describe());
                break;
            case "reload":
                // Rereads the Tempest plugin's BepInEx settings file from disk, so edits made
                // while the game runs take effect. The lookup is by Tempest's Guid.
                Chainloader.PluginInfos[ZalraRia.Tempest.Runtime.Plugin.Guid].Instance.Config.Reload();
                Say("[host] settings file reloaded");
                break;
            case "env":
                // The debug and forced environments are added only when they are set.
                Say("[env] now " + (EnvMan.instance?.GetCurrentEnvironment()?.m_name ?? "none")
                    + (string.IsNullOrEmpty(EnvMan.instance?.m_debugEnv) ? "" : ", debug " + EnvMan.instance.m_debugEnv)
                    + (string.IsNullOrEmpty(EnvMan.instance?.m_forceEnv) ? "" : ", forced " + EnvMan.instance.m_forceEnv));
                break;
            case "weathers":
                if (EnvMan.instance == null || player == null) { Say("[env] no weather here"); break; }
                // Lists the weighted environment choices for the biome the player stands in. A
                // null list prints as empty.
                Say("[env] choices in " + player.GetCurrentBiome() + ": " + string.Join(", ", (EnvMan.instance.GetAvailableEnvironments(new BiomeSector(player.GetCurrentBiome())) ?? new List<EnvEntry>())
                    .Select(e => e.m_environment + " " + e.m_weight.ToString("0.##", CultureInfo.InvariantCulture))));
                break;
            case "force":
                // The rest of the line, joined with single spaces, is the name, so names
                // containing spaces work. A bare "force" passes an empty string.
                EnvMan.instance?.SetForceEnvironment(words.Length > 1 ? string.Join(" ", words.Skip(1)) : "");
                break;
            case "debugenv":
                if (EnvMan.instance == null) break;
                EnvMan.instance.m_debugEnv = words.Length > 1 ? string.Join(" ", words.Skip(1)) : "";
                Say("[host] debug environment " + (EnvMan.instance.m_debugEnv.Length == 0 ? "off" : EnvMan.instance.m_debugEnv));
                break;
            case "season":
                // A missing or unreadable number passes -1. The help text is printed whenever
                // SetSeason returns false.
                int season = (int)Number(words, 1, -1);
                Say(global::Mods.Solstice.SetSeason(season) ? "[host] season set to " + season : "[host] season 0-3 (spring, summer, fall, winter), with --mods seasons");
                break;
            case "window":
                // Anything but exactly "open" closes the window; "window Open" closes it too.
                Windows.Inventory = words.Length > 1 && words[1] == "open";
                Say("[host] inventory window " + (Windows.Inventory ? "open" : "closed"));
                break;
            case "raid":
                // Only "raid start" with a local player starts a raid, placed at the player's
                // position. Every other form passes null. The player check comes first because the
                // event reads player.transform.
                bool start = words.Length > 1 && words[1] == "start" && player != null;
                RandEventSystem.instance?.SetRandomEvent(start ? new RandomEvent { m_name = "army_eikthyr", m_pos = player.transform.position } : null);
                break;
            case "player":
                if (player == null) { Say("[player] none"); break; }
                Say("[player] at " + player.transform.position + " in " + player.GetCurrentBiome() + ", health " + player.m_health.ToString("0.#", CultureInfo.InvariantCulture)
                    + ", effects: " + (player.GetSEMan().Effects.Count == 0 ? "none" : string.Join(", ", player.GetSEMan().Effects)));
                break;
            case "capability":
                Capability(words.Length > 1 ? words[1] : "");
                break;
            case "place":
                // Each short name maps to a prefab name. An unknown or missing name gives null and
                // prints the usage.
                string prefab = words.Length < 2 ? null : words[1] switch
                {
                    "ward" => "guard_stone", "base" => "piece_workbench", "piece" => "wood_wall", "tree" => "Beech1", "roof" => "wood_roof", _ => null,
                };
                if (prefab == null || player == null) { Say("[host] place ward|base|piece|tree|roof [DX DZ], near the player"); break; }
                // DX and DZ offset x and z and height is kept. A player at (10, 5, 20) with "place
                // ward 3 -2" places at (13, 5, 18).
                Vector3 at = player.transform.position + new Vector3(Number(words, 2, 0), 0f, Number(words, 3, 0));
                // A null result from Place is reported as the prefab not being in the scene.
                Say(GameSession.Place(prefab, at) != null ? "[host] placed " + prefab + " at " + at : "[host] no " + prefab + " in the scene");
                break;
            case "help":
                Say("[host] tempest ... | wait SECONDS | biome NAME | goto X Z [Y] | hud | reload | env | weathers | force ENV | debugenv ENV | season N | window open|close | raid start|stop | player | place ward|base|piece|tree|roof [DX DZ] | capability ID | quit");
                break;
            default:
                // Any other line goes to the game's console in full, with its case kept.
                if (global::Console.instance != null) global::Console.instance.TryRunCommand(line);
                else Say("[host] no console on this process");
                break;
        }
        return true;
    }

    /// <summary>
    /// Returns the fallback when the index is past the end or the word is not an invariant-culture
    /// float. "1.5" reads, but "1,5" does not.
    /// </summary>
    static float Number(string[] words, int index, float fallback) =>
        index < words.Length && float.TryParse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;

    static void Say(string text) => GameOutput.Line(text);

    /// <summary>Resolves a capability by id through Crucible, as another mod reads it, with the types
    /// Tempest offers, and prints its value: a line each (a line for each diagnostics line).</summary>
    static void Capability(string id)
    {
        // This is null when Crucible's plugin has not started, for example under --no-crucible.
        var capabilities = ZalraRia.Cyribex.Crucible.Plugin.Services?.Capabilities;
        var version = new Version(1, 0);
        // The three shapes are tried in order: six fields, six fields plus a token, then a list of
        // lines. The first that resolves is printed, and a capability of any other type is
        // reported as not offered.
        if (capabilities == null) Say("[capability] no Crucible on this process");
        else if (capabilities.TryResolve(id, version, out Func<Tuple<int, int, float, int, bool, int>> view))
        {
            var v = view();
            Say("[capability] " + id + ": " + Fields(v.Item1, v.Item2, v.Item3, v.Item4, v.Item5, v.Item6));
        }
        else if (capabilities.TryResolve(id, version, out Func<Tuple<int, int, float, int, bool, int, string>> detail))
        {
            var d = detail();
            Say("[capability] " + id + ": " + Fields(d.Item1, d.Item2, d.Item3, d.Item4, d.Item5, d.Item6) + ", token '" + d.Item7 + "'");
        }
        else if (capabilities.TryResolve(id, version, out Func<IReadOnlyList<string>> lines))
            foreach (string text in lines()) Say("[capability] " + id + ": " + text);
        else Say("[capability] " + id + ": not offered");
    }

    /// <summary>
    /// Seconds left are shown with one decimal in invariant culture, so 12.34 prints as "12.3".
    /// </summary>
    static string Fields(int kind, int phase, float secondsLeft, int biomes, bool local, int revision) =>
        "kind " + kind + ", phase " + phase + ", seconds left " + secondsLeft.ToString("0.#", CultureInfo.InvariantCulture)
        + ", biomes " + biomes + ", local " + (local ? "yes" : "no") + ", revision " + revision;
}
