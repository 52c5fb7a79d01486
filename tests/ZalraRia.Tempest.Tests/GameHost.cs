using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalraRia.Tempest.Tests;

/// <summary>The game started as the example host starts it: the loader with Crucible and Tempest,
/// a single-player world in a fresh game folder, every shown line collected.</summary>
sealed class GameHost : IDisposable
{
    public readonly List<string> Lines = new();
    public readonly string Root;

    public GameHost(string settings = "", string root = null, params Type[] mods)
    {
        Root = root ?? Path.Combine(Path.GetTempPath(), "tempest-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        if (settings.Length > 0) File.WriteAllText(SettingsPath, settings);
        GameOutput.Sink = Lines.Add;
        GameSession.Load(Root, new[]
        {
            typeof(Jotunn.Main), typeof(Cyribex.Crucible.Plugin), typeof(Cyribex.Crucible.UI.CrucibleUiPlugin), typeof(Runtime.Plugin),
        }.Concat(mods));
        GameSession.Open("Test", GameRole.SinglePlayer);
    }

    public string SettingsPath => Path.Combine(Root, "BepInEx", "config", "com.cyribex.tempest.cfg");

    /// <summary>Runs a console line and returns what it printed to the console.</summary>
    public List<string> Console(string line)
    {
        int from = Lines.Count;
        global::Console.instance.TryRunCommand(line);
        return Lines.Skip(from).Where(l => l.StartsWith("[console]") && !l.StartsWith("[console] >")).Select(l => l.Substring(10)).ToList();
    }

    /// <summary>Waits and returns the lines shown meanwhile.</summary>
    public List<string> Wait(double seconds)
    {
        int from = Lines.Count;
        GameSession.Wait(seconds);
        return Lines.Skip(from).ToList();
    }

    public string Environment => EnvMan.instance.GetCurrentEnvironment()?.m_name;

    public void Quit() => GameSession.Quit();

    public void Dispose()
    {
        if (ZNet.instance != null) GameSession.Quit();
        GameOutput.Sink = null;
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
