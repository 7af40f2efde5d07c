/*
 * Keeps personal decoration copies in step with a server catalog and the caller's saved
 * placements. Update polls RefreshAsync through OnlineManager.RunOnlineOperation; a refresh swaps
 * in new catalog, unlock and placement lists, and when the signature of rows and catalog sources
 * changes it sets rebuildQueued. The next Update then destroys the copies and instantiates new
 * ones from the scene objects the items' paths name. Edit methods change the selected Placement in
 * place, move its copy at once and post the full row, while create, delete and admin calls post to
 * server RPCs and then refresh. The runtime dictionary, keyed by placement id, is the only link
 * between a row and its Unity object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using JalsaVel.Patches;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JalsaVel.Core
{
    /// <summary>
    /// Personal decorations: copies of scene objects that an admin registered in the catalog.
    /// Players unlock catalog items with DP and place copies per scene; the placements are saved
    /// for the caller only. Like PlayerAdBoardManager, async operations only change the lists and
    /// set flags; the Unity objects are built in Update.
    /// </summary>
    internal static class PlayerDecorationManager
    {
        /// <summary>
        /// Row shape of decoration_catalog. SourcePath is the slash path of the scene object that
        /// placements copy.
        /// </summary>
        internal sealed class CatalogItem
        {
            /// <summary>
            /// Placements and unlock rows point here; every lookup uses FirstOrDefault, so a
            /// repeated id resolves to the first row in list order.
            /// </summary>
            [JsonPropertyName("id")] public long Id { get; set; }
            [JsonPropertyName("display_name")] public string DisplayName { get; set; } = "";
            [JsonPropertyName("category")] public string Category { get; set; } = "Allgemein";
            [JsonPropertyName("source_scene")] public string SourceScene { get; set; } = "";
            [JsonPropertyName("source_path")] public string SourcePath { get; set; } = "";
            [JsonPropertyName("default_scale")] public float DefaultScale { get; set; } = 1f;
            /// <summary>
            /// Bounds for the placement factor, applied by CreatePlacement and ScaleSelected;
            /// AdminRegisterTarget keeps them within 0.05 to 20.
            /// </summary>
            [JsonPropertyName("min_scale")] public float MinScale { get; set; } = 0.25f;
            [JsonPropertyName("max_scale")] public float MaxScale { get; set; } = 3f;
            /// <summary>
            /// UnlockCatalogItem refuses any cost of zero or less, so such items come only through
            /// DefaultUnlocked or a server-side unlock row.
            /// </summary>
            [JsonPropertyName("unlock_dp_cost")] public int UnlockDpCost { get; set; }
            [JsonPropertyName("default_unlocked")] public bool DefaultUnlocked { get; set; }
            /// <summary>
            /// The player refresh requests only rows with enabled=true; the admin list loads both
            /// states.
            /// </summary>
            [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
            /// <summary>
            /// Free for everyone, or unlocked by this player (player_decoration_unlocks).
            /// </summary>
            [JsonIgnore] public bool Unlocked => DefaultUnlocked || unlockedIds.Contains(Id);
        }

        /// <summary>
        /// Row shape of player_decorations. Rotation is stored as Euler angles in degrees.
        /// </summary>
        internal sealed class Placement
        {
            /// <summary>
            /// Server-assigned; it keys the runtime dictionary and is what selectedId holds.
            /// </summary>
            [JsonPropertyName("id")] public long Id { get; set; }
            [JsonPropertyName("catalog_id")] public long CatalogId { get; set; }
            [JsonPropertyName("scene")] public string Scene { get; set; } = "";
            [JsonPropertyName("x")] public float X { get; set; }
            [JsonPropertyName("y")] public float Y { get; set; }
            [JsonPropertyName("z")] public float Z { get; set; }
            [JsonPropertyName("rot_x")] public float RotX { get; set; }
            [JsonPropertyName("rot_y")] public float RotY { get; set; }
            [JsonPropertyName("rot_z")] public float RotZ { get; set; }
            /// <summary>
            /// A factor on the source's world scale, not a size: 2 on a source of lossyScale (1.5,
            /// 1.5, 1.5) gives the copy a scale of (3, 3, 3).
            /// </summary>
            [JsonPropertyName("scale")] public float Scale { get; set; } = 1f;
            /// <summary>
            /// Taken from the catalog; an item the admin disabled or deleted keeps its number.
            /// </summary>
            [JsonIgnore] public string DisplayName => catalog.FirstOrDefault(x => x.Id == CatalogId)?.DisplayName ?? "Deko " + CatalogId;
        }

        /// <summary>
        /// RefreshAsync reads only this column and turns the rows into unlockedIds.
        /// </summary>
        private sealed class UnlockRow { [JsonPropertyName("catalog_id")] public long CatalogId { get; set; } }

        /// <summary>
        /// The copy and the source's world scale, which the placement scale multiplies.
        /// </summary>
        private sealed class RuntimeDecoration
        {
            /// <summary>
            /// Null checks on it go through Unity's equality, so a copy that Unity has already
            /// destroyed also counts as missing.
            /// </summary>
            internal GameObject Root;
            /// <summary>
            /// Taken once when the copy is made; every later scale edit multiplies this value
            /// rather than the copy's current scale, so repeated edits do not compound.
            /// </summary>
            internal Vector3 BaseScale;
        }

        /// <summary>
        /// Also sent as the limit of the placement query, so one scene never loads more rows than
        /// this.
        /// </summary>
        internal const int MaxPlacementsPerScene = 100;
        private const string NoTarget = "kein Objekt gewählt";
        /// <summary>
        /// Shared by the player and admin queries so both deserialize into the same CatalogItem
        /// shape.
        /// </summary>
        private const string CatalogColumns = "select=id,display_name,category,source_scene,source_path,default_scale,min_scale,max_scale,unlock_dp_cost,default_unlocked,enabled";
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Filled only by CreateCopy and emptied only by DestroyAll.
        /// </summary>
        private static readonly Dictionary<long, RuntimeDecoration> runtime = new();

        /// <summary>
        /// These lists are replaced whole by the refreshes rather than edited, so code holding an
        /// old reference still sees a complete list.
        /// </summary>
        private static List<CatalogItem> catalog = new();
        private static List<CatalogItem> adminCatalog = new();
        private static HashSet<long> unlockedIds = new();
        private static List<Placement> placements = new();
        private static string currentScene = "";
        /// <summary>
        /// Blocks overlapping refreshes; refreshQueuedUtc below marks when the flag was set, for
        /// the 7-second timeout in Update.
        /// </summary>
        private static bool refreshQueued;
        private static DateTime refreshQueuedUtc = DateTime.MinValue;
        /// <summary>
        /// Moves only when a refresh reached the current scene; MinValue makes the next Update poll
        /// at once.
        /// </summary>
        private static DateTime lastRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Chooses the 3 or 15 second interval, and while false every completed refresh queues a
        /// rebuild even with an unchanged signature.
        /// </summary>
        private static bool hasSuccessfulRefresh;
        private static bool rebuildQueued;
        /// <summary>
        /// Empty means unknown, so the next refresh always counts as a change.
        /// </summary>
        private static string signature = "";
        /// <summary>
        /// 0 means nothing is selected; CreatePlacement only selects ids above 0.
        /// </summary>
        private static long selectedId;
        private static string status = "Deko wird geladen …";
        /// <summary>
        /// The admin pick, set by AdminPickObjectInView and read by AdminRegisterTarget; an empty
        /// path means nothing was picked.
        /// </summary>
        private static string adminTargetName = NoTarget;
        private static string adminTargetPath = "";
        private static string adminTargetScene = "";

        /// <summary>
        /// Enabled catalog items only; Unlocked tells the player's state.
        /// </summary>
        internal static IReadOnlyList<CatalogItem> Catalog => catalog;
        /// <summary>
        /// A new array on every read, filtered by exact scene name, so two reads can differ when a
        /// refresh lands between them.
        /// </summary>
        internal static IReadOnlyList<Placement> PlacementsForScene => placements.Where(x => string.Equals(x.Scene, currentScene, StringComparison.Ordinal)).ToArray();
        internal static long SelectedPlacementId => selectedId;
        /// <summary>
        /// Null when nothing is selected or the selected id is gone after a refresh.
        /// </summary>
        internal static Placement SelectedPlacement => PlacementsForScene.FirstOrDefault(x => x.Id == selectedId);
        internal static string Status => status;
        internal static string CurrentScene => currentScene;
        /// <summary>
        /// All catalog rows, disabled ones included, as last loaded by AdminRefreshCatalog.
        /// </summary>
        internal static IReadOnlyList<CatalogItem> AdminCatalog => adminCatalog;
        internal static string AdminTargetName => adminTargetName;

        internal static void Initialize()
        {
            // QueueRefresh below returns at once while the online side is not configured; Update
            // queues the refresh once it is.
            currentScene = SceneManager.GetActiveScene().name ?? "";
            selectedId = 0;
            refreshQueued = false;
            refreshQueuedUtc = DateTime.MinValue;
            lastRefreshUtc = DateTime.MinValue;
            hasSuccessfulRefresh = false;
            // Makes the next Update rebuild from the lists already held, before any new data has
            // arrived.
            rebuildQueued = true;
            QueueRefresh(true);
        }

        internal static void OnSceneLoaded(string sceneName)
        {
            currentScene = sceneName ?? "";
            selectedId = 0;
            // The copies belong to the old scene; the new scene's placements are loaded at once.
            DestroyAll();
            // Emptied so the menu shows nothing from the old scene until the new refresh lands.
            placements = new();
            signature = "";
            rebuildQueued = true;
            // Clears a refresh still running for the old scene so the call below can start one;
            // that old result is later dropped by the scene check in RefreshAsync.
            refreshQueued = false;
            refreshQueuedUtc = DateTime.MinValue;
            lastRefreshUtc = DateTime.MinValue;
            hasSuccessfulRefresh = false;
            QueueRefresh(true);
        }

        internal static void Update()
        {
            if (!OnlineManager.IsConfigured) return;

            // A refresh still flagged after 7 seconds is treated as lost, so polling resumes.
            if (refreshQueued && refreshQueuedUtc != DateTime.MinValue
                && (DateTime.UtcNow - refreshQueuedUtc).TotalSeconds >= 7)
            {
                refreshQueued = false;
                refreshQueuedUtc = DateTime.MinValue;
                ModLog.Debug("[Deko] Refresh verdrängt – automatischer Neuversuch.");
            }

            // Every 3 seconds until the first success, then every 15.
            var interval = hasSuccessfulRefresh ? 15.0 : 3.0;
            // The interval counts from the last refresh that reached this scene, not from the last
            // attempt.
            if (!refreshQueued && (DateTime.UtcNow - lastRefreshUtc).TotalSeconds >= interval)
                QueueRefresh(true);

            if (rebuildQueued)
            {
                // The flag is cleared before Rebuild, so a refresh that sets it again is handled
                // by a later Update.
                rebuildQueued = false;
                Rebuild();
            }
        }

        internal static void QueueRefresh(bool silent = false)
        {
            // A call while a refresh is queued is ignored, a manual one included, and then its
            // signature reset below is skipped as well.
            if (refreshQueued || !OnlineManager.IsConfigured) return;
            // "Neu laden" rebuilds the copies even when nothing changed on the server.
            if (!silent) signature = "";
            refreshQueued = true;
            refreshQueuedUtc = DateTime.UtcNow;
            OnlineManager.RunOnlineOperation(async () =>
            {
                try
                {
                    await RefreshAsync();
                    // Reached only when RefreshAsync did not throw; the finally clears the flag
                    // either way, so polling goes on after a failure.
                    hasSuccessfulRefresh = true;
                }
                finally
                {
                    refreshQueued = false;
                    refreshQueuedUtc = DateTime.MinValue;
                }
            }, "Deko wird geladen …", silent);
        }

        private static async Task RefreshAsync()
        {
            // Captured before the awaits and compared with currentScene after them, to notice a
            // scene change in between.
            var scene = currentScene;
            var catalogJson = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/decoration_catalog?" + CatalogColumns
                + "&enabled=eq.true&order=category.asc,display_name.asc&limit=500");
            // Both lists are scoped to the caller by the server.
            var unlockJson = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/player_decoration_unlocks?select=catalog_id&order=catalog_id.asc&limit=1000");
            var placementJson = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/player_decorations?"
                + "select=id,catalog_id,scene,x,y,z,rot_x,rot_y,rot_z,scale&scene=eq." + Uri.EscapeDataString(scene)
                + "&order=id.asc&limit=" + MaxPlacementsPerScene);
            // All three responses are fetched and parsed before any field is assigned, so a failed
            // request or parse leaves the old lists untouched.
            var nextCatalog = JsonSerializer.Deserialize<List<CatalogItem>>(catalogJson, JsonOptions) ?? new();
            var nextUnlocks = JsonSerializer.Deserialize<List<UnlockRow>>(unlockJson, JsonOptions) ?? new();
            var rows = JsonSerializer.Deserialize<List<Placement>>(placementJson, JsonOptions) ?? new();
            // The catalog and unlocks do not depend on the scene, so they are kept even when the
            // placements are then dropped.
            catalog = nextCatalog;
            unlockedIds = nextUnlocks.Select(x => x.CatalogId).ToHashSet();
            // A result for a scene the player has already left is dropped; OnSceneLoaded queued
            // the refresh for the new one.
            if (!string.Equals(scene, currentScene, StringComparison.Ordinal)) return;
            var next = BuildSignature(rows);
            var contentChanged = !string.Equals(signature, next, StringComparison.Ordinal);
            placements = rows;
            signature = next;
            lastRefreshUtc = DateTime.UtcNow;
            status = $"{placements.Count} Deko-Objekt(e) platziert · {catalog.Count(x => x.Unlocked)}/{catalog.Count} freigeschaltet";
            // After the first success only a signature change rebuilds; X going from 1.2341 to
            // 1.2344 keeps "1.234" and rebuilds nothing.
            if (!hasSuccessfulRefresh || contentChanged) rebuildQueued = true;
            ModLog.Debug($"[Deko] Refresh OK · Szene='{currentScene}' · Katalog={catalog.Count} · Platziert={placements.Count}");
        }

        internal static void SelectPlacement(long id) => selectedId = id;

        internal static void UnlockCatalogItem(long id)
        {
            var item = catalog.FirstOrDefault(x => x.Id == id);
            if (item == null) { status = "Deko nicht im Katalog."; return; }
            if (item.Unlocked) { status = item.DisplayName + " ist bereits freigeschaltet."; return; }
            if (item.UnlockDpCost <= 0) { status = item.DisplayName + " gibt es nur per Event/Admin."; return; }
            // Checked against the balance held locally, so no request is sent for a price already
            // known to be too high.
            if (OnlineManager.LoyaltyPoints < item.UnlockDpCost) { status = $"Nicht genug DP. Benötigt: {item.UnlockDpCost:N0} DP."; return; }
            status = item.DisplayName + " wird freigeschaltet …";
            OnlineManager.RunOnlineOperation(async () =>
            {
                // The server checks the price against the caller's loyalty_points and deducts it.
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/unlock_decoration_item", new { p_item_id = id });
                // Replaced, not changed in place, because the menu reads the set meanwhile.
                unlockedIds = new HashSet<long>(unlockedIds) { id };
                status = $"Freigeschaltet: {item.DisplayName} · -{item.UnlockDpCost:N0} DP";
                // The DP were deducted on the server only, so a full sync is requested afterwards.
                OnlineManager.RequestFullSync();
            }, "Deko wird freigeschaltet …", false);
        }

        internal static void PlaceCatalogItem(long id)
        {
            var item = catalog.FirstOrDefault(x => x.Id == id);
            if (item == null) { status = "Deko nicht im Katalog."; return; }
            var player = RidePayPatch.LocalPlayer;
            // Falls back to the main camera when no local player transform is found.
            var playerTransform = player != null ? player : Camera.main?.transform;
            if (playerTransform == null) { status = "Spieler/Kamera nicht gefunden."; return; }
            // Two units ahead on the horizontal plane, turned to face the player.
            var forward = playerTransform.forward; forward.y = 0;
            // Looking straight up or down leaves almost no horizontal part (squared length below
            // 0.01), so world forward is used instead.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward = forward.normalized;
            var pos = playerTransform.position + forward * 2f;
            // Facing +Z: Atan2(0, 1) is 0°, plus 180 gives 180, so the object's front points back
            // at the player; facing +X gives 90 + 180 = 270.
            var yaw = NormalizeAngle(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg + 180f);
            CreatePlacement(item, pos, new Vector3(0, yaw, 0), item.DefaultScale);
        }

        internal static void DuplicateSelected()
        {
            var p = SelectedPlacement;
            if (p == null) return;
            var item = catalog.FirstOrDefault(x => x.Id == p.CatalogId);
            if (item == null) { status = "Diese Deko ist nicht mehr im Katalog."; return; }
            // The copy sits one unit to the right of the original, in the original's heading.
            var pos = new Vector3(p.X, p.Y, p.Z) + Quaternion.Euler(0, p.RotY, 0) * Vector3.right;
            CreatePlacement(item, pos, new Vector3(p.RotX, p.RotY, p.RotZ), p.Scale);
        }

        private static void CreatePlacement(CatalogItem item, Vector3 pos, Vector3 rot, float scale)
        {
            if (!item.Unlocked) { status = item.DisplayName + " ist noch gesperrt."; return; }
            // Counted from the rows held for this scene, which the capped query keeps at 100 or
            // fewer.
            if (PlacementsForScene.Count >= MaxPlacementsPerScene) { status = $"Maximal {MaxPlacementsPerScene} Deko-Objekte pro Map."; return; }
            // Nothing is saved that could not be shown on this map.
            if (FindSource(item.SourcePath) == null) { status = $"Quellobjekt '{item.SourcePath}' fehlt in dieser Szene (Katalog: {item.SourceScene})."; return; }
            // An item's DefaultScale of 5 with a range of 0.25–3 is saved as 3.
            scale = Mathf.Clamp(scale, item.MinScale, item.MaxScale);
            // Captured now, so the row is saved for the scene the player placed it in even if the
            // scene changes before the request runs.
            var scene = currentScene;
            status = item.DisplayName + " wird platziert …";
            OnlineManager.RunOnlineOperation(async () =>
            {
                var createdJson = await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/create_my_decoration", new
                {
                    p_catalog_id = item.Id,
                    p_scene = scene,
                    p_x = pos.x,
                    p_y = pos.y,
                    p_z = pos.z,
                    p_rot_x = rot.x,
                    p_rot_y = rot.y,
                    p_rot_z = rot.z,
                    p_scale = scale
                });
                // The new id may arrive bare or quoted; if it does not parse the selection stays.
                long.TryParse((createdJson ?? "").Trim().Trim('"'), out var newId);
                // Refreshed before selecting, so the new id is in the list SelectedPlacement
                // reads; after a scene change the refresh is dropped and the id finds no row.
                await RefreshAsync();
                if (newId > 0) selectedId = newId;
                status = "Deko platziert: " + item.DisplayName;
            }, "Deko wird platziert …");
        }

        /// <summary>
        /// World axes, matching the X/Y/Z position the menu shows.
        /// </summary>
        internal static void MoveSelected(float dx, float dy, float dz)
        {
            var p = SelectedPlacement;
            if (p == null) return;
            // The held row is changed in place; ApplyTransform moves the copy at once and Save
            // posts the new values.
            p.X += dx; p.Y += dy; p.Z += dz;
            ApplyTransform(p);
            // Each call posts its own update, so a series of small steps sends one request per
            // step.
            Save(p);
        }

        internal static void RotateSelected(float dx, float dy, float dz)
        {
            var p = SelectedPlacement;
            if (p == null) return;
            // RotY 350 + 15 = 365 is stored as 5, and 0 − 10 as 350.
            p.RotX = NormalizeAngle(p.RotX + dx);
            p.RotY = NormalizeAngle(p.RotY + dy);
            p.RotZ = NormalizeAngle(p.RotZ + dz);
            ApplyTransform(p);
            Save(p);
        }

        /// <summary>
        /// Stays within the catalog item's range, or 0.25–3 when the item is gone.
        /// </summary>
        internal static void ScaleSelected(float delta)
        {
            var p = SelectedPlacement;
            if (p == null) return;
            var item = catalog.FirstOrDefault(x => x.Id == p.CatalogId);
            // A scale of 2.9 plus 0.25 on an item with maximum 3 stops at 3.
            p.Scale = Mathf.Clamp(p.Scale + delta, item?.MinScale ?? 0.25f, item?.MaxScale ?? 3f);
            ApplyTransform(p);
            Save(p);
        }

        /// <summary>
        /// Puts the pivot on the first surface below, looking past the decoration's own colliders.
        /// </summary>
        internal static void GroundSelected()
        {
            var p = SelectedPlacement;
            if (p == null) return;
            try
            {
                // A placement without a copy, for instance one whose source is missing, casts
                // without skipping anything.
                runtime.TryGetValue(p.Id, out var r);
                var own = r?.Root != null ? r.Root.transform : null;
                // Starts 20 units above the pivot and reaches 50 down, so a surface up to 20 above
                // or 30 below the current height is found.
                if (RaycastPast(new Vector3(p.X, p.Y + 20f, p.Z), Vector3.down, 50f, own, out var hit))
                {
                    p.Y = hit.point.y;
                    ApplyTransform(p);
                    Save(p);
                    status = "Deko auf Bodenhöhe gesetzt.";
                }
                else status = "Kein Boden gefunden.";
            }
            catch (Exception ex) { status = "Boden setzen fehlgeschlagen: " + ex.Message; }
        }

        internal static void DeleteSelected()
        {
            var p = SelectedPlacement;
            if (p == null) return;
            // Copied so the operation deletes the row selected now, even if the selection changes
            // before it runs.
            var id = p.Id;
            OnlineManager.RunOnlineOperation(async () =>
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/delete_my_decoration", new { p_decoration_id = id });
                // Cleared only after the server delete succeeded; the refresh replaces the list.
                if (selectedId == id) selectedId = 0;
                await RefreshAsync();
                status = "Deko gelöscht.";
            }, "Deko wird gelöscht …");
        }

        /// <summary>
        /// Every edit posts the full row; the values are read when the operation runs.
        /// </summary>
        private static void Save(Placement p)
        {
            var id = p.Id;
            status = "Deko wird gespeichert …";
            OnlineManager.RunOnlineOperation(async () =>
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/update_my_decoration", new
                {
                    p_decoration_id = id,
                    p_x = p.X,
                    p_y = p.Y,
                    p_z = p.Z,
                    p_rot_x = p.RotX,
                    p_rot_y = p.RotY,
                    p_rot_z = p.RotZ,
                    p_scale = p.Scale
                });
                status = "Deko gespeichert.";
            }, "Deko wird gespeichert …", true);
        }

        /// <summary>
        /// Takes the collider under the crosshair as the catalog source. Returns the message the
        /// menu shows.
        /// </summary>
        internal static string AdminPickObjectInView()
        {
            // The previous pick is cleared first, so a failed pick leaves nothing to register.
            adminTargetName = NoTarget;
            adminTargetPath = "";
            adminTargetScene = "";
            var cam = Camera.main;
            if (cam == null) { status = "❌ Keine Kamera gefunden."; return status; }
            // The local player's own colliders are looked past, so the ray is not stopped by the
            // player's body.
            if (!RaycastPast(cam.transform.position, cam.transform.forward, 100f, RidePayPatch.LocalPlayer, out var hit) || hit.collider == null)
            {
                status = "❌ Kein Objekt im Fadenkreuz.";
                return status;
            }
            var target = hit.collider.transform;
            // A placed copy only exists for this player, so its path can't be registered.
            if (runtime.Values.Any(x => x?.Root != null && target.IsChildOf(x.Root.transform)))
            {
                status = "❌ Das ist eine platzierte Deko – bitte das Originalobjekt wählen.";
                return status;
            }
            adminTargetName = target.name;
            // A lamp under Park/Stand gives "Park/Stand/Lamp", which FindSource splits into the
            // root "Park" and "Stand/Lamp" for Transform.Find.
            adminTargetPath = PathOf(target);
            adminTargetScene = currentScene;
            status = "✅ Gewählt: " + adminTargetPath;
            return status;
        }

        internal static void AdminRegisterTarget(string displayName, string category, float defaultScale, float minScale, float maxScale, bool defaultUnlocked, int dpCost)
        {
            if (string.IsNullOrWhiteSpace(adminTargetPath)) { status = "❌ Zuerst ein Objekt im Fadenkreuz auswählen."; return; }
            var name = string.IsNullOrWhiteSpace(displayName) ? adminTargetName : displayName.Trim();
            // Kept in order min ≤ default ≤ max: min 0, max 0.01 and default 1 become 0.05, 0.05
            // and 0.05.
            minScale = Mathf.Clamp(minScale, 0.05f, 20f);
            maxScale = Mathf.Clamp(maxScale, minScale, 20f);
            defaultScale = Mathf.Clamp(defaultScale, minScale, maxScale);
            dpCost = Math.Max(0, dpCost);
            // A DP price and "free for everyone" exclude each other, as in the menu.
            if (dpCost > 0) defaultUnlocked = false;
            // Copied so a new pick made during the request does not change what gets registered.
            var path = adminTargetPath;
            var scene = adminTargetScene;
            status = "⏳ " + name + " wird im Katalog gespeichert …";
            OnlineManager.RunOnlineOperation(async () =>
            {
                try
                {
                    await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_register_decoration_item", new
                    {
                        p_display_name = name,
                        p_category = string.IsNullOrWhiteSpace(category) ? "Allgemein" : category,
                        p_source_scene = scene,
                        p_source_path = path,
                        p_default_scale = defaultScale,
                        p_min_scale = minScale,
                        p_max_scale = maxScale,
                        p_default_unlocked = defaultUnlocked,
                        p_unlock_dp_cost = dpCost
                    });
                    // Both lists reload so the admin view and the player's catalog show the new
                    // item.
                    await LoadAdminCatalogAsync();
                    await RefreshAsync();
                    status = "✅ Im Deko-Katalog gespeichert: " + name;
                }
                catch (Exception ex) { status = "❌ Speichern fehlgeschlagen: " + ex.Message; throw; }
            }, "Deko-Katalog wird gespeichert …", false);
        }

        internal static void AdminRefreshCatalog()
        {
            OnlineManager.RunOnlineOperation(async () =>
            {
                await LoadAdminCatalogAsync();
                status = $"Katalog geladen · {adminCatalog.Count} Objekte";
            }, "Deko-Katalog wird geladen …", false);
        }

        internal static void AdminSetCatalogEnabled(long id, bool enabled)
        {
            status = enabled ? "⏳ Wird aktiviert …" : "⏳ Wird deaktiviert …";
            OnlineManager.RunOnlineOperation(async () =>
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_set_decoration_item_enabled", new { p_item_id = id, p_enabled = enabled });
                await LoadAdminCatalogAsync();
                // Disabling drops the item from Catalog, which changes the signature; on the
                // rebuild CreateCopy finds no item for its placements and makes no copies.
                await RefreshAsync();
                status = enabled ? "✅ Deko aktiviert." : "✅ Deko deaktiviert.";
            }, "Deko-Katalog wird gespeichert …", false);
        }

        /// <summary>
        /// The server removes the item together with its unlocks and every player's placements.
        /// </summary>
        internal static void AdminDeleteCatalogItem(long id, string displayName)
        {
            status = "⏳ " + displayName + " wird gelöscht …";
            OnlineManager.RunOnlineOperation(async () =>
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_delete_decoration_item", new { p_item_id = id });
                await LoadAdminCatalogAsync();
                await RefreshAsync();
                status = "✅ Aus dem Katalog gelöscht: " + displayName;
            }, "Deko wird aus dem Katalog gelöscht …", false);
        }

        private static async Task LoadAdminCatalogAsync()
        {
            var json = await OnlineManager.RestAsync(HttpMethod.Get, "/rest/v1/decoration_catalog?" + CatalogColumns + "&order=category.asc,display_name.asc&limit=500");
            // Assigned only after parsing succeeded, so a failure keeps the previous admin list.
            adminCatalog = JsonSerializer.Deserialize<List<CatalogItem>>(json, JsonOptions) ?? new();
        }

        /// <summary>
        /// Rows by id with values rounded to three decimals, plus the catalog sources, so a
        /// changed or disabled source also rebuilds.
        /// </summary>
        private static string BuildSignature(IEnumerable<Placement> rows)
            => string.Join("|", rows.OrderBy(x => x.Id).Select(x =>
                $"{x.Id}:{x.CatalogId}:{x.Scene}:{x.X:0.###}:{x.Y:0.###}:{x.Z:0.###}:{x.RotX:0.###}:{x.RotY:0.###}:{x.RotZ:0.###}:{x.Scale:0.###}"))
               + "#" + string.Join("|", catalog.OrderBy(x => x.Id).Select(x => x.Id + ":" + x.SourcePath));

        private static void Rebuild()
        {
            DestroyAll();
            // Read after DestroyAll; placements whose item or source is missing are skipped, so
            // the log's created count can be lower than the expected one.
            var visible = PlacementsForScene;
            foreach (var p in visible) CreateCopy(p);
            ModLog.Debug($"[Deko] Rebuild Szene='{currentScene}' · erwartet={visible.Count} · erzeugt={runtime.Count}");
        }

        private static void CreateCopy(Placement p)
        {
            try
            {
                var item = catalog.FirstOrDefault(x => x.Id == p.CatalogId);
                if (item == null) return;
                var source = FindSource(item.SourcePath);
                if (source == null) { ModLog.Debug($"[Deko] #{p.Id}: Quelle '{item.SourcePath}' fehlt in '{currentScene}'."); return; }
                // Instantiated without a parent, so the localScale set later is also the copy's
                // world scale.
                var copy = UnityEngine.Object.Instantiate(source);
                copy.name = "WMD_Decoration_" + p.Id;
                // FindSource also returns inactive objects, whose copies would start inactive.
                copy.SetActive(true);
                // Using the source's world scale keeps a source under a scaled parent at its
                // visible size at factor 1.
                runtime[p.Id] = new RuntimeDecoration { Root = copy, BaseScale = source.transform.lossyScale };
                ApplyTransform(p);
            }
            catch (Exception ex) { ModLog.Warning($"[Deko] #{p.Id} konnte nicht erzeugt werden: {ex.Message}"); }
        }

        private static void ApplyTransform(Placement p)
        {
            // A placement without a copy only has its row changed; nothing shows until a rebuild
            // creates one.
            if (!runtime.TryGetValue(p.Id, out var r) || r?.Root == null) return;
            r.Root.transform.position = new Vector3(p.X, p.Y, p.Z);
            r.Root.transform.rotation = Quaternion.Euler(p.RotX, p.RotY, p.RotZ);
            r.Root.transform.localScale = r.BaseScale * p.Scale;
        }

        private static void DestroyAll()
        {
            foreach (var x in runtime.Values)
                if (x?.Root != null) UnityEngine.Object.Destroy(x.Root);
            // Cleared after the loop, including entries whose object Unity had already destroyed.
            runtime.Clear();
        }

        /// <summary>
        /// Looks the slash path up under every root of the active scene with the first name,
        /// inactive objects included.
        /// </summary>
        private static GameObject FindSource(string path)
        {
            // Split into at most two parts: the root name and the rest of the path.
            var parts = (path ?? "").Trim('/').Split('/', 2);
            // An empty or slash-only path finds nothing.
            if (parts[0].Length == 0) return null;
            foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                // Several roots may share the name; the first one on which the rest of the path
                // resolves wins.
                if (root == null || root.name != parts[0]) continue;
                var hit = parts.Length == 1 ? root.transform : root.transform.Find(parts[1]);
                if (hit != null) return hit.gameObject;
            }
            return null;
        }

        private static string PathOf(Transform t)
        {
            var names = new List<string>();
            // Walks up to the scene root and puts each parent in front, so the root's name comes
            // first.
            for (var x = t; x != null; x = x.parent) names.Insert(0, x.name);
            return string.Join("/", names);
        }

        /// <summary>
        /// Casts again just beyond each hit on the skipped transform, up to eight times.
        /// </summary>
        private static bool RaycastPast(Vector3 origin, Vector3 direction, float distance, Transform skip, out RaycastHit hit)
        {
            for (int i = 0; i < 8; i++)
            {
                if (!Physics.Raycast(origin, direction, out hit, distance)) return false;
                if (skip == null || hit.collider == null || !hit.collider.transform.IsChildOf(skip)) return true;
                // With 50 units and a first hit on the skipped object at 2, the next cast starts
                // 0.01 past that point with 47.99 left.
                distance -= hit.distance + 0.01f;
                if (distance <= 0) return false;
                origin = hit.point + direction * 0.01f;
            }
            // Eight hits in a row on the skipped object count as no hit.
            hit = default;
            return false;
        }

        private static float NormalizeAngle(float value)
        {
            // C#'s % keeps the sign, so −30 stays −30 here and is lifted to 330 below; 720 gives
            // 0.
            value %= 360f;
            if (value < 0) value += 360f;
            return value;
        }
    }
}
