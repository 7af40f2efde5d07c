/*
 * Draws the admin panel for online accounts and holds the menu's tab tables and the draft state of
 * many other tabs. Moderation runs on shared static fields. A button calls RequestModerationPage
 * or CommitOnlineModeration, which copy the token and the query into locals and pass
 * StartModerationTask an async body. That body calls the server and returns a closure that later
 * writes the new page into the static fields. The moderationBusy flag and the open selection hide
 * the action buttons, so only one request starts at a time and no list action runs while a confirm
 * panel is open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using JalsaVel.Core;
using GameObject = UnityEngine.GameObject;

namespace JalsaVel.UI;

internal static partial class FairgroundManagerMenu
{
    /// <summary>
    /// Picks the admin sub-view: DrawOnlineModeration hands Events to DrawAdminEvents and draws the
    /// account list for Accounts.
    /// </summary>
    private enum ModerationArea { Accounts, Events }
    /// <summary>
    /// Holds an event as parsed numbers, while the adminEvent* fields further down keep the same
    /// values as raw input text.
    /// </summary>
    private sealed class EventDraft { internal readonly string Title; internal readonly int Minutes, Visitors, Revenue; internal EventDraft(string title,int minutes,int visitors,int revenue){Title=title;Minutes=minutes;Visitors=visitors;Revenue=revenue;} }
    /// <summary>
    /// Names the text field DrawModerationField draws and focuses; None is set when an account is
    /// chosen, so typing doesn't go on into the search box.
    /// </summary>
    private enum ModerationField { None, Email, Password, Search, Reason, EventTitle, EventMinutes, EventVisitors, EventRevenue }
    /// <summary>
    /// Maps the server's snake_case JSON keys onto the account properties; Id is a Guid, so the
    /// user_id key must hold text that parses as one.
    /// </summary>
    private sealed class ModerationAccount { [JsonPropertyName("user_id")] public Guid Id { get; set; } [JsonPropertyName("player_name")] public string Player { get; set; } [JsonPropertyName("park_name")] public string Park { get; set; } [JsonPropertyName("online_blocked")] public bool Blocked { get; set; } [JsonPropertyName("online_reason")] public string Reason { get; set; } }
    private static readonly (ModerationArea Area,string Label)[] AdminEventTabs={(ModerationArea.Accounts,"Online-Konten"),(ModerationArea.Events,"Events")};
    /// <summary>
    /// Starts empty rather than null, so code can loop over it before the first load.
    /// </summary>
    private static JalsaVel.Core.OnlineManager.EventEntry[] adminRunningEvents=Array.Empty<JalsaVel.Core.OnlineManager.EventEntry>();
    private static string adminEventStatus="";
    private static string adminEventTitle="";
    /// <summary>
    /// Draft fields are text because they back input boxes; the event length starts at 30 and the
    /// visitor and revenue figures at 0.
    /// </summary>
    private static string adminEventMinutes="30";
    private static string adminEventVisitors="0";
    private static string adminEventRevenue="0";
    private static readonly ConcurrentQueue<Action> moderationUi=new();
    /// <summary>
    /// Read into a local before each async call, so a request keeps the token it started with even
    /// if the session changes meanwhile.
    /// </summary>
    private static string moderationToken="";
    private static string moderationEmail="";
    private static string moderationPassword="";
    private static string moderationSearch="";
    /// <summary>
    /// The query of the page on screen, kept apart from moderationSearch so paging and reloads
    /// repeat the list shown, not unsent field text.
    /// </summary>
    private static string moderationAppliedSearch="";
    private static string moderationReason="";
    private static string moderationStatus="";
    private static ModerationAccount[] moderationAccounts=Array.Empty<ModerationAccount>();

    /// <summary>
    /// Does nothing unless signed in and idle. It clears status, selection and reason first, so a
    /// new page never opens with an old confirm panel. The async part only loads the page; the
    /// returned closure applies it with the same query and offset.
    /// </summary>
    private static void RequestModerationPage(int offset, string query)
    {
        if (!moderationOwner || moderationBusy) return;
        moderationStatus = "";
        moderationSelection = null;
        moderationReason = "";
        string token = moderationToken;
        StartModerationTask(async () =>
        {
            var page = await LoadModerationPage(token, query, offset);
            return () =>
            {
                ApplyModerationPage(page, query, offset);
            };
        }, true);
    }

    /// <summary>
    /// Builds "Player · Park · id". The "N" format has 32 hex digits with no hyphens, so [..8]
    /// takes the first eight; for 3f2504e0-4f89-… that is "3f2504e0". A null name or park shows a
    /// German placeholder.
    /// </summary>
    private static string ModerationLabel(ModerationAccount account)
    {
        string number = account.Id.ToString("N")[..8];
        return $"{account.Player ?? "Unbenannt"} · {account.Park ?? "Ohne Park"} · {number}";
    }

    /// <summary>
    /// Only MissingMethodException is caught. The first one sets moderationInputUnavailable, clears
    /// the input and logs once; from then on every frame skips the real view and draws only the
    /// fallback text below. Other exceptions pass through.
    /// </summary>
    private static void DrawOnlineModerationSafely(Rect area)
    {
        if (!moderationInputUnavailable)
        {
            try { DrawOnlineModeration(area); return; }
            catch(MissingMethodException) { moderationInputUnavailable=true; ClearModerationInput(); ModLog.Warning("[Online-Konten] Eingabe ist mit diesem Spielbuild nicht kompatibel. Kein weiterer Versuch in dieser Sitzung."); }
        }
        SectionTitle(area,"Online-Konten"); GUI.Label(new Rect(area.x+24,area.y+52,area.width-48,28),"Eingabe nicht verfügbar. Verwende vorübergehend das Adminportal.");
    }

    /// <summary>
    /// The order is: title, sign-in when not an owner, sign-out, tabs, events view, then the
    /// account list, paging and the confirm panel for the selected account.
    /// </summary>
    private static void DrawOnlineModeration(Rect area)
    {
        SectionTitle(area, moderationOwner ? "Online-Verwaltung" : "Online-Konten");
        if (!moderationOwner) { DrawModerationSignIn(area); return; }
        // Hidden while a request runs or a confirm panel is open, so a sign-out can't cut across
        // either.
        if (!moderationBusy && moderationSelection==null && ManualButton(new Rect(area.x+area.width-144,area.y+10,120,28),"Abmelden",true)){SignOutModeration("Admin-Sitzung beendet.");return;}
        DrawAdminEventTabs(area);
        if (moderationArea==ModerationArea.Events){DrawAdminEvents(area);return;}
        float x=area.x+24,width=area.width-48,y=area.y+82;
        // Loads the first page without a query. A non-empty status, such as an error, stops this
        // from sending a new request every frame.
        if(!moderationLoaded&&!moderationBusy&&string.IsNullOrEmpty(moderationStatus)) RequestModerationPage(0,"");
        if (moderationSelection==null) moderationSearch=DrawModerationField(new Rect(x,y,width-122,30),ModerationField.Search,moderationSearch,100,false);
        if (!moderationBusy&&moderationSelection==null&&ManualButton(new Rect(x+width-114,y,114,30),"Suchen",true)) RequestModerationPage(0,moderationSearch.Trim());
        // A running request shows a progress text; otherwise the status, or the search hint when
        // there is none.
        y+=38; GUI.Label(new Rect(x,y,width,24),moderationBusy?"Server wird abgefragt …":string.IsNullOrEmpty(moderationStatus)?"Name, Park oder Konto-ID · Lokales Spiel bleibt immer verfügbar.":moderationStatus); y+=26;
        foreach(var account in moderationAccounts)
        {
            GUI.Box(new Rect(x,y,width,36),GUIContent.none); GUI.Label(new Rect(x+8,y+6,width-154,25),(account.Blocked?"Gesperrt":"Aktiv")+" · "+ModerationLabel(account));
            // The lock button is left out for the admin's own account, found by comparing the Guid
            // in hyphenated "D" text form with OnlineManager.UserId as strings. Choosing an
            // account clears the reason and focus.
            if(!moderationBusy&&moderationSelection==null&&account.Id.ToString("D")!=OnlineManager.UserId&&ManualButton(new Rect(x+width-142,y+3,134,30),account.Blocked?"Freigeben …":"Online sperren …",true)) {moderationSelection=account;moderationReason="";moderationFocusedField=ModerationField.None;}
            y+=39;
        }
        if(moderationLoaded&&moderationAccounts.Length==0){GUI.Label(new Rect(x,y,width,25),"Keine passenden Online-Konten.");y+=28;}
        // Pages hold ModerationPageSize entries. Math.Max keeps the offset at zero or above, so offset 3 goes back
        // to 0, not -2. Paging reuses the applied query, not the text still in the search field.
        if(!moderationBusy&&moderationSelection==null&&moderationOffset>0&&ManualButton(new Rect(x,y+4,108,28),"Zurück",true)) RequestModerationPage(Math.Max(0,moderationOffset-ModerationPageSize),moderationAppliedSearch);
        // moderationMore decides whether a next page exists; the offset moves forward by one page
        // size.
        if(!moderationBusy&&moderationSelection==null&&moderationMore&&ManualButton(new Rect(x+116,y+4,108,28),"Weiter",true)) RequestModerationPage(moderationOffset+ModerationPageSize,moderationAppliedSearch);
        // The panel is 105 high and its top is capped at 132 above the area's bottom. With area.y
        // 0 and height 600 the cap is 468, so a list that ends at 520 still shows the panel at
        // 468.
        y+=39; var target=moderationSelection; if(target==null)return; float py=Math.Min(y,area.y+area.height-132); DrawUiPanel(new Rect(x,py,width,105),true);
        GUI.Label(new Rect(x+8,py+6,width-16,24),(target.Blocked?"Online freigeben":"Online sperren")+": "+ModerationLabel(target));
        // A reason can be typed only when blocking, up to 500 characters in the field's limit;
        // when unblocking, the stored reason is shown read-only if there is one.
        if(!target.Blocked) moderationReason=DrawModerationField(new Rect(x+8,py+33,width-16,28),ModerationField.Reason,moderationReason,500,false); else if(!string.IsNullOrWhiteSpace(target.Reason)) GUI.Label(new Rect(x+8,py+33,width-16,24),"Bisheriger Grund: "+target.Reason);
        // Cancel returns at once, so the confirm button isn't drawn in the same frame.
        if(!moderationBusy&&ManualButton(new Rect(x+8,py+67,108,30),"Abbrechen",true)){moderationSelection=null;return;} if(!moderationBusy&&ManualButton(new Rect(x+124,py+67,148,30),"Bestätigen",true)) CommitOnlineModeration(target);
    }

    /// <summary>
    /// Flips the account's block state, then reloads the same page. An empty Guid stops it before
    /// any request.
    /// </summary>
    private static void CommitOnlineModeration(ModerationAccount target)
    {
        if(!moderationOwner||moderationBusy||target.Id==Guid.Empty)return;
        // Reason, query and offset are read now, before the await, so edits made while the request
        // runs don't change what is sent or reloaded.
        bool block=!target.Blocked;string reason=moderationReason.Trim();string query=moderationAppliedSearch;int offset=moderationOffset;moderationStatus="";
        string token=moderationToken;
        StartModerationTask(async () =>
        {
            // This call is outside the try below, so if it fails the exception leaves the async
            // body and no reload is tried.
            await OnlineManager.SendGameModerationAsync(token,"admin_wm_set_online_block",new{user_id=target.Id,blocked=block,reason});
            try
            {
                ModerationAccount[] updated=await LoadModerationPage(token,query,offset);
                // The confirmation status is written after the page is applied.
                return () => {ApplyModerationPage(updated,query,offset);moderationStatus=block?"Online-Zugriff gesperrt.":"Online-Zugriff wieder freigegeben.";};
            }
            catch
            {
                // The change has already gone through here and only the reload failed, so the list
                // is emptied and the user is told to reload.
                return () => { moderationSelection = null; moderationAccounts = Array.Empty<ModerationAccount>(); moderationMore = false; moderationStatus="Änderung bestätigt. Liste bitte neu laden."; };
            }
        }, true);
    }

    /// <summary>
    /// The 25 labels line up one to one, in order, with the Tab values, from Overview to
    /// OnlineModeration; a new Tab needs its label at the same position.
    /// </summary>
    private static readonly string[] TabNames =
    {
        "Mein Platz", "Parkkarte", "Reise & Plätze", "Fahrgeschäfte", "Wartung", "Fahrzeugmarkt",
        "Auktion", "Gastronomie", "Spielbuden",
        "Finanzen", "Statistiken", "Erfolge", "Level & Aufgaben",
        "Online", "Verbände", "Wirtschaftsamt", "Support", "Unternehmen", "🚐 Mein Wohnwagen", "Rekommandeur", "Meine Deko", "Einstellungen", "Developer", "DP-Shop", "Online-Konten"
    };

    /// <summary>
    /// Six group names in the same order as the MenuGroup values and the rows of MenuGroupTabs;
    /// Dashboard matches "Mein Platz".
    /// </summary>
    private static readonly string[] MenuGroupNames = { "Mein Platz", "Unternehmen", "Geschäfte", "Reisen", "Community", "Verwaltung" };
    private static readonly Tab[][] MenuGroupTabs =
    {
        new[] { Tab.Overview, Tab.Statistics, Tab.Achievements, Tab.Tasks },
        new[] { Tab.Company, Tab.Caravan, Tab.Finance, Tab.Market, Tab.Auction },
        new[] { Tab.Rides, Tab.Maintenance, Tab.Gastronomy, Tab.GameBooths, Tab.Announcer, Tab.Decoration },
        new[] { Tab.ParkMap, Tab.Travel },
        new[] { Tab.Online, Tab.Guild, Tab.Support },
        new[] { Tab.Authority, Tab.Settings, Tab.OnlineModeration, Tab.Developer }
    };
    private static MenuGroup activeMenuGroup = MenuGroup.Dashboard;

    private enum MenuGroup
    {
        Dashboard,
        Company,
        Operations,
        Travel,
        Community,
        Administration
    }

    private enum AchievementFilter
    {
        All,
        Open,
        Unlocked
    }

    private static AchievementFilter achievementFilter = AchievementFilter.All;
    private static string purchaseRideName = string.Empty;
    private static string selectedGastroId = string.Empty;
    private static string saleObjectId = string.Empty;
    private static string saleObjectName = string.Empty;
    private static string developerPasswordInput = string.Empty;
    private static string developerLoginMessage = "Passwort über das Zahlenfeld eingeben.";
    private static int developerVideoBoardSensitivity = 1;
    private static string adBoardModeDraft = "company";
    private static string adBoardLine1Draft = "";
    private static string adBoardLine2Draft = "";
    private static string adBoardLine3Draft = "";
    private static string adBoardRideDraft = "";
    private static bool adBoardActiveDraft = true;
    private static int adBoardKeyboardLine = 1;
    private static string dpShopConfirmKey = "";
    private static string decoMoveStep = "0.25";
    /// <summary>
    /// Clamps to 0.05–20 and writes two decimals with the invariant culture, so the separator is
    /// always a dot: 25 becomes "20.00", 0.012 "0.05", 1.234 "1.23".
    /// </summary>
    internal static void SetClampedScaleText(ref string target, float scale)
    {
        target=Mathf.Clamp(scale,0.05f,20f).ToString("0.00",CultureInfo.InvariantCulture);
    }
    private static string developerDecoDisplayName = "";
    private static string developerDecoCategory = "Allgemein";
    /// <summary>
    /// Scale defaults use the same two-decimal text form that SetClampedScaleText writes.
    /// </summary>
    private static string developerDecoDefaultScale = "1.00";
    private static string developerDecoMinScale = "0.25";
    private static string developerDecoMaxScale = "3.00";
    private static string developerDecoDpCost = "0";
    private static bool developerDecoDefaultUnlocked = true;
    private static string developerDecoDeleteConfirmName = "";
    private static string technicianMessage = "Wähle ein Fahrgeschäft und starte eine Diagnose.";
    private static string searchActionMessage = "Lerne zuerst sichere Fundorte ein.";
    private static int auctionDurationIndex = 1;
    private static int auctionReserveIndex = 2;
    private static string auctionMessage = string.Empty;
    private static string guildNameDraft = "Mein Schaustellerverband";
    private static string guildTagDraft = "MSV";
    private static string guildInviteDraft = string.Empty;
    private static string guildChatDraft = string.Empty;
    private static string guildMoneyDraft = "10000";
    private static int guildInventoryAmount = 1;
    private static string onlinePlayerNameDraft = string.Empty;
    private static string onlineParkNameDraft = string.Empty;
    private static string onlineProfileMessage = string.Empty;
    private static int onlineActiveNameField = 1;
    private enum OnlinePage { Dashboard, Community, News, Events, Leaderboard, Chat, Updates, Settings }
    private static OnlinePage onlinePage = OnlinePage.Dashboard;
    private static int onlineLeaderboardLimit = 10;
    private static string onlineChatDraft = string.Empty;
    private static string onlineChatMessage = string.Empty;

    private static readonly string[] supportCategories = { "Bug", "Zahlung", "Auktion", "Besitz", "Account", "Sonstiges" };
    private static string supportSubject = string.Empty;
    private static string supportDescription = string.Empty;
    private static string supportReply = string.Empty;
    private static string supportMessage = string.Empty;
    private static int supportActiveField = 1;
    private static bool supportUppercase = true;
    private static string companyManagerDraft = string.Empty;
    private static string companyNameDraft = string.Empty;
    private static string companyParkDraft = string.Empty;
    private static string companyLogoTextDraft = string.Empty;
    private static int companyLogoForegroundDraft = 1;
    private static string companyLogoFileDraft = string.Empty;
    private static readonly List<string> companyLogoFiles = new();
    /// <summary>
    /// Keys ignore case, so "Logo.PNG" and "logo.png" share one cached texture.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> companyLogoTextures = new(StringComparer.OrdinalIgnoreCase);
    private static string companyLogoLoadMessage = string.Empty;
    private static int companyWizardStep = 1;
    private static string companyProfileMessage = string.Empty;
    private static string companyLogoFileDeleteConfirm = string.Empty;

    /// <summary>
    /// Carries the result of a logo import: whether it worked, the file name, and an error text.
    /// Both strings start empty rather than null.
    /// </summary>
    private sealed class CompanyLogoImportResult
    {
        internal bool Success;
        internal string FileName = string.Empty;
        internal string Error = string.Empty;
    }

    /// <summary>
    /// The order matters because TabNames holds the labels by position.
    /// </summary>
    private enum Tab
    {
        Overview, ParkMap, Travel, Rides, Maintenance, Market, Auction, Gastronomy, GameBooths, Finance, Statistics, Achievements, Tasks, Online, Guild, Authority, Support, Company, Caravan, Announcer, Decoration, Settings, Developer, DpShop, OnlineModeration
    }

    private enum AdminEventPreset { Evening, Family, Custom, Vape }
    private enum AdminVapeAction { None, Small, Large, Stop }
}
