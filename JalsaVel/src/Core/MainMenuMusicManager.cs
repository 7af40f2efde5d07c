using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace JalsaVel.Core;

/// <summary>
/// Plays the first track of the music folder (UserData/Musik, by file name) in a loop while the
/// main menu is shown, and stops it in every other scene and at quit. Without a track the menu
/// stays silent.
/// </summary>
internal static class MainMenuMusicManager
{
    private const string MainMenuScene = "Main_Menu_Scene";
    private const float Volume = 0.5f;

    private static bool active;
    private static GameObject? host;
    private static AudioSource? source;
    private static UnityWebRequest? loadRequest;
    private static AudioClip? clip;
    private static string trackName = string.Empty;

    /// <summary>
    /// Also called when economy mode is switched back on, which may happen in the main menu itself.
    /// </summary>
    internal static void Initialize()
    {
        active = true;
        OnSceneLoaded(SceneManager.GetActiveScene().name ?? string.Empty);
    }

    internal static void OnSceneLoaded(string sceneName)
    {
        if (!active)
            return;
        if (string.Equals(sceneName, MainMenuScene, StringComparison.OrdinalIgnoreCase))
            Play();
        else
            Stop();
    }

    internal static void Update()
    {
        if (loadRequest == null || !loadRequest.isDone)
            return;
        try
        {
            if (loadRequest.isNetworkError || loadRequest.isHttpError)
                throw new InvalidOperationException(loadRequest.error ?? "Unbekannter Ladefehler");
            clip = DownloadHandlerAudioClip.GetContent(loadRequest);
            if (clip == null)
                throw new InvalidOperationException("Unity lieferte keinen AudioClip zurück.");
            // A clip loaded by UnityWebRequest has no name; the log names the track.
            clip.name = trackName;
            EnsureSource();
            source!.clip = clip;
            source.Play();
            ModLog.Debug("[MenüMusik] Wiedergabe: " + clip.name);
        }
        catch (Exception ex)
        {
            ModLog.Warning("[MenüMusik] " + ex.Message);
        }
        finally
        {
            DisposeRequest();
        }
    }

    /// <summary>
    /// Stops the music and frees the player until the next Initialize.
    /// </summary>
    internal static void Shutdown()
    {
        active = false;
        Stop();
        if (host != null)
            UnityEngine.Object.Destroy(host);
        host = null;
        source = null;
    }

    private static void Play()
    {
        if (loadRequest != null || (source != null && source.isPlaying))
            return;
        string? track = Directory.Exists(ModPaths.MusicDirectory)
            ? Directory.GetFiles(ModPaths.MusicDirectory).Where(x => GetAudioType(x) != AudioType.UNKNOWN)
                .OrderBy(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase).FirstOrDefault()
            : null;
        if (track == null)
            return;
        trackName = Path.GetFileNameWithoutExtension(track);
        try
        {
            // UnityWebRequest needs a file URI; Update picks the clip up once it is loaded.
            loadRequest = UnityWebRequestMultimedia.GetAudioClip(new Uri(track).AbsoluteUri, GetAudioType(track));
            loadRequest.SendWebRequest();
        }
        catch (Exception ex)
        {
            ModLog.Warning("[MenüMusik] Laden fehlgeschlagen: " + ex.Message);
            DisposeRequest();
        }
    }

    private static void Stop()
    {
        DisposeRequest();
        if (source != null)
        {
            source.Stop();
            source.clip = null;
        }
        if (clip != null)
        {
            UnityEngine.Object.Destroy(clip);
            clip = null;
        }
    }

    private static void EnsureSource()
    {
        if (source != null)
            return;
        host = new GameObject("JalsaVel_MainMenuMusic");
        // The player outlives scene loads; OnSceneLoaded stops it outside the main menu.
        UnityEngine.Object.DontDestroyOnLoad(host);
        source = host.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = true;
        source.spatialBlend = 0f;
        source.volume = Volume;
    }

    private static void DisposeRequest()
    {
        if (loadRequest == null)
            return;
        try { loadRequest.Dispose(); } catch { }
        loadRequest = null;
    }

    private static AudioType GetAudioType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mp3" => AudioType.MPEG,
        ".ogg" => AudioType.OGGVORBIS,
        ".wav" => AudioType.WAV,
        _ => AudioType.UNKNOWN
    };
}
