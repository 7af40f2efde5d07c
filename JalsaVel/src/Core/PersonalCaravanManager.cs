/*
 * Keeps one personal caravan for the local player in a JSON record, and shows it by cloning a
 * caravan object that already exists in the scene. Buying and selling go through MoneyManager.
 * Placing, moving and rotating change the saved pose and write it to disk straight away, then copy
 * it onto the live clone if there is one. After startup or a scene load, the clone is created by
 * Update once a delay has passed, and only in the scene named in the record. Every public action
 * also writes a German text into Status for the UI.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JalsaVel.Core
{
    // Einfaches persönliches Objekt des lokalen Spielers.
    internal static class PersonalCaravanManager
    {
        /// <summary>
        /// The persisted record. Rotation is stored as Euler angles in degrees, SourceName is the
        /// name of the scene object to clone, and Scale is a multiplier on the source's scale that
        /// is clamped to between 0.5 and 2 when the clone is spawned.
        /// </summary>
        private sealed class CaravanSave
        {
            public bool Owned { get; set; }
            public bool Placed { get; set; }
            public string Scene { get; set; } = "";
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
            public float RotX { get; set; }
            public float RotY { get; set; }
            public float RotZ { get; set; }
            public string SourceName { get; set; } = "caravan_01b";
            public float Scale { get; set; } = 1f;
        }

        internal static readonly decimal PurchasePrice = 25000m;
        internal static readonly decimal SalePrice = 12500m;
        private const string Prefix = "[Wohnwagen]";

        private static CaravanSave save = new CaravanSave();
        private static GameObject spawned;
        private static bool rebuildPending;
        private static float rebuildAt;
        private static string currentScene = "";
        private static string status = "Wohnwagen wird geladen …";

        /// <summary>
        /// The null-conditional checks let these properties return false or an empty string if the
        /// loaded record is null.
        /// </summary>
        internal static bool Owned => save?.Owned == true;
        internal static bool Placed => save?.Placed == true;
        internal static string PlacedScene => save?.Scene ?? "";
        internal static string Status => status;
        internal static GameObject SpawnedObject => spawned;

        internal static void Initialize()
        {
            save = JsonFile.LoadOrCreate(
                ModPaths.PersonalCaravanFile,
                () => new CaravanSave());

            currentScene = SceneManager.GetActiveScene().name ?? "";
            // Spawning is not done here; Update does it 1.5 seconds of unscaled time later.
            QueueRebuild(1.5f);
            status = Owned
                ? (Placed ? "Wohnwagen steht auf " + save.Scene : "Wohnwagen gekauft · noch nicht platziert")
                : $"Noch kein Wohnwagen gekauft · Preis {PurchasePrice:N0} €";
        }

        internal static void OnSceneLoaded(string sceneName)
        {
            currentScene = sceneName ?? "";
            // The old clone is destroyed before the rebuild for the new scene is queued, so two
            // clones are never alive together.
            DestroySpawned();
            QueueRebuild(2.0f);
        }

        internal static void Update()
        {
            if (rebuildPending && Time.unscaledTime >= rebuildAt)
            {
                rebuildPending = false;
                TrySpawnForCurrentScene();
            }
        }

        internal static bool Purchase()
        {
            if (Owned)
            {
                status = "Du besitzt bereits einen Wohnwagen.";
                // Owning one already counts as success, and nothing is charged.
                return true;
            }

            if (!MoneyManager.TryPay(PurchasePrice, "Wohnwagen kaufen"))
            {
                status = $"Nicht genug Geld · benötigt {PurchasePrice:N0} €";
                return false;
            }

            save.Owned = true;
            save.Placed = false;
            Save();
            status = "Wohnwagen gekauft. Du kannst ihn jetzt aufstellen.";
            UI.Hud.ShowMessage("🚐 Wohnwagen gekauft!", 4f);
            return true;
        }

        internal static bool Sell()
        {
            if (!Owned)
            {
                status = "Du besitzt keinen Wohnwagen.";
                return false;
            }

            // The pose is cleared and written to disk before the sale money is added. SourceName
            // is kept for a later purchase.
            DestroySpawned();
            save.Owned = false;
            save.Placed = false;
            save.Scene = "";
            save.X = save.Y = save.Z = 0f;
            save.RotX = save.RotY = save.RotZ = 0f;
            save.Scale = 1f;
            Save();

            decimal credited = MoneyManager.AddMoney(
                SalePrice, "Verkauf Wohnwagen",
                "Persönlicher Wohnwagen",
                "Sell");
            // The amount reported is what AddMoney returns, which may differ from SalePrice.
            status = $"Wohnwagen verkauft · +{credited:N2} €";
            UI.Hud.ShowMessage($"🚐 Wohnwagen verkauft: +{credited:N2} €", 5f);
            ModLog.Debug($"{Prefix} Wohnwagen verkauft für {credited:N2} €");
            OnlineManager.PublishNewspaperEvent(
                "caravan_sold",
                "🚐 Wohnwagen verkauft",
                $"{OnlineManager.ParkName} hat den persönlichen Schausteller-Wohnwagen für {credited:N2} € verkauft.",
                "Wohnwagen",
                credited,
                null);
            return true;
        }

        internal static bool PlaceInFrontOfPlayer()
        {
            if (!Owned)
            {
                status = "Kaufe zuerst deinen Wohnwagen.";
                return false;
            }

            Scene scene = SceneManager.GetActiveScene();
            if (!scene.IsValid() || scene.name == "Main_Menu_Scene" || scene.name == "Character_Editor")
            {
                status = "Wohnwagen kann nur auf einem Spielplatz aufgestellt werden.";
                return false;
            }

            Transform localPlayer = Patches.RidePayPatch.LocalPlayer;
            // Falls back to the main camera when no local player transform is known.
            Transform player = localPlayer != null ? localPlayer : Camera.main?.transform;
            if (player == null)
            {
                status = "Spielerposition nicht gefunden.";
                return false;
            }

            Vector3 forward = player.forward;
            forward.y = 0f;
            // The heading is flattened to the ground plane. If it is almost vertical (horizontal
            // length below 0.1), world forward is used instead, which avoids normalising a
            // near-zero vector.
            if (forward.sqrMagnitude < 0.01f)
                forward = Vector3.forward;
            forward.Normalize();

            // The caravan is placed 4.5 units ahead, at the player's own height, so on a slope it
            // can float or sink.
            Vector3 position = player.position + forward * 4.5f;
            position.y = player.position.y;

            save.Placed = true;
            save.Scene = scene.name;
            save.X = position.x;
            save.Y = position.y;
            save.Z = position.z;
            // The yaw is turned 180° from the player's heading. A yaw of 30 gives 210, and 270
            // gives 450, which is not wrapped here; Quaternion.Euler accepts it either way.
            save.RotY = player.eulerAngles.y + 180f;
            save.Scale = 1f;

            GameObject source = FindSourceCaravan();
            if (source != null)
            {
                save.SourceName = source.name;
                // Taking the source's X and Z tilt makes the clone stand the way the original
                // object does.
                Vector3 sourceEuler = source.transform.rotation.eulerAngles;
                save.RotX = sourceEuler.x;
                save.RotZ = sourceEuler.z;
            }

            Save();
            DestroySpawned();
            TrySpawnForCurrentScene();
            status = "Wohnwagen aufgestellt · " + save.Scene;
            UI.Hud.ShowMessage("🚐 Dein Wohnwagen wurde aufgestellt.", 4f);
            // The placement is saved even if spawning fails; the result only reports whether a
            // clone exists now.
            return spawned != null;
        }

        internal static void RemovePlacement()
        {
            if (!Owned || !Placed)
            {
                status = "Es ist kein Wohnwagen aufgestellt.";
                return;
            }

            // Ownership is kept; only the placement is cleared, so it can be placed again without
            // paying.
            save.Placed = false;
            save.Scene = "";
            Save();
            DestroySpawned();
            status = "Wohnwagen eingelagert. Du kannst ihn jederzeit neu aufstellen.";
            UI.Hud.ShowMessage("Wohnwagen eingelagert.", 3f);
        }

        internal static void Rotate(float degrees)
            => RotateY(degrees);

        internal static void RotateY(float degrees)
        {
            if (!Placed)
                return;
            // Mathf.Repeat wraps the angle into the range 0 to 360: 350 + 20 gives 10, and 5 - 15
            // gives 350.
            save.RotY = Mathf.Repeat(save.RotY + degrees, 360f);
            ApplyTransformAndSave($"Y {save.RotY:0.0}°");
        }

        internal static void RotateX(float degrees)
        {
            if (!Placed)
                return;
            save.RotX = Mathf.Repeat(save.RotX + degrees, 360f);
            ApplyTransformAndSave($"X {save.RotX:0.0}°");
        }

        internal static void RotateZ(float degrees)
        {
            if (!Placed)
                return;
            save.RotZ = Mathf.Repeat(save.RotZ + degrees, 360f);
            ApplyTransformAndSave($"Z {save.RotZ:0.0}°");
        }

        internal static void Move(float right, float forward, float up)
        {
            if (!Placed)
                return;
            // Right and forward follow the caravan's yaw only, while up stays world up. With RotY
            // 90, forward 1 moves about +1 on X, and right 1 moves about -1 on Z.
            Quaternion rotation = Quaternion.Euler(0f, save.RotY, 0f);
            Vector3 step = rotation * Vector3.right * right
                         + rotation * Vector3.forward * forward
                         + Vector3.up * up;
            save.X += step.x;
            save.Y += step.y;
            save.Z += step.z;
            ApplyTransformAndSave($"Position {save.X:0.00}/{save.Y:0.00}/{save.Z:0.00}");
        }

        internal static void ResetUpright()
        {
            if (!Placed)
                return;
            GameObject source = FindSourceCaravan();
            if (source != null)
            {
                // If no source object is found, the tilt is reset to exactly upright.
                Vector3 euler = source.transform.rotation.eulerAngles;
                save.RotX = euler.x;
                save.RotZ = euler.z;
                status = "Grundausrichtung von " + source.name + " übernommen.";
            }
            else
            {
                save.RotX = 0f;
                save.RotZ = 0f;
                status = "Grundausrichtung aufrecht zurückgesetzt.";
            }
            ApplyTransformAndSave(status);
        }

        internal static void FacePlayer()
        {
            if (!Placed)
                return;
            Transform localPlayer = Patches.RidePayPatch.LocalPlayer;
            Transform player = localPlayer != null
                            ? localPlayer
                            : Camera.main?.transform;
            if (player == null)
                return;
            Vector3 toPlayer = player.position - new Vector3(save.X, save.Y, save.Z);
            toPlayer.y = 0f;
            // When the player stands within 0.1 units of the caravan horizontally, no direction
            // can be worked out, so nothing changes.
            if (toPlayer.sqrMagnitude < 0.01f)
                return;
            // LookRotation points the caravan's forward axis at the player on the ground plane.
            save.RotY = Quaternion.LookRotation(toPlayer.normalized, Vector3.up).eulerAngles.y;
            ApplyTransformAndSave($"Wohnwagen zum Spieler ausgerichtet · Y {save.RotY:0.0}°");
        }

        /// <summary>
        /// The record is written to disk on every call, which includes each single rotation or move
        /// step. Only position and rotation are copied to the clone; scale is applied only at
        /// spawn.
        /// </summary>
        private static void ApplyTransformAndSave(string message)
        {
            Save();
            if (spawned != null)
            {
                spawned.transform.position = new Vector3(save.X, save.Y, save.Z);
                spawned.transform.rotation = Quaternion.Euler(save.RotX, save.RotY, save.RotZ);
            }
            status = message;
        }

        internal static bool TryGetInteractionTarget(
            Vector3 from,
            out GameObject caravan,
            out float distance)
        {
            caravan = spawned;
            distance = float.MaxValue;
            // The ordinal scene check keeps a clone that belongs to another scene from being
            // offered; in that case the distance stays at float.MaxValue.
            if (caravan == null || !Owned || !Placed || !string.Equals(save.Scene, currentScene, StringComparison.Ordinal))
                return false;
            distance = Vector3.Distance(from, caravan.transform.position);
            return true;
        }

        private static void QueueRebuild(float delay)
        {
            rebuildPending = true;
            // Queuing again replaces the earlier time instead of adding a second rebuild, and the
            // delay is never shorter than 0.1 seconds.
            rebuildAt = Time.unscaledTime + Math.Max(0.1f, delay);
        }

        private static void TrySpawnForCurrentScene()
        {
            if (!Owned || !Placed || save.Scene != currentScene || currentScene == "Character_Editor")
                return;

            GameObject source = FindSourceCaravan();
            if (source == null)
            {
                status = "Wohnwagen gespeichert · Originalobjekt in dieser Szene noch nicht gefunden.";
                ModLog.Warning($"[Wohnwagen] Kein caravan_-Quellobjekt in Szene '{currentScene}' gefunden.");
                return;
            }

            try
            {
                // Instantiate copies the source with all its components, but the clone is not
                // marked DontDestroyOnLoad.
                spawned = UnityEngine.Object.Instantiate(source);
                spawned.name = "GalriniaPersonalCaravan";
                // All scripts on the clone and its children, including inactive ones, are switched
                // off so the copy does not run the original's behaviour. A failure on one of them
                // is ignored and the loop goes on.
                foreach (MonoBehaviour behaviour in spawned.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour == null)
                        continue;
                    try
                    {
                        behaviour.enabled = false;
                    }
                    catch
                    {
                    }
                }

                spawned.transform.position = new Vector3(save.X, save.Y, save.Z);
                spawned.transform.rotation = Quaternion.Euler(save.RotX, save.RotY, save.RotZ);
                Vector3 sourceScale = source.transform.localScale;
                // Scale is relative to the source's local scale, so a Scale of 1 keeps the
                // original size.
                spawned.transform.localScale = sourceScale * Mathf.Clamp(save.Scale, 0.5f, 2f);
                // The source may be inactive, since FindSourceCaravan searches inactive objects
                // too, so the clone is switched on explicitly.
                spawned.SetActive(true);
                status = "Wohnwagen geladen · " + save.Scene;
                ModLog.Debug($"{Prefix} Wohnwagen geladen aus '{source.name}' bei {save.X:0.00}/{save.Y:0.00}/{save.Z:0.00}");
            }
            catch (Exception ex)
            {
                status = "Wohnwagen konnte nicht erzeugt werden.";
                ModLog.Error($"{Prefix} Spawn fehlgeschlagen: {ex}");
                // Removes any half-built clone so that spawned never points at a broken object.
                DestroySpawned();
            }
        }

        private static GameObject FindSourceCaravan()
        {
            // Scans every transform in the loaded scenes, including inactive ones, on each call.
            Transform[] transforms = UnityEngine.Object.FindObjectsOfType<Transform>(true);

            if (!string.IsNullOrWhiteSpace(save.SourceName))
            {
                // The saved name is tried first, ignoring case. The clone is excluded by its name,
                // and objects with no renderer are skipped because there would be nothing to see.
                Transform exact = transforms.FirstOrDefault(t =>
                    t != null &&
                    t.gameObject != null &&
                    t.gameObject.name != "GalriniaPersonalCaravan" &&
                    string.Equals(t.name, save.SourceName, StringComparison.OrdinalIgnoreCase) &&
                    t.GetComponentsInChildren<Renderer>(true).Length > 0);
                if (exact != null)
                    return exact.gameObject;
            }

            // As a fallback, any name containing either keyword is accepted, and the match with
            // the fewest renderers wins. Candidates with 3 and 12 renderers give the one with 3.
            Transform best = transforms
                .Where(t => t != null && t.gameObject != null)
                .Where(t => t.gameObject.name != "GalriniaPersonalCaravan")
                .Where(t => (t.name ?? "").IndexOf("caravan_", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (t.name ?? "").IndexOf("wohnwagen", StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(t => t.GetComponentsInChildren<Renderer>(true).Length > 0)
                .OrderBy(t => t.GetComponentsInChildren<Renderer>(true).Length)
                .FirstOrDefault();

            return best?.gameObject;
        }

        private static void DestroySpawned()
        {
            if (spawned == null)
                return;
            try
            {
                // Destroy takes effect at the end of the frame; clearing the field at once stops
                // the object from being used in the meantime.
                UnityEngine.Object.Destroy(spawned);
            }
            catch
            {
            }
            spawned = null;
        }

        /// <summary>
        /// Writes the whole record to the caravan save file.
        /// </summary>
        internal static void Save()
            => JsonFile.Save(ModPaths.PersonalCaravanFile, save);
    }
}
