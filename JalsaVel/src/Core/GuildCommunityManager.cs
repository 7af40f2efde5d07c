/*
 * Keeps a client-side cache of the player's guild state (guild record, members, chat, shared
 * warehouse, guild and community tasks, activity feed, rankings), loads it from REST views and RPC
 * calls, and sends guild actions to the server. Every network step runs through
 * OnlineManager.RunOnlineOperation, and each mutating action calls its RPC first and then
 * RefreshAsync to reload the whole cache. RefreshAsync builds all lists into locals and swaps them
 * in under the Sync lock in one step, while the public properties hand out array copies. Update
 * must be called repeatedly, after Initialize: it reports visitor and income deltas every 30
 * seconds and otherwise refreshes every 20 seconds. Local money and ride-part stock are changed
 * next to the server calls, with compensating steps where one side fails.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;
using JalsaVel.UI;

namespace JalsaVel.Core;

internal static class GuildCommunityManager
{
    /// <summary>
    /// Record of the player's own guild as returned by the get_my_guild RPC; the attributes map the
    /// server's snake_case JSON names onto these properties.
    /// </summary>
    internal sealed class GuildInfo
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;
        [JsonPropertyName("tag")]
        public string Tag { get; set; } = string.Empty;
        [JsonPropertyName("logo_url")]
        public string LogoUrl { get; set; } = string.Empty;
        [JsonPropertyName("level")]
        public int Level { get; set; }
        [JsonPropertyName("xp")]
        public long Xp { get; set; }
        [JsonPropertyName("treasury")]
        public decimal Treasury { get; set; }
        [JsonPropertyName("member_count")]
        public int MemberCount { get; set; }
        [JsonPropertyName("my_role")]
        public string MyRole { get; set; } = string.Empty;
        [JsonPropertyName("invite_code")]
        public string InviteCode { get; set; } = string.Empty;
        [JsonPropertyName("next_level_xp")]
        public long NextLevelXp { get; set; }
        [JsonPropertyName("level_start_xp")]
        public long LevelStartXp { get; set; }
        [JsonPropertyName("member_limit")]
        public int MemberLimit { get; set; }
        [JsonPropertyName("xp_today")]
        public long XpToday { get; set; }
        [JsonPropertyName("xp_week")]
        public long XpWeek { get; set; }
        [JsonPropertyName("next_unlock")]
        public string NextUnlock { get; set; } = string.Empty;

        /// <summary>
        /// Example: Xp 1500, LevelStartXp 1000, NextLevelXp 2000 gives 500 of 1000 XP, so
        /// LevelProgress is 0.5. Max(0) keeps progress from going negative when Xp is below the
        /// level start, and Max(1) keeps the divisor at least 1 when NextLevelXp is not above
        /// LevelStartXp.
        /// </summary>
        internal long LevelProgressXp => Math.Max(0, Xp - LevelStartXp);
        internal long LevelRequiredXp => Math.Max(1, NextLevelXp - LevelStartXp);
        /// <summary>
        /// The cast to float avoids integer division, and Clamp01 caps the bar at 1 when Xp has
        /// already passed NextLevelXp.
        /// </summary>
        internal float LevelProgress => Mathf.Clamp01(LevelProgressXp / (float)LevelRequiredXp);
    }
    /// <summary>
    /// Directory entry for a guild the player could join; it is loaded only while the player has no
    /// guild and includes the invite code that JoinGuild takes.
    /// </summary>
    internal sealed class PublicGuild
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        [JsonPropertyName("tag")] public string Tag { get; set; } = string.Empty;
        [JsonPropertyName("invite_code")] public string InviteCode { get; set; } = string.Empty;
        [JsonPropertyName("level")] public int Level { get; set; }
        [JsonPropertyName("xp")] public long Xp { get; set; }
        [JsonPropertyName("member_count")] public int MemberCount { get; set; }
    }
    /// <summary>
    /// One row of guild_member_view; Role falls back to "member" when the JSON has no role field.
    /// </summary>
    internal sealed class GuildMember
    {
        [JsonPropertyName("player_name")]
        public string PlayerName { get; set; } = string.Empty;
        [JsonPropertyName("park_name")]
        public string ParkName { get; set; } = string.Empty;
        [JsonPropertyName("user_id")]
        public string UserId { get; set; } = string.Empty;
        [JsonPropertyName("role")]
        public string Role { get; set; } = "member";
        [JsonPropertyName("contribution_xp")]
        public long ContributionXp { get; set; }
        [JsonPropertyName("last_seen")]
        public DateTime LastSeen { get; set; }

        /// <summary>
        /// A member counts as online when last seen less than two minutes ago in UTC; a default
        /// LastSeen reads as offline. A value with Kind Unspecified is treated as local time by
        /// ToUniversalTime before the comparison.
        /// </summary>
        internal bool IsOnline => LastSeen != default && DateTime.UtcNow - LastSeen.ToUniversalTime() < TimeSpan.FromMinutes(2);
    }
    /// <summary>
    /// One chat line; the chat query does not select amount, so Amount stays null for rows loaded
    /// by RefreshAsync.
    /// </summary>
    internal sealed class GuildMessage
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("player_name")] public string PlayerName { get; set; } = string.Empty;
        [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
        [JsonPropertyName("amount")] public decimal? Amount { get; set; }
        [JsonPropertyName("created_at")]
        public DateTime CreatedAt { get; set; }
    }
    /// <summary>
    /// One stock line of the shared guild warehouse; ItemKey is what GetInventoryQuantity matches
    /// on, and ride parts use "ridepart:" plus the normalized item name.
    /// </summary>
    internal sealed class GuildInventoryItem
    {
        [JsonPropertyName("item_key")]
        public string ItemKey { get; set; } = string.Empty;
        [JsonPropertyName("item_name")]
        public string ItemName { get; set; } = string.Empty;
        [JsonPropertyName("category")]
        public string Category { get; set; } = string.Empty;
        [JsonPropertyName("quantity")]
        public int Quantity { get; set; }
    }
    /// <summary>
    /// Goal shared by all players, loaded on every refresh whether or not the player has a guild;
    /// its DP and money reward is collected through ClaimTask.
    /// </summary>
    internal sealed class CommunityTask
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;
        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;
        [JsonPropertyName("metric")]
        public string Metric { get; set; } = string.Empty;
        [JsonPropertyName("target_value")]
        public long TargetValue { get; set; }
        [JsonPropertyName("current_value")]
        public long CurrentValue { get; set; }
        [JsonPropertyName("reward_dp")]
        public int RewardDp { get; set; }
        [JsonPropertyName("reward_money")]
        public decimal RewardMoney { get; set; }
        [JsonPropertyName("starts_at")]
        public DateTime StartsAt { get; set; }
        [JsonPropertyName("ends_at")]
        public DateTime EndsAt { get; set; }
        [JsonPropertyName("claimed")]
        public bool Claimed { get; set; }

        /// <summary>
        /// Completed compares raw values, so a TargetValue of 0 counts as complete while Progress
        /// reports 0 for it. Example: 30 of 120 gives Progress 0.25, and 150 of 120 is clamped to
        /// 1.
        /// </summary>
        internal bool Completed => CurrentValue >= TargetValue;
        internal float Progress => TargetValue > 0 ? Mathf.Clamp01(CurrentValue / (float)TargetValue) : 0f;
    }
    /// <summary>
    /// Goal for the player's own guild, loaded only while HasGuild is true; its reward includes
    /// guild XP and is collected through ClaimGuildTask.
    /// </summary>
    internal sealed class GuildTask
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;
        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;
        [JsonPropertyName("metric")]
        public string Metric { get; set; } = string.Empty;
        [JsonPropertyName("target_value")]
        public long TargetValue { get; set; }
        [JsonPropertyName("current_value")]
        public long CurrentValue { get; set; }
        [JsonPropertyName("reward_xp")]
        public long RewardXp { get; set; }
        [JsonPropertyName("reward_money")]
        public decimal RewardMoney { get; set; }
        [JsonPropertyName("reward_dp")]
        public int RewardDp { get; set; }
        [JsonPropertyName("ends_at")]
        public DateTime EndsAt { get; set; }
        [JsonPropertyName("claimed")]
        public bool Claimed { get; set; }

        /// <summary>
        /// Same rules as CommunityTask: a zero target counts as completed but shows no progress.
        /// </summary>
        internal bool Completed => CurrentValue >= TargetValue;
        internal float Progress => TargetValue > 0 ? Mathf.Clamp01(CurrentValue / (float)TargetValue) : 0f;
    }
    /// <summary>
    /// Activity feed entry; RefreshAsync loads the newest 40 and keeps them newest first, unlike
    /// chat messages, which are reversed.
    /// </summary>
    internal sealed class GuildActivity
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("player_name")]
        public string PlayerName { get; set; } = string.Empty;
        [JsonPropertyName("activity_type")]
        public string ActivityType { get; set; } = string.Empty;
        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;
        [JsonPropertyName("created_at")]
        public DateTime CreatedAt { get; set; }
    }
    /// <summary>
    /// Leaderboard row, loaded on every refresh whether or not the player belongs to a guild.
    /// </summary>
    internal sealed class GuildRanking
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        [JsonPropertyName("tag")] public string Tag { get; set; } = string.Empty;
        [JsonPropertyName("level")] public int Level { get; set; }
        [JsonPropertyName("xp")] public long Xp { get; set; }
        [JsonPropertyName("treasury")] public decimal Treasury { get; set; }
        [JsonPropertyName("member_count")] public int MemberCount { get; set; }
        [JsonPropertyName("contribution_xp")] public long ContributionXp { get; set; }
    }
    /// <summary>
    /// Sync guards every cached field below, including status; the properties take it for each
    /// read.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Null or an Id of 0 both mean the player has no guild; HasGuild checks for Id above 0.
    /// </summary>
    private static GuildInfo? guild;
    private static List<GuildMember> members = new();
    private static List<PublicGuild> publicGuilds = new();
    private static List<GuildMessage> messages = new();
    private static List<GuildInventoryItem> inventory = new();
    private static List<CommunityTask> tasks = new();
    private static List<GuildTask> guildTasks = new();
    private static List<GuildActivity> activities = new();
    private static List<GuildRanking> rankings = new();
    /// <summary>
    /// Shown through Status until the first successful refresh replaces it.
    /// </summary>
    private static string status = "Noch nicht geladen";
    /// <summary>
    /// nextRefresh and nextContribution are deadlines in Time.unscaledTime, so a paused or slowed
    /// game time scale does not delay them.
    /// </summary>
    private static float nextRefresh;
    private static float nextContribution;
    /// <summary>
    /// Visitor and income totals at the last progress report; ReportProgress subtracts them from
    /// the current totals to get deltas.
    /// </summary>
    private static int lastVisitors;
    private static decimal lastIncome;
    internal static GuildInfo? Guild { get { lock (Sync) return guild; } }
    /// <summary>
    /// Each list property returns a new array taken under the lock, so callers can iterate it while
    /// RefreshAsync swaps the lists; the element objects are the same instances held in the cache.
    /// </summary>
    internal static IReadOnlyList<GuildMember> Members { get { lock (Sync) return members.ToArray(); } }
    internal static IReadOnlyList<PublicGuild> PublicGuilds { get { lock (Sync) return publicGuilds.ToArray(); } }
    internal static IReadOnlyList<GuildMessage> Messages { get { lock (Sync) return messages.ToArray(); } }
    internal static IReadOnlyList<GuildInventoryItem> Inventory { get { lock (Sync) return inventory.ToArray(); } }
    internal static IReadOnlyList<CommunityTask> Tasks { get { lock (Sync) return tasks.ToArray(); } }
    internal static IReadOnlyList<GuildTask> GuildTasks { get { lock (Sync) return guildTasks.ToArray(); } }
    internal static IReadOnlyList<GuildActivity> Activities { get { lock (Sync) return activities.ToArray(); } }
    internal static IReadOnlyList<GuildRanking> Rankings { get { lock (Sync) return rankings.ToArray(); } }
    internal static string Status { get { lock (Sync) return status; } }
    /// <summary>
    /// A null guild makes the comparison null, which counts as false.
    /// </summary>
    internal static bool HasGuild => Guild?.Id > 0;

    /// <summary>
    /// Seeds the baselines from the current totals, so the first report counts only what happens
    /// after this call, and schedules the first refresh 4 seconds and the first progress report 30
    /// seconds ahead.
    /// </summary>
    internal static void Initialize()
    {
        lastVisitors = RideIncomeManager.TotalVisitors;
        lastIncome = RideIncomeManager.TotalIncome;
        nextRefresh = Time.unscaledTime + 4f;
        nextContribution = Time.unscaledTime + 30f;
    }

    internal static void Update()
    {
        // While the service is unconfigured or busy, both deadlines stay unchanged, so overdue
        // work starts on the first call after it becomes free.
        if (!OnlineManager.IsConfigured || OnlineManager.IsBusy) return;
        // A due progress report wins over a due refresh; the return leaves the refresh for a later
        // call, and ReportProgress itself refreshes when the player has a guild.
        if (Time.unscaledTime >= nextContribution)
        {
            nextContribution = Time.unscaledTime + 30f;
            ReportProgress();
            return;
        }
        if (Time.unscaledTime >= nextRefresh)
        {
            nextRefresh = Time.unscaledTime + 20f;
            Refresh();
        }
    }

    /// <summary>
    /// Manual reload entry point; the status text tells whether the load has to wait behind an
    /// operation already running on the online service.
    /// </summary>
    internal static void Refresh()
    {
        SetStatus(OnlineManager.IsBusy
            ? "Verbandsdaten vorgemerkt – Online-Dienst ist noch beschäftigt …"
            : "Verbandsdaten werden geladen …");
        OnlineManager.RunOnlineOperation(RefreshAsync, "Verbandsdaten werden geladen …");
    }

    private static void SetStatus(string value)
    {
        // Null becomes an empty string, so Status never returns null.
        lock (Sync) status = value ?? string.Empty;
    }

    /// <summary>
    /// The get_my_guild RPC decides the branch: with a guild, members, chat, warehouse, guild tasks
    /// and activities are fetched; without one, only the public directory is. Rankings and
    /// community tasks are fetched in both cases. An exception from any request leaves the method
    /// before the lock block, so the previous cache and status stay in place.
    /// </summary>
    private static async Task RefreshAsync()
    {
        var json = await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/get_my_guild", new { });
        var newGuild = DeserializeSingle<GuildInfo>(json);
        var newMembers = new List<GuildMember>();
        var newPublicGuilds = new List<PublicGuild>();
        var newMessages = new List<GuildMessage>();
        var newInventory = new List<GuildInventoryItem>();
        var newGuildTasks = new List<GuildTask>();
        var newActivities = new List<GuildActivity>();
        // The pattern needs a non-null guild with Id above 0; otherwise the guild-specific lists
        // stay empty, and the swap below clears anything left over from an earlier guild.
        if (newGuild is { Id: > 0 })
        {
            json = await OnlineManager.RestAsync(HttpMethod.Get, $"/rest/v1/guild_member_view?select=*&guild_id=eq.{newGuild.Id}&order=role.asc,contribution_xp.desc");
            newMembers = DeserializeList<GuildMember>(json);
            // Sorting newest first with limit 40 selects the latest 40 lines; the Reverse below
            // puts them in oldest-to-newest order.
            json = await OnlineManager.RestAsync(HttpMethod.Get, $"/rest/v1/guild_chat?select=id,player_name,message,created_at&guild_id=eq.{newGuild.Id}&order=created_at.desc&limit=40");
            newMessages = DeserializeList<GuildMessage>(json);
            newMessages.Reverse();
            json = await OnlineManager.RestAsync(HttpMethod.Get, $"/rest/v1/guild_inventory?select=item_key,item_name,category,quantity&guild_id=eq.{newGuild.Id}&order=category,item_name");
            newInventory = DeserializeList<GuildInventoryItem>(json);
            json = await OnlineManager.RestAsync(HttpMethod.Get, $"/rest/v1/guild_task_view?select=*&guild_id=eq.{newGuild.Id}&order=ends_at.asc");
            newGuildTasks = DeserializeList<GuildTask>(json);
            json = await OnlineManager.RestAsync(HttpMethod.Get, $"/rest/v1/guild_activity?select=id,player_name,activity_type,message,amount,created_at&guild_id=eq.{newGuild.Id}&order=created_at.desc&limit=40");
            newActivities = DeserializeList<GuildActivity>(json);
        }
        else
        {
            // Only reached without a guild, so publicGuilds ends up empty whenever the player
            // belongs to one.
            json = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/public_guild_directory?select=*&order=level.desc,xp.desc&limit=30");
            newPublicGuilds = DeserializeList<PublicGuild>(json);
        }
        json = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/guild_leaderboard_view?select=*&limit=30");
        var newRankings = DeserializeList<GuildRanking>(json);
        json = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/community_task_view?select=*&order=ends_at.asc");
        var newTasks = DeserializeList<CommunityTask>(json);
        // All fields are replaced together so a reader never sees members from one refresh next to
        // a guild from another; the status gets the local time of this refresh.
        lock (Sync)
        {
            guild = newGuild;
            members = newMembers;
            publicGuilds = newPublicGuilds;
            messages = newMessages;
            inventory = newInventory;
            tasks = newTasks;
            guildTasks = newGuildTasks;
            activities = newActivities;
            rankings = newRankings;
            status = $"Aktualisiert: {DateTime.Now:HH:mm:ss}";
        }
    }

    /// <summary>
    /// After trimming, the name needs at least 3 characters and the tag at least 2, and the tag is
    /// uppercased. For example, a tag of " ab " becomes "AB" and passes, while the name "Zo" is
    /// rejected with a HUD message and no request.
    /// </summary>
    internal static void CreateGuild(string name, string tag)
    {
        name = (name ?? string.Empty).Trim();
        tag = (tag ?? string.Empty).Trim().ToUpperInvariant();
        if (name.Length < 3 || tag.Length < 2)
        {
            Hud.ShowMessage("Verbandsname oder Kürzel ist zu kurz.", 4f);
            return;
        }
        SetStatus(OnlineManager.IsBusy
            ? "Gründung vorgemerkt – wird nach der laufenden Online-Abfrage ausgeführt …"
            : "Verband wird gegründet …");
        OnlineManager.RunOnlineOperation(async () =>
        {
            await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/create_guild", new { p_name = name, p_tag = tag });
            // The refresh is the only way to confirm the result; if the server still reports no
            // guild, the exception hands the failure to RunOnlineOperation instead of showing
            // success.
            await RefreshAsync();
            if (!HasGuild)
                throw new InvalidOperationException("Der Verband wurde vom Server nicht zurückgegeben. Bitte SQL 018 und 022 in Supabase prüfen.");
            SetStatus($"Verband erfolgreich gegründet: {Guild?.Name ?? name}");
            Hud.ShowMessage("Schaustellerverband gegründet.", 5f);
        }, "Verband wird gegründet …");
    }

    /// <summary>
    /// The invite code is only trimmed and uppercased here; the join RPC decides whether it is
    /// valid, and the refresh afterwards confirms membership.
    /// </summary>
    internal static void JoinGuild(string inviteCode)
    {
        inviteCode = (inviteCode ?? string.Empty).Trim().ToUpperInvariant();
        SetStatus(OnlineManager.IsBusy
            ? "Beitritt vorgemerkt – wird nach der laufenden Online-Abfrage ausgeführt …"
            : "Beitritt wird verarbeitet …");
        OnlineManager.RunOnlineOperation(async () =>
        {
            await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/join_guild", new { p_invite_code = inviteCode });
            await RefreshAsync();
            if (!HasGuild)
                throw new InvalidOperationException("Der Verband konnte nach dem Beitritt nicht geladen werden.");
            SetStatus($"Beitritt erfolgreich: {Guild?.Name ?? "Verband"}");
            Hud.ShowMessage("Du bist dem Verband beigetreten.", 5f);
        }, "Beitritt wird verarbeitet …");
    }

    /// <summary>
    /// Leaves on the server, then reloads the cache from what the server now returns.
    /// </summary>
    internal static void LeaveGuild()
    {
        OnlineManager.RunOnlineOperation(async () =>
        {
            await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/leave_guild", new { });
            await RefreshAsync();
            Hud.ShowMessage("Verband verlassen.", 5f);
        }, "Verband wird verlassen …");
    }

    /// <summary>
    /// Makes no server call and leaves membership unchanged; it only logs and tells the player, and
    /// does nothing without a loaded guild.
    /// </summary>
    internal static void ConfirmCompanyResetKeepsGuild()
    {
        if (!HasGuild)
            return;
        ModLog.Debug($"[Verband] Neues Unternehmen behält Verbandsmitgliedschaft: {Guild?.Name} · Rolle {Guild?.MyRole}");
        Hud.ShowMessage("Deine Verbandsmitgliedschaft und Rolle bleiben erhalten.", 5f);
    }

    /// <summary>
    /// Leaves the guild and then resets the company; if the leave RPC throws, nothing is cleared
    /// and the reset does not start.
    /// </summary>
    internal static void LeaveGuildAndStartNewCompany()
    {
        OnlineManager.RunOnlineOperation(async () =>
        {
            // The name is captured before the leave call and the local clear below, which would
            // otherwise make Guild null.
            var oldGuildName = Guild?.Name ?? "Schaustellerverband";
            await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/leave_guild", new { });
            // Guild-specific data is cleared locally without a refresh; publicGuilds, tasks and
            // rankings keep their last values until the next refresh.
            lock (Sync)
            {
                guild = null;
                members = new();
                messages = new();
                inventory = new();
                guildTasks = new();
                activities = new();
                status = "Verband verlassen";
            }
            // The reset runs after the guild has already been left, so on failure the player stays
            // out of the guild and sees the reset error.
            if (CompanyResetManager.StartNewCompany(out var backup, out var error))
                Hud.ShowMessage($"{oldGuildName} verlassen. Neues Unternehmen gestartet – Backup: {Path.GetFileName(backup)}", 8f);
            else
                Hud.ShowMessage($"Verband wurde verlassen, aber der Unternehmensreset ist fehlgeschlagen: {error}", 9f);
        }, "Verband wird verlassen und neues Unternehmen vorbereitet …");
    }

    internal static void SendGuildMessage(string message)
    {
        // Blank or whitespace-only messages are dropped without a request.
        message = (message ?? string.Empty).Trim();
        if (message.Length < 1) return;
        OnlineManager.RunOnlineOperation(async () =>
        {
            await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/send_guild_message", new { p_message = message });
            await RefreshAsync();
        }, "Nachricht wird gesendet …");
    }

    /// <summary>
    /// The local balance is checked first, and the local charge happens only after the deposit RPC
    /// returns without error. The charge is saved before the refresh, so a failing refresh does not
    /// undo it.
    /// </summary>
    internal static void Deposit(decimal amount)
    {
        if (amount <= 0 || MoneyManager.Balance < amount)
        {
            Hud.ShowMessage("Ungültiger Betrag oder zu wenig Geld.", 4f);
            return;
        }
        OnlineManager.RunOnlineOperation(async () =>
        {
            await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/guild_deposit", new { p_amount = amount });
            MoneyManager.ChargeBusinessCost(amount, "Einzahlung Verbandskasse");
            MoneyManager.Save();
            await RefreshAsync();
            Hud.ShowMessage($"{amount:0.00} € in die Verbandskasse eingezahlt.", 5f);
        }, "Einzahlung wird gebucht …");
    }

    /// <summary>
    /// Money is credited locally and saved only after the withdraw RPC returns without error.
    /// </summary>
    internal static void Withdraw(decimal amount)
    {
        OnlineManager.RunOnlineOperation(async () =>
        {
            await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/guild_withdraw", new { p_amount = amount });
            MoneyManager.AddMoney(amount, "Verband", "Geldgutschrift", "Withdraw");
            MoneyManager.Save();
            await RefreshAsync();
            Hud.ShowMessage($"{amount:0.00} € aus der Verbandskasse ausgezahlt.", 5f);
        }, "Auszahlung wird geprüft …");
    }

    /// <summary>
    /// User id and role are passed to the set_guild_role RPC as given.
    /// </summary>
    internal static void ChangeRole(string userId, string role)
    {
        OnlineManager.RunOnlineOperation(async () =>
        {
            await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/set_guild_role", new { p_user_id = userId, p_role = role });
            await RefreshAsync();
        }, "Rolle wird geändert …");
    }

    /// <summary>
    /// A blank user id is ignored; playerName is used only for the HUD text, with a fallback word
    /// when it is blank.
    /// </summary>
    internal static void RemoveMember(string userId, string playerName)
    {
        if (string.IsNullOrWhiteSpace(userId)) return;
        OnlineManager.RunOnlineOperation(async () =>
        {
            await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/remove_guild_member", new { p_user_id = userId });
            await RefreshAsync();
            Hud.ShowMessage($"{(string.IsNullOrWhiteSpace(playerName) ? "Mitglied" : playerName)} wurde aus dem Verband entfernt.", 5f);
        }, "Mitglied wird entfernt …");
    }

    /// <summary>
    /// Lowercases first, so uppercase umlauts become lowercase ones before they are replaced;
    /// characters other than letters, digits, '_' and '-' are then removed. Example: " Großes
    /// Zahnrad_2 " becomes "grosseszahnrad_2".
    /// </summary>
    internal static string NormalizeInventoryKey(string value) => new string((value ?? string.Empty).Trim().ToLowerInvariant().Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss").Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());

    /// <summary>
    /// Reads the warehouse from the last refresh with a case-insensitive key match on the first
    /// matching line; an unknown key gives 0.
    /// </summary>
    internal static int GetInventoryQuantity(string key) => inventory.FirstOrDefault(x => string.Equals(x.ItemKey, key, StringComparison.OrdinalIgnoreCase))?.Quantity ?? 0;

    /// <summary>
    /// Parts are removed locally before the server call so they cannot be used while the deposit is
    /// in flight. If the deposit call fails they are added back and the exception is rethrown, so
    /// the operation still reports the error; a failing refresh after a stored deposit keeps them
    /// in the warehouse.
    /// </summary>
    internal static void DepositRidePart(string itemName, string unit, int quantity)
    {
        // Nothing is removed locally when no guild is loaded.
        if (!HasGuild) { Hud.ShowMessage("Kein Verband geladen.", 4f); return; }
        // The local removal happens here, before any request; on failure its error text is shown
        // and nothing is sent.
        if (!RidePartsInventoryManager.RemoveForGuild(itemName, quantity, out var error)) { Hud.ShowMessage(error, 4f); return; }
        var key = "ridepart:" + NormalizeInventoryKey(itemName);
        OnlineManager.RunOnlineOperation(async () =>
        {
            try
            {
                // Math.Abs keeps the delta positive, so this call can only add stock.
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/guild_inventory_change", new { p_item_key = key, p_item_name = itemName, p_category = "ride_parts", p_delta = Math.Abs(quantity) });
            }
            catch
            {
                RidePartsInventoryManager.AddFromGuild(itemName, quantity, out _);
                throw;
            }
            await RefreshAsync();
            Hud.ShowSuccess("Verbandslager", $"{quantity} {unit} {itemName} eingelagert.", 5f, "guild-deposit-" + key);
        }, "Material wird eingelagert …");
    }

    /// <summary>
    /// Checks, in order, a loaded guild, a chairman or warehouse role, enough cached stock and
    /// enough local capacity, all before any request. If adding the parts locally fails after the
    /// server has removed them, a positive delta puts them back on the server and the local error
    /// is thrown; if that second call throws, its exception is raised instead.
    /// </summary>
    internal static void WithdrawRidePart(string itemName, string unit, int quantity)
    {
        if (!HasGuild) { Hud.ShowMessage("Kein Verband geladen.", 4f); return; }
        if (guild!.MyRole is not ("chairman" or "warehouse")) { Hud.ShowMessage("Nur Vorsitzender und Lagermeister dürfen entnehmen.", 5f); return; }
        var key = "ridepart:" + NormalizeInventoryKey(itemName);
        // The stock check uses the warehouse from the last refresh; the server applies the
        // negative delta in the call below.
        if (GetInventoryQuantity(key) < quantity) { Hud.ShowMessage("Im Verbandslager ist nicht genug Bestand vorhanden.", 5f); return; }
        if (!RidePartsInventoryManager.CanAddFromGuild(itemName, quantity, out var capacityError)) { Hud.ShowMessage(capacityError, 5f); return; }
        OnlineManager.RunOnlineOperation(async () =>
        {
            await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/guild_inventory_change", new { p_item_key = key, p_item_name = itemName, p_category = "ride_parts", p_delta = -Math.Abs(quantity) });
            if (!RidePartsInventoryManager.AddFromGuild(itemName, quantity, out var localError))
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/guild_inventory_change", new { p_item_key = key, p_item_name = itemName, p_category = "ride_parts", p_delta = Math.Abs(quantity) });
                throw new InvalidOperationException(localError);
            }
            await RefreshAsync();
            Hud.ShowSuccess("Verbandslager", $"{quantity} {unit} {itemName} entnommen.", 5f, "guild-withdraw-" + key);
        }, "Material wird entnommen …");
    }

    /// <summary>
    /// Changes only server stock, with the delta forced positive; no local inventory is touched.
    /// </summary>
    internal static void AddInventory(string key, string name, string category, int quantity)
    {
        OnlineManager.RunOnlineOperation(async () =>
        {
            await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/guild_inventory_change", new { p_item_key = key, p_item_name = name, p_category = category, p_delta = Math.Abs(quantity) });
            await RefreshAsync();
        }, "Lager wird aktualisiert …");
    }

    /// <summary>
    /// Counterpart of AddInventory with the delta forced negative; the server decides whether
    /// enough stock exists.
    /// </summary>
    internal static void TakeInventory(string key, string name, string category, int quantity)
    {
        OnlineManager.RunOnlineOperation(async () =>
        {
            await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/guild_inventory_change", new { p_item_key = key, p_item_name = name, p_category = category, p_delta = -Math.Abs(quantity) });
            await RefreshAsync();
        }, "Entnahme wird geprüft …");
    }

    /// <summary>
    /// The reward result is only shown on the HUD and changes no local balance; DeserializeSingle
    /// accepts the RPC answer as an object or as an array.
    /// </summary>
    internal static void ClaimGuildTask(long taskId)
    {
        OnlineManager.RunOnlineOperation(async () =>
        {
            var json = await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/claim_guild_task", new { p_task_id = taskId });
            var result = DeserializeSingle<GuildRewardResult>(json);
            if (result != null) Hud.ShowMessage($"Verbandsziel geschafft: +{result.Xp} XP · +{result.Money:0.00} € Kasse · +{result.Dp} DP", 8f);
            await RefreshAsync();
        }, "Verbandsbelohnung wird abgeholt …");
    }

    /// <summary>
    /// A positive money reward is credited locally and the balance saved; DP are only shown. A null
    /// result skips the HUD message and the save.
    /// </summary>
    internal static void ClaimTask(long taskId)
    {
        OnlineManager.RunOnlineOperation(async () =>
        {
            var json = await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/claim_community_task", new { p_task_id = taskId });
            var result = DeserializeSingle<RewardResult>(json);
            if (result != null)
            {
                if (result.Money > 0) MoneyManager.AddMoney(result.Money, "Verband", "Community-Belohnung", "ClaimTask");
                MoneyManager.Save();
                Hud.ShowMessage($"Community-Belohnung: {result.Dp} DP und {result.Money:0.00} €", 7f);
            }
            await RefreshAsync();
        }, "Belohnung wird abgeholt …");
    }

    /// <summary>
    /// Example: totals of 1200 visitors and 5030.75 € against baselines of 1150 and 5000.40 give a
    /// visitor delta of 50 and a revenue delta of 30, since truncation drops the 0.35. Baselines
    /// move to the new totals before anything is sent, so a failed send does not repeat these
    /// deltas and the cut-off fraction is not carried over.
    /// </summary>
    private static void ReportProgress()
    {
        var visitorsTotal = RideIncomeManager.TotalVisitors;
        var incomeTotal = RideIncomeManager.TotalIncome;
        var visitorDelta = Math.Max(0, visitorsTotal - lastVisitors);
        var revenueDelta = (long)Math.Max(0m, decimal.Truncate(incomeTotal - lastIncome));
        lastVisitors = visitorsTotal;
        lastIncome = incomeTotal;
        // Without a guild, a report is skipped when both deltas are 0; with a guild, it runs every
        // time to send the active seconds and refresh.
        if (visitorDelta == 0 && revenueDelta == 0 && !HasGuild) return;
        OnlineManager.RunOnlineOperation(async () =>
        {
            // The community report goes out only when there is something to count.
            if (visitorDelta > 0 || revenueDelta > 0)
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/report_community_progress", new { p_visitors = visitorDelta, p_revenue = revenueDelta, p_rides = 0, p_gastro_sales = 0 });
            if (HasGuild)
            {
                // p_active_seconds is fixed at 30, matching the interval Update uses for progress
                // reports.
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/report_guild_progress_v2", new { p_visitors = visitorDelta, p_revenue = revenueDelta, p_rides = 0, p_gastro_sales = 0, p_active_seconds = 30 });
                await RefreshAsync();
            }
        }, "Verbandsfortschritt wird gemeldet …", true);
    }
    /// <summary>
    /// Blank input and a JSON literal null both give an empty list rather than null.
    /// </summary>
    private static List<T> DeserializeList<T>(string json)
        => string.IsNullOrWhiteSpace(json)
            ? new List<T>()
            : JsonSerializer.Deserialize<List<T>>(json, OnlineManager.SharedJsonOptions) ?? new List<T>();

    /// <summary>
    /// Accepts an object or an array; for an array the first element is taken, so "[]" gives null
    /// and [{"xp":10}] gives that one object.
    /// </summary>
    private static T? DeserializeSingle<T>(string json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        if (json.TrimStart().StartsWith("["))
            return DeserializeList<T>(json).FirstOrDefault();
        return JsonSerializer.Deserialize<T>(json, OnlineManager.SharedJsonOptions);
    }

    /// <summary>
    /// Answer of the claim_guild_task RPC, used only to build the HUD message.
    /// </summary>
    private sealed class GuildRewardResult
    {
        [JsonPropertyName("xp")]
        public long Xp { get; set; }
        [JsonPropertyName("money")]
        public decimal Money { get; set; }
        [JsonPropertyName("dp")]
        public int Dp { get; set; }
    }
    /// <summary>
    /// Answer of the claim_community_task RPC; Money is credited locally by ClaimTask when above 0.
    /// </summary>
    private sealed class RewardResult
    {
        [JsonPropertyName("dp")]
        public int Dp { get; set; }
        [JsonPropertyName("money")]
        public decimal Money { get; set; }
    }
}
