/*
 * Keeps a lock-guarded cache of fairground places, place slots and the player's own bookings, all
 * loaded from a REST backend, and applies that data to local gameplay. Update triggers periodic
 * refreshes through QueueRefresh, which runs RefreshAsync as an online operation. RefreshAsync
 * replaces the three lists under Sync and then charges any stand fees still owed via
 * ProcessNewStandFees. Running accepted bookings supply revenue multipliers, labels and
 * per-booking revenue tracking for rides, gastro stands and game booths. Paid fees and recorded
 * revenue live in a LocalTravelState persisted to a JSON file, saved at once after fee payments
 * and on a short delay after revenue changes.
 */
using System.Text.Json.Serialization;
using System.Net.Http;

namespace JalsaVel.Core;

internal static class TravelPlaceManager
{
    /// <summary>
    /// One active place row; every JSON name maps a snake_case column, and the four factors default
    /// to 1 when the column is absent.
    /// </summary>
    internal sealed class Place
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("city")] public string City { get; set; } = "";
        [JsonPropertyName("description")] public string Description { get; set; } = "";
        [JsonPropertyName("starts_at")] public DateTime StartsAt { get; set; }
        [JsonPropertyName("ends_at")] public DateTime EndsAt { get; set; }
        [JsonPropertyName("build_from")] public DateTime? BuildFrom { get; set; }
        [JsonPropertyName("dismantle_until")] public DateTime? DismantleUntil { get; set; }
        [JsonPropertyName("application_deadline")] public DateTime? ApplicationDeadline { get; set; }
        [JsonPropertyName("visitor_factor")] public decimal VisitorFactor { get; set; } = 1m;
        [JsonPropertyName("ride_factor")] public decimal RideFactor { get; set; } = 1m;
        [JsonPropertyName("gastro_factor")] public decimal GastroFactor { get; set; } = 1m;
        [JsonPropertyName("game_booth_factor")] public decimal GameBoothFactor { get; set; } = 1m;
        [JsonPropertyName("default_stand_fee")] public decimal DefaultStandFee { get; set; }
        [JsonPropertyName("ride_stand_fee")] public decimal RideStandFee { get; set; }
        [JsonPropertyName("gastro_stand_fee")] public decimal GastroStandFee { get; set; }
        [JsonPropertyName("game_booth_stand_fee")] public decimal GameBoothStandFee { get; set; }
        [JsonPropertyName("active")] public bool Active { get; set; }
        /// <summary>
        /// True only for an active place while UTC now lies within StartsAt..EndsAt, both ends
        /// inclusive; a value of Unspecified kind is treated as local time by ToUniversalTime.
        /// </summary>
        internal bool IsRunning => Active && DateTime.UtcNow >= StartsAt.ToUniversalTime() && DateTime.UtcNow <= EndsAt.ToUniversalTime();
        /// <summary>
        /// A missing deadline means applications never close; otherwise the deadline moment itself
        /// still counts as open.
        /// </summary>
        internal bool ApplicationsOpen => !ApplicationDeadline.HasValue || DateTime.UtcNow <= ApplicationDeadline.Value.ToUniversalTime();
    }

    /// <summary>
    /// Status defaults to "rejected", so a row without a status never counts as accepted or
    /// running.
    /// </summary>
    internal sealed class Booking
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("place_id")] public long PlaceId { get; set; }
        [JsonPropertyName("place_name")] public string PlaceName { get; set; } = "";
        [JsonPropertyName("city")] public string City { get; set; } = "";
        [JsonPropertyName("asset_type")] public string AssetType { get; set; } = "";
        [JsonPropertyName("asset_id")] public string AssetId { get; set; } = "";
        [JsonPropertyName("asset_name")] public string AssetName { get; set; } = "";
        [JsonPropertyName("status")] public string Status { get; set; } = "rejected";
        [JsonPropertyName("admin_note")] public string AdminNote { get; set; } = "";
        [JsonPropertyName("visitor_factor")] public decimal VisitorFactor { get; set; } = 1m;
        [JsonPropertyName("ride_factor")] public decimal RideFactor { get; set; } = 1m;
        [JsonPropertyName("gastro_factor")] public decimal GastroFactor { get; set; } = 1m;
        [JsonPropertyName("game_booth_factor")] public decimal GameBoothFactor { get; set; } = 1m;
        [JsonPropertyName("starts_at")] public DateTime StartsAt { get; set; }
        [JsonPropertyName("ends_at")] public DateTime EndsAt { get; set; }
        [JsonPropertyName("stand_fee")] public decimal StandFee { get; set; }
        internal bool IsAccepted => string.Equals(Status, "accepted", StringComparison.OrdinalIgnoreCase);
        internal bool IsRunning => IsAccepted && DateTime.UtcNow >= StartsAt.ToUniversalTime() && DateTime.UtcNow <= EndsAt.ToUniversalTime();
    }

    /// <summary>
    /// Per-asset override for one place; a null StandFee makes GetStandPrice fall back to the
    /// place's type-wide fee.
    /// </summary>
    internal sealed class PlaceSlot
    {
        [JsonPropertyName("place_id")] public long PlaceId { get; set; }
        [JsonPropertyName("asset_type")] public string AssetType { get; set; } = "";
        [JsonPropertyName("asset_key")] public string AssetKey { get; set; } = "";
        [JsonPropertyName("capacity")] public int Capacity { get; set; }
        [JsonPropertyName("stand_fee")] public decimal? StandFee { get; set; }
    }

    /// <summary>
    /// Caption puts an emoji in front of the name for the three known types; any other type shows
    /// the bare name.
    /// </summary>
    internal sealed class AssetOption
    {
        internal string Type = "";
        internal string Id = "";
        internal string Name = "";
        internal string Caption => Type switch { "ride" => "🎡 " + Name, "gastro" => "🍟 " + Name, "game_booth" => "🎯 " + Name, _ => Name };
    }

    /// <summary>
    /// Guards the places, bookings and placeSlots references and the status text; those lists are
    /// replaced wholesale and never mutated in place.
    /// </summary>
    private static readonly object Sync = new();
    private static List<Place> places = new();
    private static List<Booking> bookings = new();
    private static List<PlaceSlot> placeSlots = new();
    private static string status = "Noch nicht geladen.";
    private static DateTime lastRefreshUtc = DateTime.MinValue;
    /// <summary>
    /// Blocks overlapping refreshes; it is cleared in QueueRefresh's finally block or by Update
    /// once the request has been pending for six seconds.
    /// </summary>
    private static bool refreshQueued;
    private static DateTime refreshQueuedUtc = DateTime.MinValue;
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Persisted per-booking bookkeeping keyed by booking id: ids whose fee is fully settled,
    /// accumulated revenue, and the fee amount actually deducted so far.
    /// </summary>
    private sealed class LocalTravelState
    {
        public HashSet<long> ChargedBookingIds { get; set; } = new();
        public Dictionary<long, decimal> RevenueByBooking { get; set; } = new();
        public Dictionary<long, decimal> PaidFeeByBooking { get; set; } = new();
    }

    private static LocalTravelState localState = new();
    /// <summary>
    /// Selects the refresh interval in Update: 3 seconds until the first refresh succeeds, then 60.
    /// </summary>
    private static bool hasSuccessfulRefresh;
    private static bool localDirty;
    private static DateTime nextLocalSaveUtc = DateTime.MinValue;

    /// <summary>
    /// Each getter returns a fresh array copy, so callers can enumerate it without holding the lock
    /// while a refresh swaps the lists.
    /// </summary>
    internal static IReadOnlyList<Place> Places { get { lock (Sync) return places.ToArray(); } }
    internal static IReadOnlyList<Booking> Bookings { get { lock (Sync) return bookings.ToArray(); } }
    internal static IReadOnlyList<PlaceSlot> PlaceSlots { get { lock (Sync) return placeSlots.ToArray(); } }
    internal static string Status { get { lock (Sync) return status; } }
    internal static DateTime LastRefreshUtc => lastRefreshUtc;
    /// <summary>
    /// First running place that has a running accepted booking of the player; Bookings is copied
    /// again for every place checked.
    /// </summary>
    internal static Place? CurrentPlace => Places.FirstOrDefault(x => x.IsRunning && Bookings.Any(b => b.PlaceId == x.Id && b.IsRunning));

    internal static void Initialize()
    {
        // The ??= lines cover a saved file that holds null for a collection, so later TryGetValue
        // and Add calls always have a target.
        localState = JsonFile.LoadOrCreate(ModPaths.TravelPlacesFile, () => new LocalTravelState());
        localState.ChargedBookingIds ??= new();
        localState.RevenueByBooking ??= new();
        localState.PaidFeeByBooking ??= new();
        refreshQueued = false;
        refreshQueuedUtc = DateTime.MinValue;
        hasSuccessfulRefresh = false;
        lastRefreshUtc = DateTime.MinValue;
        // The flags are reset first so that a refresh left pending from an earlier session cannot
        // block this forced reload.
        QueueRefresh(true);
    }

    /// <summary>
    /// Same reset as Initialize, so each scene load discards the queued state and starts a new
    /// fetch right away.
    /// </summary>
    internal static void OnSceneLoaded(string sceneName)
    {
        // Reise & Plätze ist global – keine zusätzliche Szenenprüfung.
        refreshQueued = false;
        refreshQueuedUtc = DateTime.MinValue;
        hasSuccessfulRefresh = false;
        lastRefreshUtc = DateTime.MinValue;
        QueueRefresh(true);
    }

    internal static void Update()
    {
        // While economy mode is off or online access is not configured, neither refreshes nor
        // pending local saves run.
        if (!ModSettings.Current.EconomyModeEnabled || !OnlineManager.IsConfigured) return;
        // A refresh pending for 6 seconds or more is treated as lost and its flag is cleared so a
        // new one can start; the old operation's finally still clears the flag again if it ever
        // finishes.
        if (refreshQueued && refreshQueuedUtc != DateTime.MinValue && (DateTime.UtcNow - refreshQueuedUtc).TotalSeconds >= 6)
        {
            refreshQueued = false;
            refreshQueuedUtc = DateTime.MinValue;
            ModLog.Debug("[Reise & Plätze] Refresh verdrängt – automatischer Neuversuch.");
        }
        // After Initialize, lastRefreshUtc is MinValue, so the elapsed time is huge and a refresh
        // is queued on the first Update; after that, a success moves the interval from 3 to 60
        // seconds.
        double refreshAfterSeconds = hasSuccessfulRefresh ? 60 : 3;
        if (!refreshQueued && (DateTime.UtcNow - lastRefreshUtc).TotalSeconds >= refreshAfterSeconds) QueueRefresh(true);
        if (localDirty && DateTime.UtcNow >= nextLocalSaveUtc) FlushLocal();
    }

    /// <summary>
    /// If RefreshAsync throws, hasSuccessfulRefresh keeps its previous value, but the finally block
    /// still releases the queue flag so Update can retry.
    /// </summary>
    internal static void QueueRefresh(bool silent = false)
    {
        if (refreshQueued || !OnlineManager.IsConfigured) return;
        refreshQueued = true;
        refreshQueuedUtc = DateTime.UtcNow;
        OnlineManager.RunOnlineOperation(async () =>
        {
            try
            {
                await RefreshAsync();
                hasSuccessfulRefresh = true;
            }
            finally
            {
                refreshQueued = false;
                refreshQueuedUtc = DateTime.MinValue;
            }
        }, "Reise & Plätze werden geladen …", silent: silent);
    }

    /// <summary>
    /// All three requests and all deserialization finish before any shared state changes, so a
    /// failure at any step leaves the previous lists in place; a JSON null body becomes an empty
    /// list.
    /// </summary>
    private static async Task RefreshAsync()
    {
        // Only active places, ordered by start time and capped at 200 rows.
        string placeJson = await OnlineManager.RestAsync(HttpMethod.Get,
            "/rest/v1/fairground_places?select=id,name,city,description,starts_at,ends_at,build_from,dismantle_until,application_deadline,visitor_factor,ride_factor,gastro_factor,game_booth_factor,default_stand_fee,ride_stand_fee,gastro_stand_fee,game_booth_stand_fee,active&active=eq.true&order=starts_at.asc&limit=200");
        string slotJson = await OnlineManager.RestAsync(HttpMethod.Get,
            "/rest/v1/fairground_place_slots?select=place_id,asset_type,asset_key,capacity,stand_fee&limit=1000");
        string bookingJson = await OnlineManager.RestAsync(HttpMethod.Get,
            "/rest/v1/my_fairground_bookings?select=*&order=starts_at.asc&limit=200");

        var loadedPlaces = System.Text.Json.JsonSerializer.Deserialize<List<Place>>(placeJson, JsonOptions) ?? new();
        var loadedSlots = System.Text.Json.JsonSerializer.Deserialize<List<PlaceSlot>>(slotJson, JsonOptions) ?? new();
        var loadedBookings = System.Text.Json.JsonSerializer.Deserialize<List<Booking>>(bookingJson, JsonOptions) ?? new();
        // The three lists and the timestamp are swapped together under the lock, so readers never
        // see places from one refresh mixed with bookings from another.
        lock (Sync)
        {
            places = loadedPlaces; placeSlots = loadedSlots; bookings = loadedBookings;
            lastRefreshUtc = DateTime.UtcNow;
            status = $"{places.Count} Plätze · {bookings.Count} automatische Entscheidungen";
        }
        // Runs outside the lock on the freshly loaded bookings, so stand fees are charged on every
        // successful refresh.
        ProcessNewStandFees(loadedBookings);
    }

    // Fahrgeschäfte kommen aus dem Besitz-Register, Gastro/Spielbuden aus
    // ihren eigenen Registern.
    internal static IReadOnlyList<AssetOption> GetOwnedAssets()
    {
        // Ride ids are normalized from the ride name, so they match AssetIdForRide; gastro stands
        // and booths keep their registry ids.
        var assets = new List<AssetOption>();
        foreach (string ride in RideOwnershipManager.GetOwnedRideNames())
            assets.Add(new AssetOption { Type = "ride", Id = NormalizeId(ride), Name = ride });
        foreach (var stand in FoodStandRegistry.GetAll().Where(x => x.Owned))
            assets.Add(new AssetOption { Type = "gastro", Id = stand.Id, Name = stand.ObjectName });
        foreach (var booth in GameBoothManager.GetAll().Where(x => x.Owned))
            assets.Add(new AssetOption { Type = "game_booth", Id = booth.Id, Name = booth.Name });
        return assets;
    }

    /// <summary>
    /// Slots are matched by the normalized asset name, not by asset.Id, so "Wilde Maus" looks for
    /// the key "wilde_maus"; a slot fee wins over the place fee, and negative fees become 0.
    /// </summary>
    internal static decimal GetStandPrice(Place? place, AssetOption? asset)
    {
        if (place == null || asset == null) return 0m;
        string key = NormalizeId(asset.Name);
        PlaceSlot? slot;
        lock (Sync) slot = placeSlots.FirstOrDefault(x => x.PlaceId == place.Id && string.Equals(x.AssetType, asset.Type, StringComparison.OrdinalIgnoreCase) && string.Equals(x.AssetKey, key, StringComparison.OrdinalIgnoreCase));
        if (slot?.StandFee is decimal slotFee) return Math.Max(0m, slotFee);
        // An unrecognized asset type is priced at 0.
        return Math.Max(0m, asset.Type switch { "ride" => place.RideStandFee, "gastro" => place.GastroStandFee, "game_booth" => place.GameBoothStandFee, _ => 0m });
    }

    /// <summary>
    /// Negative fees are shown as 0, and N0 rounds to whole euros using the current culture's
    /// number format.
    /// </summary>
    internal static string StandPriceSummary(Place? place)
    {
        if (place == null) return "Standpreise unbekannt";
        decimal ride = Math.Max(0m, place.RideStandFee);
        decimal gastro = Math.Max(0m, place.GastroStandFee);
        decimal booth = Math.Max(0m, place.GameBoothStandFee);
        return $"Standpreise: Fahrgeschäft {ride:N0} € · Gastro {gastro:N0} € · Spielbude {booth:N0} €";
    }

    /// <summary>
    /// Checks the place and the deadline against cached data first, then posts the application and
    /// reloads everything, because the server decides acceptance and the result can only be read
    /// back from the refreshed bookings.
    /// </summary>
    internal static void Apply(long placeId, AssetOption? asset)
    {
        if (asset == null || placeId <= 0) return;
        var place = Places.FirstOrDefault(x => x.Id == placeId);
        if (place == null) { JalsaVel.UI.Hud.ShowMessage("Platz nicht gefunden.", 4f); return; }
        if (!place.ApplicationsOpen) { JalsaVel.UI.Hud.ShowMessage("Bewerbungsfrist ist beendet.", 5f); return; }
        OnlineManager.RunOnlineOperation(async () =>
        {
            await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/apply_for_fairground_place", new { p_place_id = placeId, p_asset_type = asset.Type, p_asset_id = asset.Id, p_asset_name = asset.Name });
            await RefreshAsync();

            // Matches the decision by place, type and asset id, ignoring case; if several rows
            // match, the earliest by starts_at is used because the bookings arrive in that order.
            var decision = Bookings.FirstOrDefault(b => b.PlaceId == placeId
                && string.Equals(b.AssetType, asset.Type, StringComparison.OrdinalIgnoreCase)
                && string.Equals(b.AssetId, asset.Id, StringComparison.OrdinalIgnoreCase));
            if (decision != null && decision.IsAccepted)
            {
                lock (Sync) status = "Automatisch zugelassen: " + asset.Name + " → " + place.Name;
                JalsaVel.UI.Hud.ShowMessage("✅ Automatisch zugelassen: " + asset.Name, 6f);
            }
            else if (decision != null && string.Equals(decision.Status, "rejected", StringComparison.OrdinalIgnoreCase))
            {
                // A rejection with an empty note is reported as a full quota.
                string reason = CleanDecisionReason(decision.AdminNote, "Kontingent voll.");
                lock (Sync) status = "Automatisch abgelehnt: " + asset.Name + " → " + place.Name + " · " + reason;
                JalsaVel.UI.Hud.ShowMessage("❌ Automatisch abgelehnt: " + reason, 7f);
            }
            else
            {
                // Also reached for statuses other than accepted or rejected, not only when no
                // booking row was found.
                lock (Sync) status = "Automatische Entscheidung konnte nicht gelesen werden: " + asset.Name + " → " + place.Name;
                JalsaVel.UI.Hud.ShowMessage("Entscheidung konnte nicht geladen werden. Bitte Reise & Plätze aktualisieren.", 6f);
            }
        }, "Bewerbung wird gesendet …", silent: false);
    }

    /// <summary>
    /// An empty note falls back to a generic "no space" text only for rejections; any other status
    /// with an empty note yields "".
    /// </summary>
    internal static string DecisionReason(Booking? booking)
    {
        if (booking == null) return "";
        return CleanDecisionReason(booking.AdminNote, string.Equals(booking.Status, "rejected", StringComparison.OrdinalIgnoreCase) ? "Kein Platz verfügbar." : "");
    }

    /// <summary>
    /// Removes one leading decision prefix, ignoring case, so "Automatisch abgelehnt: Kontingent
    /// voll" becomes "Kontingent voll"; a note that is empty or only a prefix returns the fallback.
    /// </summary>
    private static string CleanDecisionReason(string? value, string fallback)
    {
        string cleaned = (value ?? "").Trim();
        if (cleaned.StartsWith("Automatisch zugelassen:", StringComparison.OrdinalIgnoreCase))
            cleaned = cleaned.Substring("Automatisch zugelassen:".Length).Trim();
        else if (cleaned.StartsWith("Automatisch abgelehnt:", StringComparison.OrdinalIgnoreCase))
            cleaned = cleaned.Substring("Automatisch abgelehnt:".Length).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned;
    }

    /// <summary>
    /// Only bookings that are accepted and inside their time window count, and a blank asset id is
    /// never booked.
    /// </summary>
    internal static bool IsBooked(string assetType, string assetId)
    {
        if (string.IsNullOrWhiteSpace(assetId)) return false;
        return Bookings.Any(b => b.IsRunning && string.Equals(b.AssetType, assetType, StringComparison.OrdinalIgnoreCase) && string.Equals(b.AssetId, assetId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Multiplies the clamped visitor factor by the clamped type factor; for example, visitor 1.5
    /// and ride 2.5 give 3.75, and visitor 5 with ride 1 gives 3.0.
    /// </summary>
    internal static decimal RevenueMultiplier(string assetType, string assetId)
    {
        var booking = Bookings.FirstOrDefault(x => x.IsRunning && string.Equals(x.AssetType, assetType, StringComparison.OrdinalIgnoreCase) && string.Equals(x.AssetId, assetId, StringComparison.OrdinalIgnoreCase));
        if (booking == null) return 1m;
        // The type factor is chosen by the exact type string; any other string uses 1.
        decimal assetFactor = assetType switch { "ride" => booking.RideFactor, "gastro" => booking.GastroFactor, "game_booth" => booking.GameBoothFactor, _ => 1m };
        return ClampFactor(booking.VisitorFactor) * ClampFactor(assetFactor);
    }

    /// <summary>
    /// Falls back to "Freies Spiel" when the asset has no running booking.
    /// </summary>
    internal static string GetBookingLabel(string assetType, string assetId)
    {
        var booking = Bookings.FirstOrDefault(x => x.IsRunning && string.Equals(x.AssetType, assetType, StringComparison.OrdinalIgnoreCase) && string.Equals(x.AssetId, assetId, StringComparison.OrdinalIgnoreCase));
        return booking == null ? "Freies Spiel" : booking.PlaceName + " · " + booking.City;
    }

    /// <summary>
    /// Non-positive values become 1, then the result is limited to 0.10..3.0; for example, -2 → 1,
    /// 0.05 → 0.10 and 4 → 3.0.
    /// </summary>
    private static decimal ClampFactor(decimal value)
        => Math.Max(0.10m, Math.Min(3.0m, value <= 0 ? 1m : value));

    /// <summary>
    /// Charges only the part of each accepted fee not yet recorded as paid, so repeated refreshes
    /// never charge twice. For example, a fee of 500 with 200 already paid requests 300; if 120 is
    /// actually deducted, 320 is stored and the remaining 180 is requested on the next refresh.
    /// </summary>
    private static void ProcessNewStandFees(IEnumerable<Booking> loadedBookings)
    {
        bool changed = false;
        var accepted = loadedBookings.Where(x => x.IsAccepted && x.StandFee > 0).ToArray();
        foreach (var booking in accepted)
        {
            localState.PaidFeeByBooking.TryGetValue(booking.Id, out decimal alreadyPaid);
            alreadyPaid = Math.Max(0m, alreadyPaid);
            decimal requestedFee = Math.Max(0m, booking.StandFee - alreadyPaid);

            // Differences of half a cent or less count as settled; the file is only marked changed
            // when the id is newly added.
            if (requestedFee <= 0.005m)
            {
                if (localState.ChargedBookingIds.Add(booking.Id)) changed = true;
                continue;
            }

            // Clearing the settled mark here covers a booking whose server fee rose above the
            // amount already paid.
            localState.ChargedBookingIds.Remove(booking.Id);
            // ChargeBusinessCost gibt nur den tatsächlich bezahlten Betrag zurück.
            decimal charged = MoneyManager.ChargeBusinessCost(requestedFee, "Standgeld " + booking.PlaceName + " · " + booking.AssetName);
            // Nothing was deducted, so no state changes and the same amount is requested again on
            // the next refresh.
            if (charged <= 0m) continue;

            // Capped at StandFee so the stored amount never exceeds the fee, even if more was
            // deducted than requested.
            decimal paidTotal = Math.Min(booking.StandFee, alreadyPaid + charged);
            localState.PaidFeeByBooking[booking.Id] = paidTotal;
            changed = true;

            decimal remaining = Math.Max(0m, booking.StandFee - paidTotal);
            if (remaining <= 0.005m)
            {
                localState.ChargedBookingIds.Add(booking.Id);
                JalsaVel.UI.Hud.ShowMessage($"Standgeld vollständig bezahlt: {paidTotal:N2} € · {booking.PlaceName}", 5f);
            }
            else
            {
                // Wichtig: Diese Buchung bleibt offen. Wenn später wieder Firmenguthaben
                // vorhanden ist, zieht der nächste Refresh automatisch den Rest ein.
                JalsaVel.UI.Hud.ShowMessage($"Standgeld teilweise bezahlt: {paidTotal:N2} / {booking.StandFee:N2} € · offen {remaining:N2} €", 7f);
            }
        }
        // Saves at once rather than on a delay, because money has already been deducted.
        if (changed) SaveLocal();
    }

    /// <summary>
    /// Revenue is attributed only to a running booking of that asset; non-positive amounts and
    /// unbooked assets are ignored, and the save is delayed.
    /// </summary>
    internal static void RecordRevenue(string assetType, string assetId, decimal amount)
    {
        if (amount <= 0m) return;
        var booking = Bookings.FirstOrDefault(x => x.IsRunning && string.Equals(x.AssetType, assetType, StringComparison.OrdinalIgnoreCase) && string.Equals(x.AssetId, assetId, StringComparison.OrdinalIgnoreCase));
        if (booking == null) return;
        localState.RevenueByBooking.TryGetValue(booking.Id, out decimal total);
        localState.RevenueByBooking[booking.Id] = total + amount;
        MarkLocalDirty();
    }

    internal static decimal RevenueForBooking(long bookingId)
        => localState.RevenueByBooking.TryGetValue(bookingId, out decimal total) ? Math.Max(0m, total) : 0m;

    // „Bezahlt“ bedeutet hier ausschließlich den tatsächlich abgezogenen Teilbetrag.
    internal static decimal PaidFeeForBooking(long bookingId)
        => localState.PaidFeeByBooking.TryGetValue(bookingId, out decimal paid) ? Math.Max(0m, paid) : 0m;

    /// <summary>
    /// Returns 0 for an id that is not in the current bookings list.
    /// </summary>
    internal static decimal StandFeeRemainingForBooking(long bookingId)
    {
        var booking = Bookings.FirstOrDefault(x => x.Id == bookingId);
        return booking == null ? 0m : Math.Max(0m, booking.StandFee - PaidFeeForBooking(bookingId));
    }

    // Anzeige: negativer Wert bedeutet noch Standgeld offen, positiver Rest bedeutet Reserve.
    internal static decimal PlaceBalanceForBooking(long bookingId)
        => RevenueForBooking(bookingId) - PaidFeeForBooking(bookingId);

    // Kompatibilitätsname für vorhandenen alten Anzeigecode.
    internal static decimal ProfitForBooking(long bookingId)
        => PlaceBalanceForBooking(bookingId);

    /// <summary>
    /// Moves the save time forward only when it has already passed, so steady revenue cannot keep
    /// postponing the save; the first mark at time t saves at about t+3 seconds.
    /// </summary>
    private static void MarkLocalDirty()
    {
        localDirty = true;
        if (nextLocalSaveUtc <= DateTime.UtcNow) nextLocalSaveUtc = DateTime.UtcNow.AddSeconds(3);
    }

    /// <summary>
    /// Also pushes the next allowed save 3 seconds ahead, which spaces out the saves triggered by
    /// later MarkLocalDirty calls.
    /// </summary>
    private static void FlushLocal()
    {
        JsonFile.Save(ModPaths.TravelPlacesFile, localState);
        localDirty = false;
        nextLocalSaveUtc = DateTime.UtcNow.AddSeconds(3);
    }

    /// <summary>
    /// Immediate save used after fee payments, bypassing the delay.
    /// </summary>
    private static void SaveLocal() => FlushLocal();

    /// <summary>
    /// Lets callers build ride ids the same way GetOwnedAssets does, so booking lookups match.
    /// </summary>
    internal static string AssetIdForRide(string value) => NormalizeId(value);
    /// <summary>
    /// Lowercases the text, turns every non-letter, non-digit into '_' and trims outer underscores;
    /// for example, "Wilde Maus!" → "wilde_maus", and null → "".
    /// </summary>
    private static string NormalizeId(string value) => new string((value ?? "").Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
}
