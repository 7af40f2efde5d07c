/*
 * Central manager menu drawn with Unity IMGUI and toggled by Ctrl+Q. This part holds the menu's
 * per-frame input handling, the admin panel for server-wide bonus events and the Vape search
 * round, and the theme drawing helpers. Update runs before the GUI pass and records at most one
 * left click per frame, flipped into GUI coordinates. Admin requests share moderationBusy and
 * moderationToken and run through StartModerationTask, whose async body returns a callback that
 * carries the resulting state change. Confirmation state lives in static fields across frames, and
 * the draw methods drop it as soon as the thing it refers to changes.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using MelonLoader;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Il2CppSteamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Profiling;
using JalsaVel.Core;

namespace JalsaVel.UI
{
internal static partial class FairgroundManagerMenu
{
    /// <summary>
    /// Selects which admin area is shown; switching it through DrawAdminEventTabs clears the
    /// selection, focus and every pending event or Vape confirmation.
    /// </summary>
    private static ModerationArea moderationArea;
    private static AdminEventPreset adminEventPreset = AdminEventPreset.Evening;
    /// <summary>
    /// Stays true only after a successful load of the running events. Starting an event needs it,
    /// so a failed or pending load blocks Events.
    /// </summary>
    private static bool adminEventsLoaded;
    /// <summary>
    /// A non-null draft means the preview and start confirmation is shown in place of the input
    /// fields.
    /// </summary>
    private static EventDraft adminEventPreview;
    /// <summary>
    /// Nonzero means the stop confirmation is open for the running event with this id. Zero means
    /// no stop is pending.
    /// </summary>
    private static long adminEventStopId;
    private static long adminVapeStopId; // round id confirmed for the admin Vape stop dialog
    /// <summary>
    /// The Vape confirmation being shown. None shows the normal buttons instead.
    /// </summary>
    private static AdminVapeAction adminVapeAction = AdminVapeAction.None;

    private static bool open;
    private static Tab activeTab;
    private static bool dashboardNotificationsOpen;
    private static int achievementCategoryIndex;
    private static int achievementCategoryPage;
    private static int achievementCardPage;
    private static bool purchaseConfirm;
    private static decimal purchaseRidePrice;
    /// <summary>
    /// Set by Update only in the frame the left button went down, and cleared at the start of the
    /// next Update. A click therefore never carries over to a later frame.
    /// </summary>
    private static bool mouseClickPending;
    /// <summary>
    /// The click position in IMGUI coordinates, with the origin at the top left.
    /// </summary>
    private static Vector2 mouseGuiPosition;
    private static int gastroPage;
    private static int gastroInventoryPage;
    private static bool saleConfirm;
    private static bool saleIsGastro;
    private static decimal saleObjectPrice;
    private const string DeveloperPasswordHash = "<DEVELOPER_PASSWORD_SHA256>";
    private static bool developerUnlocked;
    private static bool developerSearchActionMode;
    private static bool developerPlayerBoardMode;
    private static bool developerVideoBoardMode;
    private static bool developerDecorationMode;
    private static int decoCatalogPage;
    private static bool decoAdBoardMode;
    private static int adBoardRideIndex;
    private static int adBoardListPage;
    private static bool adBoardDeleteConfirm;
    private static int dpShopCategoryIndex;
    private static int dpShopPage;
    private static int decoPlacementPage;
    private static int decoSelectedCatalogIndex;
    private static int developerDecoCatalogPage;
    private static long developerDecoDeleteConfirmId;
    private static int openCloseDebugRideIndex;
    private static int maintenanceRideIndex;
    private static bool showRidePartsInventory;
    private static bool showRidePersonnel;
    private static bool showTechnicianGameplay;
    private static int ridePartsInventoryPage;
    private static int parkMapPage;
    private static int travelTab;
    private static int travelCalendarPage;
    private static int travelSelectedPlaceIndex;
    private static int travelSelectedAssetIndex;
    private static int auctionRideIndex;
    private static int auctionPage;
    private static int guildTab;
    private static int guildSetupPage;
    private static int guildActiveField;
    private static bool guildUppercase;
    private static int guildInventorySelectedIndex;
    private static int guildMemberSelectedIndex;
    private static int guildInventoryPage;
    private static int guildChatScrollOffset;
    private static int guildChatLastCount;
    private static int guildChatUnreadCount;
    private static int onlineChatScrollOffset;
    private static int onlineChatLastCount;
    private static int onlineChatUnreadCount;
    private static int announcerRideIndex;
    private static int announcerPage;
    private static bool onlineProfileDraftInitialized;
    private static bool onlineProfileLastLocked;
    private static int onlineLeaderboardPage;
    private static int onlineLeaderboardMode;
    private static bool onlineChatUppercase;
    /// <summary>
    /// A maximum length of 220 characters.
    /// </summary>
    private const int OnlineChatMaxLength = 220;
    private static int supportCategoryIndex;
    private static long selectedSupportTicketId;
    private static int supportTicketPage;
    private static int companyLogoSymbolDraft;
    private static int companyLogoShapeDraft;
    private static int companyLogoBackgroundDraft;
    private static bool companyLogoFilesScanned;
    private static bool companyDraftInitialized;
    private static bool companyLastLocked;
    private static bool companyEditMode;
    private static Task<CompanyLogoImportResult> companyLogoImportTask;
    private static bool companyLogoDeleteConfirm;
    private static bool caravanSellConfirm;
    private static int ridePage;
    /// <summary>
    /// Five entries.
    /// </summary>
    private const int ModerationPageSize = 5;
    private static DateTime moderationExpiresUtc;
    private static ModerationAccount moderationSelection;
    private static int moderationOffset;
    private static bool moderationMore;
    private static bool moderationOwner;
    private static bool moderationBusy;
    private static bool moderationLoaded;
    private static int moderationGeneration;
    private static ModerationField moderationFocusedField;
    private static bool moderationInputUnavailable;

    /// <summary>
    /// Restores every admin event and Vape field to its starting value: Accounts area, the Evening
    /// preset, the custom inputs "30" minutes and "0" percent, no preview and no pending stops.
    /// adminEventsLoaded also becomes false, so the events must be loaded again before one can be
    /// started.
    /// </summary>
    private static void ResetAdminEvents() { moderationArea = ModerationArea.Accounts; adminEventPreset = AdminEventPreset.Evening; adminEventsLoaded = false; adminRunningEvents = Array.Empty<OnlineManager.EventEntry>(); adminEventTitle = adminEventStatus = ""; adminEventMinutes = "30"; adminEventVisitors = adminEventRevenue = "0"; adminEventPreview = null; adminEventStopId = adminVapeStopId = 0; adminVapeAction = AdminVapeAction.None; }
    private static void DrawAdminEventTabs(Rect area)
    {
        // Tab buttons are 132 wide and advance by 141, which leaves a 9 pixel gap between them.
        float x = area.x + 24, y = area.y + 43;
        foreach (var tab in AdminEventTabs)
        {
            Rect box = new(x, y, 132, 29);
            // ManualButton is evaluated before the area comparison, so clicking the tab that is
            // already active changes nothing. While a request runs, the tabs are not drawn at all.
            if (!moderationBusy && ManualButton(box, tab.Label) && moderationArea != tab.Area)
            { moderationArea = tab.Area; moderationSelection = null; moderationReason = ""; moderationFocusedField = ModerationField.None;
                adminEventPreview = null; adminEventStopId = 0; adminVapeAction = AdminVapeAction.None;
                // Opening Events always reloads the running list. A start decision therefore never
                // rests on a list from an earlier visit.
                if (tab.Area == ModerationArea.Events) RequestAdminEvents(); }
            if (moderationArea == tab.Area) DrawAccentLine(new Rect(x + 2, y + 27, 128, 2));
            x += 141;
        }
    }
    private static void DrawAdminEvents(Rect area)
    {
        float x = area.x + 24;
        float y = area.y + 82;
        // Four preset cards with three 8 pixel gaps share the width. For example, a width of 600
        // gives (600 - 24) / 4 = 144 per card.
        float width = area.width - 48, cardWidth = (width - 24) / 4;
        DrawEventPreset(AdminEventPreset.Evening, new Rect(x, y, cardWidth, 30), "Feierabendkirmes");
        DrawEventPreset(AdminEventPreset.Family, new Rect(x + cardWidth + 8, y, cardWidth, 30), "Familientag");
        DrawEventPreset(AdminEventPreset.Custom, new Rect(x + (cardWidth + 8) * 2, y, cardWidth, 30), "Eigenes Event");
        DrawEventPreset(AdminEventPreset.Vape, new Rect(x + (cardWidth + 8) * 3, y, cardWidth, 30), "Vape-Suche");
        y += 42;
        // The Vape preset draws its own panel and skips all bonus event UI below.
        if (adminEventPreset == AdminEventPreset.Vape) { DrawAdminVape(x, y, width); return; }
        // Only the first running entry is shown and used for the stop and start checks.
        var running = adminRunningEvents.FirstOrDefault(e => e.IsRunning);
        GUI.Box(new Rect(x, y, width, 52), GUIContent.none);
        string status = !adminEventsLoaded ? "Eventstatus nicht geladen." : running == null ? "Kein Bonus-Event aktiv." :
            $"{running.Title} · noch {FormatEventTime(running.EndDate)}";
        GUI.Label(new Rect(x + 10, y + 5, width - 136, 24), status);
        if (running != null) GUI.Label(new Rect(x + 10, y + 27, width - 20, 20), EventBonuses(running.VisitorBonusPercent, running.RevenueBonusPercent));
        if (!moderationBusy && ManualButton(new Rect(x + width - 117, y + 8, 107, 28), "Aktualisieren"))
            RequestAdminEvents();
        y += 63;
        // Drops a stop confirmation once its event is no longer the running one, for example after
        // a refresh. The null-forgiving access below relies on this reset.
        if (adminEventStopId > 0 && (running == null || running.Id != adminEventStopId))
            adminEventStopId = 0;
        if (adminEventStopId > 0)
        {
            GUI.Label(new Rect(x, y, width, 24), "„" + running!.Title + "“ für alle Spieler beenden?");
            if (!moderationBusy && ManualButton(new Rect(x, y + 28, 156, 32), "Jetzt beenden")) SaveAdminEvent(null, adminEventStopId);
            if (!moderationBusy && ManualButton(new Rect(x + 166, y + 28, 110, 32), "Abbrechen")) adminEventStopId = 0;
            y += 66;
        }
        else if (running != null && !moderationBusy && ManualButton(new Rect(x, y, 192, 30), "Vorzeitig beenden …"))
        { adminEventStopId = running.Id; adminEventPreview = null; moderationFocusedField = ModerationField.None; y += 36; }
        if (adminEventStopId == 0 && adminEventPreview != null)
        {
            var draft = adminEventPreview;
            GUI.Label(new Rect(x, y, width, 22), $"Serverweite Vorschau: {draft.Title} · {draft.Minutes} Minuten");
            GUI.Label(new Rect(x, y + 24, width, 22), EventBonuses(draft.Visitors, draft.Revenue));
            // Start is offered only while no event runs, even when a preview still exists.
            if (running == null && !moderationBusy && ManualButton(new Rect(x, y + 52, 144, 33), "Jetzt starten")) SaveAdminEvent(draft, 0);
            if (!moderationBusy && ManualButton(new Rect(x + 154, y + 52, 122, 33), "Zurück")) adminEventPreview = null;
            y += 94;
        }
        else if (adminEventStopId == 0 && running == null)
        {
            // Only the Custom preset shows editable fields. The fixed presets just print the draft
            // that DraftFromFields returns for them.
            if (adminEventPreset == AdminEventPreset.Custom)
            {
                GUI.Label(new Rect(x, y, width, 21), "Eventname (max. 64 Zeichen)");
                adminEventTitle = DrawModerationField(new Rect(x, y + 23, width, 29), ModerationField.EventTitle, adminEventTitle, 64, false);
                y += 58; float numberWidth = (width - 16) / 3f;
                adminEventMinutes = DrawAdminEventNumber(x, y, numberWidth, "Minuten (5–180)", ModerationField.EventMinutes, adminEventMinutes);
                adminEventVisitors = DrawAdminEventNumber(x + numberWidth + 8, y, numberWidth, "Besucher % (0–100)", ModerationField.EventVisitors, adminEventVisitors);
                adminEventRevenue = DrawAdminEventNumber(x + (numberWidth + 8) * 2, y, numberWidth, "Umsatz % (0–100)", ModerationField.EventRevenue, adminEventRevenue);
                y += 60;
            }
            else
            {
                var draft = DraftFromFields();
                GUI.Label(new Rect(x, y, width, 24), $"{draft.Title} · {draft.Minutes} Minuten · {EventBonuses(draft.Visitors, draft.Revenue)}");
                y += 30;
            }
            // The preview needs a loaded event list. A null draft, meaning invalid input, leaves
            // the preview closed and puts the input rules into the status line.
            if (adminEventsLoaded && !moderationBusy && ManualButton(new Rect(x, y, 144, 31), "Vorschau"))
            { adminEventPreview = DraftFromFields(); moderationFocusedField = ModerationField.None; adminEventStatus = adminEventPreview == null ? "Name, 5–180 Minuten und mindestens einen Bonus (1–100 %) eingeben." : ""; }
            y += 38;
        }
        GUI.Label(new Rect(x, y, width, 26), moderationBusy ? "Event-Anfrage läuft …" : adminEventStatus);
    }
    private static void DrawEventPreset(AdminEventPreset preset, Rect box, string title)
    {
        // Re-clicking the active preset does nothing. Choosing Vape queues a visible search
        // refresh, and the bonus presets load the events only if they are not loaded yet.
        if (!moderationBusy && ManualButton(box, title) && adminEventPreset != preset)
        {
            adminEventPreset = preset; adminEventStopId = 0; adminVapeAction = AdminVapeAction.None;
            adminEventPreview = null; moderationFocusedField = ModerationField.None;
            if (preset == AdminEventPreset.Vape) FairgroundSearchActionManager.QueueRefresh(silent: false);
            else if (!adminEventsLoaded) RequestAdminEvents();
        }
        if (adminEventPreset == preset) DrawAccentLine(new Rect(box.x + 2, box.y + box.height - 2, box.width - 4, 2));
    }
    /// <summary>
    /// Builds the draft that would be sent. Evening gives 30 minutes with +20 % revenue, and Family
    /// gives 60 minutes with +25 % visitors. Custom input gives a draft only when the trimmed title
    /// is non-empty with no control characters, minutes are 5–180, both bonuses are 0–100 and at
    /// least one bonus is nonzero. For example, "200" minutes, or both bonuses at "0", returns
    /// null.
    /// </summary>
    private static EventDraft DraftFromFields()
    {
        if (adminEventPreset == AdminEventPreset.Evening) return new("Feierabendkirmes", 30, 0, 20);
        if (adminEventPreset == AdminEventPreset.Family) return new("Familientag", 60, 25, 0);
        string title = adminEventTitle.Trim();
        if (title.Length == 0 || title.Any(char.IsControl) || !ParseAdminEventNumber(adminEventMinutes, 5, 180, out int minutes) ||
            !ParseAdminEventNumber(adminEventVisitors, 0, 100, out int visitors) || !ParseAdminEventNumber(adminEventRevenue, 0, 100, out int revenue) ||
            visitors + revenue == 0) return null;
        return new(title, minutes, visitors, revenue);
    }
    /// <summary>
    /// NumberStyles.None accepts only plain digits, so " 30", "+5" or "-5" fail. A number out of
    /// range fails even when it parses.
    /// </summary>
    private static bool ParseAdminEventNumber(string value, int lo, int hi, out int n) => int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out n) && n >= lo && n <= hi;
    private static string DrawAdminEventNumber(float x, float y, float w, string label, ModerationField field, string value)
    {
        // Input is capped at 3 characters, which is enough for the largest allowed value of 180.
        GUI.Label(new Rect(x, y, w, 20), label); return DrawModerationField(new Rect(x, y + 22, w, 29), field, value, 3, false);
    }
    /// <summary>
    /// Leaves out a zero bonus. For example, (0, 20) gives "+20 % Umsatz", and 12.5 prints as
    /// "12.5". With both at zero, the revenue form "+0 % Umsatz" is shown.
    /// </summary>
    private static string EventBonuses(decimal visitors, decimal revenue) => visitors == 0 ? $"+{revenue:0.##} % Umsatz" : revenue == 0 ? $"+{visitors:0.##} % Besucher" : $"+{visitors:0.##} % Besucher · +{revenue:0.##} % Umsatz";
    /// <summary>
    /// Formats the time left as total minutes and seconds, so 125 seconds gives "2:05" and 75
    /// minutes 3 seconds gives "75:03". A past end time shows "0:00".
    /// </summary>
    private static string FormatEventTime(DateTime end) { var remaining = end.ToUniversalTime() - DateTime.UtcNow; return remaining.TotalSeconds <= 0 ? "0:00" : $"{(int)remaining.TotalMinutes}:{remaining.Seconds:00}"; }
    /// <summary>
    /// A JSON null reply becomes an empty array. A failed request or invalid JSON throws to the
    /// caller.
    /// </summary>
    private static async Task<OnlineManager.EventEntry[]> LoadAdminEvents(string token) => JsonSerializer.Deserialize<OnlineManager.EventEntry[]>(await OnlineManager.SendGameModerationAsync(token, "admin_wm_running_events", new { })) ?? Array.Empty<OnlineManager.EventEntry>();
    private static void RequestAdminEvents()
    {
        // Works only for the owner and only while no other moderation request runs.
        if (!moderationOwner || moderationBusy) return;
        // Clears the list, confirmations and status before loading, so nothing is offered from
        // stale data while the request is pending.
        adminEventsLoaded = false; adminRunningEvents = Array.Empty<OnlineManager.EventEntry>(); adminEventPreview = null; adminEventStopId = 0; adminEventStatus = "";
        string token = moderationToken;
        // A failed load keeps Events blocked, so an unknown running state cannot lead to a second event.
        StartModerationTask(async () => { try { var events = await LoadAdminEvents(token); return () => { adminRunningEvents = events; adminEventsLoaded = true; }; } catch { return () => adminEventStatus = "Eventstatus nicht bestätigt. Bitte aktualisieren."; } });
    }
    /// <summary>
    /// A null draft means stop the event with stopId. Any other draft means start it. A call with
    /// no draft and no positive id does nothing.
    /// </summary>
    private static void SaveAdminEvent(EventDraft draft, long stopId)
    {
        if (!moderationOwner || moderationBusy || !adminEventsLoaded || draft == null && stopId <= 0) return;
        // The confirmations close at once, so the same action cannot be confirmed twice while the
        // request runs.
        string token = moderationToken; adminEventPreview = null; adminEventStopId = 0;
        StartModerationTask(async () => {
            bool success = draft == null ? await OnlineManager.StopEventAsync(token, stopId) : await OnlineManager.StartEventAsync(token, draft.Title, draft.Minutes, draft.Visitors, draft.Revenue);
            // A rejected action leaves the loaded list untouched and only sets the status.
            if (!success) return () => adminEventStatus = draft == null ? "Event konnte nicht beendet werden."
                : "Serverweites Event konnte nicht gestartet werden.";
            // After a successful action the running list is reloaded. If that reload fails, the
            // list is marked unloaded, which blocks further starts until a refresh succeeds.
            try { var events = await LoadAdminEvents(token); return () => { adminRunningEvents = events; adminEventsLoaded = true; adminEventStatus = draft == null ? "Event vorzeitig beendet." : "Event läuft serverweit für alle Spieler."; }; }
            catch { return () => { adminEventsLoaded = false; adminRunningEvents = Array.Empty<OnlineManager.EventEntry>(); adminEventStatus = "Aktion ausgeführt. Eventstatus ist unbestätigt."; }; }
        });
    }
    private static void DrawAdminVape(float x, float y, float w)
    {
        // Buttons are hidden while a request runs or while a round start or stop is still pending
        // at the search manager.
        bool canDo = !moderationBusy && !FairgroundSearchActionManager.OwnerRoundActionPending;
        long id = FairgroundSearchActionManager.CampaignId; int points = FairgroundSearchActionManager.PointsForCurrentScene.Count;
        GUI.Label(new Rect(x, y, w, 24), id > 0 ? $"Vape-Suche · Runde #{id} läuft" : "Vape-Suche · keine aktive Runde");
        GUI.Label(new Rect(x, y + 26, w, 23), $"{FairgroundSearchActionManager.CurrentScene} · {points} Fundorte (mind. 3)");
        GUI.Label(new Rect(x, y + 51, w, 23), "Serverweite Suche. Sie endet durch den Admin, nicht per Countdown.");
        // A stop confirmation becomes invalid when the campaign id changes after it was confirmed,
        // for example because the round ended or a new one began.
        if (adminVapeAction == AdminVapeAction.Stop && id != adminVapeStopId) adminVapeAction = AdminVapeAction.None;
        // A start confirmation becomes invalid once a round is running or the scene has fewer than
        // 3 search points.
        if (adminVapeAction is AdminVapeAction.Small or AdminVapeAction.Large && (id > 0 || points < 3)) adminVapeAction = AdminVapeAction.None;
        if (adminVapeAction != AdminVapeAction.None)
        {
            string question = adminVapeAction switch {
                AdminVapeAction.Small => $"Kleine Runde: bis zu {Math.Min(5, points)} Funde · Abschlussbonus 1.500 €",
                AdminVapeAction.Large => $"Große Runde: bis zu {Math.Min(10, points)} Funde · Abschlussbonus 5.000 €",
                _ => $"Runde #{adminVapeStopId} für alle Spieler beenden?"
            };
            GUI.Label(new Rect(x, y + 80, w, 24), question);
            string button = adminVapeAction == AdminVapeAction.Stop ? "Jetzt beenden" : "Jetzt starten";
            if (canDo && ManualButton(new Rect(x, y + 108, 132, 31), button))
            {
                switch (adminVapeAction) {
                    case AdminVapeAction.Small: FairgroundSearchActionManager.AdminStartSmallRound(moderationToken); break;
                    case AdminVapeAction.Large: FairgroundSearchActionManager.AdminStartLargeRound(moderationToken); break;
                    // The stop call takes only the token, not adminVapeStopId. The id serves just
                    // to check that the confirmed round is still the current one.
                    case AdminVapeAction.Stop: FairgroundSearchActionManager.AdminStopRound(moderationToken); break; }
                adminVapeAction = AdminVapeAction.None;
            }
            if (canDo && ManualButton(new Rect(x + 142, y + 108, 122, 31), "Abbrechen")) adminVapeAction = AdminVapeAction.None;
            // Moves the status label down so it sits below the confirmation buttons.
            y += 33;
        }
        else
        {
            if (canDo && ManualButton(new Rect(x, y + 80, 112, 29), "Aktualisieren")) FairgroundSearchActionManager.QueueRefresh();
            // Start buttons appear only with no active round and at least 3 points. Otherwise a
            // running round offers only the stop.
            if (canDo && id == 0 && points >= 3)
            {
                if (ManualButton(new Rect(x + 123, y + 80, 108, 29), "Kleine Runde …")) adminVapeAction = AdminVapeAction.Small;
                if (ManualButton(new Rect(x + 242, y + 80, 110, 29), "Große Runde …")) adminVapeAction = AdminVapeAction.Large;
            }
            else if (canDo && id > 0 && ManualButton(new Rect(x + 123, y + 80, 148, 29), "Runde beenden …")) { adminVapeStopId = id; adminVapeAction = AdminVapeAction.Stop; }
        }
        GUI.Label(new Rect(x, y + 117, w, 25), FairgroundSearchActionManager.AdminStatus);
    }

    internal static bool IsOpen => open;

    /// <summary>
    /// Case-insensitive tab names. An unknown name leaves the menu unchanged and closed.
    /// </summary>
    internal static void OpenTabFromExternal(string tabName)
    {
        if (Enum.TryParse(tabName, ignoreCase: true, out Tab tab))
        {
            activeTab = tab;
            activeMenuGroup = GroupForTab(tab);
            SetOpen(true);
        }
    }
    internal static void Initialize()
    {
        // Without a company profile the menu opens directly on the company tab.
        activeTab = CompanyProfileManager.IsLocked ? Tab.Rides : Tab.Company;
        // Keeps the menu group in step with the tab it opens on.
        activeMenuGroup = GroupForTab(activeTab);
        ModLog.Debug("[ManagerUI] Wirtschaftsmodus von Galrinia v5.0.30 bereit – STRG+Q öffnet das zentrale Menü.");
    }

    internal static void Update()
    {
        // A click acts in the frame it was made or not at all, even when no control takes it.
        mouseClickPending = false;
        // Without a keyboard device the frame ends here, so no click is recorded either.
        var keyboard = Keyboard.current;
        if (keyboard == null) return;
        bool ctrl = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
        bool alt = keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed;

        // CTRL+ALT+Q toggles the economy mode; checked before the plain
        // CTRL+Q toggle below so the combination is never shadowed.
        if (ctrl && alt && keyboard.qKey.wasPressedThisFrame)
        {
            SetEconomyModeEnabled(!ModSettings.Current.EconomyModeEnabled);
            return;
        }
        // Toggling the menu ends the frame, so the same key press is not also read as chat or
        // guild typing.
        if (ctrl && keyboard.qKey.wasPressedThisFrame)
        {
            SetOpen(!open);
            return;
        }
        else if (open && keyboard.escapeKey.wasPressedThisFrame)
        {
            SetOpen(false);
            return;
        }

        // Clear the moderation draft whenever it's closed / leaving the tab.
        if (!open || activeTab != Tab.OnlineModeration)
            ClearModerationInput();
        if (open && activeTab == Tab.Online && onlinePage == OnlinePage.Chat)
            UpdateOnlineChatKeyboard(keyboard);

        if (open && activeTab == Tab.Guild)
        {
            // With a guild, guild tab 5 always keeps guild field 5 active, so keyboard input goes
            // to it.
            if (guildTab == 5 && GuildCommunityManager.HasGuild)
                guildActiveField = 5;
            if (guildActiveField > 0)
                UpdateGuildKeyboard(keyboard);
        }
        var pointer = Mouse.current;
        if (open && pointer != null && pointer.leftButton.wasPressedThisFrame)
        {
            Vector2 mouse = pointer.position.ReadValue();
            // Input System places the origin at the bottom left and IMGUI at the top left, so y is
            // flipped. For example, at a screen height of 1080, a mouse y of 1000 becomes 80.
            mouseGuiPosition = new Vector2(mouse.x, Screen.height - mouse.y);
            mouseClickPending = true;
        }
    }

    internal static void MaintainInputCapture()
    {
        // Renews the cursor capture only while the menu is open.
        if (open) ModCursorManager.Maintain("ManagerMenu");
    }

    /// <summary>
    /// Tints the box by the active shop theme, and strong gives a darker and more opaque shade. The
    /// previous GUI.color is restored, so later controls are not tinted. Unknown theme ids fall
    /// back to the default grey-blue.
    /// </summary>
    private static void DrawUiPanel(Rect rect, bool strong = false)
    {
        var old = GUI.color;
        GUI.color = Core.DpShopManager.ActiveMenuTheme switch
        {
            "theme_gold" => strong
                ? new Color(0.48f, 0.34f, 0.10f, 0.97f)
                : new Color(0.40f, 0.30f, 0.14f, 0.93f),
            "theme_blue" => strong
                ? new Color(0.14f, 0.31f, 0.52f, 0.97f)
                : new Color(0.16f, 0.30f, 0.46f, 0.93f),
            "theme_neon" => strong
                ? new Color(0.44f, 0.16f, 0.58f, 0.97f)
                : new Color(0.36f, 0.16f, 0.48f, 0.93f),
            _ => strong ? new Color(0.18f, 0.20f, 0.27f, 0.96f)
                : new Color(0.25f, 0.27f, 0.34f, 0.92f)
        };
        GUI.Box(rect, GUIContent.none, GUI.skin.box);
        GUI.color = old;
    }

    /// <summary>
    /// The accent color for the active theme, with violet for unknown ids.
    /// </summary>
    private static Color ActiveThemeAccent() => Core.DpShopManager.ActiveMenuTheme switch
    {
        "theme_gold" => new Color(1f, 0.72f, 0.18f, 1f),
        "theme_blue" => new Color(0.28f, 0.68f, 1f, 1f),
        "theme_neon" => new Color(0.82f, 0.40f, 1f, 1f),
        _ => new Color(0.68f, 0.45f, 1f, 1f)
    };

    /// <summary>
    /// Draws a colored bar from block characters in a label rather than from a texture. Wider than
    /// tall, it repeats one block per 8 pixels of width, for example 128 gives 16 blocks. Otherwise
    /// it stacks one block per 14 pixels of height, for example 40 gives 3 lines. Both forms use at
    /// least 2 blocks.
    /// </summary>
    private static void DrawColorBar(Rect rect, Color color)
    {
        var old = GUI.color;
        GUI.color = color;
        string symbol;
        if (rect.width >= rect.height)
        {
            int count = Math.Max(2, (int)Math.Ceiling(rect.width / 8f));
            symbol = new string('█', count);
            // The label rect is moved up 6 pixels and made at least 18 high, so the glyphs of a
            // thin bar still fit and line up with the given rect.
            GUI.Label(new Rect(rect.x, rect.y - 6f, rect.width + 10f,
                Math.Max(18, rect.height + 12f)), symbol, GUI.skin.label);
        }
        else
        {
            int count = Math.Max(2, (int)Math.Ceiling(rect.height / 14f));
            symbol = string.Join("\n", Enumerable.Repeat("█", count));
            GUI.Label(new Rect(rect.x - 4f, rect.y, Math.Max(18, rect.width + 10f),
                rect.height + 10f), symbol, GUI.skin.label);
        }
        GUI.color = old;
    }

    /// <summary>
    /// Used for the underline of the selected tab or preset, drawn in the theme accent color.
    /// </summary>
    private static void DrawAccentLine(Rect rect) => DrawColorBar(rect, ActiveThemeAccent());
}
}
