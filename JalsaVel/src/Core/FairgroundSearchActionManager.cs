/*
 * Runs a server-driven search round in which the player collects hidden "GalriniaVape" finds for
 * money. On a timer it loads active search points, the newest active campaign and the player's own
 * claims over REST. It then places copies of a scene object named "SvenVape" at the unclaimed find
 * positions of the current scene. Update paces the refreshes, rebuilds markers when the loaded
 * state changes, tracks the nearest unclaimed marker and sends a claim on E; DrawGui shows the
 * round banner and the collect prompt. Admin methods post RPC calls and then reload, and all of
 * them share the class's static state.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using JalsaVel.Patches;
using JalsaVel.UI;

namespace JalsaVel.Core;

/// <summary>
/// All state is static and shared by Update, DrawGui and the async continuations started through
/// OnlineManager.RunOnlineOperation.
/// </summary>
internal static class FairgroundSearchActionManager
{
    /// <summary>
    /// One row of the points table; Scene is compared ordinally with currentScene, and X/Y/Z are
    /// the world position a marker is placed at (0.12 higher).
    /// </summary>
    internal sealed class SearchPoint
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("scene")] public string Scene { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("x")] public float X { get; set; }
        [JsonPropertyName("y")] public float Y { get; set; }
        [JsonPropertyName("z")] public float Z { get; set; }
        [JsonPropertyName("active")] public bool Active { get; set; }
    }

    /// <summary>
    /// The single newest active campaign; Finds says which point ids belong to the round and what
    /// each pays, and its count is TotalChecks.
    /// </summary>
    internal sealed class Campaign
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("scene")] public string Scene { get; set; } = "";
        [JsonPropertyName("active")] public bool Active { get; set; }
        [JsonPropertyName("completion_bonus")] public decimal CompletionBonus { get; set; }
        [JsonPropertyName("finds")] public List<CampaignFind> Finds { get; set; } = new();
    }

    /// <summary>
    /// Links a point id to the reward shown in the collect prompt for that find.
    /// </summary>
    internal sealed class CampaignFind
    {
        [JsonPropertyName("point_id")] public long PointId { get; set; }
        [JsonPropertyName("reward")] public decimal Reward { get; set; }
    }

    /// <summary>
    /// First row of the claim RPC response; Completed with a positive CompletionBonus triggers a
    /// second payout.
    /// </summary>
    private sealed class ClaimResult
    {
        [JsonPropertyName("reward")] public decimal Reward { get; set; }
        [JsonPropertyName("completed")] public bool Completed { get; set; }
        [JsonPropertyName("completion_bonus")] public decimal CompletionBonus { get; set; }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Live marker clones keyed by point id; entries can be destroyed Unity objects, which compare
    /// equal to null, so readers check for null.
    /// </summary>
    private static readonly Dictionary<long, GameObject> markers = new();
    private static readonly List<SearchPoint> points = new();
    /// <summary>
    /// Point ids the local player has claimed in the current campaign; replaced wholesale on each
    /// refresh and extended after a successful claim.
    /// </summary>
    private static readonly HashSet<long> claimed = new();
    private static Campaign? campaign;
    private static string currentScene = "";
    /// <summary>
    /// Guard that allows only one refresh request in flight; refreshQueuedUtc feeds the 6 s
    /// watchdog in Update and lastRefreshUtc the refresh interval.
    /// </summary>
    private static bool refreshQueued;
    private static DateTime refreshQueuedUtc = DateTime.MinValue;
    private static DateTime lastRefreshUtc = DateTime.MinValue;
    private static float nextMarkerRefresh;
    private static float nextCollectInput;
    private static float nearbyDistance = float.MaxValue;
    private static long nearbyPointId;
    private static bool hasSuccessfulRefresh;
    /// <summary>
    /// Set when the loaded state changes, a claim succeeds or the scene changes; Update consumes it
    /// by destroying and recreating all markers.
    /// </summary>
    private static bool markerRebuildQueued;
    /// <summary>
    /// Cached template for marker clones; cleared on scene change and looked up again at most every
    /// 15 s.
    /// </summary>
    private static GameObject? svenVapeSource;
    /// <summary>
    /// Last signature from BuildMarkerStateSignature; a differing signature after a refresh queues
    /// a marker rebuild.
    /// </summary>
    private static string markerStateSignature = "";
    private static decimal collectedMoney;
    private const float EventAnnouncementSeconds = 6f;
    /// <summary>
    /// Campaign id the banner was last shown for; starting at 0 means the first loaded campaign
    /// always gets a banner.
    /// </summary>
    private static long announcedCampaignId;
    private static float announcementUntil;
    private static float nextSourceLookup;
    private static string adminStatus = "Bereit.";
    /// <summary>
    /// Both flags are written by SendOwnerRoundActionAsync and read by Update and the owner
    /// methods, so they are volatile.
    /// </summary>
    private static volatile bool ownerRoundActionPending;
    private static volatile bool ownerRefreshRequested;
    internal static bool OwnerRoundActionPending => ownerRoundActionPending;

    /// <summary>
    /// Builds a new filtered list on every access, so callers get a snapshot; its count drives the
    /// point naming and the minimum of 3 points for starting a round.
    /// </summary>
    internal static IReadOnlyList<SearchPoint> PointsForCurrentScene =>
        points.Where(x => x.Active && string.Equals(x.Scene, currentScene, StringComparison.Ordinal)).ToList();
    /// <summary>
    /// A campaign for another scene counts as inactive here, so its markers and prompts stay hidden
    /// even though it is loaded.
    /// </summary>
    internal static bool Active =>
        campaign != null && campaign.Active && string.Equals(campaign.Scene, currentScene, StringComparison.Ordinal);
    internal static int TotalChecks => campaign?.Finds?.Count ?? 0;
    internal static int FoundChecks => claimed.Count;
    internal static decimal CollectedMoney => collectedMoney;
    internal static decimal CompletionBonus => campaign?.CompletionBonus ?? 0m;
    internal static string CurrentScene => currentScene;
    internal static long CampaignId => campaign?.Id ?? 0;
    internal static string AdminStatus => adminStatus;
    internal static int DebugMarkerCount => markers.Values.Count(x => x != null);
    internal static int DebugRendererCount => markers.Values.Where(x => x != null)
        .Sum(x => x!.GetComponentsInChildren<Renderer>(true).Count(r => r != null && r.enabled));
    internal static string DebugMarkerSource => svenVapeSource != null
        ? "SvenVape gefunden" : "SvenVape noch nicht gefunden";

    /// <summary>
    /// Sorts every live marker by distance to the player; claimed markers drop out once a rebuild
    /// has destroyed them.
    /// </summary>
    internal static string DebugNearestMarker
    {
        get
        {
            Vector3? player = GetPlayerPosition();
            if (player == null) return "Spielerposition nicht gefunden";
            var byDistance = markers
                .Where(x => x.Value != null)
                .Select(x => new { Id = x.Key, Pos = x.Value!.transform.position, Distance = Vector3.Distance(player.Value, x.Value.transform.position) })
                .OrderBy(x => x.Distance)
                .ToList();
            if (byDistance.Count == 0) return "kein Marker erzeugt";
            var nearest = byDistance[0];
            return $"#{nearest.Id} · {nearest.Distance:0.0} m · X {nearest.Pos.x:0.0} Y {nearest.Pos.y:0.0} Z {nearest.Pos.z:0.0}";
        }
    }

    /// <summary>
    /// Clears the refresh guard and success flag first, so the forced refresh is not blocked and
    /// the 3 s start-up interval applies.
    /// </summary>
    internal static void Load()
    {
        refreshQueued = false;
        refreshQueuedUtc = DateTime.MinValue;
        hasSuccessfulRefresh = false;
        lastRefreshUtc = DateTime.MinValue;
        QueueRefresh(true);
    }

    /// <summary>
    /// Clearing markerStateSignature makes the next refresh always queue a rebuild, and
    /// markerRebuildQueued removes the old scene's markers at the next Update; markers are
    /// refreshed after a 1 s delay.
    /// </summary>
    internal static void OnSceneLoaded(string? sceneName)
    {
        currentScene = sceneName ?? "";
        nearbyPointId = 0;
        svenVapeSource = null;
        nextSourceLookup = 0f;
        markerStateSignature = "";
        refreshQueued = false;
        refreshQueuedUtc = DateTime.MinValue;
        hasSuccessfulRefresh = false;
        lastRefreshUtc = DateTime.MinValue;
        markerRebuildQueued = true;
        QueueRefresh(true);
        nextMarkerRefresh = Time.unscaledTime + 1f;
    }

    internal static void Update()
    {
        // An owner refresh waits until no refresh is in flight; the request flag is only cleared
        // when a refresh is actually queued.
        if (ownerRefreshRequested && !refreshQueued)
        {
            ownerRefreshRequested = false;
            QueueRefresh(true);
        }
        // Ein hängender Refresh darf die Live-Synchronisation nicht dauerhaft blockieren.
        if (refreshQueued && refreshQueuedUtc != DateTime.MinValue &&
            (DateTime.UtcNow - refreshQueuedUtc).TotalSeconds >= 6d)
        {
            // Dropping the guard lets the interval check below queue a new refresh; the older
            // operation's finally block still resets the same flags when it ends.
            refreshQueued = false;
            refreshQueuedUtc = DateTime.MinValue;
            ModLog.Debug("[Suchaktion] Online-Refresh wurde verdrängt – automatischer Neuversuch.");
        }
        // Vor dem ersten erfolgreichen Load wird schneller nachgeladen.
        double refreshSeconds = hasSuccessfulRefresh ? 15 : 3;
        if (OnlineManager.IsConfigured && !refreshQueued &&
            (DateTime.UtcNow - lastRefreshUtc).TotalSeconds >= refreshSeconds)
            QueueRefresh(true);

        // A rebuild destroys every marker and recreates only unclaimed ones, which is how a
        // claimed find disappears.
        if (markerRebuildQueued)
        {
            markerRebuildQueued = false;
            DestroyMarkers();
            if (Active) EnsureMarkers();
        }

        // Without an active campaign in this scene, proximity is cleared, leftover markers are
        // destroyed and input handling is skipped.
        if (!Active) { nearbyPointId = 0; if (markers.Count > 0) DestroyMarkers(); return; }

        if (Time.unscaledTime >= nextMarkerRefresh)
        {
            // Every 0.75 s, markers still missing, for example because the template was not yet
            // found, are created, and all markers are kept visible.
            nextMarkerRefresh = Time.unscaledTime + 0.75f;
            EnsureMarkers();
            AnimateMarkers();
        }
        FindNearbyCheck();

        Keyboard? keyboard = Keyboard.current;
        if (keyboard != null && nearbyPointId != 0 && Time.unscaledTime >= nextCollectInput &&
            keyboard.eKey.wasPressedThisFrame)
        {
            // The id is copied so the claim targets the find nearest at the time of the key press;
            // the 0.5 s lock stops repeated claims from one press sequence.
            nextCollectInput = Time.unscaledTime + 0.5f;
            long id = nearbyPointId;
            OnlineManager.RunOnlineOperation(async () => await ClaimAsync(id), "Check wird eingesammelt …", true);
        }
    }

    /// <summary>
    /// Draws the banner and the collect prompt only while a campaign for the current scene is
    /// active.
    /// </summary>
    internal static void DrawGui()
    {
        if (!Active) return;
        int found = claimed.Count;
        int total = campaign?.Finds?.Count ?? 0;

        // Rundenhinweis-Banner: reagiert auf eine tatsächlich neue Kampagne.
        if (campaign != null && campaign.Id != announcedCampaignId)
        {
            // A campaign id differing from the last announced one restarts the 6 s banner, so a
            // new round is announced once per id.
            announcedCampaignId = campaign.Id;
            announcementUntil = Time.unscaledTime + EventAnnouncementSeconds;
        }
        if (Time.unscaledTime < announcementUntil)
        {
            float width = 390;
            float x = (Screen.width - width) / 2f;
            GUI.Box(new Rect(x, 92, width, 54), GUIContent.none);
            GUI.Label(new Rect(x + 14, 101, width - 28, 20), $"GalriniaVape-Suche gestartet · {found} von {total}");
            GUI.Label(new Rect(x + 14, 123, width - 28, 20), "Finde die versteckten GalriniaVapes auf dem Platz.");
        }

        if (nearbyPointId != 0 && campaign?.Finds != null)
        {
            // The prompt shows the reward of the find nearest the player, as chosen by
            // FindNearbyCheck.
            var closest = campaign.Finds.FirstOrDefault(x => x.PointId == nearbyPointId);
            if (closest != null)
                GUI.Box(new Rect(Screen.width / 2f - 205, Screen.height - 165, 410, 48),
                    $"[E] GalriniaVape einsammeln · {closest.Reward:N2} €");
        }
    }

    /// <summary>
    /// Returns without effect if a refresh is already in flight or no online connection is
    /// configured; hasSuccessfulRefresh is set only when RefreshAsync does not throw, while the
    /// finally block releases the guard in every case.
    /// </summary>
    internal static void QueueRefresh(bool silent = false)
    {
        if (refreshQueued || !OnlineManager.IsConfigured) return;
        refreshQueued = true;
        refreshQueuedUtc = DateTime.UtcNow;
        OnlineManager.RunOnlineOperation(async () =>
        {
            try
            {
                await RefreshAsync();
                hasSuccessfulRefresh = true;
            }
            finally
            {
                refreshQueued = false;
                refreshQueuedUtc = DateTime.MinValue;
            }
        }, "Suchaktion wird geladen …", silent);
    }

    /// <summary>
    /// Fetches the active points, the newest active campaign and, only if a campaign exists, the
    /// player's claims for it. Results go into locals and are assigned to the shared fields only
    /// after every request and parse has finished, so a failure leaves the previous state in place.
    /// collectedMoney becomes the sum of the rewards the server reports for the claims.
    /// </summary>
    private static async Task RefreshAsync()
    {
        string pointJson = await OnlineManager.RestAsync(HttpMethod.Get,
            "/rest/v1/fairground_search_points?select=id,scene,name,x,y,z,active&active=eq.true&order=id.asc");
        string campaignJson = await OnlineManager.RestAsync(HttpMethod.Get,
            "/rest/v1/fairground_search_campaigns?select=id,scene,active,completion_bonus,finds&active=eq.true&order=id.desc&limit=1");
        List<SearchPoint> loadedPoints = JsonSerializer.Deserialize<List<SearchPoint>>(pointJson, JsonOptions) ?? new();
        List<Campaign> campaigns = JsonSerializer.Deserialize<List<Campaign>>(campaignJson, JsonOptions) ?? new();
        Campaign? loadedCampaign = campaigns.FirstOrDefault();
        HashSet<long> loadedClaims = new();
        decimal loadedMoney = 0m;
        if (loadedCampaign != null)
        {
            string claimsJson = await OnlineManager.RestAsync(HttpMethod.Get,
                $"/rest/v1/my_fairground_search_claims?campaign_id=eq.{loadedCampaign.Id}&select=point_id,reward");
            using JsonDocument doc = JsonDocument.Parse(claimsJson);
            foreach (JsonElement item in doc.RootElement.EnumerateArray())
            {
                if (item.TryGetProperty("point_id", out JsonElement idElement))
                    loadedClaims.Add(idElement.GetInt64());
                if (item.TryGetProperty("reward", out JsonElement rewardElement) &&
                    rewardElement.TryGetDecimal(out decimal reward))
                    loadedMoney += reward;
            }
        }
        // Rebuilding only on a changed signature keeps routine 15 s refreshes from recreating
        // markers that did not change.
        string newMarkerState = BuildMarkerStateSignature(loadedPoints, loadedCampaign, loadedClaims);
        points.Clear(); points.AddRange(loadedPoints); campaign = loadedCampaign;
        claimed.Clear(); foreach (long id in loadedClaims) claimed.Add(id);
        collectedMoney = loadedMoney;
        lastRefreshUtc = DateTime.UtcNow;
        if (!string.Equals(markerStateSignature, newMarkerState, StringComparison.Ordinal))
        {
            markerStateSignature = newMarkerState;
            markerRebuildQueued = true;
        }
    }

    /// <summary>
    /// Produces "campaign#points#claims", with "none" when there is no campaign. Points, finds and
    /// claims are sorted, so the server's row order does not matter, and Name is left out, so
    /// renaming a point causes no rebuild. Coordinates use "0.###": a point 7 in scene "Main" at x
    /// 1.23456, y 0, z 2, active, gives "7:Main:1.235:0:2:True" (decimal separator from the current
    /// culture).
    /// </summary>
    private static string BuildMarkerStateSignature(
        IEnumerable<SearchPoint> loadedPoints, Campaign? loadedCampaign, IEnumerable<long> loadedClaims)
    {
        string points = string.Join("|", loadedPoints.OrderBy(x => x.Id)
            .Select(x => $"{x.Id}:{x.Scene}:{x.X:0.###}:{x.Y:0.###}:{x.Z:0.###}:{x.Active}"));
        string campaign = loadedCampaign == null ? "none" :
            $"{loadedCampaign.Id}:{loadedCampaign.Scene}:{loadedCampaign.Active}:" +
            string.Join(",", (loadedCampaign.Finds ?? new List<CampaignFind>()).OrderBy(x => x.PointId)
                .Select(x => $"{x.PointId}:{x.Reward}"));
        string claims = string.Join(",", loadedClaims.OrderBy(x => x));
        return campaign + "#" + points + "#" + claims;
    }

    internal static string AdminAddPointHere()
    {
        // Position and scene are captured before the async work, so the point is saved where the
        // player stood when the call was made.
        Vector3? position = GetPlayerPosition();
        if (position == null) return adminStatus = "❌ Spieler/Kamera nicht gefunden.";
        if (!OnlineManager.IsConfigured) return adminStatus = "❌ Online-Verbindung nicht eingerichtet.";
        Vector3 p = position.Value;
        string scene = currentScene;
        // Example: with 4 points in this scene the new point is named "Fundort 5".
        string name = $"Fundort {PointsForCurrentScene.Count + 1}";
        adminStatus = "⏳ Fundort wird an Supabase gesendet …";
        OnlineManager.RunOnlineOperation(async () =>
        {
            try
            {
                string responseJson = await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_add_fairground_search_point", new
                {
                    p_scene = scene, p_name = name,
                    p_x = p.x, p_y = p.y, p_z = p.z
                });
                // The RPC response is read as the new id with surrounding quotes removed; if
                // parsing fails, insertedId stays 0 and the check below falls back to matching
                // scene plus X and Z within 0.05.
                long insertedId = 0L;
                if (!string.IsNullOrWhiteSpace(responseJson))
                    long.TryParse(responseJson.Trim().Trim('"'), out insertedId);

                await RefreshAsync();
                bool saved = insertedId > 0
                    ? points.Any(x => x.Id == insertedId)
                    : points.Any(x => string.Equals(x.Scene, scene, StringComparison.Ordinal) &&
                        Math.Abs(x.X - p.x) < 0.05f && Math.Abs(x.Z - p.z) < 0.05f);

                adminStatus = saved
                    ? $"✅ Fundort #{(insertedId > 0 ? insertedId.ToString() : "?")} serverweit gespeichert · jetzt {PointsForCurrentScene.Count} Fundorte."
                    : "⚠ Supabase hat geantwortet, aber der neue Fundort ist nach dem Neuladen nicht sichtbar.";
                Hud.ShowMessage(adminStatus, 6f);
            }
            catch (Exception ex)
            {
                adminStatus = "❌ Speichern fehlgeschlagen: " + ex.Message;
                Hud.ShowMessage(adminStatus, 7f);
                // Rethrowing lets RunOnlineOperation see the failure as well; the same pattern is
                // used by the other admin operations.
                throw;
            }
        }, "Fundort wird serverweit gespeichert …");
        // Returns the pending status at once; the final result only appears later in adminStatus
        // and as a HUD message.
        return adminStatus;
    }

    internal static string AdminRemoveLastPoint()
    {
        // Points arrive ordered by ascending id, so the last entry is the highest id in this
        // scene.
        SearchPoint? point = PointsForCurrentScene.LastOrDefault();
        if (point == null) return adminStatus = "❌ Keine Fundorte in dieser Szene vorhanden.";
        long pointId = point.Id;
        string pointName = point.Name;
        adminStatus = "⏳ " + pointName + " wird serverweit gelöscht …";
        OnlineManager.RunOnlineOperation(async () =>
        {
            try
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_delete_fairground_search_point", new
                {
                    p_point_id = pointId
                });
                await RefreshAsync();
                adminStatus = $"✅ {pointName} gelöscht · noch {PointsForCurrentScene.Count} Fundorte.";
                Hud.ShowMessage(adminStatus, 5f);
            }
            catch (Exception ex)
            {
                adminStatus = "❌ Löschen fehlgeschlagen: " + ex.Message;
                Hud.ShowMessage(adminStatus, 7f);
                throw;
            }
        }, "Fundort wird gelöscht …");
        return adminStatus;
    }

    /// <summary>
    /// Arguments are find count, minimum and maximum reward per find and completion bonus, e.g. 5
    /// finds paying 250–1250 each plus a 1500 bonus.
    /// </summary>
    internal static string AdminStartSmallRound() => AdminStartRound(5, 250m, 1250m, 1500m);
    internal static string AdminStartLargeRound() => AdminStartRound(10, 500m, 2500m, 5000m);

    private static string AdminStartRound(int count, decimal min, decimal max, decimal bonus)
    {
        var scenePoints = PointsForCurrentScene;
        // At least 3 active points in the current scene are required before the start request is
        // sent.
        if (scenePoints.Count < 3) return adminStatus = $"❌ Mindestens 3 serverweite Fundorte erforderlich · aktuell {scenePoints.Count}.";
        string scene = currentScene;
        adminStatus = "⏳ Globale Suchaktion wird gestartet …";
        OnlineManager.RunOnlineOperation(async () =>
        {
            try
            {
                string responseJson = await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_start_fairground_search_campaign", new
                {
                    p_scene = scene, p_count = count,
                    p_min_reward = min, p_max_reward = max,
                    p_completion_bonus = bonus
                });
                long insertedId = 0L;
                if (!string.IsNullOrWhiteSpace(responseJson))
                    long.TryParse(responseJson.Trim().Trim('"'), out insertedId);

                await RefreshAsync();
                // Success is judged by whether a campaign for this scene is active after the
                // reload; the parsed id is only used in the warning text.
                adminStatus = Active
                    ? $"✅ Globale Suchaktion #{CampaignId} gestartet · {TotalChecks} Checks für alle Spieler."
                    : $"⚠ Runde #{insertedId} wurde angelegt, ist nach dem Neuladen aber nicht aktiv.";
                Hud.ShowMessage(adminStatus, 7f);
            }
            catch (Exception ex)
            {
                adminStatus = "❌ Start fehlgeschlagen: " + ex.Message;
                Hud.ShowMessage(adminStatus, 7f);
                throw;
            }
        }, "Globale Suchaktion wird gestartet …");
        return adminStatus;
    }

    internal static string AdminStopRound()
    {
        adminStatus = "⏳ Globale Suchaktion wird beendet …";
        OnlineManager.RunOnlineOperation(async () =>
        {
            try
            {
                // Sends an empty payload, and success is judged by the campaign no longer being
                // active after the reload.
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_stop_fairground_search_campaign", new { });
                await RefreshAsync();
                adminStatus = Active
                    ? "⚠ Suchaktion ist nach dem Stop noch aktiv."
                    : "✅ Globale Suchaktion beendet.";
                Hud.ShowMessage(adminStatus, 5f);
            }
            catch (Exception ex)
            {
                adminStatus = "❌ Beenden fehlgeschlagen: " + ex.Message;
                Hud.ShowMessage(adminStatus, 7f);
                throw;
            }
        }, "Suchaktion wird beendet …");
        return adminStatus;
    }

    /// <summary>
    /// Token-based variants go through OnlineManager.SendGameModerationAsync instead of a REST RPC
    /// and report their outcome through adminStatus.
    /// </summary>
    internal static string AdminStartSmallRound(string adminToken)
        => StartOwnerRound(adminToken, 5, 250m, 1250m, 1500m);
    internal static string AdminStartLargeRound(string adminToken)
        => StartOwnerRound(adminToken, 10, 500m, 2500m, 5000m);
    private static string StartOwnerRound(string adminToken, int count, decimal min, decimal max, decimal bonus)
    {
        if (ownerRoundActionPending) return adminStatus;
        // CampaignId reflects any loaded campaign, even one for another scene, so such a round
        // also blocks starting a new one.
        if (CampaignId > 0) return adminStatus = "Beende zuerst die laufende Suchrunde.";
        if (PointsForCurrentScene.Count < 3)
            return adminStatus = $"Mindestens 3 aktive Fundorte in dieser Szene erforderlich · aktuell {PointsForCurrentScene.Count}.";
        string scene = currentScene;
        return RunOwnerRoundAction(adminToken, "admin_wm_start_fairground_search_campaign", new
        {
            p_scene = scene,
            p_count = count,
            p_min_reward = min,
            p_max_reward = max,
            p_completion_bonus = bonus
        }, "Suchrunde wird gestartet …", "Suchrunde wurde gestartet.");
    }
    internal static string AdminStopRound(string adminToken)
    {
        if (ownerRoundActionPending) return adminStatus;
        // The id comes from the last refresh, so the stop request targets the campaign loaded at
        // that time.
        long campaignId = CampaignId;
        if (campaignId <= 0) return adminStatus = "Es ist keine Suchrunde aktiv.";
        return RunOwnerRoundAction(adminToken, "admin_wm_stop_fairground_search_campaign", new
        {
            p_campaign_id = campaignId
        }, "Suchrunde wird beendet …", "Suchrunde wurde beendet.");
    }
    /// <summary>
    /// Setting the pending flag before the fire-and-forget call makes a second click return early
    /// with the current status.
    /// </summary>
    private static string RunOwnerRoundAction(string token, string function, object payload, string waiting, string success)
    {
        if (string.IsNullOrWhiteSpace(token)) return adminStatus = "Bitte zuerst als Inhaber anmelden.";
        adminStatus = waiting;
        ownerRoundActionPending = true;
        _ = SendOwnerRoundActionAsync(token, function, payload, success);
        return adminStatus;
    }
    /// <summary>
    /// Success and failure both request a refresh, which Update queues once no other refresh is in
    /// flight; the pending flag is always released.
    /// </summary>
    private static async Task SendOwnerRoundActionAsync(string token, string function, object payload, string success)
    {
        try
        {
            await OnlineManager.SendGameModerationAsync(token, function, payload);
            adminStatus = success;
            ownerRefreshRequested = true;
        }
        catch (Exception ex)
        {
            adminStatus = "Vape-Suche: " + ex.Message;
            ownerRefreshRequested = true;
        }
        finally
        {
            ownerRoundActionPending = false;
        }
    }

    /// <summary>
    /// Does nothing if no campaign is loaded or the point is already claimed locally. An empty
    /// response list credits nothing and changes no state. The credited amount is whatever
    /// MoneyManager.AddMoney returns, and the queued refresh later replaces collectedMoney with the
    /// server's sum of claim rewards.
    /// </summary>
    private static async Task ClaimAsync(long pointId)
    {
        if (campaign == null || claimed.Contains(pointId)) return;
        string responseJson = await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/claim_fairground_search_check", new
        {
            p_campaign_id = campaign.Id,
            p_point_id = pointId
        });
        List<ClaimResult> results = JsonSerializer.Deserialize<List<ClaimResult>>(responseJson, JsonOptions) ?? new();
        ClaimResult? result = results.FirstOrDefault();
        if (result != null)
        {
            decimal basePayout = MoneyManager.AddMoney(result.Reward, "Suchaktion", "Suchpunkt", "ClaimAsync");
            collectedMoney += basePayout;
            claimed.Add(pointId);
            markerRebuildQueued = true;
            Hud.ShowMessage($"GalriniaVape gefunden: +{basePayout:N2} €", 2f);
            // The bonus is paid only when the server marks the campaign completed and reports a
            // positive bonus.
            if (result.Completed && result.CompletionBonus > 0)
            {
                decimal bonus = MoneyManager.AddMoney(result.CompletionBonus, "Suchaktion Bonus", "Suchpunkt", "ClaimAsync");
                collectedMoney += bonus;
                Hud.ShowMessage($"🎉 Suchaktion vollständig! Bonus +{bonus:N2} €", 7f);
            }
            QueueRefresh(true);
        }
    }

    /// <summary>
    /// Measures distance to live markers rather than to saved points, so only unclaimed finds with
    /// a marker count. Example: unclaimed markers at 2.5 m and 1.8 m select the 1.8 m one; anything
    /// beyond 3 m selects none.
    /// </summary>
    private static void FindNearbyCheck()
    {
        nearbyPointId = 0; nearbyDistance = float.MaxValue;
        Vector3? p = GetPlayerPosition();
        if (p == null || campaign == null) return;
        foreach (CampaignFind find in campaign.Finds.Where(x => !claimed.Contains(x.PointId)))
        {
            if (!markers.TryGetValue(find.PointId, out GameObject? marker) || marker == null) continue;
            float d = Vector3.Distance(p.Value, marker.transform.position);
            if (d <= 3f && d < nearbyDistance) { nearbyDistance = d; nearbyPointId = find.PointId; }
        }
    }

    /// <summary>
    /// Uses the local player's transform from RidePayPatch and falls back to the main camera;
    /// returns null when neither exists.
    /// </summary>
    private static Vector3? GetPlayerPosition()
    {
        Transform? body = RidePayPatch.LocalPlayer;
        if (body != null) return body.position;
        Camera? cam = Camera.main;
        return cam == null ? null : cam.transform.position;
    }

    private static SearchPoint? GetPoint(long id) => points.FirstOrDefault(x => x.Id == id);

    /// <summary>
    /// Skips finds that are claimed, already have a live marker, are unknown among the loaded
    /// points or belong to another scene; a null result from CreateCheckMarker is retried on the
    /// next pass.
    /// </summary>
    private static void EnsureMarkers()
    {
        if (campaign == null) return;
        foreach (CampaignFind find in campaign.Finds.Where(x => !claimed.Contains(x.PointId)))
        {
            if (markers.TryGetValue(find.PointId, out GameObject? existing) && existing != null)
                continue;
            SearchPoint? point = GetPoint(find.PointId);
            if (point == null || !string.Equals(point.Scene, currentScene, StringComparison.Ordinal)) continue;
            Vector3 savedPosition = new Vector3(point.X, point.Y, point.Z);
            GameObject? marker = CreateCheckMarker(point.Id, savedPosition);
            if (marker != null)
                markers[find.PointId] = marker;
        }
    }

    private static Vector3 GroundPosition(Vector3 saved)
    {
        if (Physics.Raycast(saved + Vector3.up * 8f, Vector3.down, out RaycastHit hit, 20f))
            return hit.point + Vector3.up * 0.85f;
        return saved;
    }

    /// <summary>
    /// Clones the template 0.12 above the saved position with the template's rotation. Scaling
    /// makes the largest axis about 0.18: a root-level template with scale (2, 0.5, 1) gets factor
    /// 0.09, giving (0.18, 0.045, 0.09). Near-zero template scales skip scaling to avoid dividing
    /// by zero. Colliders are disabled so the clone does not block the player, and the clone is
    /// activated because the template may be inactive.
    /// </summary>
    private static GameObject? CreateCheckMarker(long id, Vector3 savedPlayerPosition)
    {
        // Kopiere den vorhandenen SvenVape exakt.
        GameObject? source = FindSvenVapeSource();
        if (source == null) return null;

        GameObject marker = UnityEngine.Object.Instantiate(source);
        marker.name = "WMD_SearchSvenVape_" + id;

        marker.transform.position = savedPlayerPosition + Vector3.up * 0.12f;
        marker.transform.rotation = source.transform.rotation;

        const float targetMaxScale = 0.18f;
        Vector3 sourceScale = source.transform.lossyScale;
        float sourceMaxScale = Mathf.Max(Mathf.Abs(sourceScale.x), Mathf.Abs(sourceScale.y), Mathf.Abs(sourceScale.z));
        if (sourceMaxScale > 0.0001f)
        {
            float finalScale = targetMaxScale / sourceMaxScale;
            marker.transform.localScale = source.transform.localScale * finalScale;
        }

        foreach (Collider collider in marker.GetComponentsInChildren<Collider>(true))
        {
            // Collider abschalten, aber die komplette Hierarchie behalten.
            if (collider != null) collider.enabled = false;
        }
        marker.SetActive(true);
        foreach (Renderer renderer in marker.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer != null) renderer.enabled = true;
        }
        return marker;
    }

    /// <summary>
    /// A cached template is returned while it still exists; a destroyed one compares equal to null
    /// and triggers a new lookup. Lookups run at most every 15 s. FindObjectsOfTypeAll also returns
    /// inactive objects, so active matches are preferred by the ordering.
    /// </summary>
    private static GameObject? FindSvenVapeSource()
    {
        // Für Kopien darf ausschließlich das vorhandene Originalobjekt verwendet werden.
        if (svenVapeSource != null) return svenVapeSource;
        if (Time.unscaledTime < nextSourceLookup) return null;
        nextSourceLookup = Time.unscaledTime + 15f;

        svenVapeSource = Resources.FindObjectsOfTypeAll<GameObject>()
            .Where(x => x != null && string.Equals(x.name, "SvenVape", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.activeInHierarchy)
            .FirstOrDefault();

        if (svenVapeSource != null)
            ModLog.Debug($"[Suchaktion] SvenVape-Vorlage gefunden: {svenVapeSource.name} @ {svenVapeSource.transform.position}");
        else
            ModLog.Warning("[Suchaktion] Keine SvenVape-Vorlage gefunden.");
        return svenVapeSource;
    }

    private static void SetMarkerVisible(GameObject root, bool visible)
    {
        if (root == null) return;
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            if (r != null) r.enabled = visible;
    }

    private static void CreatePart(string name, Transform parent, Vector3 localPosition, Vector3 localScale, Color color)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;
        part.transform.localScale = localScale;
        Collider? c = part.GetComponent<Collider>();
        if (c != null) c.enabled = false;
        Renderer? r = part.GetComponent<Renderer>();
        if (r == null) return;
        Shader? shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
        if (shader != null) { Material mat = new Material(shader); mat.color = color; r.material = mat; }
    }

    /// <summary>
    /// Runs every 0.75 s and re-enables markers or renderers that something else has turned off.
    /// </summary>
    private static void AnimateMarkers()
    {
        // Kein Rotieren/Hüpfen: die Marker werden nur sichtbar gehalten.
        foreach (GameObject? marker in markers.Values)
        {
            if (marker == null) continue;
            if (!marker.activeSelf) marker.SetActive(true);
            foreach (Renderer r in marker.GetComponentsInChildren<Renderer>(true))
                if (r != null && !r.enabled) r.enabled = true;
        }
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame, but the dictionary is cleared at once, so
    /// EnsureMarkers right after this creates fresh clones.
    /// </summary>
    private static void DestroyMarkers()
    {
        foreach (GameObject? marker in markers.Values)
            if (marker != null) UnityEngine.Object.Destroy(marker);
        markers.Clear();
    }
}
