/*
 * Tracks which fairground rides the player owns and allows the operator seat of a ride only when
 * that ride is operational. After the target scene loads and a startup delay passes, Update scans
 * the scene several times for purchase anchors such as operator seats, cash boxes and rights
 * controllers. RidePriceCatalog resolves each anchor to a ride name and a price, and Rides keeps
 * the highest-priority anchor per ride until the next scene change. Ownership is kept separately
 * in Owned: Initialize loads it from a JSON file and Save writes it back after each change, so it
 * outlasts scene reloads while the ride cache does not. Purchases, sales and auctions change Owned
 * and then tell the lock, income, cost, inspection and construction managers to refresh or drop
 * their state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using JalsaVel.Patches;
using JalsaVel.UI;

namespace JalsaVel.Core;

/// <summary>
/// All state is static and shared by every caller. OnSceneLoaded must run before Update, because
/// until it sets sceneActive and the timers, Update returns at once.
/// </summary>
internal static class RideOwnershipManager
{
    private const string Prefix = "[RideOwnership]";
    private const string TargetScene = "Altwalder_Kirmes 2";
    private const float StartupDelay = 4f;
    private const float RetryScanInterval = 4f;
    /// <summary>
    /// With a 4 s startup delay and a 4 s retry interval, scans run about 4, 8, 12 and 16 s after
    /// the scene loads, then stop even if fewer rides were found.
    /// </summary>
    private const int MaximumScanAttempts = 4;
    private const float PlayerSearchInterval = 1f;
    private const float PurchaseRange = 8f;
    /// <summary>
    /// Computed once when the type initializes. Update ends scanning early once the cache holds at
    /// least this many rides.
    /// </summary>
    private static readonly int SupportedRideCount = RidePriceCatalog.GetSupportedRides().Count;
    private static readonly decimal DefaultPrice = 25000m;
    /// <summary>
    /// Keyed case-insensitively by catalog ride name. Holds only rides detected in the current
    /// scene and is cleared on every scene load.
    /// </summary>
    private static readonly Dictionary<string, RideEntry> Rides = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Persisted ownership flags. A sold ride keeps its key with the value false, so counts and
    /// name lists must filter on the value.
    /// </summary>
    private static readonly Dictionary<string, bool> Owned = new(StringComparer.OrdinalIgnoreCase);
    private static bool sceneActive;
    private static float activateAt;
    private static float nextScan;
    private static int scanAttempts;
    private static bool scanCompleted;
    private static float nextPlayerSearch;
    private static Transform player;
    /// <summary>
    /// Latches a rejection so the seat reject and HUD message fire once per entry instead of every
    /// frame. It is cleared when the player leaves an operator seat or the ride becomes
    /// operational.
    /// </summary>
    private static bool entryBlocked;

    internal static int DetectedRideCount => Rides.Count;
    internal static int OwnedRideCount => Owned.Count(pair => pair.Value);
    /// <summary>
    /// Sums catalog prices, not market prices, and only over rides detected in the current scene.
    /// An owned ride that was not found in the scene adds nothing.
    /// </summary>
    internal static decimal OwnedRideValue => Rides.Values.Where(ride => IsOwned(ride.Name)).Sum(ride => ride.Price);
    internal static decimal DetectedRideValue => Rides.Values.Sum(ride => ride.Price);
    internal static bool SceneActive => sceneActive;

    internal static IReadOnlyList<string> GetOwnedRideNames()
    {
        // Built from Owned rather than Rides, so it also lists owned rides that the current scene
        // did not detect.
        return Owned.Where(pair => pair.Value)
            .Select(pair => pair.Key)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A detected ride uses its cached catalog price as the market baseline. Any other name falls
    /// back to a catalog lookup by name with DefaultPrice (25000) as the default. In both cases
    /// RideMarketManager gives the final price. The whitespace check also keeps a null key out of
    /// TryGetValue, which would throw.
    /// </summary>
    internal static decimal GetPurchasePrice(string rideName)
    {
        if (!string.IsNullOrWhiteSpace(rideName) && Rides.TryGetValue(rideName, out RideEntry ride))
            return RideMarketManager.GetCurrentPrice(ride.Name, ride.Price);

        decimal baseline = RidePriceCatalog.GetPrice(rideName, rideName, DefaultPrice);
        return RideMarketManager.GetCurrentPrice(rideName, baseline);
    }

    internal static bool TryGetRideRoot(string rideName, out Transform root)
    {
        // Fails when the ride is unknown or has no anchor transform yet, leaving root null.
        root = null;
        if (string.IsNullOrWhiteSpace(rideName) || !Rides.TryGetValue(rideName, out RideEntry ride) || ride.OperatorSeat == null)
            return false;

        // Climbs from the anchor to the ancestor whose parent is named "---Ride---". For
        // ---Ride---/Riesenrad/x/Geldkassette the result is the Riesenrad transform.
        for (Transform current = ride.OperatorSeat; current != null; current = current.parent)
        {
            if (current.parent != null && string.Equals(current.parent.name, "---Ride---", StringComparison.OrdinalIgnoreCase))
            {
                root = current;
                return true;
            }
        }

        // Falls back to the hierarchy root when no "---Ride---" container lies above the anchor.
        root = ride.OperatorSeat.root;
        return root != null;
    }

    internal static IReadOnlyList<RideView> GetRideViews()
    {
        // Produces a name-sorted snapshot for the UI. It carries both the catalog price and the
        // current market price so a view can show both.
        return Rides.Values.OrderBy(ride => ride.Name, StringComparer.OrdinalIgnoreCase)
            .Select(ride => new RideView
            {
                Name = ride.Name,
                StandardPrice = ride.Price,
                Price = RideMarketManager.GetCurrentPrice(ride.Name, ride.Price),
                Owned = IsOwned(ride.Name)
            })
            .ToList();
    }

    internal static void Initialize()
    {
        // Must run before any ownership query, since Owned stays empty until the file is loaded.
        Load();
        ModLog.Debug($"{Prefix} v15 bereit: Kauf und Übersicht im zentralen Menü (STRG+Q); keine Ride_Login-/Ride_Rights_Manager-Hooks.");
    }

    internal static void OnSceneLoaded(string sceneName)
    {
        // Every scene load resets the scan state and empties the ride cache, including non-target
        // scenes, where sceneActive turns false and Update stays idle.
        sceneActive = string.Equals(sceneName, TargetScene, StringComparison.Ordinal);
        activateAt = Time.unscaledTime + StartupDelay;
        nextScan = activateAt;
        scanAttempts = 0;
        scanCompleted = false;
        nextPlayerSearch = 0f;
        player = null;
        entryBlocked = false;
        // Owned is left alone here, so ownership survives scene changes while anchors are
        // rediscovered.
        Rides.Clear();

        if (sceneActive)
            ModLog.Debug($"{Prefix} Kirmes-Szene erkannt. Operatorplätze werden in {StartupDelay:0} Sekunden gesucht.");
    }

    internal static void Update()
    {
        if (!sceneActive || Time.unscaledTime < activateAt)
            return;

        // Runs each frame but is throttled inside FindPlayer, so the scene is searched at most
        // once per second until a player is found.
        FindPlayer();

        if (!scanCompleted && Time.unscaledTime >= nextScan)
        {
            scanAttempts++;
            int added = ScanOperatorSeats();
            // For example, if 12 rides are supported and 9 are found on attempt 1, the next scan
            // is scheduled 4 s later. After attempt 4, scanning stops however many were found.
            if (Rides.Count >= SupportedRideCount || scanAttempts >= MaximumScanAttempts)
            {
                scanCompleted = true;
                ModLog.Debug($"{Prefix} Operatorplatz-Scan beendet: Versuche={scanAttempts}, erkannt={Rides.Count}/{SupportedRideCount}, neu={added}. Cache bleibt bis zum Szenenwechsel aktiv.");
            }
            else
            {
                nextScan = Time.unscaledTime + RetryScanInterval;
                ModLog.Warning($"{Prefix} Erst {Rides.Count}/{SupportedRideCount} Fahrgeschäften erkannt. Wiederholung {scanAttempts + 1}/{MaximumScanAttempts} in {RetryScanInterval:0} Sekunden.");
            }
        }

        // Runs every active frame, even while scans are still pending, using whatever rides have
        // been cached so far.
        BlockUnownedOperatorEntry();
    }

    internal static void Save()
    {
        // Writes a copy of Owned, including false entries for sold rides.
        JsonFile.Save(ModPaths.RideOwnershipFile, new OwnershipSave { OwnedRides = new Dictionary<string, bool>(Owned, StringComparer.OrdinalIgnoreCase) });
    }

    internal static void ResetOwnership()
    {
        // Clears all flags and saves at once, so the empty ownership set also replaces the file.
        Owned.Clear();
        entryBlocked = false;
        Save();
        RideControlLockManager.RefreshNow();
        RideLoginLockManager.RefreshNow();
        ModLog.Debug("[RideOwnership] Alle Besitzrechte wurden zurückgesetzt.");
    }

    internal static bool IsOwned(string rideName)
    {
        return !string.IsNullOrWhiteSpace(rideName) && Owned.TryGetValue(rideName, out bool value) && value;
    }

    private static void Load()
    {
        // LoadOrCreate supplies an empty save when there is no file. A null dictionary from the
        // file leaves Owned empty.
        OwnershipSave save = JsonFile.LoadOrCreate(ModPaths.RideOwnershipFile, () => new OwnershipSave());
        Owned.Clear();
        if (save.OwnedRides == null) return;
        foreach (KeyValuePair<string, bool> entry in save.OwnedRides)
        {
            // Maps each stored key to its catalog display name, so keys written under another
            // spelling land on the same entry. If two keys map to the same name, the one
            // enumerated later wins.
            string displayName = RidePriceCatalog.GetDisplayName(entry.Key, entry.Key);
            if (!string.IsNullOrWhiteSpace(displayName))
                Owned[displayName] = entry.Value;
        }
    }

    internal static bool TryGetNearestRide(out string name, out decimal price, out bool owned, out float distance)
    {
        RideEntry ride = FindNearestRide();
        // On a miss the outputs are an empty name, a price of zero, not owned and a distance of
        // float.MaxValue.
        if (ride == null)
        {
            name = string.Empty;
            price = 0m;
            owned = false;
            distance = float.MaxValue;
            return false;
        }
        name = ride.Name;
        price = RideMarketManager.GetCurrentPrice(ride.Name, ride.Price);
        owned = IsOwned(ride.Name);
        distance = DistanceToPlayer(ride.OperatorSeat);
        return true;
    }

    internal static decimal GetSalePrice(string rideName)
    {
        // Unowned rides sell for nothing, so callers must ask before ownership is cleared.
        if (!IsOwned(rideName))
            return 0m;

        decimal purchasePrice = GetPurchasePrice(rideName);
        RideOperatingCostManager.GetCondition(rideName);
        // Half the current market purchase price, rounded to cents with midpoints away from zero.
        // For example, 25000 gives 12500.00 and 33333.33 gives 16666.67 (16666.665 rounded up).
        return Math.Round(purchasePrice * 0.50m, 2, MidpointRounding.AwayFromZero);
    }

    internal static bool TrySell(string rideName)
    {
        if (string.IsNullOrWhiteSpace(rideName) || !IsOwned(rideName))
            return false;
        // A sale is refused while the ride's takings still hold cash.
        if (RideIncomeManager.GetView(rideName).Takings.Cash > 0m) { Hud.ShowMessage("Vor dem Verkauf erst die Kasse leeren.", 4f); return false; }

        // The price must be read before Owned flips to false, because GetSalePrice returns 0 for
        // unowned rides.
        decimal salePrice = GetSalePrice(rideName);
        // The key is kept with the value false rather than removed, matching how Save persists
        // sold rides.
        Owned[rideName] = false;
        Save();
        RideOperatingCostManager.RemoveRideState(rideName);
        RideIncomeManager.RemoveRideState(rideName);
        RideInspectionManager.ClearRideState(rideName);
        ConstructionManager.Remove(rideName);
        RideControlLockManager.RefreshNow();
        RideLoginLockManager.RefreshNow();
        RideOperatorRuntimeLockManager.RefreshNow();
        // The HUD, log and newspaper use the amount AddMoney reports as credited, which can differ
        // from salePrice.
        decimal actualSalePrice = MoneyManager.AddMoney(salePrice, "Verkauf Fahrgeschäft", rideName, "TrySell");
        Hud.ShowMessage($"{rideName} verkauft: +{actualSalePrice:0.00} €", 5f);
        ModLog.Debug($"{Prefix} Verkauft: {rideName} für {actualSalePrice:0.00} €");
        OnlineManager.PublishNewspaperEvent("ride_sold", "🎡 " + rideName + " wechselt den Besitzer", OnlineManager.ParkName + " hat " + rideName + " für " + actualSalePrice.ToString("0.00") + " € direkt verkauft.", rideName, actualSalePrice, null);
        return true;
    }

    /// <summary>
    /// Sets ownership without moving money and without the takings check. The ride does not have to
    /// be detected in the scene.
    /// </summary>
    internal static bool SetAuctionOwnership(string rideName, bool owned)
    {
        if (string.IsNullOrWhiteSpace(rideName)) return false;
        // The name is canonicalized first, so the flag and the cleanup use the same key that Load
        // would produce.
        string canonical = RidePriceCatalog.GetDisplayName(rideName, rideName);
        Owned[canonical] = owned;
        Save();
        if (!owned)
        {
            RideOperatingCostManager.RemoveRideState(canonical);
            RideIncomeManager.RemoveRideState(canonical);
            RideInspectionManager.ClearRideState(canonical);
            ConstructionManager.Remove(canonical);
        }
        RideControlLockManager.RefreshNow();
        RideLoginLockManager.RefreshNow();
        RideOperatorRuntimeLockManager.RefreshNow();
        return true;
    }

    internal static bool PurchaseNearestRide()
    {
        // The ownership limit is checked before anything else, so a player at the limit gets that
        // message even when no ride is nearby.
        if (OwnedRideCount >= OnlineManager.RideOwnershipLimit) { Hud.ShowMessage($"Fahrgeschäftslimit erreicht ({OnlineManager.RideOwnershipLimit}). Genehmigung im Wirtschaftsamt erforderlich.", 5f); return false; }
        RideEntry ride = FindNearestRide();
        if (ride == null)
        {
            Hud.ShowMessage($"Kein Fahrgeschäft im Umkreis von {PurchaseRange:0} m gefunden", 3.5f);
            return false;
        }
        if (IsOwned(ride.Name))
        {
            Hud.ShowMessage(ride.Name + " gehört dir bereits", 3f);
            return false;
        }
        // Charges the current market price, not the catalog price, and sets ownership only after
        // TryPay succeeds, so a failed payment changes nothing.
        decimal purchasePrice = RideMarketManager.GetCurrentPrice(ride.Name, ride.Price);
        if (!MoneyManager.TryPay(purchasePrice, "Kauf " + ride.Name)) return false;
        Owned[ride.Name] = true;
        Save();
        // Construction gets the price actually paid. The HUD text depends on whether construction
        // times are enabled.
        ConstructionManager.StartConstruction(ride.Name, purchasePrice);
        RideControlLockManager.RefreshNow();
        RideLoginLockManager.RefreshNow();
        RideOperatorRuntimeLockManager.RefreshNow();
        Hud.ShowMessage(ModSettings.Current.EnableConstructionTimes ? ride.Name + " gekauft – Bauauftrag gestartet" : ride.Name + " gekauft – Bedienung freigeschaltet", 5f);
        ModLog.Debug($"{Prefix} Gekauft: {ride.Name} für {purchasePrice:0.00} € (Tagesmarkt)");
        OnlineManager.PublishNewspaperEvent("ride_purchased", "🎉 Neues Fahrgeschäft bei " + OnlineManager.ParkName, OnlineManager.PlayerName + " hat " + ride.Name + " für " + purchasePrice.ToString("0.00") + " € gekauft.", ride.Name, purchasePrice, 100m);
        return true;
    }

    /// <summary>
    /// The checks run in order of precedence: not in an operator seat, unresolved name or
    /// operational ride (both clear the latch), then under construction, then closed by inspection,
    /// then owned but not operational, then not owned. Each blocking branch rejects the seat only
    /// once while entryBlocked stays set.
    /// </summary>
    private static void BlockUnownedOperatorEntry()
    {
        if (player == null)
            return;
        if (!IsOperatorSeatContext(player.parent))
        {
            entryBlocked = false;
            return;
        }

        // The path is only used in the warning log for the unowned case.
        string path = BuildPath(player);
        string rideName = RideLoginLockManager.ResolveName(player.parent);

        if (rideName == null || RideIncomeManager.IsOperational(rideName))
        {
            entryBlocked = false;
            return;
        }

        if (ConstructionManager.IsUnderConstruction(rideName))
        {
            if (!entryBlocked)
            {
                entryBlocked = true;
                TimeSpan remaining = ConstructionManager.Remaining(rideName);
                RidePayPatch.RejectCurrentSeat(rideName + " befindet sich noch im Bau");
                Hud.ShowMessage($"{rideName}: Baustelle · noch {remaining.Minutes:00}:{remaining.Seconds:00}", 5f);
            }
            return;
        }

        if (RideInspectionManager.IsClosed(rideName))
        {
            if (!entryBlocked) { entryBlocked = true; RidePayPatch.RejectCurrentSeat(rideName + " ist durch den TÜV stillgelegt"); Hud.ShowMessage(rideName + " ist geschlossen (TÜV)", 5f); }
            return;
        }

        // The ride is owned but not operational, and not under construction or closed, so the seat
        // is rejected with a defect reason and no HUD message.
        if (IsOwned(rideName))
        {
            if (!entryBlocked)
            {
                entryBlocked = true;
                RidePayPatch.RejectCurrentSeat(rideName + " ist defekt");
            }
            return;
        }

        if (!entryBlocked)
        {
            entryBlocked = true;
            RidePayPatch.RejectCurrentSeat(rideName + " wurde noch nicht gekauft");
            Hud.ShowMessage(rideName + " gehört dir noch nicht – STRG+Q zum Kaufen", 5f);
            ModLog.Warning($"{Prefix} Operator-Einstieg blockiert: {rideName} | Pfad={path}");
        }
    }

    /// <summary>
    /// The search starts from PurchaseRange, so only anchors within 8 m qualify. With &lt;=, a tie
    /// goes to the ride enumerated later.
    /// </summary>
    private static RideEntry FindNearestRide()
    {
        if (player == null || Rides.Count == 0)
            return null;
        RideEntry closestRide = null;
        float shortestDistance = PurchaseRange;
        foreach (RideEntry ride in Rides.Values)
        {
            if (ride.OperatorSeat == null)
                continue;
            float distance = Vector3.Distance(player.position, ride.OperatorSeat.position);
            if (distance <= shortestDistance)
            {
                closestRide = ride;
                shortestDistance = distance;
            }
        }
        return closestRide;
    }

    private static int ScanOperatorSeats()
    {
        int added = 0;
        try
        {
            // The true argument also returns transforms on inactive objects, so anchors under
            // disabled parts of a ride are found.
            Transform[] transforms = UnityEngine.Object.FindObjectsOfType<Transform>(true);
            foreach (Transform transform in transforms)
            {
                if (transform == null)
                    continue;
                string objectName = transform.name;
                // A cheap name filter that skips most transforms before building a path. The
                // "Seat_Pos" substring also covers names such as "Seat_Pos_Operator" and "Seat_Pos
                // Operator".
                bool relevantPurchaseAnchor =
                    objectName.IndexOf("Seat_Pos", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    objectName.IndexOf("Geldkassette", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    objectName.IndexOf("Rights_Controller", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    objectName == "Cashier_Point" ||
                    objectName == "DJ_Seating" ||
                    objectName == "LJ_Seating";
                if (!relevantPurchaseAnchor)
                    continue;

                string path = BuildPath(transform);
                // An anchor counts only if it has a priority rule and its path resolves to a
                // catalog ride, which also supplies the price.
                if (!TryGetPurchaseAnchorPriority(transform.name, path, out int priority) || !RidePriceCatalog.TryResolve(path, out string rideName, out decimal price))
                    continue;

                if (Rides.TryGetValue(rideName, out RideEntry existing))
                {
                    // An anchor replaces the cached one only with a strictly higher priority. On
                    // equal priority the first one found is kept.
                    if (priority > existing.AnchorPriority)
                    {
                        existing.OperatorSeat = transform;
                        existing.Path = path;
                        existing.AnchorPriority = priority;
                        ModLog.Debug($"{Prefix} Kaufanker verbessert: {rideName} | Priorität={priority} | {path}");
                    }
                    continue;
                }

                Rides[rideName] = new RideEntry
                {
                    Name = rideName,
                    OperatorSeat = transform,
                    Path = path,
                    Price = price,
                    AnchorPriority = priority
                };
                added++;
                ModLog.Debug($"{Prefix} Fahrgeschäft erkannt: {rideName} | Kaufanker={transform.name} | Kaufpreis={price:0.00} € | {path}");
            }
        }
        catch (Exception ex)
        {
            ModLog.Warning(Prefix + " Kaufanker-Suche fehlgeschlagen: " + ex.GetBaseException().Message);
        }

        // The HUD message appears only when a pass finds new rides, not when it only upgrades
        // anchors.
        if (added > 0)
            Hud.ShowMessage($"{Rides.Count} Fahrgeschäfte erkannt – STRG+Q öffnet den Manager", 4f);

        return added;
    }

    /// <summary>
    /// Rules are checked top to bottom and the first match wins, so rules for specific rides (180)
    /// come before the generic "Seat_Pos_Operator" rule (100). For example, "Seat_Pos_Operator"
    /// under /Riesenrad/ gets 100, while the Geldkassette there gets 170 and replaces it during a
    /// scan. Null inputs are treated as empty, so nothing matches and the priority is 0.
    /// </summary>
    private static bool TryGetPurchaseAnchorPriority(string objectName, string path, out int priority)
    {
        string name = objectName ?? string.Empty;
        string fullPath = path ?? string.Empty;

        if (fullPath.IndexOf("/MusikExpress V2/", StringComparison.OrdinalIgnoreCase) >= 0 &&
            string.Equals(name, "Seat_Pos Operator", StringComparison.OrdinalIgnoreCase))
        {
            priority = 180;
            return true;
        }

        if (fullPath.IndexOf("/Teufeltanz/", StringComparison.OrdinalIgnoreCase) >= 0 &&
            fullPath.IndexOf("/chair_Operator/", StringComparison.OrdinalIgnoreCase) >= 0 &&
            string.Equals(name, "Seat_Pos", StringComparison.OrdinalIgnoreCase))
        {
            priority = 180;
            return true;
        }

        if (fullPath.IndexOf("/Spiegel_Carbinet/", StringComparison.OrdinalIgnoreCase) >= 0 &&
            string.Equals(name, "Geldkassette", StringComparison.OrdinalIgnoreCase))
        {
            priority = 180;
            return true;
        }

        if (string.Equals(name, "Seat_Pos_Operator", StringComparison.OrdinalIgnoreCase))
        {
            priority = 100;
            return true;
        }

        if (fullPath.IndexOf("/Riesenrad/", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            if (string.Equals(name, "Geldkassette", StringComparison.OrdinalIgnoreCase)) { priority = 170; return true; }
            if (string.Equals(name, "Rights_Controller", StringComparison.OrdinalIgnoreCase)) { priority = 160; return true; }
        }

        if (fullPath.IndexOf("---Stalls---/Stage/", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            if (string.Equals(name, "chair_Operator", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "DJ_Seating", StringComparison.OrdinalIgnoreCase))
            {
                priority = 170;
                return true;
            }
            if (string.Equals(name, "LJ_Seating", StringComparison.OrdinalIgnoreCase)) { priority = 160; return true; }
            if (name.IndexOf("Rights_Controller", StringComparison.OrdinalIgnoreCase) >= 0) { priority = 150; return true; }
        }

        if (fullPath.IndexOf("/Fun_House v1.1/", StringComparison.OrdinalIgnoreCase) >= 0 ||
            fullPath.IndexOf("Crazy_Manege", StringComparison.OrdinalIgnoreCase) >= 0 ||
            fullPath.IndexOf("Crazy Manege", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            if (string.Equals(name, "Geldkassette", StringComparison.OrdinalIgnoreCase)) { priority = 150; return true; }
            if (string.Equals(name, "Seat_Pos", StringComparison.OrdinalIgnoreCase) &&
                fullPath.IndexOf("chair_Operator", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                priority = 140;
                return true;
            }
            if (string.Equals(name, "Cashier_Point", StringComparison.OrdinalIgnoreCase)) { priority = 130; return true; }
        }

        if (fullPath.IndexOf("/Flipper/", StringComparison.OrdinalIgnoreCase) >= 0 ||
            fullPath.IndexOf("/Pinball/", StringComparison.OrdinalIgnoreCase) >= 0 ||
            fullPath.IndexOf("Pinball_Controller", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            if (string.Equals(name, "Geldkassette", StringComparison.OrdinalIgnoreCase)) { priority = 130; return true; }
            if (string.Equals(name, "Seat_Pos", StringComparison.OrdinalIgnoreCase)) { priority = 120; return true; }
        }

        priority = 0;
        return false;
    }

    private static decimal ResolvePurchasePrice(string rideName, string path)
    {
        return RidePriceCatalog.GetPrice(rideName, path, DefaultPrice);
    }

    private static void FindPlayer()
    {
        // Unity objects that have been destroyed compare equal to null, so a destroyed player
        // triggers a new search at the next interval.
        if (player != null || Time.unscaledTime < nextPlayerSearch)
            return;

        nextPlayerSearch = Time.unscaledTime + PlayerSearchInterval;
        // The player known to RidePayPatch is preferred. The name search below runs only when it
        // is null.
        player = RidePayPatch.LocalPlayer;
        if (player != null)
            return;

        try
        {
            GameObject[] objects = UnityEngine.Object.FindObjectsOfType<GameObject>();
            for (int i = 0; i < objects.Length; i++)
            {
                GameObject candidate = objects[i];
                if (candidate == null || !candidate.activeInHierarchy)
                    continue;

                string name = candidate.name ?? string.Empty;
                // Takes the first active GameObject whose name contains Human_Male or
                // Human_Female. The order of FindObjectsOfType decides which one that is when
                // several exist.
                if (name.IndexOf("Human_Male", StringComparison.OrdinalIgnoreCase) < 0 &&
                    name.IndexOf("Human_Female", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                player = candidate.transform;
                ModLog.Debug("[RideOwnership] Lokaler Spieler erkannt: " + BuildPath(player));
                break;
            }
        }
        catch
        {
        }
    }

    private static bool IsOperatorSeatContext(Transform parent)
    {
        // Checks the player's parent and at most nine ancestors above it, ten transforms in all. A
        // name with both "Operator" and "Seat", or exactly "DJ_Seating", counts as a seat. A
        // "Controller" counts only when its path contains /Riesenrad/.
        int depth = 0;
        for (Transform current = parent; current != null && depth < 10; current = current.parent, depth++)
        {
            string name = current.name ?? string.Empty;
            if (name.IndexOf("Seat_Pos_Operator", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (name.IndexOf("Operator", StringComparison.OrdinalIgnoreCase) >= 0 &&
                 name.IndexOf("Seat", StringComparison.OrdinalIgnoreCase) >= 0) ||
                string.Equals(name, "DJ_Seating", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (name.IndexOf("Controller", StringComparison.OrdinalIgnoreCase) >= 0 &&
                BuildPath(current).IndexOf("/Riesenrad/", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    private static float DistanceToPlayer(Transform target)
    {
        // A missing player or target gives float.MaxValue, which is never within PurchaseRange.
        if (player == null || target == null)
            return float.MaxValue;
        return Vector3.Distance(player.position, target.position);
    }

    private static string BuildPath(Transform transform)
    {
        if (transform == null)
            return "<null>";
        List<string> parts = new List<string>();
        Transform current = transform;
        int guard = 0;
        // Stops after 40 levels, so very deep hierarchies lose their topmost names.
        while (current != null && guard++ < 40)
        {
            parts.Add(current.name ?? "<unnamed>");
            current = current.parent;
        }
        parts.Reverse();
        // The path starts with the root name and has no leading slash, for example
        // "---Ride---/Riesenrad/Geldkassette". A pattern like "/Riesenrad/" therefore matches only
        // when that object is neither the root nor the last segment.
        return string.Join("/", parts);
    }

    /// <summary>
    /// The JSON shape of the ownership file. Load re-keys its entries into Owned through catalog
    /// display names.
    /// </summary>
    private sealed class OwnershipSave
    {
        public Dictionary<string, bool> OwnedRides { get; set; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kept mutable so a later scan can upgrade the anchor, path and priority in place.
    /// </summary>
    private sealed class RideEntry
    {
        internal string Name = string.Empty;
        internal Transform OperatorSeat;
        internal string Path = string.Empty;
        internal decimal Price;
        internal int AnchorPriority;
    }

    /// <summary>
    /// A read-only snapshot handed to the UI. Later changes to ownership or prices do not affect a
    /// view that was already built.
    /// </summary>
    internal sealed class RideView
    {
        internal string Name { get; init; } = string.Empty;
        internal decimal Price { get; init; }
        internal decimal StandardPrice { get; init; }
        internal bool Owned { get; init; }
    }
}
