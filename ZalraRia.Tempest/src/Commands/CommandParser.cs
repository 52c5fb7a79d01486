using ZalraRia.Tempest.Events;
using System;
using System.Linq;

namespace ZalraRia.Tempest.Commands;

/// <summary>The result of reading <c>tempest</c> arguments.</summary>
public sealed class ParsedCommand
{
    /// <summary>
    /// Only Parse builds these. Every flag the caller leaves out defaults to false or null, so
    /// help, status and stop carry no options.
    /// </summary>
    internal ParsedCommand(CommandVerb verb, bool now = false, string environment = null, bool freeze = false, bool dry = false)
    {
        Dry = dry;
        Verb = verb;
        Now = now;
        Environment = environment;
        Freeze = freeze;
    }

    /// <summary>The verb.</summary>
    public CommandVerb Verb { get; }
    /// <summary>The event kind a summoning verb asks for; null for every other verb.</summary>
    public EventKind? Kind => CommandParser.KindOf(Verb, Dry);
    /// <summary>True when the command asked to start now, with no warning phase.</summary>
    public bool Now { get; }
    /// <summary>True when a Lightning Storm was asked for (<c>lightning</c>, <c>lightningstorm</c>, or a thunderstorm with
    /// <c>lightning</c>/<c>dry</c>): the same storm with strikes multiplied and rain stopped. False otherwise.</summary>
    public bool Dry { get; }
    /// <summary>The requested biome or environment name (override).</summary>
    public string Environment { get; }
    /// <summary>True when the override asks for cold.</summary>
    public bool Freeze { get; }
}

/// <summary>Reads <c>tempest</c> command arguments. Intent only: permissions, safety checks and routing belong to the caller.</summary>
public static class CommandParser
{
    /// <summary>The console command name.</summary>
    public const string Name = "tempest";

    /// <summary>Splits arguments into a verb-shaped result; anything unreadable becomes help (verb <see cref="CommandVerb.Help"/>).</summary>
    public static ParsedCommand Parse(string[] args)
    {
        // Blank arguments are dropped and the rest trimmed before counting. So "tempest" with only
        // spaces counts as no arguments and gives status, not help.
        string[] tokens = (args ?? Array.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToArray();
        if (tokens.Length == 0) return new ParsedCommand(CommandVerb.Status);
        // The verb is matched in lower case, but only in the invariant culture, so the result
        // never depends on the machine's language.
        var verb = tokens[0].ToLowerInvariant();
        switch (verb)
        {
            case "status":
                return tokens.Length == 1 ? new ParsedCommand(CommandVerb.Status) : Help;
            case "stop":
                return tokens.Length == 1 ? new ParsedCommand(CommandVerb.Stop) : Help;
            case "import":
                if (tokens.Length == 1) return new ParsedCommand(CommandVerb.Import);
                // Only the exact word "apply" may follow import; any other word gives help rather
                // than a plain import.
                return tokens.Length == 2 && tokens[1].Equals("apply", StringComparison.OrdinalIgnoreCase)
                    ? new ParsedCommand(CommandVerb.ImportApply)
                    : Help;
            case "meteor":
            case "lightningstorm":
            case "lightning":
            case "fog":
            case "ash":
            case "densefog":
            case "ashstorm":
            case "meteorshower":
            case "meteors":
            {
                // Aliases are matched exactly; only "now" may follow them.
                if (tokens.Length > 2 || (tokens.Length == 2 && !tokens[1].Equals("now", StringComparison.OrdinalIgnoreCase)))
                    return Help;
                // Only "now" can make the count 2 at this point, so the count alone settles the
                // flag.
                bool now = tokens.Length == 2;
                switch (verb)
                {
                    case "lightningstorm":
                    case "lightning":
                        return new ParsedCommand(CommandVerb.Storm, now, dry: true);
                    case "fog":
                    case "densefog":
                        return new ParsedCommand(CommandVerb.DenseFog, now);
                    case "ashstorm":
                    case "ash":
                        return new ParsedCommand(CommandVerb.AshStorm, now);
                    default: // meteor, meteorshower, meteors
                        return new ParsedCommand(CommandVerb.MeteorShower, now);
                }
            }
            case "blizzard":
            case "thunderstorm":
            case "storm":
            {
                // "<verb> [now] [dry|lightning]": for "thunderstorm" and "storm", "dry" or "lightning" asks for a Lightning Storm;
                // "blizzard" reads only "now". Any other or repeated word gives help.
                bool thunderstorm = verb != "blizzard";
                bool now = false;
                bool dry = false;
                // Each flag may appear once and the two may come in either order. For example
                // "storm dry now" is a Lightning Storm now, but "storm now now" gives help.
                foreach (string token in tokens.Skip(1))
                {
                    if (token.Equals("now", StringComparison.OrdinalIgnoreCase) && !now) { now = true; continue; }
                    if (thunderstorm && (token.Equals("lightning", StringComparison.OrdinalIgnoreCase) || token.Equals("dry", StringComparison.OrdinalIgnoreCase)) && !dry)
                    { dry = true; continue; }
                    return Help;
                }
                return new ParsedCommand(thunderstorm ? CommandVerb.Storm : CommandVerb.Blizzard, now, dry: dry);
            }
            // "reset" is checked first, so it can never be read as an environment name.
            case "override":
                if (tokens.Length == 2 && tokens[1].Equals("reset", StringComparison.OrdinalIgnoreCase))
                    return new ParsedCommand(CommandVerb.OverrideReset);
                if (tokens.Length < 2 || tokens.Length > 3 || (tokens.Length == 3 && !tokens[2].Equals("freeze", StringComparison.OrdinalIgnoreCase)))
                    return Help;
                // The environment name is kept as typed. Its case and whether it exists are for
                // the caller to check.
                return new ParsedCommand(CommandVerb.Override, environment: tokens[1], freeze: tokens.Length == 3);
            default:
                return Help;
        }
    }

    /// <summary>
    /// A property, not a field, so each call builds a new result and no instance is shared.
    /// </summary>
    private static ParsedCommand Help => new(CommandVerb.Help);

    /// <summary>True for every verb that asks for a weather event to start now.</summary>
    public static bool Summons(CommandVerb verb) => KindOf(verb, false).HasValue;

    /// <summary>The event kind a summoning verb asks for; null for every other verb. <see cref="CommandVerb.Storm"/> without <paramref name="dry"/>
    /// is a plain thunderstorm; with it, a Lightning Storm — the same storm, except rain stops and strikes are multiplied.</summary>
    public static EventKind? KindOf(CommandVerb verb, bool dry)
    {
        // Any verb not listed, including Stop, Override and Help, maps to null, which is what
        // makes Summons false for it.
        switch (verb)
        {
            case CommandVerb.Blizzard: return EventKind.Blizzard;
            // Passing false means a plain thunderstorm. Summons relies on that, since every listed
            // verb maps to some kind whatever the dry flag is.
            case CommandVerb.Storm: return dry ? EventKind.LightningStorm : EventKind.Thunderstorm;
            case CommandVerb.DenseFog: return EventKind.DenseFog;
            case CommandVerb.AshStorm: return EventKind.AshStorm;
            case CommandVerb.MeteorShower: return EventKind.MeteorShower;
            default: return null;
        }
    }
}
