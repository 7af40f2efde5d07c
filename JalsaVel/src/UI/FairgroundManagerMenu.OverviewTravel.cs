/*
 * Draws two immediate-mode GUI screens for the static partial menu: a dashboard and a travel
 * section. The dashboard shows company, place, event and status data. The travel section has
 * sub-tabs, and this code renders the calendar, decided applications and current place. Both
 * methods read live state from static managers on every GUI pass and cache nothing. They write
 * navigation choices back into the shared activeTab and travelTab fields, and the dashboard also
 * toggles dashboardNotificationsOpen. The dashboard returns early until the company profile is
 * locked, and it draws the notification overlay after everything else.
 */
using System;
using System.Linq;
using UnityEngine;
using JalsaVel.Core;

namespace JalsaVel.UI
{
    internal static partial class FairgroundManagerMenu
    {
        /// <summary>
        /// Lays out fixed pixel offsets from area's top-left corner: banner at 52, company and
        /// place cards at 122, status tiles at 252, quick access from 408. Moving one block usually
        /// means shifting the blocks below it.
        /// </summary>
        private static void DrawOverview(Rect area)
        {
            SectionTitle(area, "Mein Platz");

            // Until the profile is locked, only a prompt box with a button to the Company tab is
            // drawn. The return skips every later read of company name, logo and economy figures.
            if (!CompanyProfileManager.IsLocked)
            {
                GUI.Box(new Rect(area.x + 24, area.y + 52, area.width - 48, 92), GUIContent.none, GUI.skin.box);
                GUI.Label(new Rect(area.x + 42, area.y + 67, area.width - 260, 26), "Unternehmensgründung noch nicht abgeschlossen", GUI.skin.label);
                GUI.Label(new Rect(area.x + 42, area.y + 98, area.width - 260, 24), "Richte zuerst dein Unternehmensprofil inklusive Firmenlogo ein.", GUI.skin.label);
                if (ManualButton(new Rect(area.x + area.width - 206, area.y + 72, 160, 44), "JETZT GRÜNDEN", true))
                {
                    activeTab = Tab.Company;
                }
                return;
            }

            EconomyStatistics.Snapshot total = EconomyStatistics.GetTotal();
            EconomyStatistics.Snapshot session = EconomyStatistics.GetSession();
            // Asset value is the sum of owned ride, food stand and game booth values, and company
            // value adds cash. For example, a balance of 10,000 plus assets of 25,000 gives
            // 35,000. Both values feed the company card and the footer line.
            decimal assetValue = RideOwnershipManager.OwnedRideValue + FoodStandRegistry.OwnedValue + GameBoothManager.OwnedValue;
            decimal companyValue = MoneyManager.Balance + assetValue;

            var events = OnlineManager.GetRunningEvents();
            // Only the first running event is shown. An empty list leaves running null, and the
            // banner then falls back to its other cases.
            OnlineManager.EventEntry running = events.Count > 0 ? events[0] : null;
            TravelPlaceManager.Place currentPlace = TravelPlaceManager.CurrentPlace;

            // Event-/Reise-Hinweis
            Rect banner = new Rect(area.x + 24, area.y + 52, area.width - 48, 58);
            GUI.Box(banner, GUIContent.none, GUI.skin.box);
            // Banner priority is a running event, then an active search action, then a plain
            // notice. While an event runs, search progress does not appear in the banner.
            if (running != null)
            {
                // The countdown text comes from the shared formatter using the event's EndDate.
                string time = FormatGlobalEventCountdown(running.EndDate);
                GUI.Label(new Rect(banner.x + 16, banner.y + 9, banner.width - 190, 22),
                    "🎉 AKTUELLES EVENT · " + running.Title, GUI.skin.label);
                GUI.Label(new Rect(banner.x + 16, banner.y + 31, banner.width - 190, 20),
                    $"+{running.VisitorBonusPercent:0}% Besucher · +{running.RevenueBonusPercent:0}% Umsatz · {time}", GUI.skin.label);
            }
            else if (FairgroundSearchActionManager.Active)
            {
                GUI.Label(new Rect(banner.x + 16, banner.y + 9, banner.width - 190, 22),
                    "DENNYSVAPE-SUCHE LÄUFT", GUI.skin.label);
                GUI.Label(new Rect(banner.x + 16, banner.y + 31, banner.width - 190, 20),
                    $"{FairgroundSearchActionManager.FoundChecks}/{FairgroundSearchActionManager.TotalChecks} gefunden · Reise & Plätze → Suchaktion", GUI.skin.label);
            }
            else
            {
                GUI.Label(new Rect(banner.x + 16, banner.y + 17, banner.width - 190, 24),
                    "🎪 Kein aktives Event · normaler Spielbetrieb", GUI.skin.label);
            }

            // The count is recomputed every pass. The button only flips the flag, and the overlay
            // itself is drawn at the end of this method.
            int notificationCount = DashboardNotificationCount();
            if (ManualButton(new Rect(banner.x + banner.width - 165, banner.y + 11, 148, 36), $"🔔 Meldungen ({notificationCount})", true))
            {
                dashboardNotificationsOpen = !dashboardNotificationsOpen;
            }

            // Unternehmen
            Rect company = new Rect(area.x + 24, area.y + 122, area.width * 0.55f - 30, 116);
            GUI.Box(company, GUIContent.none, GUI.skin.box);
            DrawUploadedCompanyLogo(new Rect(company.x + 14, company.y + 14, 88, 88), CompanyProfileManager.LogoFileName);
            GUI.Label(new Rect(company.x + 118, company.y + 14, company.width - 132, 28), CompanyProfileManager.CompanyName, GUI.skin.label);
            GUI.Label(new Rect(company.x + 118, company.y + 47, company.width - 132, 22), CompanyProfileManager.ManagerName + " · " + CompanyProfileManager.ParkName, GUI.skin.label);
            GUI.Label(new Rect(company.x + 118, company.y + 73, company.width - 132, 20),
                $"Unternehmenswert {companyValue:N0} € · {OnlineManager.LoyaltyPoints:N0} DP", GUI.skin.label);
            GUI.Label(new Rect(company.x + 118, company.y + 94, company.width - 132, 18),
                OnlineManager.Status + " · " + OnlineManager.OnlineId, GUI.skin.label);

            // Ort / Veranstaltung
            Rect place = new Rect(company.x + company.width + 12, company.y,
                area.x + area.width - 24 - (company.x + company.width + 12), 116);
            GUI.Box(place, GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(place.x + 14, place.y + 12, place.width - 28, 22), "🎪 AKTUELLER PLATZ", GUI.skin.label);
            // Without a current place, the card shows hint text and no button to the Travel tab.
            if (currentPlace != null)
            {
                GUI.Label(new Rect(place.x + 14, place.y + 40, place.width - 28, 28), currentPlace.Name, GUI.skin.label);
                GUI.Label(new Rect(place.x + 14, place.y + 70, place.width - 28, 20), currentPlace.City, GUI.skin.label);
                if (ManualButton(new Rect(place.x + 14, place.y + 91, place.width - 28, 20), "Reise & Plätze öffnen", true))
                {
                    activeTab = Tab.Travel;
                }
            }
            else
            {
                GUI.Label(new Rect(place.x + 14, place.y + 43, place.width - 28, 22), "Kein aktiver gebuchter Platz", GUI.skin.label);
                GUI.Label(new Rect(place.x + 14, place.y + 70, place.width - 28, 20), "Tournee planen oder Bewerbung prüfen", GUI.skin.label);
            }

            // Status-Kacheln
            float gap = 10f;
            // Four tiles share the width minus the 24-pixel side margins and three gaps. A width
            // of 1000 gives (1000 - 48 - 30) / 4 = 230.5 per tile.
            float tileW = (area.width - 48f - gap * 3f) / 4f;
            float y = area.y + 252f;
            float h = 142f;

            DrawLiveCard(new Rect(area.x + 24, y, tileW, h), "💰 FINANZEN",
                $"{MoneyManager.Balance:N0} €",
                $"Sitzung +{session.IncomeTotal:N0} €\nGesamtgewinn {total.Profit:N0} €",
                Tab.Finance);

            DrawLiveCard(new Rect(area.x + 24 + tileW + gap, y, tileW, h), "👥 BESUCHER",
                $"{VisitorDemandManager.SmoothedPeeps:N0}",
                $"{VisitorDemandManager.GetStatus()}\nUmsatzfaktor x{VisitorDemandManager.RevenueMultiplier:0.00}",
                Tab.Statistics);

            // While server maintenance is active, the card title shows that notice instead of the
            // owned ride count. The delivery and construction lines stay the same.
            string wartungTitel = OnlineManager.MaintenanceActive ? "SERVER-WARTUNG" : $"{RideOwnershipManager.OwnedRideCount} Geschäfte";
            string wartungInfo = $"Lieferungen {DeliveryManager.PendingCount}\nBaustellen {ConstructionManager.ActiveCount}";
            DrawLiveCard(new Rect(area.x + 24 + (tileW + gap) * 2f, y, tileW, h), "🛠 WARTUNG", wartungTitel,
                wartungInfo, Tab.Maintenance);

            DrawLiveCard(new Rect(area.x + 24 + (tileW + gap) * 3f, y, tileW, h), "🌐 ONLINE",
                OnlineManager.Status,
                $"{OnlineManager.OnlineId}\nEventbonus +{OnlineManager.RevenueBonusPercent:0}% Umsatz",
                Tab.Online);

            // Schnellzugriff
            GUI.Label(new Rect(area.x + 26, area.y + 408, area.width - 52, 24), "SCHNELLZUGRIFF", GUI.skin.label);
            // Below 820 pixels, the six shortcuts wrap into two rows of three 34-pixel buttons;
            // otherwise they sit in one row of 42-pixel buttons. The start y and footer y change
            // with the layout so the footer clears the buttons. Three columns end at 470 + 34 =
            // 504 with the footer at 514, and six columns end at 441 + 42 = 483 with the footer at
            // 497.
            int actionCols = area.width < 820f ? 3 : 6;
            float actionW = (area.width - 48f - gap * (actionCols - 1)) / actionCols;
            // actions and actionLabels are parallel arrays matched by index, so they must keep the
            // same length and order.
            Tab[] actions = { Tab.Rides, Tab.Market, Tab.Gastronomy, Tab.GameBooths, Tab.Maintenance, Tab.Tasks };
            string[] actionLabels = { "Kasse & Fahrpult", "Markt", "Gastro", "Spielbuden", "Wartung", "Aufgaben" };
            float actionY = area.y + (actionCols == 3 ? 432f : 441f);

            for (int i = 0; i < actions.Length; i++)
            {
                // The button's grid position comes from the index. With three columns, i = 4 gives
                // column 1, row 1, so it is the middle button of the second row.
                int col = i % actionCols;
                int row = i / actionCols;
                if (ManualButton(new Rect(area.x + 24 + col * (actionW + gap), actionY + row * 38f, actionW, actionCols == 3 ? 34f : 42f), actionLabels[i], true))
                {
                    activeTab = actions[i];
                }
            }

            GUI.Label(new Rect(area.x + 26, area.y + (actionCols == 3 ? 514f : 497f), area.width - 52, 20),
                $"Besitzwert {assetValue:N0} € · Fahrgeschäfte {RideOwnershipManager.OwnedRideCount} · Gastro {FoodStandRegistry.OwnedCount} · Spielbuden {GameBoothManager.OwnedCount}", GUI.skin.label);

            // The overlay is drawn after all cards and buttons so it renders over them.
            if (dashboardNotificationsOpen)
            {
                DrawDashboardNotifications(area);
            }
        }

        /// <summary>
        /// Eight tab buttons set travelTab to their index, and the switch below maps each index to
        /// a content method. The tabs array order and the case numbers must stay aligned. A
        /// travelTab outside 0–7 draws only the tab bar and status row.
        /// </summary>
        private static void DrawTravelManager(Rect area)
        {
            SectionTitle(area, "Reise & Plätze · reale Kirmessaison");

            string[] tabs = { "Kalender", "Bewerbungen", "Aktueller Platz", "Beschickung", "Tournee", "Abrechnungen", "Sammlung", "Suchaktion" };
            // The tab width is the width minus 54 split eight ways, and each button is drawn 5
            // pixels narrower to leave spacing. A width of 1000 gives 118.25 per slot.
            float tabW = (area.width - 54f) / tabs.Length;
            for (int i = 0; i < tabs.Length; i++)
            {
                if (ManualButton(new Rect(area.x + 18 + i * tabW, area.y + 52, tabW - 5f, 36), tabs[i], true))
                {
                    travelTab = i;
                }
            }

            if (ManualButton(new Rect(area.x + area.width - 155, area.y + 98, 135, 30), "Neu laden", true))
            {
                // Asks TravelPlaceManager to reload. The label next to the button shows its Status
                // text.
                TravelPlaceManager.QueueRefresh(false);
            }

            GUI.Label(new Rect(area.x + 22, area.y + 103, area.width - 190, 24), TravelPlaceManager.Status, GUI.skin.label);
            // The content rect starts below the tab bar and status row and leaves an 18-pixel
            // margin at the bottom.
            Rect content = new Rect(area.x + 18, area.y + 136, area.width - 36, area.height - 154);
            switch (travelTab)
            {
                case 0:
                    DrawTravelCalendar(content);
                    break;
                case 1:
                    DrawTravelApplications(content);
                    break;
                case 2:
                    DrawCurrentTravelPlace(content);
                    break;
                case 3:
                    DrawTravelLineup(content);
                    break;
                case 4:
                    DrawTravelTour(content);
                    break;
                case 5:
                    DrawTravelSettlements(content);
                    break;
                case 6:
                    DrawTravelCollectibles(content);
                    break;
                case 7:
                    DrawSearchAction(content);
                    break;
            }
        }

        private static void DrawTravelCalendar(Rect area)
        {
            DateTime now = DateTime.UtcNow;
            // Keeps places that ended no more than one day before now, so a finished event stays
            // listed for a day. The rest are sorted by start and capped at 18 rows. At now = 10th
            // 12:00 UTC, an end of 9th 13:00 is kept and an end of 9th 11:00 is dropped.
            var places = TravelPlaceManager.Places
                .Where(x => x.EndsAt.ToUniversalTime() >= now.AddDays(-1))
                .OrderBy(x => x.StartsAt)
                .Take(18)
                .ToList();

            GUI.Label(new Rect(area.x + 14, area.y + 8, area.width - 28, 28), "Veranstaltungskalender · Status deiner Geschäfte und Bewerbungen", GUI.skin.label);
            float y = area.y + 42f;
            if (places.Count == 0)
            {
                GUI.Label(new Rect(area.x + 14, y, area.width - 28, 30), "Aktuell sind keine kommenden Veranstaltungen eingetragen.", GUI.skin.label);
                return;
            }

            foreach (TravelPlaceManager.Place place in places)
            {
                DateTime startUtc = place.StartsAt.ToUniversalTime();
                DateTime endUtc = place.EndsAt.ToUniversalTime();
                bool isRunning = startUtc <= now && endUtc >= now;
                // Rounds up partial days. A start 1.2 days away gives 2, 0.5 days gives 1 and the
                // "tomorrow/today" wording, and starts already passed give zero or less.
                int daysUntil = (int)Math.Ceiling((startUtc - now).TotalDays);
                // Bookings are matched by PlaceId. A single accepted booking marks the place as
                // accepted even if other assets were rejected.
                var bookings = TravelPlaceManager.Bookings.Where(b => b.PlaceId == place.Id).ToList();
                bool accepted = bookings.Any(b => b.IsAccepted);
                bool rejected = bookings.Any(b => string.Equals(b.Status, "rejected", StringComparison.OrdinalIgnoreCase));
                // Checks run in order: running, accepted, rejected, already started but not
                // running (ended, so applications are closed), then open. Because accepted is
                // tested first, it outranks a rejection for the same place.
                string status = isRunning
                    ? (accepted ? "🟢 Läuft gerade · zugelassen" : "🟢 Läuft gerade")
                    : accepted
                        ? (daysUntil > 1 ? $"✅ Zugelassen · startet in {daysUntil} Tagen" : "✅ Zugelassen · startet morgen/heute")
                        : rejected ? "❌ Bewerbung abgelehnt"
                        : startUtc <= now ? "⚪ Bewerbung geschlossen"
                        : daysUntil > 1 ? $"📝 Bewerbung möglich · startet in {daysUntil} Tagen"
                        : "📝 Bewerbung möglich · startet sehr bald";

                GUI.Box(new Rect(area.x + 8, y, area.width - 16, 96), GUIContent.none, GUI.skin.box);
                GUI.Label(new Rect(area.x + 20, y + 7, area.width - 40, 22), place.Name + " · " + place.City, GUI.skin.label);
                // Dates are shown in local time, while all the comparisons above use UTC.
                GUI.Label(new Rect(area.x + 20, y + 30, area.width - 40, 20),
                    $"{place.StartsAt.ToLocalTime():dd.MM.yyyy} – {place.EndsAt.ToLocalTime():dd.MM.yyyy} · {status}", GUI.skin.label);
                GUI.Label(new Rect(area.x + 20, y + 51, area.width - 40, 18),
                    $"Faktoren: Besucher x{place.VisitorFactor:0.00} · Fahrgeschäft x{place.RideFactor:0.00} · Gastro x{place.GastroFactor:0.00} · Spielbude x{place.GameBoothFactor:0.00}", GUI.skin.label);
                GUI.Label(new Rect(area.x + 20, y + 71, area.width - 40, 18), TravelPlaceManager.StandPriceSummary(place), GUI.skin.label);
                y += 102f;
            }
        }

        private static void DrawTravelApplications(Rect area)
        {
            // Only bookings whose status is accepted or rejected are listed, ignoring case, so any
            // other status never appears. The list is newest start first, and the loop below shows
            // at most 8.
            var decided = TravelPlaceManager.Bookings
                .Where(x => string.Equals(x.Status, "accepted", StringComparison.OrdinalIgnoreCase) || string.Equals(x.Status, "rejected", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.StartsAt)
                .ToList();

            if (decided.Count == 0)
            {
                GUI.Label(new Rect(area.x + 14, area.y + 14, area.width - 28, 30), "Noch keine automatisch entschiedenen Bewerbungen vorhanden.", GUI.skin.label);
                return;
            }

            float y = area.y + 8f;
            foreach (TravelPlaceManager.Booking item in decided.Take(8))
            {
                // Because of the filter above, anything not accepted here can only be rejected.
                string status = string.Equals(item.Status, "accepted", StringComparison.OrdinalIgnoreCase) ? "✅ zugelassen" : "❌ abgelehnt";
                string reason = TravelPlaceManager.DecisionReason(item);
                GUI.Box(new Rect(area.x + 8, y, area.width - 16, 76), GUIContent.none, GUI.skin.box);
                GUI.Label(new Rect(area.x + 20, y + 7, area.width - 40, 22), $"{item.AssetName} → {item.PlaceName} ({item.City}) · {status}", GUI.skin.label);
                GUI.Label(new Rect(area.x + 20, y + 31, area.width - 40, 20), $"{item.StartsAt.ToLocalTime():dd.MM.} – {item.EndsAt.ToLocalTime():dd.MM.yyyy} · Standgeld {item.StandFee:N0} €", GUI.skin.label);
                // The reason line is drawn only when DecisionReason returns non-blank text.
                // Otherwise the box keeps its 76-pixel height with an empty bottom row.
                if (!string.IsNullOrWhiteSpace(reason))
                {
                    GUI.Label(new Rect(area.x + 20, y + 52, area.width - 40, 18), "Grund: " + reason, GUI.skin.label);
                }
                y += 82f;
            }
        }

        /// <summary>
        /// Shows metrics for CurrentPlace and one revenue/fee block per running booking there. A
        /// null place shows a notice that play continues without a booking.
        /// </summary>
        private static void DrawCurrentTravelPlace(Rect area)
        {
            TravelPlaceManager.Place place = TravelPlaceManager.CurrentPlace;
            if (place == null)
            {
                GUI.Label(new Rect(area.x + 14, area.y + 14, area.width - 28, 28), "Aktuell keine laufende Veranstaltung mit zugelassenem Geschäft.", GUI.skin.label);
                GUI.Label(new Rect(area.x + 14, area.y + 50, area.width - 28, 48), "Du kannst Fairground Online trotzdem ganz normal spielen. Nicht gebuchte Geschäfte laufen wirtschaftlich im Freien Spiel.", GUI.skin.label);
                return;
            }

            DrawMetric(area.x + 15, area.y + 20, 250, "Aktueller Platz", place.Name);
            DrawMetric(area.x + 285, area.y + 20, 220, "Ort", place.City);
            DrawMetric(area.x + 525, area.y + 20, 250, "Besucherfaktor", $"x{place.VisitorFactor:0.00}");

            GUI.Label(new Rect(area.x + 18, area.y + 140, area.width - 36, 26), "Heute wirtschaftlich zugelassen:", GUI.skin.label);
            float y = area.y + 174;
            // Only bookings that are running and belong to this place are listed, each taking 54
            // pixels of height.
            foreach (TravelPlaceManager.Booking booking in TravelPlaceManager.Bookings.Where(x => x.IsRunning && x.PlaceId == place.Id))
            {
                decimal revenue = TravelPlaceManager.RevenueForBooking(booking.Id);
                decimal paid = TravelPlaceManager.PaidFeeForBooking(booking.Id);
                decimal remaining = TravelPlaceManager.StandFeeRemainingForBooking(booking.Id);
                decimal balance = TravelPlaceManager.PlaceBalanceForBooking(booking.Id);
                GUI.Label(new Rect(area.x + 30, y, area.width - 60, 24),
                    $"• {booking.AssetName} · {booking.AssetType} · Faktor x{TravelPlaceManager.RevenueMultiplier(booking.AssetType, booking.AssetId):0.00}", GUI.skin.label);
                // The open fee appears only above 0.005, so amounts under half a cent, which N2
                // would display as 0.00, are hidden.
                GUI.Label(new Rect(area.x + 48, y + 24, area.width - 78, 22), $"Online-Umsatz {revenue:N2} € · Standgeld bezahlt {paid:N2} €" + (remaining > 0.005m ? $" · offen {remaining:N2} €" : "") + $" · Platzsaldo {balance:N2} €", GUI.skin.label);
                y += 54f;
            }

            // The explanation of the place balance is anchored 55 pixels above the bottom of area,
            // whatever the number of bookings drawn above it.
            GUI.Label(new Rect(area.x + 18, area.y + area.height - 55, area.width - 36, 42), "Platzsaldo = Online-Umsatz minus bezahltes Standgeld. Andere Betriebs-, Personal- und Wartungskosten laufen separat. Offline wird kein Umsatz erzeugt.", GUI.skin.label);
        }
    }
}
