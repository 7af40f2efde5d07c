/*
 * Draws four tabs of the fairground manager menu with Unity's immediate-mode GUI: booking an owned
 * business onto a travel venue, a yearly tour calendar, settlements of finished bookings, a paged
 * park map of rides, and the status of a server-wide search action. Every method rebuilds its
 * lists from the managers on each call, so the screen always shows current data and keeps nothing
 * but the selection and page indices. Those indices are static fields that persist across calls
 * and are clamped before use, because the lists they index can shrink between frames. Buttons act
 * through ManualButton returning true, and actions are handed to the managers rather than done
 * here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using JalsaVel.Core;

namespace JalsaVel.UI;

internal static partial class FairgroundManagerMenu
{
    /// <summary>
    /// Lets the player pick a venue and one of their businesses, shows the venue's dates, factors
    /// and the stand price for that pairing, and submits an automatic application. Only venues
    /// whose end date is not yet past are offered.
    /// </summary>
    private static void DrawTravelLineup(Rect area)
    {
        // Comparing in UTC keeps the cutoff independent of the machine's time zone; a venue stays
        // bookable up to the moment it ends.
        var places = TravelPlaceManager.Places
            .Where(x => x.EndsAt.ToUniversalTime() >= DateTime.UtcNow)
            .ToList();

        var assets = TravelPlaceManager
            .GetOwnedAssets()
            .ToList();

        // Both lists are needed to form a pair, so either one being empty ends the tab with a
        // message; the venue message wins when both are empty.
        if (places.Count == 0 || assets.Count == 0)
        {
            GUI.Label(
                new Rect(area.x + 14f, area.y + 14f, area.width - 28f, 45f),
                places.Count == 0
                    ? "Keine buchbaren Plätze vorhanden."
                    : "Du besitzt noch kein buchbares Fahrgeschäft, keine Gastro- oder Spielbude.",
                GUI.skin.label
            );

            return;
        }

        // The stored indices survive between frames while the lists may change, so they are
        // clamped into range before indexing. For example, an index of 4 with only 3 venues
        // becomes 2, and a negative index becomes 0.
        travelSelectedPlaceIndex = Math.Max(
            0,
            Math.Min(places.Count - 1, travelSelectedPlaceIndex)
        );

        travelSelectedAssetIndex = Math.Max(
            0,
            Math.Min(assets.Count - 1, travelSelectedAssetIndex)
        );

        // The venue and business are read before the arrow buttons run, so a click this frame
        // changes the index but the labels and the Apply call below still use the old pair until
        // the next repaint.
        var place = places[travelSelectedPlaceIndex];
        var selectedAsset = assets[travelSelectedAssetIndex];

        GUI.Label(
            new Rect(area.x + 14f, area.y + 12f, 170f, 24f),
            "Veranstaltung:",
            GUI.skin.label
        );

        if (ManualButton(
            new Rect(area.x + 190f, area.y + 6f, 45f, 32f),
            "◀",
            true
        ))
        {
            // Adding the count before the modulo keeps the result non-negative, so stepping back
            // from the first entry wraps to the last: index 0 with 3 venues gives (0 - 1 + 3) % 3
            // = 2.
            travelSelectedPlaceIndex =
                (travelSelectedPlaceIndex - 1 + places.Count) % places.Count;
        }

        GUI.Label(
            new Rect(area.x + 245f, area.y + 12f, 420f, 24f),
            $"{place.Name} · {place.City}",
            GUI.skin.label
        );

        if (ManualButton(
            new Rect(area.x + area.width - 65f, area.y + 6f, 45f, 32f),
            "▶",
            true
        ))
        {
            // Stepping forward wraps from the last entry to the first: index 2 with 3 venues gives
            // 3 % 3 = 0.
            travelSelectedPlaceIndex =
                (travelSelectedPlaceIndex + 1) % places.Count;
        }

        GUI.Label(
            new Rect(area.x + 14f, area.y + 70f, 170f, 24f),
            "Mein Geschäft:",
            GUI.skin.label
        );

        if (ManualButton(
            new Rect(area.x + 190f, area.y + 64f, 45f, 32f),
            "◀",
            true
        ))
        {
            // Same wrap-around as for venues, applied to the owned businesses.
            travelSelectedAssetIndex =
                (travelSelectedAssetIndex - 1 + assets.Count) % assets.Count;
        }

        GUI.Label(
            new Rect(area.x + 245f, area.y + 70f, 420f, 24f),
            selectedAsset.Caption,
            GUI.skin.label
        );

        if (ManualButton(
            new Rect(area.x + area.width - 65f, area.y + 64f, 45f, 32f),
            "▶",
            true
        ))
        {
            travelSelectedAssetIndex =
                (travelSelectedAssetIndex + 1) % assets.Count;
        }

        GUI.Box(
            new Rect(area.x + 15f, area.y + 126f, area.width - 30f, 150f),
            GUIContent.none,
            GUI.skin.box
        );

        // Dates are kept in UTC and converted to local time only for display.
        GUI.Label(
            new Rect(area.x + 30f, area.y + 142f, area.width - 60f, 24f),
            $"Zeitraum: {place.StartsAt.ToLocalTime():dd.MM.yyyy} – {place.EndsAt.ToLocalTime():dd.MM.yyyy}",
            GUI.skin.label
        );

        GUI.Label(
            new Rect(area.x + 30f, area.y + 174f, area.width - 60f, 24f),
            $"Platzfaktoren: Besucher x{place.VisitorFactor:0.00} · Fahrt x{place.RideFactor:0.00} · Gastro x{place.GastroFactor:0.00} · Spielbude x{place.GameBoothFactor:0.00}",
            GUI.skin.label
        );

        // The price depends on both the venue and the chosen business, so it is asked for again
        // whenever either selection changes.
        decimal standPrice = TravelPlaceManager.GetStandPrice(
            place,
            selectedAsset
        );

        GUI.Label(
            new Rect(area.x + 30f, area.y + 202f, area.width - 60f, 24f),
            $"Standpreis für {selectedAsset.Name}: {standPrice:N2} €",
            GUI.skin.label
        );

        GUI.Label(
            new Rect(area.x + 30f, area.y + 230f, area.width - 60f, 38f),
            "Der Standpreis wird bei automatischer Zulassung übernommen. Spezielle Preise für einzelne Geschäfte haben Vorrang vor dem Typ-Preis. Überschneidende Buchungen desselben Exemplars werden abgewiesen.",
            GUI.skin.label
        );

        if (ManualButton(
            new Rect(area.x + 15f, area.y + 300f, 260f, 46f),
            "Automatisch bewerben",
            true
        ))
        {
            // Only the venue id and the business are passed; whether the application is accepted
            // or rejected is decided by the manager, not by this menu.
            TravelPlaceManager.Apply(place.Id, selectedAsset);
        }
    }

    /// <summary>
    /// Shows a 3 by 4 calendar of the current year marking which months have accepted bookings,
    /// followed by up to ten upcoming or running accepted bookings with their timing and stand-fee
    /// status.
    /// </summary>
    private static void DrawTravelTour(Rect area)
    {
        // One UTC snapshot is taken so that every booking in the list is compared against the same
        // instant.
        var now = DateTime.UtcNow;

        var accepted = TravelPlaceManager.Bookings
            .Where(x => x.IsAccepted)
            .OrderBy(x => x.StartsAt)
            .ToList();

        // The year comes from local time because the month cells are matched against booking dates
        // converted to local time.
        int year = DateTime.Now.Year;

        GUI.Label(
            new Rect(area.x + 14f, area.y + 8f, area.width - 28f, 26f),
            $"Tournee-Jahresübersicht {year}",
            GUI.skin.label
        );

        float gridTop = area.y + 38f;

        string[] months =
        {
            "Jan", "Feb", "Mär",
            "Apr", "Mai", "Jun",
            "Jul", "Aug", "Sep",
            "Okt", "Nov", "Dez"
        };

        for (int month = 1; month <= 12; month++)
        {
            // A booking is counted in every month it overlaps, not only in its start month.
            var monthBookings = accepted
                .Where(b =>
                {
                    var start = b.StartsAt.ToLocalTime();
                    var end = b.EndsAt.ToLocalTime();

                    var monthStart = new DateTime(year, month, 1);
                    // monthEnd is the last tick of the month, so a booking ending at any time on
                    // the last day still counts for that month.
                    var monthEnd = monthStart.AddMonths(1).AddTicks(-1);

                    // Standard interval-overlap test: a booking from 28 Jan to 3 Feb satisfies
                    // start <= end of January and end >= start of January, and likewise for
                    // February, so it appears in both cells.
                    return start <= monthEnd && end >= monthStart;
                })
                .ToList();

            string names;

            if (monthBookings.Count == 0)
            {
                names = "frei";
            }
            else
            {
                // At most two distinct venue names fit in a cell; several bookings at the same
                // venue are shown once.
                var visible = monthBookings
                    .Select(b => b.PlaceName)
                    .Distinct()
                    .Take(2)
                    .ToList();

                names = string.Join(" / ", visible);

                // The suffix is added only when more than two distinct venues fall in the month,
                // for example three venues show the first two and "+ weitere".
                if (
                    monthBookings
                        .Select(b => b.PlaceName)
                        .Distinct()
                        .Count() > 2
                )
                {
                    names += " + weitere";
                }
            }

            // Months fill three columns row by row: May (month 5) gives column 4 % 3 = 1 and row 4
            // / 3 = 1, the middle cell of the second row.
            int column = (month - 1) % 3;
            int row = (month - 1) / 3;

            // 44 pixels are taken off the width for the outer margins and the two 6 pixel gaps
            // between the three columns.
            float cellWidth = (area.width - 44f) / 3f;

            float x = area.x + 8f + column * (cellWidth + 6f);
            float y = gridTop + row * 58f;

            GUI.Box(
                new Rect(x, y, cellWidth, 52f),
                GUIContent.none,
                GUI.skin.box
            );

            GUI.Label(
                new Rect(x + 8f, y + 5f, cellWidth - 16f, 20f),
                $"{months[month - 1]}: {(monthBookings.Count == 0 ? "⚪" : "✅")}",
                GUI.skin.label
            );

            GUI.Label(
                new Rect(x + 8f, y + 25f, cellWidth - 16f, 20f),
                names,
                GUI.skin.label
            );
        }

        // The grid is four rows of 58 pixels, 232 in total, and 12 more pixels of spacing place
        // the heading below it.
        float top = gridTop + 232f + 12f;

        GUI.Label(
            new Rect(area.x + 14f, top, area.width - 28f, 24f),
            "Nächste zugelassene Veranstaltungen",
            GUI.skin.label
        );

        top += 28f;

        // Bookings that ended within the last day are still listed, so an event that has just
        // finished does not vanish at once.
        var upcoming = accepted
            .Where(x => x.EndsAt.ToUniversalTime() >= now.AddDays(-1))
            .OrderBy(x => x.StartsAt)
            .Take(10)
            .ToList();

        if (upcoming.Count == 0)
        {
            GUI.Label(
                new Rect(area.x + 18f, top, area.width - 36f, 24f),
                "Keine kommende zugelassene Veranstaltung.",
                GUI.skin.label
            );

            return;
        }

        foreach (var booking in upcoming)
        {
            // Running bookings are green, ones starting in the future yellow, and anything else,
            // such as one that has already ended, gets the neutral marker.
            string statusMarker = booking.IsRunning
                ? "🟢"
                : booking.StartsAt.ToUniversalTime() > now
                    ? "🟡"
                    : "⚪";

            // Ceiling rounds part days up: a start 1.2 days away reads as "in 2 Tagen", and one
            // 0.3 days away as 1 day.
            int remainingDays = (int)Math.Ceiling(
                (booking.StartsAt.ToUniversalTime() - now).TotalDays
            );

            // Any non-positive day count that is not running falls to the "startet heute" text.
            string remaining = booking.IsRunning
                ? "läuft gerade"
                : remainingDays > 0
                    ? $"in {remainingDays} Tagen"
                    : "startet heute";

            decimal unpaid = TravelPlaceManager
                .StandFeeRemainingForBooking(booking.Id);

            // A fee of zero or less counts as free; otherwise a remainder up to half a cent counts
            // as paid, so decimal rounding remainders do not show as debt.
            string payment = booking.StandFee <= 0m
                ? "Standgeld frei"
                : unpaid <= 0.005m
                    ? "Standgeld bezahlt"
                    : $"Standgeld offen {unpaid:N2} €";

            GUI.Label(
                new Rect(area.x + 18f, top, area.width - 36f, 24f),
                $"{statusMarker} {booking.StartsAt.ToLocalTime():dd.MM.}–{booking.EndsAt.ToLocalTime():dd.MM.yyyy} · " +
                $"{booking.PlaceName} · " +
                $"{booking.AssetName} · " +
                $"{remaining} · " +
                $"{payment}",
                GUI.skin.label
            );

            // Each upcoming line advances by 30 pixels, six more than the label height.
            top += 30f;
        }
    }

    /// <summary>
    /// Summarizes the ten most recently ended accepted bookings: totals for revenue, paid stand
    /// fees and venue balance, then a card per booking with an extra warning line when stand fee is
    /// still owed.
    /// </summary>
    private static void DrawTravelSettlements(Rect area)
    {
        // Only bookings whose end is already past in UTC count as settled; newest endings come
        // first.
        var settlements = TravelPlaceManager.Bookings
            .Where(x =>
                x.IsAccepted &&
                x.EndsAt.ToUniversalTime() < DateTime.UtcNow
            )
            .OrderByDescending(x => x.EndsAt)
            .Take(10)
            .ToList();

        // The totals are sums of the per-booking figures from the manager, so they match the cards
        // below exactly; with no bookings every sum is zero.
        decimal revenue = settlements.Sum(x =>
            TravelPlaceManager
                .RevenueForBooking(x.Id)
        );

        decimal paidFees = settlements.Sum(x =>
            TravelPlaceManager
                .PaidFeeForBooking(x.Id)
        );

        decimal placeBalance = settlements.Sum(x =>
            TravelPlaceManager
                .PlaceBalanceForBooking(x.Id)
        );

        GUI.Label(
            new Rect(area.x + 14f, area.y + 10f, area.width - 28f, 38f),
            "Abrechnung der letzten abgeschlossenen Veranstaltungen. Offline-Zeit erzeugt keinen Umsatz; sonstige Betriebskosten sind hier nicht enthalten.",
            GUI.skin.label
        );

        // The three metric boxes sit 245 pixels apart and are only drawn when at least one booking
        // is settled.
        if (settlements.Count > 0)
        {
            DrawMetric(
                area.x + 15f,
                area.y + 52f,
                230f,
                "Online-Umsatz",
                $"{revenue:N2} €"
            );

            DrawMetric(
                area.x + 260f,
                area.y + 52f,
                230f,
                "Standgeld bezahlt",
                $"{paidFees:N2} €"
            );

            DrawMetric(
                area.x + 505f,
                area.y + 52f,
                230f,
                "Platzsaldo",
                $"{placeBalance:N2} €"
            );
        }

        float top = area.y + 142f;

        if (settlements.Count == 0)
        {
            GUI.Label(
                new Rect(area.x + 14f, top, area.width - 28f, 30f),
                "Noch keine abgeschlossene Veranstaltung.",
                GUI.skin.label
            );
        }

        // The per-booking figures are fetched again here rather than reused from the totals, so
        // each card is filled by four separate manager lookups.
        foreach (var booking in settlements)
        {
            decimal bookingRevenue =
                TravelPlaceManager
                    .RevenueForBooking(booking.Id);

            decimal bookingFee =
                TravelPlaceManager
                    .PaidFeeForBooking(booking.Id);

            decimal bookingOpenFee =
                TravelPlaceManager
                    .StandFeeRemainingForBooking(
                        booking.Id
                    );

            decimal bookingPlaceBalance =
                TravelPlaceManager
                    .PlaceBalanceForBooking(booking.Id);

            GUI.Box(
                new Rect(
                    area.x + 8f,
                    top,
                    area.width - 16f,
                    82f
                ),
                GUIContent.none,
                GUI.skin.box
            );

            GUI.Label(
                new Rect(
                    area.x + 20f,
                    top + 7f,
                    area.width - 40f,
                    22f
                ),
                $"{booking.PlaceName} · {booking.AssetName}",
                GUI.skin.label
            );

            GUI.Label(
                new Rect(
                    area.x + 20f,
                    top + 30f,
                    area.width - 40f,
                    20f
                ),
                $"Beendet {booking.EndsAt.ToLocalTime():dd.MM.yyyy} · " +
                $"Online-Umsatz {bookingRevenue:N2} € · " +
                $"Standgeld bezahlt {bookingFee:N2} € · " +
                $"Platzsaldo {bookingPlaceBalance:N2} €",
                GUI.skin.label
            );

            // The same half-cent tolerance as in the tour tab decides whether a remainder counts
            // as unpaid.
            if (
                bookingOpenFee >
                0.005m
            )
            {
                GUI.Label(
                    new Rect(
                        area.x + 20f,
                        top + 53f,
                        area.width - 40f,
                        20f
                    ),
                    $"⚠ Offenes Standgeld: " +
                    $"{bookingOpenFee:N2} € von " +
                    $"{booking.StandFee:N2} €",
                    GUI.skin.label
                );
            }

            // Cards are 82 pixels tall and advance by 88, leaving a 6 pixel gap.
            top += 88f;
        }
    }

    /// <summary>
    /// Shows park-wide counts of rides, then ride cards six per page in two columns, with each card
    /// showing open state, maintenance and condition.
    /// </summary>
    private static void DrawParkMap(Rect area)
    {
        SectionTitle(area, "Parkkarte · Managementübersicht");

        IReadOnlyList<RideMaintenanceManager.MaintenanceView> rides =
            RideMaintenanceManager.GetViews();

        // A ride counts as open only when it is not closed by inspection, not under construction,
        // and has an operator; failing any one of the three makes it closed.
        int operational =
            rides.Count(
                x =>
                    !RideInspectionManager.IsClosed(x.Name) &&
                    !ConstructionManager.IsUnderConstruction(x.Name) &&
                    RideEmployeeManager.HasOperator(x.Name)
            );

        // Every ride is either operational or closed, so this is a plain difference; the lower
        // bound of zero keeps the figure from going negative.
        int closed =
            Math.Max(
                0,
                rides.Count - operational
            );

        DrawMetric(
            area.x + 22f,
            area.y + 58f,
            185f,
            "Fahrgeschäfte",
            rides.Count.ToString()
        );

        DrawMetric(
            area.x + 218f,
            area.y + 58f,
            185f,
            "Geöffnet",
            operational.ToString()
        );

        DrawMetric(
            area.x + 414f,
            area.y + 58f,
            185f,
            "Geschlossen",
            closed.ToString()
        );

        DrawMetric(
            area.x + 610f,
            area.y + 58f,
            185f,
            "Warnungen",
            RideMaintenanceManager
                .WarningCount
                .ToString()
        );

        // The four metrics are drawn even with no rides, so the message appears below counts of
        // zero.
        if (rides.Count == 0)
        {
            GUI.Label(
                new Rect(
                    area.x + 32f,
                    area.y + 190f,
                    area.width - 64f,
                    30f
                ),
                "Noch keine gekauften Fahrgeschäfte für die Parkkarte vorhanden.",
                GUI.skin.label
            );

            return;
        }

        const int perPage = 6;


// Integer division gives the last page index: 13 rides give (13 - 1) / 6 = 2, so three pages with
// one card on the last; 6 rides give 0, a single page.
int maxPage = Math.Max(
    0,
    (rides.Count - 1) / perPage
);

// The stored page is clamped in case the ride count dropped since the last frame, for example from
// page 2 back to 0 when only 5 rides remain.
parkMapPage = Math.Max(
    0,
    Math.Min(maxPage, parkMapPage)
);

int firstIndex = parkMapPage * perPage;

// 66 pixels cover the two 22 pixel outer margins and the 22 pixel gap between the two card
// columns.
float cardWidth =
    (
        area.width - 66f
    ) / 2f;

float cardHeight = 112f;

// The second condition stops early on a partly filled last page.
for (
    int i = 0;
    i < perPage && firstIndex + i < rides.Count;
    i++
)
{
    var ride =
        rides[firstIndex + i];

    // Cards fill two columns row by row: slot 3 is column 1, row 1, the right card of the second
    // row.
    int column = i % 2;
    int row = i / 2;

    var card = new Rect(
        area.x +
        22f +
        column * (cardWidth + 22f),

        area.y +
        175f +
        row * (cardHeight + 10f),

        cardWidth,
        cardHeight
    );

    GUI.Box(
        card,
        GUIContent.none,
        GUI.skin.box
    );

    // The same three conditions as in the operational count, so the card status agrees with the
    // open and closed totals above.
    bool rideOpen =
        !RideInspectionManager
            .IsClosed(ride.Name) &&
        !ConstructionManager
            .IsUnderConstruction(ride.Name) &&
        RideEmployeeManager
            .HasOperator(ride.Name);

    GUI.Label(
        new Rect(
            card.x + 12f,
            card.y + 8f,
            card.width - 24f,
            24f
        ),
        ride.Name,
        GUI.skin.label
    );

    // A closed ride that still has an operator is closed by inspection or construction; only a
    // missing operator gets the extra note.
    GUI.Label(
        new Rect(
            card.x + 12f,
            card.y + 36f,
            card.width - 24f,
            22f
        ),
        "Status: " +
        (
            rideOpen
                ? "GEÖFFNET"
                : RideEmployeeManager
                    .HasOperator(
                        ride.Name
                    )
                    ? "GESCHLOSSEN"
                    : "GESCHLOSSEN · kein Mitarbeiter"
        ),
        GUI.skin.label
    );

    GUI.Label(
        new Rect(
            card.x + 12f,
            card.y + 60f,
            card.width - 24f,
            20f
        ),
        $"Wartung: {ride.Overall:0.0} % · " +
        $"{ride.Status}",
        GUI.skin.label
    );

    GUI.Label(
        new Rect(
            card.x + 12f,
            card.y + 82f,
            card.width - 24f,
            20f
        ),
        $"TÜV/Zustand: " +
        $"{RideOperatingCostManager.GetCondition(ride.Name):0.0} %",
        GUI.skin.label
    );
}

// The pager is drawn only when there is more than one page.
if (maxPage > 0)
{
    if (
        ManualButton(
            new Rect(
                area.x +
                area.width -
                210f,
                area.y +
                area.height -
                42f,
                48f,
                32f
            ),
            "<",
            true
        )
    )
    {
        // Each arrow clamps to the valid range instead of wrapping, so the first and last pages
        // stay put.
        parkMapPage = Math.Max(
            0,
            parkMapPage - 1
        );
    }

    // Pages are stored from zero and shown from one, for example "1/3".
    GUI.Label(
        new Rect(
            area.x +
            area.width -
            155f,
            area.y +
            area.height -
            38f,
            90f,
            24f
        ),
        $"{parkMapPage + 1}/" +
        $"{maxPage + 1}",
        GUI.skin.label
    );

    if (
        ManualButton(
            new Rect(
                area.x +
                area.width -
                62f,
                area.y +
                area.height -
                42f,
                48f,
                32f
            ),
            ">",
            true
        )
    )
    {
        parkMapPage = Math.Min(
            maxPage,
            parkMapPage + 1
        );
    }
}
    }

    /// <summary>
    /// Shows the state of the search action: with none active, an explanation and a reload button;
    /// otherwise progress, collected money, completion bonus, instructions and the current scene
    /// and round.
    /// </summary>
    private static void DrawSearchAction(
        Rect area
    )
    {
        GUI.Label(
            new Rect(
                area.x + 15f,
                area.y + 12f,
                area.width - 30f,
                30f
            ),
            "💶 GalriniaVape-Suche",
            GUI.skin.label
        );

        // When no action is active the method returns early, so the figures below are never shown
        // for an inactive action.
        if (
            !FairgroundSearchActionManager.Active
        )
        {
            GUI.Box(
                new Rect(
                    area.x + 18f,
                    area.y + 60f,
                    area.width - 36f,
                    120f
                ),
                GUIContent.none,
                GUI.skin.box
            );

            GUI.Label(
                new Rect(
                    area.x + 35f,
                    area.y + 78f,
                    area.width - 70f,
                    26f
                ),
                "Aktuell ist keine Suchaktion für diesen Kirmesplatz aktiv.",
                GUI.skin.label
            );

            GUI.Label(
                new Rect(
                    area.x + 35f,
                    area.y + 110f,
                    area.width - 70f,
                    44f
                ),
                "Fundorte und Runden werden ausschließlich vom Admin verwaltet. Spieler können keine Fundorte setzen oder Suchaktionen starten.",
                GUI.skin.label
            );

            if (
                ManualButton(
                    new Rect(
                        area.x + 35f,
                        area.y + 190f,
                        180f,
                        36f
                    ),
                    "Status neu laden",
                    true
                )
            )
            {
                // The button only queues a refresh; new status appears on a later frame once the
                // manager has updated.
                FairgroundSearchActionManager
                    .QueueRefresh(false);
            }

            return;
        }

        // Progress is shown as checks found against the total, for example "3/10".
        DrawMetric(
            area.x + 15f,
            area.y + 58f,
            220f,
            "Checks",
            $"{FairgroundSearchActionManager.FoundChecks}/{FairgroundSearchActionManager.TotalChecks}"
        );

        DrawMetric(
            area.x + 250f,
            area.y + 58f,
            220f,
            "Gesammelt",
            $"{FairgroundSearchActionManager.CollectedMoney:N2} €"
        );

        DrawMetric(
            area.x + 485f,
            area.y + 58f,
            220f,
            "Abschlussbonus",
            $"{FairgroundSearchActionManager.CompletionBonus:N2} €"
        );

        GUI.Box(
            new Rect(
                area.x + 18f,
                area.y + 158f,
                area.width - 36f,
                146f
            ),
            GUIContent.none,
            GUI.skin.box
        );

        GUI.Label(
            new Rect(
                area.x + 35f,
                area.y + 174f,
                area.width - 70f,
                24f
            ),
            "Die Suchaktion ist serverweit aktiv.",
            GUI.skin.label
        );

        GUI.Label(
            new Rect(
                area.x + 35f,
                area.y + 205f,
                area.width - 70f,
                46f
            ),
            "Suche die versteckten GalriniaVapes auf dem Platz. In ihrer Nähe kannst du sie mit [E] einsammeln.",
            GUI.skin.label
        );

        GUI.Label(
            new Rect(
                area.x + 35f,
                area.y + 274f,
                area.width - 70f,
                22f
            ),
            $"Szene: {FairgroundSearchActionManager.CurrentScene} · Runde #{FairgroundSearchActionManager.CampaignId}",
            GUI.skin.label
        );

        if (
            ManualButton(
                new Rect(
                    area.x + 35f,
                    area.y + 310f,
                    180f,
                    36f
                ),
                "Status neu laden",
                true
            )
        )
        {
            // Same queued refresh as in the inactive state, so the player can reload in either
            // case.
            FairgroundSearchActionManager
                .QueueRefresh(false);
        }
    }
}
