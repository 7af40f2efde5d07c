/*
 * Tracks rides under construction as a map from ride name, compared without regard to case, to the
 * UTC time in ticks when building ends, and keeps it in construction.json. StartConstruction adds
 * an entry and announces it, and the query methods compare the stored time with the current clock.
 * Update, called repeatedly, removes finished entries, announces them and saves. Load replaces the
 * in-memory map with the file's contents, so it belongs before the other calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalsaVel.UI;

namespace JalsaVel.Core
{
    internal static class ConstructionManager
    {
        private sealed class SaveData { public Dictionary<string, long> Projects { get; set; } = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase); }
        private static readonly Dictionary<string, long> Projects = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static string FilePath => Path.Combine(ModPaths.DirectoryPath, "construction.json");

        internal static int ActiveCount => Projects.Count;

        internal static void Load()
        {
            var data = JsonFile.LoadOrCreate(FilePath, () => new SaveData());
            Projects.Clear();
            if (data?.Projects == null) return;
            foreach (var item in data.Projects) Projects[item.Key] = item.Value;
        }

        internal static void Save()
        {
            JsonFile.Save(FilePath, new SaveData { Projects = new Dictionary<string, long>(Projects, StringComparer.OrdinalIgnoreCase) });
        }

        /// <summary>
        /// Does nothing when the name is blank or construction times are turned off. The duration
        /// is the base setting (at least 1) plus one minute per full 25,000 of price, capped at 20
        /// extra minutes. For example, base 10 with price 130,000 gives 10 + 5 = 15 minutes, and a
        /// price of 1,000,000 still adds only 20. Starting again for the same ride replaces its end
        /// time.
        /// </summary>
        internal static void StartConstruction(string rideName, decimal purchasePrice)
        {
            if (string.IsNullOrWhiteSpace(rideName) || !ModSettings.Current.EnableConstructionTimes) return;
            int baseMinutes = Math.Max(1, ModSettings.Current.BaseConstructionTimeMinutes);
            int priceMinutes = (int)Math.Min(20, Math.Floor(Math.Max(0m, purchasePrice) / 25000m));
            int minutes = baseMinutes + priceMinutes;
            Projects[rideName] = DateTime.UtcNow.AddMinutes(minutes).Ticks;
            Save();
            Hud.ShowMessage($"🏗 {rideName} wird gebaut · Fertig in {minutes} Min.", 5f);
            ParkAnnouncementManager.AnnounceConstructionStarted(rideName);
        }

        /// <summary>
        /// A ride whose end time has passed counts as operational at once, even before Update
        /// removes its entry.
        /// </summary>
        internal static bool IsUnderConstruction(string rideName)
            => !string.IsNullOrWhiteSpace(rideName) && Projects.TryGetValue(rideName, out long ticks) && ticks > DateTime.UtcNow.Ticks;

        internal static bool IsOperational(string rideName) => !IsUnderConstruction(rideName);

        /// <summary>
        /// Returns zero for unknown rides and for end times already passed, never a negative span.
        /// </summary>
        internal static TimeSpan Remaining(string rideName)
            => Projects.TryGetValue(rideName, out long ticks) ? TimeSpan.FromTicks(Math.Max(0, ticks - DateTime.UtcNow.Ticks)) : TimeSpan.Zero;

        internal static void Remove(string rideName)
        {
            if (Projects.Remove(rideName)) Save();
        }

        /// <summary>
        /// Finished names are collected into a list first, because entries cannot be removed from
        /// the dictionary while it is being enumerated. The file is saved once, and only if
        /// something finished.
        /// </summary>
        internal static void Update()
        {
            long now = DateTime.UtcNow.Ticks;
            var finished = Projects.Where(x => x.Value <= now).Select(x => x.Key).ToList();
            foreach (string ride in finished)
            {
                Projects.Remove(ride);
                Hud.ShowMessage($"✅ Bau abgeschlossen · {ride} ist jetzt betriebsbereit", 6f);
                ParkAnnouncementManager.AnnounceConstructionFinished(ride);
                ModLog.Debug("[Bau] Fertiggestellt: " + ride);
            }
            if (finished.Count > 0) Save();
        }
    }
}
