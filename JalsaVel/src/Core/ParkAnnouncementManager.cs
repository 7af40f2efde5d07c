/*
 * Plays a storm announcement clip when the weather turns to thunder and repeats it later. The clip
 * is read from disk through a UnityWebRequest. Update must run every frame because it is the only
 * caller of FinishPendingLoad, which turns a finished request into a clip, and it also fires the
 * timed repeat. OnWeatherChanged sets the storm flags that both of those paths check. Shutdown
 * releases the request, the audio object and the clip, so a later Initialize starts loading again
 * from scratch.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using JalsaVel.UI;

namespace JalsaVel.Core
{
    /// <summary>
    /// Plays the storm announcement clip once when a thunderstorm begins and once more 20 seconds
    /// later. The clip is loaded from disk in the background and started late if it is not ready
    /// yet. Deliveries and the start and end of a construction are announced as a HUD line only,
    /// without a clip, and only while park announcements are on.
    /// </summary>
    internal static class ParkAnnouncementManager
    {
        private const float RepeatDelaySeconds = 20f;

        private static UnityWebRequest loadRequest;
        private static AudioClip unwetterClip;
        private static AudioSource audioSource;
        private static GameObject audioObject;
        private static string audioPath;

        /// <summary>
        /// True from the first thunder weather change until a non-thunder one. It is set even while
        /// announcements are off, so turning them on during a storm announces nothing until the
        /// next storm starts.
        /// </summary>
        private static bool thunderPhaseActive;
        /// <summary>
        /// Remembers that a storm began before the clip was loaded, so FinishPendingLoad can start
        /// the playback late.
        /// </summary>
        private static bool announcementQueued;
        private static bool secondPlaybackPending;
        private static float secondPlaybackAt;
        /// <summary>
        /// Never reset, not even by Shutdown, so the missing-file warning appears at most once per
        /// process.
        /// </summary>
        private static bool missingFileLogged;

        internal static void Initialize()
        {
            string audioDirectory = Path.Combine(ModPaths.DirectoryPath, "Audio");
            // Creating the folder up front lets the clip be dropped in without creating
            // directories first; CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(audioDirectory);

            audioPath = Path.Combine(audioDirectory, "Unwetter.ogg");
            ModLog.Debug("[Gewitter-Durchsage] Erwartete Datei: " + audioPath);

            BeginLoading();
        }

        internal static void Update()
        {
            FinishPendingLoad();

            // The repeat is measured in unscaled time, so pausing or changing the time scale does
            // not delay it.
            if (!secondPlaybackPending || Time.unscaledTime < secondPlaybackAt)
                return;

            secondPlaybackPending = false;

            // The storm may have ended, or announcements may have been turned off, during the
            // wait; the repeat is then silently dropped.
            if (thunderPhaseActive && ModSettings.Current.EnableParkAnnouncements)
                PlayClip("Wiederholung nach 20 Sekunden");
        }

        internal static void OnWeatherChanged(
            int oldId,
            int newId,
            int weatherCount)
        {
            // Leaving thunder clears all three flags, so a pending repeat or a queued late start
            // is cancelled.
            if (!IsThunderWeather(newId, weatherCount))
            {
                thunderPhaseActive = false;
                announcementQueued = false;
                secondPlaybackPending = false;
                return;
            }

            // Weather changes between two thunder states do not announce the storm again.
            if (thunderPhaseActive)
                return;

            thunderPhaseActive = true;

            if (!ModSettings.Current.EnableParkAnnouncements)
                return;

            Hud.ShowMessage(
                "🎙 Parkdurchsage: Achtung! Ein Gewitter zieht auf. Bitte beachten Sie die Sicherheitshinweise.",
                7f);

            if (unwetterClip != null)
                StartDoublePlayback();
            else
            {
                // The queued flag is picked up by FinishPendingLoad. BeginLoading also retries a
                // load that failed earlier, because a failed request leaves loadRequest null.
                announcementQueued = true;
                BeginLoading();

                ModLog.Warning(
                    "[Gewitter-Durchsage] Gewitter erkannt, Audiodatei " +
                    "wird noch geladen.");
            }
        }

        internal static void AnnounceDelivery(string standName)
        {
            if (ModSettings.Current.EnableParkAnnouncements)
                Hud.ShowMessage($"🎙 Parkdurchsage: Die Lieferung für {standName} ist eingetroffen.", 7f);
        }

        internal static void AnnounceConstructionStarted(string ride)
        {
            if (ModSettings.Current.EnableParkAnnouncements)
                Hud.ShowMessage($"🎙 Parkdurchsage: {ride} wird aufgebaut. Bitte halten Sie Abstand zur Baustelle.", 7f);
        }

        internal static void AnnounceConstructionFinished(string ride)
        {
            if (ModSettings.Current.EnableParkAnnouncements)
                Hud.ShowMessage($"🎙 Parkdurchsage: {ride} ist ab sofort geöffnet. Viel Spaß!", 7f);
        }

        internal static void Shutdown()
        {
            secondPlaybackPending = false;
            announcementQueued = false;
            thunderPhaseActive = false;

            if (loadRequest != null)
            {
                loadRequest.Dispose();
                loadRequest = null;
            }

            if (audioSource != null &&
                audioSource.isPlaying)
            {
                audioSource.Stop();
            }

            if (audioObject != null)
                UnityEngine.Object.Destroy(audioObject);

            audioSource = null;
            audioObject = null;

            if (unwetterClip != null)
            {
                UnityEngine.Object.Destroy(unwetterClip);
                unwetterClip = null;
            }
        }

        private static bool IsThunderWeather(
            int weatherId,
            int weatherCount)
        {
            // Only the top weather index counts as thunder, and only when there are at least four
            // weather states. With weatherCount 5, only newId 4 or higher matches; with
            // weatherCount 3, nothing ever does.
            return weatherCount >= 4 &&
                   weatherId >= weatherCount - 1;
        }

        private static void StartDoublePlayback()
        {
            announcementQueued = false;

            // When the load finishes late, this first play happens at that moment, and the repeat
            // follows 20 seconds after it, not after the storm began.
            PlayClip("erste Wiedergabe");

            secondPlaybackAt =
                Time.unscaledTime +
                RepeatDelaySeconds;

            secondPlaybackPending = true;
        }

        private static void PlayClip(string reason)
        {
            if (unwetterClip == null)
                return;

            EnsureAudioSource();

            if (audioSource == null)
                return;

            // PlayOneShot does not stop a sound already playing, so a repeat that comes before the
            // clip has ended overlaps it.
            audioSource.PlayOneShot(unwetterClip);

            ModLog.Debug(
                $"[Gewitter-Durchsage] Unwetter.ogg " +
                $"abgespielt ({reason}).");
        }

        private static void EnsureAudioSource()
        {
            if (audioSource != null)
                return;

            audioObject = new GameObject(
                "Galrinia Gewitter Durchsage");

            // Keeping the object across scene loads lets a pending repeat still play after the
            // scene changes.
            UnityEngine.Object.DontDestroyOnLoad(audioObject);

            audioSource =
                audioObject.AddComponent<AudioSource>();

            audioSource.playOnAwake = false;
            audioSource.loop = false;
            // A spatial blend of 0 makes the sound 2D, so it is heard at the same volume wherever
            // the camera is.
            audioSource.spatialBlend = 0f;
            audioSource.volume = 1f;
        }

        private static void BeginLoading()
        {
            // This guard prevents a second request when the clip is already loaded or a load is
            // still running.
            if (unwetterClip != null ||
                loadRequest != null)
            {
                return;
            }

            if (string.IsNullOrEmpty(audioPath) ||
                !File.Exists(audioPath))
            {
                if (!missingFileLogged)
                {
                    missingFileLogged = true;

                    ModLog.Warning(
                        "[Gewitter-Durchsage] Unwetter.ogg " +
                        "nicht gefunden: " + audioPath);
                }

                return;
            }

            try
            {
                // Building a Uri from the absolute path gives a file URI, which UnityWebRequest
                // needs to read a local file.
                Uri uri = new Uri(audioPath);

                loadRequest =
                    UnityWebRequestMultimedia.GetAudioClip(
                        uri.AbsoluteUri,
                        AudioType.OGGVORBIS);

                loadRequest.SendWebRequest();

                ModLog.Debug(
                    "[Gewitter-Durchsage] Lade Unwetter.ogg …");
            }
            catch (Exception ex)
            {
                ModLog.Error(
                    "[Gewitter-Durchsage] Laden konnte nicht " +
                    $"gestartet werden: {ex}");

                // Clearing the field lets a later call try again.
                loadRequest = null;
            }
        }

        private static void FinishPendingLoad()
        {
            if (loadRequest == null ||
                !loadRequest.isDone)
            {
                return;
            }

            try
            {
                // On error the clip stays null; the finally block still releases the request, so
                // the next thunder start tries again.
                if (loadRequest.isNetworkError ||
                    loadRequest.isHttpError)
                {
                    ModLog.Error(
                        "[Gewitter-Durchsage] OGG konnte nicht " +
                        "geladen werden: " +
                        loadRequest.error);

                    return;
                }

                unwetterClip =
                    DownloadHandlerAudioClip.GetContent(
                        loadRequest);

                if (unwetterClip == null)
                {
                    ModLog.Error(
                        "[Gewitter-Durchsage] Unity lieferte " +
                        "keinen AudioClip zurück.");

                    return;
                }

                unwetterClip.name =
                    "Galrinia Unwetter Durchsage";

                ModLog.Debug(
                    $"[Gewitter-Durchsage] Unwetter.ogg geladen " +
                    $"({unwetterClip.length:0.0} Sekunden).");

                if (announcementQueued &&
                    thunderPhaseActive &&
                    ModSettings.Current.EnableParkAnnouncements)
                {
                    StartDoublePlayback();
                }
            }
            catch (Exception ex)
            {
                ModLog.Error(
                    "[Gewitter-Durchsage] Fehler beim Übernehmen " +
                    $"des AudioClips: {ex}");
            }
            finally
            {
                // This runs on every path that gets past the isDone check, including both early
                // returns, so a finished request is never left behind.
                loadRequest.Dispose();
                loadRequest = null;
            }
        }
    }
}
