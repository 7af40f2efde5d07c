/*
 * Turns the game's live visitor count into a revenue multiplier. Update samples the count at most
 * once per second while the gameplay scene is active, and smooths it by averaging the last ten
 * samples. EffectivePeeps then adds the online visitor bonus, and CalculateRevenueMultiplier maps
 * the result onto a piecewise-linear curve before the online revenue bonus is multiplied in.
 * OnSceneLoaded must run on every scene change, because it resets all shared state and decides
 * whether sampling runs at all.
 */
using System;
using System.Collections.Generic;
using Il2Cpp;
using UnityEngine;

namespace JalsaVel.Core
{
    /// <summary>
    /// Kirmes-Wirtschaftsmodellierung: Der Umsatzfaktor basiert auf dem vom Spiel
    /// gemeldeten Peep-Zähler (Peep_Controller.Current_Peeps).
    ///
    /// Der Wert wird sekündlich abgefragt und über 10 Sekunden geglättet, damit
    /// ein kurzes Aufsammeln anwesender Gäste nicht sofort durchschlägt.
    /// </summary>
    internal static class VisitorDemandManager
    {
        /// <summary>
        /// Compared ordinally, so only an exact, case-sensitive scene name enables sampling.
        /// </summary>
        private const string GameplayScene = "Altwalder_Kirmes 2";
        private const float SampleInterval = 1f;
        private const int MaximumSamples = 10;
        /// <summary>
        /// Caps only the curve, because RevenueMultiplier multiplies the capped value by
        /// OnlineManager.RevenueBonusMultiplier afterwards.
        /// </summary>
        private const decimal AbsoluteMaximumMultiplier = 1.50m;

        private static readonly Queue<int> Samples = new();
        private static bool sceneActive;
        private static float nextSampleAt;
        private static int currentPeeps;
        private static int smoothedPeeps;

        internal static int CurrentPeeps => Math.Max(0, currentPeeps);
        internal static int SmoothedPeeps => Math.Max(0, smoothedPeeps);
        /// <summary>
        /// Example: 200 smoothed peeps with a 10 % visitor bonus gives 200 × 1.10 = 220.
        /// </summary>
        internal static int EffectivePeeps => (int)Math.Round(
            SmoothedPeeps * (1m + OnlineManager.VisitorBonusPercent / 100m),
            MidpointRounding.AwayFromZero);

        /// <summary>
        /// Direkter Besucherumsatzfaktor auf Basis der glatten Peep-Zahl.
        ///   0      = 0 %
        ///   50     = 25 %
        ///   150    = 50 %
        ///   300    = 100 %
        ///   400    = 125 %
        ///   1000   = 150 % (hartes Maximum)
        /// </summary>
        internal static decimal RevenueMultiplier
            => CalculateRevenueMultiplier(EffectivePeeps) * OnlineManager.RevenueBonusMultiplier;

        /// <summary>
        /// Example: a multiplier of 0.625 gives 62.5, which rounds away from zero to 63.
        /// </summary>
        internal static decimal RevenuePercent
            => decimal.Round(RevenueMultiplier * 100m, 0, MidpointRounding.AwayFromZero);

        internal static void OnSceneLoaded(string sceneName)
        {
            sceneActive = string.Equals(sceneName, GameplayScene, StringComparison.Ordinal);
            Samples.Clear();
            currentPeeps = 0;
            smoothedPeeps = 0;
            // Zero makes the first Update after a load take a sample immediately.
            nextSampleAt = 0f;
            if (sceneActive)
                ModLog.Debug("[Besucher] Peep-basierte Umsatzberechnung aktiviert.");
        }

        internal static void Update()
        {
            // Unscaled time keeps sampling going when the game's time scale is changed or paused.
            if (!sceneActive || Time.unscaledTime < nextSampleAt)
                return;

            // The next sample is scheduled from the current time, not from the previous target, so
            // a late frame delays every later sample.
            nextSampleAt = Time.unscaledTime + SampleInterval;
            currentPeeps = ReadCurrentPeeps();
            Samples.Enqueue(currentPeeps);
            while (Samples.Count > MaximumSamples)
                Samples.Dequeue();

            long sum = 0;
            foreach (int sample in Samples)
                sum += sample;

            // Example: samples of 10 and 11 average to 10.5, which rounds to 11.
            smoothedPeeps = Samples.Count > 0
                ? (int)Math.Round((double)sum / Samples.Count, MidpointRounding.AwayFromZero)
                : currentPeeps;
        }

        /// <summary>
        /// Each band is inclusive at its top, so the segments meet without jumps. Example: 225
        /// peeps falls in the third band, where t = (225 − 150) / 150 = 0.5, giving 0.50 + 0.50 ×
        /// 0.5 = 0.75.
        /// </summary>
        internal static decimal CalculateRevenueMultiplier(int peeps)
        {
            peeps = Math.Max(0, peeps);

            if (peeps <= 50)
                return Lerp(0m, 0.25m, peeps / 50m);
            if (peeps <= 150)
                return Lerp(0.25m, 0.50m, (peeps - 50m) / 100m);
            if (peeps <= 300)
                return Lerp(0.50m, 1.00m, (peeps - 150m) / 150m);
            if (peeps <= 400)
                return Lerp(1.00m, 1.25m, (peeps - 300m) / 100m);
            if (peeps <= 1000)
                return Lerp(1.25m, AbsoluteMaximumMultiplier, (peeps - 400m) / 600m);

            return AbsoluteMaximumMultiplier;
        }

        /// <summary>
        /// Uses the smoothed count without the online visitor bonus, and its thresholds use "&lt;".
        /// A count of exactly 50 is therefore "RUHIG", even though the curve at 50 still returns
        /// 0.25.
        /// </summary>
        internal static string GetStatus()
        {
            int peeps = SmoothedPeeps;
            if (peeps <= 0)
                return "LEER";
            if (peeps < 50)
                return "SEHR RUHIG";
            if (peeps < 150)
                return "RUHIG";
            if (peeps < 300)
                return "GUT BESUCHT";
            if (peeps < 400)
                return "SEHR GUT BESUCHT";
            return "VOLLER PLATZ";
        }

        private static int ReadCurrentPeeps()
        {
            try
            {
                Peep_Controller controller = Peep_Controller.Instance;
                return controller != null ? Math.Max(0, controller.Current_Peeps) : 0;
            }
            catch (Exception ex)
            {
                // A failed read is recorded as 0 visitors, so repeated failures pull the average
                // down and log a warning once per sample.
                ModLog.Warning($"[Besucher] Peep-Zähler konnte nicht gelesen werden: {ex.Message}");
                return 0;
            }
        }

        private static decimal Lerp(decimal from, decimal to, decimal t)
        {
            // Clamps t to 0–1 so the result never leaves the range between from and to.
            t = Math.Max(0m, Math.Min(1m, t));
            return from + (to - from) * t;
        }
    }
}
