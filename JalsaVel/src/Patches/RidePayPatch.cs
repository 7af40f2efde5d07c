/*
 * Charges an in-game fare when the local player sits down on a ride in one specific scene, and
 * pushes the player back out of the seat when the ride is closed or the payment fails. A scene
 * load resets all static state and arms a startup delay. After that, each Update call records E
 * presses, finds the player by object name, logs hierarchy changes, and stores a safe pose plus
 * component values while the player stands on a platform. A seating is billed only if it is
 * detected shortly after an E press, and each seating is handled once until the player's root is a
 * human object again. Ejection detaches the player, moves them to the safe pose and writes the
 * saved state back, then keeps reapplying it on later Update calls for a recovery period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using UnityEngine;
using UnityEngine.InputSystem;
using JalsaVel.Core;
using JalsaVel.UI;

namespace JalsaVel.Patches
{
    /// <summary>
    /// All state is static, so only one local player and one seating are tracked at a time, and
    /// OnSceneLoaded must run before Update does anything because _sceneActive starts false.
    /// </summary>
    internal static class RidePayPatch
    {
        /// <summary>
        /// Compared ordinally in OnSceneLoaded, so case and spacing must match exactly.
        /// </summary>
        private const string TargetScene = "Altwalder_Kirmes 2";
        /// <summary>
        /// Counted in unscaled time, so a paused or slowed timeScale does not stretch the delay.
        /// </summary>
        private const float StartupDelaySeconds = 3.0f;
        /// <summary>
        /// Limits how often the player search runs, because its fallback scans every GameObject.
        /// </summary>
        private const float PlayerSearchInterval = 1.0f;
        /// <summary>
        /// Example: an E press at t=10.0 followed by a seat at t=12.0 gives 2.0 ≤ 2.25 and is
        /// billed, but a seat at t=12.5 gives 2.5 and is not.
        /// </summary>
        private const float EntryInputWindowSeconds = 2.25f;
        /// <summary>
        /// For this long after an ejection, RunRecoveryIfNeeded writes the pose and the saved state
        /// back on every Update.
        /// </summary>
        private const float RecoverySeconds = 1.5f;
        private static bool _sceneActive;
        private static bool _monitoringActive;
        /// <summary>
        /// Set as soon as a seating is evaluated. It is cleared when the root is human again or
        /// after an ejection, which stops one seating from being charged on every frame.
        /// </summary>
        private static bool _rideHandled;
        /// <summary>
        /// -1 means no activation is pending.
        /// </summary>
        private static float _activateAt = -1f;
        private static float _nextPlayerSearch;
        /// <summary>
        /// Sentinel far in the past: at any t ≥ 0 the gap t + 100 is larger than 2.25, so the entry
        /// window check fails.
        /// </summary>
        private static float _lastEPressedAt = -100f;
        /// <summary>
        /// -1 means no recovery is running.
        /// </summary>
        private static float _recoveryUntil = -1f;
        /// <summary>
        /// Without a safe pose, ejection instead lifts the player 0.35 units above the current
        /// position.
        /// </summary>
        private static bool _hasSafePose;
        private static Vector3 _safePosition;
        private static Quaternion _safeRotation;
        /// <summary>
        /// Refilled at most every 0.35 s while the player is on a platform, and holds live
        /// component references together with their values.
        /// </summary>
        private static readonly List<ComponentState> _safeComponentStates = new List<ComponentState>();
        private static float _nextStateCapture;
        private static Transform _player;
        /// <summary>
        /// The last seen parent and root are used to log changes only once per change, and ejection
        /// updates them to suppress a duplicate log.
        /// </summary>
        private static Transform _lastParent;
        private static Transform _lastRoot;

        /// <summary>
        /// During a restore these booleans are forced to true on likely control components, after
        /// the saved values have been written.
        /// </summary>
        private static readonly string[] PositiveControlMembers = new[]
        {
            "CanMove", "canMove", "MovementEnabled", "movementEnabled", "InputEnabled", "inputEnabled",
            "ControlsEnabled", "controlsEnabled", "CanControl", "canControl", "PlayerCanMove", "playerCanMove"
        };

        /// <summary>
        /// During a restore these booleans are forced to false on likely control components, in the
        /// same step as the positive members.
        /// </summary>
        private static readonly string[] NegativeSeatMembers = new[]
        {
            "IsSitting", "isSitting", "IsSeated", "isSeated", "Sitting", "sitting", "Seated", "seated", "InSeat", "inSeat"
        };

        /// <summary>
        /// Null until FindLocalPlayerIfNeeded finds a player, and set back to null on every scene
        /// load.
        /// </summary>
        internal static Transform LocalPlayer => _player;

        internal static void Initialize()
        {
            ModLog.Debug("[RidePay] v5.8 Multi-Ride-Basis wartet auf Szene 'Altwalder_Kirmes 2'.");
            ModLog.Debug("[RidePay] Bei fehlendem Geld wird der Spieler an seine letzte sichere Position zurückgesetzt und der zuvor gespeicherte Zustand aller erkannten Spieler-Steuerungskomponenten wiederhergestellt.");
        }

        /// <summary>
        /// The reset comes first so the player reference, the safe pose and the snapshots from the
        /// previous scene never carry over, whatever scene is loaded.
        /// </summary>
        internal static void OnSceneLoaded(string sceneName)
        {
            ResetRuntimeState();
            _sceneActive = string.Equals(sceneName, TargetScene, StringComparison.Ordinal);
            if (!_sceneActive)
            {
                ModLog.Debug($"[RidePay] Szene '{sceneName}': Fahrterkennung deaktiviert.");
                return;
            }
            // Example: a load at t=40 means monitoring starts on the first Update with t ≥ 43.
            _activateAt = Time.unscaledTime + StartupDelaySeconds;
            ModLog.Debug($"[RidePay] Szene '{TargetScene}' geladen. E-bestätigte Erkennung startet in {StartupDelaySeconds:0} Sekunden.");
        }

        /// <summary>
        /// Needs a call every frame, because the E key is read through wasPressedThisFrame and a
        /// press on a skipped frame is lost.
        /// </summary>
        internal static void Update()
        {
            if (!_sceneActive) return;

            if (!_monitoringActive)
            {
                if (_activateAt < 0f || Time.unscaledTime < _activateAt) return;
                _monitoringActive = true;
                _activateAt = -1f;
                ModLog.Debug("[RidePay] E-bestätigte Fahrterkennung aktiv.");
            }

            // The key is tracked before the player lookup, so a press is still recorded on frames
            // where no player has been found yet.
            TrackEntryKey();
            FindLocalPlayerIfNeeded();
            if (_player == null) return;
            // Recovery runs before the parent is read, so during the recovery window the player
            // has just been detached and no seat is detected.
            RunRecoveryIfNeeded();

            Transform parent = _player.parent;
            Transform root = _player.root;
            if (parent != _lastParent)
            {
                ModLog.Debug($"[RidePay] Parent: {SafeName(_lastParent)} -> {SafeName(parent)} | Pfad={BuildPath(_player)}");
                _lastParent = parent;
            }
            if (root != _lastRoot)
            {
                ModLog.Debug($"[RidePay] Root: {SafeName(_lastRoot)} -> {SafeName(root)} | Pfad={BuildPath(_player)}");
                _lastRoot = root;
            }

            // Die letzte gemeinsame Plattform wird nur außerhalb des Sitzes gespeichert.
            if (!IsRideSeat(parent) && IsPlatformParent(parent))
            {
                // Stored only when the parent has a platform-like name and is not a seat. The pose
                // is in world space, which still holds after SetParent(null, true).
                _safePosition = _player.position;
                _safeRotation = _player.rotation;
                _hasSafePose = true;
                CaptureSafeComponentStates();
            }

            // Both checks are needed: a seat-like parent name, and an ancestor whose name contains
            // "---Ride---".
            bool isSeated = IsRideSeat(parent) && IsRideContext(_player);
            bool fareConfirmed = Time.unscaledTime - _lastEPressedAt <= EntryInputWindowSeconds;

            if (isSeated && !_rideHandled)
            {
                ModLog.Debug($"[RidePay-Timeline] SITZ ERKANNT | t={Time.unscaledTime:0.000} | seit E={Time.unscaledTime - _lastEPressedAt:0.000}s | Parent={SafeName(parent)}");
                // Set before every early return below, so a seating that is refused, unpriced or
                // free is still evaluated only once.
                _rideHandled = true;

                if (!fareConfirmed)
                {
                    ModLog.Warning($"[RidePay] Sitz erkannt, aber kein frischer E-Druck – keine Abbuchung | Parent={SafeName(parent)} | Pfad={BuildPath(_player)}");
                    return;
                }

                // Uses up the E press, so one press pays for one ride at most.
                _lastEPressedAt = -100f;
                string path = BuildPath(_player);
                // The full hierarchy path is registered even when no price is known for it.
                RideDiscovery.Register(path);

                // On failure the message still uses rideName as TryResolve returned it.
                if (!RideFareCatalog.TryResolve(path, out string rideName, out decimal fare))
                {
                    Hud.ShowMessage($"{rideName}: noch kein Preis eingetragen", 4f);
                    ModLog.Warning($"[RidePay] Unbekanntes Fahrgeschäft: {rideName} – keine Abbuchung | Pfad={path}");
                    return;
                }

                ModLog.Debug($"[RidePay] Fahrpreis erkannt: {rideName} | Preis={fare:0.00} € | Pfad={path}");
                // The closure check comes before the settings check, so closed rides eject the
                // player even when payments are turned off.
                if (RideInspectionManager.IsClosed(rideName))
                {
                    Hud.ShowMessage($"{rideName} ist durch den TÜV geschlossen", 5f);
                    EjectFromSeat();
                    ModLog.Warning($"[TÜV] Fahrgast-Einstieg blockiert: {rideName}");
                    return;
                }

                if (!ModSettings.Current.EnableRidePayments)
                {
                    ModLog.Debug($"[RidePay] RidePay deaktiviert – keine Abbuchung für {rideName}.");
                    return;
                }

                // The statistics are recorded only after a successful payment.
                if (MoneyManager.TryPay(fare, rideName))
                {
                    RideStatistics.RecordPaidRide(rideName, fare);
                    EconomyStatistics.RecordRideExpense(fare);
                    Hud.ShowMessage($"{rideName} bezahlt: -{fare:0.00} €", 3f);
                    ModLog.Debug($"[RidePay] Sitz-Einstieg nach E bestätigt; {fare:0.00} € für {rideName} abgebucht | Parent={SafeName(parent)} | Pfad={path}");
                }
                else
                {
                    Hud.ShowMessage($"Nicht genug Geld für {rideName} ({fare:0.00} €)", 5f);
                    EjectFromSeat();
                    Hud.ShowMessage("Nicht genug Geld – Einstieg verhindert", 4f);
                    ModLog.Warning($"[RidePay] Zahlung für {rideName} nicht möglich. Spieler wurde aus dem Sitz gelöst und versetzt | Pfad={BuildPath(_player)}");
                }
                // Returning here skips the leave-seat check on the same frame, because
                // _rideHandled was just set.
                return;
            }

            // Release needs the root to be a human object. While the player stays under any other
            // root without a seat parent, the flag stays set.
            if (!isSeated && _rideHandled && IsHumanRoot(root))
            {
                _rideHandled = false;
                ModLog.Debug("[RidePay] Spieler hat den Sitz verlassen – nächste Fahrt freigegeben.");
            }
        }

        /// <summary>
        /// Lets other code eject the player. It does nothing until a player has been found.
        /// </summary>
        internal static void RejectCurrentSeat(string reason)
        {
            if (_player == null) return;
            ModLog.Warning("[RidePay] Externe Sitzsperre: " + reason);
            EjectFromSeat();
        }

        /// <summary>
        /// Order matters: detach while keeping the world pose, disable the CharacterController so
        /// it does not override the teleport, move, restore the state, then turn the controller
        /// back on and start the recovery window.
        /// </summary>
        private static void EjectFromSeat()
        {
            if (_player == null) return;
            try
            {
                // The safe pose is used with a 0.12 lift. Without one, the player is raised 0.35
                // units from where they are now.
                Vector3 target = _hasSafePose
                    ? _safePosition + Vector3.up * 0.12f
                    : _player.position + Vector3.up * 0.35f;
                Quaternion rotation = _hasSafePose ? _safeRotation : _player.rotation;
                // With worldPositionStays set to true, the world pose is kept while the parent is
                // removed.
                _player.SetParent(null, true);
                SetControllerEnabled(false);
                _player.SetPositionAndRotation(target, rotation);
                RestoreSafeComponentStates();
                RestorePlayerMovementState();
                RestorePlayerCameraState();
                SetControllerEnabled(true);
                _recoveryUntil = Time.unscaledTime + RecoverySeconds;
                _rideHandled = false;
                // Clearing the press means the next seating needs a new E press before it can be
                // billed.
                _lastEPressedAt = -100f;
                _lastParent = _player.parent;
                _lastRoot = _player.root;
                ModLog.Warning($"[RidePay] Immediate-Recovery ausgeführt | Position={_player.position} | SafePose={_hasSafePose} | Pfad={BuildPath(_player)}");
            }
            catch (Exception exception)
            {
                ModLog.Error($"[RidePay] Immediate-Recovery fehlgeschlagen: {exception}");
            }
        }

        /// <summary>
        /// Until the deadline, each call detaches the player again and writes the pose, the
        /// component state, movement and camera back. Any re-parenting or locking during that time
        /// is therefore undone on the next frame.
        /// </summary>
        private static void RunRecoveryIfNeeded()
        {
            if (_player == null || _recoveryUntil < 0f) return;
            // Example: an ejection at t=20 sets the deadline to 21.5, and the first Update after
            // 21.5 ends recovery without reapplying anything.
            if (Time.unscaledTime > _recoveryUntil)
            {
                _recoveryUntil = -1f;
                ModLog.Debug("[RidePay] Bewegungs-Rücksetzung abgeschlossen.");
                return;
            }
            try
            {
                if (_player.parent != null)
                    _player.SetParent(null, true);
                if (_hasSafePose)
                    _player.SetPositionAndRotation(_safePosition + Vector3.up * 0.12f, _safeRotation);
                RestoreSafeComponentStates();
                RestorePlayerMovementState();
                RestorePlayerCameraState();
                SetControllerEnabled(true);
            }
            catch { }
        }

        /// <summary>
        /// Clears the static block flags even when no PlayerMovement instance is found, because
        /// those flags are static.
        /// </summary>
        private static void RestorePlayerMovementState()
        {
            try
            {
                var movement = PlayerMovement.Instance;
                // FindObjectOfType only returns active objects, so an inactive PlayerMovement is
                // not used here.
                if (movement == null) movement = UnityEngine.Object.FindObjectOfType<PlayerMovement>();
                PlayerMovement.Block_Moving = false;
                PlayerMovement.Block_Zoom = false;
                if (movement == null) return;
                movement.enabled = true;
                movement.Lock_Cam_Rotation = false;
                movement.Locked_Free_View = false;
                movement.locked_Free_View = false;
                movement.stop_Head_Moving = false;
                movement.move_Head_Up_Down = true;
                // Zeroes the buffered movement vectors so that no leftover input moves the player
                // after the teleport.
                movement.moving = Vector2.zero;
                movement.to_Moving = Vector2.zero;
                movement.moveDirection = Vector3.zero;
                var controller = movement.controller;
                if (controller != null) controller.enabled = true;
                if (movement.AudioListener != null) movement.AudioListener.enabled = true;
                ModLog.Debug($"[RidePay] PlayerMovement-Reset: " +
                    $"BlockMoving={PlayerMovement.Block_Moving}, " +
                    $"BlockZoom={PlayerMovement.Block_Zoom}, " +
                    $"CamLock={movement.Lock_Cam_Rotation}, " +
                    $"FreeViewLock={movement.Locked_Free_View}");
            }
            catch (Exception exception)
            {
                ModLog.Warning("[RidePay] PlayerMovement-Reset fehlgeschlagen: " + exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Turns off every camera, inactive ones included, whose hierarchy looks like a ride,
        /// except the player camera. It then activates the player camera and makes it the current
        /// one.
        /// </summary>
        private static void RestorePlayerCameraState()
        {
            try
            {
                var movement = PlayerMovement.Instance;
                if (movement == null) movement = UnityEngine.Object.FindObjectOfType<PlayerMovement>();

                var allCameras = UnityEngine.Object.FindObjectsOfType<Camera>(true);
                Camera playerCamera = null;
                // The camera on cam_Trans is preferred. The first child camera of PlayerMovement
                // is used only when that is missing.
                if (movement != null && movement.cam_Trans != null)
                    playerCamera = movement.cam_Trans.GetComponent<Camera>();
                foreach (var camera in allCameras)
                {
                    if (camera == null) continue;
                    if (!IsTransformInRideContext(camera.transform)) continue;
                    if (camera == playerCamera) continue;
                    camera.enabled = false;
                }

                if (playerCamera == null && movement != null)
                {
                    var candidates = movement.GetComponentsInChildren<Camera>(true);
                    if (candidates != null && candidates.Length > 0) playerCamera = candidates[0];
                }

                if (playerCamera != null)
                {
                    playerCamera.gameObject.SetActive(true);
                    playerCamera.enabled = true;
                    // Sets the player camera as Camera.current after it has been enabled above.
                    Camera.SetupCurrent(playerCamera);
                }

                if (movement != null)
                {
                    movement.Lock_Cam_Rotation = false;
                    movement.Locked_Free_View = false;
                    movement.locked_Free_View = false;
                }
                ModLog.Debug("[RidePay] Kamera-Reset ausgeführt | PlayerCam=" + SafeName(playerCamera != null ? playerCamera.transform : null));
            }
            catch (Exception exception)
            {
                ModLog.Warning("[RidePay] Kamera-Reset fehlgeschlagen: " + exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Checks the transform itself and up to 31 ancestors, true on a seat-like name or on a
        /// name containing "---Ride---" or "OnRide". Any exception gives false.
        /// </summary>
        private static bool IsTransformInRideContext(Transform transform)
        {
            try
            {
                Transform current = transform;
                int depth = 0;
                // The post-increment stops after 32 levels at most, so very deep or unusual
                // hierarchies cannot loop forever.
                while (current != null && depth++ < 32)
                {
                    string name = SafeName(current);
                    if (IsRideSeat(current) || name.IndexOf("---Ride---", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("OnRide", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                    current = current.parent;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Writes only when the value differs. A missing player or any other exception is
        /// swallowed.
        /// </summary>
        private static void SetControllerEnabled(bool enabled)
        {
            try
            {
                var controller = _player.GetComponent<CharacterController>();
                if (controller != null && controller.enabled != enabled)
                    controller.enabled = enabled;
            }
            catch { }
        }

        /// <summary>
        /// Throttled: a capture at t=5.0 allows the next one at t ≥ 5.35, even though the platform
        /// check passes on every frame.
        /// </summary>
        private static void CaptureSafeComponentStates()
        {
            if (_player == null || Time.unscaledTime < _nextStateCapture) return;
            _nextStateCapture = Time.unscaledTime + 0.35f;
            try
            {
                // The old snapshot is replaced as a whole. If an exception stops the loop, the
                // list holds only the components read so far.
                _safeComponentStates.Clear();
                foreach (var component in _player.GetComponents<Component>())
                {
                    if (component == null) continue;
                    var state = new ComponentState { Component = component };
                    // CharacterController derives from Collider, not Behaviour, so its enabled
                    // flag needs its own field.
                    if (component is Behaviour behaviour) state.Enabled = behaviour.enabled;
                    if (component is CharacterController characterController) state.CharacterControllerEnabled = characterController.enabled;
                    if (component is Rigidbody rigidbody)
                    {
                        state.RigidbodyKinematic = rigidbody.isKinematic;
                        state.RigidbodyUseGravity = rigidbody.useGravity;
                    }

                    var type = component.GetType();
                    // Types whose names don't look like control types keep only their enabled and
                    // Rigidbody flags, with no reflected values.
                    if (!IsLikelyPlayerControlType(type))
                    {
                        _safeComponentStates.Add(state);
                        continue;
                    }

                    // Reflection finds only public members with these exact names. The Values
                    // dictionary compares keys case-insensitively, so names that differ only in
                    // case share one entry.
                    CaptureNamedMembers(component, type, PositiveControlMembers, state.Values);
                    CaptureNamedMembers(component, type, NegativeSeatMembers, state.Values);
                    CaptureNamedMembers(component, type, new[] { "Movement_Mode", "MovementMode", "movementMode" }, state.Values);

                    _safeComponentStates.Add(state);
                }
                ModLog.Debug($"[RidePay] Sicherer Steuerungszustand gespeichert: {_safeComponentStates.Count} Komponenten.");
            }
            catch (Exception exception)
            {
                ModLog.Warning("[RidePay] Steuerungszustand konnte nicht gespeichert werden: " + exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Writes in this order: enabled and Rigidbody flags, then reflected values, then forced
        /// booleans. Last, every CharacterController in the hierarchy is enabled, whatever was
        /// saved.
        /// </summary>
        private static void RestoreSafeComponentStates()
        {
            if (_player == null) return;
            foreach (var state in _safeComponentStates)
            {
                var component = state.Component;
                if (component == null) continue;
                try
                {
                    if (component is Behaviour behaviour && state.Enabled.HasValue) behaviour.enabled = state.Enabled.Value;
                    if (component is CharacterController characterController && state.CharacterControllerEnabled.HasValue)
                        characterController.enabled = state.CharacterControllerEnabled.Value;
                    if (component is Rigidbody rigidbody)
                    {
                        if (state.RigidbodyKinematic.HasValue) rigidbody.isKinematic = state.RigidbodyKinematic.Value;
                        if (state.RigidbodyUseGravity.HasValue) rigidbody.useGravity = state.RigidbodyUseGravity.Value;
                    }

                    var type = component.GetType();
                    foreach (var pair in state.Values)
                    {
                        TryWriteMember(component, type, pair.Key, pair.Value);
                    }

                    // The forced values win over the captured ones: a captured isSitting of true
                    // is written first and then overwritten with false.
                    if (IsLikelyPlayerControlType(type))
                    {
                        foreach (string name in PositiveControlMembers)
                            TryWriteBoolean(component, type, name, true);
                        foreach (string name in NegativeSeatMembers)
                            TryWriteBoolean(component, type, name, false);
                    }
                }
                catch { }
            }

            try
            {
                var controllers = _player.GetComponentsInChildren<CharacterController>(true);
                foreach (var c in controllers)
                    if (c != null) c.enabled = true;
            }
            catch { }
        }

        /// <summary>
        /// Case-insensitive substring match on the full type name. A null type becomes an empty
        /// string and gives false.
        /// </summary>
        private static bool IsLikelyPlayerControlType(Type type)
        {
            string name = type?.FullName ?? string.Empty;
            return name.IndexOf("Player", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Movement", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Controller", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Character", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A readable property without index parameters is preferred over a field of the same name.
        /// Null values are not stored, so they are never written back.
        /// </summary>
        private static void CaptureNamedMembers(Component component, Type type, IEnumerable<string> names, Dictionary<string, object> values)
        {
            foreach (string name in names)
            {
                try
                {
                    var property = type.GetProperty(name);
                    if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
                    {
                        object value = property.GetValue(component);
                        if (value != null) values[name] = value;
                        continue;
                    }
                    var field = type.GetField(name);
                    if (field != null)
                    {
                        object value = field.GetValue(component);
                        if (value != null) values[name] = value;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes only to members typed exactly as bool. Other members with these names are left
        /// alone.
        /// </summary>
        private static void TryWriteBoolean(Component component, Type type, string name, bool value)
        {
            try
            {
                var property = type.GetProperty(name);
                if (property != null && property.CanWrite && property.PropertyType == typeof(bool))
                {
                    property.SetValue(component, value);
                    return;
                }
                var field = type.GetField(name);
                if (field != null && field.FieldType == typeof(bool))
                    field.SetValue(component, value);
            }
            catch { }
        }

        /// <summary>
        /// Any failed conversion or write, such as a read-only field, is caught here and skipped.
        /// </summary>
        private static void TryWriteMember(Component component, Type type, string name, object value)
        {
            try
            {
                var property = type.GetProperty(name);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(component, ConvertValue(value, property.PropertyType));
                    return;
                }
                var field = type.GetField(name);
                if (field != null)
                    field.SetValue(component, ConvertValue(value, field.FieldType));
            }
            catch { }
        }

        /// <summary>
        /// Enums go through Int32: a stored value of 2 becomes the enum member with value 2. Types
        /// that Convert.ChangeType cannot handle throw, and the caller catches that.
        /// </summary>
        private static object ConvertValue(object value, Type targetType)
        {
            if (value == null || targetType.IsInstanceOfType(value)) return value;
            if (targetType.IsEnum) return Enum.ToObject(targetType, Convert.ToInt32(value));
            return Convert.ChangeType(value, targetType);
        }

        private static void TrackEntryKey()
        {
            try
            {
                var keyboard = Keyboard.current;
                // wasPressedThisFrame is true only on the frame of the press.
                if (keyboard != null && keyboard.eKey.wasPressedThisFrame)
                {
                    _lastEPressedAt = Time.unscaledTime;
                    ModLog.Debug($"[RidePay-Timeline] E REGISTRIERT | t={_lastEPressedAt:0.000} | Parent={SafeName(_player?.parent)}");
                    ModLog.Debug("[RidePay] E-Druck registriert; warte kurz auf Sitz-Parent.");
                }
            }
            catch (Exception exception)
            {
                ModLog.Warning("[RidePay] E-Eingabe konnte nicht gelesen werden: " + exception.Message);
            }
        }

        /// <summary>
        /// Walks up from the main camera first, then scans the active GameObjects. The first name
        /// match wins.
        /// </summary>
        private static void FindLocalPlayerIfNeeded()
        {
            // Example: a failed search at t=3.2 means the next attempt comes at t ≥ 4.2.
            if (_player != null || Time.unscaledTime < _nextPlayerSearch) return;
            _nextPlayerSearch = Time.unscaledTime + PlayerSearchInterval;
            try
            {
                var camera = Camera.main;
                if (camera != null)
                {
                    Transform current = camera.transform;
                    int depth = 0;
                    while (current != null && depth++ < 32)
                    {
                        if (IsPlayerName(SafeName(current))) { SetPlayer(current); return; }
                        current = current.parent;
                    }
                }
                // Nur aktive Objekte prüfen.
                foreach (var obj in UnityEngine.Object.FindObjectsOfType<GameObject>())
                {
                    // The camera walk does not check activeInHierarchy, but this scan skips
                    // inactive objects.
                    if (obj == null || !obj.activeInHierarchy || !IsPlayerName(obj.name)) continue;
                    SetPlayer(obj.transform);
                    break;
                }
            }
            catch (Exception exception)
            {
                ModLog.Warning("[RidePay] Spielersuche fehlgeschlagen: " + exception.Message);
            }
        }

        /// <summary>
        /// If the player is already seated on a ride when found, _rideHandled starts true, so that
        /// seating is never billed.
        /// </summary>
        private static void SetPlayer(Transform player)
        {
            _player = player;
            _lastParent = player.parent;
            _lastRoot = player.root;
            // Uses the same seat and ride test as Update, so the state here matches what the next
            // frame would see.
            _rideHandled = IsRideSeat(_lastParent) && IsRideContext(player);
            ModLog.Debug($"[RidePay] Lokaler Spieler erkannt: {BuildPath(player)} | Parent={SafeName(_lastParent)} | Root={SafeName(_lastRoot)}");
        }

        private static bool IsPlatformParent(Transform parent)
        {
            string name = SafeName(parent);
            return name.Equals("Platte", StringComparison.OrdinalIgnoreCase)
                || name.IndexOf("Platform", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Name-based only. A null parent becomes "&lt;null&gt;" and matches nothing. The two
        /// "Onride"/"OnRide" checks are the same under ignore-case.
        /// </summary>
        private static bool IsRideSeat(Transform parent)
        {
            string name = SafeName(parent);
            return name.StartsWith("cam.", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("cam_", StringComparison.OrdinalIgnoreCase)
                || name.Equals("cam", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Onride", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("OnRide", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks for the "---Ride---" marker on the player or up to 31 ancestors.
        /// </summary>
        private static bool IsRideContext(Transform player)
        {
            Transform current = player;
            int depth = 0;
            while (current != null && depth++ < 32)
            {
                if (SafeName(current).IndexOf("---Ride---", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                current = current.parent;
            }
            return false;
        }

        /// <summary>
        /// A root counts as human only when its name contains one of the two player markers.
        /// </summary>
        private static bool IsHumanRoot(Transform root)
        {
            return IsPlayerName(SafeName(root));
        }

        private static bool IsPlayerName(string name)
        {
            return name.IndexOf("Human_Male", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Human_Female", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The rotation is reset to identity, because a default Quaternion is all zeros and not a
        /// valid rotation.
        /// </summary>
        private static void ResetRuntimeState()
        {
            _sceneActive = false;
            _monitoringActive = false;
            _rideHandled = false;
            _activateAt = -1f;
            _nextPlayerSearch = 0f;
            _lastEPressedAt = -100f;
            _recoveryUntil = -1f;
            _hasSafePose = false;
            _safePosition = default;
            _safeRotation = Quaternion.identity;
            _safeComponentStates.Clear();
            _nextStateCapture = 0f;
            _player = null;
            _lastParent = null;
            _lastRoot = null;
        }

        /// <summary>
        /// Gives a slash-joined path from the top down. Over 32 levels, the topmost ancestors are
        /// cut off. The path is the key passed to the catalog and discovery calls, so changing its
        /// format changes their lookups.
        /// </summary>
        private static string BuildPath(Transform transform)
        {
            try
            {
                var names = new List<string>();
                Transform current = transform;
                int depth = 0;
                while (current != null && depth++ < 32)
                {
                    names.Add(current.name);
                    current = current.parent;
                }
                names.Reverse();
                return string.Join("/", names);
            }
            catch { return "<unbekannt>"; }
        }

        /// <summary>
        /// Maps null to "&lt;null&gt;" and any exception while reading the name to
        /// "&lt;unbekannt&gt;", so callers can always compare strings.
        /// </summary>
        private static string SafeName(Transform transform)
        {
            try { return transform == null ? "<null>" : transform.name; }
            catch { return "<unbekannt>"; }
        }
        /// <summary>
        /// One entry per captured component. Nullable flags stay null where the component isn't
        /// that type, and the restore then skips them.
        /// </summary>
        private sealed class ComponentState
        {
            internal Component Component;
            internal bool? Enabled;
            internal bool? CharacterControllerEnabled;
            internal bool? RigidbodyKinematic;
            internal bool? RigidbodyUseGravity;
            /// <summary>
            /// Holds the reflected values by member name, compared case-insensitively.
            /// </summary>
            internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
