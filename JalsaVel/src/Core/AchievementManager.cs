/*
 * Tracks forty tiered achievements (ten metric series of four tiers each) against live game
 * statistics. It pays cash rewards, grants permanent discounts capped at 35 % and titles, and
 * queues unlock popups. Load must run first: until it sets the loaded flag, Update, RecordRepair
 * and Save do nothing. Update raises the stored peak balance every frame, runs
 * EvaluateAchievements on a five-second timer and moves popups from the queue to the screen one at
 * a time, and DrawPopup renders them. All progress lives in one save object written to a JSON
 * file; GetViews combines the static definitions with that save into display rows.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace JalsaVel.Core
{
    internal static class AchievementManager
    {
        /// <summary>
        /// Selects which statistic GetProgress reads; every definition in a series shares one kind.
        /// </summary>
        internal enum MetricKind
        {
            PeakBalance,
            Sales,
            PaidRides,
            Chips,
            PlayHours,
            Revenue,
            Profit,
            OwnedRides,
            Repairs,
            BusinessCosts
        }

        /// <summary>
        /// Snapshot row handed out by GetViews; Progress is capped at Target, so a finished entry
        /// never shows more than its goal.
        /// </summary>
        internal sealed class AchievementView
        {
            internal string Id { get; init; } = string.Empty;
            internal string Category { get; init; } = string.Empty;
            internal string Tier { get; init; } = string.Empty;
            internal string Name { get; init; } = string.Empty;
            internal string Description { get; init; } = string.Empty;
            internal decimal Progress { get; init; }
            internal decimal Target { get; init; }
            internal decimal Reward { get; init; }
            internal bool Unlocked { get; init; }
            internal string BonusText { get; init; } = string.Empty;
            internal string TitleReward { get; init; } = string.Empty;
        }

        /// <summary>
        /// Static description of one tier, built once when the class initializes; the three
        /// discount fields and TitleReward stay zero or empty unless SetReward fills them.
        /// </summary>
        private sealed class Definition
        {
            internal string Id = string.Empty;
            internal string Category = string.Empty;
            internal string Tier = string.Empty;
            internal string Name = string.Empty;
            internal string Description = string.Empty;
            internal MetricKind Metric;
            internal decimal Target;
            internal decimal Reward;
            /// <summary>
            /// Percentage points added to the saved discount on unlock, before the sum is clamped
            /// to 0–35.
            /// </summary>
            internal decimal ElectricityDiscount;
            internal decimal InsuranceDiscount;
            internal decimal RepairDiscount;
            internal string TitleReward = string.Empty;
        }

        /// <summary>
        /// Everything persisted to the achievements file; the set of unlocked ids is created with a
        /// case-insensitive comparer.
        /// </summary>
        private sealed class AchievementSave
        {
            public HashSet<string> Unlocked { get; set; } = new(StringComparer.OrdinalIgnoreCase);
            public decimal PeakBalance { get; set; }
            /// <summary>
            /// Counted here by RecordRepair rather than read from the economy statistics; it feeds
            /// the Repairs metric.
            /// </summary>
            public int RepairCount { get; set; }
            public decimal ElectricityDiscountPercent { get; set; }
            public decimal InsuranceDiscountPercent { get; set; }
            public decimal RepairDiscountPercent { get; set; }
            public string ActiveTitle { get; set; } = "Kirmes-Neuling";
            /// <summary>
            /// Load resets it to 1 on every load.
            /// </summary>
            public int SchemaVersion { get; set; } = 1;
        }

        /// <summary>
        /// Text for one queued unlock banner: tier plus name, and the reward line.
        /// </summary>
        private sealed class Popup
        {
            internal string Name = string.Empty;
            internal string Reward = string.Empty;
        }

        /// <summary>
        /// Ids are the series prefix plus an English tier key, e.g. rides_gold.
        /// </summary>
        private static readonly Definition[] Definitions = BuildDefinitions();
        /// <summary>
        /// Unlock banners waiting to be shown; Update takes one at a time.
        /// </summary>
        private static readonly Queue<Popup> PopupQueue = new();

        private static bool loaded;
        private static AchievementSave save = new();
        /// <summary>
        /// Realtime second at which the next evaluation may run.
        /// </summary>
        private static float nextCheck;
        private static Popup? currentPopup;
        /// <summary>
        /// Realtime second at which the visible popup is cleared.
        /// </summary>
        private static float popupUntil;

        internal static int TotalCount => Definitions.Length;
        internal static int UnlockedCount => save.Unlocked?.Count ?? 0;
        /// <summary>
        /// Falls back to the starter title when the saved title is blank.
        /// </summary>
        internal static string ActiveTitle => string.IsNullOrWhiteSpace(save.ActiveTitle) ? "Kirmes-Neuling" : save.ActiveTitle;
        /// <summary>
        /// The discounts are clamped again on read, so a value set directly on the save still stays
        /// within 0–35.
        /// </summary>
        internal static decimal ElectricityDiscountPercent => ClampDiscount(save.ElectricityDiscountPercent);
        internal static decimal InsuranceDiscountPercent => ClampDiscount(save.InsuranceDiscountPercent);
        internal static decimal RepairDiscountPercent => ClampDiscount(save.RepairDiscountPercent);

        /// <summary>
        /// Replaces the in-memory save with the file contents, then repairs them: a missing set is
        /// recreated, the peak is raised to the current balance, a negative repair count becomes 0
        /// and discounts are clamped.
        /// </summary>
        internal static void Load()
        {
            save = JsonFile.LoadOrCreate(ModPaths.AchievementsFile, () => new AchievementSave());
            save.Unlocked ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            save.PeakBalance = Math.Max(save.PeakBalance, MoneyManager.Balance);
            save.RepairCount = Math.Max(0, save.RepairCount);
            save.ElectricityDiscountPercent = ClampDiscount(save.ElectricityDiscountPercent);
            save.InsuranceDiscountPercent = ClampDiscount(save.InsuranceDiscountPercent);
            save.RepairDiscountPercent = ClampDiscount(save.RepairDiscountPercent);
            save.SchemaVersion = 1;
            // Must be set before Save, which otherwise returns without writing.
            loaded = true;
            // Zero makes the first Update evaluate at once instead of after five seconds.
            nextCheck = 0f;
            Save();
            ModLog.Debug($"[Erfolge] Geladen: {UnlockedCount}/{TotalCount}, Titel={ActiveTitle}, Strombonus={ElectricityDiscountPercent:0.#} %, Versicherung={InsuranceDiscountPercent:0.#} %, Reparatur={RepairDiscountPercent:0.#} %");
        }

        /// <summary>
        /// The peak balance is raised every frame, so a balance that rises and falls between two
        /// checks still counts for the wealth series.
        /// </summary>
        internal static void Update()
        {
            if (!loaded)
            {
                return;
            }

            save.PeakBalance = Math.Max(save.PeakBalance, MoneyManager.Balance);
            float now = Time.realtimeSinceStartup;
            if (now >= nextCheck)
            {
                // Realtime is used, so evaluation runs at most once every five real seconds
                // regardless of time scale.
                nextCheck = now + 5f;
                EvaluateAchievements();
            }

            // Each popup stays 5.5 s; because the branches exclude each other, the next queued
            // popup appears on the frame after the previous one is cleared.
            if (currentPopup == null && PopupQueue.Count > 0)
            {
                currentPopup = PopupQueue.Dequeue();
                popupUntil = now + 5.5f;
            }
            else if (currentPopup != null && now >= popupUntil)
            {
                currentPopup = null;
            }
        }

        /// <summary>
        /// Uses immediate-mode GUI calls, so it has to run during an OnGUI pass.
        /// </summary>
        internal static void DrawPopup()
        {
            if (currentPopup == null)
            {
                return;
            }

            const float popupWidth = 520f;
            const float popupHeight = 118f;
            // The width is 520 but shrinks to the screen width minus 30: on a 400-pixel screen the
            // box is 370 wide and centred at x = 15.
            float width = Math.Min(popupWidth, Screen.width - 30f);
            Rect area = new((Screen.width - width) / 2f, 35f, width, popupHeight);
            // A very low depth value draws this box above GUI drawn with higher depth values.
            GUI.depth = -20000;
            GUI.Box(area, GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(area.x + 18f, area.y + 12f, area.width - 36f, 26f), "ERFOLG FREIGESCHALTET!", GUI.skin.label);
            GUI.Label(new Rect(area.x + 18f, area.y + 43f, area.width - 36f, 26f), currentPopup.Name, GUI.skin.label);
            GUI.Label(new Rect(area.x + 18f, area.y + 76f, area.width - 36f, 25f), currentPopup.Reward, GUI.skin.label);
        }

        /// <summary>
        /// Writes the file after each repair; any resulting unlock is found at the next evaluation.
        /// </summary>
        internal static void RecordRepair()
        {
            if (!loaded)
            {
                return;
            }

            save.RepairCount++;
            Save();
        }

        /// <summary>
        /// Builds a fresh list on each call and reads progress and targets live, so the all-rides
        /// target follows the currently detected ride count.
        /// </summary>
        internal static IReadOnlyList<AchievementView> GetViews()
        {
            return Definitions
                .Select(def =>
                {
                    decimal target = ResolveTarget(def);
                    decimal progress = GetProgress(def);
                    return new AchievementView
                    {
                        Id = def.Id,
                        Category = def.Category,
                        Tier = def.Tier,
                        Name = def.Name,
                        Description = def.Description,
                        Progress = Math.Min(progress, target),
                        Target = target,
                        Reward = def.Reward,
                        Unlocked = save.Unlocked.Contains(def.Id),
                        BonusText = BuildBonusText(def),
                        TitleReward = def.TitleReward
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Discards all unlocks, titles and discounts, and seeds the peak with the current balance,
        /// so the wealth series counts only balances from now on.
        /// </summary>
        internal static void ResetAll()
        {
            save = new AchievementSave
            {
                PeakBalance = MoneyManager.Balance,
                ActiveTitle = "Kirmes-Neuling",
                SchemaVersion = 1
            };
            PopupQueue.Clear();
            currentPopup = null;
            popupUntil = 0f;
            // The first re-evaluation waits five seconds instead of running on the next frame.
            nextCheck = Time.realtimeSinceStartup + 5f;
            // Sets loaded itself, so a reset also works when Load never ran, and the following
            // Save writes the fresh state.
            loaded = true;
            Save();
            ModLog.Debug("[Erfolge] Alle Erfolge, Titel und dauerhaften Boni wurden zurückgesetzt.");
        }

        /// <summary>
        /// Writing is skipped until Load or ResetAll has run, so the default in-memory save never
        /// replaces the file.
        /// </summary>
        internal static void Save()
        {
            if (!loaded)
            {
                return;
            }

            JsonFile.Save(ModPaths.AchievementsFile, save);
        }

        /// <summary>
        /// Unlocks every pending definition whose target is met in a single pass, in definition
        /// order, and writes the file once at the end if anything changed.
        /// </summary>
        private static void EvaluateAchievements()
        {
            bool changed = false;
            foreach (var def in Definitions)
            {
                if (save.Unlocked.Contains(def.Id))
                {
                    continue;
                }

                decimal target = ResolveTarget(def);
                // A target of zero or below is never unlocked.
                if (target <= 0m || GetProgress(def) < target)
                {
                    continue;
                }

                save.Unlocked.Add(def.Id);
                // Bonuses accumulate across unlocks: rides_gold and rides_platinum each add 5,
                // giving 10 % on electricity; a sum can never pass 35.
                save.ElectricityDiscountPercent = ClampDiscount(save.ElectricityDiscountPercent + def.ElectricityDiscount);
                save.InsuranceDiscountPercent = ClampDiscount(save.InsuranceDiscountPercent + def.InsuranceDiscount);
                save.RepairDiscountPercent = ClampDiscount(save.RepairDiscountPercent + def.RepairDiscount);
                if (!string.IsNullOrWhiteSpace(def.TitleReward))
                {
                    // A later unlock with a title replaces the active one, so within a pass the
                    // last titled definition wins.
                    save.ActiveTitle = def.TitleReward;
                }

                // The texts show the amount AddMoney returns rather than def.Reward; when it
                // returns 0, the popup only says the reward was unlocked.
                decimal cashPaid = MoneyManager.AddMoney(def.Reward, "Erfolg", def.Name, "EvaluateAchievements");
                string rewardText = cashPaid > 0m ? $"Belohnung: +{cashPaid:N2} €" : "Belohnung freigeschaltet";
                string bonusText = BuildBonusText(def);
                if (!string.IsNullOrWhiteSpace(bonusText))
                {
                    // Bonus and title parts are appended with a middle dot, e.g. cash, then "-5 %
                    // Strom", then the title.
                    rewardText += " · " + bonusText;
                }
                if (!string.IsNullOrWhiteSpace(def.TitleReward))
                {
                    rewardText += " · Titel: " + def.TitleReward;
                }

                PopupQueue.Enqueue(new Popup
                {
                    Name = def.Tier + " " + def.Name,
                    Reward = rewardText
                });
                JalsaVel.UI.Hud.ShowMessage($"Erfolg: {def.Name} – +{cashPaid:N2} €", 4f);
                ModLog.Debug($"[Erfolge] Freigeschaltet: {def.Id} | {def.Name} | +{cashPaid:0.00} € | {bonusText}");
                changed = true;
            }

            if (changed)
            {
                Save();
            }
        }

        /// <summary>
        /// Fetches a full statistics snapshot on every call and picks one value by metric.
        /// </summary>
        private static decimal GetProgress(Definition def)
        {
            EconomyStatistics.Snapshot total = EconomyStatistics.GetTotal();
            // Play seconds become hours (5400 s gives 1.5), negative profit counts as 0, and
            // business costs sum electricity, insurance and repair expenses. For the all-rides
            // tier, progress is 0 while no scene is active or no rides are detected, so it cannot
            // reach the fallback target of 1.
            return def.Metric switch
            {
                MetricKind.PeakBalance => save.PeakBalance,
                MetricKind.Sales => total.SaleCount,
                MetricKind.PaidRides => total.RideCount,
                MetricKind.Chips => total.ChipCount,
                MetricKind.PlayHours => (decimal)(total.PlaySeconds / 3600d),
                MetricKind.Revenue => total.IncomeTotal,
                MetricKind.Profit => Math.Max(0m, total.Profit),
                MetricKind.OwnedRides => def.Target < 0m && (!RideOwnershipManager.SceneActive || RideOwnershipManager.DetectedRideCount <= 0)
                    ? 0m
                    : RideOwnershipManager.OwnedRideCount,
                MetricKind.Repairs => save.RepairCount,
                MetricKind.BusinessCosts => total.ElectricityExpenses + total.InsuranceExpenses + total.RepairExpenses,
                _ => 0m
            };
        }

        private static decimal ResolveTarget(Definition def)
        {
            // Kirmes-Platin bedeutet: jedes tatsächlich erkannte Fahrgeschäft besitzen.
            if (def.Metric == MetricKind.OwnedRides && def.Target < 0m)
            {
                // With no detected rides the target is 1 rather than 0; with 7 detected rides it
                // is 7.
                return Math.Max(1, RideOwnershipManager.DetectedRideCount);
            }

            return def.Target;
        }

        /// <summary>
        /// Lists only nonzero discounts, comma-separated; without any discount it returns an empty
        /// string, which callers test to leave the bonus part out.
        /// </summary>
        private static string BuildBonusText(Definition def)
        {
            var parts = new List<string>();
            if (def.ElectricityDiscount > 0m) parts.Add($"-{def.ElectricityDiscount:0.#} % Strom");
            if (def.InsuranceDiscount > 0m) parts.Add($"-{def.InsuranceDiscount:0.#} % Versicherung");
            if (def.RepairDiscount > 0m) parts.Add($"-{def.RepairDiscount:0.#} % Reparaturen");
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Keeps every discount between 0 and 35 percent: 40 becomes 35 and -2 becomes 0.
        /// </summary>
        private static decimal ClampDiscount(decimal value) => Math.Clamp(value, 0m, 35m);

        /// <summary>
        /// Each AddSeries call appends four tiers from bronze to platinum, and its target, reward
        /// and name arrays must each hold four entries aligned with those tiers.
        /// </summary>
        private static Definition[] BuildDefinitions()
        {
            List<Definition> list = new();
            AddSeries(list, "wealth", "Vermögen", MetricKind.PeakBalance,
                new decimal[] { 10000m, 100000m, 1000000m, 10000000m },
                new decimal[] { 5000m, 25000m, 100000m, 1000000m },
                new[] { "Erste 10.000 €", "Erste 100.000 €", "Erste Million", "Kirmes-Millionär" },
                "Erreiche einen Kontostand von");
            AddSeries(list, "sales", "Verkäufe", MetricKind.Sales,
                new decimal[] { 100m, 1000m, 10000m, 100000m },
                new decimal[] { 2500m, 10000m, 50000m, 250000m },
                new[] { "Verkäufer", "Verkaufsprofi", "Kassenmeister", "Verkaufslegende" },
                "Schließe Verkäufe ab");
            AddSeries(list, "rides", "Fahrten", MetricKind.PaidRides,
                new decimal[] { 100m, 1000m, 10000m, 100000m },
                new decimal[] { 2500m, 12000m, 60000m, 300000m },
                new[] { "100 Fahrten", "1.000 Fahrten", "10.000 Fahrten", "Fahrtenlegende" },
                "Bezahle Fahrten");
            AddSeries(list, "chips", "Besucher-Chips", MetricKind.Chips,
                new decimal[] { 100m, 1000m, 10000m, 100000m },
                new decimal[] { 2000m, 9000m, 45000m, 225000m },
                new[] { "Chip-Sammler", "Chip-Jäger", "Chip-König", "Chip-Legende" },
                "Sammle Besucher-Chips");
            AddSeries(list, "time", "Spielzeit", MetricKind.PlayHours,
                new decimal[] { 1m, 10m, 50m, 100m },
                new decimal[] { 2500m, 15000m, 75000m, 200000m },
                new[] { "Erste Stunde", "Stammspieler", "Kirmes-Veteran", "100 Stunden" },
                "Spiele aktive Stunden");
            AddSeries(list, "revenue", "Umsatz", MetricKind.Revenue,
                new decimal[] { 10000m, 100000m, 1000000m, 10000000m },
                new decimal[] { 4000m, 20000m, 90000m, 500000m },
                new[] { "Erster Umsatz", "Großes Geschäft", "Umsatzmillionär", "Umsatzimperium" },
                "Erziele Gesamtumsatz");
            AddSeries(list, "profit", "Gewinn", MetricKind.Profit,
                new decimal[] { 5000m, 50000m, 500000m, 5000000m },
                new decimal[] { 3000m, 18000m, 80000m, 400000m },
                new[] { "Schwarze Zahlen", "Unternehmer", "Gewinnmaschine", "Tycoon" },
                "Erziele Gesamtgewinn");
            AddSeries(list, "owned", "Fahrgeschäfte", MetricKind.OwnedRides,
                new decimal[] { 1m, 3m, 5m, -1m }, // -1 = alle erkannten Fahrgeschäfte
                new decimal[] { 5000m, 20000m, 60000m, 250000m },
                new[] { "Erstes Fahrgeschäft", "Kleine Kirmes", "Große Kirmes", "Alle Fahrgeschäfte" },
                "Besitze Fahrgeschäfte");
            AddSeries(list, "repairs", "Wartung", MetricKind.Repairs,
                new decimal[] { 1m, 10m, 50m, 100m },
                new decimal[] { 2000m, 12000m, 60000m, 200000m },
                new[] { "Erste Reparatur", "Schrauber", "Mechaniker", "Wartungslegende" },
                "Führe Reparaturen durch");
            AddSeries(list, "costs", "Betrieb", MetricKind.BusinessCosts,
                new decimal[] { 1000m, 10000m, 100000m, 1000000m },
                new decimal[] { 2500m, 15000m, 70000m, 300000m },
                new[] { "Erste Rechnungen", "Solider Betrieb", "Großbetrieb", "Kirmes-Konzern" },
                "Bezahle Betriebskosten");

            // Dauerhafte Spar-Erfolge an den Gold-/Platin-Stufen.
            SetReward(list, "rides_gold", electricity: 5m);
            SetReward(list, "rides_platinum", electricity: 5m, title: "Fahrtenlegende");
            SetReward(list, "owned_gold", insurance: 5m);
            SetReward(list, "owned_platinum", insurance: 5m, title: "Kirmeskönig");
            SetReward(list, "repairs_gold", repair: 5m);
            SetReward(list, "repairs_platinum", repair: 5m, title: "Chefmechaniker");
            SetReward(list, "sales_platinum", title: "Verkaufsprofi");
            SetReward(list, "wealth_platinum", title: "Kirmes-Millionär");
            SetReward(list, "profit_platinum", title: "Tycoon");
            // The array order is the order of evaluation and of the GetViews rows.
            return list.ToArray();
        }

        /// <summary>
        /// Builds ids such as owned_platinum from the prefix and an English key, while Tier keeps
        /// the displayed label.
        /// </summary>
        private static void AddSeries(List<Definition> list, string id, string category, MetricKind metric, decimal[] targets, decimal[] rewards, string[] names, string description)
        {
            string[] tiers = { "BRONZE", "SILBER", "GOLD", "PLATIN" };
            string[] keys = { "bronze", "silver", "gold", "platinum" };
            // Index i reads targets, rewards and names at the same position, so an array shorter
            // than four throws IndexOutOfRangeException.
            for (int i = 0; i < 4; i++)
            {
                list.Add(new Definition
                {
                    Id = id + "_" + keys[i],
                    Category = category,
                    Tier = tiers[i],
                    Name = names[i],
                    Description = description,
                    Metric = metric,
                    Target = targets[i],
                    Reward = rewards[i]
                });
            }
        }

        /// <summary>
        /// Overwrites all three discounts and the title of the matched definition, so any value
        /// left out of a call resets to zero or empty.
        /// </summary>
        private static void SetReward(List<Definition> list, string id, decimal electricity = 0m, decimal insurance = 0m, decimal repair = 0m, string title = "")
        {
            // First throws InvalidOperationException when no id matches, which makes the static
            // initialization of this class fail.
            Definition target = list.First(def => string.Equals(def.Id, id, StringComparison.OrdinalIgnoreCase));
            target.ElectricityDiscount = electricity;
            target.InsuranceDiscount = insurance;
            target.RepairDiscount = repair;
            target.TitleReward = title;
        }
    }
}
