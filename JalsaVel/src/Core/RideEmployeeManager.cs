/*
 * Tracks hired ride staff, at most one per ride and role, stores them in a JSON file and charges
 * their wages. Hire and Fire change the list, save it and tell both lock managers to re-evaluate
 * right away. Load rebuilds the list from disk. Update drops staff of rides no longer owned,
 * charges each wage once per local calendar day and removes anyone who cannot be paid. It also has
 * technicians service their ride every five minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalsaVel.UI;

namespace JalsaVel.Core
{
    internal static class RideEmployeeManager
    {
        internal sealed class Employee
        {
            public string RideName { get; set; } = string.Empty;
            public string Role { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public decimal DailyWage { get; set; }
            /// <summary>
            /// Starts at 100; each paid day adds 2, capped at 100.
            /// </summary>
            public int Satisfaction { get; set; } = 100;
            public string HiredAtUtc { get; set; } = string.Empty;
            /// <summary>
            /// Local date of the last wage paid, as yyyy-MM-dd, compared as plain text with today's
            /// date.
            /// </summary>
            public string LastWageDay { get; set; } = string.Empty;
            /// <summary>
            /// UTC ticks after which the technician's next automatic service check is due.
            /// </summary>
            public long NextTechnicianCheckUtcTicks { get; set; }
            public int ServicesCompleted { get; set; }
        }

        private sealed class SaveData
        {
            public List<Employee> Employees { get; set; } = new List<Employee>();
        }

        private static readonly List<Employee> Employees = new List<Employee>();
        private static readonly string[] Names = { "Lukas", "Mia", "Jonas", "Sophie", "Ben", "Lisa", "Felix", "Anna", "Tom", "Emma", "Paul", "Lena" };

        internal static decimal TotalDailyWages => Employees.Sum(x => x.DailyWage);

        /// <summary>
        /// Returns a copy, so callers can iterate over it while Update or Fire changes the list.
        /// </summary>
        internal static IReadOnlyList<Employee> GetAll() => Employees.ToList();

        internal static Employee GetOperator(string rideName) => Get(rideName, "Operator");
        internal static Employee GetTechnician(string rideName) => Get(rideName, "Techniker");

        internal static bool HasOperator(string rideName) => GetOperator(rideName) != null;
        internal static bool HasTechnician(string rideName) => GetTechnician(rideName) != null;

        internal static void Load()
        {
            // Entries that are null or lack a ride or role are dropped, and then employees of
            // unowned rides are removed. The result is written back so the file matches memory.
            var data = JsonFile.LoadOrCreate(ModPaths.RideEmployeesFile, () => new SaveData());
            Employees.Clear();
            if (data.Employees != null)
                Employees.AddRange(data.Employees.Where(x =>
                    x != null && !string.IsNullOrWhiteSpace(x.RideName) && !string.IsNullOrWhiteSpace(x.Role)));
            RemoveOrphans();
            Save();
        }

        internal static void Save()
        {
            JsonFile.Save(ModPaths.RideEmployeesFile, new SaveData { Employees = Employees.ToList() });
        }

        internal static bool HireOperator(string rideName) => Hire(rideName, "Operator", 90m);
        internal static bool HireTechnician(string rideName) => Hire(rideName, "Techniker", 140m);

        private static string DisplayRole(string role)
        {
            return string.Equals(role, "Operator", StringComparison.OrdinalIgnoreCase)
                ? "Mitarbeiter"
                : role;
        }
        internal static bool Fire(string rideName, string role, bool notify = true)
        {
            var employee = Get(rideName, role);
            if (employee == null)
                return false;
            Employees.Remove(employee);
            Save();
            if (notify)
                Hud.ShowWarning("Mitarbeiter entlassen", $"{employee.Name} arbeitet nicht mehr als {DisplayRole(role)} bei {rideName}.", 6f, "ride-employee-fired-" + rideName + "-" + role);
            // Both lock managers re-evaluate right away instead of waiting for their next timed
            // pass.
            RideControlLockManager.RefreshNow();
            RideOperatorRuntimeLockManager.RefreshNow();
            return true;
        }
        internal static void Update()
        {
            if (Employees.Count == 0)
                return;
            bool changed = RemoveOrphans();
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // Iterates over a copy because unpaid employees are removed from the real list inside
            // the loop.
            foreach (var employee in Employees.ToList())
            {
                if (!string.Equals(employee.LastWageDay, today, StringComparison.Ordinal))
                {
                    // If the payment fails, the employee leaves at once and both locks are
                    // refreshed. The continue also skips that employee's technician check.
                    if (!MoneyManager.TryPay(employee.DailyWage, "Tageslohn " + DisplayRole(employee.Role) + " " + employee.Name))
                    {
                        Employees.Remove(employee);
                        Hud.ShowCritical("Lohn nicht bezahlt", $"{employee.Name} hat {employee.RideName} verlassen ({DisplayRole(employee.Role)}, {employee.DailyWage:N0} €/Tag).", 11f, "ride-employee-unpaid-" + employee.RideName + "-" + employee.Role);
                        changed = true;
                        RideControlLockManager.RefreshNow();
                        RideOperatorRuntimeLockManager.RefreshNow();
                        continue;
                    }
                    employee.LastWageDay = today;
                    employee.Satisfaction = Math.Min(100, employee.Satisfaction + 2);
                    changed = true;
                }
                // Runs for every paid technician on each Update, whether or not a wage was due in
                // this call.
                if (string.Equals(employee.Role, "Techniker", StringComparison.OrdinalIgnoreCase))
                    changed |= TryAutomaticService(employee);
            }
            if (changed)
                Save();
        }
        private static bool Hire(string rideName, string role, decimal wage)
        {
            // Fails for a blank name, an unowned ride or a role already filled, which keeps at
            // most one employee per ride and role.
            if (string.IsNullOrWhiteSpace(rideName) || !RideOwnershipManager.IsOwned(rideName) || Get(rideName, role) != null)
                return false;
            string seed = rideName + role + DateTime.UtcNow.Ticks;
            // The name is picked by hashing the ride, the role and the current tick, so repeated
            // hires for the same ride usually get different names.
            string name = Names[Math.Abs(seed.GetHashCode()) % Names.Length];
            // Setting LastWageDay to today means no wage is charged on the hiring day. The first
            // technician check falls five minutes after hiring.
            var employee = new Employee
            {
                RideName = rideName,
                Role = role,
                Name = name,
                DailyWage = wage,
                LastWageDay = DateTime.Now.ToString("yyyy-MM-dd"),
                HiredAtUtc = DateTime.UtcNow.ToString("O"),
                NextTechnicianCheckUtcTicks = DateTime.UtcNow.AddMinutes(5).Ticks
            };
            Employees.Add(employee);
            Save();
            Hud.ShowSuccess("Mitarbeiter eingestellt", $"{name} arbeitet jetzt als {DisplayRole(role)} bei {rideName} ({wage:N0} €/Tag).", 7f, "ride-employee-hired-" + rideName + "-" + role);
            RideControlLockManager.RefreshNow();
            RideOperatorRuntimeLockManager.RefreshNow();
            return true;
        }
        private static Employee Get(string rideName, string role)
        {
            return Employees.FirstOrDefault(x => string.Equals(x.RideName, rideName, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Role, role, StringComparison.OrdinalIgnoreCase));
        }
        private static bool RemoveOrphans()
        {
            int before = Employees.Count;
            // Returns true when at least one employee of an unowned ride was removed, so callers
            // know the list must be saved.
            Employees.RemoveAll(x => !RideOwnershipManager.IsOwned(x.RideName));
            return Employees.Count != before;
        }

        /// <summary>
        /// Returns true whenever the check was due, even if nothing was serviced, because the next
        /// check time changed and must be saved. Only the first area below 45 is serviced, in the
        /// order lubrication, cleaning, parts. For example, with lubrication 50 and cleaning 30,
        /// cleaning is serviced and parts wait for the next check.
        /// </summary>
        private static bool TryAutomaticService(Employee employee)
        {
            if (employee.NextTechnicianCheckUtcTicks > DateTime.UtcNow.Ticks)
                return false;
            employee.NextTechnicianCheckUtcTicks = DateTime.UtcNow.AddMinutes(5).Ticks;
            var view = RideMaintenanceManager.GetView(employee.RideName);
            bool performed = false;
            if (view.Lubrication < 45m)
                performed = RideMaintenanceManager.ServiceLubrication(employee.RideName);
            else if (view.Cleaning < 45m)
                performed = RideMaintenanceManager.ServiceCleaning(employee.RideName);
            else if (view.Parts < 45m)
                performed = RideMaintenanceManager.ServiceParts(employee.RideName);
            // The counter and message depend on the maintenance manager reporting that a service
            // was done.
            if (performed)
            {
                employee.ServicesCompleted++;
                Hud.ShowSuccess("Techniker-Wartung", employee.Name + " hat " + employee.RideName + " automatisch gewartet.", 7f, "technician-service-" + employee.RideName);
            }
            return true;
        }
    }
}
