using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.BtBattery
{
    /// <summary>Decides which battery alerts should fire.</summary>
    internal sealed class AlertEngine
    {
        /// <summary>
        /// Points a level must climb back above a threshold before that alert can fire again. With
        /// a low threshold of 20, the low alert re-arms at 25.
        /// </summary>
        public const int Rearm = 5;

        private readonly AppSettings s;
        private readonly List<Alert> held = new List<Alert>();

        public AlertEngine(AppSettings settings) { s = settings; }

        /// <summary>Alerts that happened while Quiet Hours or Pause were on and have not been read.</summary>
        public IList<Alert> Held { get { return held; } }

        public bool Muted(DateTime now) { return s.InQuietHours(now) || s.IsPaused(now); }

        /// <summary>Evaluates the current levels. Returns the alerts to raise now — an empty
        /// list while muted. Anything that became true while muted stays in Held.</summary>
        public List<Alert> Evaluate(IEnumerable<BtDevice> devices, DateTime now, out bool changed)
        {
            changed = false;
            var fired = new List<Alert>();
            var byKey = new Dictionary<string, BtDevice>();

            foreach (var d in devices)
            {
                if (d.Key == null) continue;
                // Devices with no level are still recorded here, so StillApplies can drop their
                // held alerts rather than treat them as gone.
                byKey[d.Key] = d;
                if (d.Level == null) continue;

                var ds = s.For(d.Key);
                int v = d.Level.Value;
                int thresh = s.WarnFor(d.Key);
                int crit = s.CriticalFor(d.Key);
                bool prevWarn = ds.WarnFired, prevCrit = ds.CritFired, prevFull = ds.FullFired;
                // Taken before LastLevel is updated below, so the full check compares against the
                // previous reading.
                int? prevLast = ds.LastLevel;

                // Hysteresis: the battery has to climb back above the threshold by a few
                // points before an alert can fire again, so it does not flicker.
                if (ds.CritFired && v >= crit + Rearm) ds.CritFired = false;
                if (ds.WarnFired && v >= thresh + Rearm) ds.WarnFired = false;
                // Once full, re-arm only after it drains back to 90%.
                if (ds.FullFired && v <= 90) ds.FullFired = false;

                // Flags re-arm above whether or not the level is live or alerts are on. Only
                // firing needs both.
                if (d.LevelIsLive && s.AlertsFor(d.Key))
                {
                    // Critical is tested first, so a level at or below both thresholds raises only
                    // the critical alert.
                    if (v <= crit && !ds.CritFired)
                    {
                        fired.Add(Make(d, AlertKind.Critical, v, now));
                        ds.CritFired = true;
                        ds.WarnFired = true;          // the critical alert covers the low one
                    }
                    else if (v <= thresh && !ds.WarnFired)
                    {
                        fired.Add(Make(d, AlertKind.Low, v, now));
                        ds.WarnFired = true;
                    }

                    // This is separate from the low and critical branch, so a full alert can fire
                    // in the same pass.
                    if (v >= 100 && !ds.FullFired)
                    {
                        // Only announce reaching full — not a device that was already at 100
                        // when first seen, nor one settled there after sitting at Charging.
                        if (s.FullFor(d.Key) && prevLast != null && prevLast.Value < 100)
                            fired.Add(Make(d, AlertKind.Full, v, now));
                        // Set even when nothing is announced, so a device first seen at 100 stays
                        // quiet until it drains to 90 and climbs again.
                        ds.FullFired = true;
                    }
                }

                // A level that came back as "not measured" right after we had a reading is
                // not information — keep the last good one rather than wiping it.
                if (ds.LastLevel != v || ds.LastLevel == null) { ds.LastLevel = v; changed = true; }
                // Reports any change to the per-device level or flags, not only alerts that fired.
                if (ds.WarnFired != prevWarn || ds.CritFired != prevCrit || ds.FullFired != prevFull) changed = true;
            }

            // Anything that no longer applies — recharged, gone quiet, gone offline — is
            // dropped from the held list, so it is never announced late.
            held.RemoveAll(a => !StillApplies(a, byKey));

            // Fired alerts already have their flags set, so they will not fire again after
            // unmuting. Holding them is the only way they are seen.
            if (Muted(now))
            {
                foreach (var a in fired) Hold(a);
                return new List<Alert>();
            }

            // Once unmuted, held alerts come out together with new ones. A new alert for the same
            // device replaces the held one.
            var toShow = new List<Alert>(held);
            held.Clear();
            foreach (var a in fired)
            {
                toShow.RemoveAll(h => h.Key == a.Key);
                toShow.Add(a);
            }
            return toShow;
        }

        /// <summary>One held alert per device: a critical one supersedes a low one.</summary>
        private void Hold(Alert a)
        {
            // Equal or lower severity is replaced. A stronger held alert blocks the new one. A Low
            // arriving over a held Full replaces it.
            held.RemoveAll(h => h.Key == a.Key && Severity(h.Type) <= Severity(a.Type));
            if (!held.Any(h => h.Key == a.Key)) held.Add(a);
        }

        private static int Severity(AlertKind k) { return k == AlertKind.Critical ? 2 : (k == AlertKind.Low ? 1 : 0); }

        private bool StillApplies(Alert a, Dictionary<string, BtDevice> byKey)
        {
            BtDevice d;
            // A missing device, an unmeasured level or alerts switched off all drop the held
            // alert.
            if (!byKey.TryGetValue(a.Key, out d) || d.Level == null || !s.AlertsFor(a.Key)) return false;
            if (a.Type == AlertKind.Full) return d.Level.Value >= 100;
            // Thresholds are read from the current settings, so changing them while muted can also
            // drop a held alert.
            if (a.Type == AlertKind.Critical) return d.Level.Value <= s.CriticalFor(a.Key);
            return d.Level.Value <= s.WarnFor(a.Key);
        }

        private static Alert Make(BtDevice d, AlertKind k, int level, DateTime now)
        {
            return new Alert { Key = d.Key, Name = d.Name, Kind = d.Kind, Type = k, Level = level, Time = now };
        }

        /// <summary>The notification shown for a set of alerts: its own when there is just
        /// one, a tidied-up summary when there are several.</summary>
        public static void Compose(IList<Alert> alerts, out string title, out string body)
        {
            if (alerts.Count == 1) { title = alerts[0].Title; body = alerts[0].Body; return; }

            // Any low or critical alert turns the title to charging and counts only those. Full
            // devices still appear in the body.
            int low = alerts.Count(a => a.Type != AlertKind.Full);
            title = low > 0
                ? low + " Bluetooth devices need charging"
                : alerts.Count + " Bluetooth devices are fully charged";
            // Lowest level first.
            body = string.Join(" · ", alerts.OrderBy(a => a.Level)
                .Select(a => Txt.ShortName(a.Name, 22) + " " + a.Level + "%").ToArray());
        }
    }
}
