/*
 * Starts a fresh company. It first copies every listed save file into a new timestamped backup
 * folder and queues a snapshot of their contents online. It then calls each subsystem's reset in
 * turn and blanks the company profile last. The backup copy and the snapshot share one list of
 * save files, so a file added to that list ends up in both. Any exception stops the sequence and
 * comes back as an error message.
 */
using System.Collections.Generic;
using System.IO;

namespace JalsaVel.Core
{
    internal static class CompanyResetManager
    {
        /// <summary>
        /// Files that are copied to the backup and read into the snapshot; entries that do not
        /// exist on disk are skipped by both.
        /// </summary>
        private static readonly string[] SaveFiles =
        {
            ModPaths.MoneyFile,
            ModPaths.StatisticsFile,
            ModPaths.EconomyStatisticsFile,
            ModPaths.RideOwnershipFile,
            ModPaths.RideOperatingCostsFile,
            ModPaths.RideMarketFile,
            ModPaths.AchievementsFile,
            ModPaths.RideInspectionFile,
            ModPaths.RideMaintenanceFile,
            ModPaths.RideIncomeFile,
            ModPaths.FoodStandRegistryFile,
            ModPaths.OnlineConfigFile,
            ModPaths.OnlineSessionFile,
            ModPaths.CompanyProfileFile,
            ModPaths.FriendsFile
        };

        internal static bool StartNewCompany(out string backupPath, out string error)
        {
            backupPath = string.Empty;
            error = string.Empty;
            try
            {
                backupPath = CreateBackup();
                // The snapshot and the balance are taken before ResetToStartBalance runs, so they
                // describe the company being replaced.
                OnlineManager.QueueCompanyBackup(CaptureSnapshot(), "new_company", MoneyManager.Balance);
                MoneyManager.ResetToStartBalance();
                EconomyStatistics.ResetAll();
                RideOwnershipManager.ResetOwnership();
                RideMarketManager.ResetMarket();
                RideOperatingCostManager.ResetAll();
                RideInspectionManager.ResetAll();
                RideIncomeManager.ResetAll();
                FoodStandRegistry.ResetOwnership();
                AchievementManager.ResetAll();
                OnlineManager.ResetProfileForNewCompany();
                // The profile is reset last, which leaves it unlocked so that a new profile can be
                // saved afterwards.
                CompanyProfileManager.ResetForNewCompany();
                ModLog.Debug("[Unternehmen] Neues Unternehmen gestartet. Backup: " + backupPath);
                return true;
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                ModLog.Error($"[Unternehmen] Zurücksetzen fehlgeschlagen: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Maps each existing file's name, without its folder and compared without regard to case,
        /// to its full text. A file that cannot be read is logged and left out rather than failing
        /// the reset.
        /// </summary>
        private static Dictionary<string, string> CaptureSnapshot()
        {
            var result = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string source in SaveFiles)
            {
                try
                {
                    if (File.Exists(source))
                        result[Path.GetFileName(source)] = File.ReadAllText(source);
                }
                catch (System.Exception ex)
                {
                    ModLog.Warning("[Backup] Datei konnte nicht in Server-Snapshot aufgenommen werden: " + ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Creates a folder named Reset_ plus the local time to the second. If that folder exists,
        /// suffixes _1, _2 and so on are tried, e.g. a second reset in the same second gets
        /// Reset_&lt;stamp&gt;_1. Copy errors are not caught here, so they abort StartNewCompany
        /// before any reset runs.
        /// </summary>
        private static string CreateBackup()
        {
            Directory.CreateDirectory(ModPaths.BackupsDirectory);
            string stamp = System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string target = Path.Combine(ModPaths.BackupsDirectory, "Reset_" + stamp);
            int index = 1;
            while (Directory.Exists(target))
                target = Path.Combine(ModPaths.BackupsDirectory, $"Reset_{stamp}_{index++}");
            Directory.CreateDirectory(target);
            foreach (string source in SaveFiles)
            {
                if (!File.Exists(source)) continue;
                File.Copy(source, Path.Combine(target, Path.GetFileName(source)), true);
            }
            return target;
        }
    }
}
