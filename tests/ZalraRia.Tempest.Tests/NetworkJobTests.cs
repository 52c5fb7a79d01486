/*
 * Tests that run the example host as separate dotnet processes, one server and one or more clients
 * joined by port. The tests drive each process by writing console lines to its standard input and
 * assert on its output lines with regular expressions. HostProcess gives each process its own
 * temporary root holding a settings file and an optional admin list. It collects output lines as
 * they arrive on a background reader and kills and deletes everything on dispose. A client's port
 * comes from the server's own listening line, so clients can only start after Port returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ZalraRia.Tempest.Tests;

/// <summary>A server and its clients are separate game processes: the example host, started as
/// the README says.</summary>
public class NetworkJobTests
{
    sealed class HostProcess : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Filled by the output-reader thread and read by the test thread, so every access locks
        /// it.
        /// </summary>
        readonly List<string> lines = new();
        /// <summary>
        /// A fresh GUID per instance keeps concurrent hosts from sharing config or admin files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "tempest-net-" + Guid.NewGuid().ToString("N"));

        public HostProcess(string settings, string args, string admins = null)
        {
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "com.cyribex.tempest.cfg"), settings);
            if (admins != null) File.WriteAllText(Path.Combine(Root, "adminlist.txt"), admins);
            // The host's directory is found by rewriting this test assembly's path, swapping the
            // test project's path segment for "example" and any leftover test project name for
            // "Tempest.Example", so both projects must build into mirrored folders.
            string host = AppContext.BaseDirectory.Replace(Path.Combine("tests", "ZalraRia.Tempest.Tests"), "example").Replace("ZalraRia.Tempest.Tests", "Tempest.Example");
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(host, "Tempest.Example.dll") + "\" --dir \"" + Root + "\" " + args)
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            process = Process.Start(start);
            // A null Data marks the end of the stream; skipping it keeps nulls out of lines, which
            // Regex.IsMatch would reject.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        public void Send(string line) => process.StandardInput.WriteLine(line);

        /// <summary>
        /// Polls every 100 ms and returns the first matching line seen since the start, so waiting
        /// twice for one pattern returns the same earlier line at once.
        /// </summary>
        public string WaitFor(string pattern, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                lock (lines) { string found = lines.FirstOrDefault(l => Regex.IsMatch(l, pattern)); if (found != null) return found; }
                System.Threading.Thread.Sleep(100);
            }
            // Holding the lock while joining dumps a consistent snapshot of everything printed
            // before the timeout.
            lock (lines) throw new Xunit.Sdk.XunitException("No line matching " + pattern + " in:\n" + string.Join("\n", lines));
        }

        public int Count(string pattern) { lock (lines) return lines.Count(l => Regex.IsMatch(l, pattern)); }

        /// <summary>
        /// Blocks until the server prints its listening line, then parses the text after the last
        /// colon, so that line must end in ":port".
        /// </summary>
        public int Port => int.Parse(WaitFor(@"^\[net\] listening on").Split(':').Last());

        public void Dispose()
        {
            // Asks the host to quit, then kills its whole process tree if it is still running
            // after 10 s; InvalidOperationException is swallowed for a process that has already
            // gone.
            try { Send("quit"); process.StandardInput.Close(); if (!process.WaitForExit(10000)) process.Kill(true); }
            catch (InvalidOperationException) { }
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    const string Cheats = "[Cheats]\nWeather Commands = true\n";

    [Fact]
    public void ClientCommandsRunOnTheServerForItsAdminsOnlyAndItsStrikesLandThere()
    {
        // Only Alice is in the server's admin list, so Bob's identical command must be refused.
        using var server = new HostProcess(Cheats + "[Effects]\nStrikes Per Minute = 30\n", "--dedicated 0", "Alice\n");
        int port = server.Port;
        // Bob's inner using disconnects him before Alice connects.
        using (var bob = new HostProcess(Cheats, "--connect " + port + " --name Bob"))
        {
            bob.WaitFor(@"^\[world\] .*Client");
            bob.Send("wait 2");
            bob.Send("tempest blizzard now");
            bob.WaitFor(@"^\[console\] Only server admins can do that\.");
        }
        using var alice = new HostProcess(Cheats, "--connect " + port + " --name Alice");
        alice.WaitFor(@"^\[world\] .*Client");
        alice.Send("wait 2");
        alice.Send("tempest storm now lightning");
        alice.WaitFor(@"^\[console\] Lightning storm summoned\.");
        // The server logging the command with a numeric sender shows it ran on the server rather
        // than on the client.
        server.WaitFor(@"Weather command from \d+: Storm now lightning");
        alice.WaitFor(@"^\[env\] Tempest_LightningStorm");
        alice.WaitFor(@"^\[aoe\] lightningAOE at .*: 40 lightning");
        alice.Send("tempest stop");
        alice.WaitFor(@"^\[console\] Lightning storm stopped\.");
    }

    [Fact]
    public void ClientSeesTheServersEventAndSettingsOrIsToldWhyTempestIsOff()
    {
        using var server = new HostProcess(Cheats + "[Effects]\nBlizzard Freezing = Cold\n", "--server 0");
        // The client's own Freezing setting differs, so the "(cold)" line below proves the
        // server's setting is the one applied.
        using var client = new HostProcess("[Effects]\nBlizzard Freezing = Freezing\n", "--connect " + server.Port);
        client.WaitFor(@"^\[world\] .*Client");
        server.WaitFor(@"^\[net\] Player joined");
        server.Send("tempest blizzard now");
        client.WaitFor(@"^\[env\] Tempest_Blizzard \(cold\)");
        client.WaitFor(@"Blizzard has begun\.");

        using var bare = new HostProcess("", "--dedicated 0 --no-tempest");
        using var lonely = new HostProcess("", "--connect " + bare.Port);
        lonely.WaitFor(@"^\[centre\] Tempest is off: this server runs Crucible without Tempest\.");
        lonely.Send("wait 3");
        lonely.Send("tempest status");
        lonely.WaitFor(@"^\[console\] Tempest is not active right now\.");
        // The off notice must appear exactly once, even after the status command.
        Assert.Equal(1, lonely.Count(@"^\[centre\] Tempest is off"));
    }
}
