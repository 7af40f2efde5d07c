/*
 * Draws the fairground manager's IMGUI window on each GUI pass while it is open: a window centred
 * and clamped to the screen, an optional theme-coloured border, a header with company and balance
 * data, a two-level navigation of groups and their tabs, and a content area chosen by the active
 * tab. The partial class's static fields (open, activeTab, activeMenuGroup, developerUnlocked, the
 * confirmation flags) carry the selection between frames. The navigation switches to a compact
 * grid when its rows would be shorter than 17 px. While economy mode is off, every tab except
 * Settings is drawn disabled and the content area is forced to Settings.
 */
using System;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using JalsaVel.Core;

namespace JalsaVel.UI;

internal static partial class FairgroundManagerMenu
{
    internal static void DrawGui()
    {
        // Returning here while closed skips drawing and also skips MaintainInputCapture.
        if (!open) return;
        // Lower GUI.depth values draw on top, so this keeps the window above other OnGUI content.
        GUI.depth = -10000;
        // Resets GUI.enabled in case an earlier OnGUI call left it false, which would grey out
        // every control.
        GUI.enabled = true;
        MaintainInputCapture();
        // The size is capped at 1460×820 and leaves 15 px on each side of smaller screens, e.g.
        // 1280×720 gives 1250×690.
        float width = Math.Min(1460f, Screen.width - 30f), height = Math.Min(820f, Screen.height - 30f);
        Rect window = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
        DrawUiPanel(window, true);
        // Any theme other than "standard", compared case-insensitively, gets the accent border.
        if (!string.Equals(DpShopManager.ActiveMenuTheme, "standard", StringComparison.OrdinalIgnoreCase))
        {
            // GUI.color is global, so it is saved and restored to keep the tint from spreading to
            // later controls.
            var color = GUI.color;
            GUI.color = ActiveThemeAccent();
            // These four 4 px strips, inset 4 px, form the top, bottom, left and right edges of
            // the border.
            GUI.Box(new Rect(window.x + 4f, window.y + 4f, window.width - 8f, 4f), GUIContent.none, GUI.skin.box);
            GUI.Box(new Rect(window.x + 4f, window.y + window.height - 8f, window.width - 8f, 4f), GUIContent.none, GUI.skin.box);
            GUI.Box(new Rect(window.x + 4f, window.y + 4f, 4f, window.height - 8f), GUIContent.none, GUI.skin.box);
            GUI.Box(new Rect(window.x + window.width - 8f, window.y + 4f, 4f, window.height - 8f), GUIContent.none, GUI.skin.box);
            GUI.color = color;
        }
        DrawHeader(window);
        RefreshModerationState();
        float navigationWidth = GetNavigationWidth(window);
        DrawTabs(window, navigationWidth);
        // The content sits right of the navigation. For a 1460×820 window with 326 px navigation
        // it is placed at x+360, 1078 px wide and 678 px high.
        DrawActiveTab(new Rect(window.x + navigationWidth + 34f, window.y + 112f, window.width - navigationWidth - 56f, window.height - 142f));
        // These dialogs come after the content because later IMGUI calls paint over earlier ones;
        // if both flags are set, both are drawn.
        if (purchaseConfirm) DrawPurchaseConfirmation(window);
        if (saleConfirm) DrawSaleConfirmation(window);
        GUI.Label(new Rect(window.x + 24f, window.y + window.height - 31f, 350f, 22f), "Erstellt von Galrinia", GUI.skin.label);
        GUI.Label(new Rect(window.x + window.width - 320f, window.y + window.height - 31f, 295f, 22f), "JalsaVel · Version " + ModUpdateManager.CurrentVersion, GUI.skin.label);
    }

    static void DrawHeader(Rect window)
    {
        // A logo is drawn only when the profile is locked and has a logo file name; otherwise the
        // size is 0 and the title stays at the left edge.
        float logoSize = (CompanyProfileManager.IsLocked && !string.IsNullOrWhiteSpace(CompanyProfileManager.LogoFileName)) ? 66f : 0f;
        if (logoSize > 0f) DrawUploadedCompanyLogo(new Rect(window.x + 22f, window.y + 13f, logoSize, logoSize), CompanyProfileManager.LogoFileName);
        float titleX = window.x + 24f + (logoSize > 0f ? 80f : 0f);
        // Without a locked profile or with a blank company name, the fixed mod title is shown
        // instead.
        GUI.Label(new Rect(titleX, window.y + 14f, 620f, 34f), CompanyProfileManager.IsLocked && !string.IsNullOrWhiteSpace(CompanyProfileManager.CompanyName) ? CompanyProfileManager.CompanyName : "WIRTSCHAFTSMODUS VON GALRINIA", GUI.skin.label);
        // A non-blank shop title takes priority over the achievement title; the "no licence"
        // suffix appears only while the profile is unlocked.
        GUI.Label(new Rect(titleX, window.y + 50f, 650f, 24f), (CompanyProfileManager.IsLocked ? $"Wirtschaftsmodus Galrinia · {CompanyProfileManager.ParkName} · Titel: " : "Erstellt von Galrinia · Titel: ") + (string.IsNullOrWhiteSpace(DpShopManager.ActiveShopTitle) ? AchievementManager.ActiveTitle : DpShopManager.ActiveShopTitle) + (CompanyProfileManager.IsLocked ? "" : " · Ohne Lizenz spielbar"), GUI.skin.label);
        // N2 and N0 format with the current culture's separators.
        string money = ModSettings.Current.EconomyModeEnabled ? $"{MoneyManager.Balance:N2} €   ·   {OnlineManager.LoyaltyPoints:N0} DP   ·   LVL {ProgressionTaskManager.Level}" : "Wirtschaftsmodus PAUSIERT";
        GUI.Label(new Rect(window.x + window.width - 390f, window.y + 18f, 360f, 26f), money, GUI.skin.label);
        GUI.Label(new Rect(window.x + window.width - 390f, window.y + 49f, 210f, 22f), "Online: " + OnlineManager.Status, GUI.skin.label);
        // Because of the && short-circuit, the purchase button is not drawn at all while economy
        // mode is off.
        if (ModSettings.Current.EconomyModeEnabled && ManualButton(new Rect(window.x + window.width - 184f, window.y + 45f, 154f, 34f), "🛒 Fahrgeschäft kaufen", true)) BeginPurchase();
        DrawAccentLine(new Rect(window.x + 20f, window.y + 92f, window.width - 40f, 2f));
    }

    /// <summary>
    /// Windows at least 1240 px wide get the wide 326 px navigation; narrower ones get 176 px.
    /// </summary>
    static float GetNavigationWidth(Rect window)
        => window.width >= 1240f ? 326f : 176f;

    /// <summary>
    /// DpShop is mapped to Company before the search. Other tabs map to the first group whose tab
    /// array contains them, and tabs found in no group fall back to Dashboard.
    /// </summary>
    static MenuGroup GroupForTab(Tab tab)
    {
        if (tab == Tab.DpShop) return MenuGroup.Company;
        for (int groupIndex = 0; groupIndex < MenuGroupTabs.Length; groupIndex++)
            if (Array.IndexOf(MenuGroupTabs[groupIndex], tab) >= 0) return (MenuGroup)groupIndex;
        return MenuGroup.Dashboard;
    }

    static string TabCaption(Tab tab)
    {
        int index = (int)tab;
        // Enum values beyond TabNames fall back to the enum name instead of throwing.
        if (index < 0 || index >= TabNames.Length) return tab.ToString();
        string label = TabNames[index];
        return tab == Tab.Developer && !developerUnlocked ? "🔒 Developer" : label;
    }

    static void DrawTabs(Rect window, float navigationWidth)
    {
        Rect area = new Rect(window.x + 18f, window.y + 104f, navigationWidth, window.height - 146f);
        DrawUiPanel(area, true);
        if (!string.Equals(DpShopManager.ActiveMenuTheme, "standard", StringComparison.OrdinalIgnoreCase))
        {
            var color = GUI.color;
            GUI.color = ActiveThemeAccent();
            GUI.Box(new Rect(area.x, area.y + 3f, 3f, area.height - 6f), GUIContent.none, GUI.skin.box);
            GUI.color = color;
        }

        float x = area.x + 12f, width = area.width - 24f;
        float top = area.y + 32f, bottom = area.y + area.height - 46f;
        // Space is reserved for the largest group, so the layout does not change when the user
        // switches groups.
        int maxVisibleItems = MenuGroupTabs.Max(group => group.Length);
        float rowSpacing = area.height < 500f ? 3f : 5f;
        // Example: a 674 px area leaves 596 − 40 = 556 px. With 6 groups and at most 8 tabs, that
        // is 556 / 14 − 5 ≈ 34.7 px per row, below the 38 px cap.
        float itemHeight = Math.Min(38f, (bottom - top - 40f) / (MenuGroupNames.Length + maxVisibleItems) - rowSpacing);
        // Rows below 17 px would be unreadable, so the compact two-column layout is used instead.
        if (itemHeight < 17f)
        {
            DrawCompactNavigation(area, x, width);
            return;
        }

        GUI.Label(new Rect(x, area.y + 7f, width, 20f), "BEREICHE", GUI.skin.label);
        float y = top;
        for (int i = 0; i < MenuGroupNames.Length; i++)
        {
            DrawNavigationGroup(i, new Rect(x, y, width, itemHeight));
            y += itemHeight + rowSpacing;
        }
        y += 6f;
        GUI.Label(new Rect(x, y, width, 20f), "IN DIESEM BEREICH", GUI.skin.label);
        y += 24f;
        // Only the active group's tabs are listed below the group buttons.
        foreach (Tab tab in MenuGroupTabs[(int)activeMenuGroup])
        {
            DrawNavigationTab(tab, new Rect(x, y, width, itemHeight));
            y += itemHeight + rowSpacing;
        }
        // The footer is pinned to the panel's bottom rather than following the list.
        DrawNavigationFooter(x, area.y + area.height - 41f, width, 33f);
    }

    static void DrawNavigationGroup(int i, Rect rect)
    {
        // The "› " prefix marks the active group; without a click nothing changes.
        if (!ManualButton(rect, ((int)activeMenuGroup == i ? "› " : "") + MenuGroupNames[i], true)) return;
        activeMenuGroup = (MenuGroup)i;
        var tabs = MenuGroupTabs[i];
        // Choosing a group jumps to its first tab. For an empty group activeTab stays as it was,
        // and DrawActiveTab then recomputes the group from that tab in the same frame.
        if (tabs.Length > 0) activeTab = tabs[0];
    }

    static void DrawNavigationTab(Tab tab, Rect rect)
    {
        // Locked tabs use a plain GUI.Button with GUI.enabled off, so they render but cannot be
        // clicked; enabled is switched back on at once.
        if (!ModSettings.Current.EconomyModeEnabled && tab != Tab.Settings)
        {
            GUI.enabled = false;
            GUI.Button(rect, TabCaption(tab));
            GUI.enabled = true;
        }
        else if (ManualButton(rect, (activeTab == tab ? "› " : "") + TabCaption(tab), true)) activeTab = tab;
    }

    static void DrawCompactNavigation(Rect panel, float x, float width)
    {
        float spacing = 4f;
        // Groups fill a two-column grid: i % 2 picks the column and i / 2 the row, at 25 px per
        // row.
        float groupWidth = (width - spacing) / 2f;
        float y = panel.y + 9f;
        for (int i = 0; i < MenuGroupNames.Length; i++)
            DrawNavigationGroup(i, new Rect(x + (i % 2) * (groupWidth + spacing), y + (i / 2) * 25f, groupWidth, 22f));
        // The fixed 82 px offset places the tab list below the group grid.
        y += 82f;
        foreach (Tab tab in MenuGroupTabs[(int)activeMenuGroup])
        {
            DrawNavigationTab(tab, new Rect(x, y, width, 20f));
            y += 22f;
        }
        DrawNavigationFooter(x, panel.y + panel.height - 31f, width, 24f);
    }

    static void DrawNavigationFooter(float x, float y, float width, float height)
    {
        float buttonWidth = (width - 4f) / 2f;
        // Routing the shop button through DrawNavigationTab applies the same economy-mode lock as
        // the other tabs.
        DrawNavigationTab(Tab.DpShop, new Rect(x, y, buttonWidth, height));
        if (ManualButton(new Rect(x + buttonWidth + 4f, y, buttonWidth, height), "Schließen", true)) SetOpen(false);
    }

    /// <summary>
    /// Expects index to be a valid index into TabNames and a Tab value; unlike TabCaption it has no
    /// bounds check.
    /// </summary>
    static void DrawTabButton(int index, Rect rect)
    {
        if (!ModSettings.Current.EconomyModeEnabled && index != (int)Tab.Settings)
        {
            GUI.enabled = false;
            GUI.Button(rect, TabNames[index]);
            GUI.enabled = true;
            return;
        }
        string label = TabNames[index];
        if ((Tab)index == Tab.Developer && !developerUnlocked) label = "🔒 Developer";
        if (ManualButton(rect, label, true)) activeTab = (Tab)index;
    }

    static void DrawActiveTab(Rect area)
    {
        // Recomputed each frame, so a tab chosen from a live card or the footer brings its group
        // into the navigation on the next frame, once DrawTabs runs again.
        activeMenuGroup = GroupForTab(activeTab);
        DrawUiPanel(area, true);
        // This also corrects an activeTab that was set while economy mode was already off.
        if (!ModSettings.Current.EconomyModeEnabled && activeTab != Tab.Settings) activeTab = Tab.Settings;
        switch (activeTab)
        {
            // Tabs without a case show only the empty panel.
            default: break;
            case Tab.Overview: DrawOverview(area); break;
            case Tab.ParkMap: DrawParkMap(area); break;
            case Tab.Travel: DrawTravelManager(area); break;
            case Tab.Rides: DrawRides(area); break;
            case Tab.Maintenance: DrawMaintenance(area); break;
            case Tab.Market: DrawMarket(area); break;
            case Tab.Auction: DrawAuction(area); break;
            case Tab.Gastronomy: DrawGastronomy(area); break;
            case Tab.GameBooths: DrawGameBooths(area); break;
            case Tab.Finance: DrawFinance(area); break;
            case Tab.Statistics: DrawStatistics(area); break;
            case Tab.Achievements: DrawAchievements(area); break;
            case Tab.Tasks: DrawTasks(area); break;
            case Tab.Online: DrawOnline(area); break;
            case Tab.Guild: DrawGuildManager(area); break;
            case Tab.Authority: DrawAuthority(area); break;
            case Tab.Support: DrawSupport(area); break;
            case Tab.Company: DrawCompany(area); break;
            case Tab.Caravan: DrawCaravan(area); break;
            case Tab.Announcer: DrawAnnouncer(area); break;
            case Tab.Decoration: DrawDecoration(area); break;
            case Tab.DpShop: DrawDpShop(area); break;
            case Tab.Settings: DrawSettings(area); break;
            case Tab.OnlineModeration: DrawOnlineModerationSafely(area); break;
            case Tab.Developer: DrawDeveloper(area); break;
        }
    }

    static void DrawLiveCard(Rect rect, string title, string value, string detail, Tab target)
    {
        GUI.Box(rect, GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(rect.x + 14f, rect.y + 10f, rect.width - 28f, 22f), title, GUI.skin.label);
        GUI.Label(new Rect(rect.x + 14f, rect.y + 38f, rect.width - 28f, 28f), value, GUI.skin.label);
        GUI.Label(new Rect(rect.x + 14f, rect.y + 70f, rect.width - 28f, 38f), detail, GUI.skin.label);
        // The card only changes activeTab; the group follows through DrawActiveTab.
        if (ManualButton(new Rect(rect.x + 14f, rect.y + rect.height - 36f, rect.width - 28f, 28f), "Öffnen", true)) activeTab = target;
    }

    /// <summary>
    /// Counts kinds of notice rather than items: three pending deliveries add 1, not 3.
    /// </summary>
    static int DashboardNotificationCount()
    {
        int count = 0;
        if (OnlineManager.GetRunningEvents().Count > 0) count++;
        if (OnlineManager.MaintenanceActive) count++;
        if (DeliveryManager.PendingCount > 0) count++;
        if (ConstructionManager.ActiveCount > 0) count++;
        if (TravelPlaceManager.CurrentPlace != null) count++;
        return count;
    }

    static void DrawDashboardNotifications(Rect area)
    {
        int count = DashboardNotificationCount();
        // The panel is anchored 330 px from the area's right edge at a fixed 300×210 size.
        Rect panel = new Rect(area.x + area.width - 330f, area.y + 48f, 300f, 210f);
        GUI.Box(panel, GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(panel.x + 14f, panel.y + 10f, panel.width - 28f, 24f), $"🔔 Meldungen · {count}", GUI.skin.label);
        float y = panel.y + 42f;
        bool any = false;
        var events = OnlineManager.GetRunningEvents();
        // Only the first running event is listed, although the count covers any number of them.
        if (events.Count > 0) { GUI.Label(new Rect(panel.x + 14f, y, panel.width - 28f, 24f), "🎉 Event: " + events[0].Title, GUI.skin.label); y += 28f; any = true; }
        if (TravelPlaceManager.CurrentPlace != null) { GUI.Label(new Rect(panel.x + 14f, y, panel.width - 28f, 24f), "🎪 Platz: " + TravelPlaceManager.CurrentPlace.Name, GUI.skin.label); y += 28f; any = true; }
        if (DeliveryManager.PendingCount > 0) { GUI.Label(new Rect(panel.x + 14f, y, panel.width - 28f, 24f), $"📦 {DeliveryManager.PendingCount} Lieferung(en) unterwegs", GUI.skin.label); y += 28f; any = true; }
        if (ConstructionManager.ActiveCount > 0) { GUI.Label(new Rect(panel.x + 14f, y, panel.width - 28f, 24f), $"🏗️ {ConstructionManager.ActiveCount} Baustelle(n) aktiv", GUI.skin.label); y += 28f; any = true; }
        if (OnlineManager.MaintenanceActive) { GUI.Label(new Rect(panel.x + 14f, y, panel.width - 28f, 24f), "⚠ Online-Wartung aktiv", GUI.skin.label); y += 28f; any = true; }
        // Shown only when none of the conditions above produced a line.
        if (!any) GUI.Label(new Rect(panel.x + 14f, y, panel.width - 28f, 24f), "Keine neuen Meldungen.", GUI.skin.label);
        // Closing only clears the flag; the panel is drawn by whichever caller checks it.
        if (ManualButton(new Rect(panel.x + 14f, panel.y + panel.height - 38f, panel.width - 28f, 28f), "Schließen", true)) dashboardNotificationsOpen = false;
    }
}
