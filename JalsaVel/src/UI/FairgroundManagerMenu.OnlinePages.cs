/*
 * Draws the online area of the fairground menu as immediate-mode GUI that is rebuilt on every draw
 * call. DrawOnline is the entry point: it stops at a block notice, re-seeds the name drafts
 * whenever the locked-profile state changes, shows profile setup until a profile is locked, and
 * then dispatches on onlinePage to one page drawer. Buttons only change static fields such as
 * onlinePage, the leaderboard mode and page, or the reply draft, so a click takes visible effect
 * on the next draw. Data comes from OnlineManager and SeasonCompetitionManager, and refreshes are
 * only requested, never awaited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using JalsaVel.Core;

namespace JalsaVel.UI
{
    internal static partial class FairgroundManagerMenu
    {
        /// <summary>
        /// Shows one ticket: its header, its newest messages, reply and close controls while it is
        /// open, and a refresh button. All controls below the messages are anchored to r.yMax, so
        /// they stay at the bottom whatever the height of r.
        /// </summary>
        private static void DrawSupportTicketDetail(Rect r, OnlineManager.SupportTicketEntry ticket)
        {
            // A null ticket means the lookup found nothing; only the hint is drawn, so the refresh
            // button is not shown in this state.
            if (ticket == null)
            {
                GUI.Label(new Rect(r.x + 16f, r.y + 16f, r.width - 32f, 40f), "Ticket nicht gefunden. Bitte aktualisieren."); return;
            }
            GUI.Label(new Rect(r.x + 16f, r.y + 12f, r.width - 32f, 28f), ticket.TicketNumber + " · " + ticket.Subject);
            Rect meta = new Rect(r.x + 16f, r.y + 42f, r.width - 32f, 24f);
            GUI.Label(meta, $"Kategorie: {ticket.Category} · Status: {ticket.StatusText} · Erstellt: {ticket.CreatedAt.ToLocalTime():g}");
            var messages = OnlineManager.GetSupportMessages(ticket.Id);
            float y = r.y + 76f;
            // Only the last four messages are shown: with 7 messages the loop runs over indexes 3
            // to 6, and with 2 it runs over 0 and 1. Each row takes 54 px of box plus a 5 px gap.
            for (int i = Math.Max(0, messages.Count - 4); i < messages.Count; i++)
            {
                var m = messages[i];
                GUI.Box(new Rect(r.x + 16f, y, r.width - 32f, 54f), GUIContent.none);
                Rect header = new Rect(r.x + 24f, y + 4f, r.width - 48f, 20f);
                GUI.Label(header, $"{(m.IsAdmin ? "SUPPORT" : "DU")} · {m.CreatedAt.ToLocalTime():g}");
                GUI.Label(new Rect(r.x + 24f, y + 23f, r.width - 48f, 28f), m.Message);
                y += 59f;
            }
            // The status is compared with the exact literal "closed"; any other value, including
            // null, keeps the reply controls visible.
            if (ticket.Status != "closed")
            {
                // The active support field is set to 3 on every draw of this view, before the
                // input box and keyboard are drawn, so it holds even if another view changed it.
                supportActiveField = 3;
                // The stack from the bottom is: input box at yMax-246, keyboard from yMax-198 to
                // yMax-44, then the button row at yMax-38.
                DrawSupportInputBox(new Rect(r.x + 16f, r.yMax - 246f, r.width - 32f, 42f), supportReply, true, "Antwort eingeben");
                DrawSupportKeyboard(new Rect(r.x + 16f, r.yMax - 198f, r.width - 32f, 154f));
                // Sending is allowed only when no online request is running and the draft holds
                // non-whitespace text.
                bool ok = !OnlineManager.IsBusy && !string.IsNullOrWhiteSpace(supportReply);
                if (ManualButton(new Rect(r.x + 16f, r.yMax - 38f, 110f, 30f), OnlineManager.IsBusy ? "Bitte warten …" : "Antwort", ok))
                {
                    string error;
                    // A true result only means the reply was accepted for sending. The draft is
                    // then cleared so that it is not sent twice; on false the draft is kept and
                    // the error text from the out parameter is shown.
                    if (OnlineManager.ReplySupportTicket(ticket.Id, supportReply, out error)) { supportReply = string.Empty; supportMessage = "Antwort wird gesendet …"; }
                    else supportMessage = error;
                }
                // Closing runs at once with no confirmation, and its result is not checked here.
                if (ManualButton(new Rect(r.x + 132f, r.yMax - 38f, 94f, 30f), "Schließen", true))
                {
                    OnlineManager.CloseSupportTicket(ticket.Id);
                }
            }
            if (ManualButton(new Rect(r.xMax - 146f, r.yMax - 38f, 130f, 30f), "Aktualisieren", true))
            {
                OnlineManager.RequestSupportRefresh();
            }
            // The status label spans from r.x+236, just right of the close button, to r.xMax-162,
            // leaving a 16 px gap before the refresh button.
            GUI.Label(new Rect(r.x + 236f, r.yMax - 35f, r.width - 398f, 24f), supportMessage ?? string.Empty);
        }

        private static void DrawOnline(Rect area)
        {
            // A blocked state returns before any profile or page handling, so none of the online
            // pages can be reached.
            if (OnlineManager.OnlineBlocked)
            {
                SectionTitle(area, "Online-Zugriff gesperrt");
                GUI.Label(new Rect(area.x + 24f, area.y + 52f, area.width - 48f, 30f), "Einzelspieler, lokale Einnahmen und Spielstände bleiben verfügbar.", GUI.skin.label);
                var reason = OnlineManager.OnlineBlockedReason;
                if (!string.IsNullOrWhiteSpace(reason))
                    GUI.Label(new Rect(area.x + 24f, area.y + 89f, area.width - 48f, 30f), reason, GUI.skin.label);
                return;
            }

            bool hasProfile = OnlineManager.HasLockedProfile;
            // The drafts are re-seeded from the stored names on the first draw and whenever the
            // locked state flips. This also clears the message and returns to the dashboard, so a
            // page chosen under the old state does not survive the switch.
            if (!onlineProfileDraftInitialized || hasProfile != onlineProfileLastLocked)
            {
                onlinePlayerNameDraft = OnlineManager.PlayerName;
                onlineParkNameDraft = OnlineManager.ParkName;
                onlineProfileDraftInitialized = true;
                onlineProfileLastLocked = hasProfile;
                onlineProfileMessage = string.Empty;
                onlinePage = OnlinePage.Dashboard;
            }

            // Without a locked profile, every page value leads to the setup screen.
            if (!hasProfile)
            {
                DrawOnlineProfileSetup(area);
                return;
            }

            // The default branch covers Dashboard and any page value without its own case.
            switch (onlinePage)
            {
                case OnlinePage.Community:
                    DrawCommunityManager(area);
                    break;
                case OnlinePage.News:
                    DrawOnlineNewsPage(area);
                    break;
                case OnlinePage.Events:
                    DrawOnlineEventsPage(area);
                    break;
                case OnlinePage.Leaderboard:
                    DrawOnlineLeaderboardPage(area);
                    break;

                case OnlinePage.Chat:
                    DrawOnlineChatPage(area);
                    break;
                case OnlinePage.Updates:
                    DrawOnlineUpdatesPage(area);
                    break;
                case OnlinePage.Settings:
                    DrawOnlineSettingsPage(area);
                    break;
                default:
                    DrawOnlineDashboard(area);
                    break;
            }
        }

        /// <summary>
        /// Lets the player pick a player name and a park name before they are locked. Field 1 is
        /// the player name and field 2 the park name; the shared on-screen keyboard edits whichever
        /// field is active.
        /// </summary>
        private static void DrawOnlineProfileSetup(Rect area)
        {
            SectionTitle(area, "Galrinia Online Services · Profil einrichten");

            const float gap = 14f;
            // Three metric cards share the width less 48 px of margin and two 14 px gaps. With
            // area.width 1000 each card is (1000-48-28)/3 = 308 px wide.
            float metricWidth = (area.width - 48f - gap * 2f) / 3f;
            DrawMetric(area.x + 24f, area.y + 54f, metricWidth, "Verbindung", OnlineManager.Status);
            DrawMetric(area.x + 24f + metricWidth + gap, area.y + 54f, metricWidth, "Online-ID", OnlineManager.OnlineId);
            DrawMetric(area.x + 24f + (metricWidth + gap) * 2f, area.y + 54f, metricWidth, "Event-Boni",
                $"Besucher +{OnlineManager.VisitorBonusPercent:0.#}% · Umsatz +{OnlineManager.RevenueBonusPercent:0.#}%");

            float x = area.x + 28f;
            float width = area.width - 56f;
            float fieldY = area.y + 152f;
            const float innerGap = 16f;
            const float fieldHeight = 82f;
            // The two name fields split the inner width around a 16 px gap. With area.width 1000
            // the width is 944, so each field is 464 px.
            float fieldWidth = (width - innerGap) / 2f;

            GUI.Label(new Rect(x, area.y + 126f, width, 24f), "Bitte Spielername und Parkname wählen. Diese Auswahl ist danach dauerhaft gesperrt.", GUI.skin.label);

            Rect nameRect = new Rect(x, fieldY, fieldWidth, fieldHeight);
            Rect parkRect = new Rect(x + fieldWidth + innerGap, fieldY, fieldWidth, fieldHeight);
            // The active field is drawn in the button style as a highlight and gets a "› " prefix
            // on its label below.
            GUI.Box(nameRect, GUIContent.none, onlineActiveNameField == 1 ? GUI.skin.button : GUI.skin.box);
            GUI.Box(parkRect, GUIContent.none, onlineActiveNameField == 2 ? GUI.skin.button : GUI.skin.box);
            GUI.Label(new Rect(nameRect.x + 14f, nameRect.y + 10f, nameRect.width - 28f, 22f), "SPIELERPROFIL", GUI.skin.label);
            GUI.Label(new Rect(parkRect.x + 14f, parkRect.y + 10f, parkRect.width - 28f, 22f), "PARKPROFIL", GUI.skin.label);
            string playerDisplay = string.IsNullOrWhiteSpace(onlinePlayerNameDraft) ? "Spielername wählen" : onlinePlayerNameDraft;
            string parkDisplay = string.IsNullOrWhiteSpace(onlineParkNameDraft) ? "Parkname wählen" : onlineParkNameDraft;
            GUI.Label(new Rect(nameRect.x + 14f, nameRect.y + 40f, nameRect.width - 28f, 28f), (onlineActiveNameField == 1 ? "› " : string.Empty) + playerDisplay, GUI.skin.label);
            GUI.Label(new Rect(parkRect.x + 14f, parkRect.y + 40f, parkRect.width - 28f, 28f), (onlineActiveNameField == 2 ? "› " : string.Empty) + parkDisplay, GUI.skin.label);

            // Clearing mouseClickPending consumes the click, so later code in the same draw does
            // not handle it again. The else-if lets one click pick at most one field.
            if (mouseClickPending && nameRect.Contains(mouseGuiPosition))
            {
                mouseClickPending = false;
                onlineActiveNameField = 1;
            }
            else if (mouseClickPending && parkRect.Contains(mouseGuiPosition))
            {
                mouseClickPending = false;
                onlineActiveNameField = 2;
            }

            // The keyboard is at most 720 px wide and centred in the inner width.
            float keyboardWidth = Math.Min(720f, width);
            float keyboardX = x + (width - keyboardWidth) / 2f;
            float keyboardY = fieldY + fieldHeight + 18f;
            // Any active value other than 1, including 0 before the first click, is labelled as
            // park-name input.
            GUI.Label(new Rect(keyboardX, keyboardY, keyboardWidth, 24f), onlineActiveNameField == 1 ? "Spielername eingeben" : "Parkname eingeben", GUI.skin.label);
            DrawOnlineKeyboard(new Rect(keyboardX, keyboardY + 28f, keyboardWidth, 190f));
            // Each name must have at least two characters after trimming, so " a " fails while
            // "ab" passes.
            bool ok = !string.IsNullOrWhiteSpace(onlinePlayerNameDraft) && onlinePlayerNameDraft.Trim().Length >= 2
                   && !string.IsNullOrWhiteSpace(onlineParkNameDraft) && onlineParkNameDraft.Trim().Length >= 2;
            // The action row sits 225 px below the keyboard label: 28 px label offset, 190 px
            // keyboard and 7 px of space.
            float actionY = keyboardY + 225f;
            if (ManualButton(new Rect(keyboardX, actionY, keyboardWidth, 46f), ok ? "ONLINE-PROFIL FESTLEGEN" : "Bitte Spieler- und Parkname eingeben", ok))
            {
                if (OnlineManager.SaveProfileNames(onlinePlayerNameDraft, onlineParkNameDraft, out var error))
                {
                    onlineProfileMessage = "Profil gespeichert. Spieler- und Parkname sind jetzt gesperrt.";
                    // The last-locked flag is set to the expected new state, so the reset block in
                    // DrawOnline does not fire once the profile reports as locked.
                    onlineProfileLastLocked = true;
                    onlinePage = OnlinePage.Dashboard;
                }
                else onlineProfileMessage = error;
            }
            if (!string.IsNullOrWhiteSpace(onlineProfileMessage))
                GUI.Label(new Rect(keyboardX, actionY + 52f, keyboardWidth, 28f), onlineProfileMessage, GUI.skin.label);
        }

        /// <summary>
        /// The landing page after setup: status cards, a greeting, a 2×3 grid of tiles that each
        /// set onlinePage, and a footer about sync state.
        /// </summary>
        private static void DrawOnlineDashboard(Rect area)
        {
            SectionTitle(area, "Galrinia Online Services");

            const float padding = 26f;
            const float cardGap = 14f;
            float contentX = area.x + padding;
            float contentWidth = area.width - padding * 2f;
            float cardWidth = (contentWidth - cardGap * 2f) / 3f;
            DrawMetric(contentX, area.y + 52f, cardWidth, "Verbindung", OnlineManager.Status);
            DrawMetric(contentX + cardWidth + cardGap, area.y + 52f, cardWidth, "Online-ID", OnlineManager.OnlineId);
            DrawMetric(contentX + (cardWidth + cardGap) * 2f, area.y + 52f, cardWidth, "Event-Boni",
                $"+{OnlineManager.VisitorBonusPercent:0.#}% Besucher · +{OnlineManager.RevenueBonusPercent:0.#}% Umsatz");

            GUI.Label(new Rect(contentX, area.y + 132f, contentWidth, 25f), "Willkommen " + OnlineManager.PlayerName + " · " + OnlineManager.ParkName, GUI.skin.label);

            const float tileGap = 16f;
            // The tiles form two columns split around a 16 px gap, in three rows 88 px tall that
            // start at area.y+170 and step down 104 px.
            float tileWidth = (contentWidth - tileGap) / 2f;
            const float tileHeight = 88f;
            float y = area.y + 170f;
            if (DrawOnlineTile(new Rect(contentX, y, tileWidth, tileHeight), "COMMUNITY-ZIELE", "Gemeinsam Tages-, Wochen- und Monatsziele erfüllen"))
            {
                onlinePage = OnlinePage.Community;
            }

            if (DrawOnlineTile(new Rect(contentX + tileWidth + tileGap, y, tileWidth, tileHeight), "NEWS", "Aktuelle Meldungen und Ankündigungen"))
            {
                onlinePage = OnlinePage.News;
            }

            y += tileHeight + tileGap;
            if (DrawOnlineTile(new Rect(contentX, y, tileWidth, tileHeight), "EVENTS", "Globale Boni und laufende Aktionen"))
            {
                onlinePage = OnlinePage.Events;
            }

            if (DrawOnlineTile(new Rect(contentX + tileWidth + tileGap, y, tileWidth, tileHeight), "RANGLISTE", "Die erfolgreichsten Parks ansehen"))
            {
                // Opening the leaderboard resets it to page 0 but keeps the last chosen mode.
                onlineLeaderboardPage = 0;
                onlinePage = OnlinePage.Leaderboard;
            }

            y += tileHeight + tileGap;
            if (DrawOnlineTile(new Rect(contentX, y, tileWidth, tileHeight), "CHAT", "Mit anderen Spielern schreiben"))
            {
                onlinePage = OnlinePage.Chat;
            }

            if (DrawOnlineTile(new Rect(contentX + tileWidth + tileGap, y, tileWidth, tileHeight), "UPDATES & EINSTELLUNGEN", "Version " + ModUpdateManager.CurrentVersion + " · Synchronisierung"))
            {
                onlinePage = OnlinePage.Settings;
            }

            // A non-empty last error takes precedence over the sync time in the footer.
            string lastError = OnlineManager.LastError;
            string footer = string.IsNullOrWhiteSpace(lastError)
                ? "Letzte Synchronisierung: " + (OnlineManager.LastSyncUtc.HasValue ? OnlineManager.LastSyncUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") : "Noch nicht synchronisiert")
                : "Online-Fehler: " + lastError;
            GUI.Label(new Rect(contentX, area.y + area.height - 42f, contentWidth, 28f), footer, GUI.skin.label);
        }

        /// <summary>
        /// Draws a two-line tile and returns the click result of the button under it. The button is
        /// drawn first with an empty label, so the title and subtitle painted after it appear on
        /// top.
        /// </summary>
        private static bool DrawOnlineTile(Rect rect, string title, string subtitle)
        {
            bool result = ManualButton(rect, string.Empty, true);
            GUI.Label(new Rect(rect.x + 18f, rect.y + 14f, rect.width - 36f, 28f), title, GUI.skin.label);
            GUI.Label(new Rect(rect.x + 18f, rect.y + 47f, rect.width - 36f, 26f), subtitle, GUI.skin.label);
            return result;
        }

        /// <summary>
        /// The shared header for sub-pages; its back button always returns to the dashboard.
        /// </summary>
        private static void DrawOnlinePageHeader(Rect area, string title, string subtitle)
        {
            SectionTitle(area, title);
            if (ManualButton(new Rect(area.x + area.width - 150f, area.y + 12f, 126f, 36f), "Zurück", true))
            {
                onlinePage = OnlinePage.Dashboard;
            }

            // The subtitle width of area.width-190 keeps it clear of the back button, which starts
            // 150 px from the right edge.
            if (!string.IsNullOrWhiteSpace(subtitle))
                GUI.Label(new Rect(area.x + 28f, area.y + 53f, area.width - 190f, 28f), subtitle, GUI.skin.label);
        }

        /// <summary>
        /// Lists at most the first five news items, in the order GetNews returns them, in 88 px
        /// boxes spaced 98 px apart.
        /// </summary>
        private static void DrawOnlineNewsPage(Rect area)
        {
            DrawOnlinePageHeader(area, "Online · News", "Nachrichten aus dem Galrinia-Online-System");
            float x = area.x + 28f;
            float width = area.width - 56f;
            var items = OnlineManager.GetNews();
            if (items.Count == 0)
            {
                GUI.Label(new Rect(x, area.y + 108f, width, 30f), "Noch keine News geladen.", GUI.skin.label);
                return;
            }

            int visible = Math.Min(5, items.Count);
            float y = area.y + 92f;
            for (int i = 0; i < visible; i++)
            {
                var item = items[i];
                GUI.Box(new Rect(x, y, width, 88f), GUIContent.none, GUI.skin.box);
                GUI.Label(new Rect(x + 14f, y + 10f, width - 28f, 24f), item.Title, GUI.skin.label);
                GUI.Label(new Rect(x + 14f, y + 38f, width - 28f, 42f), item.Message, GUI.skin.label);
                y += 98f;
            }
        }

        /// <summary>
        /// Lists at most four running events in 108 px boxes spaced 118 px apart; the third line of
        /// each box combines the effects and the time left.
        /// </summary>
        private static void DrawOnlineEventsPage(Rect area)
        {
            DrawOnlinePageHeader(area, "Online · Events", "Aktive globale Aktionen und ihre Boni");
            float x = area.x + 28f;
            float width = area.width - 56f;
            var events = OnlineManager.GetRunningEvents();
            if (events.Count == 0)
            {
                GUI.Label(new Rect(x, area.y + 108f, width, 30f), "Zurzeit ist kein globales Event aktiv.", GUI.skin.label);
                return;
            }

            int visible = Math.Min(4, events.Count);
            float y = area.y + 92f;
            for (int i = 0; i < visible; i++)
            {
                var ev = events[i];
                GUI.Box(new Rect(x, y, width, 108f), GUIContent.none, GUI.skin.box);
                GUI.Label(new Rect(x + 14f, y + 10f, width - 28f, 24f), ev.Title, GUI.skin.label);
                GUI.Label(new Rect(x + 14f, y + 38f, width - 28f, 36f), ev.Description, GUI.skin.label);
                GUI.Label(new Rect(x + 14f, y + 78f, width - 28f, 22f),
                    FormatEventEffects(ev) + " · " + FormatGlobalEventCountdown(ev.EndDate), GUI.skin.label);
                y += 118f;
            }
        }

        /// <summary>
        /// Turns an end time into a German countdown. ToUniversalTime treats a DateTime of
        /// unspecified kind as local time.
        /// </summary>
        private static string FormatGlobalEventCountdown(DateTime end)
        {
            TimeSpan remain = end.ToUniversalTime() - DateTime.UtcNow;
            if (remain <= TimeSpan.Zero)
                return "endet";
            // Whole hours use TotalHours and are not wrapped at a day: 26 h 5 min left gives "noch
            // 26 h 05 min", and 2 h 5 min 30 s gives "noch 2 h 05 min".
            if (remain.TotalHours >= 1.0)
                return $"noch {(int)remain.TotalHours} h {remain.Minutes:00} min";
            // Between one minute and one hour, 3 min 7 s gives "noch 3 min 07 s".
            if (remain.TotalMinutes >= 1.0)
                return $"noch {remain.Minutes} min {remain.Seconds:00} s";
            // Under a minute the seconds are rounded up, so 0.2 s left still shows "noch 1 s"
            // rather than 0.
            return $"noch {Math.Max(1, (int)Math.Ceiling(remain.TotalSeconds))} s";
        }

        /// <summary>
        /// Lists each non-zero percentage effect of an event, plus the chip value whenever one is
        /// set, even zero. The items are joined with " · ", and a fallback text is used when none
        /// apply.
        /// </summary>
        private static string FormatEventEffects(OnlineManager.EventEntry ev)
        {
            List<string> effects = new List<string>();
            // The three-section format gives a sign to each non-zero value: 12.5 becomes "+12.5"
            // and -5 becomes "-5". The zero section cannot be reached because zero values are
            // skipped.
            if (ev.VisitorBonusPercent != 0M)
                effects.Add($"{ev.VisitorBonusPercent:+0.#;-0.#;0}% Besucher");
            if (ev.RevenueBonusPercent != 0M)
                effects.Add($"{ev.RevenueBonusPercent:+0.#;-0.#;0}% Umsatz");
            if (ev.GastroBonusPercent != 0M)
                effects.Add($"{ev.GastroBonusPercent:+0.#;-0.#;0}% Gastro");
            if (ev.MaintenanceCostPercent != 0M)
                effects.Add($"{ev.MaintenanceCostPercent:+0.#;-0.#;0}% Wartungskosten");
            if (ev.OperatingCostPercent != 0M)
                effects.Add($"{ev.OperatingCostPercent:+0.#;-0.#;0}% Betriebskosten");
            if (ev.ChipValueEur.HasValue)
                effects.Add($"Chip {ev.ChipValueEur.Value:0.00} €");
            return effects.Count == 0 ? "Keine wirtschaftliche Auswirkung" : string.Join(" · ", effects);
        }

        /// <summary>
        /// Shows one of three rankings: mode 0 season points, mode 1 showman score, and both from
        /// SeasonCompetitionManager.Ranking; mode 2 money, from OnlineManager. Each mode button
        /// resets paging and requests a refresh from the source for that mode. Rows are shown ten
        /// per page.
        /// </summary>
        private static void DrawOnlineLeaderboardPage(Rect area)
        {
            string subtitle = onlineLeaderboardMode == 0
                ? SeasonCompetitionManager.CurrentSeasonName + " · alle starten bei 0 Saisonpunkten · Geld und Besitz bleiben erhalten"
                : (onlineLeaderboardMode == 1
                    ? "Dauerhafter Schausteller-Score aus Aktivität, Besuchern, Fortschritt, Vielfalt und begrenztem Vermögensanteil"
                    : "Historische Vermögensrangliste · bestehendes Geld bleibt vollständig erhalten");
            DrawOnlinePageHeader(area, "Online · Faire Ranglisten", subtitle);
            float x = area.x + 28f;
            float width = area.width - 56f;
            float modeY = area.y + 86f;
            if (ManualButton(new Rect(x, modeY, 190f, 36f), onlineLeaderboardMode == 0 ? "SAISON ✓" : "SAISON", true))
            {
                onlineLeaderboardMode = 0;
                onlineLeaderboardPage = 0;
                SeasonCompetitionManager.RequestRefresh();
            }
            if (ManualButton(new Rect(x + 200f, modeY, 210f, 36f), onlineLeaderboardMode == 1 ? "SCHAUSTELLER ✓" : "SCHAUSTELLER-SCORE", true))
            {
                onlineLeaderboardMode = 1;
                onlineLeaderboardPage = 0;
                SeasonCompetitionManager.RequestRefresh();
            }
            if (ManualButton(new Rect(x + 420f, modeY, 180f, 36f), onlineLeaderboardMode == 2 ? "VERMÖGEN ✓" : "VERMÖGEN", true))
            {
                onlineLeaderboardMode = 2;
                onlineLeaderboardPage = 0;
                OnlineManager.RequestRefresh();
            }
            if (ManualButton(new Rect(x + width - 175f, modeY, 175f, 36f), "Aktualisieren", true))
            {
                OnlineManager.RequestRefresh();
                SeasonCompetitionManager.RequestRefresh();
            }

            float y = area.y + 138f;
            GUI.Box(new Rect(x, y, width, 34f), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(x + 12f, y + 7f, 64f, 22f), "PLATZ", GUI.skin.label);
            GUI.Label(new Rect(x + 82f, y + 7f, width * 0.25f, 22f), "SPIELER", GUI.skin.label);
            GUI.Label(new Rect(x + width * 0.36f, y + 7f, width * 0.28f, 22f), "PARK", GUI.skin.label);
            // The value column header follows the mode, matching the value each row prints.
            GUI.Label(new Rect(x + width - 215f, y + 7f, 200f, 22f), onlineLeaderboardMode == 0 ? "SAISONPUNKTE" : (onlineLeaderboardMode == 1 ? "SCORE" : "KONTOSTAND"), GUI.skin.label);

            int total, max;
            float rowY;
            if (onlineLeaderboardMode == 2)
            {
                // The money ranking is sorted here, highest first, and cut to
                // onlineLeaderboardLimit before paging.
                var entries = OnlineManager.GetLeaderboard().OrderByDescending(entry => entry.Money).Take(onlineLeaderboardLimit).ToList();
                total = entries.Count;
                // This is the last page index. With 25 entries it is (25-1)/10 = 2, so there are
                // pages 0 to 2. With 0 entries, integer division of -1 by 10 gives 0.
                max = Math.Max(0, (total - 1) / 10);
                // The stored page is clamped on every draw, so it stays valid when the data
                // shrinks or the mode changes.
                onlineLeaderboardPage = Math.Max(0, Math.Min(onlineLeaderboardPage, max));
                int start = onlineLeaderboardPage * 10;
                int end = Math.Min(start + 10, total);
                rowY = y + 40f;
                for (int i = start; i < end; i++)
                {
                    var row = entries[i];
                    GUI.Box(new Rect(x, rowY, width, 38f), GUIContent.none, GUI.skin.box);
                    // The rank label gets the overall zero-based index i, not the row position
                    // within the page, so page 2 starts at index 10.
                    GUI.Label(new Rect(x + 12f, rowY + 8f, 70f, 22f), RankLabel(i), GUI.skin.label);
                    GUI.Label(new Rect(x + 82f, rowY + 8f, width * 0.25f, 22f), row.PlayerName, GUI.skin.label);
                    GUI.Label(new Rect(x + width * 0.36f, rowY + 8f, width * 0.28f, 22f), row.ParkName, GUI.skin.label);
                    GUI.Label(new Rect(x + width - 215f, rowY + 8f, 200f, 22f), row.Money.ToString("N2") + " €", GUI.skin.label);
                    rowY += 42f;
                }
            }
            else
            {
                // Both season modes sort the same ranking list by a different score before
                // applying the same limit and paging.
                var entries = (onlineLeaderboardMode == 0
                    ? SeasonCompetitionManager.Ranking.OrderByDescending(entry => entry.SeasonScore)
                    : SeasonCompetitionManager.Ranking.OrderByDescending(entry => entry.SchaustellerScore))
                    .Take(onlineLeaderboardLimit).ToList();
                total = entries.Count;
                max = Math.Max(0, (total - 1) / 10);
                onlineLeaderboardPage = Math.Max(0, Math.Min(onlineLeaderboardPage, max));
                int start = onlineLeaderboardPage * 10;
                int end = Math.Min(start + 10, total);
                rowY = y + 40f;
                for (int i = start; i < end; i++)
                {
                    var row = entries[i];
                    GUI.Box(new Rect(x, rowY, width, 38f), GUIContent.none, GUI.skin.box);
                    GUI.Label(new Rect(x + 12f, rowY + 8f, 70f, 22f), RankLabel(i), GUI.skin.label);
                    GUI.Label(new Rect(x + 82f, rowY + 8f, width * 0.25f, 22f), row.PlayerName, GUI.skin.label);
                    GUI.Label(new Rect(x + width * 0.36f, rowY + 8f, width * 0.28f, 22f), row.ParkName, GUI.skin.label);
                    GUI.Label(new Rect(x + width - 215f, rowY + 8f, 200f, 22f),
                        (onlineLeaderboardMode == 0 ? row.SeasonScore : row.SchaustellerScore).ToString("N0") + " P", GUI.skin.label);
                    rowY += 42f;
                }
            }
            // The empty-list hint is drawn over the table area; paging still shows "Seite 1 von
            // 1".
            if (total == 0)
                GUI.Label(new Rect(x + 10f, y + 50f, width - 20f, 28f), onlineLeaderboardMode == 2 ? "Noch keine Ranglistendaten geladen." : "Noch keine Saisonwerte synchronisiert.", GUI.skin.label);

            float navY = area.y + area.height - 54f;
            // The previous and next buttons are enabled only when a page exists in that direction,
            // so the page stays within 0 to max.
            if (ManualButton(new Rect(x, navY, 130f, 36f), "Vorherige", onlineLeaderboardPage > 0))
                onlineLeaderboardPage--;
            GUI.Label(new Rect(x + 145f, navY + 8f, 430f, 22f), $"Seite {onlineLeaderboardPage + 1} von {max + 1} · Top {onlineLeaderboardLimit} · {SeasonCompetitionManager.Status}", GUI.skin.label);
            if (ManualButton(new Rect(x + width - 130f, navY, 130f, 36f), "Nächste", onlineLeaderboardPage < max))
                onlineLeaderboardPage++;
        }
    }
}
