/*
 * Maps a source string to a ride display name and fare by a case-insensitive keyword search. When
 * no keyword matches, it falls back to the path-based name from RideDiscovery with a fare of 0.
 */
namespace JalsaVel.Core
{
    internal static class RideFareCatalog
    {
        private sealed class FareEntry
        {
            internal readonly string Keyword;
            internal readonly string DisplayName;
            internal readonly decimal Fare;

            internal FareEntry(string keyword, string displayName, decimal fare)
            {
                Keyword = keyword;
                DisplayName = displayName;
                Fare = fare;
            }
        }

        /// <summary>
        /// Searched in order, and the first match wins; several keywords can lead to the same ride
        /// and fare.
        /// </summary>
        private static readonly FareEntry[] Entries = new FareEntry[]
        {
            new FareEntry("Breakdance", "Break Dance", 4.5m),
            new FareEntry("Riesenrad", "Riesenrad", 7.0m),
            new FareEntry("_SkyShot_", "Explosion", 14m),
            new FareEntry("SkyShot", "Explosion", 14m),
            new FareEntry("Flipper", "Pinball", 5m),
            new FareEntry("_StarLight_", "StarLight", 6m),
            new FareEntry("StarLight", "StarLight", 6m),
            new FareEntry("FabbrieBoosterMaxxx", "Turaka", 8m),
            new FareEntry("Booster", "Turaka", 8m),
            new FareEntry("_SpaceTrainer_", "Rotator", 6.5m),
            new FareEntry("SpaceTrainer", "Rotator", 6.5m),
            new FareEntry("Fun_House v1.1", "FunHouse", 5.0m),
            new FareEntry("Fun_House", "FunHouse", 5.0m),
            new FareEntry("Crazy_Manege", "FunHouse", 5.0m),
            new FareEntry("FunHouse", "FunHouse", 5.0m),
        };

        /// <summary>
        /// Returns true only on a keyword hit. A null source is treated as empty, so the fallback
        /// yields RideDiscovery's unknown-ride name. For example, "Park/SkyShot_Base" contains
        /// "SkyShot" and gives Explosion at a fare of 14.
        /// </summary>
        internal static bool TryResolve(string source, out string rideName, out decimal fare)
        {
            string value = source ?? string.Empty;
            foreach (var entry in Entries)
            {
                if (value.IndexOf(entry.Keyword, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    rideName = entry.DisplayName;
                    fare = entry.Fare;
                    return true;
                }
            }
            rideName = RideDiscovery.ExtractRideName(value);
            fare = 0m;
            return false;
        }
    }
}
