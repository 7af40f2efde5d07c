/*
 * Keeps the game's economy mode connected to a Supabase backend. It signs the player in
 * anonymously, syncs the balance and company profile, and loads the leaderboard, chat, news,
 * events, maintenance state, support tickets and loyalty points, which it exposes as copied
 * snapshots and bonus multipliers. Update must run every frame: it drains queued main-thread
 * actions and, when idle, starts at most one due timed job in a fixed priority order. Jobs go
 * through StartOperation, which runs one at a time and queues up to 64 more. REST calls go through
 * SendRestAsync, which signs in first and retries once after a 401. Initialize must run before
 * Update.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using JalsaVel.Core.Licensing;

namespace JalsaVel.Core
{
    /// <summary>
    /// Every member is static, so the fields below are shared process-wide by the frame loop, UI
    /// callers and the continuations of background jobs.
    /// </summary>
    internal static class OnlineManager
    {
        private const string Prefix = "[GalriniaOnline]";
        /// <summary>
        /// Seconds after Initialize before the first full sync is due; events, chat and public data
        /// are staggered 0.5, 1.0 and 2.0 s after it so the first idle frames start them one by
        /// one.
        /// </summary>
        private const float StartupDelay = 0.50f;
        /// <summary>
        /// A full sync repeats every 30 s; the same value is the backoff before another loyalty
        /// reward may start after a grant that did not succeed.
        /// </summary>
        private const float SyncInterval = 30.0f;
        /// <summary>
        /// Public data (leaderboard, news, maintenance, authority, featured company) reloads on its
        /// own every 300 s, in addition to the reload at the end of every full sync.
        /// </summary>
        private const float RefreshInterval = 300.0f;
        /// <summary>
        /// Chat reloads every 5 s when nothing with higher priority is due.
        /// </summary>
        private const float ChatRefreshInterval = 5.0f;
        /// <summary>
        /// Events and the admin notice/control check each repeat every 15 s; while online access is
        /// blocked, only the admin check keeps running at this pace.
        /// </summary>
        private const float EventRefreshInterval = 15.0f;

        /// <summary>
        /// Work that must run on the frame loop, such as HUD messages, money changes and file
        /// restores. Jobs enqueue here, and Update runs at most 32 actions per frame, so a burst is
        /// spread over several frames. The queue is concurrent, so enqueuing from any thread is
        /// allowed.
        /// </summary>
        private static readonly ConcurrentQueue<Action> MainThreadActions =
            new ConcurrentQueue<Action>();
        /// <summary>
        /// One shared client for every game backend call; a request that takes longer than 20 s
        /// throws and fails the current job.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        /// <summary>
        /// Case-insensitive matching lets response fields bind to properties even when their casing
        /// differs. Request payloads in SendRestAsync are serialized without these options.
        /// </summary>
        internal static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
        /// <summary>
        /// Guards status, error text, online id, the cached lists, maintenance, authority, admin
        /// state, the economy record list and OperationQueue. Getters copy data out under it, so
        /// callers never enumerate a list that a refresh is replacing.
        /// </summary>
        private static readonly object StateLock = new object();

        /// <summary>
        /// Loaded in Initialize and null before that; the public properties treat a null config as
        /// disabled and return empty names.
        /// </summary>
        private static OnlineConfig config;
        /// <summary>
        /// Auth tokens, user id, legacy id, player GUID and active company id; written back to
        /// ModPaths.OnlineSessionFile whenever tokens, ids or legacy state change.
        /// </summary>
        private static OnlineSession session;
        /// <summary>
        /// Visible status line: SetStatus and SetError set it, StartOperation puts the pending text
        /// of a starting job here, and RunOperationAsync sets the online text after a job succeeds.
        /// </summary>
        private static string status = "Nicht initialisiert";
        private static string lastError = string.Empty;
        /// <summary>
        /// Display id of this player's leaderboard row, built by LeaderboardEntry.OnlineId; "-"
        /// means no row is known, for example after an online block or a company backup.
        /// </summary>
        private static string onlineId = "-";
        /// <summary>
        /// UTC time of the last completed player upsert; RefreshSupportAsync counts admin replies
        /// newer than this as unread.
        /// </summary>
        private static DateTime? lastSyncUtc;
        /// <summary>
        /// The refresh jobs replace these cached lists as whole new lists instead of editing them,
        /// so a copy taken by a getter always comes from one refresh; the admin block path clears
        /// them.
        /// </summary>
        private static List<LeaderboardEntry> leaderboard = new List<LeaderboardEntry>();
        private static List<NewsEntry> news = new List<NewsEntry>();
        private static List<EventEntry> events = new List<EventEntry>();
        private static List<ChatEntry> chat = new List<ChatEntry>();
        /// <summary>
        /// The default instance has Enabled false, so maintenance reads as inactive until the
        /// server reports a window.
        /// </summary>
        private static MaintenanceState maintenance = new MaintenanceState();
        private static List<SupportTicketEntry> supportTickets = new List<SupportTicketEntry>();
        private static List<SupportMessageEntry> supportMessages = new List<SupportMessageEntry>();
        private static int unreadSupportReplies;
        /// <summary>
        /// Loyalty points and permit levels as last reported by the server; the ride and stand
        /// ownership limits derive from it, and a missing row gives all zeros.
        /// </summary>
        private static AuthorityState authority = new AuthorityState();
        /// <summary>
        /// Local loyalty bookkeeping kept in ModPaths.LoyaltyRewardsFile: the UTC day of the last
        /// login reward, today's counted playtime and playtime points, and the ids of rewarded
        /// events.
        /// </summary>
        private static LoyaltyRewardSave loyaltyRewards = new LoyaltyRewardSave();
        /// <summary>
        /// Next unscaled time at which the activity clock writes the loyalty file, so playtime is
        /// saved at most once a minute.
        /// </summary>
        private static float loyaltySaveAt;
        /// <summary>
        /// No loyalty reward starts while UtcNow is before this; AddLoyaltyPointsAsync moves it 30
        /// s ahead when it starts and resets it to MinValue only after a confirmed grant.
        /// </summary>
        private static DateTime nextLoyaltyRewardRetryUtc = DateTime.MinValue;
        private static FeaturedCompanyEntry featuredCompany = new FeaturedCompanyEntry();
        /// <summary>
        /// Holds "fileName|length|lastWriteTicks" of the logo last uploaded; an equal signature
        /// with a known URL skips the upload.
        /// </summary>
        private static string lastUploadedProfileLogoSignature = string.Empty;
        /// <summary>
        /// Public URL of the uploaded logo; it is kept when the local file goes missing or is too
        /// large, so the profile keeps its last logo.
        /// </summary>
        private static string currentProfileLogoUrl = string.Empty;

        /// <summary>
        /// Set from the moment StartOperation launches a job until RunOperationAsync's finally
        /// block. While it is set, Update schedules nothing and new StartOperation calls are
        /// queued.
        /// </summary>
        private static bool requestRunning;
        /// <summary>
        /// Jobs that arrived while another was running, run in arrival order by RunOperationAsync.
        /// </summary>
        private static readonly Queue<QueuedOnlineOperation> OperationQueue =
            new Queue<QueuedOnlineOperation>();
        /// <summary>
        /// Once 64 jobs are waiting, StartOperation drops new ones with a warning instead of
        /// queuing them.
        /// </summary>
        private const int MaximumQueuedOperations = 64;
        /// <summary>
        /// Unscaled-time deadlines for the timed jobs in Update; setting one to 0 makes that job
        /// due on the next idle frame.
        /// </summary>
        private static float nextSyncAt;
        private static float nextRefreshAt;
        private static float nextChatRefreshAt;
        private static float nextEventRefreshAt;
        private static float nextEconomyAuditAt;
        private static float nextAdminNoticeAt;
        /// <summary>
        /// Economy audit records waiting for upload, oldest first, capped at 500;
        /// FlushEconomyTransactionsAsync sends up to 100 at a time.
        /// </summary>
        private static readonly List<PendingEconomyTransaction> PendingEconomyTransactions = new List<PendingEconomyTransaction>();
        private static AdminNoticeEntry activeAdminNotice;
        /// <summary>
        /// A null control means there is no control row for this player, so they are neither
        /// suspended nor blocked.
        /// </summary>
        private static AdminControlEntry activeAdminControl;
        /// <summary>
        /// Maintenance state seen on the previous public refresh; only a change between refreshes
        /// triggers the HUD message.
        /// </summary>
        private static bool lastMaintenanceActive;
        /// <summary>
        /// Time of the last accepted chat send, used for the 3 s cooldown in SendChatMessage.
        /// </summary>
        private static DateTime lastChatSentUtc = DateTime.MinValue;
        /// <summary>
        /// Debounce for NotifyBalanceChanged: every change pushes balanceSyncAt to 2 s later, and
        /// Update starts one sync once it passes.
        /// </summary>
        private static bool balanceSyncPending;
        private static float balanceSyncAt;

        /// <summary>
        /// Moderator sign-in and moderation RPCs use the same backend URL as the game, but go
        /// through ModerationHttp.
        /// </summary>
        private static string ModerationProjectUrl => BaseUrl;
        /// <summary>
        /// Separate client with a 15 s timeout that does not follow redirects, so a 3xx answer
        /// counts as non-success in the moderation calls.
        /// </summary>
        private static readonly HttpClient ModerationHttp = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        })
        { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// A missing config counts as disabled.
        /// </summary>
        internal static bool Enabled => config?.Enabled ?? false;
        /// <summary>
        /// Online features need all three: enabled, a usable URL and key, and a fixed player and
        /// park name. While this is false, Update only drains main-thread actions and ticks the
        /// activity clock.
        /// </summary>
        internal static bool IsConfigured => Enabled && IsConfigValid() && HasLockedProfile;
        /// <summary>
        /// Read without taking StateLock.
        /// </summary>
        internal static bool IsBusy => requestRunning;
        internal static int QueuedOperationCount { get { lock (StateLock) return OperationQueue.Count; } }
        /// <summary>
        /// The profile counts as locked only when the flag is set and both names are non-blank; a
        /// blank name unlocks it in effect.
        /// </summary>
        internal static bool HasLockedProfile => config != null && config.ProfileLocked && !string.IsNullOrWhiteSpace(config.PlayerName) && !string.IsNullOrWhiteSpace(config.ParkName);
        internal static string PlayerName => config?.PlayerName ?? string.Empty;
        internal static string ParkName => config?.ParkName ?? string.Empty;
        internal static string UserId => session?.UserId ?? string.Empty;
        internal static bool AdminSuspended { get { lock (StateLock) return activeAdminControl?.Suspended ?? false; } }
        internal static string AdminSuspensionReason { get { lock (StateLock) return activeAdminControl?.Reason ?? string.Empty; } }
        /// <summary>
        /// A suspension also counts as an online restriction, so a suspended player loses online
        /// access as well as the economy mode.
        /// </summary>
        private static bool IsOnlineRestricted(AdminControlEntry control) => control != null && (control.OnlineBlocked || control.Suspended);
        internal static bool OnlineBlocked { get { lock (StateLock) return IsOnlineRestricted(activeAdminControl); } }
        /// <summary>
        /// Uses the online-block reason when the block flag is set, otherwise the suspension
        /// reason, and an empty string when there is no control row.
        /// </summary>
        internal static string OnlineBlockedReason { get { lock (StateLock) return activeAdminControl?.OnlineBlocked == true ? activeAdminControl.OnlineReason : activeAdminControl?.Reason ?? string.Empty; } }
        internal static string Status { get { lock (StateLock) return status; } }
        internal static string LastError { get { lock (StateLock) return lastError; } }
        internal static string OnlineId { get { lock (StateLock) return onlineId; } }
        internal static DateTime? LastSyncUtc { get { lock (StateLock) return lastSyncUtc; } }

        /// <summary>
        /// Each running event's revenue bonus is floored at 0 before summing, so events can only
        /// raise revenue; for example, 10 and -5 sum to 10.
        /// </summary>
        internal static decimal RevenueBonusPercent =>
            GetRunningEvents().Sum(x => Math.Max(0.0m, x.RevenueBonusPercent));

        /// <summary>
        /// Cashier bonus uses the same floor as revenue, so negative values from an event are
        /// ignored.
        /// </summary>
        internal static decimal CashierBonusPercent =>
            GetRunningEvents().Sum(x => Math.Max(0.0m, x.CashierBonusPercent));

        internal static decimal CashierBonusMultiplier => PercentMultiplier(CashierBonusPercent);

        /// <summary>
        /// Visitor bonus uses the same floor, so events never reduce visitor numbers through this
        /// property.
        /// </summary>
        internal static decimal VisitorBonusPercent =>
            GetRunningEvents().Sum(x => Math.Max(0.0m, x.VisitorBonusPercent));

        /// <summary>
        /// Unlike the revenue, cashier and visitor bonuses, gastro and the two cost percents keep
        /// their signs when summed, so an event can lower them; for example, +20 and -10 give +10.
        /// </summary>
        internal static decimal GastroBonusPercent =>
            GetRunningEvents().Sum(x => x.GastroBonusPercent);

        /// <summary>
        /// A negative sum lowers maintenance costs, and PercentMultiplier floors the resulting
        /// factor at 0.
        /// </summary>
        internal static decimal MaintenanceCostPercent =>
            GetRunningEvents().Sum(x => x.MaintenanceCostPercent);

        /// <summary>
        /// Operating costs follow the same rule: negative sums make operating cheaper, and the
        /// factor never drops below 0.
        /// </summary>
        internal static decimal OperatingCostPercent =>
            GetRunningEvents().Sum(x => x.OperatingCostPercent);


/// <summary>
/// Chip value of the running event that started last among those that set one. It is null when no
/// running event sets a value, even if other running events exist.
/// </summary>
internal static decimal? EventChipValueEur =>
    GetRunningEvents()
        .Where(x => x.ChipValueEur.HasValue)
        .OrderByDescending(x => x.StartDate)
        .Select(x => x.ChipValueEur)
        .FirstOrDefault();

/// <summary>
/// Falls back to the chip value in ModSettings and never goes below 0.
/// </summary>
internal static decimal EffectiveChipValueEur =>
    Math.Max(0.0m, EventChipValueEur ?? ModSettings.Current.MoneyPerCollectedChip);

        /// <summary>
        /// Two running events with 10 % and 15 % revenue bonus give a factor of 1.25.
        /// </summary>
        internal static decimal RevenueBonusMultiplier => PercentMultiplier(RevenueBonusPercent);

        internal static decimal PercentOnlyGastroMultiplier =>
            PercentMultiplier(GastroBonusPercent);

        /// <summary>
        /// Food income gets both the revenue and the gastro bonus, multiplied together: 10 %
        /// revenue and 20 % gastro give 1.1 × 1.2 = 1.32.
        /// </summary>
        internal static decimal GastroBonusMultiplier =>
            RevenueBonusMultiplier * PercentOnlyGastroMultiplier;

        internal static decimal MaintenanceCostMultiplier =>
            PercentMultiplier(MaintenanceCostPercent);

        internal static decimal OperatingCostMultiplier =>
            PercentMultiplier(OperatingCostPercent);

        /// <summary>
        /// IsActive compares against the clock on every read, so a maintenance window ends on time
        /// even before the next refresh.
        /// </summary>
        internal static bool MaintenanceActive { get { lock (StateLock) return maintenance?.IsActive == true; } }

        /// <summary>
        /// Each block flag only counts while the maintenance window is active; an inactive window
        /// blocks nothing whatever its flags say.
        /// </summary>
        internal static bool AuctionsBlocked { get { lock (StateLock) return maintenance != null && maintenance.IsActive && maintenance.BlockAuctions; } }

        internal static bool ChatBlocked { get { lock (StateLock) return maintenance != null && maintenance.IsActive && maintenance.BlockChat; } }

        internal static bool FriendsBlocked { get { lock (StateLock) return maintenance != null && maintenance.IsActive && maintenance.BlockFriends; } }

        internal static bool EconomyBlocked { get { lock (StateLock) return maintenance != null && maintenance.IsActive && maintenance.BlockEconomy; } }

        /// <summary>
        /// Falls back to a fixed text when the server message is blank.
        /// </summary>
        internal static string MaintenanceMessage { get { lock (StateLock) return string.IsNullOrWhiteSpace(maintenance?.Message) ? "Der Wirtschaftsmodus wird derzeit gewartet." : maintenance!.Message; } }

        internal static DateTime? MaintenanceEndsAt { get { lock (StateLock) return maintenance?.EndsAt; } }

        /// <summary>
        /// Set by RefreshSupportAsync; tickets with an admin reply after the last sync.
        /// </summary>
        internal static int UnreadSupportReplies { get { lock (StateLock) return unreadSupportReplies; } }

        internal static int LoyaltyPoints { get { lock (StateLock) return authority.LoyaltyPoints; } }

        internal static bool VerifiedCompany { get { lock (StateLock) return authority.VerifiedCompany; } }

        internal static int RidePermitLevel { get { lock (StateLock) return authority.RidePermitLevel; } }

        internal static int StandPermitLevel { get { lock (StateLock) return authority.StandPermitLevel; } }

        /// <summary>
        /// Two rides are always allowed and each ride permit level adds one: level 3 allows 5.
        /// </summary>
        internal static int RideOwnershipLimit => 2 + RidePermitLevel;

        /// <summary>
        /// Stands follow the same rule: 2 plus the stand permit level.
        /// </summary>
        internal static int StandOwnershipLimit => 2 + StandPermitLevel;

        /// <summary>
        /// Returns the shared instance; a refresh replaces it rather than changing it.
        /// </summary>
        internal static FeaturedCompanyEntry FeaturedCompany { get { lock (StateLock) return featuredCompany; } }

        /// <summary>
        /// UTC calendar day as yyyy-MM-dd in the invariant culture; the loyalty code compares these
        /// strings ordinally to detect a new day.
        /// </summary>
        private static string CurrentRewardDayUtc => DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        internal static JsonSerializerOptions SharedJsonOptions => JsonOptions;
        /// <summary>
        /// Trailing slashes are cut so that appended paths starting with '/' don't double it; this
        /// requires config to be loaded.
        /// </summary>
        private static string BaseUrl => config.SupabaseUrl.TrimEnd('/');

        /// <summary>
        /// Keeps at most the first 8 characters for log lines; blank input gives "-".
        /// </summary>
        internal static string ShortUserIdForLog(string value)
            => string.IsNullOrWhiteSpace(value)
                ? "-"
                : value.Substring(0, Math.Min(8, value.Length));

        /// <summary>
        /// Turns a percent into a factor and never returns less than 0: 25 gives 1.25, -40 gives
        /// 0.6, -150 gives 0.
        /// </summary>
        private static decimal PercentMultiplier(decimal percent)
        {
            return Math.Max(0.0m, 1.0m + percent / 100.0m);
        }

        /// <summary>
        /// Returns a copy; while online access is blocked the leaderboard reads as empty. Reading
        /// OnlineBlocked takes StateLock again inside this lock, which works because C# locks are
        /// re-entrant on the same thread.
        /// </summary>
        internal static IReadOnlyList<LeaderboardEntry> GetLeaderboard() { lock (StateLock) return OnlineBlocked ? Array.Empty<LeaderboardEntry>() : leaderboard.ToArray(); }
        /// <summary>
        /// News is a copy of the merged list from the last public refresh, at most 20 entries,
        /// newest first.
        /// </summary>
        internal static IReadOnlyList<NewsEntry> GetNews() { lock (StateLock) return news.ToArray(); }
        /// <summary>
        /// All loaded events, including inactive and ended ones; GetRunningEvents filters them.
        /// </summary>
        internal static IReadOnlyList<EventEntry> GetEvents() { lock (StateLock) return events.ToArray(); }

        /// <summary>
        /// Makes the events refresh due; Update starts it on its next idle frame unless online
        /// access is blocked.
        /// </summary>
        internal static void ForceEventRefresh() => nextEventRefreshAt = 0f;

        /// <summary>
        /// IsRunning is checked at call time, so an event stops counting the moment its end passes,
        /// even before the next refresh. Every bonus property calls this, and each call copies the
        /// running entries.
        /// </summary>
        internal static IReadOnlyList<EventEntry> GetRunningEvents()
        {
            lock (StateLock)
                return events.Where(x => x.IsRunning).ToArray();
        }

        /// <summary>
        /// Chat in display order, oldest first; empty while online access is blocked.
        /// </summary>
        internal static IReadOnlyList<ChatEntry> GetChat() { lock (StateLock) return OnlineBlocked ? Array.Empty<ChatEntry>() : chat.ToArray(); }
        internal static IReadOnlyList<SupportTicketEntry> GetSupportTickets() { lock (StateLock) return supportTickets.ToArray(); }
        /// <summary>
        /// Filters the messages by ticket and sorts them oldest first; messages come from the last
        /// support refresh, at most 500 across all tickets.
        /// </summary>
        internal static IReadOnlyList<SupportMessageEntry> GetSupportMessages(long ticketId) { lock (StateLock) return supportMessages.Where(x => x.TicketId == ticketId).OrderBy(x => x.CreatedAt).ToArray(); }

        /// <summary>
        /// Loads or creates config, session and loyalty files, gives the session a company id and
        /// player GUID when missing, then decides whether online features start. The timed
        /// deadlines are only set when the manager is enabled, the config is valid and a profile is
        /// locked; otherwise IsConfigured stays false and Update starts nothing.
        /// </summary>
        internal static void Initialize()
        {
            // Jobs queued before this call are discarded and the busy flag is cleared, so the
            // manager starts idle.
            lock (StateLock) { OperationQueue.Clear(); requestRunning = false; }
            config = JsonFile.LoadOrCreate(ModPaths.OnlineConfigFile, () => new OnlineConfig());
            session = JsonFile.LoadOrCreate(ModPaths.OnlineSessionFile, () => new OnlineSession());
            // A session without a company id gets a new one at once and is saved, because every
            // economy sync sends this id.
            if (string.IsNullOrWhiteSpace(session.ActiveCompanyId))
            {
                session.ActiveCompanyId = Guid.NewGuid().ToString("D");
                JsonFile.Save(ModPaths.OnlineSessionFile, session);
            }

            loyaltyRewards = JsonFile.LoadOrCreate(ModPaths.LoyaltyRewardsFile, () => new LoyaltyRewardSave());
            // A file without the list deserializes it as null, but the reward code calls Contains
            // and Add on it.
            loyaltyRewards.RewardedEventIds ??= new List<long>();
            // Resets today's playtime counters when the file belongs to an earlier UTC day.
            NormalizeLoyaltyRewardDay();

            // The player GUID is created once and then sent with every player upsert; the session
            // is saved either way.
            if (string.IsNullOrWhiteSpace(session.PlayerGuid))
            {
                session.PlayerGuid = Guid.NewGuid().ToString("D");
            }
            JsonFile.Save(ModPaths.OnlineSessionFile, session);

            // Disabled stops here; the status tells the player which file to edit.
            if (!Enabled)
            {
                SetStatus("Deaktiviert – online_config.json bearbeiten");
                ModLog.Debug("[GalriniaOnline] deaktiviert. Konfiguration: " + ModPaths.OnlineConfigFile);
                return;
            }

            if (!IsConfigValid())
            {
                SetError("Supabase-URL oder Publishable Key fehlt.");
                return;
            }

            // A company profile already locked in CompanyProfileManager is adopted as the online
            // profile; only when that fails must the player enter names.
            if (!HasLockedProfile && !TryMigrateExistingCompanyProfile())
            {
                SetStatus("Spieler- und Parknamen festlegen");
                return;
            }

            SetStatus("Startet …");
            // At unscaled time 100 the sync is due at 100.5, events at 101.0, chat at 101.5 and
            // public data at 102.5. The admin check keeps its deadline of 0, so it is the first
            // job Update starts.
            nextSyncAt = Time.unscaledTime + StartupDelay;
            nextRefreshAt = Time.unscaledTime + StartupDelay + 2.0f;
            nextChatRefreshAt = Time.unscaledTime + StartupDelay + 1.0f;
            nextEventRefreshAt = Time.unscaledTime + StartupDelay + 0.50f;
            ModLog.Debug("[GalriniaOnline] direkte Supabase-Verbindung aktiviert.");
        }

        /// <summary>
        /// Copies the manager and park names of a locked local company profile into the online
        /// config and locks it. It returns false, and changes nothing, when online is unusable, the
        /// local profile isn't locked, or either name is too short.
        /// </summary>
        private static bool TryMigrateExistingCompanyProfile()
        {
            if (config == null || !config.Enabled || !IsConfigValid())
            {
                return false;
            }

            if (!CompanyProfileManager.IsLocked)
            {
                return false;
            }

            // Null names become empty strings and are trimmed before the length checks.
            var manager = (CompanyProfileManager.ManagerName ?? string.Empty).Trim();
            var park = (CompanyProfileManager.ParkName ?? string.Empty).Trim();
            // Without a park name, the company name is used as the park name.
            if (string.IsNullOrWhiteSpace(park))
            {
                park = (CompanyProfileManager.CompanyName ?? string.Empty).Trim();
            }

            // Names shorter than 2 characters after trimming are rejected, the same minimum
            // SaveProfileNames uses.
            if (manager.Length < 2 || park.Length < 2)
            {
                ModLog.Warning($"{Prefix} Bestehendes Unternehmen gefunden, aber Geschäftsführer- oder Parkname ist ungültig. Automatische Migration übersprungen.");
                return false;
            }

            // The names are cut to 40 and 60 characters, the limits the sync payload uses as well.
            config.PlayerName = Safe(manager, "Spieler", 40);
            config.ParkName = Safe(park, "Mein Freizeitpark", 60);
            config.ProfileLocked = true;
            JsonFile.Save(ModPaths.OnlineConfigFile, config);
            SetStatus("Bestehendes Unternehmen wird online registriert …");
            ModLog.Debug($"{Prefix} Bestehender Spielstand automatisch migriert: {config.PlayerName} / {config.ParkName}");
            return true;
        }

        /// <summary>
        /// Called every frame. It first runs queued main-thread actions, then advances the loyalty
        /// playtime clock, and only when configured and idle does it start one due job. The order
        /// of the checks below is the priority: admin check while blocked, events, admin check,
        /// economy records, loyalty rewards, balance sync, chat, full sync, public data.
        /// </summary>
        internal static void Update()
        {
            int executed = 0;
            // At most 32 actions per frame; executed++ is compared before dequeuing, so a 33rd
            // action stays queued for the next frame. A throwing action is logged and does not
            // stop the others.
            while (executed++ < 32 && MainThreadActions.TryDequeue(out var action))
            {
                try
                {
                    action();
                }
                catch (Exception error)
                {
                    ModLog.Error("[GalriniaOnline] Hauptthread-Aktion: " + error);
                }
            }

            // The activity clock ticks on every frame, also while a job is in flight.
            UpdateLoyaltyActivityClock();
            // Only an idle manager schedules work, and each branch below returns after starting
            // one job, so at most one timed job starts per frame.
            if (!IsConfigured || requestRunning)
            {
                return;
            }

            float now = Time.unscaledTime;

            // While online access is blocked only the admin check runs, because SendRestAsync
            // refuses every other path; this check is how the manager notices that the block was
            // lifted.
            if (OnlineBlocked)
            {
                if (now >= nextAdminNoticeAt)
                {
                    nextAdminNoticeAt = now + EventRefreshInterval;
                    StartOperation(RefreshAdminNoticeAsync, "Online-Sperre wird geprüft …");
                }
                return;
            }

            // Events are time-critical: refresh them independently of every chat,
            // support, balance or synchronisation operation.
            if (now >= nextEventRefreshAt)
            {
                // The deadline moves before the job starts, so a failing refresh is retried after
                // the interval rather than on every frame.
                nextEventRefreshAt = now + EventRefreshInterval;
                StartOperation(RefreshEventsOnlyAsync, "Events werden aktualisiert …");
                return;
            }

            // Outside a block, the admin notice and control are also reloaded every 15 s, after
            // the events refresh in priority.
            if (now >= nextAdminNoticeAt) { nextAdminNoticeAt = now + EventRefreshInterval; StartOperation(RefreshAdminNoticeAsync, "Admin-Hinweis wird geprüft …"); return; }

            bool economyBatchPending;
            // The count is read under StateLock, like every other access to this list.
            lock (StateLock) economyBatchPending = PendingEconomyTransactions.Count > 0;
            // Pending economy records are flushed at most once every 10 s, up to 100 per flush.
            if (economyBatchPending && now >= nextEconomyAuditAt) { nextEconomyAuditAt = now + 10f; StartOperation(FlushEconomyTransactionsAsync, "Wirtschaftsprotokoll wird synchronisiert …"); return; }
            // Loyalty rewards come after the economy flush and before the balance sync;
            // TryStartPendingLoyaltyReward throttles itself through nextLoyaltyRewardRetryUtc.
            if (TryStartPendingLoyaltyReward()) { return; }
            if (balanceSyncPending && now >= balanceSyncAt)
            {
                // The flag is cleared before the sync starts, so a balance change during the sync
                // arms a further one.
                balanceSyncPending = false;
                StartOperation(SyncAndRefreshAsync, "Kontostand wird synchronisiert …");
                return;
            }

            if (now >= nextChatRefreshAt)
            {
                nextChatRefreshAt = now + ChatRefreshInterval;
                StartOperation(RefreshChatAsync, "Chat wird aktualisiert …");
                return;
            }

            // A full sync also reloads public data and chat, but it does not move nextRefreshAt or
            // nextChatRefreshAt.
            if (now >= nextSyncAt)
            {
                nextSyncAt = now + SyncInterval;
                StartOperation(SyncAndRefreshAsync, "Synchronisiere …");
                return;
            }

            if (now >= nextRefreshAt)
            {
                // The public data reload is last in priority and has no return after it, because
                // nothing follows.
                nextRefreshAt = now + RefreshInterval;
                StartOperation(RefreshPublicDataAsync, "Lade Online-Daten …");
            }
        }

        /// <summary>
        /// Runs on every frame through the activity clock and writes the file only when the UTC day
        /// changed. That resets today's playtime seconds and playtime points, but not the login
        /// reward date or the rewarded event ids.
        /// </summary>
        private static void NormalizeLoyaltyRewardDay()
        {
            loyaltyRewards ??= new LoyaltyRewardSave();
            loyaltyRewards.RewardedEventIds ??= new List<long>();
            var today = CurrentRewardDayUtc;
            if (!string.Equals(loyaltyRewards.ActivityDateUtc, today, StringComparison.Ordinal))
            {
                loyaltyRewards.ActivityDateUtc = today;
                loyaltyRewards.ActivitySeconds = 0f;
                loyaltyRewards.ActivityPointsToday = 0;
                JsonFile.Save(ModPaths.LoyaltyRewardsFile, loyaltyRewards);
            }
        }

        /// <summary>
        /// Adds the frame's unscaled time to today's playtime while the player counts as active,
        /// and saves the loyalty file at most once a minute.
        /// </summary>
        private static void UpdateLoyaltyActivityClock()
        {
            if (loyaltyRewards == null) return;
            NormalizeLoyaltyRewardDay();
            // Playtime only counts with a configured profile, economy mode turned on and no
            // economy block from maintenance.
            if (!IsConfigured || !ModSettings.Current.EconomyModeEnabled || EconomyBlocked) return;
            if (AfkActivityManager.IsAfk) return;
            // Frame time is clamped to 0..5 s, so a 30 s hitch or pause adds at most 5 s of
            // playtime.
            float delta = Math.Max(0f, Math.Min(5f, Time.unscaledDeltaTime));
            loyaltyRewards.ActivitySeconds += delta;
            // loyaltySaveAt starts at 0, so the first counted frame saves at once, then once per
            // minute.
            if (Time.unscaledTime >= loyaltySaveAt)
            {
                loyaltySaveAt = Time.unscaledTime + 60f;
                JsonFile.Save(ModPaths.LoyaltyRewardsFile, loyaltyRewards);
            }
        }

        /// <summary>
        /// Starts the first reward that is due, in this order: a qualified caravan hour (5 DP), the
        /// daily login (5 DP), each 30 minutes of playtime (2 DP, at most 20 DP a day) and taking
        /// part in each running event (10 DP once per event id). It returns true after starting
        /// one, so Update starts nothing else that frame. Update only calls this when idle, and
        /// each reward saves its bookkeeping before the job ends, so the same reward is not started
        /// twice.
        /// </summary>
        private static bool TryStartPendingLoyaltyReward()
        {
            NormalizeLoyaltyRewardDay();
            var today = CurrentRewardDayUtc;
            // After a grant that did not succeed, all rewards wait until the 30 s backoff has
            // passed.
            if (DateTime.UtcNow < nextLoyaltyRewardRetryUtc) return false;

            // The caravan hour is taken from CaravanLivingManager before the grant runs.
            if (CaravanLivingManager.TryConsumeQualifiedDpHour())
            {
                StartOperation(async () => await AddLoyaltyPointsAsync(5, "Wohnwagen-Bestform · 60 Minuten"),
                    "Bestform-DP werden gutgeschrieben …");
                return true;
            }

            // The login day is stored only after the grant succeeds; if AddLoyaltyPointsAsync
            // throws, the date stays old and the login reward is tried again after the backoff.
            if (!string.Equals(loyaltyRewards.LastLoginRewardDateUtc, today, StringComparison.Ordinal))
            {
                StartOperation(async () =>
                {
                    await AddLoyaltyPointsAsync(5, "Täglicher Login");
                    loyaltyRewards.LastLoginRewardDateUtc = today;
                    JsonFile.Save(ModPaths.LoyaltyRewardsFile, loyaltyRewards);
                }, "Tägliche DP werden gutgeschrieben …");
                return true;
            }

            // With 2000 s counted and 6 points today, a grant leaves 200 s and 8 points. At 20
            // points no more playtime rewards are given until the next UTC day, though seconds
            // keep adding up.
            if (loyaltyRewards.ActivityPointsToday < 20 && loyaltyRewards.ActivitySeconds >= 1800f)
            {
                StartOperation(async () =>
                {
                    await AddLoyaltyPointsAsync(2, "30 Minuten Spielzeit");
                    loyaltyRewards.ActivitySeconds = Math.Max(0f, loyaltyRewards.ActivitySeconds - 1800f);
                    loyaltyRewards.ActivityPointsToday += 2;
                    JsonFile.Save(ModPaths.LoyaltyRewardsFile, loyaltyRewards);
                }, "Spielzeit-DP werden gutgeschrieben …");
                return true;
            }

            EventEntry eventReward;
            // Finds the first running event that has not been rewarded yet; events with an id of 0
            // or less are never rewarded.
            lock (StateLock)
            {
                eventReward = events.FirstOrDefault(e =>
                    e.IsRunning && e.Id > 0 && !loyaltyRewards.RewardedEventIds.Contains(e.Id));
            }
            if (eventReward != null)
            {
                // Id and title are copied out so the job doesn't read the entry after a refresh
                // has replaced the list.
                long eventId = eventReward.Id;
                string eventTitle = eventReward.Title;
                StartOperation(async () =>
                {
                    await AddLoyaltyPointsAsync(10, "Event-Teilnahme: " + eventTitle);
                    // The Contains check keeps an id from being added twice to the rewarded list.
                    if (!loyaltyRewards.RewardedEventIds.Contains(eventId))
                    {
                        loyaltyRewards.RewardedEventIds.Add(eventId);
                    }
                    // Only the 100 most recently added event ids are kept; the oldest are removed
                    // from the front.
                    if (loyaltyRewards.RewardedEventIds.Count > 100)
                    {
                        loyaltyRewards.RewardedEventIds.RemoveRange(0, loyaltyRewards.RewardedEventIds.Count - 100);
                    }
                    JsonFile.Save(ModPaths.LoyaltyRewardsFile, loyaltyRewards);
                }, "Event-DP werden gutgeschrieben …");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds points by reading the player's current total and writing total plus amount back, so
        /// 37 points plus 5 writes 42. The returned row becomes the new authority state, and a HUD
        /// line is shown through the main-thread queue.
        /// </summary>
        private static async Task AddLoyaltyPointsAsync(int amount, string reason)
        {
            // Zero or negative amounts do nothing and leave the backoff untouched.
            if (amount <= 0) return;
            // Until the grant succeeds, every loyalty reward waits one sync interval instead of
            // being retried on the next frame.
            nextLoyaltyRewardRetryUtc = DateTime.UtcNow.AddSeconds(SyncInterval);
            await EnsureSignedInAsync();
            // Reads only the authority columns of this user's players row.
            var rows = JsonSerializer.Deserialize<List<AuthorityState>>(await SendRestAsync(HttpMethod.Get, "/rest/v1/players?select=loyalty_points,verified_company,ride_permit_level,stand_permit_level&user_id=eq." + session.UserId + "&limit=1"), JsonOptions) ?? new List<AuthorityState>();
            var current = rows.FirstOrDefault();
            if (current == null)
            {
                // A newly signed-in company may need its profile row before authority RPCs can update it.
                await SyncAndRefreshAsync();
                // The read is repeated after the sync; if there is still no row, the grant throws
                // and the backoff stays in place.
                rows = JsonSerializer.Deserialize<List<AuthorityState>>(await SendRestAsync(HttpMethod.Get, "/rest/v1/players?select=loyalty_points,verified_company,ride_permit_level,stand_permit_level&user_id=eq." + session.UserId + "&limit=1"), JsonOptions) ?? new List<AuthorityState>();
                current = rows.FirstOrDefault();
            }
            if (current == null)
            {
                throw new InvalidOperationException("DP konnten keinem Spielerprofil zugeordnet werden.");
            }
            // The sum is floored at 0.
            int nextPoints = Math.Max(0, current.LoyaltyPoints + amount);
            // return=representation makes the PATCH answer with the updated columns; an empty
            // answer means no row matched and counts as failure.
            var updated = JsonSerializer.Deserialize<List<AuthorityState>>(await SendRestAsync(HttpMethod.Patch, "/rest/v1/players?user_id=eq." + session.UserId + "&select=loyalty_points,verified_company,ride_permit_level,stand_permit_level", new { loyalty_points = nextPoints, updated_at = DateTime.UtcNow }, "return=representation"), JsonOptions);
            var result = updated?.FirstOrDefault() ?? throw new InvalidOperationException("DP-Gutschrift wurde von Supabase nicht bestätigt.");
            lock (StateLock) authority = result;
            // Only a confirmed grant lifts the backoff, so the next due reward can start on the
            // next idle frame.
            nextLoyaltyRewardRetryUtc = DateTime.MinValue;
            // The HUD is only touched on the frame loop, so the message goes through
            // MainThreadActions.
            MainThreadActions.Enqueue(() => JalsaVel.UI.Hud.ShowMessage($"+{amount} DP · {reason}", 6f));
            ModLog.Debug($"{Prefix} +{amount} DP: {reason}. Neuer Stand: {result.LoyaltyPoints} DP");
        }

        /// <summary>
        /// Cleans and cuts the texts on the caller's side, then queues the post as a job. Nothing
        /// happens without a configured profile or with a blank title or message.
        /// </summary>
        internal static void PublishNewspaperEvent(
            string eventType,
            string title,
            string message,
            string rideName = "",
            decimal? amount = null,
            decimal? condition = null)
        {
            if (!IsConfigured || string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(message)) return;
            // Type, title, message and ride name are cut to 40, 140, 600 and 100 characters.
            var cleanType = Safe(eventType, "general", 40);
            var cleanTitle = Safe(title, "Fairground Times", 140);
            var cleanMessage = Safe(message, string.Empty, 600);
            var cleanRide = Safe(rideName, string.Empty, 100);
            StartOperation(
                () => PublishNewspaperEventAsync(
                    cleanType, cleanTitle, cleanMessage, cleanRide, amount, condition),
                "Zeitungsmeldung wird veröffentlicht …");
        }

        /// <summary>
        /// Posts one published newspaper row for this user with the player and park names current
        /// when the job runs.
        /// </summary>
        private static async Task PublishNewspaperEventAsync(
            string eventType,
            string title,
            string message,
            string rideName,
            decimal? amount,
            decimal? condition)
        {
            await EnsureSignedInAsync();

            // amount is rounded to 2 places and condition to 1, away from zero: 12.345 becomes
            // 12.35 and 87.25 becomes 87.3. A blank ride name is sent as null.
            var payload = new
            {
                user_id = session.UserId,
                event_type = eventType,
                title = title,
                message = message,
                player_name = PlayerName,
                park_name = ParkName,
                ride_name = string.IsNullOrWhiteSpace(rideName) ? null : rideName,
                amount = amount.HasValue ? decimal.Round(amount.Value, 2, MidpointRounding.AwayFromZero) : (decimal?)null,
                condition = condition.HasValue ? decimal.Round(condition.Value, 1, MidpointRounding.AwayFromZero) : (decimal?)null,
                published = true,
                created_at = DateTime.UtcNow
            };

            // return=minimal asks for no body back; only the success status matters here.
            await SendRestAsync(HttpMethod.Post, "/rest/v1/newspaper_events", payload, "return=minimal");
            ModLog.Debug("[GalriniaOnline] Zeitungsmeldung veröffentlicht: " + title);
        }

        /// <summary>
        /// Records one balance change for the server audit log. Zero changes and changes made while
        /// online access is blocked are not recorded. Amounts are rounded to cents, the texts are
        /// trimmed and cut, and the active scene name and a fixed mod version string are added.
        /// </summary>
        internal static void QueueEconomyTransaction(decimal amount, decimal balanceBefore,
            decimal balanceAfter, string source, string detail, string origin)
        {
            if (amount == 0 || OnlineBlocked) return;
            lock (StateLock)
            {
                PendingEconomyTransactions.Add(new PendingEconomyTransaction
                {
                    UserId = session?.UserId ?? string.Empty,
                    PlayerName = Safe(PlayerName, "Spieler", 80),
                    ParkName = Safe(ParkName, "Park", 80),
                    Amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero),
                    BalanceBefore = Math.Round(balanceBefore, 2, MidpointRounding.AwayFromZero),
                    BalanceAfter = Math.Round(balanceAfter, 2, MidpointRounding.AwayFromZero),
                    Source = Safe(source, "Unbekannt", 80),
                    Detail = Safe(detail, string.Empty, 220),
                    Origin = Safe(origin, string.Empty, 100),
                    SceneName = Safe(SceneManager.GetActiveScene().name, string.Empty, 100),
                    ModVersion = "5.0.30",
                    CreatedAt = DateTime.UtcNow
                });
                // Above 500 records the oldest are dropped: with 501 records the first is removed.
                if (PendingEconomyTransactions.Count > 500)
                    PendingEconomyTransactions.RemoveRange(0, PendingEconomyTransactions.Count - 500);
            }
        }

        /// <summary>
        /// Uploads the oldest pending economy records in one POST and removes them from the list
        /// only after the server accepted them.
        /// </summary>
        private static async Task FlushEconomyTransactionsAsync()
        {
            await EnsureSignedInAsync();
            List<PendingEconomyTransaction> batch;
            lock (StateLock)
            {
                if (PendingEconomyTransactions.Count == 0) return;
                // At most 100 records per request, taken from the front, so oldest first.
                int count = Math.Min(100, PendingEconomyTransactions.Count);
                batch = PendingEconomyTransactions.Take(count).ToList();
            }
            // Every record in the batch gets the current user id, including records queued before
            // sign-in.
            foreach (var item in batch) item.UserId = session.UserId;
            // If the POST throws, nothing is removed and the same records go out on the next flush
            // 10 s later.
            await SendRestAsync(HttpMethod.Post,
                "/rest/v1/economy_transactions", batch, "return=minimal");
            lock (StateLock)
            {
                // Records added while the request ran were appended behind the batch, so removing
                // batch.Count from the front removes the ones sent; Min keeps RemoveRange within
                // the current length.
                int removeCount = Math.Min(batch.Count, PendingEconomyTransactions.Count);
                PendingEconomyTransactions.RemoveRange(0, removeCount);
            }
        }

        /// <summary>
        /// Reloads the newest active admin notice and this player's admin control row, then reacts
        /// to a change in the online restriction. Both paths are allowed by SendRestAsync during a
        /// block, so this job works while every other job is refused.
        /// </summary>
        private static async Task RefreshAdminNoticeAsync()
        {
            await EnsureSignedInAsync();
            // Only the newest active notice is kept; when none is active the banner disappears.
            var notices = JsonSerializer.Deserialize<List<AdminNoticeEntry>>(await SendRestAsync(HttpMethod.Get, "/rest/v1/player_admin_notices?select=id,title,message,updated_at&active=eq.true&order=updated_at.desc&limit=1"), JsonOptions) ?? new List<AdminNoticeEntry>();
            // The user id is URL-escaped; no control row leaves activeAdminControl null, which
            // means unrestricted.
            var controls = JsonSerializer.Deserialize<List<AdminControlEntry>>(await SendRestAsync(HttpMethod.Get, "/rest/v1/player_admin_controls?select=suspended,reason,online_blocked,online_reason,updated_at&user_id=eq." + Uri.EscapeDataString(session.UserId) + "&limit=1"), JsonOptions) ?? new List<AdminControlEntry>();
            bool wasRestricted;
            lock (StateLock)
            {
                // The previous restriction is read in the same lock as the update, so the checks
                // below compare the state before and after this one refresh.
                wasRestricted = IsOnlineRestricted(activeAdminControl);
                activeAdminNotice = notices.FirstOrDefault();
                activeAdminControl = controls.FirstOrDefault();

                // A restricted player's cached online data is wiped at once, so the leaderboard,
                // chat, news and event bonuses vanish.
                if (IsOnlineRestricted(activeAdminControl))
                {
                    leaderboard.Clear();
                    chat.Clear();
                    news.Clear();
                    events.Clear();
                    onlineId = "-";
                    lastSyncUtc = null;
                }
            }

            // Only the change into a block shows the HUD message, not every refresh during it.
            if (OnlineBlocked && !wasRestricted)
            {
                SetStatus("Online gesperrt · Einzelspieler aktiv");
                MainThreadActions.Enqueue(() =>
                    JalsaVel.UI.Hud.ShowMessage(
                        "Online-Funktionen wurden vom Administrator deaktiviert. Der Einzelspieler-Wirtschaftsmodus bleibt verfügbar.",
                        9.0f));
                ModLog.Warning("[GalriniaOnline] ONLINE-SPERRE aktiv · lokale Wirtschaft bleibt spielbar.");
            }
            else if (!OnlineBlocked && wasRestricted)
            {
                SetStatus("Online-Freigabe erkannt · Synchronisierung startet …");
                // Making sync, public data and chat due at once lets Update catch up on the
                // following idle frames in its priority order.
                nextSyncAt = 0f;
                nextRefreshAt = 0f;
                nextChatRefreshAt = 0f;
                ModLog.Debug("[GalriniaOnline] ONLINE-SPERRE aufgehoben.");
            }
        }

        /// <summary>
        /// Immediate-mode GUI drawing, so it must be called during an OnGUI pass; it draws nothing
        /// without a notice message. The box is at most 760 px wide and keeps 20 px margins on
        /// narrow screens, so a 600 px wide screen gives 560 px.
        /// </summary>
        internal static void DrawAdminNoticeBanner()
        {
            AdminNoticeEntry notice;
            lock (StateLock) notice = activeAdminNotice;
            if (notice == null || string.IsNullOrWhiteSpace(notice.Message)) return;
            float width = Math.Min(760f, Screen.width - 40f);
            float height = 112f;
            Rect box = new Rect((Screen.width - width) / 2f, 18f, width, height);
            Color oldColor = GUI.color;
            GUI.color = new Color(0.52f, 0.06f, 0.06f, 0.97f);
            GUI.Box(box, GUIContent.none);
            GUI.color = Color.white;
            GUI.Label(new Rect(box.x + 18f, box.y + 10f, box.width - 36f, 24f), "ADMIN-NACHRICHT · " + Safe(notice.Title, "Wichtiger Hinweis", 100), GUI.skin.label);
            GUI.Label(new Rect(box.x + 18f, box.y + 38f, box.width - 36f, 62f), notice.Message, GUI.skin.label);
            // The saved color is put back so later GUI drawing is not tinted.
            GUI.color = oldColor;
        }

        /// <summary>
        /// Draws a centred block over the screen while the player is suspended. On screens shorter
        /// than 208 px the box stays at y = 20 instead of centring.
        /// </summary>
        internal static void DrawAdminSuspensionBanner()
        {
            if (!AdminSuspended) return;
            string reason = AdminSuspensionReason;
            // A blank reason is replaced by a fixed contact text.
            if (string.IsNullOrWhiteSpace(reason)) reason = "Bitte melde dich bei Galrinia im Discord.";
            float width = Math.Min(820f, Screen.width - 40f);
            float height = 168f;
            Rect box = new Rect((Screen.width - width) / 2f, Math.Max(20f, (Screen.height - height) / 2f), width, height);
            Color oldColor = GUI.color;
            GUI.color = new Color(0.40f, 0.02f, 0.02f, 0.98f);
            GUI.Box(box, GUIContent.none);
            GUI.color = Color.white;
            GUI.Label(new Rect(box.x + 22f, box.y + 18f, box.width - 44f, 30f), "WIRTSCHAFTSMODUS VORÜBERGEHEND GESPERRT", GUI.skin.label);
            GUI.Label(new Rect(box.x + 22f, box.y + 56f, box.width - 44f, 86f), reason + "\n\nBitte melde dich bei Galrinia im Discord. Bis zur Freischaltung sind die Funktionen des Wirtschaftsmodus deaktiviert.", GUI.skin.label);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Marks that the balance changed and schedules one sync 2 s later. Every call moves the
        /// time, so changes at 10.0 s and 11.5 s give a single sync at 13.5 s.
        /// </summary>
        internal static void NotifyBalanceChanged()
        {
            if (!IsConfigured) return;
            balanceSyncPending = true;
            balanceSyncAt = Time.unscaledTime + 2.0f;
        }

        /// <summary>
        /// Runs a full sync as a job, queued behind a running one if needed.
        /// </summary>
        internal static void RequestFullSync()
        {
            if (!IsConfigured) { SetError("Online-Dienst ist nicht konfiguriert oder deaktiviert."); return; }
            StartOperation(SyncAndRefreshAsync, "Manuelle Synchronisierung …");
        }

        /// <summary>
        /// Queued like any other job; without a configured profile nothing happens and no error is
        /// shown.
        /// </summary>
        internal static void RequestDeleteProfileLogoOnline()
        {
            if (!IsConfigured) return;
            StartOperation(DeleteProfileLogoOnlineAsync, "Profil-Logo wird online gelöscht …");
        }

        internal static void RequestChatRefresh()
        {
            if (!IsConfigured) { SetError("Online-Dienst ist nicht konfiguriert oder deaktiviert."); return; }
            StartOperation(RefreshChatAsync, "Chat wird aktualisiert …");
        }

        /// <summary>
        /// Checks the text, maintenance, the cooldown and whether a job is running, in that order,
        /// and starts the send on success. The text is trimmed and cut to 220 characters before the
        /// checks.
        /// </summary>
        internal static bool SendChatMessage(string message, out string error)
        {
            error = string.Empty;
            var text = Safe(message, string.Empty, 220);
            if (string.IsNullOrWhiteSpace(text)) { error = "Bitte eine Nachricht eingeben."; return false; }
            if (ChatBlocked) { error = "Der Chat ist während der Online-Wartung gesperrt."; return false; }
            // Sends are at least 3 s apart; the timestamp is set before sending, so a failed send
            // still starts the cooldown.
            if ((DateTime.UtcNow - lastChatSentUtc).TotalSeconds < 3.0) { error = "Bitte kurz warten, bevor du erneut schreibst."; return false; }
            // A busy manager rejects chat instead of queuing it, so messages never wait behind
            // other jobs.
            if (requestRunning) { error = "Online-Dienst ist gerade beschäftigt. Bitte gleich erneut versuchen."; return false; }
            lastChatSentUtc = DateTime.UtcNow;
            StartOperation(() => SendChatMessageAsync(text), "Nachricht wird gesendet …");
            return true;
        }

        internal static void RequestSupportRefresh()
        {
            if (!IsConfigured) { SetError("Online-Dienst ist nicht konfiguriert oder deaktiviert."); return; }
            StartOperation(RefreshSupportAsync, "Support-Tickets werden geladen …");
        }

        /// <summary>
        /// Subject and description are trimmed and cut to 100 and 2000 characters, then need at
        /// least 4 and 10 characters.
        /// </summary>
        internal static bool CreateSupportTicket(string category, string subject, string description, out string error)
        {
            error = string.Empty;
            var cleanCategory = Safe(category, "Sonstiges", 30);
            var cleanSubject = Safe(subject, string.Empty, 100);
            var cleanDescription = Safe(description, string.Empty, 2000);
            if (cleanSubject.Length < 4) { error = "Der Betreff muss mindestens 4 Zeichen enthalten."; return false; }
            if (cleanDescription.Length < 10) { error = "Die Beschreibung muss mindestens 10 Zeichen enthalten."; return false; }
            if (requestRunning) { error = "Online-Dienst ist gerade beschäftigt."; return false; }
            // Diagnostics are read now on the calling thread, so the ticket reports the game
            // version, balance and online status from the moment the player submitted it.
            var gameVersion = Application.version;
            var balance = MoneyManager.Balance;
            var onlineStatus = Status;
            var onlineError = LastError;
            var currentOnlineId = OnlineId;
            StartOperation(() => CreateSupportTicketAsync(cleanCategory, cleanSubject, cleanDescription,
                gameVersion, balance, onlineStatus, onlineError, currentOnlineId), "Support-Ticket wird gesendet …");
            return true;
        }

        /// <summary>
        /// Replies need a ticket id above 0 and at least 2 characters after trimming and cutting to
        /// 1500.
        /// </summary>
        internal static bool ReplySupportTicket(long ticketId, string message, out string error)
        {
            error = string.Empty;
            var text = Safe(message, string.Empty, 1500);
            if (ticketId <= 0) { error = "Kein Ticket ausgewählt."; return false; }
            if (text.Length < 2) { error = "Bitte eine Antwort eingeben."; return false; }
            if (requestRunning) { error = "Online-Dienst ist gerade beschäftigt."; return false; }
            StartOperation(() => ReplySupportTicketAsync(ticketId, text), "Support-Antwort wird gesendet …");
            return true;
        }

        /// <summary>
        /// Invalid ids and a busy manager are ignored without any message.
        /// </summary>
        internal static void CloseSupportTicket(long ticketId)
        {
            if (ticketId <= 0 || requestRunning) return;
            StartOperation(() => CloseSupportTicketAsync(ticketId), "Ticket wird geschlossen …");
        }

        /// <summary>
        /// Reloads public data as a job, queued if another job is running.
        /// </summary>
        internal static void RequestRefresh()
        {
            if (!IsConfigured) { SetError("Online-Dienst ist nicht konfiguriert oder deaktiviert."); return; }
            StartOperation(RefreshPublicDataAsync, "Online-Daten werden geladen …");
        }

        /// <summary>
        /// One-time setup of the online names; once the profile is locked this refuses and points
        /// to starting a new company. On success it locks the profile, saves the config and queues
        /// a full sync.
        /// </summary>
        internal static bool SaveProfileNames(string playerName, string parkName, out string error)
        {
            error = string.Empty;
            if (config == null) { error = "Online-Konfiguration wurde noch nicht geladen."; return false; }
            if (HasLockedProfile) { error = "Das Profil ist bereits festgelegt. Die Namen können nur über 'Neues Unternehmen' geändert werden."; return false; }

            var player = (playerName ?? string.Empty).Trim();
            var park = (parkName ?? string.Empty).Trim();
            // Each name needs at least 2 characters after trimming; the stored names are cut to 40
            // and 60.
            if (player.Length < 2) { error = "Bitte einen Spielernamen mit mindestens 2 Zeichen eingeben."; return false; }
            if (park.Length < 2) { error = "Bitte einen Parknamen mit mindestens 2 Zeichen eingeben."; return false; }

            config.PlayerName = Safe(player, string.Empty, 40);
            config.ParkName = Safe(park, string.Empty, 60);
            config.ProfileLocked = true;
            JsonFile.Save(ModPaths.OnlineConfigFile, config);
            SetStatus("Profil festgelegt – Synchronisierung läuft …");
            RequestFullSync();
            return true;
        }

        /// <summary>
        /// Unlike SaveProfileNames, this also renames an already locked profile; the new names go
        /// out with the next sync's player upsert.
        /// </summary>
        internal static bool UpdateProfileNames(string playerName, string parkName, out string error)
        {
            error = string.Empty;
            if (config == null)
            {
                error = "Online-Konfiguration wurde noch nicht geladen.";
                return false;
            }

            var player = (playerName ?? string.Empty).Trim();
            var park = (parkName ?? string.Empty).Trim();

            if (player.Length < 2)
            {
                error = "Bitte einen Spielernamen mit mindestens 2 Zeichen eingeben.";
                return false;
            }

            if (park.Length < 2)
            {
                error = "Bitte einen Parknamen mit mindestens 2 Zeichen eingeben.";
                return false;
            }

            config.PlayerName = Safe(player, string.Empty, 40);
            config.ParkName = Safe(park, string.Empty, 60);
            config.ProfileLocked = true;
            JsonFile.Save(ModPaths.OnlineConfigFile, config);
            SetStatus("Profil geändert – Synchronisierung läuft …");
            RequestFullSync();
            return true;
        }

        /// <summary>
        /// Clears and unlocks the online names, gives the session a new company id and resets the
        /// local server revision. Afterwards IsConfigured is false, so Update starts nothing until
        /// names are set again.
        /// </summary>
        internal static void ResetProfileForNewCompany()
        {
            if (config == null)
            {
                config = JsonFile.LoadOrCreate(ModPaths.OnlineConfigFile, () => new OnlineConfig());
            }

            config.PlayerName = string.Empty;
            config.ParkName = string.Empty;
            config.ProfileLocked = false;

            if (session == null)
            {
                session = JsonFile.LoadOrCreate(ModPaths.OnlineSessionFile, () => new OnlineSession());
            }
            // The new company id is sent as p_company_id with every following economy sync.
            session.ActiveCompanyId = Guid.NewGuid().ToString("D");
            JsonFile.Save(ModPaths.OnlineSessionFile, session);

            // The local server revision goes back to 0, so the next economy sync reports revision
            // 0 for the new company.
            MoneyManager.MarkServerRevision(0);
            JsonFile.Save(ModPaths.OnlineConfigFile, config);
            lock (StateLock)
            {
                onlineId = "-";
                status = "Spieler- und Parknamen festlegen";
                lastError = string.Empty;
            }
        }

        /// <summary>
        /// Queues an upload of a company snapshot, ignored when not configured or when the snapshot
        /// is empty. The names are read now, so the backup records them even if the profile is
        /// reset before the job runs.
        /// </summary>
        internal static void QueueCompanyBackup(Dictionary<string, string> snapshot, string reason, decimal balance)
        {
            if (!IsConfigured || snapshot == null || snapshot.Count == 0) return;
            var player = PlayerName;
            var park = ParkName;
            StartOperation(() => CreateCompanyBackupAsync(snapshot, reason, balance, player, park), "Unternehmens-Backup wird gespeichert …");
        }

        /// <summary>
        /// Writes config, session and loyalty state to their files; objects that were never loaded
        /// are skipped.
        /// </summary>
        internal static void Shutdown()
        {
            if (config != null) JsonFile.Save(ModPaths.OnlineConfigFile, config);
            if (session != null) JsonFile.Save(ModPaths.OnlineSessionFile, session);
            if (loyaltyRewards != null) JsonFile.Save(ModPaths.LoyaltyRewardsFile, loyaltyRewards);
        }

        /// <summary>
        /// Runs a job at once when idle, otherwise appends it to OperationQueue, up to 64 entries.
        /// The busy flag, the pending status and the cleared error are set in one lock before the
        /// job starts, so two callers can't both start a job.
        /// </summary>
        private static void StartOperation(Func<Task> operation, string pendingStatus)
        {
            if (operation == null) return;

            bool runNow = false;
            lock (StateLock)
            {
                if (requestRunning)
                {
                    if (OperationQueue.Count >= MaximumQueuedOperations)
                    {
                        ModLog.Warning($"{Prefix} Online-Warteschlange voll ({OperationQueue.Count}). " +
                            "Neue Anfrage wurde aus Sicherheitsgründen nicht angenommen: " + (pendingStatus ?? "Online-Operation"));
                        return;
                    }
                    OperationQueue.Enqueue(new QueuedOnlineOperation
                    {
                        Operation = operation,
                        Status = pendingStatus ?? string.Empty,
                        QueuedAtUtc = DateTime.UtcNow
                    });
                    ModLog.Debug($"{Prefix} Online-Operation eingereiht · Queue={OperationQueue.Count} · " +
                        (pendingStatus ?? "Online-Operation"));
                    return;
                }

                requestRunning = true;
                status = pendingStatus;
                lastError = string.Empty;
                runNow = true;
            }

            // The returned task is not awaited; RunOperationAsync catches every error itself.
            if (runNow) RunOperationAsync(operation);
        }

        /// <summary>
        /// Runs one job, turns a success into the online status and an exception into the error
        /// text, then starts the next queued job.
        /// </summary>
        private static async Task RunOperationAsync(Func<Task> operation)
        {
            try
            {
                await operation();
                lock (StateLock) status = "Online";
            }
            catch (Exception error)
            {
                // The exception message becomes the visible error. The job is not retried here;
                // timed jobs come back at their next deadline.
                SetError(error.Message);
                ModLog.Warning("[GalriniaOnline] " + error.Message);
            }
            finally
            {
                QueuedOnlineOperation nextOperation = null;
                lock (StateLock)
                {
                    // The flag is cleared and the next job dequeued in one lock, then
                    // StartOperation starts it as if newly requested, so the queue drains one job
                    // after another.
                    requestRunning = false;
                    if (OperationQueue.Count > 0) nextOperation = OperationQueue.Dequeue();
                }
                if (nextOperation != null)
                {
                    // Time spent waiting is logged; Max keeps it from going negative if the clock
                    // moved back.
                    double queueSeconds = Math.Max(0, (DateTime.UtcNow - nextOperation.QueuedAtUtc).TotalSeconds);
                    ModLog.Debug($"{Prefix} Starte nächste Online-Operation · Queue={QueuedOperationCount} · wartete {queueSeconds:0.0}s · {nextOperation.Status}");
                    StartOperation(nextOperation.Operation, nextOperation.Status);
                }
            }
        }

        /// <summary>
        /// Deletes this user's logo object from storage, clears the cached URL and signature,
        /// blanks profile_logo_url on the players row and reloads public data.
        /// </summary>
        private static async Task DeleteProfileLogoOnlineAsync()
        {
            await EnsureSignedInAsync();
            var objectPath = session.UserId + "/company.png";
            var path = "/storage/v1/object/profile-logos/" + objectPath;
            using var request = new HttpRequestMessage(HttpMethod.Delete, BaseUrl + path);
            request.Headers.TryAddWithoutValidation("apikey", config.PublishableKey);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            using var response = await Http.SendAsync(request);
            // A 404 counts as already deleted; any other failure throws before the cache is
            // cleared.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
            {
                string body = await response.Content.ReadAsStringAsync();
                throw new InvalidOperationException("Online-Logo konnte nicht gelöscht werden: " + Compact(body));
            }
            currentProfileLogoUrl = string.Empty;
            lastUploadedProfileLogoSignature = string.Empty;
            await SendRestAsync(HttpMethod.Patch, "/rest/v1/players?user_id=eq." + Uri.EscapeDataString(session.UserId), new { profile_logo_url = string.Empty }, "return=minimal");
            await RefreshPublicDataAsync();
        }

        /// <summary>
        /// Makes sure the local company logo is in storage and returns its public URL. It only
        /// uploads when the file's name, size or write time changed since the last upload; no logo
        /// in the locked profile clears the cache and returns an empty string.
        /// </summary>
        private static async Task<string> EnsureProfileLogoUploadedAsync()
        {
            if (!CompanyProfileManager.IsLocked || string.IsNullOrWhiteSpace(CompanyProfileManager.LogoFileName))
            {
                currentProfileLogoUrl = string.Empty;
                lastUploadedProfileLogoSignature = string.Empty;
                return string.Empty;
            }

            // Only the file name part of LogoFileName is used, so the file is always read from
            // CompanyLogosDirectory.
            var fileName = Path.GetFileName(CompanyProfileManager.LogoFileName);
            var localPath = Path.Combine(ModPaths.CompanyLogosDirectory, fileName);
            // A missing file keeps the last uploaded URL instead of removing the logo.
            if (!File.Exists(localPath)) return currentProfileLogoUrl ?? string.Empty;

            var info = new FileInfo(localPath);
            // Empty files and files over 1 MiB (1,048,576 bytes) are not uploaded; the previous
            // URL is kept.
            if (info.Length <= 0 || info.Length > 1024 * 1024) return currentProfileLogoUrl ?? string.Empty;
            // A signature such as "logo.png|52341|<ticks>" changes when the file is rewritten or
            // resized, which triggers a new upload.
            var signature = $"{fileName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
            if (string.Equals(signature, lastUploadedProfileLogoSignature, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(currentProfileLogoUrl)) return currentProfileLogoUrl;

            var bytes = File.ReadAllBytes(localPath);
            // Every company uploads to the same object path, <userId>/company.png, and x-upsert
            // replaces an existing object; the content type is always image/png.
            var objectPath = session.UserId + "/company.png";
            var path = "/storage/v1/object/profile-logos/" + objectPath;
            using var request = new HttpRequestMessage(HttpMethod.Put, BaseUrl + path);
            request.Headers.TryAddWithoutValidation("apikey", config.PublishableKey);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            request.Headers.TryAddWithoutValidation("x-upsert", "true");
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            using var response = await Http.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Profil-Logo Upload fehlgeschlagen: " + Compact(body));
            // The ?v= write-time query gives each new upload a different URL, so a changed logo is
            // not confused with the old one.
            currentProfileLogoUrl = BaseUrl + "/storage/v1/object/public/profile-logos/" + objectPath + "?v=" + info.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
            lastUploadedProfileLogoSignature = signature;
            return currentProfileLogoUrl;
        }


        /// <summary>
        /// Full sync. It signs in, reconciles the balance, uploads the logo if changed, upserts the
        /// player row, reloads support tickets, records the sync time and online id, reloads public
        /// data and chat, and saves the session. Any failing step except the logo fails the whole
        /// job, and the steps after it don't run.
        /// </summary>
        private static async Task SyncAndRefreshAsync()
        {
            await EnsureSignedInAsync();
            await SyncEconomyStateAsync();
            var profileLogoUrl = string.Empty;
            // A logo error is only logged; the sync continues with the last known URL.
            try
            {
                profileLogoUrl = await EnsureProfileLogoUploadedAsync();
            }
            catch (Exception logoError)
            {
                ModLog.Warning("[GalriniaOnline] Profil-Logo konnte nicht synchronisiert werden: " + logoError.Message);
                profileLogoUrl = currentProfileLogoUrl ?? string.Empty;
            }
            // Names fall back and are cut as elsewhere; the company name falls back to the park
            // name, and last_seen is sent as an ISO 8601 round-trip string.
            var payload = new
            {
                user_id = session.UserId,
                player_guid = session.PlayerGuid,
                company_id = session.ActiveCompanyId,
                player_name = Safe(config.PlayerName, "Spieler", 40),
                park_name = Safe(config.ParkName, "Mein Freizeitpark", 60),
                company_name = Safe(CompanyProfileManager.CompanyName, config.ParkName, 70),
                profile_logo_url = profileLogoUrl,
                money = Math.Round(MoneyManager.Balance, 2, MidpointRounding.AwayFromZero),
                visitors = VisitorDemandManager.SmoothedPeeps,
                owned_rides = RideOwnershipManager.OwnedRideCount,
                park_rating = CalculateParkRating(),
                mod_version = "5.0.30",
                season_key = SeasonCompetitionManager.CurrentSeasonKey,
                season_score = SeasonCompetitionManager.CurrentSeasonScore,
                schausteller_score = SeasonCompetitionManager.CurrentSchaustellerScore,
                active_company = true,
                last_seen = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
            };

            // on_conflict=user_id with merge-duplicates makes this an upsert, updating the
            // player's existing row or creating one; select=id returns the row id used for
            // OnlineId.
            var rows = JsonSerializer.Deserialize<List<LeaderboardEntry>>(await SendRestAsync(HttpMethod.Post, "/rest/v1/players?on_conflict=user_id&select=id", payload, "resolution=merge-duplicates,return=representation"), JsonOptions) ?? new List<LeaderboardEntry>();
            // Support tickets load with the sync, before lastSyncUtc moves on, so answers since the last sync count as new.
            await RefreshSupportAsync();

            lock (StateLock)
            {
                if (rows.Count > 0)
                {
                    // Without a returned row the previous online id is kept.
                    onlineId = rows[0].OnlineId;
                }
                lastSyncUtc = DateTime.UtcNow;
            }

            await RefreshPublicDataAsync();
            await RefreshChatAsync();
            // Saved last so tokens refreshed during the sync are on disk.
            JsonFile.Save(ModPaths.OnlineSessionFile, session);
        }


        /// <summary>
        /// Sends the local balance, local revision and company id to the sync_player_economy RPC
        /// and applies the answer on the frame loop. A session or company id that is missing is
        /// created first, because the RPC needs the id.
        /// </summary>
        private static async Task SyncEconomyStateAsync()
        {
            if (session == null)
                session = JsonFile.LoadOrCreate(ModPaths.OnlineSessionFile, () => new OnlineSession());
            if (string.IsNullOrWhiteSpace(session.ActiveCompanyId))
            { session.ActiveCompanyId = Guid.NewGuid().ToString("D"); JsonFile.Save(ModPaths.OnlineSessionFile, session); }
            var payload = new
            {
                p_local_balance = Math.Round(MoneyManager.Balance, 2, MidpointRounding.AwayFromZero),
                p_local_revision = MoneyManager.ServerRevision,
                p_company_id = session.ActiveCompanyId
            };
            var rows = JsonSerializer.Deserialize<List<EconomySyncResult>>(await SendRestAsync(HttpMethod.Post, "/rest/v1/rpc/sync_player_economy", payload), JsonOptions) ?? new List<EconomySyncResult>();
            var row = rows.FirstOrDefault();
            // An empty answer changes nothing locally.
            if (row == null) return;
            // Money, HUD and file writes happen on the frame loop, so the whole reaction is queued
            // as one action.
            MainThreadActions.Enqueue(() =>
            {
                // The server balance wins when the server forces it, when its revision is newer
                // than the local one, or when local manipulation was flagged; otherwise only the
                // revision is recorded. Local revision 7 and server revision 8 apply the server
                // balance.
                if (row.ForceSync || row.Revision > MoneyManager.ServerRevision || MoneyManager.LocalManipulationDetected)
                    MoneyManager.ApplyServerState(row.Balance, row.Revision);
                else MoneyManager.MarkServerRevision(row.Revision);
                // A non-empty restore payload is written to disk as save files.
                if (row.RestorePayload != null && row.RestorePayload.Count > 0)
                    ApplyRestorePayload(row.RestorePayload);
                // A new_company command, matched case-insensitively, starts a fresh company and
                // shows the path of the local backup or the error.
                if (string.Equals(row.ServerCommand, "new_company", StringComparison.OrdinalIgnoreCase))
                {
                    if (CompanyResetManager.StartNewCompany(out string oldPath, out string error))
                    {
                        string reason = string.IsNullOrWhiteSpace(row.CommandReason) ? "Admin hat ein neues Unternehmen angefordert." : row.CommandReason;
                        JalsaVel.UI.Hud.ShowMessage(reason + " Lokales Backup: " + oldPath, 10f);
                    }
                    else
                    {
                        JalsaVel.UI.Hud.ShowMessage("Admin-Reset fehlgeschlagen: " + error, 10f);
                        ModLog.Error("[GalriniaOnline] Admin-Reset fehlgeschlagen: " + error);
                    }
                }
            });
        }

        /// <summary>
        /// Stores the snapshot through the create_company_backup RPC, then marks the player row
        /// inactive and drops it from the cached leaderboard. The names are the ones captured when
        /// QueueCompanyBackup was called.
        /// </summary>
        private static async Task CreateCompanyBackupAsync(Dictionary<string, string> snapshot, string reason, decimal balance, string player, string park)
        {
            await EnsureSignedInAsync();
            var rpc = new
            {
                p_player_name = Safe(player, "Spieler", 40),
                p_park_name = Safe(park, "Mein Freizeitpark", 60),
                p_reason = Safe(reason, "new_company", 60),
                p_balance = Math.Round(balance, 2, MidpointRounding.AwayFromZero),
                p_snapshot = snapshot
            };
            await SendRestAsync(HttpMethod.Post, "/rest/v1/rpc/create_company_backup", rpc);
            // The old company's row is marked inactive, and the ranking query only asks for rows
            // with active_company = true.
            await SendRestAsync(HttpMethod.Patch, "/rest/v1/players?user_id=eq." + session.UserId, new { active_company = false, last_seen = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture) }, "return=minimal");
            lock (StateLock)
            {
                // The cached leaderboard loses the own row right away, matched case-insensitively
                // by online id, before the next refresh.
                leaderboard = leaderboard.Where(entry => !string.Equals(entry.OnlineId, onlineId, StringComparison.OrdinalIgnoreCase)).ToList();
                onlineId = "-";
            }
            ModLog.Debug("[GalriniaOnline] Unternehmens-Backup gespeichert; alter Ranglisten-Park wurde deaktiviert.");
        }

        /// <summary>
        /// Writes each snapshot entry as a file into ModPaths.DirectoryPath, using the key's file
        /// name and the value as content. It runs on the frame loop as part of the economy sync's
        /// queued action.
        /// </summary>
        private static void ApplyRestorePayload(Dictionary<string, string> snapshot)
        {
            int written = 0;
            foreach (var pair in snapshot)
            {
                try
                {
                    // GetFileName strips any directory part of the key, so "saves/x/money.json" is
                    // written as money.json directly in the mod directory.
                    var name = Path.GetFileName(pair.Key ?? string.Empty);
                    // Only .json files are written, and online_session.json is skipped so a
                    // restore never replaces the current sign-in.
                    if (string.IsNullOrWhiteSpace(name) || !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || name.Equals("online_session.json", StringComparison.OrdinalIgnoreCase)) continue;
                    // A null value is written as "{}".
                    File.WriteAllText(Path.Combine(ModPaths.DirectoryPath, name), pair.Value ?? "{}");
                    written++;
                }
                catch (Exception error) { ModLog.Warning("[GalriniaOnline] Restore-Datei: " + error.Message); }
            }
            if (written > 0)
            {
                // Loaded game state is not reloaded here, so the message asks for a restart.
                JalsaVel.UI.Hud.ShowMessage($"Admin-Backup wiederhergestellt ({written} Dateien). Spiel bitte neu starten.", 8f);
                ModLog.Warning("[GalriniaOnline] Backup wiederhergestellt. Für vollständiges Neuladen ist ein Spielneustart nötig.");
            }
        }


        /// <summary>
        /// Replaces the event list on its own, so event bonuses stay current even when other jobs
        /// are slow.
        /// </summary>
        private static async Task RefreshEventsOnlyAsync()
        {
            await EnsureSignedInAsync();
            try
            {
                // Up to 50 events, latest start first; the list also holds inactive and ended
                // events, and IsRunning decides which ones count.
                var items = JsonSerializer.Deserialize<List<EventEntry>>(await SendRestAsync(HttpMethod.Get,
                    "/rest/v1/events?select=id,title,description,start_date,end_date,active,visitor_bonus_percent,revenue_bonus_percent,cashier_bonus_percent,gastro_bonus_percent,maintenance_cost_percent,operating_cost_percent,chip_value_eur&order=start_date.desc&limit=50"), JsonOptions) ?? new List<EventEntry>();
                lock (StateLock) events = items;
                int running = items.Count(x => x.IsRunning);
                if (running > 0)
                {
                    string sample = string.Join(", ", items.Where(x => x.IsRunning).Take(5).Select(x => $"{x.Title} (ID {x.Id})"));
                    ModLog.Debug($"[Events] {items.Count} geladen · {running} aktiv · {sample}");
                }
                else
                {
                    ModLog.Debug($"[Events] {items.Count} geladen · aktuell kein Event im gültigen Zeitraum aktiv.");
                }
            }
            catch (Exception refreshError)
            {
                ModLog.Warning("[Events] Eigener Event-Refresh fehlgeschlagen: " + refreshError.Message);
                // Rethrown so RunOperationAsync shows the error; the old event list stays in
                // place.
                throw;
            }
        }

        /// <summary>
        /// Reloads leaderboard, news, maintenance, authority and featured company in parallel, then
        /// replaces the caches in one lock. A change in maintenance state is announced once on the
        /// HUD.
        /// </summary>
        private static async Task RefreshPublicDataAsync()
        {
            await EnsureSignedInAsync();
            // LeaderboardLimit is clamped to 1..50, so 0 gives 1 and 80 gives 50.
            int limit = Math.Max(1, Math.Min(50, config.LeaderboardLimit));

            // The query asks for 50 extra rows, at most 200, so enough remain after blocked
            // players are removed: a limit of 10 fetches 60.
            var rankingTask = SendRestAsync(HttpMethod.Get,
                $"/rest/v1/players?select=user_id,id,player_name,park_name,money,visitors,owned_rides,park_rating,last_seen,season_key,season_score,schausteller_score&active_company=eq.true&order=money.desc&limit={Math.Min(200, limit + 50)}");
            // Never throws; a failed lookup gives an empty set, and then nobody is filtered out.
            var blockedUsersTask = FetchOnlineBlockedUserIdsAsync();
            var newsTask = SendRestAsync(HttpMethod.Get,
                "/rest/v1/news?select=title,message,created_at&published=eq.true&order=created_at.desc&limit=10");
            var newspaperTask = SendRestAsync(HttpMethod.Get,
                "/rest/v1/newspaper_events?select=title,message,created_at&published=eq.true&order=created_at.desc&limit=20");
            var maintenanceTask = SendRestAsync(HttpMethod.Get,
                "/rest/v1/service_maintenance?select=enabled,message,starts_at,ends_at,block_auctions,block_chat,block_friends,block_economy,updated_at&id=eq.1&limit=1");
            var authorityTask = SendRestAsync(HttpMethod.Get,
                "/rest/v1/players?select=loyalty_points,verified_company,ride_permit_level,stand_permit_level&user_id=eq." + session.UserId + "&limit=1");
            var featuredTask = SendRestAsync(HttpMethod.Get,
                "/rest/v1/featured_company?select=player_name,park_name,ends_at&id=eq.1&limit=1");

            // All requests run at once; if any of them fails, WhenAll throws and none of the
            // caches below are replaced.
            await Task.WhenAll(new Task[] { rankingTask, newsTask, newspaperTask, maintenanceTask, authorityTask, featuredTask, blockedUsersTask });

            bool activeNow;
            string activeMessage;
            lock (StateLock)
            {
                var ranking = JsonSerializer.Deserialize<List<LeaderboardEntry>>(rankingTask.Result, JsonOptions) ?? new List<LeaderboardEntry>();
                var blockedUsers = blockedUsersTask.Result;
                // Blocked players are removed before cutting to the limit, so the list still shows
                // up to limit entries.
                leaderboard = ranking
                    .Where(x => !blockedUsers.Contains(x.UserId))
                    .Take(limit)
                    .ToList();
                var manualNews = JsonSerializer.Deserialize<List<NewsEntry>>(newsTask.Result, JsonOptions) ?? new List<NewsEntry>();
                var paperNews = JsonSerializer.Deserialize<List<NewsEntry>>(newspaperTask.Result, JsonOptions) ?? new List<NewsEntry>();
                // Up to 10 manual news items and 20 newspaper items are merged, sorted newest
                // first and cut to 20.
                news = manualNews
                    .Concat(paperNews)
                    .OrderByDescending(item => item.CreatedAt)
                    .Take(20)
                    .ToList();
                // No maintenance row gives a default state with Enabled false, which reads as
                // inactive.
                maintenance = (JsonSerializer.Deserialize<List<MaintenanceState>>(maintenanceTask.Result, JsonOptions) ?? new List<MaintenanceState>()).FirstOrDefault() ?? new MaintenanceState();
                // No own players row resets points and permit levels to 0.
                authority = (JsonSerializer.Deserialize<List<AuthorityState>>(authorityTask.Result, JsonOptions) ?? new List<AuthorityState>()).FirstOrDefault() ?? new AuthorityState();
                featuredCompany = (JsonSerializer.Deserialize<List<FeaturedCompanyEntry>>(featuredTask.Result, JsonOptions) ?? new List<FeaturedCompanyEntry>()).FirstOrDefault() ?? new FeaturedCompanyEntry();
                activeNow = maintenance.IsActive;
                activeMessage = string.IsNullOrWhiteSpace(maintenance.Message) ? "Der Wirtschaftsmodus wird derzeit gewartet." : maintenance.Message;
            }
            // lastMaintenanceActive starts false, so a window that is already active on the first
            // refresh is announced too.
            if (activeNow != lastMaintenanceActive)
            {
                lastMaintenanceActive = activeNow;
                MainThreadActions.Enqueue(() => JalsaVel.UI.Hud.ShowMessage(activeNow ? "Wartungsarbeiten: " + activeMessage : "Wartungsarbeiten beendet – Wirtschaftsmodus wieder verfügbar.", 8f));
                ModLog.Warning($"{Prefix} Wartungsmodus {(activeNow ? "aktiv" : "beendet")}: {activeMessage}");
            }
        }

        /// <summary>
        /// Reloads support tickets and messages and counts tickets with an admin reply since the
        /// last sync.
        /// </summary>
        private static async Task RefreshSupportAsync()
        {
            await EnsureSignedInAsync();
            // Up to 100 tickets, most recently updated first, and 500 messages, oldest first; the
            // query sends no user filter.
            var loadedTickets = JsonSerializer.Deserialize<List<SupportTicketEntry>>(await SendRestAsync(HttpMethod.Get, "/rest/v1/support_tickets?select=id,user_id,ticket_number,category,subject,status,priority,created_at,updated_at,last_admin_reply_at&order=updated_at.desc&limit=100"), JsonOptions) ?? new List<SupportTicketEntry>();
            var loadedMessages = JsonSerializer.Deserialize<List<SupportMessageEntry>>(await SendRestAsync(HttpMethod.Get, "/rest/v1/support_messages?select=id,ticket_id,sender_role,sender_name,message,created_at&order=created_at.asc&limit=500"), JsonOptions) ?? new List<SupportMessageEntry>();
            // Before the first sync lastSyncUtc is null and MinValue is used instead, so every
            // ticket that has any admin reply counts as unread.
            int unread = loadedTickets.Count(t => t.LastAdminReplyAt.HasValue && t.LastAdminReplyAt.Value.ToUniversalTime() > (lastSyncUtc ?? DateTime.MinValue));
            lock (StateLock) { supportTickets = loadedTickets; supportMessages = loadedMessages; unreadSupportReplies = unread; }
        }

        /// <summary>
        /// Creates the ticket row with diagnostics, then posts the description as the first player
        /// message, reloads support and confirms on the HUD.
        /// </summary>
        private static async Task CreateSupportTicketAsync(string category, string subject, string description,
            string gameVersion, decimal balance, string onlineStatus, string onlineError, string currentOnlineId)
        {
            await EnsureSignedInAsync();
            var payload = new
            {
                user_id = session.UserId,
                player_name = PlayerName,
                park_name = ParkName,
                category, subject,
                mod_version = "5.0.30",
                game_version = gameVersion,
                diagnostics = new { online_status = onlineStatus, last_error = onlineError, balance = balance, online_id = currentOnlineId }
            };
            // return=representation with select=id returns the new ticket's id, which the first
            // message needs.
            var tickets = JsonSerializer.Deserialize<List<SupportTicketEntry>>(await SendRestAsync(HttpMethod.Post, "/rest/v1/support_tickets?select=id", payload, "return=representation"), JsonOptions) ?? new List<SupportTicketEntry>();
            if (tickets.Count == 0) throw new InvalidOperationException("Ticket konnte nicht angelegt werden.");
            // If this second post fails, the ticket exists without its description message and the
            // job reports the error.
            await SendRestAsync(HttpMethod.Post, "/rest/v1/support_messages", new
            { ticket_id = tickets[0].Id, user_id = session.UserId, sender_role = "player", sender_name = PlayerName, message = description }, "return=minimal");
            await RefreshSupportAsync();
            MainThreadActions.Enqueue(() => JalsaVel.UI.Hud.ShowMessage("Support-Ticket wurde erfolgreich erstellt.", 5.0f));
        }

        /// <summary>
        /// Posts a player message on the ticket, sets its status back to open and reloads support.
        /// </summary>
        private static async Task ReplySupportTicketAsync(long ticketId, string message)
        {
            await EnsureSignedInAsync();
            await SendRestAsync(HttpMethod.Post, "/rest/v1/support_messages", new
            {
                ticket_id = ticketId,
                user_id = session.UserId,
                sender_role = "player",
                sender_name = PlayerName,
                message
            }, "return=minimal");
            await SendRestAsync(HttpMethod.Patch, $"/rest/v1/support_tickets?id=eq.{ticketId}", new
            {
                status = "open",
                updated_at = DateTime.UtcNow
            }, "return=minimal");
            await RefreshSupportAsync();
        }

        /// <summary>
        /// Sets the ticket status to closed and reloads support so the list shows it.
        /// </summary>
        private static async Task CloseSupportTicketAsync(long ticketId)
        {
            await EnsureSignedInAsync();
            await SendRestAsync(HttpMethod.Patch, $"/rest/v1/support_tickets?id=eq.{ticketId}", new
            {
                status = "closed",
                updated_at = DateTime.UtcNow
            }, "return=minimal");
            await RefreshSupportAsync();
        }

        /// <summary>
        /// Loads the 40 newest non-deleted chat messages, removes those from online-blocked players
        /// and stores them oldest first.
        /// </summary>
        private static async Task RefreshChatAsync()
        {
            await EnsureSignedInAsync();
            var loaded = JsonSerializer.Deserialize<List<ChatEntry>>(await SendRestAsync(HttpMethod.Get,
                "/rest/v1/chat_messages?select=id,user_id,player_name,park_name,message,is_admin,created_at&deleted=eq.false&order=created_at.desc&limit=40"), JsonOptions) ?? new List<ChatEntry>();
            var blockedUsers = await FetchOnlineBlockedUserIdsAsync();
            loaded = loaded.Where(x => !blockedUsers.Contains(x.UserId)).ToList();
            // The query returns newest first; reversing gives the display order, oldest to newest.
            loaded.Reverse();
            lock (StateLock) chat = loaded;
        }

        /// <summary>
        /// Names and text are cleaned again here, since the job may run later than the call that
        /// queued it.
        /// </summary>
        private static async Task SendChatMessageAsync(string message)
        {
            await EnsureSignedInAsync();
            var payload = new
            {
                user_id = session.UserId,
                player_name = Safe(config.PlayerName, "Spieler", 40),
                park_name = Safe(config.ParkName, "Mein Freizeitpark", 60),
                message = Safe(message, string.Empty, 220),
                is_admin = false
            };
            // After posting, chat and support reload so the own message shows at once.
            await SendRestAsync(HttpMethod.Post, "/rest/v1/chat_messages", payload, "return=minimal");
            await RefreshChatAsync();
            await RefreshSupportAsync();
        }

        /// <summary>
        /// OnGUI only. The banner is at most 760 px wide and centred, shrinking with 12 px margins
        /// on narrow screens; the end time is shown in local time.
        /// </summary>
        internal static void DrawMaintenanceBanner()
        {
            if (!MaintenanceActive) return;
            string ending = MaintenanceEndsAt.HasValue ? $" · Ende: {MaintenanceEndsAt.Value.ToLocalTime():dd.MM.yyyy HH:mm}" : string.Empty;
            var bannerRect = new Rect(Math.Max(12f, (Screen.width - 760f) / 2f), 12f, Math.Min(760f, Screen.width - 24f), 68f);
            GUI.Box(bannerRect, GUIContent.none);
            GUI.Label(new Rect(bannerRect.x + 16, bannerRect.y + 8, bannerRect.width - 32, 25), "⚠ WARTUNGSARBEITEN" + ending, GUI.skin.label);
            GUI.Label(new Rect(bannerRect.x + 16, bannerRect.y + 34, bannerRect.width - 32, 26), MaintenanceMessage, GUI.skin.label);
        }

        /// <summary>
        /// Makes sure session holds a usable access token. It keeps a token with more than 2
        /// minutes left, otherwise refreshes it. When that can't be done for a known user, it
        /// creates a new anonymous user and moves the old user's data over with the claim RPC. A
        /// session with no user at all gets a plain anonymous sign-up. A pending legacy claim is
        /// retried on every call until it succeeds.
        /// </summary>
        private static async Task EnsureSignedInAsync()
        {
            if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
            {
                // A token with 2 minutes or less left is refreshed early, so a request that
                // follows doesn't reach the server with an expired token.
                if (session.ExpiresAtUtc > DateTime.UtcNow.AddMinutes(2))
                {
                    if (!string.IsNullOrWhiteSpace(session.LegacyUserId)) await ClaimLegacyIdentityAsync();
                    return;
                }
            }

            if (session != null && !string.IsNullOrWhiteSpace(session.RefreshToken))
            {
                try
                {
                    await RefreshSessionAsync();
                    if (!string.IsNullOrWhiteSpace(session.LegacyUserId)) await ClaimLegacyIdentityAsync();
                    return;
                }
                catch (Exception refreshError)
                {
                    // When the old tokens can't be renewed but a user id is known, the old id is
                    // kept as LegacyUserId, the tokens are wiped and saved, a new anonymous user
                    // is created, and the claim moves the old data to it.
                    if (!string.IsNullOrWhiteSpace(session.UserId))
                    {
                        ModLog.Warning($"{Prefix} Alte Online-Session {ShortUserId(session.UserId)} kann nicht erneuert werden · {refreshError.Message} · kontrollierte Wiederanmeldung wird gestartet.");
                        session.LegacyUserId = session.UserId;
                        session.AccessToken = string.Empty;
                        session.RefreshToken = string.Empty;
                        session.ExpiresAtUtc = DateTime.MinValue;
                        JsonFile.Save(ModPaths.OnlineSessionFile, session);
                        await SignInAnonymouslyAsync();
                        await ClaimLegacyIdentityAsync();
                        return;
                    }
                    // Without a known user id the tokens are wiped and the code falls through to a
                    // plain anonymous sign-up.
                    session.AccessToken = string.Empty;
                    session.RefreshToken = string.Empty;
                }
            }

            // Existing company identities must not be treated as new network registrations.
            if (session != null && !string.IsNullOrWhiteSpace(session.UserId))
            {
                // Same legacy path when a user id exists but no refresh token does.
                ModLog.Warning("[GalriniaOnline] Alte Online-Identität " + ShortUserId(session.UserId) + " ohne Auth-Tokens gefunden · kontrollierte Wiederanmeldung wird gestartet.");
                session.LegacyUserId = session.UserId;
                session.AccessToken = string.Empty;
                session.RefreshToken = string.Empty;
                session.ExpiresAtUtc = DateTime.MinValue;
                JsonFile.Save(ModPaths.OnlineSessionFile, session);
                await SignInAnonymouslyAsync();
                await ClaimLegacyIdentityAsync();
                return;
            }

            // No user id at all: a first-time anonymous sign-up.
            await SignInAnonymouslyAsync();
            if (!string.IsNullOrWhiteSpace(session?.LegacyUserId)) await ClaimLegacyIdentityAsync();
        }

        /// <summary>
        /// Asks the claim_legacy_player_identity_v2 RPC to move the data of LegacyUserId to the
        /// current user, sending the profile names and the short hardware code. The claim only
        /// counts when the server answers claimed = true.
        /// </summary>
        private static async Task ClaimLegacyIdentityAsync()
        {
            string legacyId = (session?.LegacyUserId ?? string.Empty).Trim();
            string newId = (session?.UserId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(legacyId)) return;
            // A pending claim without a current user id can't be sent and fails the job.
            if (string.IsNullOrWhiteSpace(newId)) throw new InvalidOperationException("Neue Online-Identität fehlt bei Legacy-Wiederanmeldung.");
            // When the legacy and current ids match, nothing needs moving and the pending claim is
            // cleared.
            if (string.Equals(legacyId, newId, StringComparison.OrdinalIgnoreCase))
            {
                session.LegacyUserId = string.Empty; JsonFile.Save(ModPaths.OnlineSessionFile, session); return;
            }
            ModLog.Warning($"{Prefix} LEGACY-REAUTH · Alt={ShortUserId(legacyId)} · Neu={ShortUserId(newId)} · Spieler='{PlayerName}' · Park='{ParkName}'.");
            // This request is built by hand instead of through SendRestAsync, so it gets no 401
            // retry.
            using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/rest/v1/rpc/claim_legacy_player_identity_v2");
            request.Headers.TryAddWithoutValidation("apikey", config.PublishableKey);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            request.Content = new StringContent(JsonSerializer.Serialize(new { p_old_user_id = legacyId, p_player_name = PlayerName, p_park_name = ParkName, p_hardware_short = CreateLicenseHardwareShort() }), Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Legacy-Spieleridentität konnte nicht übernommen werden: Supabase {response.StatusCode}: {Compact(body)}");
            }
            var result = JsonSerializer.Deserialize<LegacyIdentityClaimResult>(body, JsonOptions);
            // On failure LegacyUserId stays set, so the next EnsureSignedInAsync tries again.
            if (result == null || !result.Claimed) throw new InvalidOperationException("Legacy-Spieleridentität wurde nicht übernommen: " + (result?.Status ?? "unbekannter Status"));
            session.LegacyUserId = string.Empty; JsonFile.Save(ModPaths.OnlineSessionFile, session);
            ModLog.Warning($"{Prefix} LEGACY-REAUTH OK · neue Auth={ShortUserId(newId)} · {result.MovedRows} Datensätze übernommen" + (result.AdminRecovered ? " · ADMIN-ID sicher wiederhergestellt." : "."));
        }

        /// <summary>
        /// Reduces the hardware id to upper-case letters and digits, hashes it with SHA-256
        /// together with a fixed suffix, and formats the first 12 hex digits as XXXX-XXXX-XXXX.
        /// SHA-256 gives 64 hex digits, so the grouped form is always produced; any exception gives
        /// an empty string.
        /// </summary>
        internal static string CreateLicenseHardwareShort()
        {
            try
            {
                string normalized = new string((HardwareIdProvider.GetCurrent() ?? string.Empty)
                    .Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
                using var sha = System.Security.Cryptography.SHA256.Create();
                string hash = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(normalized + "|ONLINE-LICENSE-V1"))).ToUpperInvariant();
                return hash.Length >= 12 ? hash.Substring(0, 4) + "-" + hash.Substring(4, 4) + "-" + hash.Substring(8, 4) : hash;
            }
            catch (Exception error) { ModLog.Warning("[GalriniaOnline] Hardwarecode für Legacy-Reauth konnte nicht erzeugt werden: " + error.Message); return string.Empty; }
        }

        /// <summary>
        /// Same shortening as ShortUserIdForLog: at most 8 characters, "-" for blank input.
        /// </summary>
        private static string ShortUserId(string value)
            => string.IsNullOrWhiteSpace(value) ? "-" : value.Substring(0, Math.Min(8, value.Length));

        /// <summary>
        /// A sign-up with an empty JSON body and only the publishable key creates a new anonymous
        /// user; SaveAuth then replaces the session's tokens and user id.
        /// </summary>
        private static async Task SignInAnonymouslyAsync()
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/auth/v1/signup");
            request.Headers.TryAddWithoutValidation("apikey", config.PublishableKey);
            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException("Anonyme Anmeldung fehlgeschlagen: " + Compact(body));
            }
            SaveAuth(body);
        }

        /// <summary>
        /// Exchanges the stored refresh token for new tokens; a non-success answer throws, and
        /// callers decide whether to fall back to a new sign-in.
        /// </summary>
        private static async Task RefreshSessionAsync()
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                BaseUrl + "/auth/v1/token?grant_type=refresh_token");
            request.Headers.TryAddWithoutValidation("apikey", config.PublishableKey);
            request.Content = new StringContent(JsonSerializer.Serialize(new
            {
                refresh_token = session.RefreshToken
            }), Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException("Sitzung konnte nicht erneuert werden: " + Compact(body));
            }
            SaveAuth(body);
        }


        /// <summary>
        /// Queues a purchase through the buy_authority_item RPC, stores the returned authority
        /// state, reloads public data and confirms on the HUD. A failed purchase shows up as the
        /// job's error.
        /// </summary>
        internal static void BuyAuthorityItem(string item, long? eventId = null)
        {
            StartOperation(async () =>
            {
                await EnsureSignedInAsync();
                // Both branches send p_event_id, so the RPC always gets the same parameter names,
                // with null when no event is given.
                var args = eventId.HasValue ? (object)new { p_item = item, p_event_id = eventId.Value } : new { p_item = item, p_event_id = (long?)null };
                string result = await SendRestAsync(HttpMethod.Post, "/rest/v1/rpc/buy_authority_item",
                    args);
                // The RPC answer is read as one AuthorityState object; the public refresh after it
                // loads the same values again from the players row.
                var state = JsonSerializer.Deserialize<AuthorityState>(result, JsonOptions);
                if (state != null) lock (StateLock) authority = state;
                await RefreshPublicDataAsync();
                MainThreadActions.Enqueue(() => JalsaVel.UI.Hud.ShowMessage("Antrag wurde genehmigt.", 5f));
            }, "Antrag wird bearbeitet …");
        }

        /// <summary>
        /// Central REST helper: it refuses during an online block except for the two admin paths,
        /// signs in, sends the request with key and bearer token, and returns the body of a
        /// success. Any other outcome throws.
        /// </summary>
        internal static async Task<string> SendRestAsync(HttpMethod method, string path, object payload = null, string prefer = null)
        {
            // Only the admin control and notice queries pass during a block, which lets
            // RefreshAdminNoticeAsync detect when the block is lifted.
            if (OnlineBlocked && !path.StartsWith("/rest/v1/player_admin_controls?", StringComparison.Ordinal) && !path.StartsWith("/rest/v1/player_admin_notices?", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Online-Zugriff gesperrt. Der Einzelspieler bleibt aktiv.");
            }
            await EnsureSignedInAsync();
            // Serialized once with default options, so anonymous member names like user_id and
            // JsonPropertyName names go out as written, and the same text is reused for the retry.
            string payloadJson = payload == null ? null : JsonSerializer.Serialize(payload);
            // Two attempts: a 401 with a refresh token refreshes the session and repeats the
            // request once. Any other failure, or a second 401, throws with the status and at most
            // 220 characters of the body.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // A new request message is built for each attempt because HttpClient won't send
                // the same message twice.
                using var request = new HttpRequestMessage(method, BaseUrl + path);
                request.Headers.TryAddWithoutValidation("apikey", config.PublishableKey);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                if (!string.IsNullOrWhiteSpace(prefer))
                {
                    request.Headers.TryAddWithoutValidation("Prefer", prefer);
                }
                if (payloadJson != null)
                {
                    request.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
                }

                using var response = await Http.SendAsync(request);
                string body = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    return body;
                }
                if (response.StatusCode != HttpStatusCode.Unauthorized || attempt > 0 || session == null || string.IsNullOrWhiteSpace(session.RefreshToken))
                {
                    throw new InvalidOperationException($"Supabase {response.StatusCode}: {Compact(body)}");
                }
                await RefreshSessionAsync();
            }
            throw new InvalidOperationException("Supabase-Anfrage konnte nach Sitzungsaktualisierung nicht abgeschlossen werden.");
        }

        /// <summary>
        /// Signs in if needed and returns the user id, throwing when sign-in produced none.
        /// </summary>
        internal static async Task<string> EnsureOnlineIdentityAsync()
        {
            await EnsureSignedInAsync();
            var userId = session?.UserId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new InvalidOperationException("Online-Spieler-ID konnte beim ersten Login nicht erstellt werden.");
            }
            return userId;
        }

        /// <summary>
        /// Signs a moderator in with email and password, then checks ownership through the
        /// admin_wm_is_owner RPC before returning the token. Any failure throws with a generic
        /// message that doesn't include the server body.
        /// </summary>
        internal static async Task<(string AccessToken, DateTime ExpiresAtUtc)> SignInGameModeratorAsync(string email, string password)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, ModerationProjectUrl + "/auth/v1/token?grant_type=password");
            request.Headers.TryAddWithoutValidation("apikey", config?.PublishableKey ?? string.Empty);
            request.Content = new StringContent(JsonSerializer.Serialize(new { email, password }), Encoding.UTF8, "application/json");
            using var response = await ModerationHttp.SendAsync(request);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Admin-Anmeldung fehlgeschlagen.");
            var auth = JsonSerializer.Deserialize<AuthResponse>(await response.Content.ReadAsStringAsync(), JsonOptions);
            if (auth == null || string.IsNullOrWhiteSpace(auth.AccessToken) || auth.ExpiresIn <= 0)
                throw new InvalidOperationException("Ungültige Admin-Sitzung.");
            // The RPC answer must be a JSON boolean; false means the account may not moderate.
            bool owner = JsonSerializer.Deserialize<bool>(await SendGameModerationAsync(auth.AccessToken, "admin_wm_is_owner", new { }));
            if (!owner) throw new InvalidOperationException("Keine Berechtigung für die Spielmoderation.");
            // The lifetime is capped at 3600 s even if the server grants more: expires_in 7200
            // gives one hour.
            return (auth.AccessToken, DateTime.UtcNow.AddSeconds(Math.Min(3600, auth.ExpiresIn)));
        }

        /// <summary>
        /// Calls one of a fixed list of moderation RPCs with the moderator's token and returns the
        /// raw body. Any other function name, or a blank token, throws before a request is built.
        /// </summary>
        internal static async Task<string> SendGameModerationAsync(string token, string function, object payload)
        {
            if (string.IsNullOrWhiteSpace(token) || function is not ("admin_wm_is_owner" or "admin_wm_online_players_page" or "admin_wm_set_online_block" or "admin_wm_running_events" or "admin_wm_start_event" or "admin_wm_stop_event" or "admin_wm_start_fairground_search_campaign" or "admin_wm_stop_fairground_search_campaign"))
                throw new InvalidOperationException("Ungültige Admin-Anfrage.");
            using var request = new HttpRequestMessage(HttpMethod.Post,
                ModerationProjectUrl + "/rest/v1/rpc/" + function);
            request.Headers.TryAddWithoutValidation("apikey", config?.PublishableKey ?? string.Empty);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The payload is serialized with default options, so parameter names go out exactly as
            // written.
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var response = await ModerationHttp.SendAsync(request);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Admin-Anfrage nicht bestätigt.");
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Starts a server-wide event for all players. False when the request fails or the server
        /// answers false.
        /// </summary>
        internal static Task<bool> StartEventAsync(string token, string title, int minutes, int visitorsPercent, int revenuePercent)
            => SendEventModerationAsync(token, "admin_wm_start_event", new { p_title = title, p_minutes = minutes, p_visitor_bonus_percent = visitorsPercent, p_revenue_bonus_percent = revenuePercent });

        /// <summary>
        /// Stops a running event by id; false when the request fails or the server answers false.
        /// </summary>
        internal static Task<bool> StopEventAsync(string token, long eventId)
            => SendEventModerationAsync(token, "admin_wm_stop_event", new { p_event_id = eventId });

        /// <summary>
        /// Anything but a literal false, ignoring case and surrounding whitespace, counts as
        /// success, including an empty body or a JSON object. Errors are logged and turned into
        /// false.
        /// </summary>
        private static async Task<bool> SendEventModerationAsync(string token, string function, object payload)
        {
            try { return !string.Equals((await SendGameModerationAsync(token, function, payload)).Trim(), "false", StringComparison.OrdinalIgnoreCase); }
            catch (Exception error) { ModLog.Warning($"{Prefix} {function}: {error.Message}"); return false; }
        }

        /// <summary>
        /// Same effect as ForceEventRefresh.
        /// </summary>
        internal static void RefreshEventsSoon() => nextEventRefreshAt = 0;
        /// <summary>
        /// Exposes SendRestAsync directly; calls through here don't go through the job queue or the
        /// busy flag.
        /// </summary>
        internal static Task<string> RestAsync(HttpMethod method, string path, object payload = null, string prefer = null)
            => SendRestAsync(method, path, payload, prefer);
        /// <summary>
        /// Starts a caller's job through the queue after checking configuration and the online
        /// block; silent suppresses the HUD messages for a refusal.
        /// </summary>
        internal static void RunOnlineOperation(Func<Task> operation, string busyText, bool silent = false)
        {
            if (!IsConfigured) { if (!silent) JalsaVel.UI.Hud.ShowMessage("Online-Verbindung ist nicht eingerichtet.", 4f); return; }
            if (OnlineBlocked) { if (!silent) JalsaVel.UI.Hud.ShowMessage("Online-Funktion administrativ deaktiviert · Einzelspieler bleibt aktiv.", 5f); return; }
            StartOperation(operation, busyText);
        }
        /// <summary>
        /// Loads the ids of online-blocked players through the get_online_blocked_users RPC; every
        /// failure, including the block gate in SendRestAsync, gives an empty set.
        /// </summary>
        internal static async Task<HashSet<string>> FetchOnlineBlockedUserIdsAsync()
        {
            try
            {
                var json = await SendRestAsync(HttpMethod.Post, "/rest/v1/rpc/get_online_blocked_users", new { });
                var rows = JsonSerializer.Deserialize<List<BlockedUserEntry>>(json, JsonOptions) ?? new List<BlockedUserEntry>();
                // Blank ids are skipped, and the set compares ids case-insensitively.
                return rows.Where(x => !string.IsNullOrWhiteSpace(x.UserId)).Select(x => x.UserId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception error) { ModLog.Warning("[GalriniaOnline] Liste online-gesperrter Spieler konnte nicht geladen werden: " + error.Message); return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Stores tokens, user id and expiry from an auth response and saves the session.
        /// </summary>
        private static void SaveAuth(string json)
        {
            AuthResponse response = JsonSerializer.Deserialize<AuthResponse>(json, JsonOptions)
                ?? throw new InvalidOperationException("Ungültige Auth-Antwort.");
            if (session == null) session = new OnlineSession();

            session.AccessToken = response.AccessToken ?? string.Empty;
            session.RefreshToken = response.RefreshToken ?? string.Empty;
            // A response without a user leaves UserId empty.
            session.UserId = response.User?.Id ?? string.Empty;
            // expires_in below 60 s is treated as 60 s, so a missing value still gives a
            // one-minute token.
            session.ExpiresAtUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, response.ExpiresIn));
            JsonFile.Save(ModPaths.OnlineSessionFile, session);
        }

        /// <summary>
        /// Park rating between 2.5 and 5.0: 2.5 plus 1.5 × the share of detected rides that are
        /// owned, plus the visitor count over 400, each share capped at 1. With 3 of 6 rides and
        /// 200 visitors: 2.5 + 0.75 + 0.5 = 3.75, and Math.Round to even gives 3.8.
        /// </summary>
        private static decimal CalculateParkRating()
        {
            int detectedRides = RideOwnershipManager.DetectedRideCount;
            decimal rideRatio = detectedRides <= 0
                ? 0.0m
                : Math.Min(1.0m, RideOwnershipManager.OwnedRideCount / (decimal)detectedRides);
            decimal visitorRatio = Math.Min(1.0m, VisitorDemandManager.SmoothedPeeps / 400.0m);
            decimal rating = 2.5m +
                (rideRatio * 1.5m) +
                visitorRatio;
            return Math.Round(Math.Min(5.0m, rating), 1);
        }

        /// <summary>
        /// Needs a config, an absolute URL and a non-blank key, and rejects a URL or key that
        /// contains the text "DEIN-".
        /// </summary>
        private static bool IsConfigValid()
        {
            return config != null &&
                   Uri.TryCreate(config.SupabaseUrl, UriKind.Absolute, out _) &&
                   !config.SupabaseUrl.Contains("DEIN-") &&
                   !string.IsNullOrWhiteSpace(config.PublishableKey) &&
                   !config.PublishableKey.Contains("DEIN-");
        }

        /// <summary>
        /// Trims the input, uses fallback for blank input and cuts the result to max characters;
        /// the fallback is cut too. Safe("  Park  ", "x", 3) gives "Par".
        /// </summary>
        private static string Safe(string value, string fallback, int max)
        {
            value = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            return value.Length <= max ? value : value.Substring(0, max);
        }

        /// <summary>
        /// Turns a response body into one error line: blank becomes a fixed text, line breaks
        /// become spaces and the result is cut to 220 characters.
        /// </summary>
        private static string Compact(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Unbekannter Fehler";
            value = value.Replace('\r', ' ').Replace('\n', ' ');
            return value.Length <= 220 ? value : value.Substring(0, 220);
        }

        /// <summary>
        /// A new status also clears any error text.
        /// </summary>
        private static void SetStatus(string value)
        {
            lock (StateLock) { status = value; lastError = string.Empty; }
        }

        /// <summary>
        /// An error always sets the status to the fixed error word and keeps the message in
        /// lastError.
        /// </summary>
        private static void SetError(string value)
        {
            lock (StateLock) { status = "Fehler"; lastError = value; }
        }

        /// <summary>
        /// Online settings kept in ModPaths.OnlineConfigFile; the defaults here apply to a config
        /// created through the factory passed to LoadOrCreate.
        /// </summary>
        private sealed class OnlineConfig
        {
            public bool Enabled { get; set; } = true;
            public string SupabaseUrl { get; set; } = "https://economy-backend.example";
            public string PublishableKey { get; set; } = "YOUR_PUBLISHABLE_KEY";
            public string PlayerName { get; set; } = string.Empty;
            public string ParkName { get; set; } = string.Empty;
            public bool ProfileLocked { get; set; } = false;
            /// <summary>
            /// Used clamped to 1..50 in RefreshPublicDataAsync.
            /// </summary>
            public int LeaderboardLimit { get; set; } = 10;
        }

        /// <summary>
        /// Auth and identity data kept in ModPaths.OnlineSessionFile.
        /// </summary>
        private sealed class OnlineSession
        {
            public string AccessToken { get; set; } = string.Empty;
            public string RefreshToken { get; set; } = string.Empty;
            public string UserId { get; set; } = string.Empty;
            /// <summary>
            /// Set while a previous user's data still has to be claimed; empty when nothing is
            /// pending.
            /// </summary>
            public string LegacyUserId { get; set; } = string.Empty;
            /// <summary>
            /// New GUIDs are made per instance; Initialize saves them, so they stay stable across
            /// runs.
            /// </summary>
            public string PlayerGuid { get; set; } = Guid.NewGuid().ToString("D");
            public string ActiveCompanyId { get; set; } = Guid.NewGuid().ToString("D");
            /// <summary>
            /// The default DateTime.MinValue counts as expired, so a fresh session never skips
            /// sign-in.
            /// </summary>
            public DateTime ExpiresAtUtc { get; set; }
        }

        /// <summary>
        /// Fields of a Supabase auth response that SaveAuth reads.
        /// </summary>
        private sealed class AuthResponse
        {
            [JsonPropertyName("access_token")] public string AccessToken { get; set; } = string.Empty;
            [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; } = string.Empty;
            [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
            [JsonPropertyName("user")] public AuthUser User { get; set; }
        }

        private sealed class AuthUser
        {
            [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
        }

        /// <summary>
        /// Answer of the legacy claim RPC: whether the claim happened, how many rows moved, whether
        /// admin rights were recovered and a status text.
        /// </summary>
        private sealed class LegacyIdentityClaimResult
        {
            [JsonPropertyName("claimed")] public bool Claimed { get; set; }
            [JsonPropertyName("moved_rows")] public int MovedRows { get; set; }
            [JsonPropertyName("admin_recovered")] public bool AdminRecovered { get; set; }
            [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
        }

        /// <summary>
        /// One ranking row; also used to read the id returned by the player upsert.
        /// </summary>
        internal sealed class LeaderboardEntry
        {
            [JsonPropertyName("id")] public long Id { get; set; }
            [JsonPropertyName("user_id")] public string UserId { get; set; } = string.Empty;
            [JsonPropertyName("player_name")] public string PlayerName { get; set; } = string.Empty;
            [JsonPropertyName("park_name")] public string ParkName { get; set; } = string.Empty;
            [JsonPropertyName("money")] public decimal Money { get; set; }
            [JsonPropertyName("visitors")] public int Visitors { get; set; }
            [JsonPropertyName("owned_rides")] public int OwnedRides { get; set; }
            [JsonPropertyName("park_rating")] public decimal ParkRating { get; set; }
            [JsonPropertyName("last_seen")] public DateTime LastSeen { get; set; }
            [JsonPropertyName("season_key")] public string SeasonKey { get; set; } = string.Empty;
            [JsonPropertyName("season_score")] public int SeasonScore { get; set; }
            [JsonPropertyName("schausteller_score")] public int SchaustellerScore { get; set; }
            /// <summary>
            /// Online means last seen within the past 2 minutes; a missing last_seen means offline.
            /// </summary>
            internal bool IsOnline => LastSeen != default(DateTime) && DateTime.UtcNow - LastSeen.ToUniversalTime() <= TimeSpan.FromMinutes(2);
            /// <summary>
            /// 1 + 2 per owned ride + 1 per 100 visitors + the whole part of the rating, at least
            /// 1: 3 rides, 250 visitors and rating 3.8 give 1 + 6 + 2 + 3 = 12.
            /// </summary>
            internal int Level => Math.Max(1, 1 + OwnedRides * 2 + Visitors / 100 + (int)Math.Floor(ParkRating));
            /// <summary>
            /// The row id padded to 8 digits: id 42 gives DOS-00000042.
            /// </summary>
            internal string OnlineId => $"DOS-{Id:00000000}";
        }

        /// <summary>
        /// One chat row as returned by the chat query.
        /// </summary>
        internal sealed class ChatEntry
        {
            [JsonPropertyName("id")] public long Id { get; set; }
            [JsonPropertyName("user_id")] public string UserId { get; set; } = string.Empty;
            [JsonPropertyName("player_name")] public string PlayerName { get; set; } = string.Empty;
            [JsonPropertyName("park_name")] public string ParkName { get; set; } = string.Empty;
            [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
            [JsonPropertyName("is_admin")] public bool IsAdmin { get; set; }
            [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }
        }

        /// <summary>
        /// Economy audit record sent in batches to economy_transactions under the JSON names below.
        /// </summary>
        private sealed class PendingEconomyTransaction
        {
            [JsonPropertyName("user_id")] public string UserId { get; set; } = string.Empty;
            [JsonPropertyName("player_name")] public string PlayerName { get; set; } = string.Empty;
            [JsonPropertyName("park_name")] public string ParkName { get; set; } = string.Empty;
            [JsonPropertyName("amount")] public decimal Amount { get; set; }
            [JsonPropertyName("balance_before")] public decimal BalanceBefore { get; set; }
            [JsonPropertyName("balance_after")] public decimal BalanceAfter { get; set; }
            [JsonPropertyName("source")] public string Source { get; set; } = string.Empty;
            [JsonPropertyName("detail")] public string Detail { get; set; } = string.Empty;
            [JsonPropertyName("origin")] public string Origin { get; set; } = string.Empty;
            [JsonPropertyName("scene_name")] public string SceneName { get; set; } = string.Empty;
            [JsonPropertyName("mod_version")] public string ModVersion { get; set; } = "5.0.30";
            [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }
        }

        /// <summary>
        /// Active admin notice shown by DrawAdminNoticeBanner.
        /// </summary>
        private sealed class AdminNoticeEntry
        {
            [JsonPropertyName("id")] public long Id { get; set; }
            [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
            [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
            [JsonPropertyName("updated_at")] public DateTime UpdatedAt { get; set; }
        }

        /// <summary>
        /// Per-player admin state: suspension and online block, each with its own reason.
        /// </summary>
        private sealed class AdminControlEntry
        {
            [JsonPropertyName("suspended")] public bool Suspended { get; set; }
            [JsonPropertyName("reason")] public string Reason { get; set; } = string.Empty;
            [JsonPropertyName("online_blocked")] public bool OnlineBlocked { get; set; }
            [JsonPropertyName("online_reason")] public string OnlineReason { get; set; } = string.Empty;
            [JsonPropertyName("updated_at")] public DateTime UpdatedAt { get; set; }
        }

        /// <summary>
        /// Both manual news rows and newspaper event rows deserialize into this shape before they
        /// are merged.
        /// </summary>
        internal sealed class NewsEntry
        {
            [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
            [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
            [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }
        }


        /// <summary>
        /// Event row with its bonus and cost percents and an optional chip value.
        /// </summary>
        internal sealed class EventEntry
        {
            [JsonPropertyName("id")] public long Id { get; set; }
            [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
            [JsonPropertyName("description")] public string Description { get; set; } = string.Empty;
            [JsonPropertyName("start_date")] public DateTime StartDate { get; set; }
            [JsonPropertyName("end_date")] public DateTime EndDate { get; set; }
            [JsonPropertyName("active")] public bool Active { get; set; }
            [JsonPropertyName("visitor_bonus_percent")] public decimal VisitorBonusPercent { get; set; }
            [JsonPropertyName("revenue_bonus_percent")] public decimal RevenueBonusPercent { get; set; }

            [JsonPropertyName("cashier_bonus_percent")] public decimal CashierBonusPercent { get; set; }
            [JsonPropertyName("gastro_bonus_percent")] public decimal GastroBonusPercent { get; set; }
            [JsonPropertyName("maintenance_cost_percent")] public decimal MaintenanceCostPercent { get; set; }
            [JsonPropertyName("operating_cost_percent")] public decimal OperatingCostPercent { get; set; }
            [JsonPropertyName("chip_value_eur")] public decimal? ChipValueEur { get; set; }

            /// <summary>
            /// Running means the active flag is set and now lies between start and end, both
            /// inclusive, compared in UTC.
            /// </summary>
            internal bool IsRunning =>
                Active &&

                DateTime.UtcNow >= StartDate.ToUniversalTime() &&
                DateTime.UtcNow <= EndDate.ToUniversalTime();
        }

        /// <summary>
        /// Maintenance window row; the block flags only count while IsActive is true.
        /// </summary>
        internal sealed class MaintenanceState
        {
            [JsonPropertyName("enabled")] public bool Enabled { get; set; }
            [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
            [JsonPropertyName("starts_at")] public DateTime? StartsAt { get; set; }
            [JsonPropertyName("ends_at")] public DateTime? EndsAt { get; set; }
            /// <summary>
            /// When the server omits a block flag it defaults to true, so an active window blocks
            /// everything it doesn't mention.
            /// </summary>
            [JsonPropertyName("block_auctions")] public bool BlockAuctions { get; set; } = true;
            [JsonPropertyName("block_chat")] public bool BlockChat { get; set; } = true;
            [JsonPropertyName("block_friends")] public bool BlockFriends { get; set; } = true;
            [JsonPropertyName("block_economy")] public bool BlockEconomy { get; set; } = true;
            [JsonPropertyName("updated_at")] public DateTime? UpdatedAt { get; set; }
            /// <summary>
            /// Active when enabled, after the start (inclusive) and before the end (exclusive); a
            /// missing start or end leaves that side open.
            /// </summary>
            internal bool IsActive
            {
                get
                {
                    var now = DateTime.UtcNow;
                    return Enabled &&
                        (!StartsAt.HasValue || now >= StartsAt.Value.ToUniversalTime()) &&
                        (!EndsAt.HasValue || now < EndsAt.Value.ToUniversalTime());
                }
            }
        }

        /// <summary>
        /// Support ticket row; LastAdminReplyAt drives the unread count.
        /// </summary>
        internal sealed class SupportTicketEntry
        {
            [JsonPropertyName("id")] public long Id { get; set; }
            [JsonPropertyName("user_id")] public string UserId { get; set; } = string.Empty;
            [JsonPropertyName("ticket_number")] public string TicketNumber { get; set; } = string.Empty;
            [JsonPropertyName("category")] public string Category { get; set; } = string.Empty;
            [JsonPropertyName("subject")] public string Subject { get; set; } = string.Empty;
            [JsonPropertyName("status")] public string Status { get; set; } = "open";
            [JsonPropertyName("priority")] public string Priority { get; set; } = "normal";
            [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }
            [JsonPropertyName("updated_at")] public DateTime UpdatedAt { get; set; }
            [JsonPropertyName("last_admin_reply_at")] public DateTime? LastAdminReplyAt { get; set; }
            /// <summary>
            /// Maps known status codes to display texts; any other or missing status is shown as
            /// open.
            /// </summary>
            internal string StatusText => Status switch
            { "in_progress" => "In Bearbeitung", "waiting_player" => "Rückfrage", "resolved" => "Gelöst", "closed" => "Geschlossen", _ => "Offen" };
        }

        internal sealed class SupportMessageEntry
        {
            [JsonPropertyName("id")] public long Id { get; set; }
            [JsonPropertyName("ticket_id")] public long TicketId { get; set; }
            [JsonPropertyName("sender_role")] public string SenderRole { get; set; } = "player";
            [JsonPropertyName("sender_name")] public string SenderName { get; set; } = string.Empty;
            [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
            [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }
            /// <summary>
            /// Admin messages are recognised by sender_role, matched case-insensitively.
            /// </summary>
            internal bool IsAdmin => string.Equals(SenderRole, "admin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Answer of sync_player_economy: the authoritative balance and revision, whether the
        /// client must take them, an optional file restore and an optional server command.
        /// </summary>
        private sealed class EconomySyncResult
        {
            [JsonPropertyName("balance")] public decimal Balance { get; set; }
            [JsonPropertyName("revision")] public long Revision { get; set; }
            [JsonPropertyName("force_sync")] public bool ForceSync { get; set; }
            /// <summary>
            /// Maps file names to JSON file contents for ApplyRestorePayload.
            /// </summary>
            [JsonPropertyName("restore_payload")] public Dictionary<string, string> RestorePayload { get; set; }
            [JsonPropertyName("server_command")] public string ServerCommand { get; set; } = string.Empty;
            [JsonPropertyName("command_reason")] public string CommandReason { get; set; } = string.Empty;
        }


        /// <summary>
        /// Loyalty points, verified flag and permit levels as stored on the players row.
        /// </summary>
        internal sealed class AuthorityState
        {
            [JsonPropertyName("loyalty_points")] public int LoyaltyPoints { get; set; }
            [JsonPropertyName("verified_company")] public bool VerifiedCompany { get; set; }
            [JsonPropertyName("ride_permit_level")] public int RidePermitLevel { get; set; }
            [JsonPropertyName("stand_permit_level")] public int StandPermitLevel { get; set; }
        }

        /// <summary>
        /// Loyalty bookkeeping saved to ModPaths.LoyaltyRewardsFile; day fields hold yyyy-MM-dd UTC
        /// strings.
        /// </summary>
        private sealed class LoyaltyRewardSave
        {
            public string LastLoginRewardDateUtc { get; set; } = string.Empty;
            public string ActivityDateUtc { get; set; } = string.Empty;
            public float ActivitySeconds { get; set; }
            public int ActivityPointsToday { get; set; }
            public List<long> RewardedEventIds { get; set; } = new List<long>();
        }

        /// <summary>
        /// Featured company from the single featured_company row.
        /// </summary>
        internal sealed class FeaturedCompanyEntry
        {
            [JsonPropertyName("player_name")] public string PlayerName { get; set; } = string.Empty;
            [JsonPropertyName("park_name")] public string ParkName { get; set; } = string.Empty;
            [JsonPropertyName("ends_at")] public DateTime? EndsAt { get; set; }
            /// <summary>
            /// Featured only while ends_at lies in the future; no end date means not featured.
            /// </summary>
            internal bool IsActive => EndsAt.HasValue && EndsAt.Value.ToUniversalTime() > DateTime.UtcNow;
        }

        /// <summary>
        /// A job waiting in OperationQueue with its pending status and the time it was queued, used
        /// for the wait shown in the log.
        /// </summary>
        private sealed class QueuedOnlineOperation
        {
            internal Func<Task> Operation;
            internal string Status = string.Empty;
            internal DateTime QueuedAtUtc;
        }

        /// <summary>
        /// One row of the get_online_blocked_users RPC.
        /// </summary>
        private sealed class BlockedUserEntry
        {
            [JsonPropertyName("user_id")] public string UserId { get; set; } = string.Empty;
        }

    }
}
