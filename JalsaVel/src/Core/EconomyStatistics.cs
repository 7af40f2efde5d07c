/*
 * Tracks the mod's money and playtime figures in two parallel records: a lifetime one stored as
 * JSON and a per-session one kept only in memory. Load must run first. It reads or creates the
 * file, clamps negative values, stamps a first-use time and enables saving; until then Save and
 * UpdatePlayTime do nothing. Each Record method adds a positive amount to both records and then
 * calls Save. UpdatePlayTime, called repeatedly, accumulates elapsed real time and autosaves every
 * ten seconds together with RideStatistics. Snapshots derive totals and averages from either
 * record on demand.
 */
using System;
using UnityEngine;
using JalsaVel.UI;

namespace JalsaVel.Core
{
    internal static class EconomyStatistics
    {
        /// <summary>
        /// Shape of the saved file; the same type also serves as the unsaved session record, where
        /// FirstUseUtc and SchemaVersion simply keep their defaults.
        /// </summary>
        internal sealed class StatisticsSave
        {
            public decimal CashierIncome { get; set; }
            public decimal ChipIncome { get; set; }
            public decimal GastronomyIncome { get; set; }
            public decimal RideBusinessIncome { get; set; }
            public decimal RideExpenses { get; set; }
            public decimal ElectricityExpenses { get; set; }
            public decimal InsuranceExpenses { get; set; }
            public decimal RepairExpenses { get; set; }
            public int SaleCount { get; set; }
            public int ChipCount { get; set; }
            public int RideCount { get; set; }
            public double PlaySeconds { get; set; }
            public string FirstUseUtc { get; set; } = string.Empty;
            public int SchemaVersion { get; set; } = 1;
        }

        /// <summary>
        /// Read-only view whose sums are precomputed by CreateSnapshot; each derived property
        /// returns 0 rather than dividing by a zero count or zero playtime.
        /// </summary>
        internal sealed class Snapshot
        {
            public decimal IncomeTotal { get; init; }
            public decimal CashierIncome { get; init; }
            public decimal ChipIncome { get; init; }
            public decimal GastronomyIncome { get; init; }
            public decimal RideBusinessIncome { get; init; }
            public decimal ExpensesTotal { get; init; }
            public decimal RideExpenses { get; init; }
            public decimal ElectricityExpenses { get; init; }
            public decimal InsuranceExpenses { get; init; }
            public decimal RepairExpenses { get; init; }
            public int SaleCount { get; init; }
            public int ChipCount { get; init; }
            public int RideCount { get; init; }
            public double PlaySeconds { get; init; }

            public decimal Profit
            {
                get { return IncomeTotal - ExpensesTotal; }
            }

            public decimal IncomePerHour
            {
                get
                {
                    if (PlaySeconds <= 0.0)
                        return 0m;

                    // Divides by hours played, for example 120 € over 1800 seconds gives 120 / 0.5
                    // = 240 € per hour.
                    return IncomeTotal / (decimal)(PlaySeconds / 3600.0);
                }
            }

            public decimal AverageSale
            {
                get
                {
                    if (SaleCount <= 0)
                        return 0m;

                    // Uses cashier income only, because SaleCount is raised only for cashier
                    // sales, not for gastronomy or ride business income.
                    return CashierIncome / SaleCount;
                }
            }

            public decimal AverageChip
            {
                get
                {
                    if (ChipCount <= 0)
                        return 0m;

                    return ChipIncome / ChipCount;
                }
            }

            public decimal AverageRideExpense
            {
                get
                {
                    if (RideCount <= 0)
                        return 0m;

                    // RideCount is raised only by RecordRideExpense, so this is the mean cost per
                    // recorded ride.
                    return RideExpenses / RideCount;
                }
            }
        }

        /// <summary>
        /// The lifetime record is loaded from and written to the file; the session record covers
        /// the time since Load or ResetSession and is never written.
        /// </summary>
        private static StatisticsSave total = new StatisticsSave();
        private static StatisticsSave session = new StatisticsSave();
        /// <summary>
        /// Last realtimeSinceStartup value seen by UpdatePlayTime, reset wherever timing restarts
        /// so the next delta is measured from that point.
        /// </summary>
        private static float lastRealtime;
        /// <summary>
        /// Guards Save and UpdatePlayTime so a default record is never written over the file before
        /// Load has read it.
        /// </summary>
        private static bool loaded;
        private static float lastAutosaveRealtime;

        internal static void Load()
        {
            total = JsonFile.LoadOrCreate(
                ModPaths.EconomyStatisticsFile,
                delegate { return new StatisticsSave(); });

            // Clamps negative values from an edited or damaged file to zero before anything adds
            // to them.
            Sanitize(total);

            // An existing first-use stamp is kept; only a blank one is replaced with the current
            // UTC time in round-trip format.
            if (string.IsNullOrWhiteSpace(total.FirstUseUtc))
                total.FirstUseUtc = DateTime.UtcNow.ToString("O");

            // The schema version is set to 1 whatever the file held.
            total.SchemaVersion = 1;
            session = new StatisticsSave();
            // Both timers restart here so the first UpdatePlayTime delta is measured from load
            // rather than from game start.
            lastRealtime = Time.realtimeSinceStartup;
            lastAutosaveRealtime = lastRealtime;
            loaded = true;
            // Writes the sanitized, stamped record back at once; loaded is already true, otherwise
            // Save would return without writing.
            Save();

            Snapshot t = GetTotal();
            ModLog.Debug(
                "[Statistics] Gesamt geladen: Verkäufe=" +
                t.SaleCount +
                ", Kasse=" + t.CashierIncome.ToString("0.00") + " €" +
                ", Chips=" + t.ChipCount + "/" + t.ChipIncome.ToString("0.00") + " €" +
                ", Fahrten=" + t.RideCount +
                ", Ausgaben=" + t.ExpensesTotal.ToString("0.00") + " €" +
                ", Spielzeit=" + FormatDuration(t.PlaySeconds));
        }

        internal static void UpdatePlayTime()
        {
            if (!loaded)
                return;

            float now = Time.realtimeSinceStartup;
            // Clamped at zero so a timer that goes backwards never subtracts playtime.
            float delta = Math.Max(0f, now - lastRealtime);
            lastRealtime = now;

            // Spikes after mod reloads or hitches should not be counted
            // as extra playtime.
            if (delta <= 5f)
            {
                // A delta over five seconds is dropped entirely, not capped: a 7-second gap adds
                // nothing, while lastRealtime still moves forward.
                session.PlaySeconds += delta;
                total.PlaySeconds += delta;
            }

            // The autosave check runs whether or not the delta was counted, writing both the
            // economy and the ride statistics files.
            if (now - lastAutosaveRealtime >= 10f)
            {
                lastAutosaveRealtime = now;
                Save();
                RideStatistics.Save();
            }
        }

        internal static void RecordIncome(IncomeKind kind, decimal amount)
        {
            // Negative amounts become zero and zero returns early, so no counter or total moves
            // for such a call.
            amount = Math.Max(0m, amount);

            if (amount <= 0m)
                return;

            switch (kind)
            {
                case IncomeKind.CashierSale:
                    session.CashierIncome += amount;
                    total.CashierIncome += amount;
                    session.SaleCount++;
                    total.SaleCount++;
                    break;

                case IncomeKind.VisitorChip:
                    session.ChipIncome += amount;
                    total.ChipIncome += amount;
                    session.ChipCount++;
                    total.ChipCount++;
                    break;

                case IncomeKind.Gastronomy:
                    session.GastronomyIncome += amount;
                    total.GastronomyIncome += amount;
                    break;

                // Any kind other than the three named ones is booked as ride business income, and
                // no count is raised for it.
                default:
                    session.RideBusinessIncome += amount;
                    total.RideBusinessIncome += amount;
                    break;
            }

            // Saves after every single income event rather than in batches.
            Save();
        }

        internal static void RecordRideExpense(decimal amount)
        {
            amount = Math.Max(0m, amount);
            if (amount <= 0m)
                return;

            session.RideExpenses += amount;
            total.RideExpenses += amount;
            session.RideCount++;
            // Every positive ride expense counts as one ride.
            total.RideCount++;
            Save();
        }

        internal static void RecordBusinessExpense(BusinessExpenseKind kind, decimal amount)
        {
            amount = Math.Max(0m, amount);
            if (amount <= 0m)
                return;

            switch (kind)
            {
                case BusinessExpenseKind.Electricity:
                    session.ElectricityExpenses += amount;
                    total.ElectricityExpenses += amount;
                    break;
                case BusinessExpenseKind.Insurance:
                    session.InsuranceExpenses += amount;
                    total.InsuranceExpenses += amount;
                    break;
                // Any kind other than electricity or insurance is booked as repairs.
                default:
                    session.RepairExpenses += amount;
                    total.RepairExpenses += amount;
                    break;
            }
            Save();
        }

        internal static Snapshot GetSession()
        {
            // The snapshot holds copies of the values, so later Record calls do not change a
            // snapshot already returned.
            return CreateSnapshot(session);
        }

        internal static Snapshot GetTotal()
        {
            return CreateSnapshot(total);
        }

        internal static void ResetSession()
        {
            // Only the session figures and timers restart; the lifetime record is left as is and
            // nothing is saved.
            session = new StatisticsSave();
            lastRealtime = Time.realtimeSinceStartup;
            lastAutosaveRealtime = lastRealtime;
            RideStatistics.ResetSession();
            ModLog.Debug("[Statistics] Sitzungsstatistik wurde zurückgesetzt.");
        }

        internal static void ResetAll()
        {
            // Also clears FirstUseUtc, so the saved file holds an empty stamp, which the next Load
            // replaces with a new time.
            total = new StatisticsSave();
            session = new StatisticsSave();
            lastRealtime = Time.realtimeSinceStartup;
            lastAutosaveRealtime = lastRealtime;
            Save();
            RideStatistics.Reset();
            ModLog.Debug("[Statistics] Alle Geld- und Fahrstatistiken wurden zurückgesetzt.");
        }

        internal static void Save()
        {
            if (!loaded)
                return;

            // Only the lifetime record is written.
            JsonFile.Save(ModPaths.EconomyStatisticsFile, total);
        }

        internal static string FormatDuration(double seconds)
        {
            // Negative input is shown as zero.
            TimeSpan value = TimeSpan.FromSeconds(Math.Max(0d, seconds));

            if (value.TotalHours >= 1d)
                return ((int)value.TotalHours) + " Std. " + value.Minutes.ToString("00") + " Min.";

            // Under an hour: 125 seconds gives "2 Min. 05 Sek.".
            return value.Minutes + " Min. " + value.Seconds.ToString("00") + " Sek.";
        }

        private static Snapshot CreateSnapshot(StatisticsSave value)
        {
            // Totals are always recomputed from the parts, so they stay consistent with the stored
            // categories.
            decimal incomeTotal =
                value.CashierIncome +
                value.ChipIncome +
                value.GastronomyIncome +
                value.RideBusinessIncome;
            decimal expensesTotal = value.RideExpenses + value.ElectricityExpenses + value.InsuranceExpenses + value.RepairExpenses;

            return new Snapshot
            {
                CashierIncome = value.CashierIncome,
                ChipIncome = value.ChipIncome,
                GastronomyIncome = value.GastronomyIncome,
                RideBusinessIncome = value.RideBusinessIncome,
                IncomeTotal = incomeTotal,
                RideExpenses = value.RideExpenses,
                ElectricityExpenses = value.ElectricityExpenses,
                InsuranceExpenses = value.InsuranceExpenses,
                RepairExpenses = value.RepairExpenses,
                ExpensesTotal = expensesTotal,
                SaleCount = value.SaleCount,
                ChipCount = value.ChipCount,
                RideCount = value.RideCount,
                PlaySeconds = value.PlaySeconds
            };
        }

        /// <summary>
        /// Clamps every sum, count and playtime to zero or more; FirstUseUtc and SchemaVersion are
        /// handled in Load.
        /// </summary>
        private static void Sanitize(StatisticsSave value)
        {
            value.CashierIncome = Math.Max(0m, value.CashierIncome);
            value.ChipIncome = Math.Max(0m, value.ChipIncome);
            value.GastronomyIncome = Math.Max(0m, value.GastronomyIncome);
            value.RideBusinessIncome = Math.Max(0m, value.RideBusinessIncome);
            value.RideExpenses = Math.Max(0m, value.RideExpenses);
            value.ElectricityExpenses = Math.Max(0m, value.ElectricityExpenses);
            value.InsuranceExpenses = Math.Max(0m, value.InsuranceExpenses);
            value.RepairExpenses = Math.Max(0m, value.RepairExpenses);
            value.SaleCount = Math.Max(0, value.SaleCount);
            value.ChipCount = Math.Max(0, value.ChipCount);
            value.RideCount = Math.Max(0, value.RideCount);
            value.PlaySeconds = Math.Max(0d, value.PlaySeconds);
        }
    }
}
