/*
 * Checks the English localization catalog against the code's text keys. It walks up from the test
 * binary's folder to the one holding Tempest.sln and reads the runtime's en.json as a flat string
 * map. Each key in TempestTextKeys.All must have a text whose placeholders match the argument
 * count the key declares. The keys the code composes at run time must also be present: each event
 * kind plain and with the true flag, phase and badge keys for three phases, one notice per module,
 * and the remote-command refusals.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;
using ZalraRia.Tempest.Commands;
using ZalraRia.Tempest.Events;
using ZalraRia.Tempest.Integration;
using ZalraRia.Tempest.Localization;

namespace ZalraRia.Tempest.Tests;

public class CatalogTests
{
    [Fact]
    public void EnglishCatalogHasEveryKeyWithItsArguments()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Tempest.sln"))) dir = dir.Parent;
        string path = Path.Combine(dir.FullName, "ZalraRia.Tempest.Runtime", "localization", "en.json");
        var texts = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(path));

        foreach (TextKey key in TempestTextKeys.All)
        {
            Assert.True(texts.TryGetValue(key.Key, out string text), "missing " + key.Key);
            // {n} or {n,align:format}; doubled braces are literal.
            int highest = Regex.Matches(text.Replace("{{", "").Replace("}}", ""), @"\{(\d+)[^{}]*\}")
                .Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(-1).Max();
            // The count comes from the highest placeholder index, not from how many placeholders
            // appear. For example, {0} and {2,5:F1} give a highest of 2, so the key must take 3
            // arguments. A text with no placeholders gives -1 and must take 0.
            Assert.True(highest + 1 == key.Arguments, key.Key + " takes " + key.Arguments + " arguments: " + text);
        }

        // Keys the code builds rather than spells out; the runtime uses no literal key outside All.
        string[] runtimeOnly = { };
        var built = EventKinds.All.SelectMany(k => new[] { TempestTextKeys.Kind(k), TempestTextKeys.Kind(k, true) })
            .Concat(new[] { EventPhase.Warning, EventPhase.Active, EventPhase.Clearing }
                .SelectMany(p => new[] { TempestTextKeys.Phase(p), TempestTextKeys.BadgeEta(p) }))
            .Concat(Enum.GetValues<TempestModule>().Select(StepAsideNotice.KeyOf))
            .Concat(new[] { RemoteCommand.Inactive, RemoteCommand.CheatOff, RemoteCommand.NotAdmin,
                RemoteCommand.MischiefDenied, RemoteCommand.HandlerFailed }.Select(RemoteCommand.TextKey));
        foreach (string key in built.Concat(runtimeOnly))
            Assert.True(texts.ContainsKey(key), "missing " + key);
    }
}
