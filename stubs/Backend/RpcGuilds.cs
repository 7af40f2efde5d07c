// Stand-in for the online backend: guild (Schaustellerverband), community task and progression functions.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Backend;

internal static partial class Rpc
{
    private static readonly string[] AssignableRoles = ["member", "treasurer", "personnel", "warehouse"];

    /// <summary>Guild level L starts at 500·L·(L−1) XP (0, 1000, 3000, 6000 …), up to level 50.</summary>
    private static long LevelStart(long level) => 500L * level * (level - 1);
    private static long GuildLevel(long xp) { long l = 1; while (l < 50 && xp >= LevelStart(l + 1)) l++; return l; }
    private static long MemberLimit(long level) => 10 + 2 * (level - 1);

    private static JsonObject? Membership(string uid) => Db.T("guild_members").FirstOrDefault(m => m.S("user_id") == uid);
    private static JsonObject RequireMembership(string uid) => Membership(uid) ?? throw Fail("Du bist in keinem Verband.");
    private static JsonObject GuildOf(JsonObject member) => Db.T("guilds").First(g => g.L("id") == member.L("guild_id"));
    private static List<JsonObject> MembersOf(long guildId) => Db.T("guild_members").Where(m => m.L("guild_id") == guildId).ToList();
    private static string NameOf(string uid) => Db.Player(uid)?.S("player_name") ?? "Spieler";

    private static void RequireRole(JsonObject member, params string[] roles)
    {
        if (!roles.Contains(member.S("role"))) throw Fail("Dafür fehlt dir die Verbandsrolle.");
    }

    private static void Activity(long guildId, string uid, string type, string message, decimal? amount = null) =>
        Db.Insert("guild_activity", new()
        {
            ["guild_id"] = guildId, ["user_id"] = uid, ["player_name"] = NameOf(uid), ["activity_type"] = type,
            ["message"] = message, ["amount"] = amount
        });

    private static void AddGuildXp(JsonObject guild, string uid, long xp)
    {
        if (xp <= 0) return;
        guild["xp"] = guild.L("xp") + xp;
        Db.Insert("guild_xp_log", new() { ["guild_id"] = guild.L("id"), ["user_id"] = uid, ["xp"] = xp });
    }

    /// <summary>A guild row with its computed level, members and contribution (views and get_my_guild).</summary>
    internal static JsonObject GuildSummary(JsonObject g)
    {
        var row = (JsonObject)g.DeepClone();
        var members = MembersOf(g.L("id"));
        long level = GuildLevel(g.L("xp"));
        row["level"] = level;
        row["xp"] = g.L("xp");
        row["treasury"] = g.D("treasury");
        row["member_count"] = members.Count;
        row["contribution_xp"] = members.Sum(m => m.L("contribution_xp"));
        row["member_limit"] = MemberLimit(level);
        row["level_start_xp"] = LevelStart(level);
        row["next_level_xp"] = LevelStart(level + 1);
        row["next_unlock"] = level >= 50 ? "Höchststufe erreicht" : $"Level {level + 1}: {MemberLimit(level + 1)} Mitglieder";
        var log = Db.T("guild_xp_log").Where(x => x.L("guild_id") == g.L("id")).ToList();
        row["xp_today"] = log.Where(x => x.Dt("created_at")?.Date == DateTime.UtcNow.Date).Sum(x => x.L("xp"));
        row["xp_week"] = log.Where(x => x.Dt("created_at") >= DateTime.UtcNow.AddDays(-7)).Sum(x => x.L("xp"));
        return row;
    }

    /// <summary>The guild's tasks: those seeded for it and those seeded for every guild (guild_id null), with its progress.</summary>
    internal static IEnumerable<JsonObject> GuildTasks(long guildId) => Db.T("guild_tasks")
        .Where(t => t.B("active") && (t["guild_id"] is null || t.L("guild_id") == guildId) && !(t.Dt("starts_at") > DateTime.UtcNow))
        .Select(t =>
        {
            var progress = Db.T("guild_task_progress").FirstOrDefault(p => p.L("task_id") == t.L("id") && p.L("guild_id") == guildId);
            var row = Views.Pick(t, "id", "title", "description", "metric", "target_value", "reward_xp", "reward_money", "reward_dp", "starts_at", "ends_at");
            row["guild_id"] = guildId;
            row["current_value"] = progress?.L("current_value") ?? 0;
            row["claimed"] = progress?.B("claimed") ?? false;
            return row;
        });

    private static JsonNode GetMyGuild(Caller c, JsonObject a)
    {
        var member = Membership(c.Uid);
        if (member == null) return new JsonArray();
        var row = GuildSummary(GuildOf(member));
        row["my_role"] = member.S("role");
        return row;
    }

    private static JsonNode? CreateGuild(Caller c, JsonObject a)
    {
        string name = a.S("p_name").Trim(), tag = a.S("p_tag").Trim().ToUpperInvariant();
        if (name.Length is < 3 or > 40 || tag.Length is < 2 or > 6) throw Fail("Verbandsname (3–40) oder Kürzel (2–6) ungültig.");
        if (Membership(c.Uid) != null) throw Fail("Du bist bereits in einem Verband.");
        if (Db.T("guilds").Any(g => string.Equals(g.S("name"), name, StringComparison.OrdinalIgnoreCase) || g.S("tag") == tag))
            throw Fail("Name oder Kürzel ist bereits vergeben.");
        string code;
        do code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
        while (Db.T("guilds").Any(g => g.S("invite_code") == code));
        var guild = Db.Insert("guilds", new() { ["name"] = name, ["tag"] = tag, ["invite_code"] = code, ["logo_url"] = "", ["xp"] = 0, ["treasury"] = 0, ["created_by"] = c.Uid });
        Db.Insert("guild_members", new() { ["guild_id"] = guild.L("id"), ["user_id"] = c.Uid, ["player_name"] = NameOf(c.Uid), ["role"] = "chairman", ["contribution_xp"] = 0 });
        Activity(guild.L("id"), c.Uid, "created", $"{NameOf(c.Uid)} hat den Verband gegründet.");
        return null;
    }

    private static JsonNode? JoinGuild(Caller c, JsonObject a)
    {
        string code = a.S("p_invite_code").Trim().ToUpperInvariant();
        var guild = Db.T("guilds").FirstOrDefault(g => g.S("invite_code") == code) ?? throw Fail("Einladungscode unbekannt.");
        if (Membership(c.Uid) != null) throw Fail("Du bist bereits in einem Verband.");
        if (MembersOf(guild.L("id")).Count >= MemberLimit(GuildLevel(guild.L("xp")))) throw Fail("Der Verband ist voll.");
        Db.Insert("guild_members", new() { ["guild_id"] = guild.L("id"), ["user_id"] = c.Uid, ["player_name"] = NameOf(c.Uid), ["role"] = "member", ["contribution_xp"] = 0 });
        Activity(guild.L("id"), c.Uid, "joined", $"{NameOf(c.Uid)} ist beigetreten.");
        return null;
    }

    /// <summary>A leaving chairman hands over to the member with the most contribution; the last member dissolves the guild.</summary>
    private static JsonNode? LeaveGuild(Caller c, JsonObject a)
    {
        var member = RequireMembership(c.Uid);
        long id = member.L("guild_id");
        Db.T("guild_members").Remove(member);
        var rest = MembersOf(id);
        if (rest.Count == 0)
        {
            Db.T("guilds").RemoveAll(g => g.L("id") == id);
            foreach (var table in new[] { "guild_chat", "guild_inventory", "guild_activity", "guild_xp_log", "guild_task_progress" })
                Db.T(table).RemoveAll(r => r.L("guild_id") == id);
            return null;
        }
        if (member.S("role") == "chairman") rest.OrderByDescending(m => m.L("contribution_xp")).First()["role"] = "chairman";
        Activity(id, c.Uid, "left", $"{NameOf(c.Uid)} hat den Verband verlassen.");
        return null;
    }

    private static JsonNode? SendGuildMessage(Caller c, JsonObject a)
    {
        var member = RequireMembership(c.Uid);
        string message = a.S("p_message").Trim();
        if (message.Length is 0 or > 500) throw Fail("Nachricht leer oder zu lang.");
        Db.Insert("guild_chat", new() { ["guild_id"] = member.L("guild_id"), ["user_id"] = c.Uid, ["player_name"] = NameOf(c.Uid), ["message"] = message });
        return null;
    }

    private static JsonNode? GuildDeposit(Caller c, JsonObject a)
    {
        var member = RequireMembership(c.Uid);
        decimal amount = a.D("p_amount");
        if (amount <= 0) throw Fail("Ungültiger Betrag.");
        var guild = GuildOf(member);
        guild["treasury"] = guild.D("treasury") + amount;
        Activity(guild.L("id"), c.Uid, "deposit", $"{NameOf(c.Uid)} hat {amount:0.00} € eingezahlt.", amount);
        return null;
    }

    private static JsonNode? GuildWithdraw(Caller c, JsonObject a)
    {
        var member = RequireMembership(c.Uid);
        RequireRole(member, "chairman", "treasurer");
        decimal amount = a.D("p_amount");
        var guild = GuildOf(member);
        if (amount <= 0 || amount > guild.D("treasury")) throw Fail("Ungültiger Betrag oder zu wenig in der Verbandskasse.");
        guild["treasury"] = guild.D("treasury") - amount;
        Activity(guild.L("id"), c.Uid, "withdraw", $"{NameOf(c.Uid)} hat {amount:0.00} € ausgezahlt.", amount);
        return null;
    }

    private static JsonObject OtherMember(JsonObject member, string uid) =>
        uid == member.S("user_id") ? throw Fail("Das geht nicht bei dir selbst.")
        : MembersOf(member.L("guild_id")).FirstOrDefault(m => m.S("user_id") == uid) ?? throw Fail("Mitglied nicht gefunden.");

    private static JsonNode? SetGuildRole(Caller c, JsonObject a)
    {
        var member = RequireMembership(c.Uid);
        RequireRole(member, "chairman");
        string role = a.S("p_role");
        if (!AssignableRoles.Contains(role)) throw Fail("Unbekannte Rolle: " + role);
        var target = OtherMember(member, a.S("p_user_id"));
        target["role"] = role;
        Activity(member.L("guild_id"), c.Uid, "role", $"{target.S("player_name")} ist jetzt {role}.");
        return null;
    }

    /// <summary>The chairman removes anyone else; the personnel chief removes plain members.</summary>
    private static JsonNode? RemoveGuildMember(Caller c, JsonObject a)
    {
        var member = RequireMembership(c.Uid);
        RequireRole(member, "chairman", "personnel");
        var target = OtherMember(member, a.S("p_user_id"));
        if (member.S("role") == "personnel" && target.S("role") != "member") throw Fail("Nur einfache Mitglieder können entfernt werden.");
        Db.T("guild_members").Remove(target);
        Activity(member.L("guild_id"), c.Uid, "removed", $"{target.S("player_name")} wurde entfernt.");
        return null;
    }

    /// <summary>Any member stores; chairman and warehouse keeper take out. Stock never goes below zero.</summary>
    private static JsonNode? GuildInventoryChange(Caller c, JsonObject a)
    {
        var member = RequireMembership(c.Uid);
        long delta = a.L("p_delta");
        string key = a.S("p_item_key");
        if (delta == 0 || key.Length == 0) throw Fail("Ungültige Lagerbuchung.");
        if (delta < 0) RequireRole(member, "chairman", "warehouse");
        long guildId = member.L("guild_id");
        var item = Db.T("guild_inventory").FirstOrDefault(i => i.L("guild_id") == guildId && i.S("item_key") == key);
        long quantity = (item?.L("quantity") ?? 0) + delta;
        if (quantity < 0) throw Fail("Im Verbandslager ist nicht genug Bestand vorhanden.");
        if (item == null) item = Db.Insert("guild_inventory", new() { ["guild_id"] = guildId, ["item_key"] = key, ["item_name"] = a.S("p_item_name"), ["category"] = a.S("p_category"), ["quantity"] = 0 });
        if (quantity == 0) Db.T("guild_inventory").Remove(item);
        else { item["quantity"] = quantity; item["updated_at"] = Db.Now(); }
        Activity(guildId, c.Uid, delta > 0 ? "inventory_in" : "inventory_out", $"{NameOf(c.Uid)}: {Math.Abs(delta)} × {a.S("p_item_name")} {(delta > 0 ? "eingelagert" : "entnommen")}.", Math.Abs(delta));
        return null;
    }

    /// <summary>Once per guild: XP and money to the guild, DP to the member who claims.</summary>
    private static JsonNode ClaimGuildTask(Caller c, JsonObject a)
    {
        var member = RequireMembership(c.Uid);
        var guild = GuildOf(member);
        var task = GuildTasks(guild.L("id")).FirstOrDefault(t => t.L("id") == a.L("p_task_id")) ?? throw Fail("Verbandsziel nicht gefunden.");
        if (task.B("claimed")) throw Fail("Belohnung wurde bereits abgeholt.");
        if (task.L("current_value") < task.L("target_value")) throw Fail("Das Verbandsziel ist noch nicht erreicht.");
        if (task.L("reward_dp") > 0) AddDp(c.Uid, task.L("reward_dp"));
        Progress(task.L("id"), guild.L("id"))["claimed"] = true;
        AddGuildXp(guild, c.Uid, task.L("reward_xp"));
        guild["treasury"] = guild.D("treasury") + task.D("reward_money");
        Activity(guild.L("id"), c.Uid, "task", $"Verbandsziel geschafft: {task.S("title")}", task.D("reward_money"));
        return new JsonObject { ["xp"] = task.L("reward_xp"), ["money"] = task.D("reward_money"), ["dp"] = task.L("reward_dp") };
    }

    private static JsonObject Progress(long taskId, long guildId) =>
        Db.T("guild_task_progress").FirstOrDefault(p => p.L("task_id") == taskId && p.L("guild_id") == guildId)
        ?? Db.Insert("guild_task_progress", new() { ["task_id"] = taskId, ["guild_id"] = guildId, ["current_value"] = 0, ["claimed"] = false });

    private static long MetricValue(string metric, JsonObject a) => metric switch
    {
        "visitors" => a.L("p_visitors"), "revenue" => a.L("p_revenue"), "rides" => a.L("p_rides"),
        "gastro_sales" => a.L("p_gastro_sales"), "active_seconds" => a.L("p_active_seconds"), _ => 0
    };

    /// <summary>XP = visitors/10 + revenue/500 + rides + gastro sales + one per 30 active seconds; guild tasks advance by metric.</summary>
    private static JsonNode? ReportGuildProgress(Caller c, JsonObject a)
    {
        var member = RequireMembership(c.Uid);
        var guild = GuildOf(member);
        long xp = Math.Max(0, a.L("p_visitors")) / 10 + Math.Max(0, a.L("p_revenue")) / 500 + Math.Max(0, a.L("p_rides"))
                  + Math.Max(0, a.L("p_gastro_sales")) + Math.Max(0, a.L("p_active_seconds")) / 30;
        member["contribution_xp"] = member.L("contribution_xp") + xp;
        AddGuildXp(guild, c.Uid, xp);
        foreach (var task in GuildTasks(guild.L("id")).Where(t => !t.B("claimed") && !(t.Dt("ends_at") < DateTime.UtcNow)))
        {
            long value = task.S("metric") == "xp" ? xp : Math.Max(0, MetricValue(task.S("metric"), a));
            if (value > 0) { var p = Progress(task.L("id"), guild.L("id")); p["current_value"] = p.L("current_value") + value; }
        }
        return null;
    }

    // ---- community tasks (shared by the guild page and the progression tasks) --------------------------------

    internal static IEnumerable<JsonObject> RunningCommunityTasks() => Db.T("community_tasks")
        .Where(t => t.B("active") && !(t.Dt("starts_at") > DateTime.UtcNow) && !(t.Dt("ends_at") < DateTime.UtcNow));

    /// <summary>A community task with the sum of all contributions and the caller's own share and claims.</summary>
    internal static JsonObject CommunityTaskRow(JsonObject t, string uid)
    {
        var row = (JsonObject)t.DeepClone();
        var contributions = Db.T("community_task_contributions").Where(x => x.L("task_id") == t.L("id")).ToList();
        row["current_value"] = contributions.Sum(x => x.L("amount"));
        row["own_contribution"] = contributions.Where(x => x.S("user_id") == uid).Sum(x => x.L("amount"));
        row["claimed"] = Db.T("community_task_claims").Any(x => x.L("task_id") == t.L("id") && x.S("user_id") == uid);
        foreach (int m in new[] { 25, 50, 75, 100 })
            row["claimed_" + m] = Db.T("progression_milestone_claims").Any(x => x.L("task_id") == t.L("id") && x.S("user_id") == uid && x.L("milestone") == m);
        return row;
    }

    private static JsonNode? ReportCommunityProgress(Caller c, JsonObject a)
    {
        foreach (var task in RunningCommunityTasks())
        {
            long value = Math.Max(0, MetricValue(task.S("metric"), a));
            if (value == 0) continue;
            var own = Db.T("community_task_contributions").FirstOrDefault(x => x.L("task_id") == task.L("id") && x.S("user_id") == c.Uid)
                ?? Db.Insert("community_task_contributions", new() { ["task_id"] = task.L("id"), ["user_id"] = c.Uid, ["amount"] = 0 });
            own["amount"] = own.L("amount") + value;
            own["updated_at"] = Db.Now();
        }
        return null;
    }

    private static JsonObject CompletedCommunityTask(Caller c, long taskId, int percent)
    {
        var task = Db.T("community_tasks").FirstOrDefault(t => t.L("id") == taskId && t.B("active")) ?? throw Fail("Gemeinschaftsziel nicht gefunden.");
        var row = CommunityTaskRow(task, c.Uid);
        if (row.L("current_value") * 100 < row.L("target_value") * percent) throw Fail("Das Gemeinschaftsziel ist noch nicht erreicht.");
        return row;
    }

    /// <summary>Once per player: DP on the company row, the money goes back to the client, which credits it.</summary>
    private static JsonNode ClaimCommunityTask(Caller c, JsonObject a)
    {
        var task = CompletedCommunityTask(c, a.L("p_task_id"), 100);
        if (task.B("claimed")) throw Fail("Belohnung wurde bereits abgeholt.");
        if (task.L("reward_dp") > 0) AddDp(c.Uid, task.L("reward_dp"));
        Db.Insert("community_task_claims", new() { ["task_id"] = task.L("id"), ["user_id"] = c.Uid });
        return new JsonObject { ["dp"] = task.L("reward_dp"), ["money"] = task.D("reward_money") };
    }

    private static JsonNode GetProgressionTasks(Caller c, JsonObject a) =>
        new JsonArray(RunningCommunityTasks().Select(t => (JsonNode)Views.Pick(CommunityTaskRow(t, c.Uid), "id", "title", "description", "metric",
            "target_value", "current_value", "reward_xp", "reward_dp", "active", "own_contribution", "claimed_25", "claimed_50", "claimed_75", "claimed_100")).ToArray());

    /// <summary>Each of the four milestones pays a quarter of the task's XP and DP (the 100 % one the remainder).</summary>
    private static JsonNode ClaimMilestone(Caller c, JsonObject a)
    {
        int milestone = (int)a.L("p_milestone");
        if (milestone is not (25 or 50 or 75 or 100)) throw Fail("Ungültiger Meilenstein.");
        var task = CompletedCommunityTask(c, a.L("p_task_id"), milestone);
        if (task.B("claimed_" + milestone)) throw Fail("Meilenstein wurde bereits abgeholt.");
        long Share(long total) => milestone == 100 ? total - 3 * (total / 4) : total / 4;
        long xp = Share(task.L("reward_xp")), dp = Share(task.L("reward_dp"));
        if (dp > 0) AddDp(c.Uid, dp);
        Db.Insert("progression_milestone_claims", new() { ["task_id"] = task.L("id"), ["user_id"] = c.Uid, ["milestone"] = milestone });
        return new JsonArray(new JsonObject { ["xp"] = xp, ["dp"] = dp, ["milestone"] = milestone });
    }
}
