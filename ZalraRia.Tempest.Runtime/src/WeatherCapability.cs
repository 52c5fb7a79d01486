/*
 * Publishes three capabilities on the product registration: a tuple summary of the current weather
 * event, the same summary with a detail string, and diagnostic lines. Each summary reads the event
 * view from TempestWorld, or a default view when the Events module is off. It then stamps the view
 * with a revision from its own counter, so the two summaries number their observations
 * independently. Forced tells the view whether EnvMan holds a force or debug environment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Tempest.Integration;

namespace ZalraRia.Tempest.Runtime
{
    public static class WeatherCapability
    {
        /// <summary>
        /// One counter per summary capability, so reading one does not advance the other's
        /// revision.
        /// </summary>
        private static readonly RevisionCounter Revisions = new RevisionCounter();
        private static readonly RevisionCounter DetailRevisions = new RevisionCounter();
        public static void Register(Cyribex.Crucible.ProductRegistration registration)
        {
            // Providers are delegates, so every consumer call computes fresh values.
            registration.AddCapability<Func<Tuple<int, int, float, int, bool, int>>>(
                "cyribex.weather.events", WeatherEventsView.ContractVersion, Provide);
            registration.AddCapability<Func<Tuple<int, int, float, int, bool, int, string>>>(
                "cyribex.weather.events.detail", WeatherEventsDetail.ContractVersion, ProvideDetail);
            registration.AddCapability<Func<IReadOnlyList<string>>>(
                "cyribex.diagnostics.com.cyribex.tempest", new Version(1, 0), Describe);
        }

        public static WeatherEventsView Read()
        {
            if (!TempestModules.Active(TempestModule.Events)) return default;
            return WeatherEventsView.Read(TempestWorld.Current, TempestWorld.Now, TempestWorld.LocalBiome, Forced());
        }

        private static bool Forced()
        {
            EnvMan sky = EnvMan.instance;
            return sky != null && (!string.IsNullOrEmpty(sky.m_forceEnv) || !string.IsNullOrEmpty(sky.m_debugEnv));
        }

        private static Tuple<int, int, float, int, bool, int, string> ProvideDetail()
        {
            WeatherEventsView view;
            string detail;
            if (!TempestModules.Active(TempestModule.Events))
            {
                // With Events off, the default view is still passed through the revision counter,
                // paired with an empty detail string.
                view = default;
                detail = "";
            }
            else
            {
                (view, detail) = WeatherEventsView.ReadDetail(
                    TempestWorld.Current, TempestWorld.Now, TempestWorld.LocalBiome, Forced());
            }
            int revision = DetailRevisions.Observe(view);
            return Tuple.Create(view.Kind, view.Phase, view.SecondsLeft, view.Biomes, view.LocalAffected, revision, detail);
        }

        private static Tuple<int, int, float, int, bool, int> Provide()
        {
            WeatherEventsView view = Read();
            int revision = Revisions.Observe(view);
            return Tuple.Create(view.Kind, view.Phase, view.SecondsLeft, view.Biomes, view.LocalAffected, revision);
        }

        private static IReadOnlyList<string> Describe()
        {
            List<string> lines = new List<string>();
            ModuleStepAsideDecision step = TempestModules.StepAside;
            // Produces, for example, "modules: events on, filter off, override on", with the names
            // of the stepped-aside sources appended when there are any.
            lines.Add("modules: events " + (TempestModules.Active(TempestModule.Events) ? "on" : "off")
                + ", filter " + (TempestModules.Active(TempestModule.Filter) ? "on" : "off")
                + ", override " + (TempestModules.Active(TempestModule.Override) ? "on" : "off")
                + (step.Any ? " (steps aside: " + string.Join(", ", step.Notices.Select(n => n.SourceName)) + ")" : ""));
            Events.ScheduleState state = TempestWorld.State;
            Events.TempestEvent current = state.Current;
            // Either "event: none", or the event followed by its phase at the current time.
            lines.Add("event: " + (current == null ? "none" : current + ", " + Events.Timeline.At(current, TempestWorld.Now).Phase));
            lines.Add("last rolled day " + state.LastRolledDay + ", next serial " + state.NextSerial + ", applying " + (TempestSky.Applying ?? "-"));
            return lines;
        }
    }
}
