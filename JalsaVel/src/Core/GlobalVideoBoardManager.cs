/*
 * Shows one advertising board from a server row in its scene and plays a sprite-sheet clip on it,
 * with optional sound. Each Update call polls the row every ten seconds, rebuilds the Unity
 * objects when placement changes, and starts EnsureFrameMediaAsync when the published revision is
 * not yet on disk. That load caches the manifest, sheets and audio per revision and only raises
 * pendingSheetLoad; a later Update decodes and binds the textures. UpdateFramePlayback picks the
 * frame from real time since playback was armed and shifts the quad's UVs to it. mediaGeneration,
 * bumped on each scene change, voids loads still in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using JalsaVel.UI;

namespace JalsaVel.Core;

/// <summary>
/// Globale Werbetafel mit Sprite-Sheet-Playback.
/// Die Sheets werden lokal zwischengespeichert und per UV-Verschiebung auf einem Quad abgespielt.
/// </summary>
internal static class GlobalVideoBoardManager
    {
        private const string Prefix = "[Werbetafel]";
        /// <summary>
        /// Minimum gap between background polls of the board row. Update compares it with
        /// lastRefreshUtc, so the timer starts a refresh at most once every ten seconds; direct
        /// QueueRefresh calls bypass the timer.
        /// </summary>
        private const float RefreshSeconds = 10f;
        /// <summary>
        /// The JsonPropertyName attributes already fix the key names; case-insensitive matching
        /// also accepts keys that differ from them only in case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Shared client for manifest, sheet and audio downloads; REST calls go through
        /// OnlineManager instead. A download running longer than five minutes throws, and
        /// EnsureFrameMediaAsync's catch turns that into lastError.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>
        /// Last row read from the server. It is null until the first refresh finds a row, and again
        /// after the row disappears. Nearly every step reads its Active, Scene and Revision.
        /// </summary>
        private static BoardConfig? config;
        /// <summary>
        /// Parsed manifest of the revision in loadedRevision. Only EnsureFrameMediaAsync sets it,
        /// at commit time. A scene change or a watchdog retry clears it.
        /// </summary>
        private static FrameManifest? manifest;
        private static string currentScene = "";
        /// <summary>
        /// True while a RefreshAsync runs, so timed polls and direct calls never overlap.
        /// </summary>
        private static bool refreshQueued;
        /// <summary>
        /// Asks the next Update to tear the board down and, if it should show, build it again.
        /// </summary>
        private static bool rebuildQueued;
        /// <summary>
        /// True from the start of an EnsureFrameMediaAsync call until its finally block, so Update
        /// never starts a second media load while one runs.
        /// </summary>
        private static bool mediaLoadQueued;
        /// <summary>
        /// MinValue makes the first Update poll at once, because the elapsed time is then far above
        /// RefreshSeconds.
        /// </summary>
        private static DateTime lastRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Revision whose files are fully on disk and whose manifest is in memory; -1 means none.
        /// Update starts a load whenever it differs from config.Revision.
        /// </summary>
        private static long loadedRevision = -1;
        private static GameObject? boardRoot;
        private static Renderer? screenRenderer;
        private static Material? screenMaterial;
        private static MeshFilter? screenMeshFilter;
        private static UnityEngine.Mesh? screenMesh;
        private static Texture2D? blackPlaceholderTexture;
        private static float playbackClock;
        /// <summary>
        /// Realtime mark that the clip clock counts from. Every arm step resets it together with
        /// playbackClock, lastFrame and lastSheetIndex. playbackClock is recomputed from it on each
        /// step rather than accumulated.
        /// </summary>
        private static float playbackStartedRealtime;
        /// <summary>
        /// True once sheet textures are on the material. Unforced playback steps return while it is
        /// false, and the watchdog acts only while it is false.
        /// </summary>
        private static bool displayReady;
        /// <summary>
        /// Handoff flag. The async load, CreateBoard or DestroyBoard raises it when the files and
        /// manifest of the current revision are ready; Update consumes it and builds the textures.
        /// </summary>
        private static bool pendingSheetLoad;
        /// <summary>
        /// Re-entrancy guard for CreateBoard; its finally block always clears it.
        /// </summary>
        private static bool boardCreateInProgress;
        /// <summary>
        /// Bumped on every scene load. Each async load carries the value it started with and drops
        /// its result once the two differ.
        /// </summary>
        private static int mediaGeneration;
        /// <summary>
        /// Unscaled time at which the watchdog may reload if the screen is still unbound;
        /// float.MaxValue disarms it.
        /// </summary>
        private static float mediaWatchdogAt;
        /// <summary>
        /// Counts watchdog reloads since the last scene load or successful bind.
        /// </summary>
        private static int mediaWatchdogRetries;
        /// <summary>
        /// Decoded sheets in manifest order. Index i holds frames i*Cols*Rows through
        /// (i+1)*Cols*Rows-1.
        /// </summary>
        private static readonly List<Texture2D> sheetTextures = new();
        /// <summary>
        /// Revision the clock was last armed for. Checking it before arming keeps the clock running
        /// when the same revision is bound again, for example after a board rebuild.
        /// </summary>
        private static long playbackRevision = -1;
        /// <summary>
        /// Frame last written to the UVs; -1 makes the next step write again.
        /// </summary>
        private static int lastFrame = -1;
        /// <summary>
        /// Sheet last put on the material; -1 makes the next step set the texture again.
        /// </summary>
        private static int lastSheetIndex = -1;
        /// <summary>
        /// Revision currently bound on screen, -1 when nothing is bound; it is written together
        /// with displayReady.
        /// </summary>
        private static long boundRevision = -1;
        /// <summary>
        /// Local audio file of the loaded revision. It is empty when the revision has no audio and
        /// after a scene change.
        /// </summary>
        private static string cachedAudioPath = "";
        private static string status = "Nicht geladen";
        private static string lastError = "";
        private static string adminStatus = "Bereit.";
        /// <summary>
        /// Lives on boardRoot and is dropped with it.
        /// </summary>
        private static AudioSource? audioSource;
        /// <summary>
        /// Pending file load of the audio clip; UpdateAudio polls it until it is done.
        /// </summary>
        private static UnityWebRequest? audioRequest;

        internal static string Status => status;
        internal static string LastError => lastError;
        internal static string AdminStatus => adminStatus;
        internal static bool BoardConfigured => config?.Active == true;
        internal static string BoardScene => config?.Scene ?? "-";
        internal static long Revision => config?.Revision ?? 0;
        internal static bool SoundEnabled => config?.SoundEnabled == true;
        /// <summary>
        /// Volume is stored as 0..1. For example, 0.35 gives 35, and 1.2 would give 120, clamped to
        /// 100. With no config the result is 0.
        /// </summary>
        internal static int VolumePercent => config is null ? 0 : Math.Clamp((int)Math.Round(config.Volume * 100f), 0, 100);
        internal static string MediaName => string.IsNullOrWhiteSpace(config?.MediaName) ? "-" : config!.MediaName;

        /// <summary>
        /// Shape of the single board row returned by the REST query. The initializers apply when
        /// the JSON omits a key: a 7.5 × 4.2 board, looping, at volume 0.35.
        /// </summary>
        internal sealed class BoardConfig
        {
            [JsonPropertyName("scene")] public string Scene { get; set; } = "";
            [JsonPropertyName("x")] public float X { get; set; }
            [JsonPropertyName("y")] public float Y { get; set; }
            [JsonPropertyName("z")] public float Z { get; set; }
            [JsonPropertyName("yaw")] public float Yaw { get; set; }
            [JsonPropertyName("width")] public float Width { get; set; } = 7.5f;
            [JsonPropertyName("height")] public float Height { get; set; } = 4.2f;
            [JsonPropertyName("active")] public bool Active { get; set; }
            [JsonPropertyName("media_url")] public string MediaUrl { get; set; } = "";
            [JsonPropertyName("media_name")] public string MediaName { get; set; } = "";
            [JsonPropertyName("media_sha256")] public string MediaSha256 { get; set; } = "";
            [JsonPropertyName("manifest_url")] public string ManifestUrl { get; set; } = "";
            [JsonPropertyName("audio_url")] public string AudioUrl { get; set; } = "";
            [JsonPropertyName("playback_mode")] public string PlaybackMode { get; set; } = "";
            /// <summary>
            /// Publish counter. Any change triggers a fresh media load, and a value of 0 or below
            /// means nothing is published.
            /// </summary>
            [JsonPropertyName("revision")] public long Revision { get; set; }
            [JsonPropertyName("loop")] public bool Loop { get; set; } = true;
            [JsonPropertyName("sound_enabled")] public bool SoundEnabled { get; set; }
            [JsonPropertyName("volume")] public float Volume { get; set; } = 0.35f;
            [JsonPropertyName("updated_at")] public DateTime UpdatedAt { get; set; }
        }

        /// <summary>
        /// Sprite-sheet description. Playback reads frames row by row from Cols × Rows grids, one
        /// grid per sheet URL. EnsureFrameMediaAsync clamps Cols and Rows to 1..16 and Fps to 1..30
        /// after parsing.
        /// </summary>
        internal sealed class FrameManifest
        {
            [JsonPropertyName("version")] public int Version { get; set; } = 1;
            [JsonPropertyName("fps")] public float Fps { get; set; } = 8;
            [JsonPropertyName("cols")] public int Cols { get; set; } = 4;
            [JsonPropertyName("rows")] public int Rows { get; set; } = 4;
            [JsonPropertyName("frame_count")] public int FrameCount { get; set; }
            [JsonPropertyName("duration")] public float Duration { get; set; }
            [JsonPropertyName("sheets")] public List<string> Sheets { get; set; } = new();
        }

        /// <summary>
        /// Resets all state for a fresh start and creates the cache folder. Setting rebuildQueued
        /// and putting lastRefreshUtc at MinValue makes the first Update poll the server and try to
        /// build the board. Unity objects that already exist are left as they are.
        /// </summary>
        internal static void Initialize()
        {
            Directory.CreateDirectory(ModPaths.SignageMediaDirectory);
            currentScene = "";
            config = null;
            manifest = null;
            refreshQueued = false;
            mediaLoadQueued = false;
            loadedRevision = -1;
            playbackClock = 0f;
            playbackStartedRealtime = UnityEngine.Time.realtimeSinceStartup;
            playbackRevision = -1;
            lastSheetIndex = -1;
            displayReady = false;
            boundRevision = -1;
            pendingSheetLoad = false;
            boardCreateInProgress = false;
            mediaGeneration = 0;
            mediaWatchdogAt = 0f;
            mediaWatchdogRetries = 0;
            status = "Werbetafel wartet auf Online-Konfiguration";
            lastError = "";
            rebuildQueued = true;
            lastRefreshUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Bumping mediaGeneration voids loads still in flight, and the watchdog gets 4 s before it
        /// may act. Because loadedRevision drops to -1, the next Update with an active config
        /// starts a full load; sheet files already cached on disk are reused.
        /// </summary>
        internal static void OnSceneLoaded(string sceneName)
        {
            currentScene = sceneName ?? "";
            mediaGeneration++;
            mediaWatchdogRetries = 0;
            mediaWatchdogAt = UnityEngine.Time.unscaledTime + 4f;
            pendingSheetLoad = false;
            mediaLoadQueued = false;
            displayReady = false;
            boundRevision = -1;
            // Unity-Medien komplett verwerfen: nach dem Szenenwechsel werden Sheets,
            // Manifest, Clock und UV-State frisch aufgebaut.
            loadedRevision = -1;
            manifest = null;
            playbackRevision = -1;
            playbackClock = 0f;
            playbackStartedRealtime = UnityEngine.Time.realtimeSinceStartup;
            lastFrame = -1;
            lastSheetIndex = -1;
            cachedAudioPath = "";
            DestroySheetTextures();
            rebuildQueued = true;
            lastRefreshUtc = DateTime.MinValue;
            QueueRefresh(true);
            ModLog.Debug($"{Prefix} COLD START · Szene '" + currentScene + "' · Unity-Medien werden vollständig neu initialisiert.");
        }

        /// <summary>
        /// The order of steps matters. The board is built before the bind step, because
        /// LoadSheetsOnMainThread throws while the material, renderer or mesh are missing. Binding
        /// runs before playback, so a freshly bound sheet shows in the same call.
        /// </summary>
        internal static void Update()
        {
            // Background poll. It runs only when online access is configured, no refresh is active
            // and RefreshSeconds have passed.
            if (OnlineManager.IsConfigured && !refreshQueued && (DateTime.UtcNow - lastRefreshUtc).TotalSeconds >= RefreshSeconds)
                QueueRefresh(silent: true);

            if (rebuildQueued)
            {
                // The flag is cleared before rebuilding. DestroyBoard with preserveMediaBinding
                // re-raises pendingSheetLoad when the loaded revision still matches, so the new
                // board rebinds from disk without a download.
                rebuildQueued = false;
                DestroyBoard(preserveMediaBinding: true);
                if (ShouldShowBoard())
                    CreateBoard();
            }

            // Removes the board when the config turned inactive or the player is in another scene;
            // the return skips playback and audio for this call.
            if (boardRoot != null && !ShouldShowBoard())
            {
                DestroyBoard(preserveMediaBinding: true);
                return;
            }

            // Builds the board when it should show but none exists. A failed build leaves
            // boardRoot null, so the build is tried again on each call.
            if (ShouldShowBoard() && boardRoot == null)
                CreateBoard();

            if (pendingSheetLoad && boardRoot != null && config is not null && loadedRevision == config.Revision)
            {
                // Cleared before binding, so a bind that throws is not repeated on every call; a
                // watchdog reload or a rebuild can raise the flag again.
                pendingSheetLoad = false;
                try
                {
                    // Arms the clock only on the first bind of a revision. A rebind after a
                    // rebuild keeps the running clock, so the clip does not jump back to frame 0.
                    if (playbackRevision != config.Revision)
                    {
                        playbackRevision = config.Revision;
                        playbackClock = 0f;
                        playbackStartedRealtime = UnityEngine.Time.realtimeSinceStartup;
                        lastFrame = -1;
                        lastSheetIndex = -1;
                        ModLog.Debug($"{Prefix} PLAYBACK ARM (Bind) · Revision {config.Revision}.");
                    }
                    LoadSheetsOnMainThread();
                    // Checked again against the real texture count and the board objects, after
                    // LoadSheetsOnMainThread has set it.
                    displayReady = sheetTextures.Count > 0 && screenMaterial != null && screenMesh != null;
                    boundRevision = displayReady ? config?.Revision ?? -1 : -1;
                    if (displayReady)
                    {
                        // A successful bind disarms the watchdog and resets its retry count.
                        mediaWatchdogAt = float.MaxValue;
                        mediaWatchdogRetries = 0;
                    }
                    lastError = "";
                    status = displayReady
                        ? $"Wiedergabe aktiv · {MediaName} · {manifest?.Fps:0.#} FPS"
                        : "Werbung geladen · Anzeige noch nicht bereit";
                    ModLog.Debug(
                        $"{Prefix} COLD START OK · Revision {config?.Revision} · PlaybackRevision={playbackRevision} · " +
                        $"{sheetTextures.Count} Sheet(s) · {manifest?.FrameCount} Frames · DisplayReady={displayReady} · Clock={playbackClock:0.00}s.");
                }
                catch (Exception ex)
                {
                    lastError = "Sheet-Bindung: " + ex.Message;
                    status = "Sprite-Sheets konnten nicht angezeigt werden";
                    ModLog.Warning($"{Prefix} Sheet-Bindung fehlgeschlagen: {ex}");
                }
            }

            // Watchdog: Falls die Anzeige nach dem Szenenwechsel noch nicht
            // gebunden ist (Netzwerk-Timing), einen frischen Medien-Reload
            // anstoßen. Max. 2 Retries, kein Loop.
            if (config is not null && config.Active && config.Revision > 0 && ShouldShowBoard()
                && !displayReady && !mediaLoadQueued
                && UnityEngine.Time.unscaledTime >= mediaWatchdogAt
                && mediaWatchdogRetries < 2)
            {
                // Acts only while the board should show, nothing is bound, no load is running and
                // the timer has passed. Clearing loadedRevision and manifest forces a full reload,
                // and the next retry cannot come sooner than 5 s later.
                mediaWatchdogRetries++;
                loadedRevision = -1;
                manifest = null;
                pendingSheetLoad = false;
                mediaWatchdogAt = UnityEngine.Time.unscaledTime + 5f;
                ModLog.Warning(
                    $"{Prefix} WATCHDOG · Anzeige noch schwarz · Retry {mediaWatchdogRetries}/2 · " +
                    $"Rev {config.Revision} · Generation {mediaGeneration}.");
                mediaLoadQueued = true;
                EnsureFrameMediaAsync(config, mediaGeneration);
            }
            else if (config is not null && config.Active && config.Revision > 0 && loadedRevision != config.Revision && !mediaLoadQueued)
            {
                // Normal load path for a published revision not yet on disk. The task is not
                // awaited; mediaLoadQueued stays true until its finally block.
                mediaLoadQueued = true;
                EnsureFrameMediaAsync(config, mediaGeneration);
            }

            // Both steps run on every call and return early when their objects or data are
            // missing.
            UpdateFramePlayback();
            UpdateAudio();
        }

        /// <summary>
        /// Starts RefreshAsync through OnlineManager unless one is already active or online access
        /// is not configured. The finally block clears refreshQueued even when the request throws,
        /// so polling resumes.
        /// </summary>
        internal static void QueueRefresh(bool silent = false)
        {
            if (refreshQueued || !OnlineManager.IsConfigured)
                return;

            refreshQueued = true;
            OnlineManager.RunOnlineOperation(async () =>
            {
                try { await RefreshAsync(); }
                finally { refreshQueued = false; }
            }, "Werbetafel wird geladen …", silent);
        }

        /// <summary>
        /// Reads row id 1 and merges it into config. A missing row clears config and queues a
        /// rebuild, which removes the board. An unchanged row returns early, so the ten-second poll
        /// usually does no work. Otherwise a placement change queues a rebuild, a new revision
        /// re-arms playback and unbinds the display so Update loads the new media, and audio
        /// changes are applied at once.
        /// </summary>
        private static async Task RefreshAsync()
        {
            // A JSON body of null deserializes to null and is then handled like an empty list.
            var rows = JsonSerializer.Deserialize<List<BoardConfig>>(
                await OnlineManager.RestAsync(HttpMethod.Get,
                    "/rest/v1/global_video_board?select=scene,x,y,z,yaw,width,height,active,media_url,media_name,media_sha256,manifest_url,audio_url,playback_mode,revision,loop,sound_enabled,volume,updated_at&id=eq.1&limit=1"),
                JsonOptions) ?? new List<BoardConfig>();
            var nextConfig = rows.FirstOrDefault();
            // Set even when nothing changed, which spaces out the next timed poll.
            lastRefreshUtc = DateTime.UtcNow;

            if (nextConfig is null)
            {
                if (config is not null)
                {
                    config = null;
                    status = "Noch keine Werbetafel-Konfiguration vorhanden";
                    rebuildQueued = true;
                }
                return;
            }

            // Floats are compared within 0.001 and strings ordinally; any difference falls through
            // to the merge below.
            if (config is not null &&
                config.Revision == nextConfig.Revision &&
                SamePlacement(config, nextConfig) &&
                config.Loop == nextConfig.Loop &&
                config.SoundEnabled == nextConfig.SoundEnabled &&
                Math.Abs(config.Volume - nextConfig.Volume) < 0.001f &&
                string.Equals(config.AudioUrl, nextConfig.AudioUrl, StringComparison.Ordinal) &&
                string.Equals(config.MediaName, nextConfig.MediaName, StringComparison.Ordinal) &&
                string.Equals(config.ManifestUrl, nextConfig.ManifestUrl, StringComparison.Ordinal) &&
                string.Equals(config.PlaybackMode, nextConfig.PlaybackMode, StringComparison.Ordinal))
                return;

            var old = config;
            bool placementChanged = !SamePlacement(old, nextConfig);
            // A first row (old is null) counts as a change of revision, audio and loop.
            // SamePlacement(null, row) is false, so placement changes too.
            bool revisionChanged = old is null || old.Revision != nextConfig.Revision;
            bool audioChanged = old is null || old.SoundEnabled != nextConfig.SoundEnabled ||
                                Math.Abs(old.Volume - nextConfig.Volume) > 0.001f ||
                                !string.Equals(old.AudioUrl, nextConfig.AudioUrl, StringComparison.Ordinal);
            bool loopChanged = old is null || old.Loop != nextConfig.Loop;
            config = nextConfig;
            if (placementChanged) rebuildQueued = true;
            // A revision of 0 or below leaves the playback state alone, and Update's load
            // condition skips it as well.
            if (revisionChanged && config.Revision > 0)
            {
                lastError = "";
                status = $"Neue Werbung erkannt · Revision {config.Revision}";
                // Arming here means EnsureFrameMediaAsync finds this revision already armed, so
                // the clip clock counts from detection, not from the end of the download.
                playbackRevision = config.Revision;
                playbackClock = 0f;
                playbackStartedRealtime = UnityEngine.Time.realtimeSinceStartup;
                lastFrame = -1;
                lastSheetIndex = -1;
                displayReady = false;
                boundRevision = -1;
                ModLog.Debug($"{Prefix} NEUE REVISION · {old?.Revision ?? -1} -> {config.Revision} · Medienwechsel wird geladen.");
            }
            else if (loopChanged)
            {
                ModLog.Debug($"{Prefix} Loop-Einstellung aktualisiert · Rev {config.Revision} · Loop={config.Loop}.");
            }
            // Affects only an existing AudioSource. Without a board, CreateAudioSource applies the
            // settings when it is built.
            if (audioChanged) ApplyAudioState();
        }

        /// <summary>
        /// Two nulls are equal through ReferenceEquals. Active is part of the comparison, so
        /// switching the board on or off also queues a rebuild.
        /// </summary>
        private static bool SamePlacement(BoardConfig? a, BoardConfig? b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            return a.Active == b.Active &&
                   string.Equals(a.Scene, b.Scene, StringComparison.Ordinal) &&
                   Math.Abs(a.X - b.X) < 0.001f &&
                   Math.Abs(a.Y - b.Y) < 0.001f &&
                   Math.Abs(a.Z - b.Z) < 0.001f &&
                   Math.Abs(a.Yaw - b.Yaw) < 0.001f &&
                   Math.Abs(a.Width - b.Width) < 0.001f &&
                   Math.Abs(a.Height - b.Height) < 0.001f;
        }

        /// <summary>
        /// Shown only for an active config whose scene name equals the current scene exactly, with
        /// case-sensitive comparison.
        /// </summary>
        private static bool ShouldShowBoard() =>
            config is not null &&
            config.Active &&
            string.Equals(config.Scene, currentScene, StringComparison.Ordinal);

        /// <summary>
        /// One folder per revision: revision 42 gives frames_42 under the cache folder.
        /// </summary>
        private static string RevisionDirectory(long revision) =>
            Path.Combine(ModPaths.SignageMediaDirectory, $"frames_{revision}");

        /// <summary>
        /// Loads media for one config snapshot. generation is compared with mediaGeneration after
        /// the manifest download, before each sheet and before the commit; on a mismatch the method
        /// returns without committing. Any exception only sets lastError and status, and the
        /// finally block always clears mediaLoadQueued.
        /// </summary>
        private static async Task EnsureFrameMediaAsync(BoardConfig snapshot, int generation)
        {
            try
            {
                // Revision and manifest URL are checked before any network access.
                if (snapshot is null || snapshot.Revision <= 0)
                    throw new InvalidOperationException("Keine veröffentlichte Werbe-Revision.");
                if (string.IsNullOrWhiteSpace(snapshot.ManifestUrl))
                    throw new InvalidOperationException("Diese Werbung ist noch im alten VideoPlayer-Format. Bitte im Adminportal 6.3.0 erneut hochladen.");

                status = $"Werbung wird vollständig initialisiert · Rev. {snapshot.Revision}";
                ModLog.Debug($"{Prefix} FULL INIT · Revision {snapshot.Revision} · Manifest wird neu geladen.");
                // The manifest is fetched again on every load, even when the sheets are cached.
                string manifestJson = await Http.GetStringAsync(snapshot.ManifestUrl!);
                if (generation != mediaGeneration)
                {
                    ModLog.Debug($"{Prefix} STALE LOAD verworfen · nach Manifest · Gen {generation} != {mediaGeneration}.");
                    return;
                }
                // Rejects a null body, an empty sheet list and a frame count of 0 or below.
                var next = JsonSerializer.Deserialize<FrameManifest>(manifestJson, JsonOptions);
                if (next is null || next.Sheets is null || next.Sheets.Count == 0 || next.FrameCount <= 0)
                    throw new InvalidOperationException("Sprite-Sheet-Manifest ist leer oder ungültig.");
                // Clamped before any use. For example, Cols 20 becomes 16, Rows 0 becomes 1, Fps
                // 60 becomes 30 and Fps 0 becomes 1.
                next.Cols = Math.Clamp(next.Cols, 1, 16);
                next.Rows = Math.Clamp(next.Rows, 1, 16);
                next.Fps = Math.Clamp(next.Fps, 1f, 30f);

                string dir = RevisionDirectory(snapshot.Revision);
                Directory.CreateDirectory(dir);
                for (int i = 0; i < next.Sheets.Count; i++)
                {
                    if (generation != mediaGeneration)
                    {
                        ModLog.Debug($"{Prefix} STALE LOAD verworfen · Sheet-Schleife · Gen {generation} != {mediaGeneration}.");
                        return;
                    }
                    // Files are named by index (sheet_000.jpg, sheet_001.jpg …), the same pattern
                    // LoadSheetsOnMainThread reads back. An existing file is reused as it is.
                    string target = Path.Combine(dir, $"sheet_{i:000}.jpg");
                    if (!File.Exists(target))
                    {
                        // The whole sheet is held in memory before it is written to disk.
                        File.WriteAllBytes(target, await Http.GetByteArrayAsync(next.Sheets[i]));
                        ModLog.Debug($"{Prefix} Sheet {i} heruntergeladen.");
                    }
                    else
                    {
                        ModLog.Debug($"{Prefix} Sheet {i} aus lokalem Cache.");
                    }
                }

                // Cleared first, so a revision without audio keeps no path from an earlier one.
                cachedAudioPath = "";
                if (!string.IsNullOrWhiteSpace(snapshot.AudioUrl))
                {
                    // The extension is taken from the URL path, which excludes the query. A blank
                    // extension or one longer than eight characters falls back to .ogg;
                    // ".../clip.MP3?x=1" gives audio.mp3. new Uri throws on a relative URL, and
                    // that fails the whole load.
                    string extension = Path.GetExtension(new Uri(snapshot.AudioUrl!).AbsolutePath);
                    if (string.IsNullOrWhiteSpace(extension) || extension.Length > 8) extension = ".ogg";
                    string audio = Path.Combine(dir, "audio" + extension.ToLowerInvariant());
                    if (!File.Exists(audio))
                        File.WriteAllBytes(audio, await Http.GetByteArrayAsync(snapshot.AudioUrl!));
                    cachedAudioPath = audio;
                }

                if (generation != mediaGeneration)
                {
                    ModLog.Debug($"{Prefix} STALE LOAD verworfen · vor Commit · Gen {generation} != {mediaGeneration}.");
                    return;
                }

                // Manifest and loadedRevision are committed together, and the bind and playback
                // steps check both.
                manifest = next;
                loadedRevision = snapshot.Revision;
                // After a scene change playbackRevision is -1, so the clock is armed here; a
                // revision already armed by RefreshAsync is skipped.
                if (playbackRevision != snapshot.Revision)
                {
                    playbackRevision = snapshot.Revision;
                    playbackClock = 0f;
                    playbackStartedRealtime = UnityEngine.Time.realtimeSinceStartup;
                    lastFrame = -1;
                    lastSheetIndex = -1;
                    ModLog.Debug($"{Prefix} PLAYBACK ARM · Revision {snapshot.Revision} · Clock startet bei 0.");
                }
                // Deletes every other frames_ folder, including the one of the revision shown
                // before.
                CleanupOldRevisionDirs(dir);
                lastError = "";
                status = $"Werbung lokal bereit · {next.FrameCount} Frames · {next.Fps:0.#} FPS";
                // Creating the textures is left to Update, which first checks that the board
                // exists and the revision still matches.
                pendingSheetLoad = true;
                ModLog.Debug($"{Prefix} Revision {snapshot.Revision} bereit · Main-Thread-Bindung angefordert.");
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                status = "Werbung konnte nicht geladen werden";
                ModLog.Warning($"{Prefix} Frame-Medien fehlgeschlagen: {ex}");
            }
            finally { mediaLoadQueued = false; }
        }

        /// <summary>
        /// Paths compare case-insensitively, and any IO error is swallowed, so cleanup never fails
        /// a load.
        /// </summary>
        private static void CleanupOldRevisionDirs(string keep)
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(ModPaths.SignageMediaDirectory, "frames_*"))
                {
                    if (!string.Equals(dir, keep, StringComparison.OrdinalIgnoreCase))
                        Directory.Delete(dir, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the hierarchy: a root at the config position turned by yaw about Y, a black frame
        /// cube, a thin black backing and a quad screen in front of the backing's +z face. The
        /// screen starts black. If this revision's media are already loaded, pendingSheetLoad is
        /// raised so Update binds them.
        /// </summary>
        private static void CreateBoard()
        {
            // Der Guard verhindert, dass zwei Instanzen gleichzeitig entstehen;
            // bei einem Fehler wird die halb erzeugte Tafel wieder abgebaut.
            if (!ShouldShowBoard() || boardCreateInProgress)
                return;
            boardCreateInProgress = true;
            try
            {
            // false here, because this method decides about pendingSheetLoad itself further down.
            DestroyBoard(preserveMediaBinding: false);

            boardRoot = new GameObject("Galrinia_GlobalVideoBoard");
            boardRoot.transform.position = new Vector3(config!.X, config.Y, config.Z);
            boardRoot.transform.rotation = Quaternion.Euler(0f, config.Yaw, 0f);

            // Clamping affects only the built geometry, and config keeps the server values; a
            // width of 25 builds an 18-unit screen.
            float width = Math.Clamp(config.Width, 2f, 18f);
            float height = Math.Clamp(config.Height, 1.2f, 10f);

            var frame = GameObject.CreatePrimitive(PrimitiveType.Cube);
            frame.name = "VideoBoard_Frame";
            frame.transform.SetParent(boardRoot.transform, false);
            // The frame overhangs the screen by 0.225 on each side, and its depth of 0.16 puts its
            // faces at z ±0.08.
            frame.transform.localScale = new Vector3(width + 0.45f, height + 0.45f, 0.16f);
            DisableCollider(frame);
            SetSolidMaterial(frame, Color.black);

            var backing = GameObject.CreatePrimitive(PrimitiveType.Cube);
            backing.name = "VideoBoard_BlackBacking";
            backing.transform.SetParent(boardRoot.transform, false);
            // The backing spans z 0.07 to 0.09, just past the frame's front face.
            backing.transform.localPosition = new Vector3(0f, 0f, 0.08f);
            backing.transform.localScale = new Vector3(width, height, 0.02f);
            DisableCollider(backing);
            SetSolidMaterial(backing, Color.black);

            var screen = new GameObject("VideoBoard_Screen");
            screen.transform.SetParent(boardRoot.transform, false);
            // At z 0.095 the screen sits 0.005 in front of the backing's outer face.
            screen.transform.localPosition = new Vector3(0f, 0f, 0.095f);
            screen.transform.localRotation = Quaternion.identity;
            screenMeshFilter = screen.AddComponent<MeshFilter>();
            screenRenderer = screen.AddComponent<MeshRenderer>();
            screenMesh = new UnityEngine.Mesh
            {
                name = "Galrinia_GlobalAdvertising_Quad",
            };
            // Vertices are in the order bottom-left, bottom-right, top-left, top-right;
            // UpdateFramePlayback depends on this order when it rewrites the UVs.
            screenMesh.vertices = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(new[]
            {
                new Vector3(-width * 0.5f, -height * 0.5f, 0f),
                new Vector3( width * 0.5f, -height * 0.5f, 0f),
                new Vector3(-width * 0.5f,  height * 0.5f, 0f),
                new Vector3( width * 0.5f,  height * 0.5f, 0f)
            });
            screenMesh.uv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)
            });
            // Both triangles wind clockwise seen from +z, so under Unity's front-face rule the
            // visible side faces local +z, away from the frame.
            screenMesh.triangles = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(new[] { 0, 1, 2, 2, 1, 3 });
            screenMesh.RecalculateBounds();
            screenMeshFilter.sharedMesh = screenMesh;
            // The first shader found is used. If none exists, the throw reaches the catch below,
            // which tears down the half-built board.
            var shader = Shader.Find("Unlit/Texture") ??
                         Shader.Find("Sprites/Default") ??
                         Shader.Find("UI/Default") ??
                         Shader.Find("HDRP/Unlit") ??
                         Shader.Find("Standard")
                ?? throw new InvalidOperationException("Kein geeigneter Screen-Shader gefunden.");
            screenMaterial = new Material(shader)
            {
                name = "Galrinia_GlobalAdvertising_FrameMaterial",
            };
            // The material starts black in every tint property the chosen shader has.
            if (screenMaterial.HasProperty("_Color")) screenMaterial.SetColor("_Color", Color.black);
            if (screenMaterial.HasProperty("_BaseColor")) screenMaterial.SetColor("_BaseColor", Color.black);
            if (screenMaterial.HasProperty("_UnlitColor")) screenMaterial.SetColor("_UnlitColor", Color.black);
            if (screenMaterial.HasProperty("_EmissiveColor")) screenMaterial.SetColor("_EmissiveColor", Color.black);
            // DestroyBoard destroys the placeholder, so each rebuild creates it again here.
            if (blackPlaceholderTexture == null)
            {
                blackPlaceholderTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                blackPlaceholderTexture.name = "Galrinia_GlobalAdvertising_BlackPlaceholder";
                blackPlaceholderTexture.SetPixels(new[] { Color.black, Color.black, Color.black, Color.black });
                blackPlaceholderTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            }
            // ApplyTexture sets the tints to white, but the black 2×2 texture keeps the screen
            // black until the sheets are bound.
            ApplyTexture(screenMaterial, blackPlaceholderTexture);
            screenRenderer.enabled = true;
            screenRenderer.sharedMaterial = screenMaterial;
            displayReady = false;
            boundRevision = -1;
            // Media already on disk for this revision, for example after a placement change, are
            // bound on the next Update without a download.
            if (loadedRevision == config.Revision && manifest is not null)
                pendingSheetLoad = true;

            // Audio loads here only when sound is on and a cached file path is set.
            CreateAudioSource();
            status = "Werbetafel aufgebaut · Medien werden gebunden";
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                status = "Werbetafel konnte nicht aufgebaut werden";
                ModLog.Error($"{Prefix} Aufbau fehlgeschlagen: {ex}");
                DestroyBoard(preserveMediaBinding: false);
            }
            finally
            {
                boardCreateInProgress = false;
            }
        }

        /// <summary>
        /// Decodes every sheet file of the loaded revision and shows the current frame. It throws
        /// when the board objects are missing, a file is absent or an image does not decode. On a
        /// throw, the textures decoded so far stay in sheetTextures, but this method does not set
        /// displayReady.
        /// </summary>
        private static void LoadSheetsOnMainThread()
        {
            // Old textures are destroyed first, so a rebind never holds two sets.
            DestroySheetTextures();
            if (screenMaterial == null || screenRenderer == null || screenMesh == null)
                throw new InvalidOperationException("Screen-Material/Renderer/Mesh ist noch nicht bereit.");
            // Reads config.Revision's folder, which Update has already checked against
            // loadedRevision.
            string dir = RevisionDirectory(config!.Revision);
            for (int i = 0; i < manifest!.Sheets.Count; i++)
            {
                string file = Path.Combine(dir, $"sheet_{i:000}.jpg");
                if (!File.Exists(file)) throw new FileNotFoundException("Sprite-Sheet fehlt", file);
                var data = File.ReadAllBytes(file);
                // LoadImage replaces the 2×2 size with the JPEG's real size. Clamp keeps edge
                // samples from wrapping to the opposite side of the sheet.
                var tex = new Texture2D(2, 2, TextureFormat.RGB24, false)
                {
                    name = $"Galrinia_AdSheet_{config.Revision}_{i}",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                // The texture is destroyed before the throw, since it is not yet in sheetTextures.
                if (!ImageConversion.LoadImage(tex, data, true))
                {
                    UnityEngine.Object.Destroy(tex);
                    throw new InvalidOperationException($"Sprite-Sheet {i} konnte nicht dekodiert werden.");
                }
                sheetTextures.Add(tex);
                ModLog.Debug($"{Prefix} Sheet {i} geladen · {tex.width}x{tex.height}.");
            }
            if (sheetTextures.Count == 0) throw new InvalidOperationException("Keine Sprite-Sheet-Textur geladen.");
            lastFrame = -1;
            lastSheetIndex = -1;
            displayReady = true;
            boundRevision = config.Revision;
            // A forced step writes the texture and UVs for the current clock frame at once.
            UpdateFramePlayback(force: true);
        }

        /// <summary>
        /// Runs only the frame step, with no polling, building, loading or audio.
        /// </summary>
        internal static void DedicatedPlaybackUpdate()
        {
            UpdateFramePlayback();
        }

        /// <summary>
        /// Maps real elapsed time to a grid cell and writes it to the quad. It returns unless the
        /// board objects, manifest and textures exist for the current revision. Unforced calls also
        /// need displayReady and a new frame, so calls within one frame's time do nothing.
        /// </summary>
        private static void UpdateFramePlayback(bool force = false)
        {
            if (screenMaterial == null || screenRenderer == null || screenMesh == null || manifest is null || sheetTextures.Count == 0 ||
                config is null || loadedRevision != config.Revision || manifest.FrameCount <= 0 ||
                manifest.Cols <= 0 || manifest.Rows <= 0)
                return;
            if (!displayReady && !force) return;

            playbackClock = Math.Max(0f, UnityEngine.Time.realtimeSinceStartup - playbackStartedRealtime);
            // Example: at Fps 8 and a clock of 5.3 s, floor(42.4) = 42. With FrameCount 40 and
            // Loop on this wraps to 2; with Loop off it holds at 39.
            int frame = (int)Math.Floor(playbackClock * manifest.Fps);
            if (config.Loop)
                frame %= manifest.FrameCount;
            else if (frame >= manifest.FrameCount)
                frame = manifest.FrameCount - 1;
            if (frame < 0) frame = 0;
            if (!force && frame == lastFrame) return;

            // With 4×4 sheets (16 frames each), frame 21 is sheet 1, local 5, column 1, row 1. The
            // sheet index is clamped, so frames beyond the last sheet show that last sheet.
            int framesPerSheet = manifest.Cols * manifest.Rows;
            int sheet = Math.Clamp(frame / framesPerSheet, 0, sheetTextures.Count - 1);
            int local = frame % framesPerSheet;
            int x = local % manifest.Cols;
            int y = local / manifest.Cols;
            var sheetTexture = sheetTextures[sheet];
            if (sheetTexture == null)
                return;

            // The texture is swapped only on a forced step, on a sheet change, or when the
            // material's main texture differs.
            if (force || sheet != lastSheetIndex || screenMaterial.mainTexture != sheetTexture)
                ApplyTexture(screenMaterial, sheetTexture);

            // Cell bounds in UV space, with rows counted from the top of the image. Frame 21 gives
            // u 0.25..0.5 and v 0.5..0.75.
            float w = 1f / manifest.Cols;
            float h = 1f / manifest.Rows;
            float right = (x + 1) * w;
            float left = x * w;
            float top = 1f - (y + 1) * h;
            float bottom = 1f - y * h;
            // u is swapped against the vertex x. Seen from +z, where the quad faces, local -x lies
            // on the viewer's right, so the picture is not mirrored. The smaller v, named top,
            // goes to the bottom vertices.
            screenMesh.uv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(new[]
            {
                new Vector2(right, top),
                new Vector2(left, top),
                new Vector2(right, bottom),
                new Vector2(left, bottom)
            });
            screenRenderer.enabled = true;
            if (screenRenderer.sharedMaterial != screenMaterial)
                screenRenderer.sharedMaterial = screenMaterial;
            lastFrame = frame;
            lastSheetIndex = sheet;
            displayReady = true;
            boundRevision = config.Revision;
            // Logs about once per second of clip time: with Fps 8 every 8th frame, and on every
            // forced step.
            int logEvery = Math.Max(1, (int)Math.Round(manifest.Fps));
            if (force || (frame % logEvery) == 0)
                ModLog.Debug($"{Prefix} UV Playback · Rev {config.Revision} · Frame {frame}/{manifest.FrameCount - 1} · Sheet {sheet + 1}/{sheetTextures.Count} · Clock {playbackClock:0.00}s");
        }

        /// <summary>
        /// The AudioSource sits on boardRoot and goes away with it. spatialBlend 0 makes it 2D, so
        /// its volume does not fall off with distance.
        /// </summary>
        private static void CreateAudioSource()
        {
            if (boardRoot == null)
                return;
            audioSource = boardRoot.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.loop = config?.Loop ?? true;
            audioSource.spatialBlend = 0f;
            audioSource.volume = Math.Clamp(config?.Volume ?? 0f, 0f, 1f);
            if (config?.SoundEnabled == true && !string.IsNullOrWhiteSpace(cachedAudioPath))
                BeginAudioLoad(cachedAudioPath);
        }

        private static void BeginAudioLoad(string path)
        {
            try
            {
                if (audioRequest is not null)
                {
                    try { audioRequest.Dispose(); } catch { }
                    audioRequest = null;
                }
                string normalized = path.Replace('\\', '/');
                string uri = normalized.StartsWith("/", StringComparison.Ordinal) ? "file://" + normalized : "file:///" + normalized;
                audioRequest = UnityWebRequestMultimedia.GetAudioClip(uri, GetAudioType(path));
                audioRequest.SendWebRequest();
            }
            catch (Exception ex)
            {
                lastError = "Audio: " + ex.Message;
            }
        }

        /// <summary>
        /// First finishes a pending audio load once it is done, disposing the request whatever the
        /// outcome. Then it keeps the source in line with config on every call.
        /// </summary>
        private static void UpdateAudio()
        {
            if (audioRequest is not null && audioRequest.isDone)
            {
                try
                {
                    if (audioRequest.result == UnityWebRequest.Result.Success && audioSource != null)
                    {
                        var clip = DownloadHandlerAudioClip.GetContent(audioRequest);
                        if (clip != null)
                        {
                            audioSource.clip = clip;
                            ApplyAudioState();
                            // Playback starts here only when sound is on.
                            if (config?.SoundEnabled == true) audioSource.Play();
                        }
                    }
                    else if (audioRequest.result != UnityWebRequest.Result.Success)
                    {
                        lastError = "Audio: " + audioRequest.error;
                    }
                }
                catch (Exception ex) { lastError = "Audio: " + ex.Message; }
                finally
                {
                    try { audioRequest.Dispose(); } catch { }
                    audioRequest = null;
                }
            }

            if (audioSource != null && config is not null)
            {
                audioSource.loop = config.Loop;
                audioSource.volume = Math.Clamp(config.Volume, 0f, 1f);
                if (!config.SoundEnabled)
                {
                    if (audioSource.isPlaying) audioSource.Stop();
                }
                else if (config.Loop && audioSource.clip != null && !audioSource.isPlaying)
                {
                    audioSource.Play();
                }
            }
        }

        /// <summary>
        /// Copies loop, volume and on/off from config to the AudioSource. When sound is on but no
        /// clip exists yet, it starts loading the cached file instead of playing.
        /// </summary>
        private static void ApplyAudioState()
        {
            if (audioSource == null || config is null) return;
            audioSource.loop = config.Loop;
            audioSource.volume = Math.Clamp(config.Volume, 0f, 1f);
            if (!config.SoundEnabled)
            {
                if (audioSource.isPlaying) audioSource.Stop();
                return;
            }
            if (audioSource.clip == null && !string.IsNullOrWhiteSpace(cachedAudioPath))
                BeginAudioLoad(cachedAudioPath);
            else if (audioSource.clip != null && !audioSource.isPlaying)
                audioSource.Play();
        }

        /// <summary>
        /// Matched after lowercasing. For example, .ogg gives OGGVORBIS, and any other extension
        /// gives AudioType.UNKNOWN.
        /// </summary>
        private static AudioType GetAudioType(string path) => Path.GetExtension(path ?? "").ToLowerInvariant() switch
        {
            ".ogg" => AudioType.OGGVORBIS,
            ".wav" => AudioType.WAV,
            ".mp3" => AudioType.MPEG,
            _ => AudioType.UNKNOWN
        };

        /// <summary>
        /// Removes the collider a primitive cube comes with, so the board has no physical
        /// collision. Errors are swallowed.
        /// </summary>
        private static void DisableCollider(GameObject? go)
        {
            if (go == null) return;
            try
            {
                var collider = go.GetComponent<Collider>();
                if (collider != null)
                    UnityEngine.Object.Destroy(collider);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gives a primitive a material with a solid 2×2 texture of color, with white tints so the
        /// texture color shows. It uses the same shader chain as the screen; if no shader is found,
        /// the primitive keeps its existing material.
        /// </summary>
        private static void SetSolidMaterial(GameObject? go, Color color)
        {
            var renderer = go?.GetComponent<Renderer>();
            if (renderer == null) return;
            var shader = Shader.Find("Unlit/Texture") ??
                         Shader.Find("Sprites/Default") ??
                         Shader.Find("UI/Default") ??
                         Shader.Find("HDRP/Unlit") ??
                         Shader.Find("Standard");
            if (shader == null)
            {
                renderer.enabled = true;
                return;
            }
            var material = new Material(shader) { name = "Galrinia_GlobalAdvertising_SolidMaterial" };
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Galrinia_GlobalAdvertising_SolidTexture" };
            tex.SetPixels(new[] { color, color, color, color });
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", tex);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", tex);
            if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", tex);
            if (material.HasProperty("_UnlitColorMap")) material.SetTexture("_UnlitColorMap", tex);
            material.mainTexture = tex;
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", Color.white);
            if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", Color.black);
            renderer.enabled = true;
            renderer.sharedMaterial = material;
        }

        /// <summary>
        /// Puts the texture into every texture slot the shader has, using the property names of
        /// different render pipelines. White tint and black emission leave the pixels unchanged.
        /// </summary>
        private static void ApplyTexture(Material? material, Texture? texture)
        {
            if (material == null || texture == null) return;
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", texture);
            if (material.HasProperty("_UnlitColorMap")) material.SetTexture("_UnlitColorMap", texture);
            if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", texture);
            if (material.HasProperty("_EmissiveColorMap")) material.SetTexture("_EmissiveColorMap", texture);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", Color.white);
            if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", Color.black);
            material.mainTexture = texture;
        }

        /// <summary>
        /// Rebinds, scene changes and board teardown all use this to destroy the decoded sheets and
        /// empty the list.
        /// </summary>
        private static void DestroySheetTextures()
        {
            foreach (var tex in sheetTextures)
            {
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
            sheetTextures.Clear();
        }

        /// <summary>
        /// Tears down the audio, textures and board objects and clears every reference. With
        /// preserveMediaBinding, pendingSheetLoad is raised again when the loaded media match the
        /// current revision, so the next board binds them.
        /// </summary>
        private static void DestroyBoard(bool preserveMediaBinding = true)
        {
            try { if (audioSource != null && audioSource.isPlaying) audioSource.Stop(); } catch { }
            audioSource = null;
            if (audioRequest is not null)
            {
                try { audioRequest.Abort(); audioRequest.Dispose(); } catch { }
                audioRequest = null;
            }
            // Sheets are destroyed even when preserving the binding, because the rebind decodes
            // them again from disk.
            DestroySheetTextures();
            if (boardRoot != null) { UnityEngine.Object.Destroy(boardRoot); boardRoot = null; }
            if (screenMaterial != null) { UnityEngine.Object.Destroy(screenMaterial); screenMaterial = null; }
            if (screenMesh != null) { UnityEngine.Object.Destroy(screenMesh); screenMesh = null; }
            if (blackPlaceholderTexture != null) { UnityEngine.Object.Destroy(blackPlaceholderTexture); blackPlaceholderTexture = null; }
            screenMeshFilter = null;
            screenRenderer = null;
            displayReady = false;
            boundRevision = -1;
            if (preserveMediaBinding && config is not null && manifest is not null && loadedRevision == config.Revision)
                pendingSheetLoad = true;
        }

        // ---------- Admin ----------

        internal static string AdminPlaceHere()
        {
            // The main camera serves as the player's viewpoint.
            var transform = Camera.main?.transform;
            if (transform == null)
            {
                adminStatus = "❌ Spieler/Kamera nicht gefunden.";
                return adminStatus;
            }

            // Flattens the view direction to the horizontal. Looking almost straight up or down
            // falls back to world forward.
            var forward = transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f)
                forward = Vector3.forward;
            forward.Normalize();

            // The board goes 4 units ahead and 2.25 up. The yaw turns its +z back toward the
            // player: forward (0,0,1) gives atan2(0,1) = 0, so 180°, and the screen on the +z side
            // faces the camera.
            var pos = transform.position + forward * 4f + Vector3.up * 2.25f;
            float yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg + 180f;

            // The server stores the placement, RefreshAsync reads it back, and rebuildQueued
            // forces a rebuild even when the placement compares equal. The returned text is an
            // immediate notice; the final result lands in adminStatus.
            OnlineManager.RunOnlineOperation(async () =>
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_place_global_video_board",
                    new { p_scene = currentScene, p_x = pos.x, p_y = pos.y, p_z = pos.z, p_yaw = yaw });
                await RefreshAsync();
                rebuildQueued = true;
                adminStatus = "✓ Werbetafel sichtbar vor dir platziert · " + currentScene + ".";
                Hud.ShowMessage(adminStatus, 5f);
            }, "Werbetafel wird platziert …");

            return "Werbetafel wird gespeichert und aufgebaut …";
        }

        internal static string AdminMove(float localRight, float localUp, float localForward)
        {
            if (config is null)
                return adminStatus = "❌ Werbetafel noch nicht gesetzt.";

            // Turns local axes into world axes as Quaternion.Euler(0, yaw, 0) does. At yaw 90,
            // right is (0,0,-1) and forward is (1,0,0), so localForward 1 moves the board +1 along
            // world X. The server receives world deltas.
            float yaw = config.Yaw * Mathf.Deg2Rad;
            var right = new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw));
            var forward = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            var delta = right * localRight + Vector3.up * localUp + forward * localForward;

            OnlineManager.RunOnlineOperation(async () =>
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_move_global_video_board",
                    new { p_dx = delta.x, p_dy = delta.y, p_dz = delta.z });
                await RefreshAsync();
                rebuildQueued = true;
                adminStatus = $"✓ Position gespeichert · X {config?.X:0.00} · Y {config?.Y:0.00} · Z {config?.Z:0.00}.";
            }, "Werbetafel wird verschoben …");

            return "Position wird gespeichert …";
        }

        internal static string AdminRotate(float degrees)
        {
            if (config is null)
                return adminStatus = "❌ Werbetafel noch nicht gesetzt.";

            // Sends a relative rotation. The server applies it, and the new yaw is read back
            // before the rebuild.
            OnlineManager.RunOnlineOperation(async () =>
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_rotate_global_video_board",
                    new { p_degrees = degrees });
                await RefreshAsync();
                rebuildQueued = true;
                adminStatus = $"✓ Ausrichtung gespeichert · {config?.Yaw:0.0}°.";
            }, "Werbetafel wird gedreht …");

            return "Ausrichtung wird gespeichert …";
        }

        internal static string AdminResize(float widthDelta, float heightDelta)
        {
            if (config is null)
                return adminStatus = "❌ Werbetafel noch nicht gesetzt.";

            // Sends size deltas to the server. CreateBoard's clamping still limits the visible
            // size.
            OnlineManager.RunOnlineOperation(async () =>
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_resize_global_video_board",
                    new { p_width_delta = widthDelta, p_height_delta = heightDelta });
                await RefreshAsync();
                rebuildQueued = true;
                adminStatus = $"✓ Größe gespeichert · {config?.Width:0.0} × {config?.Height:0.0} m.";
            }, "Werbetafel-Größe wird gespeichert …");

            return "Größe wird gespeichert …";
        }

        internal static string AdminDelete()
        {
            // Deactivates the board on the server, then queues a silent refresh. Once the
            // refreshed row is inactive or missing, Update removes the board.
            OnlineManager.RunOnlineOperation(async () =>
            {
                await OnlineManager.RestAsync(HttpMethod.Post, "/rest/v1/rpc/admin_remove_global_video_board", new { });
                adminStatus = "✓ Werbetafel deaktiviert.";
                QueueRefresh(silent: true);
            }, "Werbetafel wird deaktiviert …");

            return "Werbetafel wird deaktiviert …";
        }

        /// <summary>
        /// Returns the main camera's transform, or null when there is none or the lookup throws.
        /// </summary>
        private static Transform? FindPlayerTransform()
        {
            try
            {
                var cam = Camera.main;
                if (cam != null && cam.transform != null) return cam.transform;
            }
            catch { }
            return null;
        }
    }
