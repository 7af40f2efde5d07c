/*
 * Keeps a locally cached list of active auctions in step with a REST backend, and lets the player
 * put owned rides up for auction and bid on auctions. The public entry points validate
 * synchronously and then start one background operation through RunAsync. RunAsync sets the shared
 * busy flag and the status text, so a new create, bid or refresh is refused or deferred while one
 * is running. Background code reaches the server through SendAsync, with credentials reread by
 * LoadConnection on each operation. Any change to game state (ownership, money, HUD) is queued
 * onto MainThreadActions and executed by Update, which must be called every frame. Each refresh
 * reloads the list, asks the server to settle expired auctions, then applies unclaimed ownership
 * and payout claims.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using UnityEngine;
using JalsaVel.UI;

namespace JalsaVel.Core;

internal static class AuctionManager
{
    /// <summary>
    /// A single shared client. The 20-second timeout turns a hung request into an exception, so
    /// RunAsync still clears busy.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Guards entries and status. busy is volatile and read without this lock.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Work posted by background continuations that must touch game state. Drained by Update on the
    /// main thread.
    /// </summary>
    private static readonly ConcurrentQueue<Action> MainThreadActions = new();
    /// <summary>
    /// Replaced wholesale on refresh and never mutated in place, so a reader holding Sync always
    /// sees one complete result.
    /// </summary>
    private static List<AuctionEntry> entries = new();
    private static string status = "Noch nicht geladen";
    private static volatile bool busy;
    /// <summary>
    /// Compared against unscaled time, so pausing or time scaling does not delay polling.
    /// </summary>
    private static float nextRefresh;

    internal static bool IsBusy => busy;
    internal static string Status { get { lock (Sync) return status; } }

    internal static IReadOnlyList<AuctionEntry> GetEntries()
    {
        // Returns a copy, so callers can iterate while a refresh swaps the list.
        lock (Sync) return entries.ToArray();
    }

    internal static bool HasActiveAuctionForRide(string rideName)
    {
        if (string.IsNullOrWhiteSpace(rideName)) return false;
        lock (Sync)
        {
            // Both names are trimmed and compared ignoring case. An entry past EndsAt does not
            // count here, even if the last refresh still listed it.
            return entries.Exists(a =>
                a.IsActive && string.Equals(a.ItemName?.Trim(), rideName.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }

    internal static void Initialize()
    {
        // First poll about 4 s after this call. Before Initialize, nextRefresh is 0, so the first
        // Update polls at once.
        nextRefresh = Time.unscaledTime + 4f;
    }

    internal static void Update()
    {
        // At most 64 queued actions run per frame; any remainder waits for the next frame. An
        // exception is logged and does not stop the loop.
        for (int i = 0; i < 64; i++)
        {
            if (!MainThreadActions.TryDequeue(out var action)) break;
            try { action(); }
            catch (Exception ex) { ModLog.Error("[Auktion/MainThread] " + ex); }
        }
        // While busy, nextRefresh is not advanced, so the poll fires on the first frame after the
        // running operation ends.
        if (!busy && Time.unscaledTime >= nextRefresh)
        {
            nextRefresh = Time.unscaledTime + 20f;
            RequestRefresh();
        }
    }

    private static Task RunOnMainThreadAsync(Action action)
    {
        // RunContinuationsAsynchronously stops the awaiting background code from resuming inline
        // inside the Update drain loop on the main thread.
        TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        MainThreadActions.Enqueue(() =>
        {
            try
            {
                action();
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                // The exception surfaces in the awaiting background task, which ends RunAsync with
                // an error status.
                completion.TrySetException(ex);
            }
        });
        return completion.Task;
    }

    internal static void RequestRefresh()
    {
        // Fire-and-forget is acceptable here because RunAsync catches every exception itself.
        if (!busy) _ = RunAsync(RefreshAsync, "Auktionen werden geladen …");
    }

    internal static bool CreateRideAuction(string rideName, decimal startPrice, decimal reservePrice, int hours, out string error)
    {
        error = string.Empty;
        if (busy) { error = "Auktionsdienst ist beschäftigt."; return false; }
        if (OnlineManager.AuctionsBlocked) { error = "Auktionen sind während der Online-Wartung gesperrt."; return false; }
        if (string.IsNullOrWhiteSpace(rideName) || !RideOwnershipManager.IsOwned(rideName))
        {
            error = "Das Fahrgeschäft gehört dir nicht.";
            return false;
        }
        if (HasActiveAuctionForRide(rideName))
        {
            error = rideName + " ist bereits in einer aktiven Auktion.";
            return false;
        }
        // Example: a start of 0.004 rounds to 0.00 and is raised to 1; a reserve of 0.5 is then
        // lifted to that start of 1.
        startPrice = Math.Max(1m, Math.Round(startPrice, 2));
        reservePrice = Math.Max(startPrice, Math.Round(reservePrice, 2));
        // Duration is limited to 1 to 168 hours: 0 becomes 1 and 500 becomes 168.
        hours = Math.Clamp(hours, 1, 168);
        // True means only that the work was queued. The server's outcome appears later in Status.
        _ = RunAsync(() => CreateAsync(rideName, startPrice, reservePrice, hours), "Auktion wird erstellt …");
        return true;
    }

    internal static bool PlaceBid(AuctionEntry auction, decimal amount, out string error)
    {
        error = string.Empty;
        if (auction == null || !auction.IsActive) { error = "Diese Auktion ist nicht mehr aktiv."; return false; }
        if (busy) { error = "Auktionsdienst ist beschäftigt."; return false; }
        if (OnlineManager.AuctionsBlocked) { error = "Auktionen sind während der Online-Wartung gesperrt."; return false; }
        amount = Math.Round(amount, 2);
        // The amount is rounded to cents before comparing. With a current bid of 10.00, an offer
        // of 10.004 becomes 10.00 and is rejected.
        if (amount <= auction.CurrentBid) { error = "Das Gebot muss höher sein als das aktuelle Gebot."; return false; }
        // Only the raise over the current bid is charged locally: bidding 15 on 10 takes 5.
        // BidAsync refunds this amount if the server refuses.
        if (!MoneyManager.TryPay(amount - auction.CurrentBid, "Gebot auf " + auction.ItemName))
        {
            error = "Nicht genug Geld.";
            return false;
        }
        _ = RunAsync(() => BidAsync(auction.Id, amount, amount - auction.CurrentBid), "Gebot wird abgegeben …");
        return true;
    }

    /// <summary>
    /// busy is set before the first await, so it is already true when the caller's Create/Bid call
    /// returns.
    /// </summary>
    private static async Task RunAsync(Func<Task> action, string pending)
    {
        busy = true;
        lock (Sync) status = pending;
        try
        {
            await action();
            lock (Sync) status = "Online";
        }
        catch (Exception ex)
        {
            lock (Sync) status = "Fehler: " + ex.Message;
            ModLog.Warning("[Auktion] " + ex);
        }
        finally { busy = false; }
    }

    private static async Task RefreshAsync()
    {
        var (cfg, ses) = LoadConnection();
        // Only active auctions, soonest ending first, at most 30.
        var path = "/rest/v1/auctions?select=id,seller_user_id,seller_name,item_name,current_bid,reserve_price,highest_bidder_user_id,highest_bidder_name,ends_at,status" +
                   "&status=eq.active&order=ends_at.asc&limit=30";
        string json = await SendAsync(cfg, ses, HttpMethod.Get, path);
        // A JSON body of null yields an empty list instead of throwing.
        List<AuctionEntry> parsed = JsonSerializer.Deserialize<List<AuctionEntry>>(json, JsonOptions) ?? new();
        lock (Sync) entries = parsed;
        // The fresh list is already stored. A failure in settlement or claims still throws, and
        // the status shows an error.
        await SettleExpiredAsync(cfg, ses);
        await ProcessOwnershipClaimsAsync(cfg, ses);
    }

    private static async Task CreateAsync(string rideName, decimal startPrice, decimal reservePrice, int hours)
    {
        var (cfg, ses) = LoadConnection();
        // current_bid starts at the start price, so the first bid must exceed it. ends_at is
        // written as round-trip UTC text.
        var payload = new
        {
            seller_user_id = ses.UserId,
            seller_name = cfg.PlayerName,
            item_name = rideName,
            start_price = startPrice,
            reserve_price = reservePrice,
            current_bid = startPrice,
            ends_at = DateTime.UtcNow.AddHours(hours).ToString("O", CultureInfo.InvariantCulture),
            status = "active"
        };
        // Duplicate-auction rejections are recognised only by markers in the exception text from
        // SendAsync, and are rethrown as a readable message.
        try
        {
            await SendAsync(cfg, ses, HttpMethod.Post, "/rest/v1/auctions", payload, "return=minimal").ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
            when (ex.Message.Contains("auctions_one_active_per_item", StringComparison.OrdinalIgnoreCase)
                  || ex.Message.Contains("23505", StringComparison.OrdinalIgnoreCase)
                  || ex.Message.Contains("duplicate key", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(rideName + " ist bereits in einer aktiven Auktion.");
        }
        // The ride leaves local ownership only after the server has accepted the auction.
        await RunOnMainThreadAsync(() => RideOwnershipManager.SetAuctionOwnership(rideName, false)).ConfigureAwait(false);
        await RefreshAsync().ConfigureAwait(false);
    }

    private static async Task BidAsync(long auctionId, decimal amount, decimal raise)
    {
        var (cfg, ses) = LoadConnection();
        // Keys are the parameter names of the server-side bid function.
        var payload = new Dictionary<string, object?>
        {
            ["p_auction_id"] = auctionId,
            ["p_bid"] = amount,
            ["p_bidder_name"] = cfg.PlayerName
        };
        try
        {
            await SendAsync(cfg, ses, HttpMethod.Post, "/rest/v1/rpc/place_auction_bid", payload, "return=minimal").ConfigureAwait(false);
        }
        catch
        {
            // Any failure, including a timeout, refunds the raise charged in PlaceBid before
            // rethrowing. RunAsync then reports the error.
            await RunOnMainThreadAsync(() => MoneyManager.AddMoney(raise, "Auktion", "Gebot abgelehnt", "BidAsync")).ConfigureAwait(false);
            throw;
        }
        await RunOnMainThreadAsync(OnlineManager.NotifyBalanceChanged).ConfigureAwait(false);
        await RefreshAsync().ConfigureAwait(false);
    }

    private static async Task SettleExpiredAsync(Config cfg, Session ses)
    {
        // The settlement function is called with an empty JSON object as its body.
        await SendAsync(cfg, ses, HttpMethod.Post, "/rest/v1/rpc/settle_expired_auctions", new Dictionary<string, object?>(), "return=minimal");
    }

    private static async Task ProcessOwnershipClaimsAsync(Config cfg, Session ses)
    {
        // Claims not yet marked as claimed, oldest first.
        string json = await SendAsync(
            cfg,
            ses,
            HttpMethod.Get,
            "/rest/v1/auction_claims?select=id,item_name,action,money_amount&claimed_at=is.null&order=id.asc");
        List<OwnershipClaim> claims = JsonSerializer.Deserialize<List<OwnershipClaim>>(json, JsonOptions) ?? new();
        foreach (OwnershipClaim claim in claims)
        {
            // Both "acquire" and "return" give the item back to this player. Any other action
            // removes it.
            bool acquire = string.Equals(claim.Action, "acquire", StringComparison.OrdinalIgnoreCase)
                || string.Equals(claim.Action, "return", StringComparison.OrdinalIgnoreCase);
            // The claim is marked first, so a failed mark leaves it for the next refresh unpaid.
            // Ownership, payout and message are then applied on the main thread and awaited.
            await SendAsync(
                    cfg,
                    ses,
                    new HttpMethod("PATCH"),
                    $"/rest/v1/auction_claims?id=eq.{claim.Id}",
                    new { claimed_at = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) },
                    "return=minimal")
                .ConfigureAwait(false);
            // Awaited for each claim, so one claim is fully applied before the next is marked.
            await RunOnMainThreadAsync(() =>
            {
                RideOwnershipManager.SetAuctionOwnership(claim.ItemName, acquire);
                // A claim with zero or a negative amount pays nothing out.
                if (claim.MoneyAmount > 0m)
                    MoneyManager.AddMoney(claim.MoneyAmount, "Auktion", "Auszahlung", "ProcessOwnershipClaimsAsync");
                Hud.ShowMessage(
                    acquire
                        ? $"Auktion abgeschlossen: {claim.ItemName} gehört jetzt dir"
                        : $"Auktion abgeschlossen: {claim.ItemName} übertragen",
                    6f);
            }).ConfigureAwait(false);
        }
        // One balance notification for the whole batch.
        if (claims.Count > 0)
            await RunOnMainThreadAsync(OnlineManager.NotifyBalanceChanged).ConfigureAwait(false);
    }

    /// <summary>
    /// Both files are read from disk on every operation, so edits take effect without a restart.
    /// Missing fields throw, and RunAsync reports that as a connection error.
    /// </summary>
    private static (Config config, Session session) LoadConnection()
    {
        var cfg = JsonFile.LoadOrCreate(ModPaths.OnlineConfigFile, () => new Config());
        var ses = JsonFile.LoadOrCreate(ModPaths.OnlineSessionFile, () => new Session());
        if (!cfg.Enabled || string.IsNullOrWhiteSpace(cfg.SupabaseUrl) || string.IsNullOrWhiteSpace(cfg.PublishableKey) ||
            string.IsNullOrWhiteSpace(ses.AccessToken) || string.IsNullOrWhiteSpace(ses.UserId))
            throw new InvalidOperationException("Online-Profil ist nicht verbunden.");
        return (cfg, ses);
    }

    private static async Task<string> SendAsync(Config cfg, Session ses, HttpMethod method, string path, object? payload = null, string? prefer = null)
    {
        // The trailing slash is trimmed, so each path starting with "/" joins cleanly.
        using var request = new HttpRequestMessage(method, cfg.SupabaseUrl.TrimEnd('/') + path);
        request.Headers.TryAddWithoutValidation("apikey", cfg.PublishableKey);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ses.AccessToken);
        // "return=minimal" is sent on writes whose response body is not needed.
        if (!string.IsNullOrWhiteSpace(prefer)) request.Headers.TryAddWithoutValidation("Prefer", prefer);
        if (payload != null)
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        // A non-success status throws with the status code and body text. CreateAsync's duplicate
        // check matches on this text.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Supabase {response.StatusCode}: {body}");
        return body;
    }

    /// <summary>
    /// One row of the auctions table, mapped from snake_case columns.
    /// </summary>
    internal sealed class AuctionEntry
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("seller_user_id")] public string SellerUserId { get; set; } = string.Empty;
        [JsonPropertyName("seller_name")] public string SellerName { get; set; } = string.Empty;
        [JsonPropertyName("item_name")] public string ItemName { get; set; } = string.Empty;
        [JsonPropertyName("current_bid")] public decimal CurrentBid { get; set; }
        [JsonPropertyName("reserve_price")] public decimal ReservePrice { get; set; }
        [JsonPropertyName("highest_bidder_user_id")] public string HighestBidderUserId { get; set; } = string.Empty;
        [JsonPropertyName("highest_bidder_name")] public string HighestBidderName { get; set; } = string.Empty;
        [JsonPropertyName("ends_at")] public DateTime EndsAt { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = "active";
        /// <summary>
        /// An entry is active only if its status is "active" and its end time is still in the
        /// future.
        /// </summary>
        internal bool IsActive => string.Equals(Status, "active", StringComparison.OrdinalIgnoreCase) && EndsAt.ToUniversalTime() > DateTime.UtcNow;
    }

    /// <summary>
    /// Online settings from the config file. Enabled false makes LoadConnection refuse every
    /// operation.
    /// </summary>
    private sealed class Config
    {
        public bool Enabled { get; set; }
        public string SupabaseUrl { get; set; } = string.Empty;
        public string PublishableKey { get; set; } = string.Empty;
        public string PlayerName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Token and user id sent with each request and used as the seller id.
    /// </summary>
    private sealed class Session
    {
        public string AccessToken { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
    }

    /// <summary>
    /// A pending ownership or payout transfer for this player, produced by server-side settlement.
    /// </summary>
    private sealed class OwnershipClaim
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("item_name")] public string ItemName { get; set; } = string.Empty;
        [JsonPropertyName("action")] public string Action { get; set; } = string.Empty;
        [JsonPropertyName("money_amount")] public decimal MoneyAmount { get; set; }
    }
}
