/*
 * Runs a monthly season competition, scoring each player by how much their economy counters have
 * grown since the start of the UTC month plus several capped bonus components. Initialize must run
 * first: it loads or creates the saved baseline and schedules the first network calls. After that,
 * Update is called repeatedly; it adds up active play time and starts at most one score upload and
 * one ranking refresh at a time as background tasks. An upload upserts the player's own row to a
 * REST table. A refresh fetches the top 100 rows for the current season, drops blocked user ids,
 * and swaps in the shared ranking list. The status text and the ranking list are shared with those
 * tasks and read and written under the Sync lock.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalsaVel.Core;

internal static class SeasonCompetitionManager
{
    /// <summary>
    /// Row shape used both for downloaded rankings and for the uploaded entry; the JSON names match
    /// the column names used in the REST queries below.
    /// </summary>
    internal sealed class SeasonEntry
    {
        [JsonPropertyName("user_id")] public string UserId { get; set; } = string.Empty;
        [JsonPropertyName("player_name")] public string PlayerName { get; set; } = string.Empty;
        [JsonPropertyName("park_name")] public string ParkName { get; set; } = string.Empty;
        [JsonPropertyName("season_key")] public string SeasonKey { get; set; } = string.Empty;
        [JsonPropertyName("season_score")] public int SeasonScore { get; set; }
        [JsonPropertyName("schausteller_score")] public int SchaustellerScore { get; set; }
        [JsonPropertyName("season_profit")] public decimal SeasonProfit { get; set; }
        [JsonPropertyName("season_income")] public decimal SeasonIncome { get; set; }
        [JsonPropertyName("season_visitors")] public int SeasonVisitors { get; set; }
        [JsonPropertyName("season_plays")] public int SeasonPlays { get; set; }
        [JsonPropertyName("active_minutes")] public int ActiveMinutes { get; set; }
        [JsonPropertyName("money")] public decimal Money { get; set; }
        [JsonPropertyName("loyalty_points")] public int LoyaltyPoints { get; set; }
        [JsonPropertyName("updated_at")] public System.DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// Saved baseline: the start-of-season totals are subtracted later, so season values count only
    /// growth since the season began. ActiveSeconds carries over between sessions through Save.
    /// </summary>
    private sealed class LocalProgress
    {
        public string SeasonKey { get; set; } = string.Empty;
        public decimal StartIncome { get; set; }
        public decimal StartExpenses { get; set; }
        public int StartRideVisitors { get; set; }
        public int StartBoothPlays { get; set; }
        public double ActiveSeconds { get; set; }
        public System.DateTime CreatedAtUtc { get; set; }
    }

    /// <summary>
    /// Replaced by EnsureCurrentSeason whenever its season key differs from the current month.
    /// </summary>
    private static LocalProgress local = new();
    private static readonly object Sync = new();
    private static List<SeasonEntry> ranking = [];
    private static string status = "Startet …";
    /// <summary>
    /// Seconds of UnityEngine realtimeSinceStartup; each next* field holds the earliest time its
    /// network task may start again.
    /// </summary>
    private static float nextUploadAt, nextRefreshAt, lastRealtime;
    /// <summary>
    /// Each flag is set in Update before its task starts and cleared in that task's finally block,
    /// so a second copy of the same task never starts while one is running.
    /// </summary>
    private static bool uploadRunning, refreshRunning;

    /// <summary>
    /// The season is identified by the UTC year-month, so rollover follows UTC, while the display
    /// name below uses local time and the machine's culture.
    /// </summary>
    internal static string CurrentSeasonKey => System.DateTime.UtcNow.ToString("yyyy-MM");
    internal static string CurrentSeasonName => "Saison " + System.DateTime.Now.ToString("MMMM yyyy");
    internal static string Status { get { lock (Sync) return status; } }
    /// <summary>
    /// Returns a copy, so callers can enumerate it while RefreshAsync replaces the list.
    /// </summary>
    internal static IReadOnlyList<SeasonEntry> Ranking { get { lock (Sync) return ranking.ToArray(); } }
    /// <summary>
    /// Each read recomputes the whole entry from live statistics.
    /// </summary>
    internal static int CurrentSeasonScore => BuildOwnEntry().SeasonScore;
    internal static int CurrentSchaustellerScore => BuildOwnEntry().SchaustellerScore;

    internal static void Initialize()
    {
        // CreateFresh is passed as the factory for a new baseline; EnsureCurrentSeason then
        // replaces a loaded baseline that belongs to an earlier month.
        local = JsonFile.LoadOrCreate(ModPaths.SeasonProgressFile, CreateFresh);
        EnsureCurrentSeason();
        lastRealtime = UnityEngine.Time.realtimeSinceStartup;
        // The first upload comes 8 s and the first refresh 5 s after initialization; after that
        // they repeat at 30 s and 60 s.
        nextUploadAt = lastRealtime + 8f;
        nextRefreshAt = lastRealtime + 5f;
        ModLog.Debug("[Saison] " + CurrentSeasonKey + " gestartet/geladen · bestehendes Geld bleibt unangetastet.");
    }

    internal static void Update()
    {
        EnsureCurrentSeason();
        var now = UnityEngine.Time.realtimeSinceStartup;
        var delta = System.Math.Max(0f, now - lastRealtime);
        lastRealtime = now;
        // Gaps longer than 5 s between updates, such as a long hitch, are thrown away. Time spent
        // AFK, suspended or economy-blocked also does not count.
        if (delta <= 5f && !AfkActivityManager.IsAfk && !OnlineManager.AdminSuspended && !OnlineManager.EconomyBlocked)
            local.ActiveSeconds += delta;
        if (now >= nextUploadAt && !uploadRunning && OnlineManager.IsConfigured && !OnlineManager.OnlineBlocked)
        {
            // The timer moves forward before the task starts, so after a failed upload the next
            // attempt waits the full 30 s.
            nextUploadAt = now + 30f; uploadRunning = true; _ = UploadAsync();
        }
        if (now >= nextRefreshAt && !refreshRunning && OnlineManager.IsConfigured && !OnlineManager.OnlineBlocked)
        {
            nextRefreshAt = now + 60f; refreshRunning = true; _ = RefreshAsync();
        }
        // Saves only when realtime modulo 30 lands in a 0.05 s window, so a slow frame can skip a
        // window and delay the save by another 30 s.
        if (now % 30f < 0.05f) Save();
    }

    internal static void Save() => JsonFile.Save(ModPaths.SeasonProgressFile, local);
    /// <summary>
    /// Zeroing both timers makes the next Update start both tasks, unless one of them is still
    /// running.
    /// </summary>
    internal static void RequestRefresh() { nextRefreshAt = 0f; nextUploadAt = 0f; }

    /// <summary>
    /// The baseline captures the current lifetime totals; each booth's play count is clamped to at
    /// least 0, using the same sum as BuildOwnEntry.
    /// </summary>
    private static LocalProgress CreateFresh()
    {
        var totals = EconomyStatistics.GetTotal();
        return new LocalProgress
        {
            SeasonKey = CurrentSeasonKey,
            StartIncome = totals.IncomeTotal,
            StartExpenses = totals.ExpensesTotal,
            StartRideVisitors = RideIncomeManager.TotalVisitors,
            StartBoothPlays = GameBoothManager.GetAll().Sum(x => System.Math.Max(0, x.PlaysTotal)),
            ActiveSeconds = 0,
            CreatedAtUtc = System.DateTime.UtcNow
        };
    }

    private static void EnsureCurrentSeason()
    {
        // A null baseline or a key from another month both trigger a fresh baseline and a save.
        if (local == null || !string.Equals(local.SeasonKey, CurrentSeasonKey, System.StringComparison.Ordinal))
        {
            local = CreateFresh();
            Save();
            // The previous month's ranking is cleared so its rows are not shown before the next
            // refresh.
            lock (Sync) ranking.Clear();
            ModLog.Debug("[Saison] Neuer Monatszeitraum erkannt. Nur Saisonwerte wurden auf 0 gesetzt; Vermögen und Besitz bleiben erhalten.");
        }
    }

    private static SeasonEntry BuildOwnEntry()
    {
        var totals = EconomyStatistics.GetTotal();
        // Income and expense growth are clamped at 0, so a counter below its baseline gives zero;
        // profit can still be negative when expenses exceed income.
        decimal income = System.Math.Max(0m, totals.IncomeTotal - local.StartIncome);
        decimal expenses = System.Math.Max(0m, totals.ExpensesTotal - local.StartExpenses);
        decimal profit = income - expenses;
        int visitors = System.Math.Max(0, RideIncomeManager.TotalVisitors - local.StartRideVisitors);
        int plays = System.Math.Max(0, GameBoothManager.GetAll().Sum(x => System.Math.Max(0, x.PlaysTotal)) - local.StartBoothPlays);
        int activeMinutes = (int)System.Math.Floor(System.Math.Max(0d, local.ActiveSeconds) / 60d);
        int owned = RideOwnershipManager.OwnedRideCount + FoodStandRegistry.OwnedCount + GameBoothManager.OwnedCount;
        int level = ProgressionTaskManager.Level;
        // Money bonus is sqrt(balance) × 1.5, capped at 1200; for example, a balance of 10,000
        // gives 100 × 1.5 = 150.
        int moneyComponent = (int)System.Math.Min(1200m, (decimal)System.Math.Sqrt((double)System.Math.Max(0m, MoneyManager.Balance)) * 1.5m);
        // Profit bonus is sqrt(profit) × 8, capped at 2500, and a negative profit gives 0; a
        // profit of 10,000 gives 800, and the cap is reached at a profit of about 97,656.
        int profitComponent = (int)System.Math.Min(2500m, (decimal)System.Math.Sqrt((double)System.Math.Max(0m, profit)) * 8m);
        int visitorComponent = System.Math.Min(2500, visitors * 2);
        int playComponent = System.Math.Min(1500, plays * 15);
        int timeComponent = System.Math.Min(1800, activeMinutes * 2);
        int levelComponent = System.Math.Min(700, level * 7);
        int assetsComponent = System.Math.Min(800, owned * 80);
        // Only a quarter of the money bonus counts toward the season score, so the highest
        // possible total is 2500 + 2500 + 1500 + 1800 + 700 + 800 + 300 = 10100.
        int seasonScore = System.Math.Max(0, profitComponent + visitorComponent + playComponent + timeComponent + levelComponent + assetsComponent + moneyComponent / 4);
        int totalPlays = GameBoothManager.GetAll().Sum(x => System.Math.Max(0, x.PlaysTotal));
        // The Schausteller score uses lifetime totals (all ride visitors, all booth plays, loyalty
        // points) rather than season growth; for example, 400 visitors gives sqrt 20 × 30 = 600.
        int schausteller = System.Math.Max(0,
            System.Math.Min(1500, moneyComponent) +
            System.Math.Min(2500, (int)System.Math.Sqrt(System.Math.Max(0, RideIncomeManager.TotalVisitors)) * 30) +
            System.Math.Min(1800, totalPlays * 3) +
            System.Math.Min(1200, owned * 100) +
            System.Math.Min(1200, level * 12) +
            System.Math.Min(800, OnlineManager.LoyaltyPoints * 2));
        return new SeasonEntry
        {
            UserId = OnlineManager.UserId,
            PlayerName = OnlineManager.PlayerName,
            ParkName = OnlineManager.ParkName,
            SeasonKey = CurrentSeasonKey,
            SeasonScore = seasonScore,
            SchaustellerScore = schausteller,
            SeasonProfit = System.Math.Round(profit, 2),
            SeasonIncome = System.Math.Round(income, 2),
            SeasonVisitors = visitors,
            SeasonPlays = plays,
            ActiveMinutes = activeMinutes,
            Money = System.Math.Round(MoneyManager.Balance, 2),
            LoyaltyPoints = OnlineManager.LoyaltyPoints,
            UpdatedAt = System.DateTime.UtcNow
        };
    }

    private static async System.Threading.Tasks.Task UploadAsync()
    {
        try
        {
            var entry = BuildOwnEntry();
            // With no user id nothing is sent, and neither the save nor the status update happens.
            if (string.IsNullOrWhiteSpace(entry.UserId)) return;
            // The anonymous members carry the table's snake_case column names, and updated_at is
            // taken fresh at send time.
            object payload = new { user_id = entry.UserId, player_name = entry.PlayerName, park_name = entry.ParkName, season_key = entry.SeasonKey, season_score = entry.SeasonScore, schausteller_score = entry.SchaustellerScore, season_profit = entry.SeasonProfit, season_income = entry.SeasonIncome, season_visitors = entry.SeasonVisitors, season_plays = entry.SeasonPlays, active_minutes = entry.ActiveMinutes, money = entry.Money, loyalty_points = entry.LoyaltyPoints, updated_at = System.DateTime.UtcNow };
            // The PostgREST-style on_conflict plus merge-duplicates makes this an upsert: the row
            // for each user and season is updated instead of duplicated.
            await OnlineManager.RestAsync(System.Net.Http.HttpMethod.Post, "/rest/v1/player_season_scores?on_conflict=user_id,season_key", payload, "resolution=merge-duplicates,return=minimal");
            Save();
            lock (Sync) status = $"{CurrentSeasonName} · {entry.SeasonScore:N0} Saisonpunkte";
        }
        catch (System.Exception exception)
        {
            // Any failure, network errors included, is shown in the status text; the next attempt
            // waits for the next 30 s slot.
            lock (Sync) status = "Saison-Sync: " + exception.Message;
            ModLog.Warning("[Saison] " + exception.Message);
        }
        finally { uploadRunning = false; }
    }

    private static async System.Threading.Tasks.Task RefreshAsync()
    {
        try
        {
            string key = System.Uri.EscapeDataString(CurrentSeasonKey);
            // The server orders rows by season score, highest first, and returns at most 100.
            string json = await OnlineManager.RestAsync(
                System.Net.Http.HttpMethod.Get,
                $"/rest/v1/player_season_scores?select=user_id,player_name,park_name,season_key,season_score,schausteller_score,season_profit,season_income,season_visitors,season_plays,active_minutes,money,loyalty_points,updated_at&season_key=eq.{key}&order=season_score.desc&limit=100", null, null);
            // A null deserialization result becomes an empty list.
            var rows = JsonSerializer.Deserialize<List<SeasonEntry>>(json, OnlineManager.SharedJsonOptions) ?? [];
            var blocked = await OnlineManager.FetchOnlineBlockedUserIdsAsync();
            // Blocked users are removed after the fetch, so the ranking can hold fewer than 100
            // rows even when more players took part.
            rows = rows.Where(x => !blocked.Contains(x.UserId)).ToList();
            // The ranking and the status are swapped together under one lock, so readers never see
            // one without the other.
            lock (Sync) { ranking = rows; status = $"{CurrentSeasonName} · {rows.Count} Teilnehmer"; }
        }
        catch (System.Exception exception)
        {
            lock (Sync) status = "Saison-Rangliste: " + exception.Message;
            ModLog.Warning("[Saison] " + exception.Message);
        }
        finally { refreshRunning = false; }
    }
}
