/*
 * Uploads the state of every game booth to the online service in the background after something
 * marks it dirty. MarkDirty sets the flag, and Update, polled each frame, starts SyncAsync once
 * the scheduled time has passed and no upload is running. SyncAsync sends two upserts, the current
 * totals per booth and then the per-day figures. On success it clears the flag and waits 15
 * seconds; on failure it keeps the flag and retries after 45 seconds.
 */
namespace JalsaVel.Core;

/// <summary>Überträgt Spielbuden- und Tageswerte an den Online-Dienst.</summary>
internal static class GameBoothCloudSync
{
    private static bool dirty;
    private static bool running;
    private static float nextAttemptAt;

    internal static void MarkDirty()
    {
        dirty = true;
        // Schedules only when no time is set yet, so the first change waits 3 seconds; later
        // changes reuse the time left by the last attempt.
        if (nextAttemptAt <= 0f) nextAttemptAt = UnityEngine.Time.unscaledTime + 3f;
    }

    internal static void Update()
    {
        if (!dirty || running || UnityEngine.Time.unscaledTime < nextAttemptAt) return;
        // Without configuration or a user id, the flag stays set and the check repeats 30 seconds
        // later.
        if (!OnlineManager.IsConfigured || string.IsNullOrWhiteSpace(OnlineManager.UserId)) { nextAttemptAt = UnityEngine.Time.unscaledTime + 30f; return; }
        running = true;
        // Fire-and-forget; running blocks a second upload until the finally block clears it.
        _ = SyncAsync();
    }

    private static async Task SyncAsync()
    {
        try
        {
            string userId = OnlineManager.UserId; string player = OnlineManager.PlayerName; string park = OnlineManager.ParkName;
            // Rows carry UTC timestamps, while the statistics day is the local date.
            DateTime now = DateTime.UtcNow; string day = DateTime.Today.ToString("yyyy-MM-dd");
            var states = GameBoothManager.GetAll().Select(x => new
            {
                user_id = userId,
                booth_id = x.Id,
                player_name = player,
                park_name = park,
                booth_name = x.Name,
                controller_type = x.ControllerType,
                purchase_price = x.PurchasePrice,
                price_per_play = x.PricePerPlay,
                prize_cost_percent = x.PrizeCostPercent,
                owned = x.Owned,
                is_open = x.Open,
                plays_today = x.PlaysToday,
                plays_total = x.PlaysTotal,
                income_today = x.IncomeToday,
                income_total = x.IncomeTotal,
                costs_today = x.CostsToday,
                costs_total = x.CostsTotal,
                best_score = x.BestScore,
                statistics_day = x.StatisticsDay,
                purchased_at = ParseNullable(x.PurchasedAtUtc),
                updated_at = now
            }).ToList();
            // The on_conflict columns plus merge-duplicates make the POST update the existing row
            // for the same user and booth instead of adding a new one.
            await OnlineManager.RestAsync(System.Net.Http.HttpMethod.Post, "/rest/v1/game_booths?on_conflict=user_id,booth_id", states, "resolution=merge-duplicates,return=minimal");
            var dailyStates = GameBoothManager.GetAll().Select(x => new
            {
                user_id = userId,
                booth_id = x.Id,
                statistics_day = day,
                player_name = player,
                park_name = park,
                booth_name = x.Name,
                plays = x.PlaysToday,
                income = x.IncomeToday,
                costs = x.CostsToday,
                profit = x.IncomeToday - x.CostsToday,
                best_score = x.BestScore,
                updated_at = now
            }).ToList();
            // Daily rows are keyed by user, booth and day, so each day keeps its own row and later
            // uploads on the same day overwrite it.
            await OnlineManager.RestAsync(System.Net.Http.HttpMethod.Post, "/rest/v1/game_booth_daily_stats?on_conflict=user_id,booth_id,statistics_day", dailyStates, "resolution=merge-duplicates,return=minimal");
            dirty = false; nextAttemptAt = UnityEngine.Time.unscaledTime + 15f;
            ModLog.Debug($"[Spielbuden/Cloud] {states.Count} Buden und Tageswerte synchronisiert.");
        }
        catch (Exception e)
        {
            nextAttemptAt = UnityEngine.Time.unscaledTime + 45f;
            ModLog.Warning("[Spielbuden/Cloud] Sync fehlgeschlagen: " + e.Message);
        }
        finally { running = false; }
    }

    /// <summary>
    /// Empty or unparseable text becomes null; a parsed value is converted to UTC.
    /// </summary>
    private static DateTime? ParseNullable(string value) => DateTime.TryParse(value, out DateTime result) ? result.ToUniversalTime() : null;
}
