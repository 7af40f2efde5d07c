/*
 * Maps a ride's name or asset path to a display name and purchase price. It does this by searching
 * a fixed keyword table in order, and several keywords can point to the same ride. TryResolve
 * performs the lookup. GetDisplayName and GetPrice try the path first and the ride name second,
 * then fall back to the caller's value. GetSupportedRides reduces the table to one entry per
 * display name.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalsaVel.Core;

internal static class RidePriceCatalog
{
    /// <summary>
    /// One distinct ride for listing, with the price taken from the catalog.
    /// </summary>
    internal sealed class SupportedRide
    {
        internal string Name { get; init; } = string.Empty;
        internal decimal Price { get; init; }
    }
    private sealed class RidePriceEntry
    {
        internal readonly string Keyword;
        internal readonly string DisplayName;
        internal readonly decimal Price;

        internal RidePriceEntry(string keyword, string displayName, decimal price)
        {
            Keyword = keyword;
            DisplayName = displayName;
            Price = price;
        }
    }

    /// <summary>
    /// Order matters: TryResolve takes the first entry that matches. A source containing keywords
    /// of two rides resolves to whichever ride is listed earlier.
    /// </summary>
    private static readonly RidePriceEntry[] Entries =
    {
        new("FabbrieBoosterMaxxx", "Turaka", 1200000m),
        new("_SpaceTrainer_", "Rotator", 2000000m),
        new("SpaceTrainer", "Rotator", 2000000m),
        new("_SkyShot_", "Explosion", 650000m),
        new("SkyShot", "Explosion", 650000m),
        new("_StarLight_", "StarLight", 1250000m),
        new("StarLight", "StarLight", 1250000m),
        new("Breakdance", "Break Dance", 1500000m),
        new("Riesenrad", "Riesenrad", 1800000m),
        new("---Stalls---/Stage/", "Bühne", 900000m),
        new("/Stage/", "Bühne", 900000m),
        new("Stage", "Bühne", 900000m),
        new("Bühne", "Bühne", 900000m),
        new("Fun_House v1.1", "FunHouse", 850000m),
        new("Fun_House", "FunHouse", 850000m),
        new("Crazy_Manege", "FunHouse", 850000m),
        new("Crazy Manege", "FunHouse", 850000m),
        new("FunHouse", "FunHouse", 850000m),
        new("Pinball_Controller", "Pinball", 1300000m),
        new("Pinball_Employee", "Pinball", 1300000m),
        new("Pinball_KI_Operator", "Pinball", 1300000m),
        new("Pinball", "Pinball", 1300000m),
        new("Flipper", "Pinball", 1300000m),
        new("MusikExpress", "Musik Express", 1650000m),
        new("MusicExpress", "Musik Express", 1650000m),
        new("SoundExpress", "Musik Express", 1650000m),
        new("Teufeltanz", "Teufelstanz", 1100000m),
        new("Teufelstanz", "Teufelstanz", 1100000m),
        new("Spiegel_Carbinet", "Spiegelkabinett", 450000m),
        new("Spiegel_Cabinet", "Spiegelkabinett", 450000m),
    };

    internal static IReadOnlyList<SupportedRide> GetSupportedRides()
    {
        // Entries that share a display name, ignoring case, collapse into one ride priced from the
        // first entry. Rides are then sorted by name.
        return Entries
            .GroupBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(group => new SupportedRide { Name = group.Key, Price = group.First().Price })
            .OrderBy(ride => ride.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    internal static bool TryResolve(string source, out string rideName, out decimal price)
    {
        // A null source is searched as an empty string.
        string value = source ?? string.Empty;
        foreach (RidePriceEntry entry in Entries)
        {
            // Matches a keyword anywhere inside the source, or the whole source equal to a display
            // name. For example, "Break Dance" matches by its display name even though the keyword
            // is written "Breakdance".
            if (value.IndexOf(entry.Keyword, StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.Equals(entry.DisplayName, StringComparison.OrdinalIgnoreCase))
            {
                rideName = entry.DisplayName;
                price = entry.Price;
                return true;
            }
        }

        // On a miss, the name comes from RideDiscovery and the price is 0, so callers must check
        // the result.
        rideName = RideDiscovery.ExtractRideName(value);
        price = 0m;
        return false;
    }

    internal static string GetDisplayName(string rideName, string path)
    {
        // The path is tried before the ride name, so a path keyword wins over a differing name.
        if (TryResolve(path, out string name, out _))
            return name;

        if (TryResolve(rideName, out name, out _))
            return name;

        // With neither resolving, the original ride name is returned, or an empty string for null.
        return rideName ?? string.Empty;
    }

    internal static decimal GetPrice(string rideName, string path, decimal defaultPrice)
    {
        if (TryResolve(path, out _, out decimal price))
            return price;

        if (TryResolve(rideName, out _, out price))
            return price;

        // Used only when neither the path nor the name matches an entry.
        return defaultPrice;
    }
}
