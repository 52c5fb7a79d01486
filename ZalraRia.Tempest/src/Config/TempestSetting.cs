using System;
using System.Collections.Generic;

namespace ZalraRia.Tempest.Config
{
    /// <summary>
    /// One setting's metadata with no store behind it.
    /// </summary>
    public abstract class TempestSetting
    {
        protected private TempestSetting(string section, string key, SettingScope scope, string description, IReadOnlyList<string> choices, bool hidden)
        {
            // Names must be trimmed already, so the Id built from them is exact.
            if (string.IsNullOrWhiteSpace(section) || section.Trim() != section)
            {
                throw new ArgumentException("Expected a trimmed section name.", nameof(section));
            }
            if (string.IsNullOrWhiteSpace(key) || key.Trim() != key)
            {
                throw new ArgumentException("Expected a trimmed key.", nameof(key));
            }
            if (!Enum.IsDefined(typeof(SettingScope), scope))
            {
                throw new ArgumentException("Unknown scope.", nameof(scope));
            }
            if (string.IsNullOrWhiteSpace(description))
            {
                throw new ArgumentException("Expected a description.", nameof(description));
            }
            // Every cheat is shown, so none may be marked hidden.
            if (hidden && scope == SettingScope.Cheat)
            {
                throw new ArgumentException($"{section}.{key}: a cheat cannot be hidden; cheats stay visible for review.", nameof(hidden));
            }

            Section = section;
            Key = key;
            Scope = scope;
            Description = description;
            Choices = choices ?? NoChoices;
            Hidden = hidden;
        }

        public string Section { get; }
        public string Key { get; }
        public string Id => Section + "." + Key;
        public SettingScope Scope { get; }
        public string Description { get; }

        /// <summary>
        /// Enum names, empty otherwise; how enum choices are normalized and listed.
        /// </summary>
        public IReadOnlyList<string> Choices { get; }

        public bool Hidden { get; }

        public abstract Type ValueType { get; }
        public abstract object DefaultValue { get; }

        /// <summary>
        /// A cheat's safe value, null otherwise.
        /// </summary>
        public abstract object SafeValue { get; }

        /// <summary>
        /// Null except on a number range.
        /// </summary>
        public abstract object Minimum { get; }
        public abstract object Maximum { get; }

        public abstract object NormalizeBoxed(object value);

        public override string ToString() => Id + " (" + Scope + (Hidden ? ", hidden" : "") + ")";
        /// <summary>
        /// A true or false switch; a cheat gives its safe value.
        /// </summary>
        public static TempestSetting<bool> Toggle(string section, string key, bool defaultValue, SettingScope scope, string description, bool? safe = null, bool hidden = false)
            => new TempestSetting<bool>(section, key, scope, description, defaultValue, safe, null, v => v, hidden: hidden);

        /// <summary>
        /// Stored clamped to its range.
        /// </summary>
        public static TempestSetting<int> Integer(string section, string key, int defaultValue, int min, int max, SettingScope scope, string description)
        {
            if (min > max)
            {
                throw new ArgumentException("Minimum above maximum.", nameof(min));
            }
            // Clamps; 150 in 0 to 100 is stored as 100.
            return new TempestSetting<int>(section, key, scope, description, defaultValue, null, (min, max), v => Math.Min(max, Math.Max(min, v)));
        }

        /// <summary>
        /// Stored clamped; non-finite values reset to the default instead of to a limit, so a garbled file cannot spread.
        /// </summary>
        public static TempestSetting<float> Number(string section, string key, float defaultValue, float min, float max, SettingScope scope, string description)
        {
            // Written as !(min <= max) so a NaN limit also fails.
            if (!(min <= max) || float.IsInfinity(min) || float.IsInfinity(max))
            {
                throw new ArgumentException("Expected a finite range.", nameof(min));
            }
            return new TempestSetting<float>(section, key, scope, description, defaultValue, null, (min, max), v => float.IsNaN(v) || float.IsInfinity(v) ? defaultValue : Math.Min(max, Math.Max(min, v)));
        }

        /// <summary>
        /// Anything outside the enum becomes the default, named or numeric; choices are the enum names.
        /// </summary>
        public static TempestSetting<TEnum> Choice<TEnum>(string section, string key, TEnum defaultValue, SettingScope scope, string description) where TEnum : struct, Enum
        {
            // Enum.IsDefined is false for combined flags and for stray numbers, which all become
            // the default.
            return new TempestSetting<TEnum>(section, key, scope, description, defaultValue, null, null, v => Enum.IsDefined(typeof(TEnum), v) ? v : defaultValue, Enum.GetNames(typeof(TEnum)));
        }

        /// <summary>
        /// Free text; <paramref name="normalize"/> clears junk, owned by this setting only.
        /// </summary>
        public static TempestSetting<string> Text(string section, string key, string defaultValue, SettingScope scope, string description, Func<string, string> normalize, bool hidden = false)
        {
            if (normalize == null)
            {
                throw new ArgumentNullException(nameof(normalize));
            }
            return new TempestSetting<string>(section, key, scope, description, defaultValue, null, null, normalize, hidden: hidden);
        }

        private static readonly IReadOnlyList<string> NoChoices = Array.Empty<string>();
    }

    /// <summary>
    /// One setting, its value type known from the start.
    /// </summary>
    public sealed class TempestSetting<T> : TempestSetting
    {
        /// <summary>
        /// The one rule for this setting's values, applied to loaded, set and submitted values alike.
        /// </summary>
        public T Normalize(T value) => normalize(value);

        private readonly Func<T, T> normalize;
        private readonly bool hasSafe;
        private readonly (T Min, T Max)? range;

        internal TempestSetting(string section, string key, SettingScope scope, string description, T defaultValue, object safe, (T, T)? range, Func<T, T> normalize, IReadOnlyList<string> choices = null, bool hidden = false)
            : base(section, key, scope, description, choices, hidden)
        {
            this.normalize = normalize ?? throw new ArgumentNullException(nameof(normalize));
            // The stored value and the lock's cannot leave their own rule.
            this.range = range;
            // A default its own normalize would change is refused, so normalizing the default
            // always gives it back.
            if (!EqualityComparer<T>.Default.Equals(normalize(defaultValue), defaultValue))
            {
                throw new ArgumentException(Id + ": the default is outside its own rule.", nameof(defaultValue));
            }
            Default = defaultValue;
            if (scope == SettingScope.Cheat)
            {
                if (safe == null)
                {
                    throw new ArgumentException(Id + ": a cheat needs a safe value.", nameof(safe));
                }
                // Cheats start in their safe state.
                if (!EqualityComparer<T>.Default.Equals(defaultValue, (T)safe))
                {
                    throw new ArgumentException(Id + ": a cheat must default to its safe value.", nameof(defaultValue));
                }
                Safe = (T)safe;
                hasSafe = true;
            }
            else
            {
                if (safe != null)
                {
                    throw new ArgumentException(Id + ": only cheats have a safe value.", nameof(safe));
                }
                // Outside cheats Safe equals Default, but SafeValue still reports null.
                Safe = defaultValue;
            }
        }

        public T Default { get; }
        public T Safe { get; }

        public override Type ValueType => typeof(T);
        public override object DefaultValue => Default;
        public override object SafeValue => hasSafe ? (object)Safe : null;
        public override object Minimum => range.HasValue ? (object)range.Value.Min : null;
        public override object Maximum => range.HasValue ? (object)range.Value.Max : null;

        /// <summary>
        /// A value of the wrong type, null included, gives the default rather than failing.
        /// </summary>
        public override object NormalizeBoxed(object value) => value is T typed ? Normalize(typed) : Default;
    }
}
