/*
 * Derives a ride name from a scene object path and records each newly seen name once, logging its
 * path and a catalogue line for it. ExtractRideName is also used by the fare catalogue. Register
 * and PrintSummary share a case-insensitive set of names for the session log.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalsaVel.Core
{
    internal static class RideDiscovery
    {
        private static readonly HashSet<string> DiscoveredRideNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> DiscoveredRidePaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Three passes in falling priority: a Stage segment directly after a Stalls segment, then
        /// the segment after a ---Ride--- segment, then the segment before a plain "Ride" segment.
        /// For example, "Park/---Ride---/Break Dance/Seat" gives "Break Dance", and
        /// "Park/Rotator/Ride" gives "Rotator".
        /// </summary>
        internal static string ExtractRideName(string playerPath)
        {
            if (string.IsNullOrWhiteSpace(playerPath))
                return "Unbekanntes Fahrgeschäft";

            // Empty segments from doubled or trailing slashes are dropped, so every index refers
            // to a real name.
            var parts = playerPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            // Bühnen liegen strukturell ebenfalls unter "---Stalls---", enthalten aber
            // keinen "---Ride---"-Namen. Besitz und Mitarbeiter müssen deshalb vom
            // gemeinsamen Grundstück getrennt werden.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (parts[i].IndexOf("---Stalls---", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    parts[i + 1].Equals("Stage", StringComparison.OrdinalIgnoreCase))
                    return "Bühne";
            }

            // The loop stops one short of the end because the name is the following segment, so a
            // ---Ride--- marker in the last segment falls through to the next pass.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (parts[i].IndexOf("---Ride---", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string name = parts[i + 1].Trim();
                    return string.IsNullOrWhiteSpace(name) ? "Unbekanntes Fahrgeschäft" : name;
                }
            }

            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Equals("Ride", StringComparison.OrdinalIgnoreCase) && i > 0)
                    return parts[i - 1];
            }

            return "Unbekanntes Fahrgeschäft";
        }

        internal static void Register(string playerPath)
        {
            string rideName = ExtractRideName(playerPath);

            // A name already seen, compared case-insensitively, returns early, so each name is
            // logged once. All unrecognized paths count as the single fallback name.
            if (!DiscoveredRideNames.Add(rideName))
                return;

            DiscoveredRidePaths[rideName] = playerPath ?? string.Empty;

            ModLog.Debug("========================================");
            ModLog.Debug("[RideDiscovery] Neues Fahrgeschäft erkannt: " + rideName);
            ModLog.Debug("[RideDiscovery] Pfad: " + playerPath);
            ModLog.Debug($"[RideDiscovery] Katalog-Vorlage: new(\"{Escape(rideName)}\", \"{Escape(rideName)}\", 5m),");
            ModLog.Debug("========================================");
        }

        internal static void PrintSummary()
        {
            if (DiscoveredRideNames.Count == 0)
            {
                ModLog.Debug("[RideDiscovery] Keine Fahrgeschäfte in dieser Sitzung erkannt.");
                return;
            }

            ModLog.Debug("========== Erkannte Fahrgeschäfte ==========");

            foreach (string rideName in DiscoveredRideNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
                ModLog.Debug("[RideDiscovery] " + rideName);

            ModLog.Debug("========== RidePriceCatalog-Vorlage ==========");

            foreach (string rideName in DiscoveredRideNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
                ModLog.Debug($"new(\"{Escape(rideName)}\", \"{Escape(rideName)}\", 5m),");

            ModLog.Debug("================================================");
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again; for example, a"b becomes a\"b.
        /// </summary>
        private static string Escape(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"");
        }
    }
}
