/*
 * Writes session and all-time economy figures, the current balance and per-ride counts to a
 * timestamped CSV in the mod directory and returns its path. Rows have three semicolon-separated
 * columns (section, metric, value), with the header written first and each section's rows appended
 * in a fixed order.
 */
using System.Globalization;
using System.Text;

namespace JalsaVel.Core;

internal static class StatisticsExporter
{
    internal static string ExportCsv()
    {
        var session = EconomyStatistics.GetSession();
        var total = EconomyStatistics.GetTotal();
        // The invariant-culture stamp has no colons, so it is valid in a file name; two exports
        // within the same second share a name and the later one overwrites.
        string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        string path = Path.Combine(ModPaths.DirectoryPath, $"statistics_{stamp}.csv");
        StringBuilder csv = new();
        csv.AppendLine("Bereich;Kennzahl;Wert");
        AppendSnapshot(csv, "Sitzung", session);
        AppendSnapshot(csv, "Gesamt", total);
        csv.AppendLine($"Aktuell;Kontostand;{FormatMoney(MoneyManager.Balance)}");
        AppendRides(csv, "Sitzung Fahrgeschäft", RideStatistics.GetSessionRideCounts());
        AppendRides(csv, "Gesamt Fahrgeschäft", RideStatistics.GetRideCounts());
        // UTF8Encoding(true) writes a byte order mark before the text.
        File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
        ModLog.Debug("[Statistics] CSV exportiert: " + path);
        return path;
    }

    private static void AppendSnapshot(StringBuilder csv, string section, EconomyStatistics.Snapshot data)
    {
        csv.AppendLine($"{section};Einnahmen;{FormatMoney(data.IncomeTotal)}");
        csv.AppendLine($"{section};Kasseneinnahmen;{FormatMoney(data.CashierIncome)}");
        csv.AppendLine($"{section};Chip-Einnahmen;{FormatMoney(data.ChipIncome)}");
        csv.AppendLine($"{section};Ausgaben;{FormatMoney(data.ExpensesTotal)}");
        csv.AppendLine($"{section};Gewinn;{FormatMoney(data.Profit)}");
        csv.AppendLine($"{section};Verkäufe;{data.SaleCount}");
        csv.AppendLine($"{section};Chips;{data.ChipCount}");
        csv.AppendLine($"{section};Fahrten;{data.RideCount}");
        csv.AppendLine($"{section};Spielzeit Sekunden;{data.PlaySeconds.ToString("0.00", CultureInfo.InvariantCulture)}");
        csv.AppendLine($"{section};Einnahmen pro Stunde;{FormatMoney(data.IncomePerHour)}");
        csv.AppendLine($"{section};Durchschnitt Verkauf;{FormatMoney(data.AverageSale)}");
        csv.AppendLine($"{section};Durchschnitt Chip;{FormatMoney(data.AverageChip)}");
        csv.AppendLine($"{section};Durchschnitt Fahrt;{FormatMoney(data.AverageRideExpense)}");
    }

    private static void AppendRides(StringBuilder csv, string section, IReadOnlyDictionary<string, int> rides)
    {
        // Highest count first, ties by name ignoring case: {B:5, a:5, C:9} gives C, a, B.
        foreach (var ride in rides.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
        {
            csv.AppendLine($"{section};{Escape(ride.Key)};{ride.Value}");
        }
    }
    private static string FormatMoney(decimal value)
    {
        // Invariant culture always gives a dot and two decimals: 1234.5 becomes "1234.50".
        return value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static string Escape(string value)
    {
        // Keeps ride names from breaking the layout: semicolons become commas and line breaks
        // become spaces.
        return value.Replace(";", ",").Replace("\r", " ").Replace("\n", " ");
    }
}
