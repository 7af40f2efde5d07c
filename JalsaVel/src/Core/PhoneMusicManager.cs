/*
 * Plays audio files from a music folder through one persistent AudioSource, loading one clip at a
 * time asynchronously. Refresh rebuilds the sorted track list, while TogglePlayPause, Next and
 * Previous go through PlayIndex and BeginLoading, which frees the previous clip and starts a
 * request for the file's URI. Update must be called regularly. It finishes a completed request in
 * FinishPendingLoad, which assigns and plays the clip, and it advances to the next track when a
 * clip stops on its own. The loading flag blocks a second request while one is pending, and the
 * status string reports each outcome for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.Networking;

namespace JalsaVel.Core;

/// <summary>
/// Streams audio files from the mod's music folder.
/// UnityWebRequestMultimedia is used to load the clips.
/// </summary>
internal static class PhoneMusicManager
{
    private static AudioSource? source;
    private static GameObject? host;
    private static UnityWebRequest? loadRequest;
    /// <summary>
    /// Clip created by the last successful load; it is destroyed before the next load starts, so
    /// only one decoded clip is held at a time.
    /// </summary>
    private static AudioClip? loadedClip;
    private static readonly List<string> tracks = new();
    /// <summary>
    /// Index of the track whose request is in flight, or -1 when none is; it is used only to name
    /// the finished clip.
    /// </summary>
    private static int pendingIndex = -1;
    private static int currentIndex = -1;
    private static bool loading;
    /// <summary>
    /// Separates a user pause from a clip that ended, so Update does not auto-advance past a paused
    /// track.
    /// </summary>
    private static bool paused;
    private static string status = "Keine Musik geladen";
    private static float volume = 0.75f;

    internal static IReadOnlyList<string> Tracks => tracks;
    internal static int CurrentIndex => currentIndex;
    internal static string CurrentTitle => currentIndex >= 0 && currentIndex < tracks.Count ? Path.GetFileNameWithoutExtension(tracks[currentIndex]) : "Kein Titel";
    internal static bool IsPlaying => source != null && source.isPlaying;
    internal static bool IsLoading => loading;
    internal static string Status => status;
    internal static float Volume => volume;

    internal static void Initialize()
    {
        Directory.CreateDirectory(ModPaths.MusicDirectory);
        Refresh();
    }

    internal static void Update()
    {
        FinishPendingLoad();
        // Auto-advance needs a clip to be assigned and not playing, with no pause and no load
        // pending; without the clip check, a fresh source with no clip would trigger Next.
        if (source != null && !source.isPlaying && !paused && !loading && source.clip != null && tracks.Count > 0)
            Next();
    }

    internal static void Refresh()
    {
        Directory.CreateDirectory(ModPaths.MusicDirectory);
        // Remembers the selected path so the selection survives a re-scan. If that file is gone,
        // FindIndex yields -1 and the next line falls back to the first track.
        string? current = currentIndex >= 0 && currentIndex < tracks.Count ? tracks[currentIndex] : null;
        tracks.Clear();
        // Keeps only supported extensions and sorts by file name ignoring case, so the track order
        // is stable across refreshes.
        tracks.AddRange(Directory.GetFiles(ModPaths.MusicDirectory).Where(IsSupported).OrderBy(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase));
        currentIndex = current != null ? tracks.FindIndex(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase)) : (tracks.Count > 0 ? 0 : -1);
        if (currentIndex < 0 && tracks.Count > 0) currentIndex = 0;
        status = tracks.Count == 0 ? "Keine MP3-, OGG- oder WAV-Dateien gefunden" : $"{tracks.Count} Titel gefunden – PLAY drücken";
    }

    internal static void TogglePlayPause()
    {
        ModLog.Debug("[PhoneMusic] Play/Pause gedrückt.");
        if (loading)
        {
            status = "Titel wird noch geladen ...";
            return;
        }
        if (source != null && source.isPlaying)
        {
            source.Pause();
            paused = true;
            status = "Pausiert";
            return;
        }
        // A clip exists but is not playing, so it is resumed; Play covers the case where UnPause
        // leaves the source stopped.
        if (source != null && source.clip != null)
        {
            source.UnPause();
            if (!source.isPlaying) source.Play();
            paused = false;
            status = source.isPlaying ? "Wiedergabe" : "AudioSource konnte nicht gestartet werden";
            return;
        }
        // No clip has been loaded yet, so this loads the selected track, or the first one.
        PlayIndex(currentIndex >= 0 ? currentIndex : 0);
    }

    internal static void Next()
    {
        if (tracks.Count == 0) { Refresh(); return; }
        // Wraps forward; with 3 tracks and currentIndex 2, this gives (2 + 1) % 3 = 0.
        PlayIndex((Math.Max(0, currentIndex) + 1) % tracks.Count);
    }

    internal static void Previous()
    {
        if (tracks.Count == 0) { Refresh(); return; }
        // Wraps backward; with 3 tracks, currentIndex 0 (or -1) gives 3 - 1 = 2, and currentIndex
        // 2 gives 1.
        PlayIndex(((currentIndex <= 0 ? tracks.Count : currentIndex) - 1));
    }

    internal static void SetVolume(float value)
    {
        // Volume is kept in 0..1; for example, 1.4 becomes 1 and the status shows 100%.
        volume = Mathf.Clamp01(value);
        if (source != null) source.volume = volume;
        status = $"Lautstärke: {volume * 100f:0}%";
        ModLog.Debug($"[PhoneMusic] Lautstärke auf {volume * 100f:0}% gesetzt.");
    }

    private static void PlayIndex(int index)
    {
        if (tracks.Count == 0) { status = "Musikordner ist leer"; return; }
        if (loading) { status = "Bitte warten – Titel wird geladen"; return; }
        // Clamps an index that may be out of range, so tracks[index] in BeginLoading cannot throw.
        index = Math.Clamp(index, 0, tracks.Count - 1);
        BeginLoading(index);
    }

    private static void BeginLoading(int index)
    {
        string path = tracks[index];
        // A missing file leaves the current clip and state untouched and does not set loading.
        if (!File.Exists(path))
        {
            status = "Datei wurde nicht gefunden";
            ModLog.Warning("[PhoneMusic] Datei fehlt: " + path);
            return;
        }
        try
        {
            EnsureSource();
            StopAndReleaseCurrentClip();
            pendingIndex = index;
            currentIndex = index;
            paused = false;
            loading = true;
            status = "Lade " + Path.GetFileName(path) + " ...";
            // Turns the local path into a file URI, which is what UnityWebRequest expects.
            string uri = new Uri(path).AbsoluteUri;
            loadRequest = UnityWebRequestMultimedia.GetAudioClip(uri, GetAudioType(path));
            // Returns immediately; completion is polled through isDone in FinishPendingLoad on
            // later Update calls.
            loadRequest.SendWebRequest();
            ModLog.Debug("[PhoneMusic] Lade: " + uri);
        }
        catch (Exception ex)
        {
            // Clears the flags so a failed start does not block every later load.
            loading = false;
            pendingIndex = -1;
            status = "Laden konnte nicht gestartet werden: " + ex.Message;
            ModLog.Error("[PhoneMusic] " + status);
            DisposeRequest();
        }
    }

    private static void FinishPendingLoad()
    {
        if (loadRequest == null || !loadRequest.isDone) return;
        try
        {
            if (loadRequest.isNetworkError || loadRequest.isHttpError)
                throw new InvalidOperationException(loadRequest.error ?? "Unbekannter Ladefehler");
            AudioClip? clip = DownloadHandlerAudioClip.GetContent(loadRequest);
            if (clip == null) throw new InvalidOperationException("Unity lieferte keinen AudioClip zurück.");
            loadedClip = clip;
            // The range check covers a Refresh that shrank the list while the load was pending.
            loadedClip.name = pendingIndex >= 0 && pendingIndex < tracks.Count ? Path.GetFileNameWithoutExtension(tracks[pendingIndex]) : "Phone Music";
            EnsureSource();
            source!.Stop();
            source.clip = loadedClip;
            source.loop = false;
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.mute = false;
            source.volume = volume;
            source.Play();
            paused = false;
            status = source.isPlaying ? "Wiedergabe" : "Titel geladen, Wiedergabe konnte aber nicht starten";
            ModLog.Debug($"[PhoneMusic] Geladen: {loadedClip.name} ({loadedClip.length:0.0}s), isPlaying={source.isPlaying}");
        }
        catch (Exception ex)
        {
            status = "Fehler: " + ex.Message;
            ModLog.Warning("[PhoneMusic] " + status);
        }
        finally
        {
            // Runs on both success and failure, so the next PlayIndex call is never blocked by a
            // finished request.
            loading = false;
            pendingIndex = -1;
            DisposeRequest();
        }
    }

    private static void EnsureSource()
    {
        if (source != null) return;
        host = new GameObject("JalsaVel_PhoneMusic");
        // The host survives scene loads, so playback continues across scenes.
        UnityEngine.Object.DontDestroyOnLoad(host);
        source = host.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 0f;
        source.mute = false;
        // Applies the stored volume, so a SetVolume call made before the first playback still
        // takes effect.
        source.volume = volume;
    }

    private static void StopAndReleaseCurrentClip()
    {
        if (source != null)
        {
            source.Stop();
            source.clip = null;
        }
        if (loadedClip != null)
        {
            UnityEngine.Object.Destroy(loadedClip);
            loadedClip = null;
        }
    }

    private static void DisposeRequest()
    {
        if (loadRequest != null)
        {
            // Dispose errors are ignored so that the field is always cleared.
            try { loadRequest.Dispose(); } catch { }
            loadRequest = null;
        }
    }

    private static bool IsSupported(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext == ".mp3" || ext == ".ogg" || ext == ".wav";
    }

    /// <summary>
    /// Tracks reaching this method come from the filtered list, so the UNKNOWN branch is not hit
    /// for them.
    /// </summary>
    private static AudioType GetAudioType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mp3" => AudioType.MPEG,
        ".ogg" => AudioType.OGGVORBIS,
        ".wav" => AudioType.WAV,
        _ => AudioType.UNKNOWN
    };
}
