/*
 * Keeps persistent per-ride counts and total spending alongside in-memory session counterparts
 * that restart at zero on each Load. Load should run before recording, since until then a fresh
 * empty save is used. RecordPaidRide and Reset write the persistent part to the statistics file
 * immediately, while ResetSession changes only memory.
 */
using UnityEngine;

namespace JalsaVel.Core;

internal static class RideStatistics
{
    internal sealed class StatisticsSave
    {
        /// <summary>
        /// Keys are case-insensitive, so different casings of a ride name count as one ride.
        /// </summary>
        public Dictionary<string, int> RideCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public decimal TotalSpent { get; set; }
    }

    private static StatisticsSave _save = new();
    private static readonly Dictionary<string, int> _sessionRideCounts = new(StringComparer.OrdinalIgnoreCase);
    private static decimal _sessionSpent;

    internal static decimal TotalSpent => _save.TotalSpent;
    internal static decimal SessionSpent => _sessionSpent;

    internal static void Load()
    {
        _save = JsonFile.LoadOrCreate(ModPaths.StatisticsFile, () => new StatisticsSave());
        _save.RideCounts ??= new(StringComparer.OrdinalIgnoreCase);
        // Copying into a new dictionary applies the case-insensitive comparer, whatever comparer
        // the loaded dictionary had.
        _save.RideCounts = new Dictionary<string, int>(_save.RideCounts, StringComparer.OrdinalIgnoreCase);
        // A negative stored total is clamped to 0.
        _save.TotalSpent = Math.Max(0m, _save.TotalSpent);
        _sessionRideCounts.Clear();
        _sessionSpent = 0m;
    }

    internal static void RecordPaidRide(string rideName, decimal price)
    {
        // Blank names are counted as Unbekannt and surrounding spaces are trimmed. Negative prices
        // count as 0, while the ride is still counted.
        rideName = string.IsNullOrWhiteSpace(rideName) ? "Unbekannt" : rideName.Trim();
        price = Math.Max(0m, price);

        // TryGetValue leaves the count at 0 for a new key, so a first ride stores 1.
        _save.RideCounts.TryGetValue(rideName, out var totalCount);
        _save.RideCounts[rideName] = totalCount + 1;
        _save.TotalSpent += price;

        _sessionRideCounts.TryGetValue(rideName, out var sessionCount);
        _sessionRideCounts[rideName] = sessionCount + 1;
        _sessionSpent += price;

        // Every paid ride triggers a file write.
        Save();
    }

    internal static IReadOnlyDictionary<string, int> GetRideCounts()
    {
        // Returns a copy, so callers cannot change the stored counts.
        return new Dictionary<string, int>(_save.RideCounts, StringComparer.OrdinalIgnoreCase);
    }

    internal static IReadOnlyDictionary<string, int> GetSessionRideCounts()
    {
        return new Dictionary<string, int>(_sessionRideCounts, StringComparer.OrdinalIgnoreCase);
    }

    internal static string GetFavoriteRide(bool sessionOnly)
    {
        var source = sessionOnly ? GetSessionRideCounts() : GetRideCounts();
        if (source.Count == 0) return "–";
        // Ties go to the alphabetically first name; for example, A:3 and B:3 yield "A (3)".
        var top = source.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase).First();
        return $"{top.Key} ({top.Value})";
    }

    internal static void ResetSession()
    {
        // Session data is not saved, so this affects only the running game.
        _sessionRideCounts.Clear();
        _sessionSpent = 0m;
    }

    internal static void Reset()
    {
        _save = new StatisticsSave();
        _sessionRideCounts.Clear();
        _sessionSpent = 0m;
        Save();
    }

    internal static void Save()
    {
        JsonFile.Save(ModPaths.StatisticsFile, _save);
    }

    internal static void PrintSummary()
    {
        ModLog.Debug("========== Ride Statistics ==========");
        if (_save.RideCounts.Count == 0)
        {
            ModLog.Debug("[Statistics] Noch keine bezahlten Fahrten gespeichert.");
        }
        else
        {
            foreach (var pair in _save.RideCounts.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                ModLog.Debug($"[Statistics] {pair.Key}: {pair.Value} Fahrt(en)");
            }
        }
        // Formats the total with two decimal places, for example 12.50.
        ModLog.Debug($"[Statistics] Gesamtausgaben: {_save.TotalSpent:0.00} €");
        ModLog.Debug("=====================================");
    }
}
