/*
 * Draws four pages of the manager menu with Unity's immediate-mode GUI: one food stand's detail
 * and stock page, the game booth grid, a finance summary and a statistics page. Each Draw method
 * runs on every GUI pass. It reads live values from the static managers, lays out boxes and labels
 * at fixed offsets inside the given area, and calls the matching manager action at once when
 * ManualButton reports a click. The food stand page shares selectedGastroId and
 * gastroInventoryPage with the rest of the partial class, and DrawStatistics uses StatLineAt for
 * every row.
 */
using System.Linq;
using JalsaVel.Core;

namespace JalsaVel.UI;
internal static partial class FairgroundManagerMenu
{
    private static void DrawGastronomyDetails(UnityEngine.Rect area, FoodStandRegistry.FoodStandRecord stand)
    {
        SectionTitle(area, "Großmarkt · " + stand.ObjectName);
        // Clearing selectedGastroId and returning straight away ends this page's drawing for the
        // pass, so no later button of the deselected stand can fire in the same frame.
        if (ManualButton(new UnityEngine.Rect(area.x + area.width - 170f, area.y + 18f, 140f, 34f), "Zur Übersicht", true)) { selectedGastroId = string.Empty; return; }
        decimal purchase = FoodStandRegistry.GetPurchasePrice(stand), income = FoodStandRegistry.GetTodayIncome(stand), stock = GastroInventoryManager.GetStockPercent(stand);
        GastroInventoryManager.CanProduce(stand, out string _);
        UnityEngine.GUI.Box(new UnityEngine.Rect(area.x + 25f, area.y + 66f, area.width - 50f, 58f), UnityEngine.GUIContent.none);
        decimal stationCash = RideIncomeManager.GetBusinessCash("gastro", stand.Id);
        // Owned stands show payment status, portion price and the stand's own till. Unowned stands
        // show only the category.
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 45f, area.y + 76f, area.width - 90f, 22f), stand.Owned ? GastroPayManager.Status(stand.Id) + " · " + GastroPayManager.Price(stand).ToString("N2") + " € je Portion · Kasse: " + stationCash.ToString("N2") + " €" : "Noch nicht gekauft · " + stand.Category);
        if (stand.Owned)
        {
            // The label follows the current CounterOpen state, and whether the button is active is
            // left to GastroPayManager.CanToggle.
            if (ManualButton(new UnityEngine.Rect(area.x + 45f, area.y + 98f, 138f, 23f), stand.CounterOpen ? "Tresen schließen" : "Tresen öffnen", GastroPayManager.CanToggle(stand))) GastroPayManager.Toggle(stand);
            bool mayCollect = GastroPayManager.CanCollect(stand);
            // When collecting is not allowed from here, the label changes to tell the player to
            // pick up at the stand. The button stays disabled whenever mayCollect is false or the
            // till holds nothing.
            if (ManualButton(new UnityEngine.Rect(area.x + 193f, area.y + 98f, 172f, 23f), mayCollect ? "Geld einsammeln" : "Am Stand abholen", mayCollect && stationCash > 0m)) RideIncomeManager.CollectGastro(stand);
        }
        DrawMetric(area.x + 25f, area.y + 142f, 235f, "Kaufpreis", purchase.ToString("N0") + " €");
        // Income and stock are meaningless before purchase, so unowned stands show a dash instead
        // of a number.
        DrawMetric(area.x + 278f, area.y + 142f, 235f, "Heute verdient", stand.Owned ? "+" + income.ToString("N0") + " €" : "—");
        DrawMetric(area.x + 531f, area.y + 142f, 235f, "Lager gesamt", stand.Owned ? stock.ToString("N0") + " %" : "—");
        // For an unowned stand only the buy button is drawn. The early return means the employee,
        // stock and sale sections never appear until the stand is owned.
        if (!stand.Owned)
        {
            if (ManualButton(new UnityEngine.Rect(area.x + 25f, area.y + 280f, 260f, 40f), "Bude kaufen · " + purchase.ToString("N0") + " €", true)) FoodStandRegistry.TryPurchase(stand.Id);
            return;
        }
        var employee = GastroEmployeeManager.GetForStand(stand.Id);
        UnityEngine.GUI.Box(new UnityEngine.Rect(area.x + 25f, area.y + 211f, area.width - 50f, 78f), UnityEngine.GUIContent.none);
        // With no employee, the three hire buttons pass only a level name. The euro amounts exist
        // only in the labels, and any charge is applied inside GastroEmployeeManager.Hire.
        if (employee == null)
        {
            UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 42f, area.y + 220f, 220f, 24f), "Mitarbeiter: keiner");
            UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 42f, area.y + 246f, 250f, 22f), "Stelle Personal für automatische Verkäufe ein.");
            if (ManualButton(new UnityEngine.Rect(area.x + 315f, area.y + 228f, 130f, 38f), "Aushilfe · 50 €", true)) GastroEmployeeManager.Hire(stand, "Aushilfe");
            if (ManualButton(new UnityEngine.Rect(area.x + 455f, area.y + 228f, 145f, 38f), "Verkäufer · 75 €", true)) GastroEmployeeManager.Hire(stand, "Verkäufer");
            if (ManualButton(new UnityEngine.Rect(area.x + 610f, area.y + 228f, 135f, 38f), "Profi · 120 €", true)) GastroEmployeeManager.Hire(stand, "Profi");
        }
        else
        {
            UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 42f, area.y + 220f, 360f, 24f), "Mitarbeiter: " + employee.Name + " · " + employee.Level + " · Zufriedenheit " + employee.Satisfaction + " %");
            UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 42f, area.y + 246f, 430f, 22f), "Heute: " + employee.TodaySales + " Verkäufe · " + employee.TodayRevenue.ToString("N2") + " € Umsatz · Lohn " + employee.DailyWage.ToString("N0") + " €/Tag");
            // The second argument to Fire is passed as true. Its meaning is decided inside
            // GastroEmployeeManager.
            if (ManualButton(new UnityEngine.Rect(area.x + area.width - 190f, area.y + 228f, 155f, 38f), "Mitarbeiter entlassen", true)) GastroEmployeeManager.Fire(stand.Id, true);
        }
        // safeTop sits below the employee box, which ends at 289, with a margin. safeBottom
        // reserves 92 px for the 70 px bottom bar. With a height of 700, safeBottom is y+608 and
        // stockBoxHeight is 608-304-12 = 292.
        float safeTop = area.y + 304f;
        float safeBottom = area.y + area.height - 92f; // Funktionsleiste plus Warnung.
        float stockBoxHeight = safeBottom - safeTop - 12f;
        UnityEngine.GUI.Box(new UnityEngine.Rect(area.x + 25f, safeTop, area.width - 50f, stockBoxHeight), UnityEngine.GUIContent.none);
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 40f, safeTop + 8f, 280f, 24f), "Warenlager · manuelle Bestellung");
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 330f, safeTop + 8f, 165f, 24f), "Bestand");
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 500f, safeTop + 8f, 135f, 24f), "Liefermenge");
        var items = GastroInventoryManager.GetItems(stand).ToList();
        // This is ceiling division by three with at least one page. Seven items give (7+2)/3 = 3
        // pages, and zero items give 0, which is raised to 1.
        int pages = System.Math.Max(1, (items.Count + 2) / 3);
        // The stored page is clamped on every draw, so it stays valid if the item list shrinks or
        // another stand with fewer items is opened. With one page it always ends at 0.
        gastroInventoryPage = System.Math.Max(0, System.Math.Min(gastroInventoryPage, pages - 1));
        float y = safeTop + 36f;
        // Three items are shown per page, 40 px apart, starting with the first item of the current
        // page.
        foreach (var item in items.Skip(gastroInventoryPage * 3).Take(3))
        {
            // A capacity of zero or less counts as full, so it shows OK and avoids dividing by
            // zero. Current 3 of 20 gives 15 % and NIEDRIG, 1 of 20 gives 5 % and ROT, and 4 of 20
            // gives exactly 20 % and OK.
            decimal fillPercent = item.Capacity <= 0m ? 100m : item.Current / item.Capacity * 100m; string status = fillPercent <= 5m ? "ROT" : fillPercent < 20m ? "NIEDRIG" : "OK";
            UnityEngine.GUI.Box(new UnityEngine.Rect(area.x + 35f, y, area.width - 70f, 36f), UnityEngine.GUIContent.none);
            UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 48f, y + 7f, 265f, 21f), item.Name + " · " + status);
            UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 330f, y + 7f, 165f, 21f), GastroInventoryManager.FormatAmount(item.Current) + " / " + GastroInventoryManager.FormatAmount(item.Capacity) + " " + item.Unit);
            UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 500f, y + 7f, 125f, 21f), "+" + GastroInventoryManager.FormatAmount(System.Math.Min(item.PackAmount, item.Capacity - item.Current)) + " " + item.Unit);
            bool canOrder = item.Current < item.Capacity;
            // The delivery is one pack capped by the free space, and never negative. With capacity
            // 20, current 15 and pack 10, the order amount is 5.
            decimal orderAmount = System.Math.Max(0m, System.Math.Min(item.PackAmount, item.Capacity - item.Current));
            // The price is prorated to the capped amount. With a pack price of 30, pack 10 and
            // amount 5, the cost is 15.00. A pack amount of zero or less falls back to the full
            // pack price instead of dividing by zero.
            decimal orderCost = item.PackAmount <= 0m ? item.PackPrice : System.Math.Round(item.PackPrice * orderAmount / item.PackAmount, 2);
            // The label shows the prorated cost, but TryBuyPack receives only the item name, so
            // the amount actually charged is decided there. Buying is enabled only while the item
            // is below capacity.
            if (ManualButton(new UnityEngine.Rect(area.x + area.width - 165f, y + 3f, 125f, 30f), "Kaufen · " + orderCost.ToString("N0") + " €", canOrder)) GastroInventoryManager.TryBuyPack(stand, item.Name);
            y += 40f;
        }
        // The navigation row is placed after room for a full page of three 40 px rows, regardless
        // of how many items the current page holds, so the buttons stay in the same place on the
        // last page.
        float navY = safeTop + 36f + 120f + 8f;
        if (ManualButton(new UnityEngine.Rect(area.x + 40f, navY, 92f, 28f), "< Waren", gastroInventoryPage > 0)) gastroInventoryPage--;
        // The page number is shown 1-based, while gastroInventoryPage itself is 0-based.
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 142f, navY + 4f, 110f, 22f), "Seite " + (gastroInventoryPage + 1) + "/" + pages);
        if (ManualButton(new UnityEngine.Rect(area.x + 245f, navY, 92f, 28f), "Waren >", gastroInventoryPage + 1 < pages)) gastroInventoryPage++;
        UnityEngine.GUI.Box(new UnityEngine.Rect(area.x + 25f, safeBottom, area.width - 50f, 70f), UnityEngine.GUIContent.none);
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 40f, safeBottom + 8f, 330f, 22f), "Lieferungen unterwegs: " + DeliveryManager.PendingCount + " · Nur manuelle Bestellung");
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 40f, safeBottom + 35f, area.width - 300f, 22f), "Warnung unter 20 %. Leere Pflichtware stoppt die Einnahmen.");
        decimal salePrice = FoodStandRegistry.GetSalePrice(stand);
        // Selling does not happen here. BeginGastroSale is called instead, and the sale is handled
        // from there.
        if (ManualButton(new UnityEngine.Rect(area.x + area.width - 210f, safeBottom + 16f, 180f, 38f), "Verkaufen · " + salePrice.ToString("N0") + " €", true)) BeginGastroSale(stand);
    }

    /// <summary>
    /// Lays out every booth from GameBoothManager.GetAll in a two-column grid of 122 px cards, with
    /// buy or management controls depending on ownership.
    /// </summary>
    private static void DrawGameBooths(UnityEngine.Rect area)
    {
        SectionTitle(area, "Spielbuden");
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 24f, area.y + 48f, area.width - 48f, 24f), "Gekauft: " + GameBoothManager.OwnedCount + "/" + GameBoothManager.GetAll().Count + " · Tagesumsatz: " + GameBoothManager.TodayIncome.ToString("N2") + " € · Tagesgewinn: " + GameBoothManager.TodayProfit.ToString("N2") + " €");
        var all = GameBoothManager.GetAll();
        // The 60 px subtracted covers the 20 px left margin, the 20 px gap between columns and the
        // 20 px right margin.
        float width = (area.width - 60f) / 2f; float height = 122f;
        for (int i = 0; i < all.Count; i++)
        {
            // Index i maps to column i % 2 and row i / 2. For i = 3 that is column 1, row 1, at y
            // + 82 + 132.
            var booth = all[i]; int col = i % 2, row = i / 2;
            UnityEngine.Rect r = new(area.x + 20f + col * (width + 20f), area.y + 82f + row * (height + 10f), width, height);
            UnityEngine.GUI.Box(r, UnityEngine.GUIContent.none);
            string status = !booth.Owned ? "Nicht gekauft" : booth.Open ? "Geöffnet" : "Geschlossen";
            UnityEngine.GUI.Label(new UnityEngine.Rect(r.x + 12f, r.y + 8f, r.width - 24f, 24f), booth.Name + " · " + status);
            UnityEngine.GUI.Label(new UnityEngine.Rect(r.x + 12f, r.y + 35f, r.width - 24f, 22f), booth.Owned ? $"Preis {booth.PricePerPlay:N2} € · Aktiv {GameBoothManager.GetActivePlayers(booth.Id)} · Wartend {GameBoothManager.GetWaitingPlayers(booth.Id)} · Spiele heute {booth.PlaysToday}"
                                                                           : $"Kaufpreis {booth.PurchasePrice:N0} € · Verkauf später 50 %");
            decimal stationCash = RideIncomeManager.GetBusinessCash("booth", booth.Id);
            UnityEngine.GUI.Label(new UnityEngine.Rect(r.x + 12f, r.y + 58f, r.width - 160f, 20f), booth.Owned ? $"Spiele {booth.PlaysTotal} · Kasse {stationCash:N2} €" : (booth.Id == "coin_dozer" ? "Verkaufserfassung fehlt" : "Kauf im Spielbuden-Menü."));
            if (booth.Owned)
            {
                // Collecting needs money in the booth's till and GameBoothManager.CanCollect to
                // agree.
                if (ManualButton(new UnityEngine.Rect(r.xMax - 143f, r.y + 55f, 129f, 24f), "Einsammeln", stationCash > 0m && GameBoothManager.CanCollect(booth))) RideIncomeManager.CollectBooth(booth);
            }
            if (!booth.Owned)
            {
                if (ManualButton(new UnityEngine.Rect(r.x + 12f, r.y + 84f, r.width - 24f, 28f), "KAUFEN", booth.Id != "coin_dozer")) GameBoothManager.Buy(booth.Id);
            }
            else
            {
                if (ManualButton(new UnityEngine.Rect(r.x + 12f, r.y + 84f, 96f, 28f), booth.Open ? "Schließen" : "Öffnen", true)) GameBoothManager.SetOpen(booth.Id, !booth.Open);
                // Each button sends a fixed ±1 € step. The price range stated in the footer is not
                // checked here, since ChangePrice receives only the change.
                if (ManualButton(new UnityEngine.Rect(r.x + 114f, r.y + 84f, 44f, 28f), "-1", true)) GameBoothManager.ChangePrice(booth.Id, -1m);
                if (ManualButton(new UnityEngine.Rect(r.x + 164f, r.y + 84f, 44f, 28f), "+1", true)) GameBoothManager.ChangePrice(booth.Id, 1m);
                // Unlike the food stand page, the booth sale is sent straight to
                // GameBoothManager.Sell without an intermediate step.
                if (ManualButton(new UnityEngine.Rect(r.x + r.width - 102f, r.y + 84f, 90f, 28f), "Verkaufen", true)) GameBoothManager.Sell(booth.Id);
            }
        }
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 24f, area.y + area.height - 28f, area.width - 48f, 22f), "Preisbereich 1–10 €. Pferderennen, Ringewerfen und Schießbude zählen echte Belegungen; nur Coin Dozer wird simuliert.");
    }

    /// <summary>
    /// Shows the account balance and the all-time totals in a three-by-three grid of metrics, plus
    /// the session profit and an insurance countdown.
    /// </summary>
    private static void DrawFinance(UnityEngine.Rect area)
    {
        SectionTitle(area, "Finanzen");
        var total = EconomyStatistics.GetTotal(); var session = EconomyStatistics.GetSession();
        DrawMetric(area.x + 25f, area.y + 75f, 245f, "Kontostand", MoneyManager.Balance.ToString("N2") + " €");
        DrawMetric(area.x + 290f, area.y + 75f, 245f, "Kassenlohn", total.CashierIncome.ToString("N2") + " €");
        DrawMetric(area.x + 555f, area.y + 75f, 245f, "Gastronomie", total.GastronomyIncome.ToString("N2") + " €");
        DrawMetric(area.x + 25f, area.y + 190f, 245f, "Stromkosten", total.ElectricityExpenses.ToString("N2") + " €");
        DrawMetric(area.x + 290f, area.y + 190f, 245f, "Versicherung", total.InsuranceExpenses.ToString("N2") + " €");
        DrawMetric(area.x + 555f, area.y + 190f, 245f, "Reparaturen", total.RepairExpenses.ToString("N2") + " €");
        DrawMetric(area.x + 25f, area.y + 305f, 245f, "Gesamtausgaben", total.ExpensesTotal.ToString("N2") + " €");
        DrawMetric(area.x + 290f, area.y + 305f, 245f, "Gesamtgewinn", total.Profit.ToString("N2") + " €");
        DrawMetric(area.x + 555f, area.y + 305f, 245f, "Sitzungsgewinn", session.Profit.ToString("N2") + " €");
        // The countdown assumes a 3600 s cycle minus the seconds already pending, clamped at zero,
        // then converts to minutes and rounds. PendingSeconds 3000 gives 600 / 60 = "10". Anything
        // at or above 3600 shows 0.
        UnityEngine.GUI.Label(new UnityEngine.Rect(area.x + 28f, area.y + 430f, area.width - 56f, 30f), "Nächste Versicherungsabrechnung in " + (System.Math.Max(0d, 3600d - RideOperatingCostManager.PendingSeconds) / 60d).ToString("0") + " Minuten.");
    }

    /// <summary>
    /// Fills two columns from a fixed list of totals, then a leaderboard of ride counts below it.
    /// Every row is drawn through StatLineAt.
    /// </summary>
    private static void DrawStatistics(UnityEngine.Rect area)
    {
        SectionTitle(area, "Statistiken");
        var total = EconomyStatistics.GetTotal();
        var rides = RideStatistics.GetRideCounts();
        var topStats = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>
        {
            new("Verkäufe", total.SaleCount.ToString()),
            new("Kassenlohn", total.CashierIncome.ToString("N2") + " €"),
            new("Gesammelte Besucher-Chips", total.ChipCount.ToString()),
            new("Chip-Einnahmen", total.ChipIncome.ToString("N2") + " €"),
            new("Bezahlte Fahrten", total.RideCount.ToString()),
            new("Besucher-Fahrtausgaben", total.RideExpenses.ToString("N2") + " €"),
            new("Stromkosten", total.ElectricityExpenses.ToString("N2") + " €"),
            new("Versicherungskosten", total.InsuranceExpenses.ToString("N2") + " €"),
            new("Reparaturkosten", total.RepairExpenses.ToString("N2") + " €"),
            new("Gesamtausgaben", total.ExpensesTotal.ToString("N2") + " €"),
            new("Gesamtgewinn", total.Profit.ToString("N2") + " €"),
            new("Lieblingsfahrgeschäft", RideStatistics.GetFavoriteRide(false)),
            new("Spielzeit", EconomyStatistics.FormatDuration(total.PlaySeconds)),
            new("Gekaufte Fahrgeschäfte", RideOwnershipManager.OwnedRideCount + " / " + RideOwnershipManager.DetectedRideCount),
            new("Gastronomie-Buden", FoodStandRegistry.OwnedCount + " / " + FoodStandRegistry.GetAll().Count),
            new("Spielbuden", GameBoothManager.OwnedCount + " / " + GameBoothManager.GetAll().Count),
            new("Gesamter Besitzwert", (RideOwnershipManager.OwnedRideValue + FoodStandRegistry.OwnedValue + GameBoothManager.OwnedValue).ToString("N2") + " €"),
        };
        // The 68 px subtracted covers the 22 px left margin, the 24 px gap between columns and the
        // 22 px right margin.
        float columnWidth = (area.width - 68f) / 2f;
        float firstColumnX = area.x + 22f, secondColumnX = firstColumnX + columnWidth + 24f;
        float firstColumnY = area.y + 66f;
        for (int i = 0; i < topStats.Count; i++)
        {
            // Entries 0–7 go in the left column, and entry 8 onward restarts at the top of the
            // right column. Entry 10, for example, becomes right-column row 2 at y + 66 + 68.
            bool rightColumn = i >= 8;
            int rowIndex = rightColumn ? i - 8 : i;
            float columnX = rightColumn ? secondColumnX : firstColumnX;
            float rowY = firstColumnY + rowIndex * 34f;
            StatLineAt(topStats[i].Key, topStats[i].Value, columnX, rowY, columnWidth);
        }

        float leaderboardY = area.y + 352f;
        UnityEngine.GUI.Label(new UnityEngine.Rect(firstColumnX, leaderboardY, area.width - 44f, 28f), "Fahrten nach Fahrgeschäft");
        int visibleLeaderboardRows = 0;
        // Rides are sorted by count, highest first, with ties ordered by name so the list stays
        // stable between frames. Only the top six are shown.
        foreach (var entry in rides.OrderByDescending(keyValuePair => keyValuePair.Value).ThenBy(keyValuePair => keyValuePair.Key).Take(6))
        {
            // The first three leaderboard entries go left and the next three go right, with the
            // row index reset to 0 for the right column.
            bool rightColumn = visibleLeaderboardRows >= 3;
            int rowIndex = rightColumn ? visibleLeaderboardRows - 3 : visibleLeaderboardRows;
            StatLineAt(entry.Key, entry.Value.ToString(), rightColumn ? secondColumnX : firstColumnX, leaderboardY + 36f + rowIndex * 34f, columnWidth);
            visibleLeaderboardRows++;
        }
    }

    /// <summary>
    /// Draws one boxed row, 30 px high. The label gets the left 62 % of the width, and the value
    /// starts at 62 % and is 35 % wide minus 8 px. With width 400, the label is 248 px wide and the
    /// value starts at x + 248 with a width of 132.
    /// </summary>
    private static void StatLineAt(string label, string value, float x, float y, float width)
    {
        UnityEngine.GUI.Box(new UnityEngine.Rect(x, y, width, 30f), UnityEngine.GUIContent.none);
        UnityEngine.GUI.Label(new UnityEngine.Rect(x + 8f, y + 4f, width * 0.62f, 22f), label);
        UnityEngine.GUI.Label(new UnityEngine.Rect(x + width * 0.62f, y + 4f, width * 0.35f - 8f, 22f), value);
    }
}
