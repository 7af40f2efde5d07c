/*
 * Finds each configured fairground ride under the ride hierarchy of one scene, records the
 * original state of its lights, audio sources, particle systems, emissive materials, animators and
 * selected behaviours, and switches them off while RideInspectionManager reports the ride as
 * closed. OnSceneLoaded resets the caches and arms a scan that runs three seconds later. Update
 * then reapplies the closed or open state to every cached ride at most once per RefreshInterval.
 * Apply changes components only when a ride's state flips, restoring the recorded values on
 * reopening, while EnforceShutdown keeps forcing a closed ride off on each refresh. All state
 * lives in static fields shared by these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Il2CppInterop.Runtime;

namespace JalsaVel.Core
{
    internal static class RideVisualShutdownManager
    {
        private const string Prefix = "[RideVisualShutdown]";
        /// <summary>
        /// Compared ordinally and case-sensitively in OnSceneLoaded; only this scene activates the
        /// manager.
        /// </summary>
        private const string TargetScene = "Altwalder_Kirmes 2";
        /// <summary>
        /// Seconds of unscaled time between refreshes, so a timeScale of zero does not stop them.
        /// </summary>
        private const float RefreshInterval = 0.75f;

        /// <summary>
        /// Links the ride name passed to RideInspectionManager.IsClosed and IsShutdown with the
        /// names its root transform may have; a match on any one of RootNames is enough.
        /// </summary>
        private sealed class RideDefinition
        {
            internal string RideName = string.Empty;
            internal string[] RootNames = Array.Empty<string>();
        }

        /// <summary>
        /// Pairs a component with the state it had when the cache was built, so reopening restores
        /// that state rather than forcing the component on; for particle systems Enabled holds
        /// isPlaying.
        /// </summary>
        private sealed class ComponentState<T> where T : UnityEngine.Object
        {
            internal T Component = null!;
            internal bool Enabled;
        }

        /// <summary>
        /// Everything tracked for one ride; ShutdownApplied is the state Apply last switched to,
        /// and Apply compares against it to choose between a full switch and re-enforcement.
        /// </summary>
        private sealed class RideCache
        {
            internal string RideName = string.Empty;
            internal Transform? Root;
            internal bool ShutdownApplied;
            internal readonly List<ComponentState<Light>> Lights = new();
            internal readonly List<ComponentState<AudioSource>> Audio = new();
            internal readonly List<ComponentState<ParticleSystem>> Particles = new();
            internal readonly List<MaterialEmissionState> GlowMaterials = new();
            internal readonly List<ComponentState<Animator>> Animators = new();
            internal readonly List<ComponentState<Behaviour>> AutoBehaviours = new();
            internal readonly List<ComponentState<Behaviour>> RideLogicBehaviours = new();
        }

        /// <summary>
        /// Emission colour and _EMISSION keyword as they were at scan time, written back by
        /// SetEmission when the ride reopens.
        /// </summary>
        private sealed class MaterialEmissionState
        {
            internal Material Material = null!;
            internal Color EmissionColor;
            internal bool HadEmissionKeyword;
        }

        private static readonly RideDefinition[] Definitions =
        {
            new() { RideName = "Break Dance", RootNames = new[] { "Breakdance" } },
            new() { RideName = "Explosion", RootNames = new[] { "_SkyShot_" } },
            new() { RideName = "StarLight", RootNames = new[] { "_StarLight_" } },
            new() { RideName = "Rotator", RootNames = new[] { "_SpaceTrainer_" } },
            new() { RideName = "Turaka", RootNames = new[] { "FabbrieBoosterMaxxx" } },
            new() { RideName = "Pinball", RootNames = new[] { "Flipper" } },
            new() { RideName = "FunHouse", RootNames = new[] { "Fun_House v1.1", "Crazy_Manege" } },
            new() { RideName = "Riesenrad", RootNames = new[] { "Riesenrad" } },
            new() { RideName = "Bühne", RootNames = new[] { "Stage" } }
        };

        /// <summary>
        /// Keyed by RideName case-insensitively, so IsShutdown("break dance") finds the "Break
        /// Dance" cache.
        /// </summary>
        private static readonly Dictionary<string, RideCache> Caches = new(StringComparer.OrdinalIgnoreCase);
        private static bool sceneActive;
        private static float nextRefresh;
        /// <summary>
        /// Time of the pending delayed scan; zero means no scan is armed.
        /// </summary>
        private static float nextScan;

        internal static void Initialize()
        {
            ModLog.Debug($"{Prefix} bereit: Licht, Audio, Partikel, Leuchtflächen und Automatik werden pro Fahrgeschäft separat gesperrt.");
        }

        internal static void OnSceneLoaded(string sceneName)
        {
            // Restore before clearing, because the old caches are the only record of the original
            // states; clearing first would leave those components switched off.
            RestoreAll();
            Caches.Clear();
            sceneActive = string.Equals(sceneName, TargetScene, StringComparison.Ordinal);
            nextRefresh = 0f;
            // Outside the target scene the scan stays disarmed and Update returns early.
            nextScan = sceneActive ? Time.unscaledTime + 3f : 0f;
        }

        internal static void Update()
        {
            if (!sceneActive)
            {
                return;
            }

            // The scan armed in OnSceneLoaded runs once its delay has passed.
            if (nextScan > 0f && Time.unscaledTime >= nextScan)
            {
                // Disarmed before scanning so the scan runs once per load; a ride not found at
                // that point is only picked up again through RefreshNow.
                nextScan = 0f;
                ScanMissingRides();
            }

            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }
            // Example: a refresh at 10.0 s schedules the next one for 10.75 s.
            nextRefresh = Time.unscaledTime + RefreshInterval;

            // A ride closed by the safety inspection is shut down; reopening restores it.
            foreach (RideCache cache in Caches.Values)
            {
                Apply(cache, RideInspectionManager.IsClosed(cache.RideName));
            }
        }

        internal static void RefreshNow()
        {
            // Reset even outside the target scene, and before Update, so the throttle in Update
            // passes at once.
            nextRefresh = 0f;
            if (!sceneActive)
            {
                return;
            }

            // Scanning first means rides found now are applied in the same Update call.
            ScanMissingRides();
            Update();
        }

        internal static bool IsShutdown(string rideName)
        {
            // False for blank names, unknown rides and rides whose cache is currently open.
            return !string.IsNullOrWhiteSpace(rideName)
                && Caches.TryGetValue(rideName, out RideCache cache)
                && cache.ShutdownApplied;
        }

        internal static void Shutdown()
        {
            // Original states are restored before the caches that hold them are dropped.
            RestoreAll();
            Caches.Clear();
        }

        private static void ScanMissingRides()
        {
            // FindObjectsOfTypeAll also returns inactive and non-scene transforms; IsRideRoot
            // filters out those outside a valid scene.
            Transform[] allTransforms = Resources.FindObjectsOfTypeAll<Transform>();

            foreach (RideDefinition definition in Definitions)
            {
                // Unity's overloaded null check treats a destroyed root as null, so such a ride is
                // scanned again and its cache replaced.
                if (Caches.TryGetValue(definition.RideName, out RideCache? existing)
                    && existing.Root != null)
                {
                    continue;
                }

                // Takes the first match; if several transforms match, which one wins depends on
                // the order FindObjectsOfTypeAll returns them.
                Transform? root = allTransforms.FirstOrDefault(
                    t => IsRideRoot(t, definition));

                if (root == null)
                {
                    continue;
                }

                RideCache cache = BuildCache(definition.RideName, root);
                Caches[definition.RideName] = cache;
                ModLog.Debug($"{Prefix} {definition.RideName} erkannt: " +
                    $"Light={cache.Lights.Count}, Audio={cache.Audio.Count}, " +
                    $"Partikel={cache.Particles.Count}, Leucht-Materialien={cache.GlowMaterials.Count}, " +
                    $"Animator={cache.Animators.Count}, Automatik={cache.AutoBehaviours.Count}, " +
                    $"Fahrlogik={cache.RideLogicBehaviours.Count} | {GetPath(root)}");
            }
        }

        private static bool IsRideRoot(Transform transform, RideDefinition definition)
        {
            // Rejects destroyed objects and transforms whose scene is invalid, such as prefab
            // assets.
            if (transform == null
                || transform.gameObject == null
                || !transform.gameObject.scene.IsValid())
            {
                return false;
            }

            bool nameMatches = definition.RootNames.Any(
                x => string.Equals(transform.name, x, StringComparison.OrdinalIgnoreCase));

            // The path begins at the topmost ancestor, so the root must sit anywhere below a
            // top-level ---Ride--- object: ---Ride---/Breakdance and ---Ride---/Group/Breakdance
            // match, Props/Breakdance does not.
            return nameMatches && GetPath(transform).StartsWith(
                "---Ride---/",
                StringComparison.OrdinalIgnoreCase);
        }

        private static RideCache BuildCache(string rideName, Transform root)
        {
            RideCache cache = new RideCache
            {
                RideName = rideName,
                Root = root
            };

            // Passing true includes inactive children, so components that are off at scan time are
            // recorded as off and stay off after a restore.
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                if (light == null) continue;
                cache.Lights.Add(new ComponentState<Light>
                {
                    Component = light,
                    Enabled = light.enabled
                });
            }

            foreach (AudioSource audio in root.GetComponentsInChildren<AudioSource>(true))
            {
                if (audio == null) continue;
                cache.Audio.Add(new ComponentState<AudioSource>
                {
                    Component = audio,
                    Enabled = audio.enabled
                });
            }

            // For particles the recorded flag is whether the system was playing; reopening calls
            // Play only on those.
            foreach (ParticleSystem particle in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particle == null) continue;
                cache.Particles.Add(new ComponentState<ParticleSystem>
                {
                    Component = particle,
                    Enabled = particle.isPlaying
                });
            }

            // Only renderers whose full path contains a glow token are considered, and of their
            // materials only those with an _EmissionColor property are kept.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !LooksLikeGlowObject(renderer.transform))
                {
                    continue;
                }

                Material[] materials;
                try
                {
                    // Renderer.materials returns per-renderer material instances, so emission
                    // changes affect this renderer only; a renderer that throws here is skipped.
                    materials = renderer.materials;
                }
                catch
                {
                    continue;
                }

                foreach (Material material in materials)
                {
                    if (material == null || !material.HasProperty("_EmissionColor"))
                    {
                        continue;
                    }

                    cache.GlowMaterials.Add(new MaterialEmissionState
                    {
                        Material = material,
                        EmissionColor = material.GetColor("_EmissionColor"),
                        HadEmissionKeyword = material.IsKeywordEnabled("_EMISSION")
                    });
                }
            }

            foreach (Animator animator in root.GetComponentsInChildren<Animator>(true))
            {
                // Animators on protected paths stay untouched; this check looks at the path only,
                // while behaviours also check their type name.
                if (animator == null || IsProtectedPath(animator.transform))
                {
                    continue;
                }
                cache.Animators.Add(new ComponentState<Animator>
                {
                    Component = animator,
                    Enabled = animator.enabled
                });
            }

            foreach (Behaviour behaviour in root.GetComponentsInChildren<Behaviour>(true))
            {
                // Light, AudioSource and Animator derive from Behaviour and already have their own
                // lists, so they are excluded to avoid tracking them twice.
                if (behaviour == null
                    || behaviour is Light
                    || behaviour is AudioSource
                    || behaviour is Animator
                    || IsProtectedBehaviour(behaviour))
                {
                    continue;
                }

                ComponentState<Behaviour> state = new ComponentState<Behaviour>
                {
                    Component = behaviour,
                    Enabled = behaviour.enabled
                };

                // Automation is tested first, so a type named AutoStartController, which contains
                // both autostart and start, goes to AutoBehaviours; a behaviour matching neither
                // list is not tracked at all.
                if (LooksLikeAutomation(behaviour))
                {
                    cache.AutoBehaviours.Add(state);
                }
                else if (LooksLikeRideLogic(behaviour))
                {
                    cache.RideLogicBehaviours.Add(state);
                }
            }

            return cache;
        }

        private static void Apply(RideCache cache, bool shutdown)
        {
            // No state change: an open ride is left alone, while a closed one is forced off again
            // on every refresh, overriding anything that switched its components back on.
            if (cache.ShutdownApplied == shutdown)
            {
                if (shutdown)
                {
                    EnforceShutdown(cache);
                }
                return;
            }

            foreach (ComponentState<Light> state in cache.Lights)
            {
                // Reopening writes back the recorded state: a light that was off at scan time
                // stays off, since !false && false is false.
                SetEnabled(state.Component, !shutdown && state.Enabled);
            }

            foreach (ComponentState<AudioSource> state in cache.Audio)
            {
                if (state.Component != null)
                {
                    // Stopping before disabling silences a clip that is playing; reopening only
                    // re-enables the source and does not call Play.
                    if (shutdown)
                    {
                        state.Component.Stop();
                    }
                    state.Component.enabled = !shutdown && state.Enabled;
                }
            }

            foreach (ComponentState<ParticleSystem> state in cache.Particles)
            {
                if (state.Component == null)
                {
                    continue;
                }

                if (shutdown)
                {
                    // Passing true also stops child systems, and StopEmittingAndClear removes
                    // particles already alive, so effects vanish at once.
                    state.Component.Stop(
                        true,
                        ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                else if (state.Enabled)
                {
                    state.Component.Play(true);
                }
            }

            foreach (MaterialEmissionState state in cache.GlowMaterials)
            {
                SetEmission(state, shutdown);
            }

            foreach (ComponentState<Animator> state in cache.Animators)
            {
                SetEnabled(state.Component, !shutdown && state.Enabled);
            }

            foreach (ComponentState<Behaviour> state in cache.AutoBehaviours)
            {
                SetEnabled(state.Component, !shutdown && state.Enabled);
            }

            foreach (ComponentState<Behaviour> state in cache.RideLogicBehaviours)
            {
                SetEnabled(state.Component, !shutdown && state.Enabled);
            }

            // Set after all components are switched, so the next refresh takes the shortcut at the
            // top.
            cache.ShutdownApplied = shutdown;
            ModLog.Debug($"{Prefix} {cache.RideName}: {(shutdown ? "STILLGELEGT – Licht/Audio/Effekte/Automatik AUS" : "wieder freigegeben – ursprüngliche Zustände wiederhergestellt")}");
        }

        /// <summary>
        /// Unlike Apply, ignores the recorded states and switches everything off unconditionally;
        /// runs on every refresh while the ride stays closed.
        /// </summary>
        private static void EnforceShutdown(RideCache cache)
        {
            foreach (ComponentState<Light> state in cache.Lights)
            {
                SetEnabled(state.Component, false);
            }
            foreach (ComponentState<AudioSource> state in cache.Audio)
            {
                if (state.Component != null)
                {
                    state.Component.Stop();
                    state.Component.enabled = false;
                }
            }
            foreach (ComponentState<ParticleSystem> state in cache.Particles)
            {
                if (state.Component != null)
                {
                    state.Component.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
            foreach (MaterialEmissionState state in cache.GlowMaterials)
            {
                SetEmission(state, true);
            }
            foreach (ComponentState<Animator> state in cache.Animators)
            {
                SetEnabled(state.Component, false);
            }
            foreach (ComponentState<Behaviour> state in cache.AutoBehaviours)
            {
                SetEnabled(state.Component, false);
            }
            foreach (ComponentState<Behaviour> state in cache.RideLogicBehaviours)
            {
                SetEnabled(state.Component, false);
            }
        }

        private static void SetEmission(MaterialEmissionState state, bool shutdown)
        {
            // Also returns for materials destroyed since the scan, through Unity's null check.
            if (state?.Material == null)
            {
                return;
            }

            try
            {
                if (shutdown)
                {
                    state.Material.SetColor("_EmissionColor", Color.black);
                    state.Material.DisableKeyword("_EMISSION");
                }
                else
                {
                    // The keyword is restored from HadEmissionKeyword rather than always enabled,
                    // so a material that had emission off at scan time keeps it off.
                    state.Material.SetColor("_EmissionColor", state.EmissionColor);
                    if (state.HadEmissionKeyword)
                    {
                        state.Material.EnableKeyword("_EMISSION");
                    }
                    else
                    {
                        state.Material.DisableKeyword("_EMISSION");
                    }
                }
            }
            catch
            {
                // Materialreferenzen können beim Szenenwechsel verschwinden.
            }
        }

        private static void RestoreAll()
        {
            foreach (RideCache cache in Caches.Values)
            {
                // Only closed caches need restoring; open ones already hold their original states.
                if (cache != null && cache.ShutdownApplied)
                {
                    Apply(cache, false);
                }
            }
        }

        private static bool LooksLikeGlowObject(Transform transform)
        {
            string path = GetPath(transform).ToLowerInvariant();
            string[] tokens =
            {
                "light", "licht", "lamp", "led", "neon", "glow",
                "bulb", "leucht", "spot", "strobe", "flash", "scheinwerfer"
            };
            // Substring test on the lowercased full path, so a token in any ancestor counts: every
            // renderer below a group named Lights matches through light.
            return tokens.Any(path.Contains);
        }

        private static bool LooksLikeAutomation(Behaviour behaviour)
        {
            string typeName = behaviour.GetType().Name.ToLowerInvariant();
            string path = GetPath(behaviour.transform).ToLowerInvariant();
            // Type name and path are joined into one string so that a token may match either.
            string haystack = typeName + " " + path;

            string[] tokens =
            {
                "ride_ai", "rideai", "automatic", "automatik",
                "autostart", "auto_start", "npc", "peep", "visitor", "besucher",
                "ride_job", "ridejob", "seating", "queue",
                "boarding", "guest"
            };
            return tokens.Any(haystack.Contains);
        }

        private static bool LooksLikeRideLogic(Behaviour behaviour)
        {
            string typeName = behaviour.GetType().Name.ToLowerInvariant();
            string path = GetPath(behaviour.transform).ToLowerInvariant();
            string haystack = typeName + " " + path;

            string[] tokens =
            {
                "ride_controller", "ridecontroller", "ride_control", "ridecontrol",
                "motor", "drive", "movement", "moving", "rotation", "rotate",
                "start", "cycle", "sequence", "platform", "gondel", "gondola",
                "arm_controller", "main_controller", "fahr"
            };
            return tokens.Any(haystack.Contains);
        }

        private static bool IsProtectedPath(Transform transform)
        {
            // Uses the same tokens as IsProtectedBehaviour but checks only the path.
            string path = GetPath(transform).ToLowerInvariant();
            string[] tokens =
            {
                "monitor", "rights", "login", "seat_pos", "chair_operator",
                "poi", "geldkassette", "canvas", "button", "eventsystem",
                "tooltip", "ui_", "text"
            };
            return tokens.Any(path.Contains);
        }

        private static bool IsProtectedBehaviour(Behaviour behaviour)
        {
            // Includes the type name, so a behaviour whose class name contains a token such as
            // button is protected even on an unremarkable path.
            string typeName = behaviour.GetType().Name.ToLowerInvariant();
            string path = GetPath(behaviour.transform).ToLowerInvariant();
            string haystack = typeName + " " + path;

            string[] tokens =
            {
                "monitor", "rights", "login", "seat_pos", "chair_operator",
                "poi", "geldkassette", "canvas", "button", "eventsystem",
                "tooltip", "ui_", "text"
            };
            return tokens.Any(haystack.Contains);
        }

        private static void SetEnabled(Behaviour component, bool enabled)
        {
            if (component != null)
            {
                component.enabled = enabled;
            }
        }

        private static void SetEnabled(Renderer component, bool enabled)
        {
            if (component != null)
            {
                component.enabled = enabled;
            }
        }

        /// <summary>
        /// Builds the slash-separated path from the topmost ancestor down, e.g.
        /// ---Ride---/Breakdance/Lamp; a null transform yields &lt;null&gt;.
        /// </summary>
        private static string GetPath(Transform transform)
        {
            if (transform == null)
            {
                return "<null>";
            }

            List<string> path = new List<string>();
            for (Transform current = transform; current != null; current = current.parent)
            {
                path.Add(current.name);
            }
            path.Reverse();
            return string.Join("/", path);
        }
    }
}
