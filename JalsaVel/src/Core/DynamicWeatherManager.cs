/*
 * Keeps a reference to the game's weather controller and, when automatic weather is on in the
 * settings, switches it to another weather profile after each configured interval. Update, called
 * repeatedly, first checks whether the active scene changed, which resets the cached controller
 * and schedule. It then searches for a controller at most every three seconds and calls
 * ChangeWeatherNow once the scheduled unscaled time has passed. A change picks a target profile,
 * invokes a single-int method on the controller by reflection, announces it and schedules the next
 * change. The display properties look up the controller lazily and turn its profile index into a
 * name and an icon.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JalsaVel.Core
{
    internal static class DynamicWeatherManager
    {
        /// <summary>
        /// Name of the scene treated as the park; in other scenes the code still searches for a
        /// controller and becomes active if one is found.
        /// </summary>
        private const string GameplayScene = "Altwalder_Kirmes 2";
        /// <summary>
        /// Minimum seconds of unscaled time between controller searches, so the scene-wide object
        /// search does not run every frame.
        /// </summary>
        private const float ControllerSearchInterval = 3f;
        private static readonly System.Random Random = new();
        /// <summary>
        /// Cached controller; it is cleared whenever the active scene changes and refilled by
        /// throttled searches.
        /// </summary>
        private static Il2Cpp.Weather_Controller? controller;
        private static string status = "Initialisiere Wetter";
        private static string lastObservedScene = string.Empty;
        private static bool sceneActive;
        private static float nextControllerSearchAt;
        /// <summary>
        /// Unscaled time of the next automatic change; zero or less means nothing is scheduled.
        /// </summary>
        private static float nextWeatherChangeAt;

        internal static string Status => status;

        internal static string LocationName => sceneActive ? "Altwalder Kirmes" : "Außerhalb des Parks";

        internal static string WeatherDisplayName
        {
            get
            {
                int id = CurrentWeatherId;
                int count = WeatherCount;
                if (id < 0) return "Wetter nicht verfügbar";
                if (count <= 1) return "Unbekannte Wetterlage";
                // Altwalder profiles are ordered from clear to severe.
                float ratio = count <= 1 ? 0f : (float)id / (count - 1);
                if (ratio < 0.18f) return "Sonnig";
                if (ratio < 0.38f) return "Leicht bewölkt";
                if (ratio < 0.58f) return "Bewölkt";
                if (ratio < 0.78f) return "Regen";
                if (ratio < 0.92f) return "Starker Regen";
                return "Gewitter";
            }
        }

        internal static string WeatherIcon
        {
            get
            {
                // Night is local clock time from 21:00 to 05:59; only the sunny and cloudy icons
                // change with it.
                bool night = DateTime.Now.Hour < 6 || DateTime.Now.Hour >= 21;
                string weather = WeatherDisplayName;
                if (weather == "Sonnig") return night ? "☾" : "☀";
                if (weather.Contains("bewölkt", StringComparison.OrdinalIgnoreCase)) return night ? "☾☁" : "☀☁";
                // Gewitter is tested before Regen; "Starker Regen" matches the Regen check and
                // gets the rain icon.
                if (weather.Contains("Gewitter", StringComparison.OrdinalIgnoreCase)) return "☁⚡";
                if (weather.Contains("Regen", StringComparison.OrdinalIgnoreCase)) return "☁☂";
                return "☁";
            }
        }

        /// <summary>
        /// Returns -1 when no controller is available, which WeatherDisplayName shows as
        /// unavailable.
        /// </summary>
        internal static int CurrentWeatherId { get { EnsureControllerReference(); return controller == null ? -1 : controller.c_Weather_ID; } }

        internal static int WeatherCount
        {
            get
            {
                EnsureControllerReference();
                // Reading the native profile list can throw; any failure counts as zero profiles.
                try { return controller?.Weathers?.Count ?? 0; } catch { return 0; }
            }
        }

        /// <summary>
        /// Zero when the scene is not active, automatic weather is off, or no change is scheduled.
        /// </summary>
        internal static float SecondsUntilNextChange => sceneActive && ModSettings.Current.EnableDynamicWeather && nextWeatherChangeAt > 0f ? Math.Max(0f, nextWeatherChangeAt - Time.unscaledTime) : 0f;

        internal static bool RefreshWeatherState()
        {
            EnsureRuntimeSceneState();
            // Searches at once, bypassing the search interval, and marks the scene active if a
            // controller exists in any loaded scene.
            controller = FindController();
            if (controller == null)
            {
                status = sceneActive ? "Wetter-Controller wird gesucht" : "Wetter-Controller nicht verfügbar";
                return false;
            }
            sceneActive = true;
            status = $"Aktualisiert · {WeatherDisplayName}";
            return true;
        }

        internal static void OnSceneLoaded(string sceneName)
        {
            lastObservedScene = sceneName ?? string.Empty;
            // Storing the name in lastObservedScene keeps EnsureRuntimeSceneState from resetting
            // the same scene a second time.
            sceneActive = string.Equals(sceneName, GameplayScene, StringComparison.Ordinal);
            controller = null;
            nextControllerSearchAt = 0f;
            nextWeatherChangeAt = 0f;
            status = sceneActive ? "Wetter-Controller wird gesucht" : "Prüfe Wetter-Controller";
            ModLog.Debug($"[Wetter] Szene geladen: '{lastObservedScene}'. Controller-Suche wird gestartet.");
        }

        internal static void Update()
        {
            // Clears the controller and schedule when the active scene has changed since the last
            // check.
            EnsureRuntimeSceneState();

            // Outside the park scene a controller is still searched for every few seconds; finding
            // one makes the scene active and starts the schedule.
            if (!sceneActive && controller == null)
            {
                if (Time.unscaledTime < nextControllerSearchAt) return;
                nextControllerSearchAt = Time.unscaledTime + ControllerSearchInterval;
                controller = FindController();
                if (controller == null) { status = "Wetter-Controller wird gesucht"; return; }
                sceneActive = true;
                status = $"Bereit · {WeatherCount} Wetterprofile erkannt";
                ScheduleNextChange();
                ModLog.Debug($"[Wetter] Weather_Controller unabhängig vom Szenennamen gefunden. Szene='{lastObservedScene}', Profile={WeatherCount}, ID={CurrentWeatherId}.");
            }

            // In the park scene, the search is retried at the same interval until the controller
            // appears.
            if (controller == null)
            {
                if (Time.unscaledTime < nextControllerSearchAt) return;
                nextControllerSearchAt = Time.unscaledTime + ControllerSearchInterval;
                controller = FindController();
                if (controller == null) { status = "Wetter-Controller noch nicht gefunden"; return; }
                status = $"Bereit · {WeatherCount} Wetterprofile erkannt";
                ScheduleNextChange();
                ModLog.Debug($"[Wetter] Weather_Controller gefunden. Profile: {WeatherCount}, aktuell ID {CurrentWeatherId}.");
            }

            if (!ModSettings.Current.EnableDynamicWeather)
            {
                status = "Automatik ausgeschaltet";
                // Clearing the schedule means that turning automatic weather back on starts a full
                // new interval instead of firing an old, overdue change.
                nextWeatherChangeAt = 0f;
                return;
            }

            // A schedule that was cleared by a scene change or by turning automatic weather off is
            // rebuilt here before the due check.
            if (nextWeatherChangeAt <= 0f) ScheduleNextChange();
            if (Time.unscaledTime >= nextWeatherChangeAt) ChangeWeatherNow();
        }

        internal static void SettingsChanged()
        {
            // Applies new settings at once: turning automatic weather off clears the schedule,
            // while turning it on or changing the interval restarts the countdown from now when a
            // controller is present.
            if (!ModSettings.Current.EnableDynamicWeather)
            {
                nextWeatherChangeAt = 0f;
                status = "Automatik ausgeschaltet";
                return;
            }
            if (sceneActive && controller != null)
            {
                ScheduleNextChange();
                status = "Automatik aktiv";
            }
        }

        internal static bool ChangeWeatherNow()
        {
            EnsureRuntimeSceneState();
            EnsureControllerReference();
            if (controller != null) sceneActive = true;
            if (!sceneActive) { status = "Nur in der Spielszene verfügbar"; return false; }
            if (controller == null) controller = FindController();
            int count = WeatherCount;
            // At least two profiles are needed, because SelectNextWeather always picks a profile
            // other than the current one.
            if (controller == null || count <= 1)
            {
                status = count <= 1 ? "Zu wenige Wetterprofile erkannt" : "Wetter-Controller nicht gefunden";
                return false;
            }

            // Clamps the controller's id into the profile range: with 6 profiles an id of 9
            // becomes 5, and a negative id becomes 0.
            int current = Math.Max(0, Math.Min(count - 1, controller.c_Weather_ID));
            int next = SelectNextWeather(current, count, ModSettings.Current.UseRealisticWeatherTransitions);
            try
            {
                if (!TryInvokeWeatherChange(controller, next, out string usedMethod))
                {
                    status = "Keine kompatible Wetter-Methode gefunden";
                    // Failures also reschedule, so a failing change is retried after the next
                    // interval rather than on every frame.
                    ScheduleNextChange();
                    return false;
                }

                // The id may not update at once, so this case only reports a requested change; the
                // HUD message, announcement and reschedule below run either way.
                if (controller.c_Weather_ID != next)
                {
                    status = $"Wetterwechsel angefordert: ID {current} → {next}";
                    ModLog.Debug($"[Wetter] {usedMethod}(Int32) wurde aufgerufen; c_Weather_ID ist aktuell noch {controller.c_Weather_ID}. Der Spiel-Controller kann den Wechsel asynchron übernehmen.");
                }
                else
                {
                    status = $"Wetter gewechselt: ID {current} → {next}";
                }

                ModLog.Debug($"[Wetter] Automatischer Wechsel über {usedMethod}(Int32): {current} -> {next} von {count} Profilen.");
                // Profile numbers are shown one-based; for example, id 0 appears as 1/count.
                UI.Hud.ShowMessage($"Wetter geändert · Profil {next + 1}/{count}", 3f);
                ParkAnnouncementManager.OnWeatherChanged(current, next, count);
                ScheduleNextChange();
                return true;
            }
            catch (Exception ex)
            {
                status = "Wetterwechsel fehlgeschlagen";
                ModLog.Warning($"[Wetter] Wechsel fehlgeschlagen: {ex.GetBaseException().Message}");
                ScheduleNextChange();
                return false;
            }
        }

        private static bool TryInvokeWeatherChange(Il2Cpp.Weather_Controller target, int weatherId, out string methodName)
        {
            methodName = null;
            if (target == null) return false;

            Type controllerType = target.GetType();
            System.Reflection.MethodInfo[] methods;
            try
            {
                // DeclaredOnly limits the list to methods declared on the controller type itself,
                // whether public or not.
                methods = controllerType.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
            }
            catch (Exception ex)
            {
                ModLog.Warning($"[Wetter] Methodenliste von Weather_Controller konnte nicht gelesen werden: {ex.Message}");
                return false;
            }

            // Known obfuscated names of the weather-change method, tried in order.
            string[] preferredNames = { "kqn", "jol", "lch", "kqo", "bwm", "dxs" };
            // Each listed name is tried in this fixed order. The first one that exists with a
            // void(int) signature and invokes without throwing is used; a candidate that throws is
            // logged and skipped.
            foreach (string preferredName in preferredNames)
            {
                System.Reflection.MethodInfo preferred = FindIntWeatherMethod(methods, preferredName);
                if (preferred == null) continue;
                try
                {
                    preferred.Invoke(target, new object[] { weatherId });
                    methodName = preferred.Name;
                    return true;
                }
                catch (System.Reflection.TargetInvocationException ex)
                {
                    // Reflection wraps the called method's exception, so the inner message is
                    // logged when there is one.
                    string message = ex.InnerException?.Message ?? ex.Message;
                    ModLog.Debug($"[Wetter] {preferred.Name}(Int32) konnte nicht verwendet werden: {message}");
                }
                catch (Exception ex)
                {
                    ModLog.Debug($"[Wetter] {preferred.Name}(Int32) konnte nicht verwendet werden: {ex.Message}");
                }
            }

            // When no listed name works, every void(int) method on the type is named in the
            // warning, so the log shows which candidates the type does have.
            string availableIntMethods = "";
            foreach (System.Reflection.MethodInfo method in methods)
            {
                if (!IsSingleIntVoidMethod(method)) continue;
                if (availableIntMethods.Length > 0) availableIntMethods += ", ";
                availableIntMethods += method.Name;
            }

            ModLog.Warning($"[Wetter] Keine bekannte Wetter-Methode gefunden. Verfügbare void(Int32)-Methoden: {(string.IsNullOrEmpty(availableIntMethods) ? "keine" : availableIntMethods)}");
            return false;
        }

        private static System.Reflection.MethodInfo FindIntWeatherMethod(System.Reflection.MethodInfo[] methods, string name)
        {
            foreach (System.Reflection.MethodInfo method in methods)
            {
                if (string.Equals(method.Name, name, StringComparison.Ordinal) && IsSingleIntVoidMethod(method)) return method;
            }
            return null;
        }

        private static bool IsSingleIntVoidMethod(System.Reflection.MethodInfo method)
        {
            if (method == null || method.ReturnType != typeof(void)) return false;
            System.Reflection.ParameterInfo[] parameters = method.GetParameters();
            return parameters.Length == 1 && parameters[0].ParameterType == typeof(int);
        }

        private static void EnsureRuntimeSceneState()
        {
            try
            {
                string activeSceneName = SceneManager.GetActiveScene().name ?? string.Empty;
                if (string.Equals(activeSceneName, lastObservedScene, StringComparison.Ordinal)) return;
                // Any change of the active scene name resets the controller, search timer and
                // schedule together, so a controller from the previous scene is not kept.
                lastObservedScene = activeSceneName;
                controller = null;
                nextControllerSearchAt = 0f;
                nextWeatherChangeAt = 0f;
                sceneActive = string.Equals(activeSceneName, GameplayScene, StringComparison.Ordinal);
                status = sceneActive ? "Wetter-Controller wird gesucht" : "Prüfe Wetter-Controller";
                ModLog.Debug($"[Wetter] Aktive Szene erkannt: '{activeSceneName}'.");
            }
            catch (Exception ex)
            {
                // Errors in the scene lookup are logged at debug level and leave the state
                // unchanged.
                ModLog.Debug($"[Wetter] Aktive Szene konnte nicht geprüft werden: {ex.Message}");
            }
        }

        private static void EnsureControllerReference()
        {
            EnsureRuntimeSceneState();
            // Shares the search throttle with Update, so callers such as the display properties
            // trigger at most one search per interval.
            if (controller != null || Time.unscaledTime < nextControllerSearchAt) return;
            nextControllerSearchAt = Time.unscaledTime + ControllerSearchInterval;
            controller = FindController();
            if (controller == null) return;
            sceneActive = true;
            int profileCount = SafeWeatherCount();
            status = profileCount > 1 ? $"Bereit · {profileCount} Wetterprofile erkannt" : "Weather_Controller gefunden · warte auf Wetterprofile";
            // Schedules a change only when automatic weather is on, more than one profile exists
            // and nothing is scheduled yet.
            if (ModSettings.Current.EnableDynamicWeather && profileCount > 1 && nextWeatherChangeAt <= 0f) ScheduleNextChange();
            ModLog.Debug($"[Wetter] Controller durch Selbstheilung gefunden. Szene='{lastObservedScene}', Profile={profileCount}, ID={controller.c_Weather_ID}.");
        }

        private static int SafeWeatherCount()
        {
            try { return controller?.Weathers?.Count ?? 0; } catch { return 0; }
        }

        private static int SelectNextWeather(int current, int count, bool realistic)
        {
            if (!realistic)
            {
                int randomValue;
                // Random mode draws uniformly and draws again while the result equals the current
                // profile; the count > 1 condition keeps the loop from spinning when there is a
                // single profile.
                do randomValue = Random.Next(0, count); while (randomValue == current && count > 1);
                return randomValue;
            }

            // Avoid abrupt jumps across the complete profile range when possible.
            if (current <= 0) return 1;
            if (current >= count - 1) return count - 2;
            // Inside the range, rolls 0–44 step down, 45–89 step up and 90–99 pick any other
            // profile; for example, with 5 profiles and current 2, a roll of 60 gives 3.
            int roll = Random.Next(0, 100);
            if (roll < 45) return current - 1;
            if (roll < 90) return current + 1;
            int randomNeighbor;
            do randomNeighbor = Random.Next(0, count); while (randomNeighbor == current);
            return randomNeighbor;
        }

        private static void ScheduleNextChange()
        {
            int minutes = NormalizeInterval(ModSettings.Current.DynamicWeatherIntervalMinutes);
            // Uses unscaled time so the game's time scale does not stretch the interval; 10
            // minutes gives 600 seconds.
            nextWeatherChangeAt = Time.unscaledTime + minutes * 60f;
        }

        /// <summary>
        /// Only 5, 10, 15 or 30 are accepted; any other value, such as 20 or 0, falls back to 10.
        /// </summary>
        private static int NormalizeInterval(int minutes) => minutes is 5 or 10 or 15 or 30 ? minutes : 10;

        private static Il2Cpp.Weather_Controller? FindController()
        {
            try
            {
                // IL2CPP may expose destroyed native wrappers when searching all types. Filter
                // through Unity's type-safe lifecycle checks and prefer the currently loaded
                // game scene instead of accepting an arbitrary hidden/null controller.
                Il2Cpp.Weather_Controller?[] controllers = Resources.FindObjectsOfTypeAll<Il2Cpp.Weather_Controller>();
                if (controllers == null || controllers.Length == 0) return null;

                Scene activeScene = SceneManager.GetActiveScene();
                foreach (Il2Cpp.Weather_Controller? candidate in controllers)
                {
                    // The first pass accepts only a controller whose object sits in the active
                    // scene, and that scene must also be valid and loaded.
                    if (candidate == null || candidate.gameObject == null) continue;
                    Scene candidateScene = candidate.gameObject.scene;
                    if (candidateScene.IsValid() && candidateScene.isLoaded && candidateScene == activeScene)
                        return candidate;
                }

                // The second pass falls back to a controller in any other valid, loaded scene.
                foreach (Il2Cpp.Weather_Controller? candidate in controllers)
                {
                    if (candidate == null || candidate.gameObject == null) continue;
                    Scene candidateScene = candidate.gameObject.scene;
                    if (candidateScene.IsValid() && candidateScene.isLoaded)
                        return candidate;
                }

                return null;
            }
            catch (Exception ex)
            {
                // Search errors are logged and treated as no controller found.
                ModLog.Warning($"[Wetter] Controller-Suche fehlgeschlagen: {ex.Message}");
                return null;
            }
        }
    }
}
