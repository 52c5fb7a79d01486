/*
 * Registers a conversion with CyribexConversion at construction and offers Run for direct calls.
 * Both paths go through Preview and then Apply. Preview parses the source mod's config, writes a
 * report file and logs the counts. Apply checks the backup flag and edit rights, backs up the
 * config, writes the values with save-on-set off, records the source in a hidden marker, then
 * saves once. Available turns false once the marker lists the source, or after Dispose withdraws
 * the registration.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Conversion;
using ZalraRia.Tempest.Integration;

namespace ZalraRia.Tempest.Runtime
{
    /// <summary>
    /// Imports NoFogBruh's settings into Tempest's weather filter: a preview written to a report
    /// first, then the import itself, only with a backup and only where the host may edit.
    /// </summary>
    public sealed class TempestImport : IDisposable
    {
        public const string Section = "Import";
        private const string SourceName = "NoFogBruh";
        private readonly ConfigFile config;
        private readonly TempestConfig settings;
        private readonly CyribexLog log;
        /// <summary>
        /// A hidden, comma-separated list of imported source names.
        /// </summary>
        private readonly ConfigEntry<string> marker;
        private readonly IDisposable registration;
        private bool disposed;

        public TempestImport(ConfigFile config, TempestConfig settings, CyribexLog log)
        {
            this.config = config;
            this.settings = settings;
            this.log = log;
            marker = CyribexConfig.BindHidden(config, Section, "Imported Sources", "",
                "Managed by Tempest: sources already imported.", ConfigScope.Local);
            ModuleSource source = ZalraRia.Tempest.Integration.ModuleStepAside.NoFogBruh;
            // The apply callback accepts only an ImportPlan document. Any other type throws
            // ArgumentException.
            registration = CyribexConversion.Register(new ConversionRegistration("tempest.nofogbruh",
                "com.cyribex.tempest", source.Guid, source.Name, () => Available,
                Preview, (document, resolutions, backup) => Apply(document as ImportPlan
                    ?? throw new ArgumentException("Wrong Tempest import preview."), backup)));
        }

        private static string SourcePath { get { return Path.Combine(Paths.ConfigPath, "vapok.mods.nofogbruh.cfg"); } }
        private static string ReportPath { get { return Path.Combine(Paths.ConfigPath, "Cyribex", "tempest", "import-nofogbruh.txt"); } }
        /// <summary>
        /// Imported is an exact match on a comma-split entry.
        /// </summary>
        private bool Imported { get { return marker.Value.Split(',').Contains(SourceName); } }

        public bool Available { get { return !disposed && File.Exists(SourcePath) && !Imported; } }

        public string Run(bool apply)
        {
            if (!Available) return TempestText.Text("import_unavailable");
            if (!CyribexConfig.CanEdit(ConfigScope.ServerAuthoritative)) return TempestText.Text("import_host_only");
            ImportPlan plan = Preview();
            // Without apply, the preview has already written the report, and only a message with
            // the counts and report path is returned.
            if (!apply) return TempestText.Format("import_preview", SourceName, plan.Values.Count, plan.OtherDisabled.Count, ReportPath);
            return Apply(plan, true);
        }

        public ImportPlan Preview()
        {
            // Reads the whole source file. ReadAllText throws if it is missing.
            ImportPlan plan = SourceImport.Plan(File.ReadAllText(SourcePath));
            Directory.CreateDirectory(Path.GetDirectoryName(ReportPath));
            File.WriteAllText(ReportPath, plan.Report());
            log.Info("Import preview for NoFogBruh: " + plan.Values.Count + " switches, "
                + plan.OtherDisabled.Count + " other environments, " + plan.Notes.Count + " notes (" + ReportPath + ").");
            return plan;
        }

        private string Apply(ImportPlan plan, bool backup)
        {
            // Both checks run before any backup or write, so a refusal leaves the config
            // untouched.
            if (!backup) throw new InvalidOperationException("Tempest import requires a backup.");
            if (!CyribexConfig.CanEdit(ConfigScope.ServerAuthoritative)) throw new InvalidOperationException("The weather filter is set by the server.");
            CyribexConversion.Target(config).Backup();
            // With save-on-set off, the assignments do not each write the file. The finally
            // restores the flag even if an assignment throws.
            bool saveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            int changed = 0;
            string report;
            try
            {
                foreach (ImportValue value in plan.Values)
                {
                    TempestSetting setting = TempestSettings.Find(value.SettingId);
                    // Setting ids that are not found are skipped and not counted.
                    if (setting == null) continue;
                    settings.Entry(setting).BoxedValue = value.Value;
                    changed++;
                }
                if (plan.OtherDisabled.Count > 0)
                {
                    ConfigEntry<string> other = (ConfigEntry<string>)settings.Entry(TempestSettings.Filter.OtherDisabled);
                    // The plan's environments are merged into the existing list rather than
                    // replacing it. changed adds the full plan count, whether or not entries were
                    // already present.
                    other.Value = SourceImport.MergeOther(other.Value, plan.OtherDisabled);
                    changed += plan.OtherDisabled.Count;
                }
                // Empty parts are dropped (splitting "" gives [""]), then the name is appended and
                // duplicates removed. So "" becomes the source name alone, and "A" becomes "A,"
                // plus the source name.
                marker.Value = string.Join(",", marker.Value.Split(',').Where(p => p.Length > 0).Append(SourceName).Distinct());
            }
            finally { config.SaveOnConfigSet = saveOnSet; }
            // Saved only when no exception left the try block.
            config.Save();
            report = TempestText.Format("import_done", changed, SourceName);
            log.Info(report);
            return report;
        }

        public void Dispose()
        {
            // Repeated calls do nothing, so the registration is disposed once.
            if (disposed) return;
            disposed = true;
            registration.Dispose();
        }
    }
}
