/*
 * Draws four sections of the fairground owner's management menu with Unity's immediate-mode GUI:
 * rides, the daily vehicle market, the online auction house and gastronomy. Each Draw method lays
 * out rows at fixed offsets inside the given rect and reads its figures from static managers for
 * ownership, income, operating costs, market prices, auctions and food stands. Clicks either call
 * those managers or start purchase and sale flows through the Begin helpers. Page numbers,
 * selection indexes, the auction message and the selected food stand live in fields shared across
 * the partial class, and each method clamps its page or index before use because the underlying
 * lists can shrink between draws.
 */
using System;
using System.Linq;
using System.Text.Json;
using MelonLoader;
using UnityEngine;
using JalsaVel.Core;
using JalsaVel.UI;

namespace JalsaVel.UI
{
    /// <summary>
    /// Verwaltungsmenü des Fahrgeschäftebesitzers.
    /// </summary>
    internal static partial class FairgroundManagerMenu
    {
        /// <summary>
        /// Lists detected rides page by page. Owned rides get takings, register and repair
        /// controls. Unowned rides show only their prices and point the player to the staff spot.
        /// Paging changes made by the buttons at the bottom show on the next draw.
        /// </summary>
        private static void DrawRides(Rect area)
        {
            SectionTitle(area, "Fahrgeschäfte");
            // When no ride is owned, the header shows how to earn the first money instead of the
            // owned count and value.
            int ownedRides = RideOwnershipManager.OwnedRideCount;
            GUI.Label(
                new Rect(area.x + 25f, area.y + 54f, area.width - 50f, 26f),
                ownedRides == 0
                    ? "Einstieg: Als Kassierer im Spiel anmelden und Tickets verkaufen oder Besucherchips sammeln."
                    : $"Gekauft: {ownedRides} / {RideOwnershipManager.DetectedRideCount}    " +
                      $"Besitzwert: {RideOwnershipManager.OwnedRideValue:N0} €");

            // The button is always enabled. Buying happens through the on-site flow, not from this
            // list.
            if (ManualButton(new Rect(area.xMax - 227f, area.y + 18f, 200f, 38f), "Vor Ort kaufen", true))
            {
                BeginPurchase();
            }

            var rides = RideOwnershipManager.GetRideViews();
            // Each ride row takes 118 px, and 143 px is reserved for the header and navigation.
            // For example, a height of 600 gives (600 - 143) / 118 = 3.87, which becomes 3 rows.
            // At least one row is always used, even when the area is very short.
            int pageSize = Mathf.Max(1, (int)((area.height - 143f) / 118f));
            // This is ceiling division with a floor of one page. For example, 7 rides with 3 per
            // page give (7 + 2) / 3 = 3 pages, and 0 rides still give 1 page.
            int pages = Mathf.Max(1, (rides.Count + pageSize - 1) / pageSize);
            // The stored page is pulled back into range, for example after a ride was sold and the
            // last page disappeared.
            ridePage = Mathf.Clamp(ridePage, 0, pages - 1);

            if (rides.Count == 0)
            {
                GUI.Label(
                    new Rect(area.x + 25f, area.y + 100f, area.width - 50f, 28f),
                    "Noch keine Fahrgeschäfte erkannt.");
            }

            // Rows start below the header label. The empty-list message above sits at the same
            // height, and the loop draws nothing in that case.
            float y = area.y + 87f;
            foreach (var ride in rides.Skip(ridePage * pageSize).Take(pageSize))
            {
                var row = new Rect(area.x + 22f, y, area.width - 44f, 112f);
                GUI.Box(row, GUIContent.none, GUI.skin.box);
                float innerX = row.x + 14f;
                float innerWidth = row.width - 30f;

                GUI.Label(new Rect(innerX, y + 6f, innerWidth, 22f), ride.Name);

                if (ride.Owned)
                {
                    var view = RideIncomeManager.GetView(ride.Name);
                    var takings = view.Takings;
                    // Rides that never had an AI start have no timestamp and show a dash.
                    // Otherwise the time is converted to local time before formatting.
                    string lastAi = takings.LastAiStart?.ToLocalTime().ToString("dd.MM. HH:mm:ss") ?? "–";

                    GUI.Label(
                        new Rect(innerX, y + 27f, innerWidth, 20f),
                        $"{view.Status}   ·   Kasse {takings.Cash:N2} €   ·   Heute eingesammelt {view.Today:N2} €");

                    GUI.Label(
                        new Rect(innerX, y + 47f, innerWidth, 20f),
                        $"Tickets {takings.Sales} (KI {takings.AiSales})     Chips {takings.Chips} (KI {takings.AiChips})     Starts {takings.Starts} (KI {takings.AiStarts})");

                    GUI.Label(
                        new Rect(innerX, y + 66f, innerWidth, 20f),
                        $"Letzter KI-Start {lastAi}   ·   Laufzeit {RideOperatingCostManager.GetRunMinutes(ride.Name):N1} Min.");

                    // The label follows the register's current open state, and the button is
                    // clickable only when the register can be toggled.
                    if (ManualButton(
                        new Rect(innerX, y + 85f, 126f, 23f),
                        NativeRideOperations.IsOpen(ride.Name) ? "Kasse schließen" : "Kasse öffnen",
                        NativeRideOperations.CanToggle(ride.Name)))
                    {
                        NativeRideOperations.Toggle(ride.Name);
                    }

                    // When collecting is not possible here, the label tells the player to pick the
                    // money up at the register. The button also stays disabled while the register
                    // holds no cash.
                    bool mayCollect = NativeRideOperations.CanCollect(ride.Name);
                    if (ManualButton(
                        new Rect(innerX + 135f, y + 85f, 145f, 23f),
                        mayCollect ? "Geld einsammeln" : "An der Kasse abholen",
                        mayCollect && takings.Cash > 0m))
                    {
                        RideIncomeManager.Collect(ride.Name);
                    }

                    // The paid repair restores full condition, which reopens a ride the TÜV closed.
                    decimal repairCost = RideOperatingCostManager.GetRepairCost(ride.Name);
                    // The button is disabled when the repair would cost nothing.
                    if (ManualButton(new Rect(innerX + 289f, y + 85f, 190f, 23f), $"Reparieren ({repairCost:N0} €)", repairCost > 0m))
                    {
                        RideOperatingCostManager.Repair(ride.Name);
                    }

                    // Selling is enabled only when the register is empty, so any takings have to
                    // be collected first.
                    if (ManualButton(
                        new Rect(row.xMax - 107f, y + 85f, 92f, 23f),
                        "Verkaufen",
                        takings.Cash <= 0m))
                    {
                        BeginRideSale(ride.Name);
                    }
                }
                else
                {
                    // Unowned rides show the market price next to the standard price. No buy
                    // button is offered here.
                    GUI.Label(
                        new Rect(innerX, y + 30f, innerWidth, 24f),
                        $"Marktpreis {ride.Price:N0} €   ·   Standardpreis {ride.StandardPrice:N0} €");
                    GUI.Label(
                        new Rect(innerX, y + 60f, innerWidth, 20f),
                        "Zum Kauf an den Mitarbeiterplatz gehen.");
                }

                // The step of 118 px is the 112 px box plus a 6 px gap, matching the row count
                // used in the page size calculation.
                y += 118f;
            }

            // Navigation is drawn only when there is more than one page, pinned 42 px above the
            // bottom edge.
            if (pages > 1)
            {
                float navY = area.yMax - 42f;
                if (ManualButton(new Rect(area.x + 24f, navY, 92f, 30f), "Zurück", ridePage > 0))
                {
                    ridePage--;
                }
                GUI.Label(new Rect(area.x + 125f, navY + 4f, 80f, 24f), $"{ridePage + 1} / {pages}");
                if (ManualButton(new Rect(area.x + 196f, navY, 92f, 30f), "Weiter", ridePage + 1 < pages))
                {
                    ridePage++;
                }
            }
        }


        /// <summary>
        /// Shows today's base and current price for every market entry, with the difference,
        /// percentage, trend and news line. Any exception thrown while drawing is caught so that
        /// the rest of the menu keeps working.
        /// </summary>
        private static void DrawMarket(Rect area)
        {
            SectionTitle(area, "Fahrzeugmarkt");

            try
            {
                // Until the market reports ready, only a placeholder is drawn. The return leaves
                // the try block without touching any entries.
                if (!RideMarketManager.IsReady)
                {
                    GUI.Label(
                        new Rect(area.x + 35f, area.y + 90f, area.width - 70f, 30f),
                        "Der Fahrzeugmarkt wird initialisiert …",
                        GUI.skin.label);
                    return;
                }

                GUI.Label(
                    new Rect(area.x + 25f, area.y + 54f, area.width - 50f, 24f),
                    "Tagesmarkt: " + RideMarketManager.MarketDate + "    Preisspanne: -20 % bis +20 %",
                    GUI.skin.label);

                var entries = RideMarketManager.GetViews();
                float y = area.y + 88f;
                // Row height is the available height divided among all entries, clamped to 58–72
                // px. For example, a height of 500 with 6 entries gives 392 / 6 ≈ 65.3 px, 3
                // entries are capped at 72 px, and 10 entries are raised to 58 px, so the rows can
                // run past the bottom of the area.
                float rowHeight = Mathf.Min(72f, Mathf.Max(58f, (area.height - 108f) / Mathf.Max(1, entries.Count)));

                for (int i = 0; i < entries.Count; i++)
                {
                    var entry = entries[i];
                    GUI.Box(new Rect(area.x + 22f, y, area.width - 44f, rowHeight - 6f), GUIContent.none, GUI.skin.box);

                    GUI.Label(new Rect(area.x + 36f, y + 7f, 190f, 22f), entry.Name, GUI.skin.label);
                    GUI.Label(new Rect(area.x + 225f, y + 7f, 185f, 22f), $"Normal: {entry.BasePrice:N0} €", GUI.skin.label);
                    GUI.Label(new Rect(area.x + 410f, y + 7f, 190f, 22f), $"Heute: {entry.CurrentPrice:N0} €", GUI.skin.label);

                    decimal diff = entry.CurrentPrice - entry.BasePrice;
                    // The sign is chosen separately and the amount is printed as an absolute
                    // value. For example, current 9,000 against base 10,000 gives a diff of
                    // -1,000, printed as "-" followed by 1,000. A zero diff prints the fixed "±0
                    // €" text.
                    string diffSign = diff > 0m ? "+" : diff < 0m ? "-" : "±";
                    string diffText = diff == 0m ? "±0 €" : $"{diffSign}{System.Math.Abs(diff):N0} €";
                    // The percentage gets the same sign treatment as the amount, with one decimal
                    // place.
                    string percentSign = entry.PercentChange > 0m ? "+" : entry.PercentChange < 0m ? "-" : "±";

                    GUI.Label(
                        new Rect(area.x + 605f, y + 7f, area.width - 640f, 22f),
                        $"{diffText} · {percentSign}{System.Math.Abs(entry.PercentChange):0.0} % · {entry.Trend}",
                        GUI.skin.label);

                    GUI.Label(
                        new Rect(area.x + 36f, y + 32f, area.width - 72f, 21f),
                        "Marktnews: " + entry.News,
                        GUI.skin.label);

                    y += rowHeight;
                }
            }
            catch (System.Exception ex)
            {
                // The full exception is written to the log, and the panel shows a short notice in
                // place of the market rows.
                ModLog.Error("[ManagerUI] Fahrzeugmarkt konnte nicht gezeichnet werden: " + ex);
                GUI.Label(
                    new Rect(area.x + 35f, area.y + 90f, area.width - 70f, 54f),
                    "Fahrzeugmarkt vorübergehend nicht verfügbar. Details stehen im MelonLoader-Log.",
                    GUI.skin.label);
            }
        }

        /// <summary>
        /// Builds the auction panel. The top part creates an auction for one of the owner's rides.
        /// Below it is a five-per-page list of auctions with a one-click bid at the next increment.
        /// Create and bid results are kept in auctionMessage.
        /// </summary>
        private static void DrawAuction(Rect area)
        {
            SectionTitle(area, "Online-Auktionshaus");
            var auctions = AuctionManager.GetEntries();
            // Only rides the owner has bought can be offered, so the selector cycles over this
            // list.
            var ownedRidesForAuction = RideOwnershipManager.GetOwnedRideNames().ToList();
            // The index is clamped to the current owned list, and to 0 when that list is empty, so
            // the indexing below stays in range after a sale.
            auctionRideIndex = Mathf.Clamp(
                auctionRideIndex,
                0,
                Math.Max(0, ownedRidesForAuction.Count - 1));

            GUI.Label(
                new Rect(area.x + 25f, area.y + 52f, area.width - 250f, 24f),
                $"Status: {AuctionManager.Status} · Kontostand lokal + Datenbank: {MoneyManager.Balance:N2} €",
                GUI.skin.label);

            // Refresh is blocked while the manager reports a request in progress.
            if (ManualButton(new Rect(area.x + area.width - 190f, area.y + 47f, 160f, 34f), "Aktualisieren", !AuctionManager.IsBusy))
            {
                AuctionManager.RequestRefresh();
            }

            // Herkunftssichere Direkteinstellung: Der Besitzer kann nur eigene,
            // tatsächlich vorhandene Fahrgeschäfte und nur einmal pro Typ einstellen.
            var sellRect = new Rect(area.x + 22f, area.y + 88f, area.width - 44f, 105f);
            GUI.Box(sellRect, GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(sellRect.x + 12f, sellRect.y + 8f, sellRect.width - 24f, 22f), "Eigene Fahrgeschäft-Auktion erstellen", GUI.skin.label);
            string selectedRide = ownedRidesForAuction.Count == 0 ? "Kein gekauftes Fahrgeschäft" : ownedRidesForAuction[auctionRideIndex];
            // With no owned ride the price is 0, which gives 0 start and minimum prices. Otherwise
            // the purchase price is raised to at least 1.
            decimal purchasePrice = ownedRidesForAuction.Count == 0 ? 0m : Math.Max(1m, RideOwnershipManager.GetPurchasePrice(selectedRide));
            // The start price is 35 % of the purchase price. For example, 20,000 gives a start of
            // 7,000, while a 50 % reserve gives a minimum of 10,000. The minimum is therefore
            // above the start for any positive price.
            decimal proposedPrice = Math.Round(purchasePrice * 0.35m, 2);
            decimal[] reserveOptions = { 0.50m, 0.60m, 0.70m, 0.80m };
            // auctionReserveIndex is used directly as an index into the four options. The cycling
            // button below keeps it within 0–3 with a modulo step.
            decimal minimumPrice = Math.Round(purchasePrice * reserveOptions[auctionReserveIndex], 2);
            int[] durations = { 1, 6, 24, 72, 168 };

            // The arrows are enabled only with more than one owned ride, so the modulo steps never
            // divide by zero when clicked.
            if (ManualButton(new Rect(sellRect.x + 12f, sellRect.y + 38f, 42f, 34f), "<", ownedRidesForAuction.Count > 1))
            {
                // This steps backward with wrap-around. For example, index 0 with 3 rides gives (0
                // - 1 + 3) % 3 = 2.
                auctionRideIndex = (auctionRideIndex - 1 + ownedRidesForAuction.Count) % ownedRidesForAuction.Count;
            }
            GUI.Label(new Rect(sellRect.x + 62f, sellRect.y + 44f, 245f, 24f), selectedRide, GUI.skin.label);
            if (ManualButton(new Rect(sellRect.x + 307f, sellRect.y + 38f, 42f, 34f), ">", ownedRidesForAuction.Count > 1))
            {
                auctionRideIndex = (auctionRideIndex + 1) % ownedRidesForAuction.Count;
            }
            if (ManualButton(new Rect(sellRect.x + 370f, sellRect.y + 38f, 150f, 34f), $"Laufzeit {durations[auctionDurationIndex]} h", true))
            {
                // Each click advances to the next duration of 1, 6, 24, 72 or 168 hours, then
                // wraps back to 1.
                auctionDurationIndex = (auctionDurationIndex + 1) % durations.Length;
            }

            GUI.Label(new Rect(sellRect.x + 525f, sellRect.y + 35f, 175f, 20f), $"Start: {proposedPrice:N0} €", GUI.skin.label);
            if (ManualButton(new Rect(sellRect.x + 525f, sellRect.y + 57f, 175f, 28f), $"Mindestpreis {reserveOptions[auctionReserveIndex]:P0}", true))
            {
                auctionReserveIndex = (auctionReserveIndex + 1) % reserveOptions.Length;
            }

            // The active-auction check only runs when a real ride is selected, not the placeholder
            // text.
            bool selectedHasAuction = ownedRidesForAuction.Count > 0 && AuctionManager.HasActiveAuctionForRide(selectedRide);
            string actionText = selectedHasAuction ? "Bereits eingestellt" : "Auktion einstellen";
            // Creating is enabled only with an owned ride, no active auction for it and no request
            // in progress.
            if (ManualButton(new Rect(sellRect.x + sellRect.width - 190f, sellRect.y + 35f, 175f, 40f), actionText, ownedRidesForAuction.Count > 0 && !selectedHasAuction && !AuctionManager.IsBusy))
            {
                // On success only a pending notice is stored. On failure the message returned by
                // the manager is shown instead.
                if (AuctionManager.CreateRideAuction(selectedRide, proposedPrice, minimumPrice, durations[auctionDurationIndex], out string text))
                {
                    auctionMessage = "Auktion wird erstellt.";
                }
                else
                {
                    auctionMessage = text;
                }
            }

            // This runs on every draw and overwrites any earlier result text for as long as the
            // selected ride has an active auction.
            if (selectedHasAuction)
            {
                auctionMessage = selectedRide + " ist bereits in einer aktiven Auktion. Pro Fahrgeschäftstyp ist nur eine Auktion erlaubt.";
            }
            if (!string.IsNullOrWhiteSpace(auctionMessage))
            {
                GUI.Label(new Rect(sellRect.x + 12f, sellRect.y + 78f, sellRect.width - 24f, 20f), auctionMessage, GUI.skin.label);
            }

            // The page size is fixed at five rows of 72 px, starting below the create box, and the
            // page is clamped the same way as the ride list.
            int pageSize = 5;
            int pages = Math.Max(1, (auctions.Count + pageSize - 1) / pageSize);
            auctionPage = Math.Max(0, Math.Min(auctionPage, pages - 1));
            float y = area.y + 205f;
            foreach (var auction in auctions.Skip(auctionPage * pageSize).Take(pageSize))
            {
                var row = new Rect(area.x + 22f, y, area.width - 44f, 66f);
                GUI.Box(row, GUIContent.none, GUI.skin.box);
                // The end time is compared in UTC. Negative parts are clamped to zero, so an
                // expired auction shows "0 min". For example, 2.5 hours remaining gives "2 h 30
                // min".
                var remaining = auction.EndsAt.ToUniversalTime() - DateTime.UtcNow;
                string remainingText = remaining.TotalHours >= 1
                    ? $"{Math.Max(0, (int)remaining.TotalHours)} h {Math.Max(0, remaining.Minutes)} min"
                    : $"{Math.Max(0, remaining.Minutes)} min";

                GUI.Label(new Rect(row.x + 12f, row.y + 7f, 260f, 22f), auction.ItemName, GUI.skin.label);
                GUI.Label(new Rect(row.x + 275f, row.y + 7f, 230f, 22f), "Verkäufer: " + auction.SellerName, GUI.skin.label);
                GUI.Label(new Rect(row.x + 510f, row.y + 7f, 210f, 22f), $"Gebot: {auction.CurrentBid:N0} € · Min: {auction.ReservePrice:N0} €", GUI.skin.label);
                GUI.Label(new Rect(row.x + 12f, row.y + 35f, 350f, 21f), "Endet in " + remainingText + " · Höchstbieter: " + auction.HighestBidderName, GUI.skin.label);

                // The next bid adds 5 % of the current bid rounded up to whole hundreds, with a
                // minimum of 100. For example, 12,340 gives 617, which rounds up to 700, so the
                // next bid is 13,040. A current bid of 1,000 or 0 adds 100.
                decimal nextBid = auction.CurrentBid + Math.Max(100m, Math.Ceiling((auction.CurrentBid * 0.05m) / 100m) * 100m);
                // Bidding is enabled only for active auctions and while no request is in progress.
                if (ManualButton(new Rect(row.x + row.width - 205f, row.y + 17f, 190f, 36f), $"Bieten {nextBid:N0} €", auction.IsActive && !AuctionManager.IsBusy))
                {
                    if (AuctionManager.PlaceBid(auction, nextBid, out string result))
                    {
                        auctionMessage = "Gebot auf " + auction.ItemName + " wird gesendet.";
                    }
                    else
                    {
                        auctionMessage = result;
                    }
                }

                y += 72f;
            }

            // When the list is empty, the hint is drawn where the first row would be. The paging
            // buttons below still appear, both disabled.
            if (auctions.Count == 0)
            {
                GUI.Label(
                    new Rect(area.x + 35f, area.y + 240f, area.width - 70f, 30f),
                    "Keine aktiven Auktionen gefunden. SQL/007_auctions.sql muss einmal in Supabase ausgeführt werden.",
                    GUI.skin.label);
            }

            if (ManualButton(new Rect(area.x + 25f, area.y + area.height - 48f, 110f, 34f), "< Zurück", auctionPage > 0))
            {
                auctionPage--;
            }
            GUI.Label(new Rect(area.x + 150f, area.y + area.height - 43f, 120f, 24f), $"Seite {auctionPage + 1}/{pages}", GUI.skin.label);
            if (ManualButton(new Rect(area.x + 270f, area.y + area.height - 48f, 110f, 34f), "Weiter >", auctionPage + 1 < pages))
            {
                auctionPage++;
            }
        }

        /// <summary>
        /// Shows either the detail view of the selected food stand or the paged stand list with
        /// summary metrics and buy, sell and stock buttons per row.
        /// </summary>
        private static void DrawGastronomy(Rect area)
        {
            // The detail view is shown only when the stored id resolves to a stand. An unknown id
            // falls through to the list view.
            var selected = string.IsNullOrWhiteSpace(selectedGastroId) ? null : FoodStandRegistry.GetById(selectedGastroId);
            if (selected != null)
            {
                DrawGastronomyDetails(area, selected);
                return;
            }

            SectionTitle(area, "Gastronomie · Warenwirtschaft 20.3");

            var stands = FoodStandRegistry.GetAll();
            decimal todayIncome = FoodStandRegistry.TodayIncome;
            decimal ownedValue = FoodStandRegistry.OwnedValue;
            // The average covers owned stands only. The guard matters because LINQ's Average
            // throws on an empty sequence.
            decimal averageStock = FoodStandRegistry.OwnedCount > 0
                ? stands.Where(x => x.Owned).Average(GastroInventoryManager.GetStockPercent)
                : 0m;

            DrawMetric(area.x + 25f, area.y + 62f, 235f, "Besitz", $"{FoodStandRegistry.OwnedCount} / {stands.Count}");
            DrawMetric(area.x + 278f, area.y + 62f, 235f, "Lagerbestand", FoodStandRegistry.OwnedCount > 0 ? $"{averageStock:N0} %" : "—");
            DrawMetric(area.x + 531f, area.y + 62f, 235f, "Heute verdient", $"+{todayIncome:N0} €");

            int pageSize = 5;
            int pages = Math.Max(1, (stands.Count + pageSize - 1) / pageSize);
            // With five stands per page, the page is clamped after the stand count changes.
            gastroPage = Math.Max(0, Math.Min(gastroPage, pages - 1));
            GUI.Label(new Rect(area.x + area.width - 180f, area.y + 174f, 150f, 22f), $"Seite {gastroPage + 1}/{pages}", GUI.skin.label);

            float y = area.y + 198f;
            foreach (var stand in stands.Skip(gastroPage * pageSize).Take(pageSize))
            {
                var row = new Rect(area.x + 24f, y, area.width - 48f, 61f);
                GUI.Box(row, GUIContent.none, GUI.skin.box);
                decimal price = FoodStandRegistry.GetPurchasePrice(stand);
                GUI.Label(new Rect(row.x + 12f, row.y + 7f, 300f, 22f), stand.ObjectName + " · " + stand.Category, GUI.skin.label);

                if (stand.Owned)
                {
                    decimal stock = GastroInventoryManager.GetStockPercent(stand);
                    // The stock indicator is red at 5 % or less, yellow below 20 % and green from
                    // 20 % up. For example, 12 % shows yellow and exactly 20 % shows green.
                    string indicator = stock <= 5m ? "🔴" : stock < 20m ? "🟡" : "🟢";
                    // CanProduce reports the missing ingredient through its out parameter, and
                    // that name appears in the closed state text.
                    bool canProduce = GastroInventoryManager.CanProduce(stand, out string missing);
                    string state = canProduce ? "Geöffnet" : "Geschlossen · " + missing + " leer";
                    GUI.Label(new Rect(row.x + 12f, row.y + 33f, row.width - 215f, 21f), $"{indicator} {state} · Lager {stock:N0} % · Heute +{FoodStandRegistry.GetTodayIncome(stand):N0} €", GUI.skin.label);
                    if (ManualButton(new Rect(row.x + row.width - 270f, row.y + 12f, 155f, 37f), "Lager & Großmarkt", true))
                    {
                        // Storing the id makes the next draw of this section route into the detail
                        // view at the top of this method.
                        selectedGastroId = stand.Id;
                    }
                    if (ManualButton(new Rect(row.x + row.width - 105f, row.y + 12f, 85f, 37f), "Verkaufen", true))
                    {
                        BeginGastroSale(stand);
                    }
                }
                else
                {
                    GUI.Label(new Rect(row.x + 12f, row.y + 33f, row.width - 215f, 21f), $"🔴 Noch nicht gekauft · Kaufpreis {price:N0} €", GUI.skin.label);
                    if (ManualButton(new Rect(row.x + row.width - 190f, row.y + 12f, 170f, 37f), $"Kaufen · {price:N0} €", true))
                    {
                        // The purchase result is not read here. Any change in ownership shows on
                        // the next draw.
                        FoodStandRegistry.TryPurchase(stand.Id);
                    }
                }

                y += 67f;
            }

            if (ManualButton(new Rect(area.x + 25f, area.y + area.height - 58f, 120f, 35f), "< Zurück", gastroPage > 0))
            {
                gastroPage--;
            }
            if (ManualButton(new Rect(area.x + 155f, area.y + area.height - 58f, 120f, 35f), "Weiter >", gastroPage + 1 < pages))
            {
                gastroPage++;
            }
            // The footer text states that missing ingredients close the counter, the same rule
            // behind the closed state shown in each owned row.
            GUI.Label(new Rect(area.x + 305f, area.y + area.height - 55f, area.width - 335f, 30f), $"Gastronomiewert: {ownedValue:N0} €. Fehlende Zutaten schließen den Tresen.", GUI.skin.label);
        }
    }
}
