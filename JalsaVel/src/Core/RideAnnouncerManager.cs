/*
 * Plays randomly chosen announcement clips at fairground rides while one target scene is loaded,
 * and records new announcements from a microphone. All state is static: ride entries are stored by
 * ride name, and each entry pairs a persisted RideConfig with playback, loading and recording
 * state. Initialize must run first because it sets the folder paths and loads the saved settings.
 * After that, OnSceneLoaded resets the state on each scene change. Update runs every frame: it
 * finishes and starts audio loads, advances recording and microphone-test timers, and starts a
 * cached clip for each permitted ride once its NextAt time has passed. Most setting changes are
 * written back at once through Save.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Time = UnityEngine.Time;
using AudioDataLoadState = UnityEngine.AudioDataLoadState;

namespace JalsaVel.Core
{
    internal static class RideAnnouncerManager
    {
        /// <summary>
        /// Per-ride settings that are persisted as SaveData.Rides. Setters in the manager clamp
        /// these values: Volume to 0–3, HearingDistance to 10–60 and Frequency to 0–2. Volume,
        /// Frequency, Enabled and RequireEmployee only take effect for rides the player owns.
        /// </summary>
        internal sealed class RideConfig
        {
            /// <summary>
            /// Serves as the key in Items. Load drops saved entries whose name is blank.
            /// </summary>
            public string RideName { get; set; } = string.Empty;
            public bool Enabled { get; set; } = true;
            /// <summary>
            /// The source volume is capped at 1 in ApplySource. Values above 1 only raise the
            /// normalization gain in FinishLoads, which is 16 × clamp(Volume, 1, 3). For example,
            /// Volume 2 gives a maximum gain of 32.
            /// </summary>
            public float Volume { get; set; } = 0.75f;
            /// <summary>
            /// ScheduleNext maps this value to a pause range: 0 gives 90–180 s, 2 gives 20–60 s,
            /// and any other value gives 40–120 s.
            /// </summary>
            public int Frequency { get; set; } = 1;
            public bool Spatial3D { get; set; } = true;
            /// <summary>
            /// IsAllowed checks this only for owned rides. Announcements in NPC mode ignore it.
            /// </summary>
            public bool RequireEmployee { get; set; } = true;
            public float HearingDistance { get; set; } = 24f;
        }

        /// <summary>
        /// Shape of the JSON settings file. Load does not trust these values: zero or negative
        /// gain, NPC volume and NPC distance fall back to defaults, and every numeric field is
        /// clamped.
        /// </summary>
        private sealed class SaveData
        {
            public List<RideConfig> Rides { get; set; } = new List<RideConfig>();
            public int AnnouncementsPlayed { get; set; }
            public int BonusVisitors { get; set; }
            public string SelectedMicrophone { get; set; } = string.Empty;
            public bool AutoNormalizeMicrophone { get; set; } = true;
            public bool TrimMicrophoneSilence { get; set; } = true;
            public float MicrophoneGain { get; set; } = 1f;
            public int RecordingCountdownSeconds { get; set; } = 3;
            /// <summary>
            /// 1 selects the Unity Microphone API. Recording and test code treat every other value,
            /// automatic included, as the Windows recorder.
            /// </summary>
            public int MicrophoneBackend { get; set; }
            public float DefaultNpcVolume { get; set; } = 1.8f;
            public float DefaultNpcHearingDistance { get; set; } = 24f;
        }

        /// <summary>
        /// Runtime state for one ride; none of it is saved except Config, which is the same object
        /// that Save serializes.
        /// </summary>
        private sealed class Runtime
        {
            /// <summary>
            /// Always assigned by GetOrCreate or Load, so the null-forgiving initializer is never
            /// observed.
            /// </summary>
            public RideConfig Config = null!;
            /// <summary>
            /// Sorted full paths of the audio files the ride currently draws from. RefreshRuntime
            /// replaces this list as a whole on each rescan.
            /// </summary>
            public List<string> Files = new List<string>();
            public UnityEngine.GameObject? Object;
            public UnityEngine.AudioSource? Source;
            /// <summary>
            /// Unscaled time at which the next announcement may start. A value of 0 means as soon
            /// as a clip is ready and the ride is allowed.
            /// </summary>
            public float NextAt;
            /// <summary>
            /// Index into Files of the last played file. BeginRandom uses it to avoid playing the
            /// same file twice in a row; -1 means nothing has been played since the last reset.
            /// </summary>
            public int LastIndex = -1;
            /// <summary>
            /// Loaded clips keyed by full path. Matching ignores case, like the other path
            /// comparisons here. A clip is destroyed whenever its entry is removed or the cache is
            /// cleared.
            /// </summary>
            public readonly Dictionary<string, UnityEngine.AudioClip> Cache =
                new Dictionary<string, UnityEngine.AudioClip>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Paths waiting for a load request. RefreshRuntime enqueues a path only if it is not
            /// cached, not already queued and not currently loading.
            /// </summary>
            public readonly Queue<string> PreloadQueue = new Queue<string>();
            /// <summary>
            /// At most one request per ride is in flight. StartNextPreload also counts requests
            /// across all rides against MaxConcurrentAudioLoads.
            /// </summary>
            public UnityEngine.Networking.UnityWebRequest? Request;
            public string LoadingFile = string.Empty;
            public UnityEngine.AudioClip? Clip;
            /// <summary>
            /// Set by BeginRandom when no clip is ready yet. FinishLoads then plays as soon as a
            /// load completes; TestWhenReady carries the test flag across that wait.
            /// </summary>
            public bool PlayWhenReady;
            public bool TestWhenReady;
            public UnityEngine.AudioClip? RecordingClip;
            public string RecordingDevice = string.Empty;
            public bool Recording;
            public float RecordingStartedAt;
            /// <summary>
            /// True during the countdown before capture starts. Update calls BeginRecordingNow once
            /// RecordingCountdownEndsAt is reached.
            /// </summary>
            public bool RecordingPending;
            public float RecordingCountdownEndsAt;
            public string LastRecordingFile = string.Empty;
            public WindowsMicrophoneRecorder? WindowsRecorder;
            /// <summary>
            /// True whenever the player does not own the ride. NPC rides always play from the
            /// default folder and use the global NPC volume and hearing distance.
            /// </summary>
            public bool NpcMode;
            /// <summary>
            /// True when the default folder is the one in use. This also happens for owned rides
            /// whose own folder has no audio files.
            /// </summary>
            public bool UsingDefaultFiles;
            public string ActiveDirectory = string.Empty;
            /// <summary>
            /// Whether the first-announcement delay has been drawn since the last reset. Scene
            /// loads, ClearCache and mode or folder changes set it back to false.
            /// </summary>
            public bool NpcTimerInitialized;
            /// <summary>
            /// Zero while no request is active. Update compares it against PreloadTimeoutSeconds to
            /// detect a stuck load.
            /// </summary>
            public float PreloadStartedAt;
            /// <summary>
            /// Set once the source has been moved to its position near the ride. CreateSource and
            /// StopAll clear it so that the position is found again.
            /// </summary>
            public bool AnchorResolved;
        }

        /// <summary>
        /// Playback, preloading and source creation are only active when the loaded scene name
        /// matches this one exactly (ordinal comparison).
        /// </summary>
        private const string TargetScene = "Altwalder_Kirmes 2";
        private static string root = string.Empty;
        private static string defaultRoot = string.Empty;
        private static string savePath = string.Empty;
        /// <summary>
        /// Keyed case-insensitively, so ride names that differ only in case share one entry.
        /// </summary>
        private static readonly Dictionary<string, Runtime> Items =
            new Dictionary<string, Runtime>(StringComparer.OrdinalIgnoreCase);
        private static readonly Random Random = new Random();
        private static bool sceneActive;
        private static float nextRefresh;
        /// <summary>
        /// The preload check and the cache auto-kick each run on their own retry timer and attempt
        /// counter. OnSceneLoaded arms both, and Update clears the pending flags once their end
        /// conditions are met.
        /// </summary>
        private static bool scenePreloadPending;
        private static int scenePreloadAttempt;
        private static float nextScenePreloadAt;
        private static bool sceneAutoKickPending;
        private static int sceneAutoKickAttempt;
        private static float nextSceneAutoKickAt;
        /// <summary>
        /// Lifetime counters restored from and saved to the settings file. The public properties
        /// never report them as negative.
        /// </summary>
        private static int announcementsPlayed;
        private static int bonusVisitors;
        private static string selectedMicrophone = string.Empty;
        private static bool autoNormalizeMicrophone = true;
        private static bool trimMicrophoneSilence = true;
        private static float microphoneGain = 1.0f;
        private static int recordingCountdownSeconds = 3;
        private static float defaultNpcVolume = 1.8f;
        private static float defaultNpcHearingDistance = 24f;
        /// <summary>
        /// Upper limit of one recording. It sets the Unity clip length and the Windows recorder
        /// buffer, and Update stops a recording once this many seconds have passed.
        /// </summary>
        private const int RecordingSeconds = 60;
        private const int RecordingFrequency = 44100;

        private const int MicrophoneTestSeconds = 5;
        private static string microphoneTestDevice = string.Empty;
        private static int microphoneBackend = 0;
        private static bool microphoneTestRunning;
        private static UnityEngine.AudioClip? microphoneTestRecordingClip;
        private static UnityEngine.AudioClip? microphoneTestPlaybackClip;
        private static float microphoneTestStartedAt;
        private static float microphoneTestPeak;
        private static float microphoneTestRms;
        private static string microphoneTestStatus = "Noch nicht getestet";
        private static UnityEngine.GameObject? microphoneTestObject;
        private static UnityEngine.AudioSource? microphoneTestSource;
        private static float nextMicrophoneMeterAt;
        private static WindowsMicrophoneRecorder? microphoneTestWindowsRecorder;

        /// <summary>
        /// Cap on UnityWebRequest audio loads running at once across all rides. Each ride can have
        /// at most one of them.
        /// </summary>
        private const int MaxConcurrentAudioLoads = 2;
        private const float PreloadTimeoutSeconds = 20f;

        /// <summary>
        /// Reading this property can change selectedMicrophone: if the saved device is no longer
        /// present, ResolveSelectedMicrophone switches to the first available device.
        /// </summary>
        internal static string SelectedMicrophone => ResolveSelectedMicrophone();
        internal static bool IsMicrophoneTestRunning => microphoneTestRunning;
        internal static float MicrophoneTestPeak => microphoneTestPeak;
        internal static float MicrophoneTestRms => microphoneTestRms;
        internal static string MicrophoneTestStatus => microphoneTestStatus;
        internal static bool HasMicrophoneTestPlayback => microphoneTestPlaybackClip != null;

        internal static bool AutoNormalizeMicrophone => autoNormalizeMicrophone;
        internal static bool TrimMicrophoneSilence => trimMicrophoneSilence;
        internal static float MicrophoneGain => microphoneGain;
        internal static int RecordingCountdownSeconds => recordingCountdownSeconds;

        internal static int MicrophoneBackend => microphoneBackend;
        internal static float DefaultNpcVolume => defaultNpcVolume;
        internal static float DefaultNpcHearingDistance => defaultNpcHearingDistance;
        /// <summary>
        /// Maps the backend index to a display label. Any value other than 1 or 2 shows the
        /// automatic label, which matches how 0 behaves in the recording code.
        /// </summary>
        internal static string MicrophoneBackendName => microphoneBackend switch
        {
            1 => "Unity",
            2 => "Windows",
            _ => "Automatisch (Windows empfohlen)"
        };
        internal static int AnnouncementsPlayed => Math.Max(0, announcementsPlayed);
        internal static int BonusVisitors => Math.Max(0, bonusVisitors);

        /// <summary>
        /// Load runs before EnsureRideFolders so that saved configs are already in Items;
        /// GetOrCreate then creates default entries only for rides that have no saved config. Both
        /// folder roots are created up front, so later Path.Combine calls only add ride subfolders.
        /// </summary>
        internal static void Initialize()
        {
            root = Path.Combine(ModPaths.DirectoryPath, "Rekommandeur");
            defaultRoot = Path.Combine(ModPaths.DirectoryPath, "DefaultRekommandeur");
            savePath = Path.Combine(ModPaths.DirectoryPath, "rekommandeur_settings.json");
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(defaultRoot);
            Load();
            EnsureRideFolders();
            ModLog.Debug("[Rekommandeur] Bereit. Eigene Ansagen: " + root + " | NPC-Ansagen: " + defaultRoot);
        }

        /// <summary>
        /// StopAll runs on every scene change, so leaving the target scene destroys all announcer
        /// objects and cached clips. The ride entries and their configs stay in place. The three
        /// timers are staggered: the rescan runs after 0.25 s, the preload check after 0.35 s and
        /// the cache auto-kick after 1.25 s.
        /// </summary>
        internal static void OnSceneLoaded(string sceneName)
        {
            sceneActive = string.Equals(sceneName, TargetScene, StringComparison.Ordinal);
            StopAll();
            nextRefresh = UnityEngine.Time.unscaledTime + 0.25f;
            scenePreloadPending = sceneActive;
            scenePreloadAttempt = 0;
            nextScenePreloadAt = UnityEngine.Time.unscaledTime + 0.35f;

            sceneAutoKickPending = sceneActive;
            sceneAutoKickAttempt = 0;
            nextSceneAutoKickAt = UnityEngine.Time.unscaledTime + 1.25f;

            if (!sceneActive)
            {
                return;
            }

            EnsureRideFolders();

            // Beim Laden der Kirmesszene wird die Wiedergabe jeder Bahn auf den Anfang zurückgesetzt.
            foreach (Runtime item in Items.Values)
            {
                // Nach dem Szenenwechsel muss jede Bahn als frisch initialisiert gelten.
                item.NpcTimerInitialized = false;
                // NextAt 0 does not make the ride play at once. When the first clip becomes ready,
                // Update sees NpcTimerInitialized false and InitializePlaybackTimer replaces this
                // value with a 10–30 s delay.
                item.NextAt = 0f;
            }

            ModLog.Debug("[Rekommandeur] Szenenwechsel erkannt – automatisches Vorladen wird gestartet.");
        }

        /// <summary>
        /// Loads are finished before new ones start, so slots freed this frame are reused straight
        /// away. The recording loop runs before the scene check, so a countdown or a 60-second
        /// limit still takes effect outside the target scene.
        /// </summary>
        internal static void Update()
        {
            FinishLoads();
            StartPendingPreloads();
            UpdateMicrophoneTest();

            foreach (Runtime rt in Items.Values.ToList())
            {
                if (rt == null)
                {
                    continue;
                }

                if (rt.RecordingPending && Time.unscaledTime >= rt.RecordingCountdownEndsAt)
                {
                    BeginRecordingNow(rt);
                }

                // Stops at RecordingSeconds. The Unity clip does not loop, so this stop saves
                // whatever the clip holds instead of letting the recording stall at its end.
                if (rt.Recording && Time.unscaledTime - rt.RecordingStartedAt >= RecordingSeconds)
                {
                    StopRecording(rt.Config.RideName);
                }
            }

            if (!sceneActive)
            {
                return;
            }

            // Each attempt clears and reloads every ride's cache. The process ends once any clip
            // is ready, when no files exist at all, or after the third attempt. For example, if
            // 0/4 clips are ready after the first attempt, the next attempt runs 2 s later.
            if (sceneAutoKickPending && Time.unscaledTime >= nextSceneAutoKickAt)
            {
                sceneAutoKickAttempt++;
                ForceReloadAllCachesAfterScene();
                int totalAfterKick = Items.Values.Where(x => x != null).Sum(x => x.Files?.Count ?? 0);
                int readyAfterKick = Items.Values.Where(x => x != null).Sum(GetReadyClipCount);
                if (readyAfterKick > 0 || totalAfterKick == 0 || sceneAutoKickAttempt >= 3)
                {
                    sceneAutoKickPending = false;
                    ModLog.Debug($"[Rekommandeur] Szenen-Autostart abgeschlossen: Cache {readyAfterKick}/{totalAfterKick}.");
                }
                else
                {
                    nextSceneAutoKickAt = Time.unscaledTime + 2.0f;
                    ModLog.Debug($"[Rekommandeur] Szenen-Autostart wiederholt: Versuch {sceneAutoKickAttempt}, Cache {readyAfterKick}/{totalAfterKick}.");
                }
            }

            // Ends when every file is cached, or from the 12th attempt on if nothing is queued or
            // loading. Attempts 1–4 wait 0.75 s before the next check; later attempts wait 1.5 s.
            if (scenePreloadPending && Time.unscaledTime >= nextScenePreloadAt)
            {
                scenePreloadAttempt++;
                EnsureRideFolders();
                RefreshFilesAndSources();
                StartPendingPreloads();

                int total = Items.Values.Where(x => x != null).Sum(x => x.Files?.Count ?? 0);
                int ready = Items.Values.Where(x => x != null).Sum(GetReadyClipCount);
                int queued = Items.Values.Where(x => x != null).Sum(x => x.PreloadQueue?.Count ?? 0);
                int activeRequests = Items.Values.Count(x => x != null && x.Request != null);
                bool allReady = total == 0 || ready >= total;
                bool idle = queued == 0 && activeRequests == 0;

                // Szene nicht zu früh als komplett vorgeladen melden.
                if (allReady || (scenePreloadAttempt >= 12 && idle))
                {
                    scenePreloadPending = false;
                    ModLog.Debug($"[Rekommandeur] Szenen-Vorladen abgeschlossen: {ready}/{total} Datei(en) bereit.");
                }
                else
                {
                    float delay = scenePreloadAttempt < 5 ? 0.75f : 1.5f;
                    nextScenePreloadAt = Time.unscaledTime + delay;
                    ModLog.Debug($"[Rekommandeur] Szenen-Vorladen läuft: Versuch {scenePreloadAttempt}, Cache {ready}/{total}, Warteschlange {queued}, aktiv {activeRequests}.");
                }
            }

            // A rescan every 5 s picks up audio files added to or removed from the ride folders,
            // and it also catches changes in ownership.
            if (Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 5f;
                EnsureRideFolders();
                RefreshFilesAndSources();
            }

            foreach (Runtime rt in Items.Values.ToList())
            {
                if (rt == null || rt.Config == null)
                {
                    continue;
                }

                // A load that has been running for more than 20 s is aborted, and its file is
                // queued again.
                if (rt.Request != null && rt.PreloadStartedAt > 0f &&
                    Time.unscaledTime - rt.PreloadStartedAt > PreloadTimeoutSeconds)
                {
                    RecoverStalledPreload(rt);
                }

                // A ride that stops being allowed is silenced even in the middle of an
                // announcement.
                if (!IsAllowed(rt.Config.RideName, rt.Config))
                {
                    if (rt.Source != null && rt.Source.isPlaying)
                    {
                        rt.Source.Stop();
                    }

                    continue;
                }

                if (rt.Files.Count == 0)
                {
                    continue;
                }

                // This runs every frame so that a source removed by StopAll is recreated and its
                // current settings are applied again before any playback decision.
                EnsureSourceReady(rt);
                UpdateSpatialAudibility(rt);

                // A new announcement never interrupts the current one. ScheduleNext sets NextAt
                // when a clip starts, so the pause is measured from the start of the previous
                // clip, not from its end.
                if (rt.Source == null || rt.Source.isPlaying)
                {
                    continue;
                }

                int readyForPlayback = GetReadyClipCount(rt);

                if (readyForPlayback > 0 && !rt.NpcTimerInitialized)
                {
                    InitializePlaybackTimer(rt);
                }

                // Kleine Toleranz gegen Frame-Timingunterschiede zwischen Szenenwechsel und Update-Durchlauf.
                if (Time.unscaledTime + 0.05f < rt.NextAt)
                {
                    continue;
                }

                // If BeginRandom found no playable clip, or the source did not start, the 1 s
                // fallback below stops Update from retrying on every frame.
                if (readyForPlayback > 0)
                {
                    BeginRandom(rt);

                    // Fallback: Falls die Datei erst im nächsten Frame abspielbar ist.
                    if (rt.Source == null || !rt.Source.isPlaying)
                    {
                        rt.NextAt = Time.unscaledTime + 1f;
                    }
                }
                else
                {
                    // Files exist but none is loaded yet, so the ride is polled again every half
                    // second.
                    rt.NextAt = Time.unscaledTime + 0.5f;
                }
            }
        }

        /// <summary>
        /// EnsureRideFolders runs first so that every known ride has an entry. The returned objects
        /// are the live configs, not copies.
        /// </summary>
        internal static IReadOnlyList<RideConfig> GetConfigs()
        {
            EnsureRideFolders();
            return Items.Values.Select(x => x.Config).OrderBy(x => x.RideName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        internal static int GetFileCount(string rideName) => Items.TryGetValue(rideName, out Runtime? rt) ? rt.Files.Count : 0;
        /// <summary>
        /// A ride is editable only if the player owns it and it is not an excluded ride type.
        /// </summary>
        internal static bool IsEditable(string rideName) => RideOwnershipManager.IsOwned(rideName) && !IsExcludedRide(rideName);
        internal static bool IsNpcMode(string rideName) => Items.TryGetValue(rideName, out Runtime? rt) && rt.NpcMode;
        internal static bool IsUsingDefaultFiles(string rideName) => Items.TryGetValue(rideName, out Runtime? rt) && rt.UsingDefaultFiles;
        internal static string GetModeText(string rideName)
        {
            if (IsExcludedRide(rideName))
            {
                return "Nicht unterstützt";
            }

            if (IsNpcMode(rideName))
            {
                return "NPC-Rekommandeur";
            }

            return IsUsingDefaultFiles(rideName)
                ? "Besitzer-Modus · Standardansagen"
                : "Besitzer-Modus · Eigene Ansagen";
        }

        internal static bool IsPlaying(string rideName) => Items.TryGetValue(rideName, out Runtime? rt) && rt.Source != null && rt.Source.isPlaying;
        /// <summary>
        /// The checks run in a fixed order, and the first match decides the status: missing entry,
        /// excluded ride, owner mode, no files, loading, not allowed, playing, countdown. For
        /// example, with 2 of 3 files cached the text shows "(2/3)". The remaining seconds are
        /// rounded up and never negative.
        /// </summary>
        internal static string GetNpcStatusText(string rideName)
        {
            if (!Items.TryGetValue(rideName, out Runtime? rt) || rt == null)
            {
                return "Noch nicht initialisiert";
            }

            if (IsExcludedRide(rideName))
            {
                return "Nicht unterstützt";
            }

            if (!rt.NpcMode)
            {
                return "Besitzer-Modus";
            }

            if (rt.Files.Count == 0)
            {
                return "Keine Standardansagen gefunden";
            }

            int ready = GetReadyClipCount(rt);
            if (ready == 0 || ready < rt.Files.Count)
            {
                return $"Ansagen werden vorbereitet ({ready}/{rt.Files.Count})";
            }

            if (!IsAllowed(rideName, rt.Config))
            {
                return "Wartet auf Betriebsfreigabe";
            }

            if (rt.Source != null && rt.Source.isPlaying)
            {
                return "Ansage läuft";
            }

            float remaining = Math.Max(0f, rt.NextAt - UnityEngine.Time.unscaledTime);
            return $"Nächste Ansage in {UnityEngine.Mathf.CeilToInt(remaining)} Sek.";
        }
        internal static bool IsRecording(string rideName) => Items.TryGetValue(rideName, out Runtime? rt) && (rt.Recording || rt.RecordingPending);
        internal static bool IsRecordingCountdown(string rideName) => Items.TryGetValue(rideName, out Runtime? rt) && rt.RecordingPending;
        /// <summary>
        /// While the countdown is pending, the value shown is at least 1 and is rounded up. For
        /// example, 2.3 s left shows 3.
        /// </summary>
        internal static int GetRecordingCountdown(string rideName) => Items.TryGetValue(rideName, out Runtime? rt) && rt.RecordingPending
            ? Math.Max(1, (int)Math.Ceiling(rt.RecordingCountdownEndsAt - UnityEngine.Time.unscaledTime))
            : 0;
        /// <summary>
        /// Blank device names are filtered out, and any exception from the Unity Microphone API
        /// yields an empty list.
        /// </summary>
        internal static string[] GetMicrophoneDevices()
        {
            try { return UnityEngine.Microphone.devices == null ? Array.Empty<string>() : UnityEngine.Microphone.devices.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray(); }
            catch { return Array.Empty<string>(); }
        }

        internal static string GetLastRecordingFile(string rideName) => Items.TryGetValue(rideName, out Runtime? rt) ? rt.LastRecordingFile : string.Empty;

        /// <summary>
        /// The bonus applies only to owned, allowed rides that play their own recordings; default
        /// files earn nothing. 1–2 files give 5 %, 3–5 files give 8 %, and 6 or more give 10 %.
        /// </summary>
        internal static int GetRideVisitorBonusPercent(string rideName)
        {
            if (!RideOwnershipManager.IsOwned(rideName) || !Items.TryGetValue(rideName, out Runtime? rt) || rt.Config == null)
            {
                return 0;
            }

            if (rt.UsingDefaultFiles || !IsAllowed(rideName, rt.Config))
            {
                return 0;
            }

            int files = rt.Files?.Count ?? 0;
            if (files <= 0)
            {
                return 0;
            }

            if (files >= 6)
            {
                return 10;
            }

            if (files >= 3)
            {
                return 8;
            }

            return 5;
        }

        /// <summary>
        /// Each announced ride adds 12 points, and each file adds 2 points (at most 10 files per
        /// ride); the total is clamped to 0–100. Example: two announced rides with 4 and 12 files
        /// give 24 + (4 + 10) × 2 = 52. GetFileCount also counts default files, so those still add
        /// file points here.
        /// </summary>
        internal static int GetParkAtmospherePercent()
        {
            IReadOnlyList<string> owned = RideOwnershipManager.GetOwnedRideNames();
            if (owned == null || owned.Count == 0)
            {
                return 0;
            }

            int announcedRides = owned.Count(x => GetRideVisitorBonusPercent(x) > 0);
            int customFiles = owned.Sum(x => Math.Min(10, GetFileCount(x)));
            return Math.Clamp(announcedRides * 12 + customFiles * 2, 0, 100);
        }

        internal static void RecordBonusVisitors(int amount)
        {
            if (amount <= 0)
            {
                return;
            }

            bonusVisitors += amount;
            Save();
        }
        /// <summary>
        /// NPC source volume is fixed at 1 in ApplySource; this value only takes effect through the
        /// normalization gain in FinishLoads. That is why NPC caches are cleared and loaded again
        /// here.
        /// </summary>
        internal static void SetDefaultNpcVolume(float value) { defaultNpcVolume = Math.Clamp(value, 0.5f, 4f); foreach (Runtime rt in Items.Values) { if (rt != null && rt.NpcMode) { ApplySource(rt); ClearCache(rt); RefreshRuntime(rt); } } Save(); }
        /// <summary>
        /// The hearing distance is applied directly to the source, so no reload is needed.
        /// </summary>
        internal static void SetDefaultNpcHearingDistance(float value) { defaultNpcHearingDistance = Math.Clamp(value, 10f, 60f); foreach (Runtime rt in Items.Values) { if (rt != null && rt.NpcMode) ApplySource(rt); } Save(); }
        /// <summary>
        /// Disabling a ride also stops an announcement that is playing right now.
        /// </summary>
        internal static void SetEnabled(string rideName, bool value) { if (IsEditable(rideName)) { GetOrCreate(rideName).Config.Enabled = value; Save(); if (!value) Stop(rideName); } }
        /// <summary>
        /// Volume above 1 raises the normalization gain used at load time, so the cache is rebuilt
        /// as well as the source being updated.
        /// </summary>
        internal static void SetVolume(string rideName, float value) { if (!IsEditable(rideName)) return; Runtime rt = GetOrCreate(rideName); rt.Config.Volume = Math.Clamp(value, 0f, 3f); ApplySource(rt); ClearCache(rt); RefreshRuntime(rt); Save(); }
        internal static void SetHearingDistance(string rideName, float value) { if (IsEditable(rideName)) { Runtime rt = GetOrCreate(rideName); rt.Config.HearingDistance = Math.Clamp(value, 10f, 60f); ApplySource(rt); Save(); } }
        internal static void SetFrequency(string rideName, int value) { if (IsEditable(rideName)) { GetOrCreate(rideName).Config.Frequency = Math.Clamp(value, 0, 2); Save(); } }
        internal static void SetSpatial(string rideName, bool value) { if (!IsEditable(rideName)) return; Runtime rt = GetOrCreate(rideName); rt.Config.Spatial3D = value; ApplySource(rt); Save(); }
        internal static void SetRequireEmployee(string rideName, bool value) { if (IsEditable(rideName)) { GetOrCreate(rideName).Config.RequireEmployee = value; Save(); } }

        /// <summary>
        /// Refreshes the ride first so that newly added files count. If no clip is cached yet,
        /// BeginRandom defers playback through PlayWhenReady, and FinishLoads starts it later.
        /// After a test, NextAt is left at 0, so the regular cycle may start another clip as soon
        /// as the test ends.
        /// </summary>
        internal static void Test(string rideName)
        {
            if (!IsEditable(rideName))
            {
                UI.Hud.ShowMessage("NPC-Ansagen können erst nach dem Kauf getestet oder bearbeitet werden.", 5f);
                return;
            }
            Runtime rt = GetOrCreate(rideName);
            RefreshRuntime(rt);
            if (rt.Files.Count == 0) { UI.Hud.ShowMessage(rideName + ": Keine OGG/WAV/MP3-Datei gefunden", 5f); return; }
            if (rt.Source == null) CreateSource(rt);
            rt.NextAt = 0f;
            BeginRandom(rt, test: true);
        }

        /// <summary>
        /// Clears the cache and queues every current file again; the loads then run through the
        /// normal preload path.
        /// </summary>
        internal static void ReloadCache(string rideName)
        {
            if (!IsEditable(rideName))
            {
                return;
            }

            Runtime rt = GetOrCreate(rideName);
            ClearCache(rt);
            RefreshRuntime(rt);
            ModLog.Debug($"[Rekommandeur] Cache neu geladen: {rideName} – {rt.Files.Count} Datei(en) vorgemerkt.");
        }

        internal static int GetCachedFileCount(string rideName) => Items.TryGetValue(rideName, out Runtime? rt) ? rt.Cache.Count : 0;

        /// <summary>
        /// The device is resolved and stored now, so the countdown cannot switch devices. Only the
        /// Unity backend needs a named device. With a countdown of 0 the recording starts at once;
        /// otherwise Update starts it when the countdown ends.
        /// </summary>
        internal static void StartRecording(string rideName)
        {
            if (!IsEditable(rideName))
            {
                UI.Hud.ShowMessage("Aufnahmen sind erst nach dem Kauf möglich.", 5f);
                return;
            }
            Runtime rt = GetOrCreate(rideName);
            if (rt.Recording || rt.RecordingPending) return;

            string device = ResolveSelectedMicrophone();
            if (microphoneBackend == 1 && string.IsNullOrWhiteSpace(device))
            {
                UI.Hud.ShowMessage("Kein Unity-Mikrofon gefunden. Bitte Windows/Automatisch als Methode wählen.", 6f);
                return;
            }
            rt.RecordingDevice = device;
            rt.RecordingPending = true;
            rt.RecordingCountdownEndsAt = Time.unscaledTime + Math.Max(0, recordingCountdownSeconds);
            if (recordingCountdownSeconds <= 0) BeginRecordingNow(rt);
            else UI.Hud.ShowMessage($"{rideName}: Aufnahme startet in {recordingCountdownSeconds} Sekunden …", 4f);
        }

        private static void BeginRecordingNow(Runtime rt)
        {
            if (rt == null) return;
            // The pending flag is cleared before any step that could fail, so a failed start is
            // not retried on every frame.
            rt.RecordingPending = false;
            try
            {
                string device = string.IsNullOrWhiteSpace(rt.RecordingDevice) ? ResolveSelectedMicrophone() : rt.RecordingDevice;
                if (microphoneBackend == 1 && string.IsNullOrWhiteSpace(device))
                {
                    throw new InvalidOperationException("Kein Unity-Mikrofon verfügbar.");
                }
                rt.RecordingDevice = device;

                if (microphoneBackend == 1)
                {
                    // Creates a non-looping 60-second clip at 44100 Hz. StopRecording later reads
                    // this clip up to the microphone's write position.
                    rt.RecordingClip = UnityEngine.Microphone.Start(device, false, RecordingSeconds, RecordingFrequency);
                    if (rt.RecordingClip == null) throw new InvalidOperationException("Microphone.Start lieferte keinen AudioClip.");
                }
                else
                {
                    // Any earlier recorder is disposed first, so only one Windows recorder exists
                    // for each ride.
                    rt.WindowsRecorder?.Dispose();
                    rt.WindowsRecorder = new WindowsMicrophoneRecorder(RecordingFrequency, RecordingSeconds);
                    rt.WindowsRecorder.Start();
                }

                rt.Recording = true;
                rt.RecordingStartedAt = Time.unscaledTime;
                string deviceLabel = microphoneBackend == 1 ? "Unity / " + device : "Windows-Standardmikrofon";
                UI.Hud.ShowMessage(rt.Config.RideName + ": Aufnahme läuft über " + deviceLabel + " …", 5f);
            }
            catch (Exception ex)
            {
                rt.Recording = false;
                rt.WindowsRecorder?.Dispose();
                rt.WindowsRecorder = null;
                ModLog.Warning("[Rekommandeur] Mikrofonstart fehlgeschlagen: " + ex.Message);
                UI.Hud.ShowMessage("Mikrofonaufnahme konnte nicht gestartet werden.", 5f);
            }
        }

        /// <summary>
        /// Cancels the recording during the countdown. Otherwise it collects the samples, applies
        /// gain, trims silence, normalizes or measures the peak, and writes a 16-bit WAV into the
        /// ride's own folder. It then refreshes the ride so the new file is loaded.
        /// </summary>
        internal static void StopRecording(string rideName)
        {
            if (!Items.TryGetValue(rideName, out Runtime? rt)) return;
            if (rt.RecordingPending)
            {
                rt.RecordingPending = false;
                UI.Hud.ShowMessage(rideName + ": Aufnahme abgebrochen.", 3f);
                return;
            }
            if (!rt.Recording) return;

            try
            {
                // A null device name means the default device for the Unity Microphone API.
                string device = string.IsNullOrWhiteSpace(rt.RecordingDevice) ? null : rt.RecordingDevice;
                rt.Recording = false;

                int channels;
                int frequency;
                float[] samples;

                // The backend is chosen by whether a Windows recorder exists, not by the current
                // setting. A backend change made during a recording therefore still ends that
                // recording correctly.
                if (rt.WindowsRecorder != null)
                {
                    frequency = rt.WindowsRecorder.SampleRate;
                    channels = 1;
                    samples = rt.WindowsRecorder.StopAndGetSamples();
                    rt.WindowsRecorder.Dispose();
                    rt.WindowsRecorder = null;
                }
                else
                {
                    // The write position is read before End, because the usable length of the
                    // recording is taken from it.
                    int pos = Math.Max(0, UnityEngine.Microphone.GetPosition(device));
                    UnityEngine.Microphone.End(device);
                    if (rt.RecordingClip == null || pos <= 0) { UI.Hud.ShowMessage("Aufnahme war leer.", 4f); return; }

                    channels = Math.Max(1, rt.RecordingClip.channels);
                    frequency = rt.RecordingClip.frequency;
                    // The whole clip buffer is read and then cut to the frames actually written.
                    // For example, 2 channels with pos 88200 keeps 176400 samples, which is 2 s at
                    // 44100 Hz.
                    float[] full = new float[Math.Max(1, rt.RecordingClip.samples) * channels];
                    if (!rt.RecordingClip.GetData(full, 0))
                    {
                        throw new InvalidOperationException("Mikrofondaten konnten nicht aus dem AudioClip gelesen werden.");
                    }
                    int count = Math.Min(full.Length, pos * channels);
                    samples = new float[Math.Max(0, count)];
                    if (count > 0) Array.Copy(full, samples, count);
                }

                if (samples.Length == 0)
                {
                    throw new InvalidOperationException("Die Mikrofonaufnahme enthält keine verwertbaren Audiodaten.");
                }

                // Manuelle Verstärkung zuerst, danach optionale Normalisierung.
                ApplyManualGain(samples, microphoneGain);

                if (trimMicrophoneSilence)
                {
                    // The 5512 padding frames keep about 0.125 s of sound around the speech at
                    // 44100 Hz.
                    samples = TrimSilence(samples, channels, threshold: 0.004f, paddingFrames: 5512);
                }

                // Both branches return the peak from before normalization. The quiet warning below
                // therefore reflects the captured level, not the boosted one.
                float peak = autoNormalizeMicrophone ? NormalizeSamples(samples, targetPeak: 0.95f, maxGain: 64f) : MeasurePeak(samples);
                bool veryQuiet = peak < 0.0005f;
                string rideDir = Path.Combine(root, SafeName(rideName));
                Directory.CreateDirectory(rideDir);
                // Aufnahmen niemals auf dieselbe Datei schreiben.
                string file = Path.Combine(rideDir, $"EigeneAnsage_{DateTime.Now:yyyyMMdd_HHmmss}.wav");
                WriteWav(file, samples, channels, frequency);
                // 44 bytes is the header alone, so a file of that size or smaller holds no audio.
                if (!File.Exists(file) || new FileInfo(file).Length <= 44)
                {
                    throw new IOException("Die WAV-Datei wurde nicht korrekt geschrieben.");
                }
                rt.LastRecordingFile = file;

                if (rt.RecordingClip != null) UnityEngine.Object.Destroy(rt.RecordingClip);
                rt.RecordingClip = null;
                // The new file enters the preload queue now. Setting nextRefresh to 0 also forces
                // a full rescan on the next scene-active frame.
                RefreshRuntime(rt);
                nextRefresh = 0f;
                ModLog.Debug($"[Rekommandeur] Aufnahme gespeichert: {file} ({new FileInfo(file).Length:N0} Bytes), Peak={peak:0.000000}, Dateien jetzt: {rt.Files.Count}");
                if (veryQuiet)
                {
                    UI.Hud.ShowMessage(rideName + ": Aufnahme gespeichert, aber das Mikrofonsignal war sehr leise.", 6f);
                }
                else
                {
                    UI.Hud.ShowMessage(rideName + ": Aufnahme gespeichert und hinzugefügt.", 5f);
                }
                return;
            }
            catch (Exception ex)
            {
                rt.Recording = false;
                try { UnityEngine.Microphone.End(string.IsNullOrWhiteSpace(rt.RecordingDevice) ? null : rt.RecordingDevice); } catch { }
                ModLog.Warning("[Rekommandeur] Aufnahme speichern fehlgeschlagen: " + ex.Message);
                UI.Hud.ShowMessage("Aufnahme konnte nicht gespeichert werden.", 5f);
            }
        }

        internal static void SelectPreviousMicrophone() => CycleMicrophone(-1);
        internal static void SelectNextMicrophone() => CycleMicrophone(1);
        internal static void SetAutoNormalizeMicrophone(bool value)
        {
            autoNormalizeMicrophone = value;
            Save();
        }

        internal static void SetTrimMicrophoneSilence(bool value)
        {
            trimMicrophoneSilence = value;
            Save();
        }

        internal static void SetMicrophoneGain(float value)
        {
            microphoneGain = Math.Clamp(value, 0.25f, 8.0f);
            Save();
        }

        internal static void SetRecordingCountdownSeconds(int value)
        {
            recordingCountdownSeconds = Math.Clamp(value, 0, 5);
            Save();
        }

        /// <summary>
        /// Cycles through 0 → 1 → 2 → 0. The status is reset because earlier test results belong to
        /// the previous backend.
        /// </summary>
        internal static void CycleMicrophoneBackend()
        {
            microphoneBackend = (microphoneBackend + 1) % 3;
            microphoneTestStatus = "Aufnahmemethode geändert – bitte testen";
            Save();
        }

        /// <summary>
        /// Records for MicrophoneTestSeconds. The Windows buffer gets one extra second, so the
        /// automatic stop at 5 s still finds room for all the samples.
        /// </summary>
        internal static void StartMicrophoneTest()
        {
            if (microphoneTestRunning)
            {
                return;
            }

            try
            {
                string device = ResolveSelectedMicrophone();
                if (microphoneBackend == 1 && string.IsNullOrWhiteSpace(device))
                {
                    microphoneTestStatus = "Kein Unity-Mikrofon gefunden";
                    return;
                }

                // Any earlier test playback is stopped before a new capture starts.
                StopMicrophoneTestPlayback();
                microphoneTestDevice = device;

                if (microphoneBackend == 1)
                {
                    microphoneTestRecordingClip = UnityEngine.Microphone.Start(
                        device,
                        false,
                        MicrophoneTestSeconds,
                        RecordingFrequency);

                    if (microphoneTestRecordingClip == null)
                    {
                        throw new InvalidOperationException("Mikrofontest konnte nicht gestartet werden.");
                    }
                }
                else
                {
                    microphoneTestWindowsRecorder?.Dispose();
                    microphoneTestWindowsRecorder = new WindowsMicrophoneRecorder(RecordingFrequency, MicrophoneTestSeconds + 1);
                    microphoneTestWindowsRecorder.Start();
                }

                microphoneTestRunning = true;
                microphoneTestStartedAt = UnityEngine.Time.unscaledTime;
                microphoneTestPeak = 0f;
                microphoneTestRms = 0f;
                microphoneTestStatus = "Test läuft – bitte normal sprechen";
                nextMicrophoneMeterAt = 0f;
            }
            catch (Exception ex)
            {
                microphoneTestRunning = false;
                microphoneTestStatus = "Test fehlgeschlagen";
                microphoneTestWindowsRecorder?.Dispose();
                microphoneTestWindowsRecorder = null;
                ModLog.Warning("[Rekommandeur] Mikrofontest fehlgeschlagen: " + ex.Message);
            }
        }

        /// <summary>
        /// Peak and RMS are measured after gain and trimming but before normalization, so the
        /// status reflects the real input level. The playback clip is then normalized to 0.90 with
        /// a gain of at most 32, so the user can hear the recording clearly.
        /// </summary>
        internal static void StopMicrophoneTest()
        {
            if (!microphoneTestRunning)
            {
                return;
            }

            try
            {
                microphoneTestRunning = false;

                int channels;
                int frequency;
                float[] samples;

                if (microphoneTestWindowsRecorder != null)
                {
                    channels = 1;
                    frequency = microphoneTestWindowsRecorder.SampleRate;
                    samples = microphoneTestWindowsRecorder.StopAndGetSamples();
                    microphoneTestWindowsRecorder.Dispose();
                    microphoneTestWindowsRecorder = null;
                }
                else
                {
                    int position = Math.Max(0, UnityEngine.Microphone.GetPosition(microphoneTestDevice));
                    UnityEngine.Microphone.End(microphoneTestDevice);

                    if (microphoneTestRecordingClip == null || position <= 0)
                    {
                        microphoneTestStatus = "Kein Signal aufgenommen";
                        return;
                    }

                    channels = Math.Max(1, microphoneTestRecordingClip.channels);
                    frequency = microphoneTestRecordingClip.frequency;
                    float[] full = new float[microphoneTestRecordingClip.samples * channels];
                    if (!microphoneTestRecordingClip.GetData(full, 0))
                    {
                        throw new InvalidOperationException("Testdaten konnten nicht gelesen werden.");
                    }
                    int count = Math.Min(full.Length, position * channels);
                    samples = new float[count];
                    Array.Copy(full, samples, count);
                }

                if (samples.Length == 0)
                {
                    microphoneTestStatus = "Kein Signal aufgenommen";
                    return;
                }

                ApplyManualGain(samples, microphoneGain);

                if (trimMicrophoneSilence)
                {
                    samples = TrimSilence(samples, channels, threshold: 0.004f, paddingFrames: 5512);
                }

                microphoneTestPeak = MeasurePeak(samples);
                microphoneTestRms = MeasureRms(samples);

                if (autoNormalizeMicrophone)
                {
                    NormalizeSamples(samples, targetPeak: 0.90f, maxGain: 32.0f);
                }

                if (microphoneTestPlaybackClip != null)
                {
                    UnityEngine.Object.Destroy(microphoneTestPlaybackClip);
                }

                // AudioClip.Create takes frames per channel, not samples. The result is at least 1
                // frame.
                int sampleCount = Math.Max(1, samples.Length / channels);
                microphoneTestPlaybackClip = UnityEngine.AudioClip.Create(
                    "Galrinia Mikrofontest",
                    sampleCount,
                    channels,
                    frequency,
                    stream: false);

                microphoneTestPlaybackClip.SetData(samples, 0);

                microphoneTestStatus = ClassifyMicrophoneSignal(microphoneTestPeak, microphoneTestRms);

                if (microphoneTestRecordingClip != null)
                {
                    UnityEngine.Object.Destroy(microphoneTestRecordingClip);
                }

                microphoneTestRecordingClip = null;

                ModLog.Debug(
                    $"[Rekommandeur] Mikrofontest: Gerät={microphoneTestDevice}, Peak={microphoneTestPeak:0.000000}, RMS={microphoneTestRms:0.000000}, Status={microphoneTestStatus}");
            }
            catch (Exception ex)
            {
                microphoneTestRunning = false;
                microphoneTestStatus = "Auswertung fehlgeschlagen";
                try { UnityEngine.Microphone.End(microphoneTestDevice); } catch { }
                ModLog.Warning("[Rekommandeur] Mikrofontest-Auswertung fehlgeschlagen: " + ex.Message);
            }
        }

        /// <summary>
        /// The 2D playback source is created only on first use and reused afterwards. The clip
        /// comes from the last StopMicrophoneTest.
        /// </summary>
        internal static void PlayMicrophoneTest()
        {
            if (microphoneTestPlaybackClip == null)
            {
                return;
            }

            if (microphoneTestObject == null)
            {
                microphoneTestObject = new UnityEngine.GameObject("Galrinia Mikrofontest Wiedergabe");
                microphoneTestSource = microphoneTestObject.AddComponent<UnityEngine.AudioSource>();
                microphoneTestSource.playOnAwake = false;
                microphoneTestSource.spatialBlend = 0f;
                microphoneTestSource.volume = 1f;
            }

            microphoneTestSource.Stop();
            microphoneTestSource.clip = microphoneTestPlaybackClip;
            microphoneTestSource.Play();
        }

        private static void StopMicrophoneTestPlayback()
        {
            try
            {
                if (microphoneTestSource != null)
                {
                    microphoneTestSource.Stop();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Updates the live meter about every 0.12 s. The Unity branch reads up to 2048 frames
        /// (about 46 ms at 44100 Hz) that end at the current write position. The test stops by
        /// itself after MicrophoneTestSeconds.
        /// </summary>
        private static void UpdateMicrophoneTest()
        {
            if (!microphoneTestRunning)
            {
                return;
            }

            if (UnityEngine.Time.unscaledTime >= nextMicrophoneMeterAt)
            {
                nextMicrophoneMeterAt = UnityEngine.Time.unscaledTime + 0.12f;

                try
                {
                    if (microphoneTestWindowsRecorder != null)
                    {
                        microphoneTestPeak = microphoneTestWindowsRecorder.MeasureRecentPeak();
                        // RMS wird bei der Windows-Aufnahme nur aus dem Peak abgeleitet.
                        microphoneTestRms = microphoneTestPeak * 0.5f;
                    }
                    else
                    {
                    int pos = Math.Max(0, UnityEngine.Microphone.GetPosition(microphoneTestDevice));
                    if (microphoneTestRecordingClip != null && pos > 0)
                    {
                        int channels = Math.Max(1, microphoneTestRecordingClip.channels);
                        int frames = Math.Min(2048, pos);
                        int offset = Math.Max(0, pos - frames);
                        float[] part = new float[frames * channels];

                        if (microphoneTestRecordingClip.GetData(part, offset))
                        {
                            microphoneTestPeak = MeasurePeak(part);
                            microphoneTestRms = MeasureRms(part);
                        }
                    }
                    }
                }
                catch
                {
                }
            }

            if (UnityEngine.Time.unscaledTime - microphoneTestStartedAt >= MicrophoneTestSeconds)
            {
                StopMicrophoneTest();
            }
        }

        /// <summary>
        /// If the current device is not in the list, the first device is selected; otherwise the
        /// index wraps around. For example, with 3 devices at index 0 and direction -1, the new
        /// index is (0 − 1 + 3) % 3 = 2.
        /// </summary>
        private static void CycleMicrophone(int direction)
        {
            string[] devices = GetMicrophoneDevices();
            if (devices.Length == 0)
            {
                selectedMicrophone = string.Empty;
                microphoneTestStatus = "Kein Mikrofon gefunden";
                Save();
                return;
            }

            int index = Array.FindIndex(devices, x => string.Equals(x, selectedMicrophone, StringComparison.Ordinal));
            index = index >= 0 ? (index + direction + devices.Length) % devices.Length : 0;
            selectedMicrophone = devices[index];
            microphoneTestStatus = "Gerät gewechselt – bitte testen";
            Save();
        }

        /// <summary>
        /// Falls back to the first listed device and stores that choice, so a device that was
        /// unplugged is replaced without any prompt.
        /// </summary>
        private static string ResolveSelectedMicrophone()
        {
            string[] devices = GetMicrophoneDevices();
            if (devices.Length == 0)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(selectedMicrophone) &&
                devices.Any(x => string.Equals(x, selectedMicrophone, StringComparison.Ordinal)))
            {
                return selectedMicrophone;
            }

            selectedMicrophone = devices[0];
            return selectedMicrophone;
        }
        /// <summary>
        /// The categories are tested from quietest upwards: a low peak or a low RMS alone is enough
        /// for a lower category. Clipping is checked only after the quiet checks. For example, peak
        /// 0.5 with RMS 0.05 reaches the top category through peak &gt; 0.35, while peak 0.99 is
        /// reported as clipping.
        /// </summary>
        private static string ClassifyMicrophoneSignal(float peak, float rms)
        {
            if (peak < 0.00005f || rms < 0.00001f)
            {
                return "Kein Signal";
            }
            if (peak < 0.003f || rms < 0.0008f)
            {
                return "Sehr leise";
            }
            if (peak < 0.02f || rms < 0.004f)
            {
                return "Ausreichend";
            }
            if (peak > 0.98f)
            {
                return "Übersteuert";
            }
            if (peak > 0.35f || rms > 0.08f)
            {
                return "Sehr gut";
            }
            return "Gut";
        }

        /// <summary>
        /// Opens the ride's own announcement folder through the shell; a failure is only logged.
        /// </summary>
        internal static void OpenFolder(string rideName)
        {
            if (!IsEditable(rideName))
            {
                UI.Hud.ShowMessage("Der Ansageordner kann erst nach dem Kauf bearbeitet werden.", 5f);
                return;
            }
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = Path.Combine(root, SafeName(rideName)), UseShellExecute = true }); }
            catch (Exception ex) { ModLog.Warning("[Rekommandeur] Ordner konnte nicht geöffnet werden: " + ex.Message); }
        }
        /// <summary>
        /// Ends any microphone test, destroys the test objects, tears down all ride audio through
        /// StopAll, and saves the settings.
        /// </summary>
        internal static void Shutdown() { try { if (microphoneTestRunning) UnityEngine.Microphone.End(microphoneTestDevice); } catch { } microphoneTestRunning = false; try { microphoneTestWindowsRecorder?.Dispose(); } catch { } microphoneTestWindowsRecorder = null; StopMicrophoneTestPlayback(); if (microphoneTestObject != null) UnityEngine.Object.Destroy(microphoneTestObject); if (microphoneTestPlaybackClip != null) UnityEngine.Object.Destroy(microphoneTestPlaybackClip); StopAll(); Save(); }

        /// <summary>
        /// Excluded rides never play. Every other ride must be operational and not closed. For
        /// owned rides, Enabled must also be set, and, if RequireEmployee is on, an operator must
        /// be present. NPC rides skip both owner checks.
        /// </summary>
        private static bool IsAllowed(string rideName, RideConfig cfg)
        {
            if (IsExcludedRide(rideName))
            {
                return false;
            }

            bool ownedByPlayer = RideOwnershipManager.IsOwned(rideName);

            // Eigene Ansagen sind reine Besitzer-Funktion.
            if (ownedByPlayer && !cfg.Enabled)
            {
                return false;
            }
            if (!ConstructionManager.IsOperational(rideName) || RideInspectionManager.IsClosed(rideName))
            {
                return false;
            }

            // Im Besitzmodus kann zusätzlich Personal an der Bahn vorausgesetzt werden.
            if (ownedByPlayer && cfg.RequireEmployee && !RideEmployeeManager.HasOperator(rideName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matching uses substrings and ignores case, so both spellings of each name are excluded.
        /// A blank name is treated as excluded too.
        /// </summary>
        private static bool IsExcludedRide(string rideName)
        {
            if (string.IsNullOrWhiteSpace(rideName))
            {
                return true;
            }

            return rideName.IndexOf("FunHouse", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   rideName.IndexOf("Fun House", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   rideName.IndexOf("Crazy Manege", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   rideName.IndexOf("Crazy_Manege", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Covers all visible rides plus every owned ride, with duplicate names removed
        /// (case-insensitive). For each one it creates both folders and a ride entry.
        /// </summary>
        private static void EnsureRideFolders()
        {
            foreach (string name in RideOwnershipManager.GetRideViews().Select(x => x.Name)
                .Concat(RideOwnershipManager.GetOwnedRideNames())
                .Where(x => !IsExcludedRide(x))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(Path.Combine(root, SafeName(name)));
                Directory.CreateDirectory(Path.Combine(defaultRoot, SafeName(name)));
                GetOrCreate(name);
            }
        }

        private static Runtime GetOrCreate(string rideName)
        {
            if (Items.TryGetValue(rideName, out Runtime? rt)) return rt;
            // A ride first seen at runtime waits 20 s before it becomes eligible, so that its
            // files can load.
            rt = new Runtime { Config = new RideConfig { RideName = rideName }, NextAt = UnityEngine.Time.unscaledTime + 20f };
            Items[rideName] = rt;
            return rt;
        }

        private static void RefreshFilesAndSources() { foreach (Runtime rt in Items.Values) RefreshRuntime(rt); }

        /// <summary>
        /// Decides between the own folder and the default folder, and resets playback whenever the
        /// mode or folder changes. It then drops cached clips for files that are gone, queues files
        /// not yet loaded, creates a source only inside the target scene, and starts one load.
        /// </summary>
        private static void RefreshRuntime(Runtime rt)
        {
            bool ownedByPlayer = RideOwnershipManager.IsOwned(rt.Config.RideName);
            string rideOwnedDir = Path.Combine(root, SafeName(rt.Config.RideName));
            string rideDefaultDir = Path.Combine(defaultRoot, SafeName(rt.Config.RideName));
            Directory.CreateDirectory(rideOwnedDir);
            Directory.CreateDirectory(rideDefaultDir);

            List<string> ownedFiles = Directory.GetFiles(rideOwnedDir)
                .Where(IsAudio)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
            List<string> defaultFiles = Directory.GetFiles(rideDefaultDir)
                .Where(IsAudio)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Example: an owned ride with an empty own folder uses the default files with NpcMode
            // false. This is the mode GetModeText reports as owner mode with standard
            // announcements.
            bool useDefaultFiles = !ownedByPlayer || ownedFiles.Count == 0;
            string desiredDirectory = useDefaultFiles ? rideDefaultDir : rideOwnedDir;
            List<string> desiredFiles = useDefaultFiles ? defaultFiles : ownedFiles;

            if (rt.NpcMode != !ownedByPlayer ||
                rt.UsingDefaultFiles != useDefaultFiles ||
                !string.Equals(rt.ActiveDirectory, desiredDirectory, StringComparison.OrdinalIgnoreCase))
            {
                if (rt.Source != null && rt.Source.isPlaying)
                {
                    rt.Source.Stop();
                }

                ClearCache(rt);
                rt.LastIndex = -1;
                rt.NpcTimerInitialized = false;
                // After a switch, the next announcement waits 15–35 s for owned rides or 12–30 s
                // for NPC rides.
                rt.NextAt = Time.unscaledTime + (ownedByPlayer ? 15.0f : 12.0f) +
                            (float)Random.NextDouble() * (ownedByPlayer ? 20.0f : 18.0f);
            }

            rt.NpcMode = !ownedByPlayer;
            rt.UsingDefaultFiles = useDefaultFiles;
            rt.ActiveDirectory = desiredDirectory;

            // Clips whose file is no longer in the chosen list are destroyed and removed from the
            // cache.
            foreach (string old in rt.Cache.Keys.ToList())
            {
                if (!desiredFiles.Contains(old, StringComparer.OrdinalIgnoreCase))
                {
                    try { if (rt.Cache[old] != null) UnityEngine.Object.Destroy(rt.Cache[old]); } catch { }
                    rt.Cache.Remove(old);
                }
            }

            rt.Files = desiredFiles;

            foreach (string f in rt.Files)
            {
                if (!rt.Cache.ContainsKey(f) && !rt.PreloadQueue.Contains(f) &&
                    !string.Equals(rt.LoadingFile, f, StringComparison.OrdinalIgnoreCase))
                {
                    rt.PreloadQueue.Enqueue(f);
                }
            }

            bool usableNow = sceneActive && !IsExcludedRide(rt.Config.RideName);

            if (usableNow && rt.Source == null)
            {
                CreateSource(rt);
            }

            ResolveAudioAnchor(rt, force: false);
            EnsureSourceReady(rt);

            if (sceneActive && GetReadyClipCount(rt) > 0 && !rt.NpcTimerInitialized)
            {
                InitializePlaybackTimer(rt);
            }

            StartNextPreload(rt);
        }

        /// <summary>
        /// The per-ride ClearCache also empties the queue, so the following RefreshRuntime rebuilds
        /// the full load list from scratch.
        /// </summary>
        private static void ForceReloadAllCachesAfterScene()
        {
            EnsureRideFolders();
            RefreshFilesAndSources();

            foreach (Runtime rt in Items.Values.ToList())
            {
                if (rt == null || rt.Config == null || IsExcludedRide(rt.Config.RideName))
                {
                    continue;
                }

                ClearCache(rt);
                rt.NpcTimerInitialized = false;
                rt.NextAt = 0f;
                RefreshRuntime(rt);
                EnsureSourceReady(rt);
                StartNextPreload(rt);
            }

            StartPendingPreloads();
        }

        /// <summary>
        /// Draws the delay before the first announcement: 12–30 s in NPC mode, 10–25 s in owner
        /// mode. It does nothing while no clip is ready.
        /// </summary>
        private static void InitializePlaybackTimer(Runtime rt)
        {
            if (rt == null || GetReadyClipCount(rt) == 0)
            {
                return;
            }

            rt.NpcTimerInitialized = true;

            float start = rt.NpcMode ? 12f : 10f;
            float spread = rt.NpcMode ? 18f : 15f;
            rt.NextAt = UnityEngine.Time.unscaledTime + start + (float)Random.NextDouble() * spread;

            ModLog.Debug($"[Rekommandeur] Wiedergabetimer gestartet: {rt.Config.RideName} ({(rt.NpcMode ? "NPC" : "Besitzer")}), erste Ansage in {rt.NextAt - UnityEngine.Time.unscaledTime:0} Sek.");
        }

        private static void EnsureSourceReady(Runtime rt)
        {
            if (rt == null)
            {
                return;
            }

            if (rt.Source == null)
            {
                CreateSource(rt);
            }

            if (rt.Object != null && !rt.Object.activeSelf)
            {
                rt.Object.SetActive(true);
            }

            if (rt.Source != null)
            {
                rt.Source.enabled = true;
                ApplySource(rt);
            }
        }

        /// <summary>
        /// The object keeps its world position when it is parented to the ride root.
        /// ResolveAudioAnchor then moves it next to the ride's own sound, or above the ride root.
        /// </summary>
        private static void CreateSource(Runtime rt)
        {
            UnityEngine.Transform? rideRoot = null;
            RideOwnershipManager.TryGetRideRoot(rt.Config.RideName, out rideRoot);

            rt.Object = new UnityEngine.GameObject("Galrinia Rekommandeur - " + rt.Config.RideName);
            if (rideRoot != null)
            {
                rt.Object.transform.SetParent(rideRoot, true);
                rt.Object.transform.position = rideRoot.position;
            }

            rt.Source = rt.Object.AddComponent<UnityEngine.AudioSource>();
            rt.Source.playOnAwake = false;
            rt.Source.loop = false;
            rt.AnchorResolved = false;
            ResolveAudioAnchor(rt, force: true);
            ApplySource(rt);
        }

        /// <summary>
        /// NPC sources always play at volume 1, because NPC loudness comes from the normalization
        /// gain. minDistance is 30 % of the hearing distance, limited to 2.5–12. For example, 24
        /// gives 7.2 and 24, and 60 gives 12 and 60. With linear rolloff, the sound fades to
        /// silence at maxDistance.
        /// </summary>
        private static void ApplySource(Runtime rt)
        {
            if (rt.Source == null) return;
            rt.Source.volume = rt.NpcMode ? 1f : UnityEngine.Mathf.Clamp01(rt.Config.Volume); rt.Source.spatialBlend = rt.Config.Spatial3D ? 1f : 0f;
            rt.Source.dopplerLevel = 0f;
            rt.Source.spread = 0f;
            rt.Source.priority = 64; float hearing = rt.NpcMode ? UnityEngine.Mathf.Clamp(defaultNpcHearingDistance, 10f, 60f) : UnityEngine.Mathf.Clamp(rt.Config.HearingDistance <= 0f ? 24f : rt.Config.HearingDistance, 10f, 60f);
            rt.Source.minDistance = UnityEngine.Mathf.Clamp(hearing * 0.30f, 2.5f, 12f);
            rt.Source.maxDistance = hearing;
            rt.Source.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
            rt.Source.spatialize = rt.Config.Spatial3D;
            rt.Source.bypassEffects = false;
            rt.Source.bypassListenerEffects = false;
            rt.Source.bypassReverbZones = true;
        }

        /// <summary>
        /// Picks only among files whose clips are loaded. To avoid an immediate repeat, it steps to
        /// the next ready file. For example: Files are [A, B, C], the ready list is [A, C], and
        /// LastIndex is 2. If C is drawn, the pick moves on to A, and LastIndex becomes 0.
        /// </summary>
        private static void BeginRandom(Runtime rt, bool test = false)
        {
            if (rt.Files.Count == 0) return;

            // Nur bereits fertig geladene Dateien kommen in die Zufallsauswahl.
            List<string> ready = rt.Files.Where(f => IsClipReady(rt, f)).ToList();
            if (ready.Count == 0)
            {
                rt.PlayWhenReady = true;
                rt.TestWhenReady = test;
                StartNextPreload(rt);
                rt.NextAt = UnityEngine.Time.unscaledTime + 0.5f;
                return;
            }

            int index = ready.Count == 1 ? 0 : Random.Next(ready.Count);
            string file = ready[index];
            int globalIndex = rt.Files.FindIndex(x => string.Equals(x, file, StringComparison.OrdinalIgnoreCase));

            if (ready.Count > 1 && globalIndex == rt.LastIndex)
            {
                index = (index + 1) % ready.Count;
                file = ready[index];
                globalIndex = rt.Files.FindIndex(x => string.Equals(x, file, StringComparison.OrdinalIgnoreCase));
            }

            rt.LastIndex = globalIndex;
            PlayCached(rt, file);
            if (test) {
                rt.NextAt = 0f;
            }
        }

        /// <summary>
        /// A clip whose audio data is not loaded yet triggers a load and a retry 0.25 s later. A
        /// successful start increments the counter, saves the settings, and schedules the next
        /// announcement from this moment.
        /// </summary>
        private static void PlayCached(Runtime rt, string file)
        {
            if (rt.Source == null || !rt.Cache.TryGetValue(file, out UnityEngine.AudioClip? clip) || clip == null)
            {
                return;
            }

            // Noch nicht geladene Audiodaten anstoßen und kurz darauf erneut versuchen.
            if (clip.loadState != AudioDataLoadState.Loaded)
            {
                try { clip.LoadAudioData(); } catch { }
                rt.NextAt = UnityEngine.Time.unscaledTime + 0.25f;
                return;
            }

            EnsureSourceReady(rt);
            if (rt.Source == null)
            {
                return;
            }

            try
            {
                rt.Source.Stop();
                rt.Source.clip = clip;
                ApplySource(rt);
                rt.Source.Play();
                announcementsPlayed++;
                Save();
                ScheduleNext(rt);
            }
            catch (Exception ex)
            {
                ModLog.Warning("[Rekommandeur] Wiedergabestart fehlgeschlagen (" + rt.Config.RideName + "): " + ex.Message);
                rt.NextAt = UnityEngine.Time.unscaledTime + 1.0f;
            }
        }

        /// <summary>
        /// Fills the free global load slots in the order of the Items dictionary, giving each ride
        /// at most one request.
        /// </summary>
        private static void StartPendingPreloads()
        {
            int active = Items.Values.Count(x => x != null && x.Request != null);
            if (active >= MaxConcurrentAudioLoads)
            {
                return;
            }

            foreach (Runtime rt in Items.Values.ToList())
            {
                if (active >= MaxConcurrentAudioLoads)
                {
                    break;
                }

                if (rt == null || rt.Request != null || rt.PreloadQueue.Count == 0)
                {
                    continue;
                }

                StartNextPreload(rt);

                if (rt.Request != null)
                {
                    active++;
                }
            }
        }

        /// <summary>
        /// Takes entries off the queue until a request starts. Files already cached or no longer on
        /// disk are skipped. If creating a request throws, the loop moves on to the next queued
        /// file.
        /// </summary>
        private static void StartNextPreload(Runtime rt)
        {
            if (rt == null || rt.Request != null || rt.PreloadQueue.Count == 0)
            {
                return;
            }

            if (Items.Values.Count(x => x != null && x.Request != null) >= MaxConcurrentAudioLoads)
            {
                return;
            }

            while (rt.PreloadQueue.Count > 0)
            {
                string file = rt.PreloadQueue.Dequeue();
                if (rt.Cache.ContainsKey(file) || !File.Exists(file))
                {
                    continue;
                }

                try
                {
                    rt.LoadingFile = file;
                    // UnityWebRequest nutzt file:// Uri zuverlässiger als Dateipfad direkt.
                    rt.Request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, GetAudioType(file));
                    rt.PreloadStartedAt = UnityEngine.Time.unscaledTime;
                    rt.Request.SendWebRequest();
                    break;
                }
                catch (Exception ex)
                {
                    ModLog.Warning("[Rekommandeur] Vorladen fehlgeschlagen: " + ex.Message);
                    try { rt.Request?.Dispose(); } catch { }
                    rt.Request = null;
                    rt.LoadingFile = string.Empty;
                    rt.PreloadStartedAt = 0f;
                }
            }
        }

        /// <summary>
        /// For each request that has finished, the clip is stored with peak normalization applied.
        /// The request is disposed in every case, and then one deferred play request is served. The
        /// gain limit depends on the mode: NPC default volume 1.8 gives 8 × 1.8 = 14.4, while an
        /// owner volume of 0.75 is raised to 1, giving 16.
        /// </summary>
        private static void FinishLoads()
        {
            foreach (Runtime rt in Items.Values.ToList())
            {
                if (rt.Request == null || !rt.Request.isDone)
                {
                    continue;
                }

                string loadedFile = rt.LoadingFile;
                try
                {
                    if (rt.Request.isNetworkError || rt.Request.isHttpError)
                    {
                        ModLog.Warning("[Rekommandeur] " + rt.Request.error + ": " + loadedFile);
                    }
                    else
                    {
                        UnityEngine.AudioClip? clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(rt.Request);
                        if (clip != null)
                        {
                            float maxGain = rt.NpcMode
                                ? 8.0f * UnityEngine.Mathf.Clamp(defaultNpcVolume, 0.5f, 4f)
                                : 16.0f * UnityEngine.Mathf.Clamp(rt.Config.Volume, 1f, 3f);
                            NormalizeClip(clip, targetPeak: 0.98f, maxGain: maxGain);

                            // Falls inzwischen eine andere Datei unter gleichem Namen ersetzt wurde,
                            // alten Clip sauber entsorgen.
                            if (rt.Cache.TryGetValue(loadedFile, out UnityEngine.AudioClip? old) &&
                                old != null &&
                                old != clip)
                            {
                                UnityEngine.Object.Destroy(old);
                            }

                            try
                            {
                                if (clip.loadState != AudioDataLoadState.Loaded)
                                {
                                    clip.LoadAudioData();
                                }
                            }
                            catch
                            {
                            }

                            rt.Cache[loadedFile] = clip;
                            if (!rt.NpcTimerInitialized && GetReadyClipCount(rt) > 0)
                            {
                                InitializePlaybackTimer(rt);
                            }
                            ModLog.Debug($"[Rekommandeur] Vorgeladen: {rt.Config.RideName} / {Path.GetFileName(loadedFile)} ({rt.Cache.Count}/{rt.Files.Count})");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ModLog.Warning("[Rekommandeur] Audio-Vorladen fehlgeschlagen: " + ex.Message);
                }
                finally
                {
                    try { rt.Request.Dispose(); } catch { }
                    rt.Request = null;
                    rt.LoadingFile = string.Empty;
                    rt.PreloadStartedAt = 0f;
                }

                // Serves a BeginRandom call that found nothing ready. The test flag is read before
                // the flags are cleared, because BeginRandom may set them again.
                if (rt.PlayWhenReady && GetReadyClipCount(rt) > 0)
                {
                    bool test = rt.TestWhenReady;
                    rt.PlayWhenReady = false;
                    rt.TestWhenReady = false;
                    BeginRandom(rt, test);
                }
            }

            StartPendingPreloads();
        }

        /// <summary>
        /// An Unloaded clip starts loading here; a clip that is still loading counts as not ready.
        /// The final check can return true in the same call if the load finishes synchronously.
        /// </summary>
        private static bool IsClipReady(Runtime rt, string file)
        {
            if (rt == null || string.IsNullOrWhiteSpace(file))
            {
                return false;
            }

            if (!rt.Cache.TryGetValue(file, out UnityEngine.AudioClip? clip) || clip == null)
            {
                return false;
            }

            // Nur noch nicht geladene Daten werden angestoßen.
            try
            {
                if (clip.loadState == AudioDataLoadState.Loaded)
                {
                    return true;
                }

                if (clip.loadState == AudioDataLoadState.Unloaded)
                {
                    clip.LoadAudioData();
                }
            }
            catch
            {
            }

            return clip.loadState == AudioDataLoadState.Loaded;
        }

        private static int GetReadyClipCount(Runtime rt)
        {
            if (rt == null || rt.Files == null)
            {
                return 0;
            }

            int count = 0;
            foreach (string file in rt.Files)
            {
                if (IsClipReady(rt, file))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Example: an owned ride with Frequency 2 waits 20 + r × 40 seconds, where r is in [0, 1).
        /// NPC rides always wait 75–155 s.
        /// </summary>
        private static void ScheduleNext(Runtime rt)
        {
            float min, max;
            if (rt.NpcMode) { min = 75f; max = 155f; }
            else
            {
                min = 40f; max = 120f;
                if (rt.Config.Frequency == 0) { min = 90f; max = 180f; }
                else if (rt.Config.Frequency == 2) { min = 20f; max = 60f; }
            }
            rt.NextAt = UnityEngine.Time.unscaledTime + min + (float)Random.NextDouble() * (max - min);
        }

        private static void Stop(string rideName) { if (Items.TryGetValue(rideName, out Runtime? rt) && rt.Source != null) rt.Source.Stop(); }
        /// <summary>
        /// Aborts loads, destroys the announcer objects together with their sources, and clears all
        /// caches and recorders. Items and their configs stay, so the rides can be rebuilt on the
        /// next scene load.
        /// </summary>
        private static void StopAll() { foreach (Runtime rt in Items.Values) { try { if (rt.Request != null) { rt.Request.Abort(); rt.Request.Dispose(); rt.Request = null; } if (rt.Object != null) UnityEngine.Object.Destroy(rt.Object); } catch { } ClearCache(rt); try { rt.WindowsRecorder?.Dispose(); } catch { } rt.WindowsRecorder = null; rt.Object = null; rt.Source = null; rt.Clip = null; rt.PreloadStartedAt = 0f; rt.AnchorResolved = false; } }

        /// <summary>
        /// Besides destroying the cached clips, it drops queued loads and pending plays and forces
        /// the first-play timer to be drawn again.
        /// </summary>
        private static void ClearCache(Runtime rt)
        {
            if (rt == null) return;
            foreach (UnityEngine.AudioClip clip in rt.Cache.Values.ToList())
            {
                try
                {
                    if (clip != null)
                    {
                        UnityEngine.Object.Destroy(clip);
                    }
                }
                catch
                {
                }
            }

            rt.Cache.Clear();
            rt.PreloadQueue.Clear();
            rt.PlayWhenReady = false;
            rt.TestWhenReady = false;
            rt.NpcTimerInitialized = false;
        }

        /// <summary>
        /// The stuck file goes to the end of the queue, so the other files load before it is tried
        /// again.
        /// </summary>
        private static void RecoverStalledPreload(Runtime rt)
        {
            if (rt == null || rt.Request == null)
            {
                return;
            }

            string stuckFile = rt.LoadingFile;

            try { rt.Request.Abort(); } catch { }
            try { rt.Request.Dispose(); } catch { }

            rt.Request = null;
            rt.LoadingFile = string.Empty;
            rt.PreloadStartedAt = 0f;

            if (!string.IsNullOrWhiteSpace(stuckFile) && File.Exists(stuckFile) && !rt.Cache.ContainsKey(stuckFile))
            {
                rt.PreloadQueue.Enqueue(stuckFile);
            }

            ModLog.Warning("[Rekommandeur] Audio-Vorladen hing fest und wird neu versucht: " + rt.Config?.RideName + " / " + Path.GetFileName(stuckFile));
        }

        /// <summary>
        /// Scores the other audio sources under the ride root: +100 if playing, +10 if enabled, +
        /// clip length capped at 60, +5 if looping. The highest score wins. For example, an
        /// enabled, playing, looping 30 s clip scores 145. The announcer is placed 1.5 units above
        /// the winner, or above the ride root if there are no sources. If no ride root is found,
        /// AnchorResolved stays false, so later calls try again.
        /// </summary>
        private static void ResolveAudioAnchor(Runtime rt, bool force)
        {
            if (rt == null || rt.Object == null || (rt.AnchorResolved && !force))
            {
                return;
            }

            try
            {
                RideOwnershipManager.TryGetRideRoot(rt.Config.RideName, out UnityEngine.Transform? rideRoot);
                if (rideRoot == null)
                {
                    return;
                }

                UnityEngine.Vector3 basePosition = rideRoot.position;

                UnityEngine.AudioSource[] audibleSources = rideRoot.GetComponentsInChildren<UnityEngine.AudioSource>(true);
                UnityEngine.AudioSource? bestSource = null;
                float bestScore = float.MinValue;

                if (audibleSources != null)
                {
                    foreach (UnityEngine.AudioSource source in audibleSources)
                    {
                        if (source == null || source == rt.Source)
                        {
                            continue;
                        }

                        float score = 0f;

                        if (source.isPlaying)
                        {
                            score += 100f;
                        }

                        if (source.enabled)
                        {
                            score += 10f;
                        }

                        if (source.clip != null)
                        {
                            score += UnityEngine.Mathf.Min(source.clip.length, 60f);
                        }

                        if (source.loop)
                        {
                            score += 5f;
                        }

                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestSource = source;
                        }
                    }
                }

                if (bestSource != null)
                {
                    basePosition = bestSource.transform.position;
                }

                rt.Object.transform.position = basePosition + UnityEngine.Vector3.up * 1.5f;
                rt.AnchorResolved = true;

                ModLog.Debug(
                    $"[Rekommandeur] 3D-Anker gesetzt: {rt.Config.RideName} bei {rt.Object.transform.position}");
            }
            catch (Exception ex)
            {
                ModLog.Warning("[Rekommandeur] 3D-Anker konnte nicht gesetzt werden (" + rt.Config?.RideName + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Mutes the 3D source while the main camera is beyond maxDistance. 2D sources are always
        /// unmuted. If there is no main camera, the mute state is left unchanged.
        /// </summary>
        private static void UpdateSpatialAudibility(Runtime rt)
        {
            if (rt?.Source == null)
            {
                return;
            }

            if (!rt.Config.Spatial3D)
            {
                rt.Source.mute = false;
                return;
            }

            try
            {
                UnityEngine.Transform? listener = UnityEngine.Camera.main != null
                    ? UnityEngine.Camera.main.transform
                    : null;

                if (listener == null)
                {
                    return;
                }

                float maxDistance = Math.Max(1f, rt.Source.maxDistance);
                float distance = UnityEngine.Vector3.Distance(listener.position, rt.Source.transform.position);

                // Außerhalb der Hörweite wird die Ansage stummgeschaltet.
                rt.Source.mute = distance > maxDistance;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gains within 0.001 of 1 are skipped. Each product is clamped to the range −1 to 1, so
        /// loud input hard-clips instead of overflowing.
        /// </summary>
        private static void ApplyManualGain(float[] samples, float gain)
        {
            if (samples == null || gain <= 0f || Math.Abs(gain - 1f) < 0.001f)
            {
                return;
            }

            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = UnityEngine.Mathf.Clamp(samples[i] * gain, -1f, 1f);
            }
        }

        private static float MeasurePeak(float[] samples)
        {
            float peak = 0f;
            if (samples == null)
            {
                return peak;
            }

            foreach (float sample in samples)
            {
                peak = UnityEngine.Mathf.Max(peak, UnityEngine.Mathf.Abs(sample));
            }

            return peak;
        }

        /// <summary>
        /// The squares are summed in double to keep precision over long buffers.
        /// </summary>
        private static float MeasureRms(float[] samples)
        {
            if (samples == null || samples.Length == 0)
            {
                return 0f;
            }

            double sum = 0d;
            foreach (float sample in samples)
            {
                sum += sample * sample;
            }

            return (float)Math.Sqrt(sum / samples.Length);
        }

        /// <summary>
        /// Works on frames: a frame counts as active if any of its channels reaches the threshold.
        /// Input that is entirely silent is returned unchanged. Example: 44100 mono frames whose
        /// active range is 10000–30000, with padding 5512, keeps frames 4488–35512, which is 31025
        /// frames.
        /// </summary>
        private static float[] TrimSilence(float[] samples, int channels, float threshold, int paddingFrames)
        {
            if (samples == null || samples.Length == 0 || channels <= 0)
            {
                return samples ?? Array.Empty<float>();
            }

            int frames = samples.Length / channels;
            int start = 0;
            int end = frames - 1;

            while (start < frames)
            {
                bool active = false;
                for (int c = 0; c < channels; c++)
                {
                    if (UnityEngine.Mathf.Abs(samples[start * channels + c]) >= threshold)
                    {
                        active = true;
                        break;
                    }
                }
                if (active)
                {
                    break;
                }
                start++;
            }

            while (end >= start)
            {
                bool active = false;
                for (int c = 0; c < channels; c++)
                {
                    if (UnityEngine.Mathf.Abs(samples[end * channels + c]) >= threshold)
                    {
                        active = true;
                        break;
                    }
                }
                if (active)
                {
                    break;
                }
                end--;
            }

            if (start >= frames || end < start)
            {
                return samples;
            }

            start = Math.Max(0, start - paddingFrames);
            end = Math.Min(frames - 1, end + paddingFrames);

            int trimmedFrames = end - start + 1;
            float[] trimmed = new float[trimmedFrames * channels];
            Array.Copy(samples, start * channels, trimmed, 0, trimmed.Length);
            return trimmed;
        }

        /// <summary>
        /// Only amplifies: the gain must exceed 1.001, so loud input is never turned down. It
        /// returns the peak from before the change. Examples: peak 0.1 with target 0.95 gives gain
        /// 9.5; peak 0.001 with maxGain 64 is capped at 64, ending at 0.064.
        /// </summary>
        private static float NormalizeSamples(float[] samples, float targetPeak, float maxGain)
        {
            if (samples == null || samples.Length == 0)
            {
                return 0f;
            }

            float peak = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float value = UnityEngine.Mathf.Abs(samples[i]);
                if (value > peak) peak = value;
            }
            if (peak <= 0.000001f) return peak;

            float gain = UnityEngine.Mathf.Min(maxGain, targetPeak / peak);
            if (gain > 1.001f)
            {
                for (int i = 0; i < samples.Length; i++)
                {
                    samples[i] = UnityEngine.Mathf.Clamp(samples[i] * gain, -1f, 1f);
                }
            }

            return peak;
        }

        /// <summary>
        /// Writes the samples back only if the clip was not silent. A failure is logged, and the
        /// clip stays as it was loaded.
        /// </summary>
        private static void NormalizeClip(UnityEngine.AudioClip clip, float targetPeak, float maxGain)
        {
            if (clip == null || clip.samples <= 0 || clip.channels <= 0)
            {
                return;
            }

            try
            {
                float[] samples = new float[clip.samples * clip.channels];
                if (!clip.GetData(samples, 0))
                {
                    return;
                }
                float peak = NormalizeSamples(samples, targetPeak, maxGain);
                if (peak > 0.000001f)
                {
                    clip.SetData(samples, 0);
                }
            }
            catch (Exception ex)
            {
                ModLog.Warning("[Rekommandeur] Lautstärke-Normalisierung fehlgeschlagen: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a 44-byte PCM header followed by 16-bit little-endian samples. Example: 2 s of
        /// mono audio at 44100 Hz gives dataSize 176400, a RIFF size of 176436 and a byteRate of
        /// 88200.
        /// </summary>
        private static void WriteWav(string path, float[] samples, int channels, int frequency)
        {
            using FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            using BinaryWriter w = new BinaryWriter(fs);
            int byteRate = frequency * channels * 2;
            int dataSize = samples.Length * 2;
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataSize);
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVE")); w.Write(System.Text.Encoding.ASCII.GetBytes("fmt ")); w.Write(16);
            w.Write((short)1); w.Write((short)channels); w.Write(frequency); w.Write(byteRate); w.Write((short)(channels * 2)); w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(dataSize);
            // Each sample is clamped, scaled by 32767 and truncated toward zero.
            foreach (float sample in samples) { short value = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, (int)(UnityEngine.Mathf.Clamp(sample, -1f, 1f) * short.MaxValue))); w.Write(value); }
        }

        private static bool IsAudio(string path) { string e = Path.GetExtension(path).ToLowerInvariant(); return e == ".ogg" || e == ".wav" || e == ".mp3"; }
        /// <summary>
        /// Every extension other than wav or mp3 maps to OGG Vorbis. IsAudio lets only these three
        /// extensions through.
        /// </summary>
        private static UnityEngine.AudioType GetAudioType(string path) { string e = Path.GetExtension(path).ToLowerInvariant(); if (e == ".wav") return UnityEngine.AudioType.WAV; if (e == ".mp3") return UnityEngine.AudioType.MPEG; return UnityEngine.AudioType.OGGVORBIS; }
        /// <summary>
        /// Each character that is invalid in file names becomes an underscore, so a ride name
        /// always gives a usable folder name.
        /// </summary>
        private static string SafeName(string value) { foreach (char c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_'); return value.Trim(); }
        /// <summary>
        /// Clears Items and rebuilds it from the saved configs with NextAt 0. Zero or negative
        /// values for gain, NPC volume and hearing distances fall back to their defaults before
        /// clamping.
        /// </summary>
        private static void Load() { var data = JsonFile.LoadOrCreate(savePath, () => new SaveData()); Items.Clear(); announcementsPlayed = data.AnnouncementsPlayed;
            bonusVisitors = data.BonusVisitors;
            selectedMicrophone = data.SelectedMicrophone ?? string.Empty;
            autoNormalizeMicrophone = data.AutoNormalizeMicrophone;
            trimMicrophoneSilence = data.TrimMicrophoneSilence;
            microphoneGain = Math.Clamp(data.MicrophoneGain <= 0f ? 1f : data.MicrophoneGain, 0.25f, 8f);
            recordingCountdownSeconds = Math.Clamp(data.RecordingCountdownSeconds, 0, 5);
            microphoneBackend = Math.Clamp(data.MicrophoneBackend, 0, 2);
            defaultNpcVolume = Math.Clamp(data.DefaultNpcVolume <= 0f ? 1.8f : data.DefaultNpcVolume, 0.5f, 4f); defaultNpcHearingDistance = Math.Clamp(data.DefaultNpcHearingDistance <= 0f ? 24f : data.DefaultNpcHearingDistance, 10f, 60f);
            if (data.Rides == null) return; foreach (var c in data.Rides.Where(x => x != null && !string.IsNullOrWhiteSpace(x.RideName))) { if (c.HearingDistance <= 0f) c.HearingDistance = 24f; Items[c.RideName] = new Runtime { Config = c, NextAt = 0f }; } }
        /// <summary>
        /// Writes every ride entry in Items, including rides that are not currently visible,
        /// together with all global settings and counters.
        /// </summary>
        private static void Save() { JsonFile.Save(savePath, new SaveData { Rides = Items.Values.Select(x => x.Config).ToList(), AnnouncementsPlayed = announcementsPlayed, BonusVisitors = bonusVisitors, SelectedMicrophone = selectedMicrophone, AutoNormalizeMicrophone = autoNormalizeMicrophone, TrimMicrophoneSilence = trimMicrophoneSilence, MicrophoneGain = microphoneGain, RecordingCountdownSeconds = recordingCountdownSeconds, MicrophoneBackend = microphoneBackend, DefaultNpcVolume = defaultNpcVolume, DefaultNpcHearingDistance = defaultNpcHearingDistance }); }
    }
}
