/*
 * Calls OnlineManager directly in the test process instead of through a game run. Each test makes
 * a fresh account with SignUp, writes a config and a session into an InGameDir, and calls
 * Initialize through Connect. Disconnect always runs in finally to restore a disabled config,
 * because OnlineManager's state is static and outlives the test. The tests cover the token refresh
 * on a refused call, an account block set by the administrator, and maintenance with its end time.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalsaVel.Core;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>The rules the online jobs rest on, in the mod's OnlineManager against the backend stand-in.</summary>
[Collection("InProcess")]
public sealed class OnlineRuleTests(Backend backend) : IClassFixture<Backend>
{
    [Fact]
    public async Task A401RefreshesTheSessionOnceAndRetriesTheCall()
    {
        using var dir = new InGameDir();
        var (uid, refresh) = SignUp();
        // The access token is invalid but not expired, so only the server's 401 can trigger the
        // refresh, and the retried call must then succeed.
        Connect(dir, new { AccessToken = "revoked", RefreshToken = refresh, UserId = uid, ExpiresAtUtc = DateTime.UtcNow.AddHours(1) });
        try
        {
            Assert.StartsWith("[", await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/news?select=title&limit=1"));

            // The session file has been rewritten with a new access token and a new refresh token
            // for the same user.
            var session = JsonNode.Parse(File.ReadAllText(ModPaths.OnlineSessionFile))!;
            Assert.NotEqual("revoked", session["AccessToken"]!.GetValue<string>());
            Assert.NotEqual(refresh, session["RefreshToken"]!.GetValue<string>());
            Assert.Equal(uid, session["UserId"]!.GetValue<string>());
        }
        finally { Disconnect(); }
    }

    [Fact]
    public async Task ABlockedAccountRefusesOnlineCallsUntilTheAdministratorUnblocksIt()
    {
        using var dir = new InGameDir();
        var (uid, refresh) = SignUp();
        // The block row exists before Initialize, so the first notice refresh already sees it.
        backend.Insert("player_admin_controls", new { user_id = uid, online_blocked = true, online_reason = "Spam im Chat" });
        Connect(dir, new { RefreshToken = refresh, UserId = uid });
        try
        {
            // RefreshAdminNoticeAsync is private, so RefreshAdminNotice invokes it by reflection
            // to load the block flag and reason.
            await RefreshAdminNotice();
            Assert.True(OnlineManager.OnlineBlocked);
            Assert.Equal("Spam im Chat", OnlineManager.OnlineBlockedReason);
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/news?select=title"));
            Assert.Contains("Online-Zugriff gesperrt", refused.Message);
            var ran = false;
            // For a blocked account the operation is refused outright: the delegate never runs.
            OnlineManager.RunOnlineOperation(() => { ran = true; return Task.CompletedTask; }, "Test", silent: true);
            Assert.False(ran);

            // Clearing the flag on the backend takes effect only after the next notice refresh.
            backend.Call(HttpMethod.Patch, "/rest/v1/player_admin_controls?user_id=eq." + uid, new { online_blocked = false }, "return=minimal");
            await RefreshAdminNotice();
            Assert.False(OnlineManager.OnlineBlocked);
            Assert.StartsWith("[", await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/news?select=title"));
        }
        finally { Disconnect(); }
    }

    [Fact]
    public void MaintenanceWithoutBlockFlagsBlocksEverythingAndEndsAtItsEndTime()
    {
        using var dir = new InGameDir();
        var (uid, refresh) = SignUp();
        // No block flags are given, and the manager treats that as blocking economy, chat,
        // auctions and friends alike.
        backend.Insert("service_maintenance", new { id = 1, enabled = true, message = "Datenbank-Update" });
        Connect(dir, new { RefreshToken = refresh, UserId = uid });
        try
        {
            Refresh();
            Assert.True(OnlineManager.MaintenanceActive);
            Assert.Equal("Datenbank-Update", OnlineManager.MaintenanceMessage);
            Assert.True(OnlineManager.EconomyBlocked && OnlineManager.ChatBlocked && OnlineManager.AuctionsBlocked && OnlineManager.FriendsBlocked);

            // An end time in the past ends the maintenance on the next refresh, even though
            // enabled stays true.
            backend.Call(HttpMethod.Patch, "/rest/v1/service_maintenance?id=eq.1", new { ends_at = DateTime.UtcNow.AddMinutes(-1) }, "return=minimal");
            Refresh();
            Assert.False(OnlineManager.MaintenanceActive);
            Assert.False(OnlineManager.EconomyBlocked);
        }
        finally { Disconnect(); }
    }

    private (string Uid, string Refresh) SignUp() => SignUp(backend);

    /// <summary>An anonymous account made on the backend, as an earlier run of the mod would have left it.</summary>
    internal static (string Uid, string Refresh) SignUp(Backend backend)
    {
        using var http = new HttpClient();
        // An empty JSON body asks for an anonymous account; the apikey header matches the
        // PublishableKey that Connect writes.
        using var request = new HttpRequestMessage(HttpMethod.Post, backend.Url + "/auth/v1/signup") { Content = JsonContent.Create(new { }) };
        request.Headers.Add("apikey", "test-key");
        // Blocks on the asynchronous read because the method itself is synchronous.
        var auth = JsonNode.Parse(http.Send(request).Content.ReadAsStringAsync().Result)!;
        return (auth["user"]!["id"]!.GetValue<string>(), auth["refresh_token"]!.GetValue<string>());
    }

    private void Connect(InGameDir dir, object session)
    {
        // Config and session must be on disk before Initialize, which reads them.
        File.WriteAllText(dir.UserData("online_config.json"), JsonSerializer.Serialize(new { Enabled = true, SupabaseUrl = backend.Url, PublishableKey = "test-key", PlayerName = "Max", ParkName = "Testpark", ProfileLocked = true }));
        File.WriteAllText(dir.UserData("online_session.json"), JsonSerializer.Serialize(session));
        OnlineManager.Initialize();
    }

    /// <summary>Leaves the OnlineManager switched off, as the other in-process tests expect it.</summary>
    private static void Disconnect()
    {
        // Overwrites the config at the path the manager reads, then reinitialises so that it picks
        // up the disabled state.
        File.WriteAllText(ModPaths.OnlineConfigFile, """{"Enabled":false}""");
        OnlineManager.Initialize();
    }

    private static Task RefreshAdminNotice() =>
        (Task)typeof(OnlineManager).GetMethod("RefreshAdminNoticeAsync", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

    private static void Refresh()
    {
        // Polls every 10 ms for up to 20 s until no operation is running or queued, then requires
        // the status Online, so a failed refresh fails the test.
        OnlineManager.RequestRefresh();
        var until = DateTime.UtcNow.AddSeconds(20);
        while ((OnlineManager.IsBusy || OnlineManager.QueuedOperationCount > 0) && DateTime.UtcNow < until) Thread.Sleep(10);
        Assert.Equal("Online", OnlineManager.Status);
    }
}
