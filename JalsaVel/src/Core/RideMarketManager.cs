/*
 * Keeps one random price factor per supported ride for the current day, between 0.80 and 1.20, and
 * turns it into rounded current prices and display views. Load reads the saved factors, clamps
 * them and then calls EnsureCurrentDay. That call rolls a new set and saves it when the stored
 * date is not today or a supported ride has no factor. Views are rebuilt after each load or new
 * roll. GetCurrentPrice checks the day first, so prices follow a date change without a new Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalsaVel.Core;

internal static class RideMarketManager
{
    private const decimal MinimumFactor = 0.80m;
    private const decimal MaximumFactor = 1.20m;
    /// <summary>
    /// Keyed by ride name, ignoring case; a ride with no entry is priced with factor 1.
    /// </summary>
    private static readonly Dictionary<string, decimal> Factors = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<MarketView> CachedViews = new();
    private static string marketDate = string.Empty;
    private static bool initialized;
    internal static string MarketDate => marketDate;
    internal static bool IsReady => initialized && CachedViews.Count > 0;
    internal static void Load()
    {
        var save = JsonFile.LoadOrCreate(ModPaths.RideMarketFile, () => new MarketSave());
        Factors.Clear();
        marketDate = save.MarketDate ?? string.Empty;
        if (save.Factors != null)
        {
            foreach (var item in save.Factors)
            {
                Factors[item.Key] = ClampFactor(item.Value);
            }
        }
        // A stale date or a newly supported ride without a factor regenerates every factor, not
        // just the missing ones, because Generate clears the table first.
        EnsureCurrentDay();
        initialized = true;
        RebuildViewCache();
        ModLog.Debug($"[Fahrzeugmarkt] Markt für {marketDate} geladen. Preise: -20 % bis +20 %.");
    }
    internal static void EnsureCurrentDay()
    {
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        if (!string.Equals(marketDate, today, StringComparison.Ordinal) || !HasAllRides())
        {
            Generate(today);
            initialized = true;
            RebuildViewCache();
        }
    }
    internal static decimal GetCurrentPrice(string rideName, decimal basePrice)
    {
        EnsureCurrentDay();
        string canonicalName = RidePriceCatalog.GetDisplayName(rideName, rideName);
        if (!Factors.TryGetValue(canonicalName, out decimal factor)) factor = 1m;
        // Example: base 12,345 × 1.1234 = 13,868.37, then 138.6837 rounds to 139, giving 13,900.
        return RoundToHundreds(basePrice * factor);
    }
    internal static IReadOnlyList<MarketView> GetViews()
    {
        // Stays empty until Load, or any call that generates factors, has set initialized.
        if (!initialized) return Array.Empty<MarketView>();
        return CachedViews;
    }

    private static void RebuildViewCache()
    {
        CachedViews.Clear();
        foreach (RidePriceCatalog.SupportedRide ride in RidePriceCatalog.GetSupportedRides())
        {
            if (!Factors.TryGetValue(ride.Name, out decimal factor)) factor = 1m;
            decimal currentPrice = RoundToHundreds(ride.Price * factor);
            // Change is measured on the rounded price. Base 5,000 × 0.8132 = 4,066, which rounds
            // to 4,100, so −18 % gives GÜNSTIG and the special-offer news. A base of 0 or less
            // reports 0.
            decimal change = ride.Price <= 0m ? 0m : ((currentPrice / ride.Price) - 1m) * 100m;
            CachedViews.Add(new MarketView
            {
                Name = ride.Name,
                BasePrice = ride.Price,
                CurrentPrice = currentPrice,
                PercentChange = change,
                Trend = change <= -0.5m ? "GÜNSTIG" : change >= 0.5m ? "TEUER" : "STABIL",
                News = BuildNews(ride.Name, change)
            });
        }
        CachedViews.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
    }

    internal static void ResetMarket()
    {
        Factors.Clear();
        marketDate = string.Empty;
        initialized = false;
        // Clearing the date forces EnsureCurrentDay to roll and save new factors, which sets
        // initialized back to true.
        EnsureCurrentDay();
    }
    internal static void Save()
    {
        // Saves a copy of the table, keyed with the same case-insensitive comparer.
        JsonFile.Save(ModPaths.RideMarketFile, new MarketSave { MarketDate = marketDate, Factors = new Dictionary<string, decimal>(Factors, StringComparer.OrdinalIgnoreCase) });
    }
    private static void Generate(string date)
    {
        Factors.Clear();
        // Multiplication binds tighter than XOR, so the seed is (TickCount × 397) XOR the current
        // millisecond.
        var random = new Random(Environment.TickCount * 397 ^ DateTime.Now.Millisecond);
        foreach (RidePriceCatalog.SupportedRide ride in RidePriceCatalog.GetSupportedRides())
        {
            // NextDouble is in [0, 1), so raw lies in [0.80, 1.20); rounding to four places can
            // still reach 1.2000.
            decimal raw = MinimumFactor + (decimal)random.NextDouble() * (MaximumFactor - MinimumFactor);
            Factors[ride.Name] = Math.Round(raw, 4, MidpointRounding.AwayFromZero);
        }
        marketDate = date;
        Save();
        ModLog.Debug($"[Fahrzeugmarkt] Neue Tagespreise für {marketDate} erzeugt.");
    }
    private static bool HasAllRides()
    {
        return RidePriceCatalog.GetSupportedRides().All(ride => Factors.ContainsKey(ride.Name));
    }
    private static decimal ClampFactor(decimal value)
    {
        return Math.Min(MaximumFactor, Math.Max(MinimumFactor, value));
    }
    private static decimal RoundToHundreds(decimal value)
    {
        // Rounds to whole hundreds, with halves going up: 250 gives 2.5, which rounds to 3, so
        // 300.
        return Math.Round(value / 100m, 0, MidpointRounding.AwayFromZero) * 100m;
    }
    private static string BuildNews(string rideName, decimal percent)
    {
        // Thresholds are checked from the extremes inward, so −20 % matches the first branch, not
        // the −5 % one.
        if (percent <= -15m) return $"{rideName} heute im Sonderangebot!";
        if (percent <= -5m) return $"{rideName} fällt im Preis.";
        if (percent >= 15m) return $"{rideName} ist aktuell sehr gefragt.";
        if (percent >= 5m) return $"Die Nachfrage nach {rideName} steigt.";
        return $"{rideName} bleibt weitgehend stabil.";
    }
    private sealed class MarketSave
    {
        public string MarketDate { get; set; } = string.Empty;
        public Dictionary<string, decimal> Factors { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
    internal sealed class MarketView
    {
        internal string Name { get; init; } = string.Empty;
        internal decimal BasePrice { get; init; }
        internal decimal CurrentPrice { get; init; }
        internal decimal PercentChange { get; init; }
        internal string Trend { get; init; } = string.Empty;
        internal string News { get; init; } = string.Empty;
    }
}
