/*
 * Binds food stalls placed in the scene to registry records and runs them as self-serve counters.
 * A throttled Update on the authoritative client rescans now and then for stall employees and
 * matches each to the nearest record. It then decides per stand whether it may sell, recruits one
 * nearby idle visitor by pathing them to a point in front of the counter, and books a sale when
 * they arrive. Stands and the recent-customer cooldowns are shared static state. OnSceneLoaded
 * must run first, because it sets the scene flag that gates everything.
 */
using System.Collections.Generic;
using System.Linq;
using Il2Cpp;
using UnityEngine;
using UnityEngine.AI;

namespace JalsaVel.Core;

internal static class GastroPayManager
{
    /// <summary>
    /// Keyed by record Id, ignoring case, so each record has at most one bound Stand.
    /// </summary>
    private static readonly Dictionary<string, Stand> Stands = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Visitor instance IDs mapped to the unscaled time until which they are not recruited again;
    /// expired entries are pruned only during a scan.
    /// </summary>
    private static readonly Dictionary<int, float> RecentCustomers = [];
    private static bool sceneActive;
    private static float nextScan;
    private static float nextUpdate;

    /// <summary>
    /// True only in the fair scene, and in a lobby only for its owner, so just one client drives
    /// visitors and books sales.
    /// </summary>
    private static bool HasAuthority => sceneActive && (Il2Cpp.Steam_Manager.Lobby is null || Il2Cpp.Steam_Manager.Is_Owner);

    internal static void Initialize()
    {
    }

    internal static void OnSceneLoaded(string scene)
    {
        // Closing first releases customers bound in the previous scene before the stands are
        // forgotten.
        Close();
        sceneActive = scene == "Altwalder_Kirmes 2";
        // Zeroing both timers makes the first Update after loading scan immediately.
        nextScan = nextUpdate = 0f;
    }

    internal static void Close()
    {
        foreach (Stand stand in Stands.Values)
        {
            Release(stand);
        }

        Stands.Clear();
        RecentCustomers.Clear();
    }

    internal static decimal GetTodayIncome(string standId) => FoodStandRegistry.GetTodayIncome(FoodStandRegistry.GetById(standId));

    internal static string Status(string id) => Stands.TryGetValue(id, out Stand stand) ? stand.Status : "Kein Originalstand gebunden";

    /// <summary>
    /// An owned stand can only be toggled once it is bound to a live employee.
    /// </summary>
    internal static bool CanToggle(FoodStandRegistry.FoodStandRecord record) => HasAuthority && record.Owned && Stands.TryGetValue(record.Id, out Stand stand) && stand.Employee;

    internal static void Toggle(FoodStandRegistry.FoodStandRecord record)
    {
        if (!CanToggle(record))
        {
            return;
        }

        record.CounterOpen = !record.CounterOpen;
        if (!record.CounterOpen)
        {
            // Closing releases the current customer at once, and resetting nextUpdate makes the
            // next Update act on the new state without waiting.
            Release(Stands[record.Id]);
        }

        FoodStandRegistry.Save();
        nextUpdate = 0f;
    }

    /// <summary>
    /// 25 is a squared distance, so the player must be within 5 units of the counter.
    /// </summary>
    internal static bool CanCollect(FoodStandRegistry.FoodStandRecord record) => HasAuthority
        && Stands.TryGetValue(record.Id, out Stand stand)
        && stand.Counter
        && Il2Cpp.PlayerMovement.Instance is { } player
        && player
        && (player.transform.position - stand.Counter.position).sqrMagnitude <= 25f;

    /// <summary>
    /// Specific object names win over the category: a stand named Schwenkgrill costs 7.50 whatever
    /// its category, and an unknown category falls back to 5.
    /// </summary>
    internal static decimal Price(FoodStandRegistry.FoodStandRecord stand) => stand.ObjectName == "Schwenkgrill" ? 7.50m : stand.ObjectName == "MaisStand" ? 3.50m : stand.ObjectName == "Pommesbude" ? 4.50m : stand.Category switch { "Crêpes" => 5m, "Süßwaren" => 4m, "Getränke" => 4.50m, _ => 5m };

    internal static void Update()
    {
        if (!HasAuthority)
        {
            // Losing authority drops all bindings once and releases their customers; later calls
            // return early because Stands is empty.
            if (Stands.Count > 0)
            {
                Close();
            }

            return;
        }

        float now = Time.unscaledTime;
        if (now < nextUpdate)
        {
            return;
        }

        // Runs at most every 0.35 s of unscaled time, so the throttle keeps counting while game
        // time is scaled or paused.
        nextUpdate = now + 0.35f;
        try
        {
            if (now >= nextScan)
            {
                BindStands();
                // Rescans after 6 s while nothing is bound, otherwise after 97 s.
                nextScan = now + (Stands.Count == 0 ? 6f : 97f);
                foreach (KeyValuePair<int, float> expired in RecentCustomers.Where(p => p.Value <= now).ToArray())
                {
                    RecentCustomers.Remove(expired.Key);
                }
            }

            Peep_Controller controller = Peep_Controller.Instance;
            foreach (Stand stand in Stands.Values)
            {
                UpdateStand(stand, controller, now);
            }
        }
        catch (System.Exception ex)
        {
            // After an error, waits 3 s before the next tick; the scan timer is left as it was.
            nextUpdate = now + 3f;
            ModLog.Warning("[Gastronomie] " + ex.GetBaseException().Message);
        }
    }

    private static void BindStands()
    {
        IReadOnlyList<FoodStandRegistry.FoodStandRecord> recorded = FoodStandRegistry.GetAll();
        foreach (Store_Employee employee in UnityEngine.Object.FindObjectsOfType<Store_Employee>(true))
        {
            if (!employee)
            {
                continue;
            }

            Transform? root = employee.transform;
            // Climbs to the ancestor that is a direct child of "---Stalls---"; employees with no
            // such ancestor are skipped below.
            while (root && root.parent && root.parent.name != "---Stalls---")
            {
                root = root.parent;
            }

            if (!root || !root.parent || root.parent.name != "---Stalls---")
            {
                continue;
            }

            // Among records with the same object name as the stall root, takes the one whose
            // stored position is closest.
            FoodStandRegistry.FoodStandRecord? record = recorded
                .Where(r => string.Equals(r.ObjectName, root.name, System.StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => (FoodStandRegistry.GetPosition(r) - root.position).sqrMagnitude)
                .FirstOrDefault();
            // An unmatched "Ausschank2 Variant" stall is registered as a drinks counter, and the
            // list is reread so later employees can match the new record.
            if (record is null && root.name.StartsWith("Ausschank2 Variant", System.StringComparison.Ordinal))
            {
                record = FoodStandRegistry.RegisterOriginalCounter(root, "Getränke");
                recorded = FoodStandRegistry.GetAll();
            }

            // 225 is squared, so the record must lie within 15 units of the stall root.
            if (record is null || (FoodStandRegistry.GetPosition(record) - root.position).sqrMagnitude > 225f)
            {
                continue;
            }

            // A live binding is kept if its counter is already a shutter, or if this employee has
            // no shutter to offer. It is replaced only to upgrade from the employee fallback to a
            // shutter counter.
            if (Stands.TryGetValue(record.Id, out Stand existing) && existing.Root && existing.Employee)
            {
                if (existing.Counter != existing.Employee.transform)
                {
                    continue;
                }

                if (!(employee.Shutter_Controllers?.Count > 0))
                {
                    continue;
                }
            }

            // existing may be stale or about to be replaced, so its customer is released first.
            if (existing is not null)
            {
                Release(existing);
            }

            Il2Cpp.Shutter_Controller? shutter = employee.Shutter_Controllers?.Count > 0 ? employee.Shutter_Controllers[0] : null;
            // The counter is the first shutter's transform, falling back to the employee's own
            // transform.
            Stands[record.Id] = new Stand
            {
                Record = record,
                Root = root,
                Employee = employee,
                Counter = shutter ? shutter.transform : employee.transform,
            };
        }
    }

    private static void UpdateStand(Stand stand, Peep_Controller controller, float now)
    {
        // Destroyed, unowned or ignored stands release their customer but stay in Stands until the
        // next Close.
        if (!stand.Root || !stand.Employee || !stand.Record.Owned || stand.Record.Ignored)
        {
            Release(stand);
            stand.Status = "Nicht im Betrieb";
            return;
        }

        bool staffed = GastroEmployeeManager.GetForStand(stand.Record.Id) is not null;
        bool stocked = GastroInventoryManager.CanProduce(stand.Record, out string missing);
        bool active = stand.Record.CounterOpen && staffed && stocked;
        // The employee is switched only when its state differs from the wanted one.
        if (stand.Employee.on != active)
        {
            stand.Employee.dzv(active);
        }

        if (!active || !controller || controller.Mode != sd.Mode_Normal)
        {
            Release(stand);
            // Reports the first failing reason, in order: closed, no staff, missing stock, then
            // visitors unavailable.
            stand.Status = !stand.Record.CounterOpen ? "Geschlossen" : !staffed ? "Kein Personal" : !stocked ? $"{missing} fehlt" : "Besucher ausgeschaltet";
            return;
        }

        if (stand.Customer)
        {
            Peep customer = stand.Customer;
            // The customer is dropped if deactivated, without movement, diverted to a point of
            // interest, out of shopping mode, or past the 35 s deadline; the stand then waits 3 s.
            if (!customer.gameObject.activeInHierarchy || !customer.Peep_Moving || customer.Point_Of_Interest || customer.Peep_Mode != re.Mode_Shopping || now > stand.Deadline)
            {
                Release(stand);
                stand.NextOffer = now + 3f;
                return;
            }

            Vector3 delta = customer.Peep_Moving.Current_Pos - stand.Destination;
            // Arrival means within about 0.81 units horizontally (0.65 squared) and 0.9 units
            // vertically.
            if (delta.x * delta.x + delta.z * delta.z <= 0.65f && Mathf.Abs(delta.y) < 0.9f)
            {
                // The served visitor is not recruited again for 85 s.
                RecentCustomers[customer.GetInstanceID()] = now + 85f;
                Release(stand);
                stand.NextOffer = now + 2f;
                // Income is booked only when stock was actually used up, and not while the player is AFK.
                if (AfkActivityManager.AllowPassiveIncome(Price(stand.Record), "Gastro " + stand.Record.ObjectName) && GastroInventoryManager.TryConsumeSale(stand.Record, out _))
                {
                    RideIncomeManager.RecordGastroSale(stand.Record.Id, Price(stand.Record));
                }
            }
            else
            {
                stand.Status = "Besucher auf dem Weg";
            }

            return;
        }

        if (now < stand.NextOffer || controller.peepList is null)
        {
            return;
        }

        // Set before the cap check, so a stand blocked by the cap retries every 4 s.
        stand.NextOffer = now + 4f;
        stand.Status = "Wartet auf Besucher";
        // At most 4 visitors are being led to stands at once, across all stands.
        if (Stands.Values.Count(s => s.Customer) >= 4)
        {
            return;
        }

        Vector3 service = stand.Counter.position;
        Vector3 forward = service - stand.Employee.transform.position;
        forward.y = 0f;
        // If the counter is within 0.5 units of the employee horizontally, that direction is
        // unreliable and the employee's facing is used instead.
        if (forward.sqrMagnitude < 0.25f)
        {
            forward = stand.Employee.transform.forward;
        }

        // Zeroed again because the fallback facing may be tilted.
        forward.y = 0f;
        forward = forward.normalized;
        // The queue point sits at the counter's x and z, at the stall root's height.
        Vector3 queue = new(service.x, stand.Root.position.y, service.z);
        foreach (Peep peep in controller.peepList)
        {
            if (!peep || !peep.gameObject.activeInHierarchy || peep.Peep_Mode != re.Mode_None || peep.Point_Of_Interest || !peep.Peep_Moving
                || RecentCustomers.ContainsKey(peep.GetInstanceID()))
            {
                continue;
            }

            Peep_Moving moving = peep.Peep_Moving;
            // Only visitors within 15 units of the queue point are considered.
            if ((moving.Current_Pos - queue).sqrMagnitude > 225f)
            {
                continue;
            }

            var filter = moving.walkableFilter;
            // Looks for a navmesh point within 1.35 units of a spot 1.25 units in front of the
            // counter, rejecting it if its height differs by more than 1.5.
            if (!NavMesh.SamplePosition(queue + forward * 1.25f, out NavMeshHit queueHit, 1.35f, filter)
                || Mathf.Abs(queueHit.position.y - queue.y) > 1.5f)
            {
                continue;
            }

            var path = new NavMeshPath();
            if (!NavMesh.CalculatePath(moving.Current_Pos, queueHit.position, filter, path) || path.status != NavMeshPathStatus.PathComplete)
            {
                continue;
            }

            peep.Peep_Mode = re.Mode_Shopping;
            // The mode is read back: if it did not take effect or a point of interest appeared,
            // the visitor is skipped.
            if (peep.Peep_Mode != re.Mode_Shopping || peep.Point_Of_Interest)
            {
                continue;
            }

            stand.Customer = peep;
            stand.Destination = queueHit.position;
            stand.Deadline = now + 35f;
            // Keeps the visitor's own path-forcing flag so Release can restore it.
            stand.ForcePathBefore = moving.forceNavMeshPathForCurrentDestination;
            moving.forceNavMeshPathForCurrentDestination = true;
            peep.gtk(queueHit.position, 0.25f, 0f, default(ra), null, false, true, false, false, 0u, false);
            stand.Status = "Besucher auf dem Weg";
            // Only one visitor is recruited per stand per tick.
            break;
        }
    }

    private static void Release(Stand stand)
    {
        Peep? customer = stand.Customer;
        stand.Customer = null;
        // The field is always cleared. The visitor is reset only if still shopping without a point
        // of interest; otherwise they have moved on and are left alone.
        if (!customer || customer.Peep_Mode != re.Mode_Shopping || customer.Point_Of_Interest)
        {
            return;
        }

        if (customer.Peep_Moving)
        {
            customer.Peep_Moving.forceNavMeshPathForCurrentDestination = stand.ForcePathBefore;
        }

        customer.Peep_Mode = re.Mode_None;
    }

    /// <summary>
    /// One bound stall: its record, scene objects, current customer and timing state.
    /// </summary>
    private sealed class Stand
    {
        internal FoodStandRegistry.FoodStandRecord Record = null!;
        internal Transform? Root;
        internal Store_Employee? Employee;
        internal Transform? Counter;
        internal Peep? Customer;
        internal Vector3 Destination;
        /// <summary>
        /// Deadline and NextOffer are unscaled-time values compared against now in UpdateStand.
        /// </summary>
        internal float Deadline;
        internal float NextOffer;
        internal bool ForcePathBefore;
        internal string Status = "Geschlossen";
    }
}
