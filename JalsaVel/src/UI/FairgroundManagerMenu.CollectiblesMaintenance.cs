/*
 * Draws the travel collectibles panel and the maintenance section of the fairground manager menu,
 * using Unity's immediate-mode GUI: the whole layout is rebuilt on each draw and a click is
 * handled where its button is drawn. DrawMaintenance is a dispatcher. Three static flags pick one
 * of four views, and the toolbar buttons set at most one of those flags at a time. The maintenance
 * plan, personnel and diagnosis views share one static ride index. Each of them clamps that index
 * on every draw, so the selected ride stays the same when switching between them. Every button
 * calls straight into a manager, and the panels read their values back from those managers on the
 * next draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using JalsaVel.Core;

namespace JalsaVel.UI;

internal static partial class FairgroundManagerMenu
{
    /// <summary>
    /// Refreshes the collectibles manager, then shows the chip, pin and trophy counters, a legend,
    /// and a list of entries from Items in their stored order.
    /// </summary>
    private static void DrawTravelCollectibles(Rect area)
    {
        // Update is called before Chips, Pins, Trophies and Items are read, so every read in this
        // draw happens after it.
        FairgroundCollectiblesManager.Update();
        DrawMetric(area.x + 15, area.y + 12, 220, "Kirmes-Chips", FairgroundCollectiblesManager.Chips.ToString());
        DrawMetric(area.x + 250, area.y + 12, 220, "Veranstaltungspins", FairgroundCollectiblesManager.Pins.ToString());
        DrawMetric(area.x + 485, area.y + 12, 220, "Trophäen", FairgroundCollectiblesManager.Trophies.ToString());
        GUI.Label(new Rect(area.x + 15, area.y + 112, area.width - 30, 42), "🎟 Chip: während einer laufenden Veranstaltung besucht · 🏅 Pin: mit eigenem Geschäft teilgenommen und beendet · 🏆 Trophäen: Sammler-Meilensteine.", GUI.skin.label);
        // Only the first 12 entries are listed. Each row takes 64 pixels (a 58-pixel box plus a
        // 6-pixel gap), so 12 rows end 162 + 12·64 = 930 pixels below the top of the area.
        List<FairgroundCollectiblesManager.Item> items = FairgroundCollectiblesManager.Items.Take(12).ToList();
        float y = area.y + 162;
        // With no entries, a hint is shown instead of the list, and the method returns before the
        // row loop.
        if (items.Count == 0) { GUI.Label(new Rect(area.x + 15, y, area.width - 30, 30), "Noch keine Sammlerstücke. Besuche eine laufende Veranstaltung oder schließe eine zugelassene Veranstaltung ab.", GUI.skin.label); return; }
        foreach (var item in items)
        {
            GUI.Box(new Rect(area.x + 8, y, area.width - 16, 58), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(area.x + 20, y + 6, area.width - 40, 22), item.Title, GUI.skin.label);
            var dateArea = new Rect(area.x + 20, y + 29, area.width - 40, 20);
            // UnlockedUtc is converted to local time before it is formatted as day.month.year.
            GUI.Label(dateArea, $"{item.Description} · erhalten {item.UnlockedUtc.ToLocalTime():dd.MM.yyyy}", GUI.skin.label);
            y += 64;
        }
    }

    /// <summary>
    /// The title is chosen by flag priority: diagnosis, then personnel, then parts inventory, and
    /// otherwise the maintenance plan.
    /// </summary>
    private static void DrawMaintenance(Rect area)
    {
        string title = showTechnicianGameplay ? "Techniker-Diagnose" : (showRidePersonnel ? "Fahrgeschäftspersonal" : (showRidePartsInventory ? "Ersatzteillager" : "Wartungsplan"));
        SectionTitle(area, title);
        // The toolbar is anchored to the right edge of the area. Its buttons sit at offsets 0,
        // 155, 310 and 485 with widths 145, 145, 165 and 155, so the last button ends 640 pixels
        // in, just inside the 650-pixel span.
        float toolbarX = area.x + area.width - 650;
        // Clearing all three flags returns to the default maintenance plan.
        if (ManualButton(new Rect(toolbarX, area.y + 16, 145, 34), "Wartung"))
        {
            showRidePartsInventory = false;
            showRidePersonnel = false;
            showTechnicianGameplay = false;
        }
        if (ManualButton(new Rect(toolbarX + 155, area.y + 16, 145, 34), "Personal"))
        {
            showRidePartsInventory = false;
            showRidePersonnel = true;
            showTechnicianGameplay = false;
        }
        if (ManualButton(new Rect(toolbarX + 310, area.y + 16, 165, 34), "Ersatzteillager"))
        {
            showRidePartsInventory = true;
            showRidePersonnel = false;
            showTechnicianGameplay = false;
        }
        if (ManualButton(new Rect(toolbarX + 485, area.y + 16, 155, 34), "Diagnose"))
        {
            showRidePartsInventory = false;
            showRidePersonnel = false;
            showTechnicianGameplay = true;
        }
        // Toolbar clicks are handled before these checks, so a view switch changes the panel body
        // in the same draw. These checks test the flags in a different order from the title, which
        // matters only if more than one flag were set.
        if (showRidePartsInventory)
        {
            DrawRidePartsInventory(area);
            return;
        }
        if (showRidePersonnel)
        {
            DrawRidePersonnel(area);
            return;
        }
        if (showTechnicianGameplay)
        {
            DrawTechnicianGameplay(area);
            return;
        }

        var rides = RideMaintenanceManager.GetViews();
        if (rides.Count == 0) { GUI.Label(new Rect(area.x + 30, area.y + 85, area.width - 60, 30), "Keine gekauften Fahrgeschäfte vorhanden.", GUI.skin.label); return; }
        // The shared index is clamped because the number of rides can shrink between draws. For
        // example, index 5 with 3 rides becomes 2. With rides present the result is always between
        // 0 and Count−1.
        maintenanceRideIndex = Math.Max(0, Math.Min(rides.Count - 1, maintenanceRideIndex));
        // Stepping back wraps around: with 3 rides, index 0 becomes (0 − 1 + 3) % 3 = 2.
        if (ManualButton(new Rect(area.x + 28, area.y + 58, 50, 38), "<")) maintenanceRideIndex = (maintenanceRideIndex - 1 + rides.Count) % rides.Count;
        // The ride is read after a "<" click but before the ">" button is handled. So a ">" click
        // changes only the index, and this draw still shows the ride fetched here.
        var ride = rides[maintenanceRideIndex];
        GUI.Box(new Rect(area.x + 88, area.y + 58, 350, 38), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 103, area.y + 67, 320, 24), $"{ride.Name} · Gesamt {ride.Overall:0.0} %", GUI.skin.label);
        if (ManualButton(new Rect(area.x + 448, area.y + 58, 50, 38), ">")) maintenanceRideIndex = (maintenanceRideIndex + 1) % rides.Count;
        // The operator check and the stock percentage of the central parts store are shown
        // together in the ride's status line.
        string operatorStatus = RideEmployeeManager.HasOperator(ride.Name) ? "Mitarbeiter OK" : "KEIN MITARBEITER";
        GUI.Label(new Rect(area.x + 525, area.y + 67, 300, 24), $"{ride.Status} · {operatorStatus} · Lager {RidePartsInventoryManager.GetStockPercent():0} %", GUI.skin.label);
        // Each row receives a lambda that captures this ride's name, so the service call targets
        // the ride shown. The price is a fixed display string, and the row does not compute it.
        DrawMaintenanceRow(area, area.y + 112, "Schmierung", ride.Lubrication, "250,00 €", RidePartsInventoryManager.LubricationRequirements, () => RideMaintenanceManager.ServiceLubrication(ride.Name));
        DrawMaintenanceRow(area, area.y + 195, "Reinigung", ride.Cleaning, "75,00 €", RidePartsInventoryManager.CleaningRequirements, () => RideMaintenanceManager.ServiceCleaning(ride.Name));
        DrawMaintenanceRow(area, area.y + 278, "Elektrik / Beleuchtung", ride.Parts, "1.500,00 €", RidePartsInventoryManager.PartsRequirements, () => RideMaintenanceManager.ServiceParts(ride.Name));

        // The overhaul fee is 8 % of the purchase price, rounded to two decimals, with a minimum
        // of 20,000. A price of 150,000 gives 12,000, which is raised to 20,000. A price of
        // 400,000 gives 32,000.
        decimal overhaulFee = Math.Max(20000m, Math.Round(RideOwnershipManager.GetPurchasePrice(ride.Name) * 0.08m, 2));
        GUI.Box(new Rect(area.x + 24, area.y + 361, area.width - 48, 112), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 40, area.y + 373, 190, 24), "Generalüberholung", GUI.skin.label);
        GUI.Label(new Rect(area.x + 245, area.y + 373, 180, 24), $"{ride.Overhaul:0.0} % · {RideMaintenanceManager.GetStatus(ride.Overhaul)}", GUI.skin.label);
        GUI.Label(new Rect(area.x + 40, area.y + 401, area.width - 300, 22), "Setzt alle Wartungswerte auf 100 %.", GUI.skin.label);
        GUI.Label(new Rect(area.x + 40, area.y + 427, area.width - 300, 38), "Material: " + RidePartsInventoryManager.Describe(RidePartsInventoryManager.OverhaulRequirements), GUI.skin.label);
        // The computed fee appears only in the button text. GeneralOverhaul receives only the ride
        // name.
        if (ManualButton(new Rect(area.x + area.width - 245, area.y + 390, 205, 54), $"Überholen · {overhaulFee:N2} €")) RideMaintenanceManager.GeneralOverhaul(ride.Name);
        GUI.Label(new Rect(area.x + 30, area.y + 482, area.width - 60, 38), "Material wird zusätzlich zur Wartungsgebühr verbraucht. Ohne Mitarbeiter bleibt die Fahrgeschäftssteuerung gesperrt.", GUI.skin.label);
    }

    /// <summary>
    /// Uses the same ride picker as the other views. With no active case for the ride, it offers to
    /// start one. Otherwise it shows the case, five check buttons and a paid technician call. The
    /// result text is kept in technicianMessage, so it survives later draws and tab switches.
    /// </summary>
    private static void DrawTechnicianGameplay(Rect area)
    {
        var rides = RideMaintenanceManager.GetViews();
        if (rides.Count == 0) { GUI.Label(new Rect(area.x + 30, area.y + 85, area.width - 60, 30), "Keine gekauften Fahrgeschäfte vorhanden.", GUI.skin.label); return; }
        maintenanceRideIndex = Math.Max(0, Math.Min(rides.Count - 1, maintenanceRideIndex));
        if (ManualButton(new Rect(area.x + 28, area.y + 66, 50, 38), "<")) maintenanceRideIndex = (maintenanceRideIndex - 1 + rides.Count) % rides.Count;
        string rideName = rides[maintenanceRideIndex].Name;
        GUI.Box(new Rect(area.x + 88, area.y + 66, 410, 38), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 103, area.y + 75, 380, 24), rideName, GUI.skin.label);
        if (ManualButton(new Rect(area.x + 508, area.y + 66, 50, 38), ">")) maintenanceRideIndex = (maintenanceRideIndex + 1) % rides.Count;
        var activeCase = TechnicianGameplayManager.GetCase(rideName);
        if (activeCase == null)
        {
            GUI.Label(new Rect(area.x + 30, area.y + 130, area.width - 60, 44), "Freiwilliges Diagnose-Training: Starte einen technischen Fehlerfall und finde die Ursache. Das ersetzt nicht den bestehenden Wartungsplan.", GUI.skin.label);
            // StartCase can return null, and the message says so instead of reading FaultTitle.
            // The returned case is used only for the message in this draw. The case panel appears
            // on a later draw, through GetCase.
            if (ManualButton(new Rect(area.x + 30, area.y + 190, 240, 52), "Diagnosefall starten")) { activeCase = TechnicianGameplayManager.StartCase(rideName); technicianMessage = activeCase == null ? "Diagnose konnte nicht gestartet werden." : "Störung: " + activeCase.FaultTitle; }
        }
        else
        {
            GUI.Box(new Rect(area.x + 24, area.y + 125, area.width - 48, 110), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(area.x + 42, area.y + 140, area.width - 84, 25), "⚠ " + activeCase.FaultTitle, GUI.skin.label);
            GUI.Label(new Rect(area.x + 42, area.y + 170, area.width - 84, 22), $"Verdächtiger Bereich: {activeCase.FaultArea} · Versuche: {activeCase.Attempts}", GUI.skin.label);
            GUI.Label(new Rect(area.x + 42, area.y + 198, area.width - 84, 22), "Wähle eine Prüfung / Maßnahme:", GUI.skin.label);
            string[] actions = { "Sensor prüfen", "Motorschutz prüfen", "Steuerung neu starten", "Steckverbindung prüfen", "Not-Aus-Kreis prüfen" };
            float y = area.y + 255;
            for (int i = 0; i < actions.Length; i++)
            {
                // The buttons are laid out as a two-column grid. i % 2 picks the column (offset 0
                // or 300) and i / 2 picks the row (55 pixels apart), so the five actions land in
                // rows 0, 0, 1, 1 and 2. The button's display text is also the action string
                // passed to Diagnose.
                if (ManualButton(new Rect(area.x + 30 + (i % 2) * 300, y + (i / 2) * 55, 275, 44), actions[i])) technicianMessage = TechnicianGameplayManager.Diagnose(rideName, actions[i]);
            }
            if (ManualButton(new Rect(area.x + 640, area.y + 255, 210, 52), "Techniker rufen · 350 €")) technicianMessage = TechnicianGameplayManager.CallTechnician(rideName);
        }
        GUI.Box(new Rect(area.x + 24, area.y + 435, area.width - 48, 75), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 40, area.y + 446, area.width - 80, 24), technicianMessage, GUI.skin.label);
        // Both counters are read from TechnicianGameplayManager on every draw, whether or not a
        // case is active.
        GUI.Label(new Rect(area.x + 40, area.y + 476, area.width - 80, 22), $"Selbst gelöst: {TechnicianGameplayManager.Solved} · Techniker gerufen: {TechnicianGameplayManager.TechnicianCalls}", GUI.skin.label);
    }

    /// <summary>
    /// Shows the mandatory operator slot and the optional technician slot for the selected ride,
    /// each with a hire or dismiss button. The total daily wages are read from RideEmployeeManager.
    /// </summary>
    private static void DrawRidePersonnel(Rect area)
    {
        var rides = RideMaintenanceManager.GetViews();
        if (rides.Count == 0) { GUI.Label(new Rect(area.x + 30, area.y + 85, area.width - 60, 30), "Keine gekauften Fahrgeschäfte vorhanden.", GUI.skin.label); return; }
        maintenanceRideIndex = Math.Max(0, Math.Min(rides.Count - 1, maintenanceRideIndex));
        if (ManualButton(new Rect(area.x + 28, area.y + 66, 50, 38), "<")) maintenanceRideIndex = (maintenanceRideIndex - 1 + rides.Count) % rides.Count;
        string rideName = rides[maintenanceRideIndex].Name;
        GUI.Box(new Rect(area.x + 88, area.y + 66, 410, 38), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 103, area.y + 75, 380, 24), rideName, GUI.skin.label);
        if (ManualButton(new Rect(area.x + 508, area.y + 66, 50, 38), ">")) maintenanceRideIndex = (maintenanceRideIndex + 1) % rides.Count;
        GUI.Label(new Rect(area.x + 585, area.y + 75, 250, 24), $"Gesamtlöhne: {RideEmployeeManager.TotalDailyWages:N0} €/Tag", GUI.skin.label);

        // A null operator selects the hire layout; otherwise the operator's name, satisfaction and
        // wage are shown with a dismiss button.
        var op = RideEmployeeManager.GetOperator(rideName);
        GUI.Box(new Rect(area.x + 24, area.y + 125, area.width - 48, 145), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 42, area.y + 140, 260, 28), "Mitarbeiter · Pflicht", GUI.skin.label);
        if (op == null)
        {
            GUI.Label(new Rect(area.x + 42, area.y + 176, 520, 26), "Kein Mitarbeiter · Fahrgeschäftssteuerung ist gesperrt.", GUI.skin.label);
            // The wage shown while no operator is hired is literal text, not a value read from the
            // manager.
            GUI.Label(new Rect(area.x + 42, area.y + 208, 300, 24), "Tageslohn: 90 €", GUI.skin.label);
            if (ManualButton(new Rect(area.x + area.width - 245, area.y + 166, 205, 54), "Mitarbeiter einstellen")) RideEmployeeManager.HireOperator(rideName);
        }
        else
        {
            GUI.Label(new Rect(area.x + 42, area.y + 176, 520, 26), $"{op.Name} · Zufriedenheit {op.Satisfaction} % · arbeitet", GUI.skin.label);
            GUI.Label(new Rect(area.x + 42, area.y + 208, 300, 24), $"Tageslohn: {op.DailyWage:N0} €", GUI.skin.label);
            // Fire is called with the role string "Operator" here and "Techniker" for the
            // technician below. These strings are passed exactly as written, along with true.
            if (ManualButton(new Rect(area.x + area.width - 245, area.y + 166, 205, 54), "Mitarbeiter entlassen")) RideEmployeeManager.Fire(rideName, "Operator", true);
        }

        var tech = RideEmployeeManager.GetTechnician(rideName);
        GUI.Box(new Rect(area.x + 24, area.y + 285, area.width - 48, 155), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 42, area.y + 300, 300, 28), "Techniker · optional", GUI.skin.label);
        if (tech == null)
        {
            GUI.Label(new Rect(area.x + 42, area.y + 338, 570, 26), "Kein Techniker · Wartungen müssen manuell ausgeführt werden.", GUI.skin.label);
            // The wage and the five-minute check interval shown here are literal text.
            GUI.Label(new Rect(area.x + 42, area.y + 370, 400, 24), "Tageslohn: 140 € · prüft alle 5 Minuten", GUI.skin.label);
            if (ManualButton(new Rect(area.x + area.width - 245, area.y + 328, 205, 54), "Techniker einstellen")) RideEmployeeManager.HireTechnician(rideName);
        }
        else
        {
            GUI.Label(new Rect(area.x + 42, area.y + 338, 590, 26), $"{tech.Name} · Zufriedenheit {tech.Satisfaction} % · Wartungen {tech.ServicesCompleted}", GUI.skin.label);
            GUI.Label(new Rect(area.x + 42, area.y + 370, 520, 24), $"Tageslohn: {tech.DailyWage:N0} € · wartet automatisch unter 45 %", GUI.skin.label);
            if (ManualButton(new Rect(area.x + area.width - 245, area.y + 328, 205, 54), "Techniker entlassen")) RideEmployeeManager.Fire(rideName, "Techniker", true);
        }
        GUI.Label(new Rect(area.x + 30, area.y + 462, area.width - 60, 54), "Der Techniker nutzt das zentrale Ersatzteillager und bezahlt die normale Wartungsgebühr. Fehlen Geld oder Material, erscheint eine HUD-Warnung.", GUI.skin.label);
    }

    /// <summary>
    /// Draws one maintenance line: the value with its status from GetStatus, the given price text,
    /// the material list, and a button. The action runs only when that button reports a click in
    /// this draw.
    /// </summary>
    private static void DrawMaintenanceRow(Rect area, float y, string title, decimal value, string price, IReadOnlyList<RidePartsInventoryManager.Requirement> requirements, Action action)
    {
        GUI.Box(new Rect(area.x + 24, y, area.width - 48, 72), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 40, y + 8, 205, 24), title, GUI.skin.label);
        GUI.Label(new Rect(area.x + 245, y + 8, 185, 24), $"{value:0.0} % · {RideMaintenanceManager.GetStatus(value)}", GUI.skin.label);
        GUI.Label(new Rect(area.x + 440, y + 8, 145, 24), price, GUI.skin.label);
        GUI.Label(new Rect(area.x + 40, y + 37, area.width - 310, 24), "Material: " + RidePartsInventoryManager.Describe(requirements), GUI.skin.label);
        if (ManualButton(new Rect(area.x + area.width - 220, y + 13, 180, 44), "Wartung ausführen")) action();
    }

    /// <summary>
    /// Lists the central parts store three entries per page, with a delivery amount and a buy
    /// button for each, and pager buttons below.
    /// </summary>
    private static void DrawRidePartsInventory(Rect area)
    {
        var items = RidePartsInventoryManager.GetItems();
        int pageSize = 3;
        // The page count is at least 1, so the clamp below always has a non-negative upper bound.
        // For example, 7 entries give ceil(7 / 3) = 3 pages, and 0 entries give 1 page.
        int pageCount = Math.Max(1, (int)Math.Ceiling(items.Count / (double)pageSize));
        // The clamp keeps the page valid if the list shrinks or a pager click moved it past either
        // end. For example, page 4 with 3 pages becomes 2.
        ridePartsInventoryPage = Math.Max(0, Math.Min(ridePartsInventoryPage, pageCount - 1));
        GUI.Box(new Rect(area.x + 24, area.y + 60, area.width - 48, 62), GUIContent.none, GUI.skin.box);
        GUI.Label(new Rect(area.x + 40, area.y + 72, 320, 24), $"Zentrales Lager · Gesamtbestand {RidePartsInventoryManager.GetStockPercent():0.0} %", GUI.skin.label);
        GUI.Label(new Rect(area.x + 40, area.y + 96, area.width - 80, 22), "Für alle gekauften Fahrgeschäfte · ausschließlich manuelle Bestellung", GUI.skin.label);
        float y = area.y + 137;
        foreach (var item in items.Skip(ridePartsInventoryPage * pageSize).Take(pageSize))
        {
            // A capacity of zero or less shows 0 % instead of dividing by zero. Otherwise, for
            // example, 45 of 60 gives 75 %.
            decimal percent = item.Capacity <= 0m ? 0m : item.Current / item.Capacity * 100m;
            GUI.Box(new Rect(area.x + 24, y, area.width - 48, 86), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(area.x + 40, y + 9, 210, 24), item.Name, GUI.skin.label);
            GUI.Label(new Rect(area.x + 255, y + 9, 200, 24), $"{RidePartsInventoryManager.FormatAmount(item.Current)} / {RidePartsInventoryManager.FormatAmount(item.Capacity)} {item.Unit}", GUI.skin.label);
            GUI.Label(new Rect(area.x + 460, y + 9, 120, 24), $"{percent:0} %", GUI.skin.label);
            // The displayed delivery amount is capped at the free space. For example, a pack of 50
            // with a capacity of 200 and a current stock of 180 shows +20.
            GUI.Label(new Rect(area.x + 40, y + 42, 410, 24), "Liefermenge +" + RidePartsInventoryManager.FormatAmount(Math.Min(item.PackAmount, item.Capacity - item.Current)) + " " + item.Unit, GUI.skin.label);
            if (ManualButton(new Rect(area.x + area.width - 220, y + 20, 180, 44), $"Kaufen · {item.PackPrice:N0} €")) RidePartsInventoryManager.TryBuyPack(item.Name);
            // Rows are spaced 134 pixels apart, starting at 137, so the three rows start at 137,
            // 271 and 405.
            y += 134;
        }
        float pagerY = area.y + 435;
        GUI.Box(new Rect(area.x + 24, pagerY - 8, area.width - 48, 50), GUIContent.none, GUI.skin.box);
        // The extra argument is page > 0 for the back button and page + 1 < pageCount for the
        // forward button. Together with the clamp above, this keeps the page index within
        // 0..pageCount−1.
        if (ManualButton(new Rect(area.x + 40, pagerY, 105, 30), "< Material", ridePartsInventoryPage > 0)) ridePartsInventoryPage--;
        GUI.Label(new Rect(area.x + 160, pagerY + 5, 130, 24), $"Seite {ridePartsInventoryPage + 1}/{pageCount}", GUI.skin.label);
        if (ManualButton(new Rect(area.x + 285, pagerY, 105, 30), "Material >", ridePartsInventoryPage + 1 < pageCount)) ridePartsInventoryPage++;
        GUI.Label(new Rect(area.x + 30, area.y + 490, area.width - 60, 38), "Unter 20 % erscheint eine auffällige HUD-Warnung. Fehlendes Material verhindert die entsprechende Wartung.", GUI.skin.label);
    }

}
