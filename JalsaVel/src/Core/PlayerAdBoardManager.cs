/*
 * Keeps a list of player-placed sign boards in sync with an online table and draws each active
 * board for the current scene as a world-space Unity UI canvas. A timer in Update starts REST
 * refreshes through OnlineManager: every 3 seconds until one succeeds, then every 15. Each refresh
 * replaces the board list and compares a text signature to decide whether the scene objects must
 * be rebuilt. Edit methods change the local AdBoard, update its canvas at once and send the full
 * record back with Save. A runtime dictionary links board ids to their built objects, and
 * UpdateText rewrites every sign's text on each Update call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Il2CppInterop.Runtime;
using JalsaVel.Patches;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
 
namespace JalsaVel.Core
{
    internal static class PlayerAdBoardManager
    {
        /// <summary>
        /// Mirrors one row of the player_personal_boards table; the JSON names match the columns
        /// named in the select of RefreshAsync. Unknown Design or Mode strings are kept as received
        /// and are only normalized when read.
        /// </summary>
        internal sealed class AdBoard
        {
            [JsonPropertyName("id")] public long Id { get; set; }
            [JsonPropertyName("scene")] public string Scene { get; set; } = "";
            [JsonPropertyName("x")] public float X { get; set; }
            [JsonPropertyName("y")] public float Y { get; set; }
            [JsonPropertyName("z")] public float Z { get; set; }
            [JsonPropertyName("yaw")] public float Yaw { get; set; }
            [JsonPropertyName("scale")] public float Scale { get; set; } = 1f;
            [JsonPropertyName("design")] public string Design { get; set; } = "standard";
            [JsonPropertyName("mode")] public string Mode { get; set; } = "custom";
            [JsonPropertyName("line1")] public string Line1 { get; set; } = "";
            [JsonPropertyName("line2")] public string Line2 { get; set; } = "";
            [JsonPropertyName("line3")] public string Line3 { get; set; } = "";
            [JsonPropertyName("ride_name")] public string RideName { get; set; } = "";
            [JsonPropertyName("active")] public bool Active { get; set; } = true;
        }
 
        /// <summary>
        /// Handles to the built scene objects of one board, so later text and transform updates
        /// need no hierarchy lookups.
        /// </summary>
        private sealed class RuntimeBoard
        {
            internal GameObject Root;
            internal Text Title;
            internal Text Line2;
            internal Text Line3;
        }
 
        /// <summary>
        /// Charged locally before the server create call and refunded with the same amount if that
        /// call throws.
        /// </summary>
        internal const decimal PurchasePrice = 500m;
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Maps board id to its built objects; filled by CreateBoard and emptied only by
        /// DestroyAll.
        /// </summary>
        private static readonly Dictionary<long, RuntimeBoard> runtime = new();
 
        /// <summary>
        /// Replaced as a whole by each successful refresh; the edit methods change entries in place
        /// until the next refresh overwrites them.
        /// </summary>
        private static List<AdBoard> boards = new();
        private static string currentScene = "";
        /// <summary>
        /// Set while a refresh is in flight so that QueueRefresh starts no second one;
        /// refreshQueuedUtc lets Update release it after 7 seconds.
        /// </summary>
        private static bool refreshQueued;
        private static DateTime refreshQueuedUtc = DateTime.MinValue;
        private static DateTime lastRefreshUtc = DateTime.MinValue;
        private static bool hasSuccessfulRefresh;
        private static bool rebuildQueued;
        /// <summary>
        /// Text fingerprint of the last loaded rows from BuildSignature; an empty value makes the
        /// next refresh count as changed.
        /// </summary>
        private static string signature = "";
        /// <summary>
        /// Zero means no board is selected; Selected then returns null and all *Selected edits do
        /// nothing.
        /// </summary>
        private static long selectedId;
        private static string status = "Werbeschilder werden geladen …";
 
        /// <summary>
        /// Unlike Rebuild, this filter also returns inactive boards of the scene, so they can still
        /// be listed and switched back on.
        /// </summary>
        internal static IReadOnlyList<AdBoard> BoardsForScene => boards.Where(x => string.Equals(x.Scene, currentScene, StringComparison.Ordinal)).ToArray();
        internal static AdBoard Selected => boards.FirstOrDefault(x => x.Id == selectedId);
        internal static long SelectedId => selectedId;
        internal static string Status => status;
        internal static string CurrentScene => currentScene;
 
        /// <summary>
        /// Resets all refresh bookkeeping to its "never loaded" state and asks for a rebuild, so
        /// the first Update draws the boards even before data arrives.
        /// </summary>
        internal static void Initialize()
        {
            currentScene = SceneManager.GetActiveScene().name ?? "";
            selectedId = 0;
            refreshQueued = false;
            refreshQueuedUtc = DateTime.MinValue;
            lastRefreshUtc = DateTime.MinValue;
            hasSuccessfulRefresh = false;
            rebuildQueued = true;
            QueueRefresh(true);
        }
 
        /// <summary>
        /// Built objects belong to the old scene, so they are destroyed here and the signature is
        /// cleared; the refresh that follows then counts as changed and triggers a rebuild.
        /// </summary>
        internal static void OnSceneLoaded(string sceneName)
        {
            currentScene = sceneName ?? "";
            selectedId = 0;
            DestroyAll();
            signature = "";
            rebuildQueued = true;
            // Wichtig: Beim Betreten eines Schaustellerplatzes muss sofort
            // geladen werden, auch wenn für FernerLand kurz vorher noch kein
            // abgeschlossener Refresh vorlag.
            refreshQueued = false;
            refreshQueuedUtc = DateTime.MinValue;
            lastRefreshUtc = DateTime.MinValue;
            hasSuccessfulRefresh = false;
            QueueRefresh(true);
        }
 
        /// <summary>
        /// Each call releases a stuck refresh flag, starts a timed refresh, runs any pending
        /// rebuild and then rewrites all texts. Nothing happens until OnlineManager is configured.
        /// </summary>
        internal static void Update()
        {
            if (!OnlineManager.IsConfigured) return;
 
            // QueueRefresh() kann von Szenenwechsel/OnApplicationFocus
            // verdrängt werden. Danach darf der Intervall-Timer nicht mehr
            // pausieren, sonst bleibt das Schild bis zum nächsten Fokuswechsel
            // unsichtbar.
            if (refreshQueued && refreshQueuedUtc != DateTime.MinValue
                && (DateTime.UtcNow - refreshQueuedUtc).TotalSeconds >= 7)
            {
                // The flag is dropped here while the earlier operation may still finish later; its
                // finally block resets the same fields again.
                refreshQueued = false;
                refreshQueuedUtc = DateTime.MinValue;
                ModLog.Debug("[Werbeschild] Refresh verdrängt – automatischer Neuversuch.");
            }
 
            // Wichtig: Bis zum ersten erfolgreichen Refresh wird alle drei
            // Sekunden erneut geprüft. Sonst bleibt das Schild bis zum
            // nächsten Fokuswechsel unsichtbar.
            var interval = hasSuccessfulRefresh ? 15.0 : 3.0;
            // lastRefreshUtc starts at DateTime.MinValue, so the first call after Initialize or a
            // scene change is always past the interval. Example: before any success, a refresh
            // that ended 3.2 s ago is started again.
            if (!refreshQueued && (DateTime.UtcNow - lastRefreshUtc).TotalSeconds >= interval)
                QueueRefresh(true);
 
            // The flag is cleared before Rebuild, so a rebuild request raised while Rebuild runs
            // is kept for the next frame.
            if (rebuildQueued)
            {
                rebuildQueued = false;
                Rebuild();
            }
 
            UpdateText();
        }
 
        /// <summary>
        /// Does nothing while a refresh is flagged or no connection is configured.
        /// hasSuccessfulRefresh is only set when RefreshAsync returns without throwing; the finally
        /// block clears the in-flight flag on success and on failure alike.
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
            }, "Werbeschilder werden geladen …", silent);
        }
 
        /// <summary>
        /// Loads at most 100 boards ordered by id, with no scene filter; the scene is filtered
        /// locally in Rebuild. A null deserialization result becomes an empty list, which removes
        /// all boards on the next rebuild.
        /// </summary>
        private static async Task RefreshAsync()
        {
            var path = "/rest/v1/player_personal_boards?"
                + "select=id,scene,x,y,z,yaw,scale,design,mode,line1,line2,line3,ride_name,active&"
                + "order=id.asc&limit=100";
            var json = await OnlineManager.RestAsync(HttpMethod.Get, path);
            var rows = JsonSerializer.Deserialize<List<AdBoard>>(json, JsonOptions) ?? new();
            var next = BuildSignature(rows);
            // Compared before the fields are overwritten, so the check sees the previous
            // signature.
            var contentChanged = !string.Equals(signature, next, StringComparison.Ordinal);
            boards = rows;
            signature = next;
            lastRefreshUtc = DateTime.UtcNow;
            status = $"{boards.Count} Werbeschild(er) gespeichert";
 
            // Ein fehlgeschlagener oder verdrängter Erstabruf darf nicht dazu
            // führen, dass die Szene-Änderung verloren geht. Deshalb wird nach
            // einem erfolgreichen Refresh immer für die aktuelle Szene neu
            // gebaut, auch wenn sich die sichtbaren Daten nicht ändern.
            if (!hasSuccessfulRefresh || contentChanged) rebuildQueued = true;
 
            ModLog.Debug($"[Werbeschild] Refresh OK · Szene='{currentScene}' · DB={boards.Count} · sichtbar={boards.Count(x => x.Active && string.Equals(x.Scene, currentScene, StringComparison.Ordinal))}");
        }
 
        internal static void Select(long id) => selectedId = id;
 
        /// <summary>
        /// Places a new board 2 units in front of the player on the horizontal plane and 1.15 units
        /// up, charges the price locally and then asks the server to create it. The camera is used
        /// when no local player transform is known.
        /// </summary>
        internal static void BuyAndPlace()
        {
            var player = RidePayPatch.LocalPlayer;
            var playerTransform = player != null
                ? player
                : Camera.main?.transform;
            if (playerTransform == null) { status = "Spieler/Kamera nicht gefunden."; return; }
            var forward = playerTransform.forward; forward.y = 0;
            // A view pointing almost straight up or down leaves a near-zero horizontal vector,
            // which falls back to world forward instead of normalizing noise.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();
            var pos = playerTransform.position + forward * 2f + Vector3.up * 1.15f;
            // The board's yaw is the player's heading plus 180 degrees, so its front faces back
            // toward the player. Example: forward (0,0,1) gives Atan2(0,1)=0, so yaw 180; forward
            // (1,0,0) gives 90+180=270.
            var yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg + 180f;
 
            // Verbuchen und Erstellen getrennt halten: Wenn der Server den Kauf
            // abgelehnt hat, wird genau dieser lokale Abzug zurückgebucht.
            if (!MoneyManager.TryPay(PurchasePrice, "Werbeschild kaufen"))
            {
                status = $"Nicht genug Geld. Ein Werbeschild kostet {PurchasePrice:N2} €.";
                return;
            }
            status = "Werbeschild wird gekauft und platziert …";
            OnlineManager.RunOnlineOperation(async () =>
            {
                long newId = 0;
                try
                {
                    // New boards always start in "company" mode with empty custom lines, using the
                    // shop's active sign design with its "sign_" prefix removed.
                    var createdJson = await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/create_my_personal_board", new
                    {
                        p_scene = currentScene,
                        p_x = pos.x,
                        p_y = pos.y,
                        p_z = pos.z,
                        p_yaw = yaw,
                        p_scale = 1f,
                        p_design = (DpShopManager.ActiveSignDesign ?? "standard").Replace("sign_", ""),
                        p_mode = "company",
                        p_line1 = "",
                        p_line2 = "",
                        p_line3 = "",
                        p_ride_name = "",
                        p_active = true
                    });
                    // The RPC answer is expected to be a bare or quoted number; if it cannot be
                    // parsed newId stays 0 and the selection is left as it was.
                    long.TryParse((createdJson ?? "").Trim().Trim('"'), out newId);
                }
                catch
                {
                    MoneyManager.AddMoney(PurchasePrice, "Rückerstattung", "Werbeschild", "BuyAndPlace");
                    status = "Werbeschild-Kauf fehlgeschlagen · 500 € wurden zurückgebucht.";
                    throw;
                }
                await RefreshAsync();
                if (newId > 0) selectedId = newId;
                // Bewusst genau einmal bestätigen. Der Refresh kann parallel
                // vom Intervall-Timer ausgelöst werden und würde sonst pro
                // Refresh erneut vermeintliche Abbuchungen anzeigen.
                status = $"Werbeschild gekauft: -{PurchasePrice:N2} €";
            }, "Werbeschild wird gekauft …");
        }
 
        /// <summary>
        /// Only designs the player owns in the shop can be applied; shop item ids use a "sign_"
        /// prefix except "standard". A design change needs new panel sizes and colors, so a full
        /// rebuild is queued instead of a text update.
        /// </summary>
        internal static void SetDesign(long id, string design)
        {
            var board = boards.FirstOrDefault(x => x.Id == id);
            if (board == null) return;
            design = NormalizeDesign(design);
            if (!DpShopManager.Owns(design == "standard" ? "standard" : "sign_" + design))
            {
                status = "Dieses Schilddesign ist nicht freigeschaltet.";
                return;
            }
            board.Design = design;
            rebuildQueued = true;
            Save(board);
        }
 
        /// <summary>
        /// Texts are limited to 44 characters and the ride name to 70 before storing, matching the
        /// lengths used when the lines are shown. ApplyRuntime also shows or hides the board at
        /// once if Active changed.
        /// </summary>
        internal static void SaveContent(long id, string mode, string line1, string line2, string line3, string rideName, bool active)
        {
            var board = boards.FirstOrDefault(x => x.Id == id);
            if (board == null) return;
            board.Mode = NormalizeMode(mode);
            board.Line1 = Clean(line1, 44);
            board.Line2 = Clean(line2, 44);
            board.Line3 = Clean(line3, 44);
            board.RideName = Clean(rideName, 70);
            board.Active = active;
            ApplyRuntime(board);
            Save(board);
        }
 
        /// <summary>
        /// Moves relative to the board's own facing, not world axes. Example: with yaw 90,
        /// forward=1 turns into a world delta of (1,0,0), so the board moves along +X.
        /// </summary>
        internal static void MoveSelected(float right, float up, float forward)
        {
            var board = Selected;
            if (board == null) return;
            var yawRotation = Quaternion.Euler(0, board.Yaw, 0);
            var delta = yawRotation * new Vector3(right, up, forward);
            board.X += delta.x; board.Y += delta.y; board.Z += delta.z;
            ApplyTransform(board);
            Save(board);
        }
 
        internal static void RotateSelected(float delta)
        {
            var board = Selected;
            if (board == null) return;
            // Keeps the yaw in the range 0 to below 360; e.g. 350 + 15 becomes 5.
            board.Yaw = NormalizeAngle(board.Yaw + delta);
            ApplyTransform(board);
            Save(board);
        }
 
        internal static void ScaleSelected(float delta)
        {
            var board = Selected;
            if (board == null) return;
            // Example: a scale of 2.40 plus 0.25 stops at 2.50; the lower bound is 0.50.
            board.Scale = Mathf.Clamp(board.Scale + delta, 0.50f, 2.50f);
            ApplyTransform(board);
            Save(board);
        }
 
        /// <summary>
        /// Casts a ray straight down from 20 units above the board over 50 units, so ground up to
        /// 30 units below the board is found. The board's center is then set 1.15 units per scale
        /// step above the hit, e.g. scale 2 puts it 2.3 units up.
        /// </summary>
        internal static void GroundSelected()
        {
            var board = Selected;
            if (board == null) return;
            try
            {
                if (Physics.Raycast(new Vector3(board.X, board.Y + 20f, board.Z), Vector3.down, out var hit, 50f))
                {
                    board.Y = hit.point.y + 1.15f * board.Scale;
                    ApplyTransform(board);
                    Save(board);
                    status = "Werbeschild auf Bodenhöhe gesetzt.";
                }
                else status = "Kein Boden gefunden.";
            }
            catch (Exception ex) { status = "Boden setzen fehlgeschlagen: " + ex.Message; }
        }
 
        /// <summary>
        /// The id is copied before the async call; the selection is cleared only after the server
        /// accepts the delete, and the following refresh removes the board from the list.
        /// </summary>
        internal static void DeleteSelected()
        {
            var board = Selected;
            if (board == null) return;
            var id = board.Id;
            OnlineManager.RunOnlineOperation(async () =>
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/delete_my_personal_board", new { p_board_id = id });
                selectedId = 0;
                await RefreshAsync();
                status = "Werbeschild gelöscht.";
            }, "Werbeschild wird gelöscht …");
        }
 
        /// <summary>
        /// Always returns three strings. Every mode except "custom" builds its lines from live game
        /// data, so these signs change without editing; the caller runs this on each Update through
        /// UpdateText.
        /// </summary>
        internal static string[] ResolveLines(AdBoard board)
        {
            if (board == null) return new[] { "", "", "" };
            var mode = NormalizeMode(board.Mode);
            switch (mode)
            {
                // Unknown or empty modes fall to default and show the three stored custom lines as
                // they are.
                case "company":
                    return new[] {
                        Clean(CompanyProfileManager.CompanyName, 44).ToUpperInvariant(),
                        Clean(CompanyProfileManager.ParkName, 44),
                        "WILLKOMMEN!"
                    };
                case "ride":
                    return new[] {
                        Clean(!string.IsNullOrWhiteSpace(board.RideName) ? board.RideName : "FAHRGESCHÄFT", 44).ToUpperInvariant(),
                        "FAHRPREIS",
                        $"{OnlineManager.EffectiveChipValueEur:0.00} €"
                    };
                case "event":
                {
                    // Only the first running event is shown; with none, a fixed normal-operation
                    // text appears.
                    var ev = OnlineManager.GetRunningEvents().FirstOrDefault();
                    return ev == null
                        ? new[] { "HEUTE", "NORMALER SPIELBETRIEB", "" }
                        : new[] {
                            Clean(ev.Title, 44).ToUpperInvariant(),
                            $"+{ev.VisitorBonusPercent:0}% BESUCHER",
                            $"+{ev.RevenueBonusPercent:0}% UMSATZ"
                        };
                }
                case "place":
                {
                    var p = TravelPlaceManager.CurrentPlace;
                    return p == null
                        ? new[] { "WILLKOMMEN", Clean(CompanyProfileManager.ParkName, 44), "" }
                        : new[] { "WILLKOMMEN", Clean(p.Name, 44), Clean(p.City, 44) };
                }
                default:
                    return new[] { board.Line1, board.Line2, board.Line3 };
            }
        }
 
        /// <summary>
        /// Sends every editable field of the board, not only the changed one, with the silent flag
        /// set. The position, scale and text values are read from the board object when the request
        /// is built.
        /// </summary>
        private static void Save(AdBoard b)
        {
            var id = b.Id;
            status = "Werbeschild wird gespeichert …";
            OnlineManager.RunOnlineOperation(async () =>
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/update_my_personal_board", new
                {
                    p_board_id = id,
                    p_x = b.X,
                    p_y = b.Y,
                    p_z = b.Z,
                    p_yaw = b.Yaw,
                    p_scale = b.Scale,
                    p_design = b.Design,
                    p_mode = b.Mode,
                    p_line1 = b.Line1,
                    p_line2 = b.Line2,
                    p_line3 = b.Line3,
                    p_ride_name = b.RideName,
                    p_active = b.Active
                });
                status = "Werbeschild gespeichert.";
            }, "Werbeschild wird gespeichert …", true);
        }
 
        /// <summary>
        /// Rows are sorted by id so server order does not matter. Floats keep three decimals, so a
        /// move of 0.0004 does not change the signature and causes no rebuild.
        /// </summary>
        private static string BuildSignature(IEnumerable<AdBoard> rows)
            => string.Join("|", rows.OrderBy(x => x.Id).Select(x =>
                $"{x.Id}:{x.Scene}:{x.X:0.###}:{x.Y:0.###}:{x.Z:0.###}:{x.Yaw:0.###}:{x.Scale:0.###}:{x.Design}:{x.Mode}:{x.Line1}:{x.Line2}:{x.Line3}:{x.RideName}:{x.Active}"));
 
        /// <summary>
        /// Destroys every built board and creates one for each active board of the current scene.
        /// The warning compares expected and created counts, which differ when CreateBoard fails
        /// for a board.
        /// </summary>
        private static void Rebuild()
        {
            DestroyAll();
            var visible = boards.Where(x => x.Active && string.Equals(x.Scene, currentScene, StringComparison.Ordinal)).ToArray();
            foreach (var b in visible) CreateBoard(b);
            UpdateText();
            ModLog.Warning($"[Werbeschild] Rebuild Szene='{currentScene}' · DB={boards.Count} · erwartet={visible.Length} · erzeugt={runtime.Count}");
        }
 
        private static void CreateBoard(AdBoard b)
        {
            try
            {
                var design = NormalizeDesign(b.Design);
                // Canvas size in UI units; with the 0.003 factor in ApplyTransform the default
                // 560x250 becomes about 1.68 by 0.75 world units at scale 1.
                var size = design switch
                {
                    "portrait" => new Vector2(360f, 460f),
                    "wide" => new Vector2(760f, 245f),
                    "price" => new Vector2(480f, 300f),
                    "arrow" => new Vector2(650f, 250f),
                    _ => new Vector2(560f, 250f)
                };
                var outerColor = new Color(0.040f, 0.045f, 0.055f, 0.98f);
                var innerColor = new Color(0.075f, 0.080f, 0.100f, 0.98f);
                var accentColor = new Color(0.95f, 0.63f, 0.08f, 1f);
                var textColor = new Color(0.95f, 0.72f, 0.19f, 1f);
                // Starts from the dark amber default colors and overrides only the parts a design
                // changes; "standard", "wide" and "portrait" keep the defaults.
                switch (design)
                {
                    case "led":
                        outerColor = new Color(0.010f, 0.015f, 0.015f, 0.99f);
                        innerColor = new Color(0.015f, 0.025f, 0.022f, 0.99f);
                        accentColor = new Color(0.12f, 1.00f, 0.42f, 1f);
                        textColor = new Color(0.22f, 1.00f, 0.52f, 1f);
                        break;
                    case "neon":
                        outerColor = new Color(0.035f, 0.015f, 0.065f, 0.99f);
                        innerColor = new Color(0.070f, 0.025f, 0.120f, 0.99f);
                        accentColor = new Color(0.85f, 0.25f, 1.00f, 1f);
                        textColor = new Color(0.20f, 0.90f, 1.00f, 1f);
                        break;
                    case "logo":
                        outerColor = new Color(0.025f, 0.030f, 0.045f, 0.99f);
                        innerColor = new Color(0.060f, 0.065f, 0.080f, 0.99f);
                        accentColor = new Color(1.00f, 0.73f, 0.12f, 1f);
                        break;
                    case "price":
                        outerColor = new Color(0.055f, 0.040f, 0.015f, 0.99f);
                        innerColor = new Color(0.100f, 0.075f, 0.025f, 0.99f);
                        break;
                    case "arrow":
                        accentColor = new Color(1.00f, 0.48f, 0.08f, 1f);
                        break;
                }
 
                var root = CreateUiGameObject("WMD_PersonalAdBoard_" + b.Id);
                var canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.WorldSpace;
                // The board is a world-space canvas, so it sits in the scene like an object; its
                // position comes from ApplyTransform below, not from these rect settings.
                canvas.sortingOrder = 2;
                canvas.pixelPerfect = false;
                var rootRect = root.GetComponent<RectTransform>();
                rootRect.anchorMin = new Vector2(0.5f, 0.5f);
                rootRect.anchorMax = new Vector2(0.5f, 0.5f);
                rootRect.pivot = new Vector2(0.5f, 0.5f);
                rootRect.sizeDelta = size;
                rootRect.localPosition = Vector3.zero;
 
                // Inner, accent and text children use anchors only, with zero offsets, so they
                // scale with the design's canvas size.
                var panel = CreatePanel(root.transform, "Outer", outerColor, new Vector2(0, 0), new Vector2(1, 1));
                CreatePanel(panel.transform, "Inner", innerColor, new Vector2(0.025f, 0.05f), new Vector2(0.975f, 0.95f));
                CreatePanel(panel.transform, "AccentTop", accentColor, new Vector2(0.025f, 0.88f), new Vector2(0.975f, 0.95f));
                if (design == "arrow")
                {
                    CreatePanel(panel.transform, "ArrowAccent", accentColor, new Vector2(0.86f, 0.10f), new Vector2(0.975f, 0.86f));
                    CreateText(panel.transform, "Arrow", "▶", 62, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter,
                        new Vector2(0.86f, 0.18f), new Vector2(0.975f, 0.78f));
                }
                if (design == "logo")
                {
                    // Wenn ein eigenes Logo vorhanden ist, wird es verwendet; der
                    // Firmenname bleibt zusätzlich bestehen.
                    var logo = GetCompanyLogoTexture();
                    if (logo != null)
                        CreateRawImage(panel.transform, "CompanyLogo", logo, new Vector2(0.055f, 0.56f), new Vector2(0.25f, 0.86f));
                    CreateText(panel.transform, "Brand", Clean(CompanyProfileManager.CompanyName, 28).ToUpperInvariant(), 25, FontStyle.Bold,
                        accentColor, TextAnchor.MiddleCenter, new Vector2(0.27f, 0.74f), new Vector2(0.94f, 0.88f));
                }
                // The arrow design keeps its right part for the arrow panel, so its text areas end
                // at 0.84 instead of 0.94.
                var textRight = design == "arrow" ? 0.84f : 0.94f;
                var topTitle = CreateText(panel.transform, "Title", "", design == "portrait" ? 38 : 42, FontStyle.Bold, Color.white,
                    TextAnchor.MiddleCenter, new Vector2(0.06f, 0.58f), new Vector2(textRight, 0.84f));
                var second = CreateText(panel.transform, "Line2", "", design == "portrait" ? 27 : 29, FontStyle.Bold, textColor,
                    TextAnchor.MiddleCenter, new Vector2(0.06f, 0.34f), new Vector2(textRight, 0.58f));
                var bottom = CreateText(panel.transform, "Line3", "", design == "portrait" ? 25 : 27, FontStyle.Normal,
                    design == "led" ? new Color(0.18f, 1f, 0.46f, 1f) : new Color(0.90f, 0.92f, 0.96f, 1f),
                    TextAnchor.MiddleCenter, new Vector2(0.06f, 0.09f), new Vector2(textRight, 0.34f));
 
                // The entry is stored before the transform and texts are applied, because both
                // methods look the board up in the runtime dictionary and skip it otherwise.
                runtime[b.Id] = new RuntimeBoard { Root = root, Title = topTitle, Line2 = second, Line3 = bottom };
                ApplyTransform(b);
                ApplyRuntime(b);
            }
            catch (Exception ex) { ModLog.Warning($"[Werbeschild] #{b.Id} konnte nicht erzeugt werden: {ex.Message}"); }
        }
 
        private static void ApplyTransform(AdBoard b)
        {
            // Boards without built objects, such as those of other scenes or inactive ones, are
            // skipped here and in ApplyRuntime.
            if (!runtime.TryGetValue(b.Id, out var r) || r?.Root == null) return;
            r.Root.transform.position = new Vector3(b.X, b.Y, b.Z);
            r.Root.transform.rotation = Quaternion.Euler(0, b.Yaw, 0);
            r.Root.transform.localScale = Vector3.one * (0.003f * b.Scale);
        }
 
        /// <summary>
        /// Shows the board only while it is active and belongs to the current scene, then writes
        /// the three resolved lines into the stored Text components.
        /// </summary>
        private static void ApplyRuntime(AdBoard b)
        {
            if (!runtime.TryGetValue(b.Id, out var r) || r?.Root == null) return;
            r.Root.SetActive(b.Active && string.Equals(b.Scene, currentScene, StringComparison.Ordinal));
            var lines = ResolveLines(b);
            r.Title.text = lines[0] ?? "";
            r.Line2.text = lines[1] ?? "";
            r.Line3.text = lines[2] ?? "";
        }
 
        private static void UpdateText()
        {
            foreach (var b in boards) ApplyRuntime(b);
        }
 
        /// <summary>
        /// The GameObject is created with RectTransform as a component type in an Il2Cpp type
        /// array, so the UI object has a RectTransform from the start instead of a plain Transform.
        /// </summary>
        private static GameObject CreateUiGameObject(string name)
        {
            // Unity RectTransform auch auf Il2Cpp explizit mit Typargument bauen.
            var types = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Type>(1);
            types[0] = Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>();
            return new GameObject(name, types);
        }
 
        private static GameObject CreatePanel(Transform parent, string name, Color color, Vector2 min, Vector2 max)
        {
            var go = CreateUiGameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = min; rt.anchorMax = max;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            var img = go.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return go;
        }

        private static RawImage CreateRawImage(Transform parent, string name, Texture2D texture, Vector2 min, Vector2 max)
        {
            var go = CreateUiGameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var image = go.AddComponent<RawImage>();
            image.texture = texture;
            image.color = Color.white;
            image.raycastTarget = false;
            return image;
        }

        private static Texture2D companyLogoTexture;
        private static string companyLogoTextureFile = "";

        /// <summary>
        /// Reads the company logo from the logos folder and caches the texture by file name,
        /// compared without case. Path.GetFileName drops any directory part of the stored name, so
        /// only files inside that folder are read.
        /// </summary>
        private static Texture2D GetCompanyLogoTexture()
        {
            var fileName = CompanyProfileManager.LogoFileName ?? "";
            if (string.IsNullOrWhiteSpace(fileName)) return null;
            if (companyLogoTexture != null && string.Equals(companyLogoTextureFile, fileName, StringComparison.OrdinalIgnoreCase))
                return companyLogoTexture;

            try
            {
                var path = Path.Combine(ModPaths.CompanyLogosDirectory, Path.GetFileName(fileName));
                if (!File.Exists(path)) return null;
                var data = File.ReadAllBytes(path);
                // Empty files and files over 1 MiB (1,048,576 bytes) are not loaded; in that case
                // the logo design shows only the company name.
                if (data.Length == 0 || data.Length > 1024 * 1024) return null;
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // The texture created for decoding is destroyed if the bytes cannot be read as an
                // image, and the cache is left unchanged.
                if (!ImageConversion.LoadImage(texture, data, false))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                companyLogoTexture = texture;
                companyLogoTextureFile = fileName;
                return texture;
            }
            catch
            {
                return null;
            }
        }
 
        private static Text CreateText(Transform parent, string name, string value, int size, FontStyle style, Color color,
            TextAnchor anchor, Vector2 min, Vector2 max)
        {
            var go = CreateUiGameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = min; rt.anchorMax = max;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            var text = go.AddComponent<Text>();
            text.font = GetRuntimeFont();
            text.text = value;
            text.fontSize = size;
            text.fontStyle = style;
            text.color = color;
            text.alignment = anchor;
            // Lines are not wrapped, so long texts run past the sides, while vertical overflow is
            // cut off.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.raycastTarget = false;
            return text;
        }
 
        /// <summary>
        /// Tries Unity's built-in Arial font first and then an OS Arial at size 32; if both fail it
        /// returns null.
        /// </summary>
        private static Font GetRuntimeFont()
        {
            try
            {
                var builtIn = Resources.GetBuiltinResource<Font>("Arial.ttf");
                if (builtIn != null) return builtIn;
            }
            catch { }
            try { return Font.CreateDynamicFontFromOSFont("Arial", 32); }
            catch { return null; }
        }
 
        /// <summary>
        /// Destroy removes the objects only at the end of the frame, but the dictionary is cleared
        /// now so new boards can use the same ids at once.
        /// </summary>
        private static void DestroyAll()
        {
            foreach (var x in runtime.Values)
                if (x?.Root != null) UnityEngine.Object.Destroy(x.Root);
            runtime.Clear();
        }
 
        private static float NormalizeAngle(float value)
        {
            // The C# remainder keeps the sign, so -30 stays -30 and is moved to 330 by the next
            // line.
            value %= 360f;
            if (value < 0) value += 360f;
            return value;
        }
 
        /// <summary>
        /// Unknown, empty or null designs become "standard"; the accepted values are the designs
        /// CreateBoard knows.
        /// </summary>
        private static string NormalizeDesign(string value)
        {
            var v = (value ?? "").Trim().ToLowerInvariant();
            return v is "standard" or "arrow" or "price" or "logo" or "neon" or "wide" or "portrait" or "led" ? v : "standard";
        }
 
        private static string NormalizeMode(string value)
        {
            var v = (value ?? "").Trim().ToLowerInvariant();
            return v is "company" or "ride" or "event" or "place" ? v : "custom";
        }
 
        /// <summary>
        /// Turns line breaks into spaces and trims, then cuts to max characters. Example: "A\nB"
        /// becomes "A B"; a 50-character text with max 44 keeps its first 44 characters.
        /// </summary>
        private static string Clean(string value, int max)
        {
            var v = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return v.Length <= max ? v : v[..max];
        }
    }
}
