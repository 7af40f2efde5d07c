/*
 * Tracks a player's XP, level and daily and weekly personal tasks in a JSON save file, and mirrors
 * shared community goals through remote RPC calls. Game code reports events through the Record
 * methods. These roll the day or week counters over when the UTC period changes, add to the saved
 * totals and to pending community deltas, and save. Update drives the rest on timers: it runs
 * callbacks queued by background requests, auto-claims finished personal tasks, sends pending
 * community deltas, refreshes the community list, and asks the server for level rewards when the
 * level changes. Initialize must run first, because Save does nothing and most Record methods
 * return early until it has set loaded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace JalsaVel.Core;

internal static class ProgressionTaskManager
{
    /// <summary>
    /// Persisted state written by Save. The Daily* fields are zeroed when DailyKey stops matching
    /// the current UTC day, and the Weekly* fields when WeeklyKey stops matching the Monday that
    /// starts the current UTC week. Xp, Repairs and TravelActions are never reset here.
    /// </summary>
    private sealed class SaveData
    {
        public long Xp { get; set; }
        public int Repairs { get; set; }
        public int TravelActions { get; set; }
        public long DailyVisitors { get; set; }
        public long DailyRevenue { get; set; }
        public long DailyTickets { get; set; }
        public long WeeklyTickets { get; set; }
        public int WeeklyRepairs { get; set; }
        public int WeeklyTravel { get; set; }
        public string DailyKey { get; set; } = "";
        public string WeeklyKey { get; set; } = "";
        /// <summary>
        /// Holds claim keys of the form "daily:&lt;day key&gt;:&lt;task name&gt;" or
        /// "weekly:&lt;week key&gt;:&lt;task name&gt;". Comparison ignores case, and the period
        /// prefix lets ResetPeriodsIfNeeded drop one period's keys without touching the other.
        /// </summary>
        public HashSet<string> Claimed { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public long CommunityVisitorsBaseline { get; set; }
        public decimal CommunityIncomeBaseline { get; set; }
    }

    /// <summary>
    /// View model for both personal and community tasks. Its producers already clamp Progress to
    /// Target.
    /// </summary>
    internal sealed class TaskView
    {
        public string Name = "";
        public string Description = "";
        public string Scope = "";
        public long Progress;
        public long Target;
        public int XpReward;
        public int DpReward;
        public bool Complete;
        /// <summary>
        /// Whole-number percentage, rounded down and capped at 100, or 0 when Target is not
        /// positive. For example, Progress 37 of Target 150 gives floor(24.67) = 24.
        /// </summary>
        public int Percent => Target > 0 ? (int)Math.Min(100, Math.Floor(Progress * 100d / Target)) : 0;
        public long Id;
        public string Metric = "";
        public long OwnContribution;
        public bool Claimed25;
        public bool Claimed50;
        public bool Claimed75;
        public bool Claimed100;
        /// <summary>
        /// Returns the lowest milestone that is reached but not yet claimed, or 0 when none is
        /// claimable. With Percent 60, Claimed25 set and Claimed50 clear, it gives 50. At 80 % with
        /// nothing claimed it offers 25, 50 and 75 one after another as each is claimed.
        /// </summary>
        public int NextClaimPercent =>
            !Claimed25 && Percent >= 25 ? 25 :
            !Claimed50 && Percent >= 50 ? 50 :
            !Claimed75 && Percent >= 75 ? 75 :
            !Claimed100 && Percent >= 100 ? 100 :
            0;
    }

    internal sealed class LevelRewardView
    {
        public int Level;
        public bool Reached;
        public string Reward = "";
    }

    /// <summary>
    /// Replaced wholesale by Initialize. Until then it is an empty instance, and Save refuses to
    /// write it.
    /// </summary>
    private static SaveData save = new();
    /// <summary>
    /// Case-insensitive matching applies to every server response parsed below, on top of the
    /// explicit JsonPropertyName names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// One row of the community task list returned by the server, mapped from snake_case JSON.
    /// Metric falls back to "visitors" when the field is absent.
    /// </summary>
    private sealed class CommunityRow
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("description")] public string Description { get; set; } = "";
        [JsonPropertyName("metric")] public string Metric { get; set; } = "visitors";
        [JsonPropertyName("target_value")] public long Target { get; set; }
        [JsonPropertyName("current_value")] public long Progress { get; set; }
        [JsonPropertyName("reward_xp")] public int XpReward { get; set; }
        [JsonPropertyName("reward_dp")] public int DpReward { get; set; }
        [JsonPropertyName("active")] public bool Active { get; set; }
        [JsonPropertyName("own_contribution")] public long OwnContribution { get; set; }
        [JsonPropertyName("claimed_25")] public bool Claimed25 { get; set; }
        [JsonPropertyName("claimed_50")] public bool Claimed50 { get; set; }
        [JsonPropertyName("claimed_75")] public bool Claimed75 { get; set; }
        [JsonPropertyName("claimed_100")] public bool Claimed100 { get; set; }
    }
    /// <summary>
    /// Reward returned when a community milestone is claimed. The response is parsed both as an
    /// array and as a single object.
    /// </summary>
    private sealed class ClaimResponse
    {
        [JsonPropertyName("xp")] public int Xp { get; set; }
        [JsonPropertyName("dp")] public int Dp { get; set; }
        [JsonPropertyName("milestone")] public int Milestone { get; set; }
    }

    /// <summary>
    /// Result of the level reward RPC. Only a ClaimedCount above zero triggers the HUD message and
    /// the follow-up syncs.
    /// </summary>
    private sealed class LevelClaimResponse
    {
        [JsonPropertyName("dp")] public int Dp { get; set; }
        [JsonPropertyName("claimed_count")] public int ClaimedCount { get; set; }
        [JsonPropertyName("unlocks")] public string Unlocks { get; set; } = "";
    }

    /// <summary>
    /// Last successfully parsed community list. A failed refresh keeps the previous list and only
    /// changes the status text and CommunityLoadFailed.
    /// </summary>
    private static List<CommunityRow> community = new();
    /// <summary>
    /// Time the last community refresh was started, not finished. Update refreshes once 20 seconds
    /// have passed, and setting it to MinValue forces the next Update to refresh.
    /// </summary>
    private static DateTime lastCommunitySync = DateTime.MinValue;
    private static string communityStatus = "Gemeinschaftsziele werden geladen …";
    internal static string CommunityStatus => communityStatus;

    /// <summary>
    /// Callbacks from background requests wait here so that their HUD messages and XP changes run
    /// inside Update rather than on the request's continuation.
    /// </summary>
    private static readonly ConcurrentQueue<Action> MainThreadActions = new();
    /// <summary>
    /// nextCheck and nextCommunityReport are compared with Unity's unscaled time, so pausing or
    /// time scaling does not slow these timers.
    /// </summary>
    private static float nextCheck = 0f;
    private static float nextCommunityReport = 0f;
    private static long lastVisitors = 0;
    private static decimal lastIncome = 0;
    /// <summary>
    /// Amounts waiting to be sent to the community endpoint. QueueCommunityContribution takes them,
    /// and they are added back if the send fails.
    /// </summary>
    private static long pendingCommunityVisitors = 0;
    private static long pendingCommunityRevenue = 0;
    private static long pendingCommunityRides = 0;
    private static long pendingCommunityGastroSales = 0;
    /// <summary>
    /// communityReportQueued, communityRefreshQueued and levelRewardCheckQueued each keep at most
    /// one request of their kind in flight. Each is cleared in that request's finally block.
    /// </summary>
    private static bool communityReportQueued = false;
    private static bool communityRefreshQueued = false;
    private static bool communityLoadFailed = false;
    internal static bool CommunityLoadFailed => communityLoadFailed;
    private static bool levelRewardCheckQueued = false;
    /// <summary>
    /// Level last sent for a reward check. The value 0 makes Update check right after Initialize or
    /// after a failed request.
    /// </summary>
    private static int lastLevelRewardChecked = 0;
    private static bool loaded = false;

    /// <summary>
    /// Level is 1 + floor(sqrt(xp / 250)), capped at 100. 999 XP gives sqrt(3.996), so level 2, and
    /// 1000 XP gives level 3. Level 100 needs 99 * 99 * 250 = 2,450,250 XP.
    /// </summary>
    internal static int Level => Math.Min(100, 1 + (int)Math.Floor(Math.Sqrt(Math.Max(0, save.Xp) / 250.0)));
    internal static long Xp => Math.Max(0, save.Xp);

    // XP-Anzeige bis zum nächsten Level.  Die Formel ist absichtlich einfach
    // und rückwärtskompatibel: alle vorhandenen Save-Werte bleiben gültig,
    // Rewards/Freischaltungen ändern sich dadurch nicht.
    internal static long LevelStartXp => (long)(Level - 1) * (Level - 1) * 250L;
    /// <summary>
    /// At level 3 the bar spans LevelStartXp 2*2*250 = 1000 to NextLevelXp 3*3*250 = 2250, exactly
    /// where the Level formula turns to 4. At level 100 it returns the current XP.
    /// </summary>
    internal static long NextLevelXp => Level < 100 ? (long)Level * Level * 250L : Xp;
    /// <summary>
    /// With 1600 XP at level 3 this gives (1600 - 1000) / 1250 = 0.48. Math.Max(1, …) keeps the
    /// divisor above zero.
    /// </summary>
    internal static float LevelProgress =>
        Level >= 100
            ? 1f
            : (float)(Xp - LevelStartXp) / Math.Max(1L, NextLevelXp - LevelStartXp);

    /// <summary>
    /// Loads the save and clears stale periods. It then marks the manager loaded and requests the
    /// community list straight away.
    /// </summary>
    internal static void Initialize()
    {
        save = JsonFile.LoadOrCreate(ModPaths.ProgressionTasksFile, () => new SaveData());
        // Guards against a save file whose Claimed is null, which would otherwise throw in
        // ResetPeriodsIfNeeded and AutoClaimPersonal.
        save.Claimed ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ResetPeriodsIfNeeded();
        lastVisitors = RideIncomeManager.TotalVisitors;
        lastIncome = RideIncomeManager.TotalIncome;
        loaded = true;
        nextCheck = 0;
        // The first community report waits 8 seconds after startup. The first personal check runs
        // on the next Update, because nextCheck is 0.
        nextCommunityReport = UnityEngine.Time.unscaledTime + 8f;
        pendingCommunityVisitors = 0;
        pendingCommunityRevenue = 0;
        pendingCommunityRides = 0;
        pendingCommunityGastroSales = 0;
        // Resetting to 0 makes the next Update, when online is configured, request a level reward
        // check for the current level.
        lastLevelRewardChecked = 0;
        QueueCommunityRefresh();
    }

    internal static void Update()
    {
        // At most 32 queued callbacks run per call, so a burst of responses cannot stall one
        // frame; the rest wait for later calls. A throwing callback is logged without stopping the
        // others.
        for (int i = 0; i < 32 && MainThreadActions.TryDequeue(out var action); i++)
        {
            try { action(); }
            catch (Exception ex) { ModLog.Warning("[Aufgaben/MainThread] " + ex.Message); }
        }

        // Queued callbacks still run before Initialize, but nothing below does.
        if (!loaded) return;
        ResetPeriodsIfNeeded();

        float now = UnityEngine.Time.unscaledTime;

        // Every 5 seconds, finished personal tasks are rewarded and the save is written, even if
        // nothing changed.
        if (now >= nextCheck)
        {
            nextCheck = now + 5f;
            AutoClaimPersonal();
            Save();
        }

        // Every 10 seconds, pending community deltas are sent. The call returns at once when
        // nothing is pending or a report is still running.
        if (OnlineManager.IsConfigured && now >= nextCommunityReport)
        {
            nextCommunityReport = now + 10f;
            QueueCommunityContribution();
        }

        // Auch wenn alle Einzelbeiträge schon abgesendet wurden, muss die
        // Leiste kontinuierlich nachziehen.
        if (OnlineManager.IsConfigured && !communityRefreshQueued)
        {
            // Because lastCommunitySync is stamped when a refresh starts, the list is reloaded
            // roughly every 20 seconds even without new contributions.
            if ((DateTime.UtcNow - lastCommunitySync).TotalSeconds >= 20)
                QueueCommunityRefresh();
        }

        // Runs whenever the level differs from the last one checked, which covers every level-up
        // and the first Update after Initialize.
        if (OnlineManager.IsConfigured
            && !levelRewardCheckQueued
            && Level != lastLevelRewardChecked)
            QueueLevelRewardCheck();
    }

    /// <summary>
    /// Counts only positive sales. The daily and weekly ticket counters grow together and give no
    /// XP on their own.
    /// </summary>
    internal static void RecordTicketSale(int count = 1)
    {
        if (!loaded || count <= 0) return;
        ResetPeriodsIfNeeded();
        save.DailyTickets += count;
        save.WeeklyTickets += count;
        Save();
        ModLog.Debug($"[Aufgaben] Echter Ticketverkauf gezählt: +{count} · heute={save.DailyTickets} · Woche={save.WeeklyTickets}");
    }

    internal static void RecordRideIncome(int visitors, decimal revenue)
    {
        if (!loaded) return;
        ResetPeriodsIfNeeded();

        // Negative inputs are clamped to zero rather than rejected, so the call still counts as a
        // community ride further down.
        visitors = Math.Max(0, visitors);
        revenue = Math.Max(0m, revenue);

        // Each visitor adds to the daily count and the community queue. Visitors also give 1 XP
        // each, capped at 250 per call, with no HUD message: 300 visitors give 250 XP.
        if (visitors > 0)
        {
            save.DailyVisitors += visitors;
            pendingCommunityVisitors += visitors;

            // Besuchen ist weiterhin XP-würdig, aber bewusst gedeckelt.
            AddXp(Math.Min(250, visitors), false);
        }

        // Fractional euros are dropped, so 12.99 counts as 12, and revenue below 1 adds nothing to
        // either total.
        long revenueLong = (long)Math.Floor(revenue);
        if (revenueLong > 0)
        {
            save.DailyRevenue += revenueLong;
            pendingCommunityRevenue += revenueLong;
        }

        // Eine reale Fahrt unabhängig von Umsatz/Besucher für Gemeinschaftsziel
        // "1.000 Fahrten" melden.  Auch 0 € und 0 Besucher zählen als Fahrt.
        pendingCommunityRides++;

        Save();
        ModLog.Debug($"[Aufgaben] Fahrt gezählt: +{visitors} Besucher · +{revenueLong} € · Community-Rides +1");
    }

    /// <summary>
    /// Revenue from non-ride businesses goes into the same daily and community revenue totals as
    /// rides. A gastro sale is counted even when the floored amount is 0, but only if revenue is
    /// positive.
    /// </summary>
    internal static void RecordBusinessRevenue(decimal revenue, bool gastroSale = false)
    {
        if (!loaded || revenue <= 0m) return;
        ResetPeriodsIfNeeded();
        long money = (long)Math.Floor(revenue);
        if (money > 0)
        {
            save.DailyRevenue += money;
            pendingCommunityRevenue += money;
        }
        if (gastroSale)
            pendingCommunityGastroSales++;
        Save();
        ModLog.Debug($"[Aufgaben] Umsatz gezählt: +{money} €{(gastroSale ? " · Gastro-Verkauf +1" : "")}");
    }

    internal static void RecordGamePlays(int plays, decimal revenue)
    {
        // Returns early only when both plays and revenue are non-positive. Plays appear only in
        // the log line, because games add revenue but not community rides.
        if (!loaded || (plays <= 0 && revenue <= 0m)) return;
        ResetPeriodsIfNeeded();
        long money = (long)Math.Floor(Math.Max(0m, revenue));

        if (money > 0)
        {
            save.DailyRevenue += money;
            pendingCommunityRevenue += money;
        }
        // Spiele zählen bewusst nicht mehr als Gemeinschaftsfahrten.
        // Gemeinschaftsziel "1.000 Fahrten" betrifft nur Karussells/Attraktionen.

        Save();
        ModLog.Debug($"[Aufgaben] Spielbude gezählt: {Math.Max(0, plays)} Spiele · +{money} €");
    }

    /// <summary>
    /// Each repair or travel adds to the lifetime and weekly counters and gives XP with a HUD
    /// message: 25 XP here, 40 in RecordTravel. These do not check loaded, so before Initialize the
    /// counts change in memory while Save writes nothing.
    /// </summary>
    internal static void RecordRepair()
    {
        save.Repairs++;
        save.WeeklyRepairs++;
        AddXp(25);
    }

    internal static void RecordTravel()
    {
        save.TravelActions++;
        save.WeeklyTravel++;
        AddXp(40);
    }

    internal static void AddXp(int amount, bool show = true)
    {
        // Zero and negative amounts are ignored, so XP never drops through this method.
        if (amount <= 0) return;
        // Bestform ist klein, aber spürbar: alle XP sind dauerhaft +5 %.
        int xpAmount = CaravanLivingManager.BestForm
            ? Math.Max(amount, (int)Math.Ceiling(amount * 1.05f))
            : amount;
        // With BestForm the amount becomes ceil(amount * 1.05) and never less than amount, so 40
        // becomes 42 and 10 becomes 11. Level is read before and after adding so that a level-up
        // can be detected.
        int before = Level;
        save.Xp = Math.Max(0, save.Xp + xpAmount);
        Save();
        if (show)
            UI.Hud.ShowMessage(CaravanLivingManager.BestForm
                ? $"+{xpAmount} XP · Bestform +5 % · Level {Level}"
                : $"+{xpAmount} XP · Level {Level}",
                2.5f);
        // Only the old and new level are compared, so a gain that jumps several levels shows one
        // message naming the final level's reward.
        if (Level > before)
            UI.Hud.ShowMessage($"LEVEL UP! · Level {Level} · {RewardForLevel(Level)}", 5f);
    }

    /// <summary>
    /// Builds fresh views on every call, after rolling the periods over. The six tasks, their
    /// targets and their rewards are fixed here. The DP values are only displayed, since
    /// AutoClaimPersonal pays XP alone.
    /// </summary>
    internal static IReadOnlyList<TaskView> GetPersonalTasks()
    {
        ResetPeriodsIfNeeded();
        return new[]
        {
            Make("daily_visitors","Tagesgeschäft","Bediene heute 100 Besucher","Täglich",save.DailyVisitors,100,250,5),
            Make("daily_income","Umsatzrunde","Erwirtschafte heute 25.000 €","Täglich",save.DailyRevenue,25000,300,5),
            Make("daily_tickets","Ticketverkauf","Verkaufe heute 100 Tickets","Täglich",save.DailyTickets,100,150,3),
            Make("weekly_tickets","Ticket-Profi","Verkaufe diese Woche 1.000 Tickets","Wöchentlich",save.WeeklyTickets,1000,600,10),
            Make("weekly_repairs","Werkstatt-Woche","Führe diese Woche 5 Reparaturen durch","Wöchentlich",save.WeeklyRepairs,5,750,15),
            Make("weekly_travel","Auf Tour","Schließe diese Woche 3 Reisen/Platzwechsel ab","Wöchentlich",save.WeeklyTravel,3,650,10)
        };
    }

    

    /// <summary>
    /// Only active rows are returned. Target is raised to at least 1 so Percent can divide, while
    /// Complete compares the raw values, so a row with target 0 counts as complete.
    /// </summary>
    internal static IReadOnlyList<TaskView> GetCommunityTasks()
    {
        // Fehlende Ziele werden explizit angezeigt.
        return community
            .Where(x => x.Active)
            .Select(x => new TaskView
            {
                Id = x.Id,
                Name = x.Title,
                Description = x.Description,
                Scope = "Gemeinsam",
                Metric = x.Metric,
                Progress = Math.Min(x.Progress, x.Target),
                Target = Math.Max(1, x.Target),
                XpReward = x.XpReward,
                DpReward = x.DpReward,
                Complete = x.Progress >= x.Target,
                OwnContribution = x.OwnContribution,
                Claimed25 = x.Claimed25,
                Claimed50 = x.Claimed50,
                Claimed75 = x.Claimed75,
                Claimed100 = x.Claimed100
            })
            .ToList();
    }


    /// <summary>
    /// Lists the ten milestone levels with their reward text. Reached compares only against the
    /// local level, and the text is for display.
    /// </summary>
    internal static IReadOnlyList<LevelRewardView> GetLevelRewards()
    {
        int[] levels = { 5, 10, 20, 30, 40, 50, 60, 75, 90, 100 };
        return levels.Select(l => new LevelRewardView
        {
            Level = l,
            Reached = Level >= l,
            Reward = RewardForLevel(l)
        }).ToList();
    }

    private static TaskView Make(string id, string name, string description, string scope, long progress, long target, int xp, int dp)
        => new() { Name = name, Description = description, Scope = scope, Progress = Math.Min(progress, target), Target = target, XpReward = xp, DpReward = dp, Complete = progress >= target };

    /// <summary>
    /// Any level not in the table gets the generic text, and that text appears in the level-up
    /// message between milestones.
    /// </summary>
    private static string RewardForLevel(int level) => level switch
    {
        5 => "Titel: Schausteller",
        10 => "+10 DP",
        20 => "Profilrahmen Bronze",
        30 => "+20 DP",
        40 => "LED-Werbeschild",
        50 => "Titel: Kirmes-Profi",
        60 => "+30 DP",
        75 => "Profilrahmen Gold",
        90 => "+50 DP",
        100 => "Titel: Marktmeister",
        _ => "Neue Stufe erreicht"
    };

    /// <summary>
    /// Pays each completed personal task once per period. The key joins the period prefix, the
    /// period key and the task's display name. Once the key is in Claimed, the task is skipped
    /// until ResetPeriodsIfNeeded removes it.
    /// </summary>
    private static void AutoClaimPersonal()
    {
        foreach (var t in GetPersonalTasks())
        {
            string key = (t.Scope == "Täglich" ? "daily:" + save.DailyKey : "weekly:" + save.WeeklyKey) + ":" + t.Name;
            if (!t.Complete || save.Claimed.Contains(key)) continue;
            save.Claimed.Add(key);
            // AddXp shows its own XP message as well, so a claim produces two HUD messages.
            AddXp(t.XpReward);
            UI.Hud.ShowMessage($"Aufgabe geschafft: {t.Name} · +{t.XpReward} XP", 4f);
        }
    }


    /// <summary>
    /// Period keys use UTC dates, so days and weeks roll over at UTC midnight rather than at local
    /// midnight.
    /// </summary>
    private static void ResetPeriodsIfNeeded()
    {
        string day = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // Maps Monday to 0 through Sunday to 6, so the week key is the date of the Monday that
        // starts the current UTC week. On a Sunday, weekday is 6 and six days are subtracted.
        int weekday = ((int)DateTime.UtcNow.DayOfWeek + 6) % 7;
        string week = DateTime.UtcNow.Date.AddDays(-weekday).ToString("yyyy-MM-dd");
        if (save.DailyKey != day)
        {
            save.DailyKey = day;
            save.DailyVisitors = 0;
            save.DailyRevenue = 0;
            save.DailyTickets = 0;
            // Only claim keys of the rolled-over period are removed, so daily tasks become
            // claimable again while weekly claims stay.
            save.Claimed.RemoveWhere(x => x.StartsWith("daily:", StringComparison.OrdinalIgnoreCase));
        }
        if (save.WeeklyKey != week)
        {
            save.WeeklyKey = week;
            save.WeeklyTickets = 0;
            save.WeeklyRepairs = 0;
            save.WeeklyTravel = 0;
            save.Claimed.RemoveWhere(x => x.StartsWith("weekly:", StringComparison.OrdinalIgnoreCase));
        }
    }


    /// <summary>
    /// Sends the current level and XP, and the server decides what is granted.
    /// lastLevelRewardChecked is set before the request, so a level change during it triggers
    /// another check afterwards.
    /// </summary>
    private static void QueueLevelRewardCheck()
    {
        if (levelRewardCheckQueued || !OnlineManager.IsConfigured) return;
        int level = Level;
        long xp = Xp;
        levelRewardCheckQueued = true;
        lastLevelRewardChecked = level;

        OnlineManager.RunOnlineOperation(async () =>
        {
            try
            {
                var payload = new { p_level = level, p_xp = xp };
                string response;
                try
                {
                    response = await OnlineManager.RestAsync(HttpMethod.Post,
                        "/rest/v1/rpc/claim_my_level_rewards", payload);

                    LevelClaimResponse? first = null;
                    try
                    {
                        // The response is tried first as an array and then as a single object. If
                        // both fail, first stays null and nothing is shown.
                        var list = JsonSerializer.Deserialize<List<LevelClaimResponse>>(response, JsonOptions);
                        first = list?.FirstOrDefault();
                    }
                    catch
                    {
                        try
                        {
                            first = JsonSerializer.Deserialize<LevelClaimResponse>(response, JsonOptions);
                        }
                        catch
                        {
                        }
                    }

                    if (first is not null && first.ClaimedCount > 0)
                    {
                        // The HUD message is queued for Update, while the full sync and the shop
                        // refresh are requested directly.
                        MainThreadActions.Enqueue(() =>
                        {
                            string unlocks = string.IsNullOrWhiteSpace(first.Unlocks) ? "" : " · " + first.Unlocks;
                            UI.Hud.ShowMessage($"Level-Belohnung: +{first.Dp} DP{unlocks}", 6f);
                        });
                        OnlineManager.RequestFullSync();
                        DpShopManager.QueueRefresh(true);
                    }
                }
                catch (Exception ex)
                {
                    // Clearing the checked level makes the next Update try again.
                    lastLevelRewardChecked = 0;
                    ModLog.Debug("[Level] Belohnungsprüfung noch nicht verfügbar: " + ex.Message);
                    return;
                }
            }
            finally
            {
                levelRewardCheckQueued = false;
            }
        }, "Level-Belohnungen werden geprüft …");
    }

    /// <summary>
    /// Takes a snapshot of the pending deltas, subtracts exactly that snapshot and sends it without
    /// awaiting. Values added while the request runs stay pending for the next report. Returns when
    /// nothing is pending.
    /// </summary>
    private static void QueueCommunityContribution()
    {
        if (communityReportQueued || !OnlineManager.IsConfigured) return;

        long visitors = pendingCommunityVisitors;
        long revenue = pendingCommunityRevenue;
        long rides = pendingCommunityRides;
        long gastroSales = pendingCommunityGastroSales;
        if (visitors <= 0 && revenue <= 0 && rides <= 0 && gastroSales <= 0) return;

        // Nur das tatsächlich gelesene Delta aus der Queue nehmen. Damit
        // gehen auch später hinzugekommene Werte nicht verloren.
        pendingCommunityVisitors = Math.Max(0, pendingCommunityVisitors - visitors);
        pendingCommunityRevenue = Math.Max(0, pendingCommunityRevenue - revenue);
        pendingCommunityRides = Math.Max(0, pendingCommunityRides - rides);
        pendingCommunityGastroSales = Math.Max(0, pendingCommunityGastroSales - gastroSales);

        // Set before the send, so the 10-second timer cannot start a second report until this one
        // finishes.
        communityReportQueued = true;

        // Keine Warteschlange für Community-Beiträge: sonst kann ein
        // gestartetes Background-Sync genau diesen Beitrag anhalten/wegdrücken.
        _ = ReportCommunityContributionDirectAsync(visitors, revenue, rides, gastroSales);
    }

    /// <summary>
    /// On success it forces a community refresh so the progress bar reflects the contribution.
    /// Clearing lastCommunitySync matters when a refresh is already running: QueueCommunityRefresh
    /// then returns early, but the next Update still refreshes. On failure the sent amounts go back
    /// into the pending counters and are sent with the next report.
    /// </summary>
    private static async Task ReportCommunityContributionDirectAsync(long visitors, long revenue, long rides, long gastroSales)
    {
        try
        {
            await OnlineManager.RestAsync(HttpMethod.Post,
                "/rest/v1/rpc/report_community_progress",
                new { p_visitors = visitors, p_revenue = revenue, p_rides = rides, p_gastro_sales = gastroSales });
            ModLog.Debug($"[Aufgaben] Community gesendet: Besucher={visitors}, Umsatz={revenue}, Fahrten={rides}, Gastro={gastroSales}");
            // Kein Full-Sync-Neustart hier durchführen: Der direkte Beitrag
            // reicht für die Leiste. Spiegel/Events übernimmt der reguläre Loop.
            lastCommunitySync = DateTime.MinValue;
            QueueCommunityRefresh();
        }
        catch (Exception ex)
        {
            pendingCommunityVisitors += visitors;
            pendingCommunityRevenue += revenue;
            pendingCommunityRides += rides;
            pendingCommunityGastroSales += gastroSales;
            ModLog.Warning("[Aufgaben] Gemeinschaftsbeitrag konnte nicht gemeldet werden: " + ex.Message);
        }
        finally
        {
            communityReportQueued = false;
        }
    }

    /// <summary>
    /// Ignores non-positive ids and any milestone other than 25, 50, 75 or 100. Whether the claim
    /// is valid is left to the server.
    /// </summary>
    internal static void ClaimCommunityMilestone(long taskId, int milestone)
    {
        if (taskId <= 0 || milestone is not (25 or 50 or 75 or 100)) return;

        OnlineManager.RunOnlineOperation(async () =>
        {
            string response = await OnlineManager.RestAsync(HttpMethod.Post,
                "/rest/v1/rpc/claim_progression_community_milestone",
                new { p_task_id = taskId, p_milestone = milestone });

            ClaimResponse? first = null;
            try
            {
                var list = JsonSerializer.Deserialize<List<ClaimResponse>>(response, JsonOptions);
                first = list?.FirstOrDefault();
            }
            catch
            {
                try
                {
                    first = JsonSerializer.Deserialize<ClaimResponse>(response, JsonOptions);
                }
                catch
                {
                }
            }

            // The reward values are copied into locals before queueing. XP is added without its
            // own message, since the combined message names both XP and DP.
            if (first is not null)
            {
                int rewardXp = first.Xp;
                int rewardDp = first.Dp;
                int rewardMilestone = first.Milestone;
                MainThreadActions.Enqueue(() =>
                {
                    if (rewardXp > 0)
                        AddXp(rewardXp, false);
                    UI.Hud.ShowMessage($"Gemeinschaftsziel {rewardMilestone}% · +{rewardXp} XP · +{rewardDp} DP", 5f);
                });
            }

            // The full sync, the cleared refresh time and the refresh request happen even when the
            // response could not be parsed.
            OnlineManager.RequestFullSync();
            lastCommunitySync = DateTime.MinValue;
            QueueCommunityRefresh();
        }, "Gemeinschaftsbelohnung wird abgeholt …");
    }


    /// <summary>
    /// Marks the refresh as in flight and stamps the start time before firing the request
    /// unawaited, so Update waits 20 seconds from this point before asking again.
    /// </summary>
    private static void QueueCommunityRefresh()
    {
        if (communityRefreshQueued || !OnlineManager.IsConfigured) return;
        communityRefreshQueued = true;
        lastCommunitySync = DateTime.UtcNow;

        _ = RefreshCommunityDirectAsync();
    }

    private static async Task RefreshCommunityDirectAsync()
    {
        try
        {
            string response = await OnlineManager.RestAsync(HttpMethod.Post,
                "/rest/v1/rpc/get_my_progression_community_tasks", new { });
            // A null result from the deserializer becomes an empty list, while a parse exception
            // keeps the old list.
            community = JsonSerializer.Deserialize<List<CommunityRow>>(response, JsonOptions) ?? new();
            communityLoadFailed = false;
            // This count includes inactive rows, which GetCommunityTasks filters out.
            communityStatus = community.Count > 0
                ? $"{community.Count} Gemeinschaftsziel(e) aktiv"
                : "Derzeit ist kein Gemeinschaftsziel aktiv.";
            ModLog.Debug($"[Aufgaben] Gemeinschaftsziele geladen: {community.Count}");
        }
        catch (Exception ex)
        {
            communityLoadFailed = true;
            communityStatus = "Gemeinschaftsziele konnten nicht geladen werden.";
            ModLog.Warning("[Aufgaben] Community-Refresh fehlgeschlagen: " + ex.Message);
        }
        finally
        {
            communityRefreshQueued = false;
        }
    }

/// <summary>
/// Writes the whole save object on each call. Before Initialize it returns early, so early events
/// cannot overwrite the stored file with an empty state.
/// </summary>
internal static void Save()
    {
        if (!loaded) return;
        JsonFile.Save(ModPaths.ProgressionTasksFile, save);
    }
}
