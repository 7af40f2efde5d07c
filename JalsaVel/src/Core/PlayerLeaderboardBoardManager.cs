/*
 * Shows a world-space leaderboard board that rotates through pages of server data, and lets admins
 * place, move, rotate and remove that board server-wide. Update runs every frame and drives
 * everything. It times refreshes through QueueRefresh, which runs RefreshAsync inside
 * OnlineManager. RefreshAsync swaps all static data lists together and raises flags for a rebuild
 * or for the live page. Update then consumes those flags: DestroyBoard and CreateBoard build the
 * canvas when the config scene matches the loaded scene, the page index advances on a timer, and
 * ApplyBoardText redraws the nine rows. All state is static, and the Text references are null
 * whenever no board exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using JalsaVel.Patches;
using JalsaVel.UI;

namespace JalsaVel.Core;

internal static class PlayerLeaderboardBoardManager
{
    /// <summary>
    /// Case-insensitive matching lets a row bind even when a JSON key differs only in letter case
    /// from the JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Holds up to twelve rows ordered by money. The first row also supplies the server-wide totals
    /// read by OnlineCount and TotalPlayerCount. Each completed RefreshAsync replaces the whole
    /// list.
    /// </summary>
    private static List<BoardPlayer> players = new();
    /// <summary>
    /// A separate query ordered by vapes and then money, limited to nine rows, used by the
    /// vape-hunter page.
    /// </summary>
    private static List<BoardPlayer> vapePlayers = new();
    private static List<DailyPlayerRow> dailyPlayers = new();
    private static List<NewsRow> newsRows = new();
    private static List<SeasonBoardRow> seasonRows = new();
    private static List<SeasonBoardRow> schaustellerRows = new();
    /// <summary>
    /// Stays null until a refresh returns a config row. A null or inactive config keeps the board
    /// hidden.
    /// </summary>
    private static BoardConfig config;
    private static BoardStats stats = new();
    /// <summary>
    /// Null when the server has no live message. While it is set, page index 10 joins the rotation.
    /// </summary>
    private static LiveMessageRow liveMessage;
    /// <summary>
    /// Remembers the UpdatedAt of the last live message seen, so an important message forces the
    /// live page only once per version rather than on every refresh.
    /// </summary>
    private static DateTime lastLiveMessageVersionUtc = DateTime.MinValue;
    /// <summary>
    /// Set by RefreshAsync and consumed by Update, which applies it only while a board exists.
    /// </summary>
    private static bool forceImportantLivePageQueued;
    private static string currentScene = "";
    private static CurrentEventRow currentEvent;
    /// <summary>
    /// Blocks overlapping refreshes. refreshQueuedUtc records when the flag was set so that Update
    /// can release it after 6 seconds.
    /// </summary>
    private static bool refreshQueued;
    private static DateTime refreshQueuedUtc = DateTime.MinValue;
    private static DateTime lastRefreshUtc = DateTime.MinValue;
    /// <summary>
    /// Selects the automatic refresh interval in Update: 3 seconds until a queued refresh has
    /// succeeded, then 10 seconds.
    /// </summary>
    private static bool hasSuccessfulRefresh;
    /// <summary>
    /// Set on a scene change or when a refresh returns a different layout. Update consumes it by
    /// destroying the board and possibly creating it again.
    /// </summary>
    private static bool rebuildQueued;
    /// <summary>
    /// Unscaled time before which no automatic refresh starts. Initialize and OnSceneLoaded set it
    /// 2 seconds ahead.
    /// </summary>
    private static float firstRefreshAfter;

    private static GameObject boardRoot;
    private static Text titleText;
    private static Text subtitleText;
    private static Text onlineText;
    private static Text col1Text, col2Text, col3Text, col4Text;
    /// <summary>
    /// Each array holds one Text per visible row. The size of 9 matches the loop bounds in
    /// CreateBoard, ClearRows, SetRow and DestroyBoard.
    /// </summary>
    private static readonly Text[] rankTexts = new Text[9];
    private static readonly Text[] nameTexts = new Text[9];
    private static readonly Text[] moneyTexts = new Text[9];
    private static readonly Text[] vapeTexts = new Text[9];
    private static Text footerText;

    private const float PageDurationSeconds = 60f;
    private const float ImportantLiveSeconds = 15f;
    /// <summary>
    /// Pages 0 to 9 always exist, and page 10 exists only while liveMessage is set. For example,
    /// with a live message the footer can read "Seite 11/11"; without one the last page is "10/10".
    /// </summary>
    private const int BasePageCount = 10;
    private const int LivePageIndex = 10;
    private static int EffectivePageCount => liveMessage == null ? BasePageCount : BasePageCount + 1;
    private static int pageIndex;
    /// <summary>
    /// Unscaled time of the next page switch. A value of zero or less means no switch is scheduled
    /// yet.
    /// </summary>
    private static float nextPageSwitch;
    private static string adminStatus = "Bereit.";
    internal static string AdminStatus => adminStatus;
    internal static bool BoardConfigured => config != null && config.Active;
    internal static string BoardScene => config?.Scene ?? "–";
    internal static int PlayerCount => players.Count;
    /// <summary>
    /// Reads online_total from the first leaderboard row whenever any row is loaded. With an empty
    /// list it falls back to counting online rows, which gives 0.
    /// </summary>
    internal static int OnlineCount => players.FirstOrDefault()?.OnlineTotal ?? players.Count(x => x.IsOnline);
    internal static int TotalPlayerCount => players.FirstOrDefault()?.PlayerTotal ?? players.Count;

    /// <summary>
    /// Resets only the refresh scheduling. The first automatic refresh waits 2 seconds, and
    /// lastRefreshUtc at MinValue makes the interval check pass as soon as that delay ends. Board
    /// objects and loaded data are left untouched.
    /// </summary>
    internal static void Initialize()
    {
        refreshQueued = false;
        refreshQueuedUtc = DateTime.MinValue;
        hasSuccessfulRefresh = false;
        firstRefreshAfter = Time.unscaledTime + 2f;
        lastRefreshUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Applies the same reset as Initialize, records the scene and queues a rebuild. The next
    /// Update then shows or hides the board for the new scene. A null name is stored as an empty
    /// string.
    /// </summary>
    internal static void OnSceneLoaded(string sceneName)
    {
        currentScene = sceneName ?? "";
        rebuildQueued = true;
        refreshQueued = false;
        refreshQueuedUtc = DateTime.MinValue;
        hasSuccessfulRefresh = false;
        firstRefreshAfter = Time.unscaledTime + 2f;
        lastRefreshUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Runs once per frame in this order: release a stale refresh flag, schedule a refresh,
    /// rebuild, check visibility, apply live-page priority, rotate pages, redraw. The text is
    /// redrawn on every frame.
    /// </summary>
    internal static void Update()
    {
        // A refresh still flagged after 6 seconds is treated as displaced. Clearing the flag lets
        // the check below queue a new one, and the older operation's finally block still clears
        // the flags when it ends.
        if (refreshQueued && refreshQueuedUtc != DateTime.MinValue && (DateTime.UtcNow - refreshQueuedUtc).TotalSeconds >= 6)
        {
            refreshQueued = false; refreshQueuedUtc = DateTime.MinValue;
            ModLog.Debug("[Spielertafel] Refresh verdrängt – automatischer Neuversuch.");
        }
        // Only a completed RefreshAsync advances lastRefreshUtc, so after a failed refresh the
        // elapsed time still counts from the last success and a retry comes as soon as the flag is
        // free.
        double refreshIntervalSeconds = hasSuccessfulRefresh ? 10d : 3d;
        if (OnlineManager.IsConfigured && !refreshQueued && Time.unscaledTime >= firstRefreshAfter && (DateTime.UtcNow - lastRefreshUtc).TotalSeconds >= refreshIntervalSeconds)
            QueueRefresh(true);

        // Destroying first means a moved, rotated or re-scened config always gets a fresh canvas
        // at the new transform. CreateBoard runs only when the config is active and its scene
        // matches.
        if (rebuildQueued)
        {
            rebuildQueued = false;
            DestroyBoard();
            if (ShouldShowBoard()) CreateBoard();
        }

        // Nothing is shown while no board exists, and a board only comes into being through the
        // rebuild path above.
        if (boardRoot == null) return;
        // Catches a config that became inactive or switched scene while no rebuild was queued.
        if (!ShouldShowBoard()) { DestroyBoard(); return; }

        // Wichtige Live-Meldungen bekommen nur beim Empfang den Vorrang.
        // Danach wird wieder normal durch alle Tafeln gewechselt.
        if (forceImportantLivePageQueued && liveMessage != null)
        {
            forceImportantLivePageQueued = false;
            pageIndex = LivePageIndex;
            // The forced live page stays up for 15 seconds instead of 60. After that the rotation
            // goes on normally: with 11 pages, (10 + 1) % 11 returns to page 0.
            nextPageSwitch = Time.unscaledTime + ImportantLiveSeconds;
        }

        // Clamps the index when the live message disappears while page 10 is showing.
        // EffectivePageCount drops to 10, so index 10 resets to 0.
        if (pageIndex >= EffectivePageCount) pageIndex = 0;
        if (nextPageSwitch <= 0) nextPageSwitch = Time.unscaledTime + PageDurationSeconds;
        if (Time.unscaledTime >= nextPageSwitch)
        {
            // For example, from page 9 the next page is 0 when there is no live message, since (9
            // + 1) % 10 = 0, and page 10 when there is one.
            pageIndex = (pageIndex + 1) % EffectivePageCount;
            nextPageSwitch = Time.unscaledTime + PageDurationSeconds;
        }
        // Redrawing every frame makes freshly loaded data appear without waiting for a page
        // switch.
        ApplyBoardText();
    }

    /// <summary>
    /// Starts at most one background refresh. The flags are set before the work is handed to
    /// OnlineManager, so the next Update cannot queue a second one. hasSuccessfulRefresh is set
    /// only when RefreshAsync completes without throwing. The finally block always clears the
    /// flags, and exceptions still reach RunOnlineOperation.
    /// </summary>
    internal static void QueueRefresh(bool silent = false)
    {
        if (refreshQueued || !OnlineManager.IsConfigured) return;
        refreshQueued = true; refreshQueuedUtc = DateTime.UtcNow;
        OnlineManager.RunOnlineOperation(async () =>
        {
            try { await RefreshAsync(); hasSuccessfulRefresh = true; }
            finally { refreshQueued = false; refreshQueuedUtc = DateTime.MinValue; }
        }, "Spielertafel wird geladen …", silent);
    }

    /// <summary>
    /// Sends ten GET requests one after another and assigns every field together at the end. If a
    /// request or deserialization throws partway through, no field has changed yet and the board
    /// keeps showing its previous data.
    /// </summary>
    private static async Task RefreshAsync()
    {
        string configJson = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/fairground_player_board_config?select=scene,x,y,z,yaw,active&id=eq.1&limit=1");
        // A JSON body of null deserializes to null, and the ?? turns it into an empty list.
        var configs = JsonSerializer.Deserialize<List<BoardConfig>>(configJson, JsonOptions) ?? new();
        // Twelve rows are requested. The hall-of-fame page sorts them again and shows only the
        // first nine.
        string json = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/fairground_player_board_leaderboard?select=player_name,money,dennysvapes,is_online,online_total,player_total&order=money.desc&limit=12");
        var loaded = JsonSerializer.Deserialize<List<BoardPlayer>>(json, JsonOptions) ?? new();
        string vapeJson = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/fairground_player_board_leaderboard?select=player_name,money,dennysvapes,is_online,online_total,player_total&order=dennysvapes.desc,money.desc&limit=9");
        var loadedVapes = JsonSerializer.Deserialize<List<BoardPlayer>>(vapeJson, JsonOptions) ?? new();
        string statsJson = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/fairground_player_board_stats?select=total_money,average_money,total_vapes,vapes_today,active_today,richest_name,richest_money,top_vape_name,top_vapes&limit=1");
        // With no stats row, a default BoardStats is used, with zero numbers and empty names.
        var loadedStats = JsonSerializer.Deserialize<List<BoardStats>>(statsJson, JsonOptions)?.FirstOrDefault() ?? new();
        string eventJson = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/fairground_player_board_current_event?select=name,city,starts_at,ends_at,visitor_factor&limit=1");
        // Stays null when there is no current event, and the event page then shows its placeholder
        // rows.
        var loadedEvent = JsonSerializer.Deserialize<List<CurrentEventRow>>(eventJson, JsonOptions)?.FirstOrDefault();
        string dailyJson = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/fairground_player_board_player_of_day?select=player_name,vapes_today,money,is_online&limit=9");
        var loadedDaily = JsonSerializer.Deserialize<List<DailyPlayerRow>>(dailyJson, JsonOptions) ?? new();
        string newsJson = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/fairground_player_board_news?select=message,created_at&order=created_at.desc&limit=9");
        var loadedNews = JsonSerializer.Deserialize<List<NewsRow>>(newsJson, JsonOptions) ?? new();
        // The season key is the year and month of the current UTC date in the form yyyy-MM,
        // escaped for use in the query string.
        string seasonKey = Uri.EscapeDataString(DateTime.UtcNow.ToString("yyyy-MM"));
        // The same table is queried twice with the two score orderings swapped. Each result of up
        // to nine rows is shown in server order without sorting again.
        string seasonJson = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/player_season_scores?select=player_name,park_name,season_key,season_score,schausteller_score,season_profit,season_visitors,season_plays,active_minutes,money&season_key=eq." + seasonKey + "&order=season_score.desc,schausteller_score.desc&limit=9");
        var loadedSeason = JsonSerializer.Deserialize<List<SeasonBoardRow>>(seasonJson, JsonOptions) ?? new();
        string schaustellerJson = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/player_season_scores?select=player_name,park_name,season_key,season_score,schausteller_score,season_profit,season_visitors,season_plays,active_minutes,money&season_key=eq." + seasonKey + "&order=schausteller_score.desc,season_score.desc&limit=9");
        var loadedSchausteller = JsonSerializer.Deserialize<List<SeasonBoardRow>>(schaustellerJson, JsonOptions) ?? new();
        string liveJson = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/fairground_live_board_current?select=title,message,important,updated_at&limit=1");
        var liveMessages = JsonSerializer.Deserialize<List<LiveMessageRow>>(liveJson, JsonOptions) ?? new();
        var loadedConfig = configs.FirstOrDefault();
        // The comparison must happen before config is overwritten. Going from null to a row, or
        // from a row to null, also counts as a layout change.
        bool layoutChanged = !SameConfig(config, loadedConfig);
        config = loadedConfig; players = loaded; vapePlayers = loadedVapes; stats = loadedStats; currentEvent = loadedEvent; dailyPlayers = loadedDaily; newsRows = loadedNews; seasonRows = loadedSeason; schaustellerRows = loadedSchausteller;
        // This local variable hides the static field of the same name, which is assigned below
        // through the class name. The important-message check must run before
        // lastLiveMessageVersionUtc is updated.
        var liveMessage = liveMessages.FirstOrDefault();
        // Example: an important message with UpdatedAt T1 is forced, and the version becomes T1. A
        // later refresh returning the same T1 is not newer, so nothing is forced. An edit to T2 >
        // T1 forces the page again. Messages that are not important update the version but never
        // force the page.
        if (liveMessage != null && liveMessage.Important && liveMessage.UpdatedAt.ToUniversalTime() > lastLiveMessageVersionUtc)
        {
            forceImportantLivePageQueued = true;
        }
        PlayerLeaderboardBoardManager.liveMessage = liveMessage;
        if (liveMessage != null) { lastLiveMessageVersionUtc = liveMessage.UpdatedAt.ToUniversalTime(); }
        // Reached only after every request and deserialization has succeeded.
        lastRefreshUtc = DateTime.UtcNow;
        // RefreshAsync touches no Unity objects. The rebuild itself happens in Update on the next
        // frame.
        if (layoutChanged) rebuildQueued = true;
    }

    /// <summary>
    /// Two nulls are equal through ReferenceEquals, and a null never equals a row. Scenes are
    /// compared ordinally, so letter case matters. Coordinates and yaw count as equal within 0.001.
    /// </summary>
    private static bool SameConfig(BoardConfig a, BoardConfig b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null) return false;
        return a.Active == b.Active &&
               string.Equals(a.Scene, b.Scene, StringComparison.Ordinal) &&
               Math.Abs(a.X - b.X) < 0.001f && Math.Abs(a.Y - b.Y) < 0.001f && Math.Abs(a.Z - b.Z) < 0.001f &&
               Math.Abs(a.Yaw - b.Yaw) < 0.001f;
    }

    /// <summary>
    /// The scene name must match the loaded scene exactly, by ordinal comparison.
    /// </summary>
    private static bool ShouldShowBoard()
    {
        return config != null && config.Active && string.Equals(config.Scene, currentScene, StringComparison.Ordinal);
    }

    /// <summary>
    /// Uses the local player transform and falls back to the main camera. The forward vector is
    /// flattened so looking up or down does not tilt the placement. If it is nearly vertical
    /// (sqrMagnitude &lt; 0.01), world forward is used instead. The board goes 2.2 units ahead and
    /// 1.35 units up.
    /// </summary>
    internal static string AdminPlaceHere()
    {
        Transform localPlayer = RidePayPatch.LocalPlayer;
        Camera cam = Camera.main;
        Transform player = localPlayer != null ? localPlayer : cam?.transform;
        if (player == null) { adminStatus = "❌ Spieler/Kamera nicht gefunden."; return adminStatus; }
        Vector3 forward = player.forward; forward.y = 0; if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward; forward.Normalize();
        Vector3 pos = player.position + forward * 2.2f + Vector3.up * 1.35f;
        // Example: a player facing world +Z has forward (0, 0, 1), Atan2(0, 1) = 0, so the yaw is
        // 180.
        float yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg + 180f;
        // The method returns at once with this pending status. The background operation overwrites
        // adminStatus later, so a caller reading AdminStatus sees the final result.
        adminStatus = "⏳ Tafel wird serverweit platziert …";
        OnlineManager.RunOnlineOperation(async () =>
        {
            try
            {
                // The server stores the placement, and the following RefreshAsync picks up the
                // changed config and queues the rebuild. The board is never placed locally.
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_set_fairground_player_board", new { p_scene = currentScene, p_x = pos.x, p_y = pos.y, p_z = pos.z, p_yaw = yaw });
                await RefreshAsync(); adminStatus = "✅ Spielertafel serverweit platziert · " + currentScene + "."; Hud.ShowMessage(adminStatus, 5f);
            }
            catch (Exception ex) { adminStatus = "❌ Tafel konnte nicht gespeichert werden: " + ex.Message; Hud.ShowMessage(adminStatus, 7f); throw; }
        }, "Spielertafel wird platziert …", false);
        return adminStatus;
    }

    /// <summary>
    /// The offsets are taken relative to the board's yaw: right and forward are rotated, and up
    /// stays world up. Example: with yaw 90, Euler(0, 90, 0) * forward = (1, 0, 0), so localForward
    /// = 1 sends dx = 1. The cached config must be active, and the server applies the delta.
    /// </summary>
    internal static string AdminMove(float localRight, float localUp, float localForward)
    {
        if (config == null || !config.Active) { adminStatus = "❌ Noch keine Tafel platziert."; return adminStatus; }
        Quaternion rot = Quaternion.Euler(0, config.Yaw, 0);
        Vector3 delta = rot * Vector3.right * localRight + Vector3.up * localUp + rot * Vector3.forward * localForward;
        adminStatus = "⏳ Tafel wird verschoben …";
        OnlineManager.RunOnlineOperation(async () =>
        {
            try
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_move_fairground_player_board", new { p_dx = delta.x, p_dy = delta.y, p_dz = delta.z });
                // The status reads config after the refresh, so it shows the coordinates the
                // server now holds.
                await RefreshAsync(); adminStatus = $"✅ Tafel verschoben · X {config?.X:0.00} · Y {config?.Y:0.00} · Z {config?.Z:0.00}."; Hud.ShowMessage(adminStatus, 4f);
            }
            catch (Exception ex) { adminStatus = "❌ Verschieben fehlgeschlagen: " + ex.Message; Hud.ShowMessage(adminStatus, 6f); throw; }
        }, "Tafel wird verschoben …", false);
        return adminStatus;
    }

    /// <summary>
    /// Sends a yaw delta in degrees rather than an absolute angle. The outcome is reported only
    /// through adminStatus, without a HUD message.
    /// </summary>
    internal static string AdminRotate(float degrees)
    {
        if (config == null || !config.Active) { adminStatus = "❌ Noch keine Tafel platziert."; return adminStatus; }
        adminStatus = "⏳ Tafel wird gedreht …";
        OnlineManager.RunOnlineOperation(async () =>
        {
            try { await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_rotate_fairground_player_board", new { p_delta_yaw = degrees }); await RefreshAsync(); adminStatus = $"✅ Tafel gedreht · {config?.Yaw:0}°."; }
            catch (Exception ex) { adminStatus = "❌ Drehen fehlgeschlagen: " + ex.Message; throw; }
        }, "Tafel wird gedreht …", false);
        return adminStatus;
    }

    /// <summary>
    /// Checks for no existing board before sending. After the server removes it, the refresh sees a
    /// different config, which queues a rebuild, and ShouldShowBoard keeps the board from being
    /// recreated.
    /// </summary>
    internal static string AdminDelete()
    {
        adminStatus = "⏳ Tafel wird entfernt …";
        OnlineManager.RunOnlineOperation(async () =>
        {
            try { await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_remove_fairground_player_board", new { }); await RefreshAsync(); adminStatus = "✅ Spielertafel serverweit entfernt."; Hud.ShowMessage(adminStatus, 5f); }
            catch (Exception ex) { adminStatus = "❌ Entfernen fehlgeschlagen: " + ex.Message; throw; }
        }, "Spielertafel wird entfernt …", false);
        return adminStatus;
    }
    /// <summary>
    /// Every element is positioned by anchor fractions of a 1000 × 650 canvas. At a scale of 0.0052
    /// the board is about 5.2 × 3.38 world units.
    /// </summary>
    private static void CreateBoard()
    {
        if (!ShouldShowBoard() || boardRoot != null) return;

        boardRoot = CreateUiGameObject("WMD_PlayerLeaderboardBoard");
        // The null-forgiving operator relies on the ShouldShowBoard guard above, which has already
        // rejected a null config.
        boardRoot.transform.position = new Vector3(config!.X, config.Y, config.Z);
        boardRoot.transform.rotation = Quaternion.Euler(0, config.Yaw, 0);
        Canvas canvas = boardRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.sortingOrder = 100;
        CanvasScaler scaler = boardRoot.AddComponent<CanvasScaler>();
        scaler.dynamicPixelsPerUnit = 12f;
        scaler.referencePixelsPerUnit = 100f;
        RectTransform rect = boardRoot.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(1000f, 650f);
        rect.localScale = Vector3.one * 0.0052f;

        Image outer = boardRoot.AddComponent<Image>();
        outer.color = new Color(0.025f, 0.028f, 0.035f, 0.985f);
        // Raycast targets are turned off on every graphic, so the board does not intercept UI
        // pointer raycasts.
        outer.raycastTarget = false;
        GameObject inner = CreatePanel(boardRoot.transform, "Inner", new Color(0.07f, 0.075f, 0.09f, 0.98f), new Vector2(0.018f, 0.025f), new Vector2(0.982f, 0.975f));
        GameObject header = CreatePanel(inner.transform, "Header", new Color(0.78f, 0.49f, 0.06f, 1f), new Vector2(0.015f, 0.79f), new Vector2(0.985f, 0.975f));
        titleText = CreateText(header.transform, "Title", "WIRTSCHAFTSMODUS GALRINIA", 58, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter, new Vector2(0.02f, 0.38f), new Vector2(0.98f, 0.98f));
        subtitleText = CreateText(header.transform, "Subtitle", "★ HALL OF FAME · SPIELER-RANGLISTE ★", 27, FontStyle.Bold, new Color(0.12f, 0.08f, 0.02f, 1f), TextAnchor.MiddleCenter, new Vector2(0.02f, 0.04f), new Vector2(0.98f, 0.42f));
        CreatePanel(inner.transform, "GoldLeft", new Color(0.95f,0.63f,0.08f,1f), new Vector2(0.015f, 0.10f), new Vector2(0.025f, 0.78f));
        CreatePanel(inner.transform, "GoldRight", new Color(0.95f,0.63f,0.08f,1f), new Vector2(0.975f, 0.10f), new Vector2(0.985f, 0.78f));
        onlineText = CreateText(inner.transform, "Online", "", 25, FontStyle.Bold, new Color(0.30f, 1.00f, 0.48f, 1f), TextAnchor.MiddleRight, new Vector2(0.62f, 0.715f), new Vector2(0.95f, 0.79f));

        col1Text = CreateText(inner.transform, "ColRank", "RANG", 23, FontStyle.Bold, new Color(0.95f, 0.72f, 0.19f, 1f), TextAnchor.MiddleCenter, new Vector2(0.045f, 0.66f), new Vector2(0.14f, 0.72f));
        col2Text = CreateText(inner.transform, "ColPlayer", "SPIELER", 23, FontStyle.Bold, new Color(0.95f, 0.72f, 0.19f, 1f), TextAnchor.MiddleLeft, new Vector2(0.15f, 0.66f), new Vector2(0.50f, 0.72f));
        col3Text = CreateText(inner.transform, "ColMoney", "KONTOSTAND", 23, FontStyle.Bold, new Color(0.95f, 0.72f, 0.19f, 1f), TextAnchor.MiddleRight, new Vector2(0.51f, 0.66f), new Vector2(0.76f, 0.72f));
        col4Text = CreateText(inner.transform, "ColVapes", "DENNYSVAPES", 23, FontStyle.Bold, new Color(0.95f, 0.72f, 0.19f, 1f), TextAnchor.MiddleCenter, new Vector2(0.78f, 0.66f), new Vector2(0.95f, 0.72f));

        // Row i spans from top = 0.655 − i·0.052 down 0.047, leaving a 0.005 gap between rows.
        // Example: row 8 runs from 0.239 to 0.192, above the footer, which ends at 0.13.
        for (int i = 0; i < 9; i++)
        {
            float top = 0.655f - i * 0.052f;
            float bottom = top - 0.047f;
            Color rowBg = i % 2 == 0 ? new Color(0.10f, 0.105f, 0.125f, 0.96f) : new Color(0.075f, 0.080f, 0.100f, 0.96f);
            CreatePanel(inner.transform, "RowBg" + i, rowBg, new Vector2(0.038f, bottom), new Vector2(0.962f, top));
            // The first three rank cells are drawn in gold.
            rankTexts[i] = CreateText(inner.transform, "Rank" + i, "", 25, FontStyle.Bold, i < 3 ? new Color(1.0f, 0.78f, 0.20f, 1f) : Color.white, TextAnchor.MiddleCenter, new Vector2(0.045f, bottom), new Vector2(0.14f, top));
            nameTexts[i] = CreateText(inner.transform, "Name" + i, "", 25, FontStyle.Bold, Color.white, TextAnchor.MiddleLeft, new Vector2(0.15f, bottom), new Vector2(0.50f, top));
            moneyTexts[i] = CreateText(inner.transform, "Money" + i, "", 24, FontStyle.Bold, new Color(0.88f, 0.92f, 0.96f, 1f), TextAnchor.MiddleRight, new Vector2(0.51f, bottom), new Vector2(0.76f, top));
            vapeTexts[i] = CreateText(inner.transform, "Vape" + i, "", 25, FontStyle.Bold, new Color(0.95f, 0.72f, 0.19f, 1f), TextAnchor.MiddleCenter, new Vector2(0.78f, bottom), new Vector2(0.95f, top));
        }
        footerText = CreateText(inner.transform, "Footer", "WIRTSCHAFTSMODUS GALRINIA · Gemeinsam auf Reise", 22, FontStyle.Italic, new Color(0.72f, 0.74f, 0.80f, 1f), TextAnchor.MiddleCenter, new Vector2(0.08f, 0.055f), new Vector2(0.92f, 0.13f));
        // A page timer that is already running survives a rebuild, and a new one starts only when
        // none is set.
        if (nextPageSwitch <= 0f) nextPageSwitch = Time.unscaledTime + PageDurationSeconds;
        ApplyBoardText();
    }

    /// <summary>
    /// Passing RectTransform in an Il2Cpp type array makes the object carry a RectTransform from
    /// creation, which the anchor-based layout needs. Il2CppInterop arrays are required when
    /// calling this constructor from managed code.
    /// </summary>
    private static GameObject CreateUiGameObject(string name)
    {
        var components = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Type>(1);
        components[0] = Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>();
        return new GameObject(name, components);
    }

    /// <summary>
    /// Stretched anchors with zero offsets make the panel exactly fill its anchor rectangle inside
    /// the parent.
    /// </summary>
    private static GameObject CreatePanel(Transform parent, string name, Color color, Vector2 min, Vector2 max)
    {
        GameObject go = CreateUiGameObject(name);
        go.transform.SetParent(parent, false);
        RectTransform rect = go.GetComponent<RectTransform>();
        rect.anchorMin = min; rect.anchorMax = max; rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
        Image img = go.AddComponent<Image>(); img.color = color; img.raycastTarget = false;
        return go;
    }

    /// <summary>
    /// Uses the same anchor layout as CreatePanel. Text may spill sideways instead of wrapping and
    /// is cut off vertically, so callers shorten strings with Crop.
    /// </summary>
    private static Text CreateText(Transform parent, string name, string value, int size, FontStyle style, Color color, TextAnchor anchor, Vector2 min, Vector2 max)
    {
        GameObject go = CreateUiGameObject(name);
        go.transform.SetParent(parent, false);
        RectTransform rect = go.GetComponent<RectTransform>();
        rect.anchorMin = min; rect.anchorMax = max; rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
        Text txt = go.AddComponent<Text>();
        txt.font = GetRuntimeFont(); txt.text = value; txt.fontSize = size; txt.fontStyle = style;
        txt.color = color; txt.alignment = anchor; txt.horizontalOverflow = HorizontalWrapMode.Overflow;
        txt.verticalOverflow = VerticalWrapMode.Truncate; txt.raycastTarget = false;
        return txt;
    }

    /// <summary>
    /// Tries Unity's built-in Arial first, then an OS font. Exceptions from either attempt are
    /// swallowed, and the method may return null.
    /// </summary>
    private static Font GetRuntimeFont()
    {
        try
        {
            var legacy = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (legacy != null) return legacy;
        }
        catch { }

        try
        {
            return Font.CreateDynamicFontFromOSFont("Arial", 32);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns early while no board is built, since DestroyBoard nulls nameTexts[0]. All rows are
    /// cleared first, so each page writes only the rows it needs.
    /// </summary>
    private static void ApplyBoardText()
    {
        if (nameTexts[0] == null) return;

        onlineText.text = $"SPIELER: {TotalPlayerCount}   ● ONLINE: {OnlineCount}";
        // The page number is shown one-based, and the total follows EffectivePageCount.
        footerText.text = $"WIRTSCHAFTSMODUS GALRINIA · Seite {pageIndex + 1}/{EffectivePageCount} · Wechsel alle 60 Sekunden";
        ClearRows();

        switch (pageIndex)
        {
            case 0: DrawHallOfFamePage(); break;
            case 1: DrawTotalMoneyPage(); break;
            case 2: DrawCurrentEventPage(); break;
            case 3: DrawVapeHunterPage(); break;
            case 4: DrawServerTodayPage(); break;
            case 5: DrawPlayerOfDayPage(); break;
            case 6: DrawRecordsPage(); break;
            case 7: DrawNewsPage(); break;
            case 8: DrawSeasonRankingPage(); break;
            case 9: DrawSchaustellerRankingPage(); break;
            case LivePageIndex: DrawLiveMessagePage(); break;
            default: DrawHallOfFamePage(); break;
        }
    }

    private static void SetColumns(string c1, string c2, string c3, string c4)
    {
        col1Text.text = c1 ?? "";
        col2Text.text = c2 ?? "";
        col3Text.text = c3 ?? "";
        col4Text.text = c4 ?? "";
    }

    /// <summary>
    /// Besides clearing the text, this restores the name cell's anchors, alignment, colour and font
    /// size. The live page widens and centres those cells and enlarges row 0, and without this
    /// reset other pages would inherit that layout.
    /// </summary>
    private static void ClearRows()
    {
        for (int i = 0; i < 9; i++)
        {
            rankTexts[i].text = "";
            nameTexts[i].text = "";
            moneyTexts[i].text = "";
            vapeTexts[i].text = "";
            nameTexts[i].color = Color.white;
            RectTransform rect = nameTexts[i].rectTransform;
            rect.anchorMin = new Vector2(0.15f, rect.anchorMin.y);
            rect.anchorMax = new Vector2(0.50f, rect.anchorMax.y);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            nameTexts[i].alignment = TextAnchor.MiddleLeft;
            nameTexts[i].fontSize = 25;
        }
    }

    /// <summary>
    /// Row indices outside 0 to 8 are ignored and null strings become empty. The online flag tints
    /// the name green.
    /// </summary>
    private static void SetRow(int row, string c1, string c2, string c3, string c4, bool online = false)
    {
        if (row < 0 || row >= 9) return;
        rankTexts[row].text = c1 ?? "";
        nameTexts[row].text = c2 ?? "";
        moneyTexts[row].text = c3 ?? "";
        vapeTexts[row].text = c4 ?? "";
        nameTexts[row].color = online ? new Color(0.72f, 1f, 0.78f, 1f) : Color.white;
    }

    private static void DrawHallOfFamePage()
    {
        subtitleText.text = "★ HALL OF FAME · SPIELER-RANGLISTE ★";
        SetColumns("RANG", "SPIELER", "KONTOSTAND", "DENNYSVAPES");
        // Sorted again on the client by money, with ties broken by vape count.
        var rows = players.OrderByDescending(x => x.Money).ThenByDescending(x => x.GalriniaVapes).Take(9).ToList();
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // The online marker and the two-space prefix have the same width, so names stay
            // aligned. N0 groups thousands in the current culture.
            SetRow(i, (i + 1) + ".", (row.IsOnline ? "● " : "  ") + Crop(row.PlayerName, 24), $"{row.Money:N0} €", row.GalriniaVapes.ToString(), row.IsOnline);
        }
    }

    private static void DrawTotalMoneyPage()
    {
        subtitleText.text = "★ GESAMTGELD · SERVERVERMÖGEN ★";
        SetColumns("", "STATISTIK", "WERT", "");
        SetRow(0, "", "Gesamtgeld aller Spieler", $"{stats.TotalMoney:N0} €", "");
        SetRow(1, "", "Durchschnitt pro Spieler", $"{stats.AverageMoney:N0} €", "");
        SetRow(2, "", "Spieler insgesamt", $"{TotalPlayerCount:N0}", "");
        SetRow(3, "", "Spieler aktuell online", $"{OnlineCount:N0}", "");
        SetRow(4, "", "Reichster Spieler", Crop(stats.RichestName, 24), $"{stats.RichestMoney:N0} €");
        SetRow(5, "", "GalriniaVapes serverweit", $"{stats.TotalVapes:N0}", "");
    }

    private static void DrawCurrentEventPage()
    {
        subtitleText.text = "★ AKTUELLES EVENT ★";
        SetColumns("", "VERANSTALTUNG", "INFO", "");
        if (currentEvent == null)
        {
            SetRow(2, "", "Aktuell keine Veranstaltung", "–", "");
            SetRow(3, "", "Die nächste Veranstaltung", "erscheint automatisch", "");
            return;
        }
        // Both times are converted to local time for display.
        DateTime start = currentEvent.StartsAt.ToLocalTime(), end = currentEvent.EndsAt.ToLocalTime();
        SetRow(0, "", "Veranstaltung", Crop(currentEvent.Name, 26), "");
        SetRow(1, "", "Ort", Crop(currentEvent.City, 24), "");
        // The start shows only day and month; the end adds the year.
        SetRow(2, "", "Zeitraum", $"{start:dd.MM.} – {end:dd.MM.yyyy}", "");
        SetRow(3, "", "Besucherfaktor", $"x{currentEvent.VisitorFactor:0.00}", "");
        SetRow(4, "", "Status", "LÄUFT JETZT", "");
        SetRow(5, "", "Spieler online", $"{OnlineCount}", "");
    }

    private static void DrawVapeHunterPage()
    {
        subtitleText.text = "★ DENNYSVAPE-JÄGER ★";
        SetColumns("RANG", "SPIELER", "DENNYSVAPES", "STATUS");
        var rows = vapePlayers.OrderByDescending(x => x.GalriniaVapes).ThenByDescending(x => x.Money).Take(9).ToList();
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            SetRow(i, (i + 1) + ".", (row.IsOnline ? "● " : "  ") + Crop(row.PlayerName, 24), row.GalriniaVapes.ToString(), row.IsOnline ? "ONLINE" : "", row.IsOnline);
        }
    }

    private static void DrawServerTodayPage()
    {
        subtitleText.text = "★ HEUTE IM WIRTSCHAFTSMODUS ★";
        SetColumns("", "HEUTE", "WERT", "");
        SetRow(0, "", "Aktive Spieler heute", $"{stats.ActiveToday:N0}", "");
        SetRow(1, "", "GalriniaVapes heute gefunden", $"{stats.VapesToday:N0}", "");
        SetRow(2, "", "Spieler gerade online", $"{OnlineCount:N0}", "");
        SetRow(3, "", "Aktuelles Gesamtgeld", $"{stats.TotalMoney:N0} €", "");
        SetRow(4, "", "GalriniaVapes insgesamt", $"{stats.TotalVapes:N0}", "");
        SetRow(5, "", "Aktuelle Veranstaltung", currentEvent != null ? Crop(currentEvent.Name, 22) : "Keine", "");
        SetRow(6, "", "Saison", DateTime.Now.ToString("MMMM yyyy"), "");
    }

    private static void DrawPlayerOfDayPage()
    {
        subtitleText.text = "★ SPIELER DES TAGES ★";
        SetColumns("RANG", "SPIELER", "VAPES HEUTE", "KONTO");
        // Rows are shown in server order without sorting again.
        if (dailyPlayers.Count == 0) { SetRow(2, "", "Heute noch keine Aktivität", "–", ""); return; }
        for (int i = 0; i < Math.Min(9, dailyPlayers.Count); i++)
        {
            var row = dailyPlayers[i];
            SetRow(i, (i + 1) + ".", (row.IsOnline ? "● " : "  ") + Crop(row.PlayerName, 24), row.VapesToday.ToString(), $"{row.Money:N0} €", row.IsOnline);
        }
    }

    private static void DrawRecordsPage()
    {
        subtitleText.text = "★ SERVER-REKORDE ★";
        SetColumns("", "REKORD", "REKORDHALTER", "WERT");
        SetRow(0, "", "Höchster Kontostand", Crop(stats.RichestName, 22), $"{stats.RichestMoney:N0} €");
        SetRow(1, "", "Meiste GalriniaVapes", Crop(stats.TopVapeName, 22), $"{stats.TopVapes:N0}");
        SetRow(2, "", "Gesamtgeld Server", "Alle Spieler", $"{stats.TotalMoney:N0} €");
        SetRow(3, "", "GalriniaVapes Server", "Alle Spieler", $"{stats.TotalVapes:N0}");
        SetRow(4, "", "Spieler registriert", "Server", $"{TotalPlayerCount:N0}");
        SetRow(5, "", "Spieler heute aktiv", "Heute", $"{stats.ActiveToday:N0}");
    }

    private static void DrawNewsPage()
    {
        subtitleText.text = "★ GALRINIA NEWS ★";
        SetColumns("", "LETZTE MELDUNGEN", "ZEIT", "");
        if (newsRows.Count == 0) { SetRow(2, "", "Noch keine aktuellen Servermeldungen.", "", ""); return; }
        for (int i = 0; i < Math.Min(9, newsRows.Count); i++)
            SetRow(i, "", Crop(newsRows[i].Message, 36), newsRows[i].CreatedAt.ToLocalTime().ToString("dd.MM. HH:mm"), "");
    }


    private static void DrawSeasonRankingPage()
    {
        // The month name comes from the local clock and the current culture, converted to upper
        // case.
        subtitleText.text = "★ SAISONRANGLISTE · " + DateTime.Now.ToString("MMMM yyyy").ToUpperInvariant() + " ★";
        SetColumns("RANG", "SPIELER", "SAISON-PUNKTE", "AKTIV");
        if (seasonRows.Count == 0) { SetRow(2, "", "Noch keine Saisonwerte vorhanden", "–", ""); SetRow(3, "", "Aktivität wird automatisch erfasst", "", ""); return; }
        for (int i = 0; i < Math.Min(9, seasonRows.Count); i++)
        {
            var row = seasonRows[i];
            // Without a park name, the player name gets 24 characters. With one, it gets 17 plus "
            // · " plus 12 for the park, at most 32 characters.
            string name = string.IsNullOrWhiteSpace(row.ParkName) ? Crop(row.PlayerName, 24) : Crop(row.PlayerName, 17) + " · " + Crop(row.ParkName, 12);
            SetRow(i, (i + 1) + ".", name, $"{row.SeasonScore:N0} P", $"{row.ActiveMinutes:N0} Min");
        }
    }

    private static void DrawSchaustellerRankingPage()
    {
        subtitleText.text = "★ SCHAUSTELLER-SCORE · FAIRE GESAMTWERTUNG ★";
        SetColumns("RANG", "SPIELER", "SCORE", "SAISON");
        if (schaustellerRows.Count == 0) { SetRow(2, "", "Noch keine Schausteller-Werte", "–", ""); SetRow(3, "", "Geld allein entscheidet hier nicht", "", ""); return; }
        for (int i = 0; i < Math.Min(9, schaustellerRows.Count); i++)
        {
            var row = schaustellerRows[i];
            string name = string.IsNullOrWhiteSpace(row.ParkName) ? Crop(row.PlayerName, 24) : Crop(row.PlayerName, 17) + " · " + Crop(row.ParkName, 12);
            SetRow(i, (i + 1) + ".", name, $"{row.SchaustellerScore:N0}", $"{row.SeasonScore:N0} P");
        }
    }

    /// <summary>
    /// If the live message is gone by draw time, the page index resets and the hall of fame is
    /// drawn in its place.
    /// </summary>
    private static void DrawLiveMessagePage()
    {
        if (liveMessage == null)
        {
            pageIndex = 0;
            DrawHallOfFamePage();
            return;
        }

        subtitleText.text = liveMessage.Important ? "★ WICHTIGE LIVE-MELDUNG ★" : "★ LIVE-TAFEL ★";
        SetColumns("", "", "", "");

        // Widens the name cells to 0.08–0.92 and centres them. ClearRows undoes this on the next
        // draw.
        for (int i = 0; i < 9; i++)
        {
            RectTransform rect = nameTexts[i].rectTransform;
            rect.anchorMin = new Vector2(0.08f, rect.anchorMin.y);
            rect.anchorMax = new Vector2(0.92f, rect.anchorMax.y);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            nameTexts[i].alignment = TextAnchor.MiddleCenter;
        }

        nameTexts[0].fontSize = 31;
        string title = string.IsNullOrWhiteSpace(liveMessage.Title) ? "WIRTSCHAFTSMODUS GALRINIA INFORMIERT" : liveMessage.Title.Trim();
        // Row 1 is left empty as a spacer. The body starts at row 2, which leaves seven rows (2 to
        // 8) for message lines.
        SetRow(0, "", Crop(title, 36), "", "");

        // Carriage returns are removed and the message is split on newlines. Blank lines are
        // skipped, and lines beyond row 8 are dropped.
        string[] lines = (liveMessage.Message ?? "").Replace("\r", "").Split('\n');
        int target = 2;
        for (int l = 0; l < lines.Length && target < 9; l++)
        {
            string rest = lines[l].Trim();
            if (rest.Length == 0) continue;
            while (rest.Length > 42 && target < 9)
            {
                // LastIndexOf searches backward from index 42 inclusive. Example: a 50-character
                // line with its last space at index 30 puts 30 characters on one row and the
                // trimmed remaining 19 on the next.
                int cut = rest.LastIndexOf(' ', 42);
                // A space before index 18, or none at all (−1), would leave a very short fragment,
                // so the line is cut hard at 42 instead.
                if (cut < 18) cut = 42;
                SetRow(target++, "", rest.Substring(0, cut).Trim(), "", "");
                rest = rest.Substring(cut).Trim();
            }
            if (target < 9 && rest.Length > 0) SetRow(target++, "", Crop(rest, 42), "", "");
        }

        // No body row was written, for example because the message was empty or whitespace, so a
        // placeholder goes on row 3.
        if (target == 2)
        {
            SetRow(3, "", "Keine Nachricht eingetragen.", "", "");
        }
    }

    /// <summary>
    /// Keeps at most max characters including the ellipsis, for example Crop("abcdef", 4) gives
    /// "abc…". Null or empty input returns an empty string.
    /// </summary>
    private static string Crop(string value, int max)
    {
        if (string.IsNullOrEmpty(value)) return "";
        return value.Length <= max ? value : value.Substring(0, max - 1) + "…";
    }

    /// <summary>
    /// Nulling every reference makes the boardRoot check in CreateBoard and the nameTexts[0] check
    /// in ApplyBoardText both see no board. Unity performs the actual Destroy at the end of the
    /// frame.
    /// </summary>
    private static void DestroyBoard()
    {
        if (boardRoot != null) UnityEngine.Object.Destroy(boardRoot);
        boardRoot = null; titleText = null; subtitleText = null; onlineText = null;
        col1Text = col2Text = col3Text = col4Text = null;
        for (int i = 0; i < 9; i++) { rankTexts[i] = nameTexts[i] = moneyTexts[i] = vapeTexts[i] = null; }
        footerText = null;
    }

    /// <summary>
    /// The single placement row read by RefreshAsync. SameConfig compares it field by field to
    /// decide on a rebuild.
    /// </summary>
    internal sealed class BoardConfig
    {
        [JsonPropertyName("scene")] public string Scene { get; set; } = "";
        [JsonPropertyName("x")] public float X { get; set; }
        [JsonPropertyName("y")] public float Y { get; set; }
        [JsonPropertyName("z")] public float Z { get; set; }
        [JsonPropertyName("yaw")] public float Yaw { get; set; }
        [JsonPropertyName("active")] public bool Active { get; set; }
    }

    /// <summary>
    /// The dennysvapes column maps to GalriniaVapes. Only the first row's OnlineTotal and
    /// PlayerTotal are read, through OnlineCount and TotalPlayerCount.
    /// </summary>
    internal sealed class BoardPlayer
    {
        [JsonPropertyName("player_name")] public string PlayerName { get; set; } = "";
        [JsonPropertyName("money")] public decimal Money { get; set; }
        [JsonPropertyName("dennysvapes")] public int GalriniaVapes { get; set; }
        [JsonPropertyName("is_online")] public bool IsOnline { get; set; }
        [JsonPropertyName("online_total")] public int OnlineTotal { get; set; }
        [JsonPropertyName("player_total")] public int PlayerTotal { get; set; }
    }

    /// <summary>
    /// One aggregate row. Without one, the pages show zeros and empty names.
    /// </summary>
    internal sealed class BoardStats
    {
        [JsonPropertyName("total_money")] public decimal TotalMoney { get; set; }
        [JsonPropertyName("average_money")] public decimal AverageMoney { get; set; }
        [JsonPropertyName("total_vapes")] public int TotalVapes { get; set; }
        [JsonPropertyName("vapes_today")] public int VapesToday { get; set; }
        [JsonPropertyName("active_today")] public int ActiveToday { get; set; }
        [JsonPropertyName("richest_name")] public string RichestName { get; set; } = "";
        [JsonPropertyName("richest_money")] public decimal RichestMoney { get; set; }
        [JsonPropertyName("top_vape_name")] public string TopVapeName { get; set; } = "";
        [JsonPropertyName("top_vapes")] public int TopVapes { get; set; }
    }

    /// <summary>
    /// StartsAt and EndsAt are shown in local time, and VisitorFactor with two decimals.
    /// </summary>
    internal sealed class CurrentEventRow
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("city")] public string City { get; set; } = "";
        [JsonPropertyName("starts_at")] public DateTime StartsAt { get; set; }
        [JsonPropertyName("ends_at")] public DateTime EndsAt { get; set; }
        [JsonPropertyName("visitor_factor")] public decimal VisitorFactor { get; set; }
    }

    internal sealed class DailyPlayerRow
    {
        [JsonPropertyName("player_name")] public string PlayerName { get; set; } = "";
        [JsonPropertyName("vapes_today")] public int VapesToday { get; set; }
        [JsonPropertyName("money")] public decimal Money { get; set; }
        [JsonPropertyName("is_online")] public bool IsOnline { get; set; }
    }

    internal sealed class NewsRow
    {
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Important together with a newer UpdatedAt makes Update force the live page.
    /// </summary>
    internal sealed class LiveMessageRow
    {
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("important")] public bool Important { get; set; }
        [JsonPropertyName("updated_at")] public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// The season and Schausteller pages show player, park, both scores and active minutes.
    /// </summary>
    internal sealed class SeasonBoardRow
    {
        [JsonPropertyName("player_name")] public string PlayerName { get; set; } = "";
        [JsonPropertyName("park_name")] public string ParkName { get; set; } = "";
        [JsonPropertyName("season_key")] public string SeasonKey { get; set; } = "";
        [JsonPropertyName("season_score")] public int SeasonScore { get; set; }
        [JsonPropertyName("schausteller_score")] public int SchaustellerScore { get; set; }
        [JsonPropertyName("season_profit")] public decimal SeasonProfit { get; set; }
        [JsonPropertyName("season_visitors")] public int SeasonVisitors { get; set; }
        [JsonPropertyName("season_plays")] public int SeasonPlays { get; set; }
        [JsonPropertyName("active_minutes")] public int ActiveMinutes { get; set; }
        [JsonPropertyName("money")] public decimal Money { get; set; }
    }
}
