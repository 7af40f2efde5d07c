/*
 * Keeps one hired employee per owned food stand in memory and writes the whole list to a JSON file
 * after each change. Load must run before the other methods see stored staff. Hire and Fire add or
 * remove entries, Update charges daily wages and drops staff whose stand is gone or unowned, and
 * RecordSale counts sales into per-day statistics. Stands are looked up through FoodStandRegistry
 * and wages are paid through MoneyManager. The two multiplier methods turn a stand's employee
 * level into factors for revenue and sale interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalsaVel.UI;

namespace JalsaVel.Core
{
    internal static class GastroEmployeeManager
    {
        /// <summary>
        /// Shared list that every method reads and changes; GetForStand returns the first match, so
        /// Hire refuses a second employee for a stand id already present.
        /// </summary>
        private static readonly List<Employee> Employees = new();
        private static readonly string[] Names = { "Lisa", "Max", "Tom", "Sophie", "Lena", "Ben", "Mia", "Jonas", "Emma", "Paul", "Anna", "Felix" };
        /// <summary>
        /// Sum over all employees, so it is 0 when nobody is hired.
        /// </summary>
        internal static decimal TotalDailyWages => Employees.Sum(x => x.DailyWage);

        /// <summary>
        /// Returns a copy, so callers can enumerate it while Hire, Fire or Update change the list.
        /// </summary>
        internal static IReadOnlyList<Employee> GetAll() => Employees.ToList();

        internal static Employee? GetForStand(string standId)
        {
            // Stand ids compare case-insensitively, so "grill1" and "GRILL1" name the same stand.
            return Employees.FirstOrDefault(x => string.Equals(x.StandId, standId, StringComparison.OrdinalIgnoreCase));
        }

        internal static void Load()
        {
            // When the file cannot supply data, an empty save is used; null entries and entries
            // with a blank stand id are then dropped.
            var data = JsonFile.LoadOrCreate(ModPaths.GastroEmployeesFile, () => new SaveData());
            Employees.Clear();
            if (data.Employees is not null)
                Employees.AddRange(data.Employees.Where(x => x is not null && !string.IsNullOrWhiteSpace(x.StandId)));

            foreach (var employee in Employees)
                EnsureCurrentDay(employee);

            // Writes the filtered, day-rolled list back so the file matches memory right after
            // loading.
            Save();
        }

        internal static void Save()
        {
            JsonFile.Save(ModPaths.GastroEmployeesFile, new SaveData
            {
                Employees = Employees.ToList()
            });
        }

        /// <summary>
        /// Fails when the stand is null, not owned or already staffed. Levels other than "Profi"
        /// and "Verkäufer" get the lowest profile (wage 50, sale value 5, 62 seconds), but Level
        /// stores the string as passed, so the multipliers match it only when it equals "Aushilfe".
        /// </summary>
        internal static bool Hire(FoodStandRegistry.FoodStandRecord stand, string level)
        {
            if (stand is null || !stand.Owned || GetForStand(stand.Id) is not null)
                return false;

            var profile = level switch
            {
                "Profi" => (120m, 8m, 28),
                "Verkäufer" => (75m, 6m, 42),
                _ => (50m, 5m, 62)
            };
            // Picks a name by hashing the stand id joined with the current tick count and taking
            // the result modulo the number of names, so repeated hires at one stand can get
            // different names.
            var name = Names[Math.Abs((stand.Id + DateTime.UtcNow.Ticks).GetHashCode()) % Names.Length];
            // LastWageDay starts as today's local date, so the first wage is charged on the next
            // local day; NextSaleUtcTicks is set one interval ahead of now.
            var employee = new Employee
            {
                StandId = stand.Id,
                Name = name,
                Level = level,
                DailyWage = profile.Item1,
                SaleValue = profile.Item2,
                IntervalSeconds = profile.Item3,
                HiredAtUtc = DateTime.UtcNow.ToString("O"),
                LastWageDay = DateTime.Now.ToString("yyyy-MM-dd"),
                StatisticsDay = DateTime.Now.ToString("yyyy-MM-dd"),
                NextSaleUtcTicks = DateTime.UtcNow.AddSeconds(profile.Item3).Ticks
            };
            Employees.Add(employee);
            Save();
            Hud.ShowSuccess("Mitarbeiter eingestellt", $"{name} arbeitet jetzt an {stand.ObjectName}.", 6f, "employee-hired-" + stand.Id);
            return true;
        }

        internal static bool Fire(string standId, bool notify = true)
        {
            var employee = GetForStand(standId);
            if (employee is null)
                return false;

            // Save runs whenever an employee was found; notify only controls the HUD warning.
            Employees.Remove(employee);
            Save();
            if (notify)
                Hud.ShowWarning("Mitarbeiter entlassen", $"{employee.Name} wurde aus der Gastronomie entfernt.", 5f, "employee-fired-" + standId);
            return true;
        }

        internal static void Update()
        {
            if (Employees.Count == 0)
                return;
            var changed = false;
            // Iterates a copy because employees are removed from the list inside the loop.
            foreach (var employee in Employees.ToList())
            {
                var stand = FoodStandRegistry.GetById(employee.StandId);
                // Staff of a stand that no longer exists or is no longer owned are dropped without
                // a message.
                if (stand is null || !stand.Owned)
                {
                    Employees.Remove(employee);
                    changed = true;
                    continue;
                }
                EnsureCurrentDay(employee);
                var today = DateTime.Now.ToString("yyyy-MM-dd");
                // The wage is due once per local calendar day. After several missed days only one
                // wage is charged, because LastWageDay jumps straight to today. Example: with a
                // wage of 75 and a balance of 60, the employee leaves instead of being paid.
                if (!string.Equals(employee.LastWageDay, today, StringComparison.Ordinal))
                {
                    if (MoneyManager.Balance < employee.DailyWage)
                    {
                        Employees.Remove(employee);
                        Hud.ShowCritical("Lohn nicht bezahlt", $"{employee.Name} hat {stand.ObjectName} verlassen. Es fehlten {employee.DailyWage:N0} € Lohn.", 11f, "employee-unpaid-" + stand.Id);
                    }
                    else
                    {
                        MoneyManager.TryPay(employee.DailyWage, "Tageslohn " + employee.Name);
                        employee.LastWageDay = today;
                        // Each paid day raises satisfaction by 2, capped at 100.
                        employee.Satisfaction = Math.Min(100, employee.Satisfaction + 2);
                    }
                    changed = true;
                }
            }
            if (changed)
                Save();
        }

        /// <summary>
        /// A stand without an employee, or with a level outside the three listed, gets a factor of
        /// 0.
        /// </summary>
        internal static decimal RevenueMultiplier(string standId)
        {
            return GetForStand(standId)?.Level switch
            {
                "Profi" => 1.15m,
                "Verkäufer" => 1.00m,
                "Aushilfe" => 0.90m,
                _ => 0m
            };
        }

        /// <summary>
        /// Profi shortens the interval to 0.85 and Aushilfe lengthens it to 1.15; no employee or an
        /// unlisted level gives 10.
        /// </summary>
        internal static float IntervalMultiplier(string standId)
        {
            return GetForStand(standId)?.Level switch
            {
                "Profi" => 0.85f,
                "Verkäufer" => 1.0f,
                "Aushilfe" => 1.15f,
                _ => 10f
            };
        }

        /// <summary>
        /// Does nothing for stands without staff. Otherwise it rolls the day first so yesterday's
        /// counts do not carry over, clamps negative revenue to 0 and saves on every sale.
        /// </summary>
        internal static void RecordSale(string standId, decimal revenue)
        {
            var employee = GetForStand(standId);
            if (employee is null)
                return;
            EnsureCurrentDay(employee);
            employee.TodaySales += 1;
            employee.TodayRevenue += Math.Max(0m, revenue);
            Save();
        }

        /// <summary>
        /// Compares the stored statistics day with today's local date string and zeroes sales and
        /// revenue when they differ; LastWageDay is not touched here.
        /// </summary>
        private static void EnsureCurrentDay(Employee employee)
        {
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            if (!string.Equals(employee.StatisticsDay, today, StringComparison.Ordinal))
            {
                employee.StatisticsDay = today;
                employee.TodaySales = 0;
                employee.TodayRevenue = 0m;
            }
        }

        /// <summary>
        /// Serialized record. Level, DailyWage, SaleValue and IntervalSeconds come from the hire
        /// profile; HiredAtUtc is stored in round-trip format, while LastWageDay and StatisticsDay
        /// hold local yyyy-MM-dd strings.
        /// </summary>
        internal sealed class Employee
        {
            public string StandId { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Level { get; set; } = "Aushilfe";
            public decimal DailyWage { get; set; }
            public decimal SaleValue { get; set; }
            public int IntervalSeconds { get; set; }
            public int Satisfaction { get; set; } = 100;
            public string HiredAtUtc { get; set; } = string.Empty;
            public string LastWageDay { get; set; } = string.Empty;
            public long NextSaleUtcTicks { get; set; }
            public string StatisticsDay { get; set; } = string.Empty;
            public int TodaySales { get; set; }
            public decimal TodayRevenue { get; set; }
        }

        /// <summary>
        /// Root object of the JSON file; Load treats a null list like an empty one.
        /// </summary>
        private sealed class SaveData
        {
            public List<Employee> Employees { get; set; } = new();
        }
    }
}
