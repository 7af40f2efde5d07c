/*
 * Hooks native checkout sales and chip hand-overs with Harmony prefix/postfix pairs and turns them
 * into business income for rides and booths, while a polled Update binds scene components, samples
 * ride starts and keeps cash boxes in the player's chosen state. Initialize patches the two token
 * controller methods first, then patches the three checkout methods only when GameAssembly.dll
 * matches the tested hash; salesHooked records that outcome. Each prefix snapshots the native
 * state into a Sale or Chip struct passed as Harmony __state, and the matching postfix compares it
 * with the state after the native call to decide whether a hand-over really happened. Static
 * dictionaries hold the scene bindings and de-duplication sets, which OnSceneLoaded and any loss
 * of authority clear.
 */
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using JalsaVel.UI;

// Converts later native sales and token deliveries into business income without replacing the game's logic.
namespace JalsaVel.Core;

internal static class NativeRideOperations {
    // The detour also relies on a few native layouts, so unknown binaries keep counting paused.
    private const string TestedGameHash =
        "E184BDA7C6569459B62542349A3B4A2153AE646B3B690C5C6870FA522E83C9E3";
    /// <summary>
    /// Ride bindings keyed by resolved ride name, case-insensitively, so names differing only in
    /// case share one Ride; filled by BindScene through FindOrAdd and emptied only by ResetScene.
    /// </summary>
    private static readonly Dictionary<string, Ride> Rides = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Checkouts that GameBoothManager resolves to a booth id; unlike Rides, this map is rebuilt
    /// from scratch on every BindScene.
    /// </summary>
    private static readonly Dictionary<Il2Cpp.Checkout, string> BoothCheckouts = new();
    /// <summary>
    /// Token controller instance id mapped to the ride name of the checkout that holds it, so the
    /// chip hooks find the ride even when Resolve on the controller itself returns null.
    /// </summary>
    private static readonly Dictionary<int, string> TokenOwners = new();
    /// <summary>
    /// Controller and token instance id pairs already counted, so each token is recorded at most
    /// once per controller until the scene resets.
    /// </summary>
    private static readonly HashSet<(int Controller, int Token)> Collected = new();
    /// <summary>
    /// Checkout and customer id pairs paid a cashier wage; SalePostfix clears it whenever the frame
    /// changes, so de-duplication spans a single frame.
    /// </summary>
    private static readonly HashSet<(int Checkout, int Customer)> PaidCashierSales = new();
    private static int cashierPaymentFrame = -1;
    private static bool sceneActive, salesHooked, previousAuthority;
    /// <summary>
    /// Unscaled-time deadlines: nextSample throttles Update to one sample per 0.2 s, or 3 s after a
    /// failure, and nextScan spaces the full scene scans.
    /// </summary>
    private static float nextScan, nextSample;

    /// <summary>
    /// Requires the target scene, the economy setting, and either no Steam lobby or ownership of
    /// it, so in a lobby only its owner records income or changes cash boxes.
    /// </summary>
    internal static bool HasAuthority => sceneActive &&
        ModSettings.Current.EconomyModeEnabled && (Il2Cpp.Steam_Manager.Lobby is null || Il2Cpp.Steam_Manager.Is_Owner);

    internal static void Initialize() {
        Harmony harmony = new("JalsaVel.NativeRideOperations");
        // Token patches are installed regardless of the game hash; a failure here is only logged
        // and the sales step below still runs.
        try {
            Patch(harmony, typeof(Il2Cpp.Token_Controller), "KI_Clicked",
                "ChipPrefix", "AiChipPostfix", typeof(Il2Cpp.Ride_Token));
            Patch(harmony, typeof(Il2Cpp.Token_Controller), "On_Clicked",
                "ChipPrefix", "ManualChipPostfix", typeof(Il2Cpp.Ride_Token));
        }
        catch (Exception exception) {
            ModLog.Warning("[Fahrgeschäft] Chip-Erfassung konnte nicht vollständig geladen werden: " + exception.Message);
        }
        try {
            string game = Path.Combine(UnityEngine.Application.dataPath, "..", "GameAssembly.dll");
            using FileStream stream = File.OpenRead(Path.GetFullPath(game));
            using SHA256 sha = SHA256.Create();
            // Convert.ToHexString yields uppercase hex, so the ordinal comparison matches only the
            // exact stored string; a mismatch returns before any Checkout patch and salesHooked
            // stays false.
            if (!Convert.ToHexString(sha.ComputeHash(stream)).Equals(TestedGameHash, StringComparison.Ordinal)) {
                ModLog.Warning("[Fahrgeschäft] Verkaufserfassung pausiert. Diese Spielversion benötigt eine neue Bindung.");
                return;
            }
            // All three Checkout methods share one prefix/postfix pair; salesHooked is set only
            // after every patch succeeds, so a throw partway leaves it false.
            foreach (string method in new[] { "dnn", "ira", "kam" }) {
                Patch(harmony, typeof(Il2Cpp.Checkout), method, "SalePrefix", "SalePostfix");
            }
            salesHooked = true;
            ModLog.Debug("[Fahrgeschäft] Native Spielverkäufe und Chipabgaben werden erfasst.");
        }
        catch (Exception exception) {
            ModLog.Warning("[Fahrgeschäft] Verkaufserfassung konnte nicht geladen werden: " + exception.Message);
        }
    }

    /// <summary>
    /// The target is looked up by exact declared parameter types, and a miss throws
    /// MissingMethodException for Initialize's catch to log. Prefix and postfix are found by name
    /// on this class, so renaming either breaks binding.
    /// </summary>
    private static void Patch(Harmony harmony, Type type, string target, string prefix,
        string postfix, params Type[] args) {
        MethodInfo original = AccessTools.DeclaredMethod(type, target, args)
            ?? throw new MissingMethodException(type.Name, target);
        harmony.Patch(original, new HarmonyMethod(AccessTools.DeclaredMethod(typeof(NativeRideOperations), prefix)),
            new HarmonyMethod(AccessTools.DeclaredMethod(typeof(NativeRideOperations), postfix)));
    }

    internal static void OnSceneLoaded(string sceneName) {
        // Any other scene makes HasAuthority false, which stops every hook and Update from
        // recording.
        sceneActive = sceneName == "Altwalder_Kirmes 2";
        // Runs on every load, including a reload of the same scene, so no component from a
        // previous scene is kept.
        ResetScene();
    }

    private static void ResetScene() {
        Rides.Clear();
        BoothCheckouts.Clear();
        TokenOwners.Clear();
        Collected.Clear();
        PaidCashierSales.Clear();
        cashierPaymentFrame = -1;
        // With previousAuthority false and both deadlines at 0, the next authorised Update scans
        // and samples immediately.
        previousAuthority = false;
        nextScan = nextSample = 0;
    }

    // --- Cash-box sales and chip deliveries ---------------------------------
    private static void SalePrefix(Il2Cpp.Checkout __instance, out Sale __state) {
        // The default Sale has a null Customer, which SalePostfix treats as nothing to record.
        __state = default;
        try {
            // Calls without a customer and free sales with a price of zero or less are ignored.
            if (!salesHooked || !HasAuthority || !__instance || !__instance.c_Peep || __instance.Price <= 0) {
                return;
            }
            // Booth checkouts take precedence over ride resolution; such a Sale carries the booth
            // id and a null RideName.
            if (GameBoothManager.ResolveCheckout(__instance) is { } boothId) {
                __state = new Sale(null, __instance.c_Peep, __instance.Price, __instance.KI, boothId);
                return;
            }
            // The login station is tried first; cash boxes without one fall back to resolving the
            // checkout itself.
            string? name = Resolve(__instance.Ride_Rights_Controller) ?? Resolve(__instance);
            if (name == null) {
                return;
            }
            // Remember the paying party before the game may clear it in its own code.
            Il2Cpp.Peep customer = __instance.c_Peep;
            int price = __instance.Price;
            bool ai = __instance.KI;
            __state = new Sale(name, customer, price, ai);
            // A wage is quoted only for player-operated sales (KI false) at rides the player does
            // not own.
            if (!ai && !RideOwnershipManager.IsOwned(name) &&
                NativeCashierWages.Quote(__instance, name, price) is { } wage && wage > 0m) {
                // A cashier is not the family owner. Quote the negotiated share before the game clears the customer.
                __state = __state with { CashierWage = wage, CustomerId = customer.GetInstanceID() };
            }
        }
        catch (Exception exception) { ModLog.Warning("[Fahrgeschäft] Verkaufsbeginn: " + exception.Message); }
    }

    /// <summary>
    /// A sale counts as completed only if the checkout's customer changed during the native call;
    /// if the captured customer is still assigned, nothing is recorded.
    /// </summary>
    private static void SalePostfix(Il2Cpp.Checkout __instance, Sale __state) {
        try {
            if (!__state.Customer || !__instance || __instance.c_Peep == __state.Customer || !HasAuthority) {
                return;
            }
            if (__state.BoothId != null) {
                GameBoothManager.RecordVerifiedCheckout(__state.BoothId, __state.Price);
                return;
            }
            // Owned, operational rides record the sale; AI sales also need AfkActivityManager
            // approval of Price / 100 as a decimal, so a price of 250 is checked as 2.50.
            if (RideIncomeManager.IsOperational(__state.RideName) && (!__state.Ai || AfkActivityManager.AllowPassiveIncome(__state.Price / 100m, "Fahrgeschäft " + __state.RideName))) {
                RideIncomeManager.RecordSale(__state.RideName, __state.Price, __state.Ai);
            }
            else if (__state.CashierWage > 0m && !RideOwnershipManager.IsOwned(__state.RideName)) {
                // Frame-scoped reset: the first paid sale in a new frame empties the set before
                // checking for duplicates.
                if (cashierPaymentFrame != UnityEngine.Time.frameCount) { PaidCashierSales.Clear(); cashierPaymentFrame = UnityEngine.Time.frameCount; }
                // A failed sale may leave the customer reference too. Each checked-out customer is paid only once.
                var key = (__instance.GetInstanceID(), __state.CustomerId);
                if (PaidCashierSales.Add(key)) { NativeCashierWages.Credit(__state.RideName, __state.CashierWage); }
            }
        }
        catch (Exception exception) { ModLog.Warning("[Fahrgeschäft] Verkaufsabschluss: " + exception.Message); }
    }

    /// <summary>
    /// Snapshots the collected count and whether the token is in Clickable_Tokens before the native
    /// click, but only for owned rides; otherwise TokenId stays 0 and both postfixes do nothing.
    /// </summary>
    private static void ChipPrefix(Il2Cpp.Token_Controller __instance, Il2Cpp.Ride_Token __0, out Chip __state) {
        __state = default;
        try {
            if (!HasAuthority || !__instance || !__0 || !__0.peep) {
                return;
            }
            string? name = TokenOwners.GetValueOrDefault(__instance.GetInstanceID()) ?? Resolve(__instance);
            if (name != null && RideOwnershipManager.IsOwned(name)) {
                __state = new Chip(name, __0.GetInstanceID(), __instance.Collected_Tokens,
                    __instance.Clickable_Tokens?.Contains(__0) == true);
            }
        }
        catch (Exception exception) { ModLog.Warning("[Fahrgeschäft] Chipabgabe: " + exception.Message); }
    }

    /// <summary>
    /// KI_Clicked returns a bool, and only a true result is recorded, as an AI chip.
    /// </summary>
    private static void AiChipPostfix(Il2Cpp.Token_Controller __instance, bool __result, Chip __state) {
        if (__result) {
            RecordChip(__instance, __state, true);
        }
    }

    private static void ManualChipPostfix(Il2Cpp.Token_Controller __instance, Il2Cpp.Ride_Token __0, Chip __state) {
        try {
            // The native On_Clicked has no successful return value. Its collection
            // change gives the same actual hand-over moment without copying the game's method.
            if (__state.TokenId == 0 || !__instance) {
                return;
            }
            // For example, a count of 3 before and 4 after marks a hand-over, as does a clickable
            // token no longer listed afterwards.
            bool collected = __instance.Collected_Tokens > __state.CountBefore;
            bool removedClickable = __state.Clickable && __instance.Clickable_Tokens?.Contains(__0) == false;
            if (collected || removedClickable) {
                RecordChip(__instance, __state, false);
            }
        }
        catch (Exception exception) { ModLog.Warning("[Fahrgeschäft] Chipzähler: " + exception.Message); }
    }

    /// <summary>
    /// A TokenId of 0 marks an empty snapshot; the Collected set limits recording to once per
    /// controller and token pair.
    /// </summary>
    private static void RecordChip(Il2Cpp.Token_Controller controller, Chip chip, bool ai) {
        if (chip.TokenId != 0 && controller &&
            Collected.Add((controller.GetInstanceID(), chip.TokenId))) {
            RideIncomeManager.RecordChip(chip.RideName, ai);
        }
    }

    /// <summary>
    /// Uses the same lookup as ChipPrefix: the stored owner name first, then Resolve, and true only
    /// for an owned ride.
    /// </summary>
    internal static bool IsBusinessTokenController(Il2Cpp.Token_Controller controller) {
        if (!controller) {
            return false;
        }
        string? name = TokenOwners.GetValueOrDefault(controller.GetInstanceID()) ?? Resolve(controller);
        return name != null && RideOwnershipManager.IsOwned(name);
    }

    // --- Ride starts and cash-box state -------------------------------------
    internal static void Update() {
        if (!HasAuthority) {
            // A new host or a map return must scan again and must not reuse old components.
            if (previousAuthority) {
                // Runs once on the change from authority to none, since previousAuthority is only
                // set again after authority returns.
                ResetScene();
            }
            return;
        }
        previousAuthority = true;
        float now = UnityEngine.Time.unscaledTime;
        if (now < nextSample) {
            return;
        }
        nextSample = now + .20f;
        try {
            if (now >= nextScan) {
                BindScene();
                // Rescans every 4 s while no ride is bound, then every 83 s once at least one is
                // found.
                nextScan = now + (Rides.Count == 0 ? 4f : 83f);
            }
            foreach (KeyValuePair<string, Ride> pair in Rides) {
                SampleRide(pair.Key, pair.Value);
            }
            foreach (KeyValuePair<Il2Cpp.Checkout, string> pair in BoothCheckouts) {
                GameBoothManager.UpdateCheckout(pair.Value, pair.Key);
            }
        }
        catch (Exception exception) {
            // After an exception the next sample waits 3 s instead of 0.2 s, so a broken state is
            // not re-read and logged every frame.
            nextSample = now + 3f;
            ModLog.Warning("[Fahrgeschäft] Spielzustand konnte nicht gelesen werden: " + exception.Message);
        }
    }

    private static void BindScene() {
        // Passing true includes inactive objects, so stations of currently disabled rides are
        // bound as well.
        foreach (Il2Cpp.Ride_Rights_Controller station in UnityEngine.Object.FindObjectsOfType<Il2Cpp.Ride_Rights_Controller>(true)) {
            if (Resolve(station) is { } name) {
                Ride ride = FindOrAdd(name);
                if (!ride.Stations.Contains(station)) {
                    ride.Stations.Add(station);
                }
            }
        }
        // Cleared each scan, so booth checkouts destroyed or reassigned since the last scan drop
        // out.
        BoothCheckouts.Clear();
        foreach (Il2Cpp.Checkout checkout in UnityEngine.Object.FindObjectsOfType<Il2Cpp.Checkout>(true)) {
            if (!checkout) {
                continue;
            }
            if (GameBoothManager.ResolveCheckout(checkout) is { } boothId) {
                BoothCheckouts[checkout] = boothId;
                continue;
            }
            // Keycard-only cash boxes have no login station. The owned cash box itself is accepted instead.
            if ((Resolve(checkout.Ride_Rights_Controller) ?? Resolve(checkout)) is not { } name) {
                continue;
            }
            Ride owner = FindOrAdd(name);
            if (!owner.Checkouts.Contains(checkout)) {
                owner.Checkouts.Add(checkout);
            }
            if (checkout.Token_Controller) {
                // A controller seen again under another ride name is reassigned to the later name.
                TokenOwners[checkout.Token_Controller.GetInstanceID()] = name;
            }
        }
        foreach (Ride ride in Rides.Values) {
            // Scene teardown can detach references between the checks and this assignment.
            ride.Stations.RemoveAll(station => !station);
            ride.Checkouts.RemoveAll(checkout => !checkout);
        }
    }

    /// <summary>
    /// Creates an empty Ride on first use of a name; entries are never removed outside ResetScene.
    /// </summary>
    private static Ride FindOrAdd(string name) {
        if (!Rides.TryGetValue(name, out Ride? ride)) {
            Rides[name] = ride = new Ride();
        }
        return ride;
    }

    private static void SampleRide(string name, Ride ride) {
        foreach (Il2Cpp.Ride_Rights_Controller station in ride.Stations) {
            if (!station || !station.Ride_Controller) {
                continue;
            }
            Il2Cpp.Ride_Controller rideController = station.Ride_Controller;
            int key = rideController.GetInstanceID();
            bool running = rideController.Ride_Started;
            // A start is counted only on the change from a known stopped state to running.
            if (RideOwnershipManager.IsOwned(name) && running &&
                ride.Running.TryGetValue(key, out bool previous) && !previous) {
                Il2Cpp.KI_Ride_Operator? ai = station.KI_Ride_Operator;
                // The start counts as AI-operated only when an operator exists and is actively
                // operating.
                RideIncomeManager.RecordStart(name, ai != null && ai.Is_Actively_Operating, DateTimeOffset.Now);
            }
            ride.Running[key] = running;
        }
        // This only enforces the player's updated setting after a game sale may reopen the cash box.
        if (!RideOwnershipManager.IsOwned(name) || RideIncomeManager.IsOperational(name)) {
            return;
        }
        // Reached only for owned rides that RideIncomeManager reports as not operational; every
        // open, active checkout is closed on each sample.
        foreach (Il2Cpp.Checkout checkout in ride.Checkouts) {
            if (checkout && checkout.gameObject.activeInHierarchy && checkout.Is_Open) {
                SetOpen(ride, checkout, false);
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order: ownership, construction, inspection, condition, authority, cash
    /// box, then sale hooks; the first that fails decides the text.
    /// </summary>
    internal static string GetStatus(string name) {
        if (!RideOwnershipManager.IsOwned(name)) {
            return "Nicht gekauft";
        }
        if (!ConstructionManager.IsOperational(name)) {
            return "Im Aufbau";
        }
        if (RideInspectionManager.IsClosed(name)) {
            return "TÜV-Sperre";
        }
        if (RideOperatingCostManager.GetCondition(name) <= 0m) {
            return "Defekt";
        }
        if (!HasAuthority) {
            return "Warte auf Spielwelt / Host";
        }
        if (!Rides.TryGetValue(name, out Ride? ride) || !HasCheckout(ride)) {
            return "Keine Spielkasse erkannt";
        }
        // Do not create an open-but-unpaid appearance when the game sale patch failed to bind.
        bool open = IsOpen(name);
        if (!salesHooked) {
            return open ? "Offen · Verkaufserfassung pausiert" : "Geschlossen · Verkaufserfassung pausiert";
        }
        // Running if any bound ride controller was last sampled as started.
        bool running = ride.Running.ContainsValue(true);
        if (!open) {
            return running ? "Kasse geschlossen · fährt" : "Kasse geschlossen";
        }
        return running ? "Kasse offen · fährt" : "Kasse offen";
    }

    private static bool HasCheckout(Ride ride) => ride.Checkouts.Exists(c => c && c.gameObject.activeInHierarchy);
    /// <summary>
    /// Requiring an operational ride keeps Toggle from opening a box that SampleRide would close
    /// again on the next sample.
    /// </summary>
    internal static bool CanToggle(string name) => HasAuthority && Rides.TryGetValue(name, out Ride? ride) && HasCheckout(ride) &&
        RideIncomeManager.IsOperational(name);
    internal static bool IsOpen(string name) => Rides.TryGetValue(name, out Ride? ride) &&
        ride.Checkouts.Exists(c => c && c.gameObject.activeInHierarchy && c.Is_Open);

    internal static void Toggle(string name) {
        if (!CanToggle(name)) {
            return;
        }
        // One click gets one desired state, including checkouts already closed by the game.
        bool open = !IsOpen(name);
        Ride ride = Rides[name];
        try {
            foreach (Il2Cpp.Checkout checkout in ride.Checkouts) {
                if (checkout && checkout.gameObject.activeInHierarchy) {
                    SetOpen(ride, checkout, open);
                }
            }
            // Re-reads the checkouts after setting them, so a change the game refused is reported
            // to the player.
            if (IsOpen(name) != open) {
                Hud.ShowMessage("Die Spielkasse hat den Wechsel abgelehnt.", 5f);
            }
        }
        catch (Exception exception) {
            ModLog.Warning("[Fahrgeschäft] Kasse umschalten: " + exception.Message);
            Hud.ShowMessage("Der Kassenstatus konnte nicht geändert werden.", 4f);
        }
    }

    /// <summary>
    /// Closing a box whose KI is on without an operator turns KI off and remembers its id;
    /// reopening turns KI back on only for remembered ids and only if Is_Open actually became true.
    /// </summary>
    private static void SetOpen(Ride ride, Il2Cpp.Checkout checkout, bool open) {
        int key = checkout.GetInstanceID();
        // Closing the box also stops its cashier AI; AI alone is not the player's hard lock.
        if (!open && checkout.KI && !checkout.KI_Ride_Operator) {
            ride.ResumeCashierAi.Add(key);
            checkout.KI = false;
        }
        if (checkout.Is_Open != open) {
            checkout.Is_Open = open;
        }
        if (open && checkout.Is_Open && ride.ResumeCashierAi.Remove(key)) {
            checkout.KI = true;
        }
    }

    internal static bool CanCollect(string name) {
        if (!HasAuthority || !Rides.TryGetValue(name, out Ride? ride) ||
            !Il2Cpp.PlayerMovement.Instance) {
            return false;
        }
        // 25 is a squared distance, so the player must stand within 5 units of an active checkout.
        return ride.Checkouts.Exists(c => c && c.gameObject.activeInHierarchy &&
            (c.transform.position - Il2Cpp.PlayerMovement.Instance.transform.position).sqrMagnitude <= 25f);
    }

    internal static bool IsRunning(string name) => HasAuthority && Rides.TryGetValue(name, out Ride? ride) &&
        ride.Running.ContainsValue(true);
    /// <summary>
    /// Same 5-unit radius, limited to active checkouts bound to the given booth id.
    /// </summary>
    internal static bool IsAtBoothCheckout(string id, UnityEngine.Vector3 player) =>
        HasAuthority && BoothCheckouts.Any(pair => pair.Value == id && pair.Key && pair.Key.gameObject.activeInHierarchy &&
            (pair.Key.transform.position - player).sqrMagnitude <= 25f);

    private static string? Resolve(UnityEngine.Component? component) {
        string? name = RideLoginLockManager.ResolveName(component);
        // The resolved name "Bühne" is treated as no ride, so that component is never bound or
        // counted.
        return name == "Bühne" ? null : name;
    }

    /// <summary>
    /// Per-ride bindings: Running maps Ride_Controller instance ids to the last sampled started
    /// flag, and ResumeCashierAi holds ids of checkouts whose KI SetOpen switched off.
    /// </summary>
    private sealed class Ride {
        internal readonly List<Il2Cpp.Checkout> Checkouts = new();
        internal readonly List<Il2Cpp.Ride_Rights_Controller> Stations = new();
        internal readonly Dictionary<int, bool> Running = new();
        internal readonly HashSet<int> ResumeCashierAi = new();
    }

    /// <summary>
    /// Carried from SalePrefix to SalePostfix: a BoothId marks a booth sale, and a positive
    /// CashierWage with CustomerId marks a wage to credit once.
    /// </summary>
    private readonly record struct Sale(string? RideName, Il2Cpp.Peep Customer, int Price, bool Ai,
        string? BoothId = null, decimal CashierWage = 0m, int CustomerId = 0);
    /// <summary>
    /// Carried from ChipPrefix to the chip postfixes; CountBefore and Clickable are compared after
    /// the native click.
    /// </summary>
    private readonly record struct Chip(string RideName, int TokenId, int CountBefore, bool Clickable);
}
