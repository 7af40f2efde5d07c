/*
 * Keeps ride control input maps disabled in one target scene while a ride may not be operated.
 * OnSceneLoaded arms the manager and resets its caches. Update then runs ApplyLocks at most once
 * per second of unscaled time, and RefreshNow makes the next Update run at once. ApplyLocks scans
 * the loaded InputActionAssets and asks IsControlLocked about each ride in the table. SetMap then
 * disables the matching map and logs only changes in lock state.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace JalsaVel.Core
{
    internal static class RideControlLockManager
    {
        private const string Prefix = "[RideControlLock]";
        private const string TargetScene = "Altwalder_Kirmes 2";
        /// <summary>
        /// Links a ride name, as used by the ownership, construction, inspection and cost managers,
        /// to the name of its action map inside an InputActionAsset.
        /// </summary>
        private sealed class ControlMap
        {
            internal string RideName = string.Empty;
            internal string MapName = string.Empty;
        }

        private static readonly ControlMap[] ControlMaps = new ControlMap[]
        {
            new ControlMap { RideName = "Break Dance", MapName = "BreakDance_Control" },
            new ControlMap { RideName = "Explosion", MapName = "XPlosion_Control" },
            new ControlMap { RideName = "StarLight", MapName = "StarLight_Control" },
            new ControlMap { RideName = "Rotator", MapName = "Rotator_Controle" },
            new ControlMap { RideName = "Turaka", MapName = "Turaka_Controle" },
            new ControlMap { RideName = "Pinball", MapName = "Pinball_Control" }
        };

        private const float RefreshInterval = 1f;
        private static bool sceneActive;
        private static float nextRefresh;
        /// <summary>
        /// Time at which Resources is scanned for assets again; 0 makes the next ApplyLocks scan at
        /// once.
        /// </summary>
        private static float nextAssetSearch;
        private static InputActionAsset[] assets = new InputActionAsset[0];
        /// <summary>
        /// Last logged lock state per asset name and map name, compared case-insensitively, so each
        /// change is logged once instead of on every one-second pass.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, bool> LastLockState = new System.Collections.Generic.Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);

        internal static void Initialize()
        {
            JalsaVel.Core.ModLog.Debug("[RideControlLock] Steuerungssperre bereit: Nicht gekauft, Baustelle oder TÜV = Bedienung gesperrt.");
        }

        internal static void OnSceneLoaded(string sceneName)
        {
            // Exact, case-sensitive comparison; in any other scene Update returns without doing
            // anything.
            sceneActive = string.Equals(sceneName, TargetScene, System.StringComparison.Ordinal);
            nextRefresh = 0f;
            assets = new InputActionAsset[0];
            nextAssetSearch = 0f;
            // Clearing makes the first pass in the new scene log every map's state again.
            LastLockState.Clear();
        }

        internal static void Update()
        {
            if (!sceneActive || Time.unscaledTime < nextRefresh)
                return;
            nextRefresh = Time.unscaledTime + RefreshInterval;
            ApplyLocks(false);
        }

        internal static void RefreshNow()
        {
            nextRefresh = 0f;
            // Outside the target scene this passes true, and ApplyLocks then returns without
            // touching any map.
            ApplyLocks(!sceneActive);
        }

        private static void ApplyLocks(bool forceUnlock)
        {
            try
            {
                if (forceUnlock)
                    return;

                if (Time.unscaledTime >= nextAssetSearch)
                {
                    assets = Resources.FindObjectsOfTypeAll<InputActionAsset>();
                    // While no asset is found, the scan repeats every 3 seconds; once some exist,
                    // it waits 71 seconds. For example, a scan at 10 s that finds none schedules
                    // the next scan at 13 s.
                    nextAssetSearch = Time.unscaledTime + (assets.Length == 0 ? 3f : 71f);
                }

                foreach (var asset in assets)
                {
                    // Unity objects found by an earlier scan can be destroyed before the next scan
                    // and then compare equal to null.
                    if (asset == null)
                        continue;
                    foreach (var control in ControlMaps)
                    {
                        string reason = forceUnlock ? "Szene verlassen" : string.Empty;
                        bool locked = !forceUnlock && IsControlLocked(control.RideName, out reason);
                        SetMap(asset, control, locked, reason);
                    }
                }
            }
            catch (System.Exception ex)
            {
                JalsaVel.Core.ModLog.Warning("[RideControlLock] Steuerungssperre konnte nicht aktualisiert werden: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Checks run in this order, and the first failure supplies the reason, so an unowned ride
        /// reports "nicht gekauft" even if it is also under construction. A condition of exactly 0
        /// also counts as broken.
        /// </summary>
        private static bool IsControlLocked(string rideName, out string reason)
        {
            if (!RideOwnershipManager.IsOwned(rideName))
            {
                reason = "nicht gekauft";
                return true;
            }
            if (!JalsaVel.Core.ConstructionManager.IsOperational(rideName))
            {
                reason = "noch im Bau";
                return true;
            }
            if (JalsaVel.Core.RideInspectionManager.IsClosed(rideName))
            {
                reason = "TÜV geschlossen";
                return true;
            }
            if (JalsaVel.Core.RideOperatingCostManager.GetCondition(rideName) <= 0m)
            {
                reason = "defekt";
                return true;
            }
            reason = "freigegeben";
            return false;
        }

        private static void SetMap(InputActionAsset asset, ControlMap control, bool locked, string reason)
        {
            var map = asset.FindActionMap(control.MapName, false);
            if (map == null)
                return;
            // Only locked maps are disabled here; an unlocked map keeps whatever enabled state it
            // already has.
            if (locked && map.enabled)
                map.Disable();
            // The key combines asset and map, since the same map name can appear in several
            // assets.
            string key = asset.name + "/" + control.MapName;
            bool old;
            if (!LastLockState.TryGetValue(key, out old) || old != locked)
            {
                LastLockState[key] = locked;
                JalsaVel.Core.ModLog.Debug($"{Prefix} {control.RideName}: Steuerung {(locked ? "GESPERRT" : "FREIGEGEBEN")} ({reason}) | Map={control.MapName}");
            }
        }
    }
}
