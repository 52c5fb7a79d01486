/*
 * Binds every Tempest setting into one BepInEx config file and answers reads with each setting's
 * effective value. The private constructor binds each entry of TempestSettings.All with autosave
 * off, then saves once. Bind wraps the constructor: it logs the notes gathered while upgrading old
 * string defaults, registers the shared settings with CyribexBlockedOptions, and turns file events
 * into Changed. Get chooses the local value, the server-authoritative view or the cheat rule by
 * scope, and Rules and Filter build aggregates from those reads. Shutdown undoes the subscriptions
 * and tracking and empties the entry map, so Entry and Get throw afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Events;
using ZalraRia.Tempest.Weather;

namespace ZalraRia.Tempest.Runtime
{
    /// <summary>
    /// Tempest's single, self-contained configuration authority.
    /// Tempest owns one BepInEx ConfigFile and one schema for every
    /// setting.
    /// </summary>
    public sealed class TempestConfig
    {
        /// <summary>
        /// Passed to every CyribexConfig, CyribexAuthority and CyribexBlockedOptions call so that
        /// each one addresses Tempest's values.
        /// </summary>
        private const string Product = "com.cyribex.tempest";

        private readonly ConfigFile file;
        /// <summary>
        /// Still null while the constructor runs, because Bind assigns it only after construction;
        /// that is why upgrades are queued in upgradeNotes and why Biomes uses a null-conditional
        /// call.
        /// </summary>
        private CyribexLog log;
        /// <summary>
        /// Holds one entry per setting, keyed by the setting object and filled by BindSetting;
        /// Dictionary.Add throws if a setting appears twice in TempestSettings.All.
        /// </summary>
        private readonly Dictionary<TempestSetting, ConfigEntryBase> entries = new Dictionary<TempestSetting, ConfigEntryBase>();
        /// <summary>
        /// Keys take the form "Key=value", so a warning repeats only when a setting changes to a
        /// new string; ordinal comparison makes "Plains" and "plains" distinct keys.
        /// </summary>
        private readonly HashSet<string> droppedLogged = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// A deprecated default rewritten by <see cref="DefaultUpgrades"/> is
        /// reported once at startup instead of silently changing biome
        /// behaviour.
        /// </summary>
        private readonly List<string> upgradeNotes = new List<string>();

        private TempestConfig(ConfigFile file)
        {
            this.file = file;

            // One coalesced save for the whole schema instead of a write per
            // entry.
            var saveOnSet = file.SaveOnConfigSet;
            // The previous flag is captured so that the finally block restores it even when
            // BindSetting throws for an unsupported value type.
            file.SaveOnConfigSet = false;
            try
            {
                foreach (var setting in TempestSettings.All)
                {
                    BindSetting(setting);
                }
            }
            finally
            {
                file.SaveOnConfigSet = saveOnSet;
            }

            // This one save writes the newly created entries and any upgraded defaults, which were
            // assigned while autosave was off.
            file.Save();
        }

        public ConfigFile File => file;

        /// <summary>Fires after any bound Tempest value changes.</summary>
        public event Action Changed;

        public static TempestConfig Bind(ConfigFile file, CyribexLog log)
        {
            if (file is null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            if (log is null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            // The log is set after the constructor returns, so the upgrade notes collected during
            // binding are written just below.
            var config = new TempestConfig(file) { log = log };
            foreach (var note in config.upgradeNotes)
            {
                log.Info(note);
            }

            // Local and hidden settings are not tracked.
            foreach (var entry in config.entries.Where(p => p.Key.Scope != SettingScope.Local && !p.Key.Hidden))
            {
                // Local and hidden settings are skipped, and each remaining scope is converted
                // with Map before tracking.
                CyribexBlockedOptions.Track(Product, entry.Value, Map(entry.Key.Scope), plural: true);
            }

            // Both handlers only raise Changed; they are attached after binding, so the upgrade
            // writes made in the constructor never raise it.
            file.SettingChanged += config.OnSettingChanged;
            file.ConfigReloaded += config.OnReloaded;
            // Count reads TempestSettings.All rather than entries and leaves hidden settings out,
            // so these totals can be lower than entries.Count.
            log.Verbose(
                "Configuration bound: " + Count(SettingScope.Local).ToString() + " Local, " +
                Count(SettingScope.ServerAuthoritative).ToString() + " ServerAuthoritative, " +
                Count(SettingScope.Cheat).ToString() + " Cheat.");
            return config;
        }

        /// <summary>
        /// A one-to-one translation; any enum value outside the three named cases throws instead of
        /// falling back.
        /// </summary>
        public static ConfigScope Map(SettingScope scope)
        {
            switch (scope)
            {
                case SettingScope.Local:
                    return ConfigScope.Local;
                case SettingScope.ServerAuthoritative:
                    return ConfigScope.ServerAuthoritative;
                case SettingScope.Cheat:
                    return ConfigScope.Cheat;
                default:
                    throw new ArgumentException("Unknown scope.", nameof(scope));
            }
        }

        /// <summary>
        /// For example, a cheat in CheatCategory.World maps to ServerSettings, and a cheat in any
        /// other category maps to ClientSettings.
        /// </summary>
        public static MischiefCategory CategoryOf(TempestSetting cheat)
        {
            // Any cheat category other than World counts as a client setting.
            return TempestSettings.CategoryOf(cheat) == CheatCategory.World
                ? MischiefCategory.ServerSettings
                : MischiefCategory.ClientSettings;
        }

        public ConfigEntryBase Entry(TempestSetting setting)
        {
            // A null setting throws ArgumentNullException; a setting that was never bound, or any
            // setting after Shutdown, throws ArgumentException.
            if (!entries.TryGetValue(setting ?? throw new ArgumentNullException(nameof(setting)), out var entry))
            {
                throw new ArgumentException("Not a Tempest setting.", nameof(setting));
            }

            return entry;
        }

        /// <summary>
        /// The effective local value of any setting. Server Tempest settings
        /// use the server's own authority view.
        /// </summary>
        public T Get<T>(TempestSetting<T> setting)
        {
            // The cast holds because BindSetting binds each setting with its own T, so a
            // TempestSetting<T> always finds a ConfigEntry<T>.
            var entry = (ConfigEntry<T>)Entry(setting);
            switch (setting.Scope)
            {
                case SettingScope.Local:
                    return setting.Normalize(entry.Value);
                case SettingScope.ServerAuthoritative:
                    // The setting's default is passed to CyribexConfig.Effective, and the result
                    // is normalized like a local value.
                    return setting.Normalize(
                        CyribexConfig.Effective(entry, Product, ConfigScope.ServerAuthoritative, setting.Default));
                case SettingScope.Cheat:
                    // Cheat values skip Normalize here; TempestCheats.Effective receives the lock
                    // state and the raw local value.
                    return TempestCheats.Effective(setting, CheatLocked(), entry.Value);
            }

            // Reached only when the scope is none of the three handled values.
            return setting.Normalize(entry.Value);
        }

        /// <summary>The effective schedule tuning as Tempest's authored aggregate.</summary>
        public ScheduleRules Rules()
        {
            var s = TempestSettings.Schedule;
            // The arguments are positional, so their order must match TempestSettings.Rules
            // exactly; each biome list goes through Biomes, which can log a warning.
            return TempestSettings.Rules(
                Get(s.Enabled), Get(s.BlizzardChance), Get(s.StormChance), Get(s.MinimumDays),
                Get(s.WarningSeconds), Get(s.ActiveMinSeconds), Get(s.ActiveMaxSeconds),
                Biomes(s.BlizzardBiomes, EventKind.Blizzard), Biomes(s.StormBiomes, EventKind.Thunderstorm),
                Get(s.DryStormChance),
                Get(s.FogChance), Biomes(s.FogBiomes, EventKind.DenseFog),
                Get(s.AshStormChance), Biomes(s.AshStormBiomes, EventKind.AshStorm),
                Get(s.MeteorShowerChance), Biomes(s.MeteorShowerBiomes, EventKind.MeteorShower));
        }

        /// <summary>
        /// One kind's configured biomes, normalized. Biomes the kind never
        /// occurs in are reported with one warning per distinct value.
        /// Only a blizzard reaches the Deep North.
        /// </summary>
        private string Biomes(TempestSetting<string> setting, EventKind kind)
        {
            // Biome lists always use the server-authoritative view, whatever scope the setting
            // declares.
            var value = CyribexConfig.Effective(
                (ConfigEntry<string>)Entry(setting), Product, ConfigScope.ServerAuthoritative, setting.Default);
            var dropped = BiomeSets.Dropped(kind, value);
            // Short-circuit evaluation records a key only when something was actually dropped, so
            // clean values never fill droppedLogged.
            if (dropped.Count > 0 && droppedLogged.Add(setting.Key + "=" + value))
            {
                log?.Warning(setting.Key + ": dropped " + string.Join(", ", dropped) +
                    ". Tempest events never occur in the Mountain or Mistlands, and only a blizzard reaches the Deep North; this kind covers only " +
                    BiomeSets.Format(BiomeSets.Allowed(kind)) + ".");
            }

            // The warning describes the raw configured text, and the caller receives the
            // normalized form.
            return setting.Normalize(value);
        }

        /// <summary>The effective direct-weather filter.</summary>
        public WeatherFilter Filter()
        {
            var f = TempestSettings.Filter;
            // Each weather switch is looked up lazily through Get when the filter queries it; the
            // season weights are computed from this same config.
            return new WeatherFilter(s => Get(f.Switches[s]), Get(f.OtherDisabled), TempestSeasons.Weights(this));
        }

        /// <summary>
        /// Decides and consumes one cheat use.
        /// </summary>
        public bool TryUseCheat(TempestSetting<bool> cheat, string label = null)
        {
            // A null argument or a non-cheat setting is rejected with ArgumentException before any
            // state is read.
            if (cheat is null || cheat.Scope != SettingScope.Cheat)
            {
                throw new ArgumentException("Expected a Tempest cheat.", nameof(cheat));
            }

            // Because of short-circuit evaluation, TryUse is called and a use is consumed only
            // when the cheat currently reads true.
            return Get(cheat) && CyribexBlockedOptions.TryUse(Product, cheat.Id, ConfigScope.Cheat, label, plural: true);
        }

        public void Shutdown()
        {
            // Detaching first stops file events from reaching a config whose entries are about to
            // be cleared.
            file.SettingChanged -= OnSettingChanged;
            file.ConfigReloaded -= OnReloaded;
            foreach (var entry in entries.Values)
            {
                CyribexBlockedOptions.Untrack(entry);
            }

            entries.Clear();
            // Dropping the subscribers means that no listener outlives the instance.
            Changed = null;
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs e) => Changed?.Invoke();
        private void OnReloaded(object sender, EventArgs e) => Changed?.Invoke();

        private static bool CheatLocked()
        {
            // The cheat counts as locked only when the authority's decision comes from a locked
            // remote source.
            return CyribexAuthority.Decide(Product, ConfigScope.Cheat).Source == ConfigValueSource.LockedRemote;
        }

        private void BindSetting(TempestSetting setting)
        {
            ConfigEntryBase entry;
            switch (setting)
            {
                case TempestSetting<bool> b:
                    // Bool and FreezeLevel settings are bound with no acceptable-value range.
                    entry = Bind(b, null);
                    break;
                case TempestSetting<int> i:
                    // Minimum and Maximum hold the setting's own type, so the casts only unbox.
                    entry = Bind(i, new AcceptableValueRange<int>((int)i.Minimum, (int)i.Maximum));
                    break;
                case TempestSetting<float> f:
                    entry = Bind(f, new AcceptableValueRange<float>((float)f.Minimum, (float)f.Maximum));
                    break;
                case TempestSetting<string> s:
                    // String settings are bound first and then passed through Upgrade, which can
                    // rewrite the stored value in place.
                    entry = Upgrade(s, Bind(s, null));
                    break;
                case TempestSetting<FreezeLevel> l:
                    entry = Bind(l, null);
                    break;
                default:
                    // Any other value type stops construction, and the finally block in the
                    // constructor restores autosave.
                    throw new NotSupportedException(setting.Id + ": unsupported value type " + setting.ValueType.Name + ".");
            }

            entries.Add(setting, entry);
        }

        /// <summary>
        /// Rewrites an entry still holding an earlier shipped default and
        /// notes any customized list that omits the Deep North.
        /// </summary>
        private BepInEx.Configuration.ConfigEntry<string> Upgrade(
            TempestSetting<string> setting,
            BepInEx.Configuration.ConfigEntry<string> entry)
        {
            // A null result means the stored value does not match an earlier default, so it is
            // left as it is.
            var upgraded = DefaultUpgrades.Upgrade(setting, entry.Value);
            if (upgraded != null)
            {
                // Autosave is off at this point; the constructor's single save persists the new
                // value.
                entry.Value = upgraded;
                upgradeNotes.Add(setting.Section + " / " + setting.Key + ": saved earlier default updated to \"" + upgraded + "\".");
            }
            else if (DefaultUpgrades.MissesDeepNorth(setting, entry.Value))
            {
                // This note is reached only when no upgrade applied, so a list the user customized
                // is never overwritten.
                upgradeNotes.Add(setting.Section + " / " + setting.Key + ": customized list kept; add DeepNorth to let blizzards reach the Deep North as a whiteout.");
            }

            return entry;
        }

        private ConfigDescription Describe(TempestSetting setting, AcceptableValueBase acceptable)
        {
            // Only non-cheat, non-hidden settings get a description built here, since the other
            // Bind paths take the raw description.
            ConfigDependency dependency = null;
            // A schedule setting does nothing while the schedule is off.
            if (!ReferenceEquals(setting, TempestSettings.Schedule.Enabled) &&
                TempestSettings.Schedule.Entries().Contains(setting))
            {
                dependency = new ConfigDependency(
                    () => Get(TempestSettings.Schedule.Enabled),
                    () => "Requires " + TempestSettings.Schedule.Enabled.Section + ": " + TempestSettings.Schedule.Enabled.Key + ".");
            }

            var hazards = TempestSettings.Effects.HazardsAffectPlayers;
            // This check runs second, so if HazardDamage were also a schedule entry, the hazard
            // dependency would replace the schedule one.
            if (ReferenceEquals(setting, TempestSettings.Effects.HazardDamage))
            {
                dependency = new ConfigDependency(
                    () => Get(hazards),
                    () => "Requires " + hazards.Section + ": " + hazards.Key + ".");
            }

            // The dependency is attached as a tag only when one applies; otherwise the description
            // has an empty tag array.
            return new ConfigDescription(setting.Description, acceptable, dependency == null ? Array.Empty<object>() : new object[] { dependency });
        }

        private ConfigEntry<T> Bind<T>(TempestSetting<T> setting, AcceptableValueBase acceptable)
        {
            // Cheats are bound with their Safe value rather than Default, and with a category
            // taken from CategoryOf.
            if (setting.Scope == SettingScope.Cheat)
            {
                return CyribexConfig.BindCheat(
                    file, setting.Section, setting.Key, setting.Safe, setting.Description,
                    CategoryOf(setting), acceptable);
            }

            if (setting.Hidden)
            {
                // Hidden settings keep the raw description, so they carry no dependency tag.
                return CyribexConfig.BindHidden(
                    file, setting.Section, setting.Key, setting.Default, setting.Description, Map(setting.Scope), acceptable);
            }

            return CyribexConfig.Bind(file, setting.Section, setting.Key, setting.Default, Describe(setting, acceptable), Map(setting.Scope));
        }

        private static int Count(SettingScope scope)
        {
            // The count covers only visible settings of the given scope.
            return TempestSettings.All.Count(s => s.Scope == scope && !s.Hidden);
        }
    }
}
