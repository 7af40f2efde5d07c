/*
 * Runs a caravan interior that the player enters without a scene change. When the local player
 * stands within reach of the placed caravan and presses E, an invisible collision shell is placed
 * 65 m above that spot, the loaded caravan model is shown there and the player is teleported in.
 * While inside, Update polices the player's position and handles ESC and E, and DrawGui paints an
 * IMGUI overlay whose pages call into the living, progression and menu managers. Leaving teleports
 * the player back beside the stored pose and hides the shell and model again. All state is static
 * and shared, and a scene load resets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using JalsaVel.Patches;
using JalsaVel.UI;

namespace JalsaVel.Core
{
    internal static class CaravanHomeManager
    {
        /// <summary>
        /// Tag put in front of log lines so this manager's output can be picked out of the shared
        /// log.
        /// </summary>
        private const string Prefix = "[MeinWohnwagenV2]";
        private const string MainMenuSceneName = "Main_Menu_Scene";
        /// <summary>
        /// Largest distance in metres, as reported by
        /// PersonalCaravanManager.TryGetInteractionTarget, at which the enter prompt shows and E
        /// enters. A distance of 3.2 counts; 3.21 does not.
        /// </summary>
        private const float EnterDistance = 3.2f;

        /// <summary>
        /// True from a completed EnterFromWorld until Leave or a scene load. It decides whether
        /// Update polices the interior or scans for the world caravan, and both IsActive and
        /// IsSessionActive report it.
        /// </summary>
        private static bool active;
        private static string status = "Bereit.";
        /// <summary>
        /// Recomputed every frame by UpdateWorldCaravanInteraction while outside. DrawGui only
        /// shows the world prompt while this is set and the player is not inside.
        /// </summary>
        private static bool nearWorldCaravan;
        private static string nearWorldCaravanName = "";
        private static float nearWorldCaravanDistance;

        /// <summary>
        /// Parent of the invisible collision shell and the interior lights. EnsureInterior creates
        /// it once and moves it on each entry; Leave hides it, and a scene load destroys it.
        /// </summary>
        private static GameObject interiorRoot;
        private static string interiorScene = "";
        /// <summary>
        /// World position of the interior's local origin: the return position lifted by 65 m, so
        /// the shell and model sit out of sight above the spot the player entered from.
        /// </summary>
        private static Vector3 interiorOrigin;
        /// <summary>
        /// Pose captured at the moment E was pressed outside. Leave uses it to put the player back,
        /// but only while hasReturnPose is true.
        /// </summary>
        private static Vector3 returnWorldPosition;
        private static Quaternion returnWorldRotation = Quaternion.identity;
        private static bool hasReturnPose;
        /// <summary>
        /// Where MaintainInteriorSafety puts the player back when they leave the allowed box. It is
        /// set from the loader's spawn offset on each entry.
        /// </summary>
        private static Vector3 interiorPlayerSpawn;
        private static Quaternion interiorPlayerRotation = Quaternion.identity;
        /// <summary>
        /// Unscaled-time threshold before which the next bounds check is skipped, so the check runs
        /// at most every 0.35 s.
        /// </summary>
        private static float nextInteriorSafetyCheck;
        /// <summary>
        /// Status line shown under the menu title. Each page change and action overwrites it.
        /// </summary>
        private static string interiorAction = "E öffnet die Wohnwagen-Funktionen.";
        private static bool interiorMenuOpen;
        /// <summary>
        /// Menu page. Zero shows the main grid, and 2 to 6 pick the fridge, bed, PC, calendar and
        /// trophy pages. Any other value also draws the main grid.
        /// </summary>
        private static int interiorPage;
        /// <summary>
        /// Exactly the behaviours this manager turned off when the menu opened.
        /// RestoreInteriorPlayerInput re-enables those and nothing that was already off.
        /// </summary>
        private static readonly List<Behaviour> pausedInteriorInputBehaviours = new List<Behaviour>();
        /// <summary>
        /// Frame number of the last accepted manual click. ManualClicked uses it to accept at most
        /// one click per frame.
        /// </summary>
        private static int lastInteriorClickFrame = -1;
        /// <summary>
        /// Lights start off on every entry, and only the menu's light button changes this.
        /// </summary>
        private static bool interiorLightsOn = false;

        /// <summary>
        /// Shared materials built once by EnsureInteriorMaterials. They stay null if no fallback
        /// shader is found.
        /// </summary>
        private static Material wallMaterial;
        private static Material floorMaterial;
        private static Material darkMaterial;
        private static Material furnitureMaterial;

        internal static bool IsActive { get { return active; } }
        internal static bool IsSessionActive { get { return active; } }
        internal static bool IsInteriorMenuOpen { get { return interiorMenuOpen; } }
        internal static string Status { get { return status; } }

        /// <summary>
        /// Called with the newly loaded scene. It closes the menu first so the cursor and paused
        /// input are handed back. It then clears the session and the return pose, so coordinates
        /// from the previous map are not reused. Finally it hides the model and destroys the shell,
        /// so the next entry rebuilds the shell in the current scene.
        /// </summary>
        internal static void OnSceneLoaded(int buildIndex, string sceneName)
        {
            // Never auto-enter or carry the caravan interior across map scenes.
            if (interiorMenuOpen) CloseInteriorMenu();
            active = false;
            nearWorldCaravan = false;
            hasReturnPose = false;
            CaravanRuntimeLoader.Hide();
            if (interiorRoot != null)
            {
                try { UnityEngine.Object.Destroy(interiorRoot); } catch { }
                interiorRoot = null;
            }
            interiorScene = sceneName ?? "";
            status = "Bereit.";
        }

        /// <summary>
        /// Per-frame entry point. Inside the caravan it runs the throttled bounds check and the
        /// keys, then returns, so the world proximity scan never runs while inside. Outside it only
        /// does the scan. Without a keyboard, the inside branch does nothing beyond the bounds
        /// check.
        /// </summary>
        internal static void Update()
        {
            if (active)
            {
                MaintainInteriorSafety();
                var keyboard = Keyboard.current;
                if (keyboard == null) return;
                // ESC works in two stages: with the menu open it only closes the menu, and a
                // second ESC leaves the caravan. The return keeps the same frame from also
                // reaching the E handling below.
                if (keyboard.escapeKey.wasPressedThisFrame)
                {
                    if (interiorMenuOpen) CloseInteriorMenu();
                    else Leave();
                    return;
                }
                // Digit keys only act while the menu is open, and ExecuteInteriorAction further
                // limits them to the main page. E toggles the menu, closing it when open and
                // opening it otherwise. The else-if chain handles one key per frame.
                if (interiorMenuOpen)
                {
                    if (keyboard.digit1Key.wasPressedThisFrame) ExecuteInteriorAction(1);
                    else if (keyboard.digit2Key.wasPressedThisFrame) ExecuteInteriorAction(2);
                    else if (keyboard.digit3Key.wasPressedThisFrame) ExecuteInteriorAction(3);
                    else if (keyboard.digit4Key.wasPressedThisFrame) ExecuteInteriorAction(4);
                    else if (keyboard.eKey.wasPressedThisFrame) CloseInteriorMenu();
                }
                else if (keyboard.eKey.wasPressedThisFrame) OpenInteriorMenu();
                return;
            }

            UpdateWorldCaravanInteraction();
        }

        /// <summary>
        /// Keeps the player inside by comparing their offset from interiorOrigin against a box
        /// slightly inside the invisible walls: x within ±5.85 (the side walls' inner faces are at
        /// ±5.99), z within ±1.55 and y from -0.65 to 3.6. Example: a local offset of (6.0, 1.0, 0)
        /// fails the x test, so a warning is logged and the player is teleported back to the spawn.
        /// </summary>
        private static void MaintainInteriorSafety()
        {
            if (Time.unscaledTime < nextInteriorSafetyCheck) return;
            // The next check is scheduled before the null tests, which keeps the 0.35 s rhythm
            // even while the player or shell is missing.
            nextInteriorSafetyCheck = Time.unscaledTime + 0.35f;
            var player = RidePayPatch.LocalPlayer;
            // Only the patched local player is checked here. There is no camera fallback, so
            // without that player nothing is reset.
            if (player == null || interiorRoot == null) return;
            Vector3 local = player.position - interiorOrigin;
            if (Mathf.Abs(local.x) > 5.85f ||
                Mathf.Abs(local.z) > 1.55f ||
                local.y < -0.65f || local.y > 3.6f)
            {
                ModLog.Warning(Prefix + " Spieler außerhalb des Wohnwagens erkannt (local " + local.x.ToString("0.00") + "/" + local.y.ToString("0.00") + "/" + local.z.ToString("0.00") + ") · Rücksetzung.");
                TeleportPlayer(player, interiorPlayerSpawn, interiorPlayerRotation);
            }
        }

        /// <summary>
        /// Outside the caravan, this decides each frame whether the enter prompt shows and whether
        /// E enters. The near fields are cleared first, so the prompt vanishes as soon as any test
        /// fails. Invalid scenes and the main menu scene are skipped. The position comes from the
        /// patched local player, or else from the main camera.
        /// </summary>
        private static void UpdateWorldCaravanInteraction()
        {
            nearWorldCaravan = false;
            nearWorldCaravanName = "";
            nearWorldCaravanDistance = 0f;
            Scene scene = SceneManager.GetActiveScene();
            if (!scene.IsValid() || string.Equals(scene.name, MainMenuSceneName, StringComparison.Ordinal)) return;
            Transform localPlayer = RidePayPatch.LocalPlayer;
            Transform player = localPlayer != null ? localPlayer : Camera.main?.transform;
            if (player == null) return;

            GameObject target;
            float distance;
            // PersonalCaravanManager looks up the placed caravan. With none placed, or one further
            // away than EnterDistance, the prompt stays hidden.
            if (!PersonalCaravanManager.TryGetInteractionTarget(player.position, out target, out distance)) return;
            if (distance > EnterDistance) return;
            nearWorldCaravan = true;
            nearWorldCaravanName = "Mein Wohnwagen";
            nearWorldCaravanDistance = distance;

            var keyboard = Keyboard.current;
            // active only becomes true inside this call, after Update has already taken the
            // outside branch. The same E press therefore cannot also open the interior menu.
            if (keyboard != null && keyboard.eKey.wasPressedThisFrame) EnterFromWorld(player);
        }

        /// <summary>
        /// Enters the interior in place. It stores the outside pose, builds or moves the shell,
        /// shows the preloaded model at the shell origin and teleports the player to the model's
        /// spawn point. It refuses when already inside or when the model is not loaded yet, and
        /// reports the reason on the HUD.
        /// </summary>
        private static void EnterFromWorld(Transform playerBasis)
        {
            if (playerBasis == null || active) return;
            Scene scene = SceneManager.GetActiveScene();
            if (!scene.IsValid()) return;
            // The pose has to be stored before EnsureInterior runs, because EnsureInterior derives
            // interiorOrigin from returnWorldPosition. The pose is kept even if entry aborts
            // below; Leave ignores it while not active.
            returnWorldPosition = playerBasis.position;
            returnWorldRotation = playerBasis.rotation;
            hasReturnPose = true;

            // Without the runtime model there is nothing to walk in, so entry stops. The message
            // tells apart assets that are installed but still preloading from assets that are
            // still missing.
            if (!CaravanRuntimeLoader.IsLoaded)
            {
                status = CaravanAssetManager.IsInstalled
                    ? "Wohnwagen wird noch vorgeladen …"
                    : "Wohnwagen-Assets fehlen · Download/Installation läuft.";
                Hud.ShowMessage(status, 5f);
                return;
            }

            EnsureInterior(scene);
            if (interiorRoot == null)
            {
                status = "Wohnwagen-Kollisionsraum konnte nicht erzeugt werden.";
                Hud.ShowMessage(status, 4f);
                return;
            }

            // Each entry starts with the lights off. SetInteriorLights switches off every light
            // under the shell, however it was created.
            interiorLightsOn = false;
            interiorRoot.SetActive(true);
            SetInteriorLights(false);
            // The model is placed at interiorOrigin before the spawn is computed, because the
            // spawn is the loader's local offset added to that same origin.
            CaravanRuntimeLoader.ShowAt(interiorOrigin);
            interiorPlayerSpawn = interiorOrigin + CaravanRuntimeLoader.SpawnLocal;
            interiorPlayerRotation = CaravanRuntimeLoader.SpawnRotation;
            TeleportPlayer(playerBasis, interiorPlayerSpawn, interiorPlayerRotation);
            // Gives the teleport half a second before the first bounds check, instead of the usual
            // 0.35 s.
            nextInteriorSafetyCheck = Time.unscaledTime + 0.5f;
            // Counts the renderers of the shown model, or uses 0 when the loader has no root, and
            // logs the count as a quick sign of whether the model is present.
            int renderers = CaravanRuntimeLoader.Root?.GetComponentsInChildren<Renderer>(true).Length ?? 0;
            ModLog.Warning(Prefix + " ECHTER Wohnwagen aktiviert · Renderer=" + renderers + " · Asset=" + CaravanRuntimeLoader.AssetVersion);
            // The session is marked active only at the end, after the teleport. From the next
            // frame on, Update runs the inside branch.
            active = true;
            interiorMenuOpen = false;
            nearWorldCaravan = false;
            status = "Willkommen in deinem Wohnwagen.";
            interiorAction = "Drücke E für Kühlschrank, Bett, Büro und weitere Wohnwagen-Funktionen.";
            ModLog.Warning(Prefix + " Betreten OHNE Szenenwechsel · Szene='" + scene.name + "' · Innenraum=" + interiorOrigin.x.ToString("0") + "/" + interiorOrigin.y.ToString("0") + "/" + interiorOrigin.z.ToString("0"));
            Hud.ShowMessage("🚪 Mein Wohnwagen · ESC zum Verlassen", 4f);
        }

        /// <summary>
        /// Entry only happens at the world caravan, so a request from the menu just tells the
        /// player to walk there and press E.
        /// </summary>
        internal static void EnterFromMenu()
        {
            status = "Gehe im Spiel zu deinem aufgestellten Wohnwagen und drücke E.";
            Hud.ShowMessage(status, 4f);
        }

        /// <summary>
        /// Returns the player outside: they are placed 0.65 m behind the stored pose, along its
        /// flattened facing direction, with the stored rotation. Example: a stored rotation facing
        /// +z gives outward (0,0,1), so the player lands at returnWorldPosition minus (0,0,0.65).
        /// Then the menu is closed, the flags are cleared, and the shell and model are hidden but
        /// kept for the next entry. Nothing happens when not inside.
        /// </summary>
        internal static void Leave()
        {
            if (!active) return;
            Transform localPlayer = RidePayPatch.LocalPlayer;
            Transform player = localPlayer != null ? localPlayer : Camera.main?.transform;
            if (player != null && hasReturnPose)
            {
                Vector3 outward = returnWorldRotation * Vector3.forward;
                outward.y = 0f;
                // A pose looking straight up or down flattens to almost zero length (squared
                // length below 0.01), which gives no usable direction, so world forward is used
                // instead.
                if (outward.sqrMagnitude < 0.01f) outward = Vector3.forward;
                outward.Normalize();
                TeleportPlayer(player, returnWorldPosition - outward * 0.65f, returnWorldRotation);
            }
            // CloseInteriorMenu must run while interiorMenuOpen is still true. Otherwise it
            // returns early, and the cursor claim and paused input are not handed back.
            if (interiorMenuOpen) CloseInteriorMenu();
            active = false;
            interiorMenuOpen = false;
            hasReturnPose = false;
            if (interiorRoot != null) interiorRoot.SetActive(false);
            CaravanRuntimeLoader.Hide();
            status = "Zurück auf dem Platz.";
            nearWorldCaravan = false;
            ModLog.Warning("[MeinWohnwagenV2] Verlassen OHNE SceneEvent/Reload/Unload. Die laufende FairgroundOnline-Szene wurde nicht verändert.");
            Hud.ShowMessage("Du bist wieder bei deinem Wohnwagen.", 3f);
        }

        /// <summary>
        /// Going to the main menu is refused from here; the player has to leave the caravan first.
        /// </summary>
        internal static void GoToMainMenu()
        {
            status = "Verlasse zuerst den Wohnwagen mit ESC.";
            Hud.ShowMessage(status, 3f);
        }

        /// <summary>
        /// Moves the player's root object and its physics in one step. An enabled
        /// CharacterController would keep its own position and a dynamic Rigidbody would keep its
        /// momentum, so both are switched off for the move (kinematic, zero velocity). The finally
        /// block restores their previous state even if the move throws. Physics.SyncTransforms
        /// pushes the new transform to the physics scene at once.
        /// </summary>
        private static void TeleportPlayer(Transform player, Vector3 position, Quaternion rotation)
        {
            if (player == null) return;
            // The whole player hierarchy is moved from its root, so passing a camera or another
            // child transform still moves the body.
            if (player.root != null) player = player.root;
            CharacterController characterController = null;
            Rigidbody rigidbody = null;
            bool characterControllerEnabled = false;
            bool rigidbodyKinematic = false;
            // The component lookups are wrapped, so if one throws, the move still happens with
            // whatever was found so far.
            try
            {
                characterController = player.GetComponent<CharacterController>() ?? player.GetComponentInParent<CharacterController>();
                if (characterController != null)
                {
                    characterControllerEnabled = characterController.enabled;
                    if (characterControllerEnabled) characterController.enabled = false;
                }
                rigidbody = player.GetComponent<Rigidbody>() ?? player.GetComponentInParent<Rigidbody>();
                if (rigidbody != null)
                {
                    rigidbodyKinematic = rigidbody.isKinematic;
                    rigidbody.isKinematic = true;
                    rigidbody.velocity = Vector3.zero;
                    rigidbody.angularVelocity = Vector3.zero;
                }
            }
            catch { }
            try
            {
                player.SetPositionAndRotation(position, rotation);
                Physics.SyncTransforms();
            }
            finally
            {
                try
                {
                    if (rigidbody != null) rigidbody.isKinematic = rigidbodyKinematic;
                    if (characterController != null) characterController.enabled = characterControllerEnabled;
                }
                catch { }
            }
        }

        /// <summary>
        /// Places the collision shell at interiorOrigin, which is the return position raised by 65
        /// m: a return position of (10, 2, -4) gives (10, 67, -4). The shell is built, inactive,
        /// only on first use after startup or a scene load, and is only moved afterwards. Its walls
        /// enclose roughly 12 m by 3 m, matching the bounds in MaintainInteriorSafety.
        /// </summary>
        private static void EnsureInterior(Scene scene)
        {
            // Records which scene the shell was built for. OnSceneLoaded also overwrites this
            // field.
            interiorScene = scene.name ?? "";
            interiorOrigin = new Vector3(
                returnWorldPosition.x,
                returnWorldPosition.y + 65f,
                returnWorldPosition.z);
            if (interiorRoot == null)
            {
                interiorRoot = new GameObject("GalriniaCaravanCollisionShell");
                // Floor slab centred at local y 0.02 and 0.28 thick, so its top lies at 0.16 m.
                CreateInvisibleCollider("FloorCollider",
                    new Vector3(0f, 0.02f, 0f),
                    new Vector3(12.4f, 0.28f, 3.35f));
                // Side walls at x ±6.08 and 0.18 thick, giving inner faces at ±5.99; the bounds
                // check resets at ±5.85.
                CreateInvisibleCollider("LeftBoundary",
                    new Vector3(-6.08f, 1.45f, 0f),
                    new Vector3(0.18f, 3f, 3.35f));
                CreateInvisibleCollider("RightBoundary",
                    new Vector3(6.08f, 1.45f, 0f),
                    new Vector3(0.18f, 3f, 3.35f));
                // Front and back walls at z ±1.6 and 0.18 thick, giving inner faces at ±1.51.
                CreateInvisibleCollider("FrontBoundary",
                    new Vector3(0f, 1.45f, 1.6f),
                    new Vector3(12.2f, 3f, 0.18f));
                CreateInvisibleCollider("BackBoundary",
                    new Vector3(0f, 1.45f, -1.6f),
                    new Vector3(12.2f, 3f, 0.18f));
                // Lights are created with interiorLightsOn as their enabled state, and
                // EnterFromWorld then sets them explicitly.
                CreateInteriorDirectionalLight("CaravanDirectionalFill",
                    new Vector3(48f, -32f, 18f),
                    1.35f,
                    new Color(1f, 0.9f, 0.78f, 1f));
                CreateInteriorLight("CaravanWarmFront",
                    new Vector3(-3.9f, 2.1f, -0.2f),
                    5f,
                    1.7f,
                    new Color(1f, 0.79f, 0.58f, 1f));
                CreateInteriorLight("CaravanWarmMiddle",
                    new Vector3(0f, 2.1f, -0.2f),
                    5f,
                    1.55f,
                    new Color(1f, 0.82f, 0.62f, 1f));
                CreateInteriorLight("CaravanWarmRear",
                    new Vector3(3.9f, 2.1f, -0.2f),
                    5f,
                    1.7f,
                    new Color(1f, 0.79f, 0.58f, 1f));
                // Kept inactive until EnterFromWorld activates it, so the colliders block nothing
                // in the meantime.
                interiorRoot.SetActive(false);
            }
            // Runs on every call, so a reused shell follows the new entry point.
            interiorRoot.transform.position = interiorOrigin;
        }

        /// <summary>
        /// Adds an invisible solid box under the shell. The collider has unit size at the centre,
        /// so the transform's localScale alone sets the box size in metres. No renderer is added.
        /// </summary>
        private static void CreateInvisibleCollider(string name, Vector3 localPosition, Vector3 localScale)
        {
            GameObject wall = new GameObject(name);
            wall.transform.SetParent(interiorRoot.transform, false);
            wall.transform.localPosition = localPosition;
            wall.transform.localRotation = Quaternion.identity;
            wall.transform.localScale = localScale;
            BoxCollider collider = wall.AddComponent<BoxCollider>();
            collider.center = Vector3.zero;
            collider.size = Vector3.one;
        }

        /// <summary>
        /// A directional light shines by direction only, so its local position has no effect and
        /// only the Euler rotation matters. It casts no shadows, has no bounce and is forced to
        /// per-pixel rendering.
        /// </summary>
        private static void CreateInteriorDirectionalLight(string name, Vector3 eulerAngles, float intensity, Color color)
        {
            GameObject lightObject = new GameObject(name);
            lightObject.transform.SetParent(interiorRoot.transform, false);
            lightObject.transform.localPosition = Vector3.zero;
            lightObject.transform.localRotation = Quaternion.Euler(eulerAngles);
            Light light = lightObject.AddComponent<UnityEngine.Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.color = color;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            light.bounceIntensity = 0f;
            light.enabled = interiorLightsOn;
        }

        /// <summary>
        /// Point light with the given range in metres. It starts in whatever state interiorLightsOn
        /// holds.
        /// </summary>
        private static void CreateInteriorLight(string name, Vector3 localPosition, float range, float intensity, Color color)
        {
            GameObject lightObject = new GameObject(name);
            lightObject.transform.SetParent(interiorRoot.transform, false);
            lightObject.transform.localPosition = localPosition;
            Light light = lightObject.AddComponent<UnityEngine.Light>();
            light.type = LightType.Point;
            light.range = range;
            light.intensity = intensity;
            light.color = color;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            light.bounceIntensity = 0f;
            light.enabled = interiorLightsOn;
        }

        /// <summary>
        /// Builds a visible room from cubes under the shell. The floor, ceiling and walls keep
        /// their colliders and the carpet has none. The trim, windows and curtains come from
        /// CreateBox, which leaves the cube's default collider in place.
        /// </summary>
        private static void BuildRoom()
        {
            EnsureInteriorMaterials();
            CreateInteriorBox("Floor", new Vector3(0f, -0.18f, 0f), new Vector3(11.5f, 0.36f, 4.8f), floorMaterial, true);
            CreateInteriorBox("Ceiling", new Vector3(0f, 3f, 0f), new Vector3(11.5f, 0.18f, 4.8f), wallMaterial, true);
            CreateInteriorBox("WallLeft", new Vector3(-5.63f, 1.5f, 0f), new Vector3(0.24f, 3f, 4.8f), wallMaterial, true);
            CreateInteriorBox("WallRight", new Vector3(5.63f, 1.5f, 0f), new Vector3(0.24f, 3f, 4.8f), wallMaterial, true);
            CreateInteriorBox("WallFront", new Vector3(0f, 1.5f, 2.2800002f), new Vector3(11.5f, 3f, 0.24f), wallMaterial, true);
            CreateInteriorBox("WallBack", new Vector3(0f, 1.5f, -2.2800002f), new Vector3(11.5f, 3f, 0.24f), wallMaterial, true);
            CreateInteriorBox("CenterCarpet", new Vector3(0f, 0.03f, 0f), new Vector3(7.2f, 0.05f, 1.7f), darkMaterial, false);

            // Trim, windows and curtains each get a fresh material of their own from CreateBox
            // rather than one of the shared ones.
            Color trim = new Color(0.23f, 0.13f, 0.07f, 1f);
            CreateBox("TrimLeft", new Vector3(-5.5f, 0.18f, 0f), new Vector3(0.1f, 0.28f, 4.45f), trim);
            CreateBox("TrimRight", new Vector3(5.5f, 0.18f, 0f), new Vector3(0.1f, 0.28f, 4.45f), trim);
            CreateBox("TrimFront", new Vector3(0f, 0.18f, 2.25f), new Vector3(11f, 0.28f, 0.1f), trim);
            CreateBox("TrimBack", new Vector3(0f, 0.18f, -2.25f), new Vector3(11f, 0.28f, 0.1f), trim);

            Color windowColor = new Color(0.045f, 0.085f, 0.12f, 1f);
            CreateBox("WindowLeft", new Vector3(-5.37f, 1.75f, 0.85f), new Vector3(0.05f, 1.05f, 1.65f), windowColor);
            CreateBox("WindowRight", new Vector3(5.37f, 1.75f, -0.85f), new Vector3(0.05f, 1.05f, 1.65f), windowColor);

            Color curtain = new Color(0.27f, 0.07f, 0.08f, 1f);
            CreateBox("CurtainL1", new Vector3(-5.30f, 1.75f, 1.75f), new Vector3(0.10f, 1.15f, 0.22f), curtain);
            CreateBox("CurtainL2", new Vector3(-5.30f, 1.75f, -0.05f), new Vector3(0.10f, 1.15f, 0.22f), curtain);
            CreateBox("CurtainR1", new Vector3(5.30f, 1.75f, 0.05f), new Vector3(0.10f, 1.15f, 0.22f), curtain);
            CreateBox("CurtainR2", new Vector3(5.30f, 1.75f, -1.75f), new Vector3(0.10f, 1.15f, 0.22f), curtain);
        }

        /// <summary>
        /// Creates the four shared materials once; the early return on wallMaterial makes repeated
        /// calls cheap. The shader is the first one found of Unlit/Color, Sprites/Default and
        /// Standard. If none exists, a warning is logged, the fields stay null and the next call
        /// tries again.
        /// </summary>
        private static void EnsureInteriorMaterials()
        {
            if (wallMaterial != null) return;
            Shader shader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
            if (shader == null)
            {
                ModLog.Warning("[MeinWohnwagenV2] Kein geeigneter Shader für Wohnwagen-Innenraum gefunden.");
                return;
            }
            wallMaterial = CreateInteriorMaterial(shader, new Color(0.82f, 0.76f, 0.65f, 1f));
            floorMaterial = CreateInteriorMaterial(shader, new Color(0.30f, 0.20f, 0.12f, 1f));
            darkMaterial = CreateInteriorMaterial(shader, new Color(0.16f, 0.12f, 0.14f, 1f));
            furnitureMaterial = CreateInteriorMaterial(shader, new Color(0.25f, 0.16f, 0.10f, 1f));
        }

        /// <summary>
        /// Makes a material of the given colour. Where the shader has the properties, it turns
        /// culling off (0 is CullMode.Off, so both faces draw) and depth writing on. Shaders
        /// without these properties keep their defaults.
        /// </summary>
        private static Material CreateInteriorMaterial(Shader shader, Color color)
        {
            Material material = new Material(shader);
            material.color = color;
            try
            {
                if (material.HasProperty("_Cull")) material.SetInt("_Cull", 0);
                if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 1);
            }
            catch { }
            return material;
        }

        /// <summary>
        /// Creates a cube with one of the shared materials and no shadows. The collider flag keeps
        /// the primitive's built-in collider on or switches it off. With a null material, as when
        /// no shader was found, the renderer keeps the primitive's default material.
        /// </summary>
        private static GameObject CreateInteriorBox(string name, Vector3 localPosition, Vector3 localScale, Material material, bool collider)
        {
            GameObject obj = GameObject.CreatePrimitive(PrimitiveType.Cube);
            obj.name = name;
            obj.transform.SetParent(interiorRoot.transform, false);
            obj.transform.localPosition = localPosition;
            obj.transform.localRotation = Quaternion.identity;
            obj.transform.localScale = localScale;
            Renderer renderer = obj.GetComponent<Renderer>();
            if (renderer != null && material != null)
            {
                renderer.sharedMaterial = material;
                renderer.enabled = true;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            Collider boxCollider = obj.GetComponent<Collider>();
            if (boxCollider != null) boxCollider.enabled = collider;
            obj.SetActive(true);
            return obj;
        }

        /// <summary>
        /// Lays out furniture as coloured cubes in interior-local metres. Seating and the table sit
        /// at the negative x end, the kitchen and fridge along +z, the desk and chair along -z near
        /// the middle, and the bed and wardrobe at the positive x end. Every piece comes from
        /// CreateBox and so keeps a solid collider.
        /// </summary>
        private static void BuildFurniture()
        {
            EnsureInteriorMaterials();
            Color wood = new Color(0.28f, 0.16f, 0.09f, 1f);
            Color darkWood = new Color(0.18f, 0.10f, 0.06f, 1f);
            Color leather = new Color(0.19f, 0.29f, 0.38f, 1f);
            Color leatherLight = new Color(0.30f, 0.40f, 0.48f, 1f);
            Color white = new Color(0.78f, 0.75f, 0.67f, 1f);
            Color metal = new Color(0.18f, 0.20f, 0.22f, 1f);
            Color cabinet = new Color(0.36f, 0.31f, 0.25f, 1f);

            // Left sitting area.
            CreateBox("BenchLeftBase", new Vector3(-4.20f, 0.42f, 1.20f), new Vector3(2.1f, 0.62f, 0.95f), leather);
            CreateBox("BenchLeftBack", new Vector3(-4.20f, 1.00f, 1.66f), new Vector3(2.1f, 0.85f, 0.18f), leatherLight);
            CreateBox("BenchRightBase", new Vector3(-4.20f, 0.42f, -1.20f), new Vector3(2.1f, 0.62f, 0.95f), leather);
            CreateBox("BenchRightBack", new Vector3(-4.20f, 1.00f, -1.66f), new Vector3(2.1f, 0.85f, 0.18f), leatherLight);
            CreateBox("DiningTableTop", new Vector3(-3.35f, 0.82f, 0.00f), new Vector3(1.5f, 0.11f, 1.15f), wood);
            CreateBox("DiningTableLeg", new Vector3(-3.35f, 0.42f, 0.00f), new Vector3(0.18f, 0.78f, 0.18f), darkWood);

            // Kitchen wall.
            CreateBox("KitchenBase", new Vector3(0.05f, 0.52f, 1.82f), new Vector3(3.3f, 0.95f, 0.80f), cabinet);
            CreateBox("KitchenTop", new Vector3(0.05f, 1.04f, 1.82f), new Vector3(3.4f, 0.12f, 0.88f), white);
            CreateBox("Sink", new Vector3(-0.65f, 1.12f, 1.82f), new Vector3(0.78f, 0.08f, 0.52f), metal);
            CreateBox("Stove", new Vector3(0.65f, 1.12f, 1.82f), new Vector3(0.90f, 0.08f, 0.52f), metal);
            CreateBox("KitchenUpper1", new Vector3(-0.75f, 2.08f, 2.00f), new Vector3(1.2f, 0.85f, 0.50f), wood);
            CreateBox("KitchenUpper2", new Vector3(0.70f, 2.08f, 2.00f), new Vector3(1.2f, 0.85f, 0.50f), wood);
            CreateBox("Fridge", new Vector3(2.05f, 1.12f, 1.82f), new Vector3(1.05f, 2.05f, 0.88f), new Color(0.70f, 0.72f, 0.74f, 1f));
            CreateBox("FridgeHandle", new Vector3(1.72f, 1.15f, 1.35f), new Vector3(0.06f, 0.72f, 0.06f), metal);

            // Office area with desk and chair.
            CreateBox("DeskTop", new Vector3(0.20f, 0.80f, -1.78f), new Vector3(2.45f, 0.12f, 0.85f), wood);
            CreateBox("DeskLegL", new Vector3(-0.80f, 0.39f, -1.78f), new Vector3(0.12f, 0.76f, 0.62f), darkWood);
            CreateBox("DeskLegR", new Vector3(1.20f, 0.39f, -1.78f), new Vector3(0.12f, 0.76f, 0.62f), darkWood);
            CreateBox("Monitor", new Vector3(0.20f, 1.35f, -2.06f), new Vector3(1.20f, 0.72f, 0.08f), new Color(0.04f, 0.05f, 0.06f, 1f));
            CreateBox("MonitorStand", new Vector3(0.20f, 0.98f, -1.97f), new Vector3(0.13f, 0.38f, 0.13f), metal);
            CreateBox("DeskChairBase", new Vector3(0.20f, 0.46f, -0.85f), new Vector3(0.75f, 0.50f, 0.75f), leather);
            CreateBox("DeskChairBack", new Vector3(0.20f, 1.00f, -1.05f), new Vector3(0.78f, 0.85f, 0.20f), leatherLight);

            // Bunk against the right wall.
            CreateBox("BedFrame", new Vector3(4.15f, 0.38f, -0.75f), new Vector3(2.45f, 0.50f, 2.35f), darkWood);
            CreateBox("Mattress", new Vector3(4.15f, 0.68f, -0.75f), new Vector3(2.32f, 0.22f, 2.23f), white);
            CreateBox("Blanket", new Vector3(4.15f, 0.82f, -1.02f), new Vector3(2.18f, 0.08f, 1.42f), new Color(0.22f, 0.28f, 0.40f, 1f));
            CreateBox("Pillow1", new Vector3(3.75f, 0.88f, 0.05f), new Vector3(0.62f, 0.16f, 0.45f), new Color(0.88f, 0.86f, 0.80f, 1f));
            CreateBox("Pillow2", new Vector3(4.50f, 0.88f, 0.05f), new Vector3(0.62f, 0.16f, 0.45f), new Color(0.88f, 0.86f, 0.80f, 1f));
            CreateBox("Wardrobe", new Vector3(4.75f, 1.25f, 1.60f), new Vector3(1.15f, 2.35f, 1.05f), wood);
            CreateBox("WardrobeGap", new Vector3(4.75f, 1.25f, 1.05f), new Vector3(0.04f, 2.10f, 0.04f), darkWood);

            // TV/console wall.
            CreateBox("TvBoard", new Vector3(2.65f, 0.48f, -1.95f), new Vector3(1.6f, 0.72f, 0.58f), wood);
            CreateBox("Tv", new Vector3(2.65f, 1.48f, -2.16f), new Vector3(1.5f, 0.95f, 0.08f), new Color(0.03f, 0.04f, 0.05f, 1f));
            CreateBox("CeilingLamp1", new Vector3(-3.6f, 2.84f, 0f), new Vector3(0.8f, 0.08f, 0.42f), white);
            CreateBox("CeilingLamp2", new Vector3(0f, 2.84f, 0f), new Vector3(0.8f, 0.08f, 0.42f), white);
            CreateBox("CeilingLamp3", new Vector3(3.6f, 2.84f, 0f), new Vector3(0.8f, 0.08f, 0.42f), white);
        }

        /// <summary>
        /// Places a panel, a frame, three shelves and three trophies on the -z wall. Each trophy's
        /// base rests exactly on a shelf top. Example: the bronze cube is 0.42 tall at y 1.66, so
        /// its base is at 1.45, which is the top of the first shelf (y 1.40, 0.10 thick).
        /// </summary>
        private static void BuildCompanyWall()
        {
            Color panel = new Color(0.10f, 0.11f, 0.15f, 1f);
            Color trim = new Color(0.78f, 0.50f, 0.10f, 1f);
            Color shelf = new Color(0.26f, 0.15f, 0.08f, 1f);
            CreateBox("CompanyPanel", new Vector3(-1.25f, 1.78f, -2.25f), new Vector3(2.55f, 1.20f, 0.06f), panel);
            CreateBox("CompanyFrameTop", new Vector3(-1.25f, 2.40f, -2.20f), new Vector3(2.72f, 0.08f, 0.08f), trim);
            CreateBox("CompanyFrameBottom", new Vector3(-1.25f, 1.16f, -2.20f), new Vector3(2.72f, 0.08f, 0.08f), trim);
            CreateBox("CompanyFrameLeft", new Vector3(-2.57f, 1.78f, -2.20f), new Vector3(0.08f, 1.32f, 0.08f), trim);
            CreateBox("CompanyFrameRight", new Vector3(0.07f, 1.78f, -2.20f), new Vector3(0.08f, 1.32f, 0.08f), trim);
            CreateBox("TrophyShelf1", new Vector3(-4.20f, 1.40f, -2.15f), new Vector3(1.75f, 0.10f, 0.42f), shelf);
            CreateBox("TrophyShelf2", new Vector3(-4.20f, 1.95f, -2.15f), new Vector3(1.75f, 0.10f, 0.42f), shelf);
            CreateBox("TrophyShelf3", new Vector3(-4.20f, 2.50f, -2.15f), new Vector3(1.75f, 0.10f, 0.42f), shelf);
            CreateBox("TrophyBronze", new Vector3(-4.55f, 1.66f, -2.05f), new Vector3(0.22f, 0.42f, 0.22f), new Color(0.60f, 0.28f, 0.10f, 1f));
            CreateBox("TrophySilver", new Vector3(-4.10f, 2.21f, -2.05f), new Vector3(0.22f, 0.42f, 0.22f), new Color(0.65f, 0.68f, 0.72f, 1f));
            CreateBox("TrophyGold", new Vector3(-3.70f, 2.76f, -2.05f), new Vector3(0.22f, 0.42f, 0.22f), new Color(0.88f, 0.62f, 0.12f, 1f));
        }

        /// <summary>
        /// Adds three warm point lights under the ceiling lamps at x -3.6, 0 and 3.6, plus a small
        /// cool light over the desk.
        /// </summary>
        private static void BuildLight()
        {
            CreatePointLight("CaravanWarmLight1", new Vector3(-3.6f, 2.55f, 0f), 6.2f, 1.15f, new Color(1f, 0.82f, 0.62f, 1f));
            CreatePointLight("CaravanWarmLight2", new Vector3(0f, 2.55f, 0f), 6.2f, 1.10f, new Color(1f, 0.84f, 0.66f, 1f));
            CreatePointLight("CaravanWarmLight3", new Vector3(3.6f, 2.55f, 0f), 6.2f, 1.15f, new Color(1f, 0.82f, 0.62f, 1f));
            CreatePointLight("DeskLight", new Vector3(0.3f, 1.65f, -1.30f), 3.0f, 0.5f, new Color(0.78f, 0.86f, 1f, 1f));
        }

        /// <summary>
        /// Unlike CreateInteriorLight, this leaves the light enabled by default. SetInteriorLights
        /// still switches it with the rest, because it searches every light under the shell.
        /// </summary>
        private static void CreatePointLight(string name, Vector3 localPosition, float range, float intensity, Color color)
        {
            GameObject lightObject = new GameObject(name);
            lightObject.transform.SetParent(interiorRoot.transform, false);
            lightObject.transform.localPosition = localPosition;
            Light light = lightObject.AddComponent<UnityEngine.Light>();
            light.type = LightType.Point;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            light.color = color;
        }

        /// <summary>
        /// Works like CreateInteriorBox, but gives each box a new material of the given colour and
        /// leaves the cube's default collider as it is.
        /// </summary>
        private static GameObject CreateBox(string name, Vector3 localPosition, Vector3 localScale, Color color)
        {
            // This call only builds the shared materials; the box itself uses its own shader
            // lookup below.
            EnsureInteriorMaterials();
            GameObject obj = GameObject.CreatePrimitive(PrimitiveType.Cube);
            obj.name = name;
            obj.transform.SetParent(interiorRoot.transform, false);
            obj.transform.localPosition = localPosition;
            obj.transform.localRotation = Quaternion.identity;
            obj.transform.localScale = localScale;
            Renderer rend = obj.GetComponent<Renderer>();
            if (rend != null)
            {
                Shader shader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
                if (shader != null)
                {
                    rend.sharedMaterial = CreateInteriorMaterial(shader, color);
                }
                rend.enabled = true;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
            }
            obj.SetActive(true);
            return obj;
        }

        /// <summary>
        /// IMGUI entry point. Outside and near the caravan it draws only the enter prompt. Inside,
        /// it draws the header panel with company, level and points, plus the function menu when it
        /// is open. The header's leave button is an IMGUI button, while the menu pages use manual
        /// hit tests.
        /// </summary>
        internal static void DrawGui()
        {
            if (nearWorldCaravan && !active)
            {
                DrawWorldPrompt();
                return;
            }

            if (!active) return;
            // A lower depth draws above other GUI scripts; the world prompt uses an even lower
            // value.
            GUI.depth = -15000;
            // The panel is 560 px wide, or the screen width minus 30 px on narrower screens, and
            // is centred horizontally.
            float width = Math.Min(560f, Screen.width - 30f);
            Rect rect = new Rect((Screen.width - width) / 2f, 18f, width, 130f);
            Color oldColor = GUI.color;
            GUI.color = new Color(0.07f, 0.08f, 0.11f, 0.94f);
            GUI.Box(rect, GUIContent.none);
            GUI.color = oldColor;
            GUI.Label(new Rect(rect.x + 16f, rect.y + 10f, rect.width - 32f, 25f), "🚪 MEIN WOHNWAGEN · REAL INTERIOR", GUI.skin.label);
            // Shows the company name only once the company profile is locked; otherwise a generic
            // placeholder appears.
            string company = CompanyProfileManager.IsLocked ? CompanyProfileManager.CompanyName : "Mein Schaustellerbetrieb";
            GUI.Label(new Rect(rect.x + 16f, rect.y + 39f, rect.width - 32f, 20f), company + " · Level " + ProgressionTaskManager.Level + " · " + OnlineManager.LoyaltyPoints.ToString("N0") + " DP", GUI.skin.label);
            GUI.Label(new Rect(rect.x + 16f, rect.y + 63f, rect.width - 32f, 20f), "E = Wohnwagen-Funktionen · ESC = Verlassen", GUI.skin.label);
            if (GUI.Button(new Rect(rect.x + 16f, rect.y + 91f, rect.width - 32f, 29f), "WOHNWAGEN VERLASSEN")) Leave();

            if (interiorMenuOpen) DrawInteriorFunctions();
        }

        /// <summary>
        /// Opens the menu on the main page, takes a cursor claim under the key CaravanInterior and
        /// pauses the player's input scripts. The guard keeps a second call from taking the claim
        /// twice.
        /// </summary>
        private static void OpenInteriorMenu()
        {
            if (interiorMenuOpen) return;
            interiorMenuOpen = true;
            interiorPage = 0;
            interiorAction = "Wähle eine Wohnwagen-Funktion.";
            ModCursorManager.Acquire("CaravanInterior");
            PauseInteriorPlayerInput();
        }

        /// <summary>
        /// Counterpart of OpenInteriorMenu: it restores input and releases the same cursor key. The
        /// guard makes a repeated call a no-op, so callers can close the menu before Leave without
        /// harm.
        /// </summary>
        private static void CloseInteriorMenu()
        {
            if (!interiorMenuOpen) return;
            interiorMenuOpen = false;
            RestoreInteriorPlayerInput();
            ModCursorManager.Release("CaravanInterior");
        }

        /// <summary>
        /// Disables enabled behaviours on the local player's hierarchy whose type name contains
        /// Input, Look, Mouse, FirstPerson or Controller, or whose full name contains
        /// StarterAssets. Cameras and audio listeners are never touched. Each behaviour is recorded
        /// before it is disabled, so if disabling throws, it is still in the list and gets
        /// re-enabled later.
        /// </summary>
        private static void PauseInteriorPlayerInput()
        {
            pausedInteriorInputBehaviours.Clear();
            Transform player = RidePayPatch.LocalPlayer;
            // Without a patched local player nothing is paused, and the list stays empty.
            if (player == null) return;

            // Pause known first-person input/camera scripts on the local player only.
            Behaviour[] behaviours = player.root.GetComponentsInChildren<Behaviour>(true);
            foreach (Behaviour behaviour in behaviours)
            {
                // Already disabled behaviours are skipped, so the restore does not switch on
                // anything that was off.
                if (behaviour == null || !behaviour.enabled) continue;
                // Keep cameras, audio listeners and unrelated assets untouched.
                if (behaviour is Camera || behaviour is AudioListener) continue;
                string typeName = behaviour.GetType().Name ?? "";
                string fullName = behaviour.GetType().FullName ?? typeName;
                bool inputRelated = typeName.IndexOf("Input", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    typeName.IndexOf("Look", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    typeName.IndexOf("Mouse", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    typeName.IndexOf("FirstPerson", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    typeName.IndexOf("Controller", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    fullName.IndexOf("StarterAssets", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!inputRelated) continue;
                try { pausedInteriorInputBehaviours.Add(behaviour); behaviour.enabled = false; }
                catch { }
            }
            ModLog.Debug(Prefix + " Wohnwagen-Menü übernimmt Eingabe · " + pausedInteriorInputBehaviours.Count + " Input-Behaviours pausiert.");
        }

        /// <summary>
        /// Re-enables every recorded behaviour that still exists, then empties the list so a later
        /// restore cannot enable them again.
        /// </summary>
        private static void RestoreInteriorPlayerInput()
        {
            foreach (Behaviour behaviour in pausedInteriorInputBehaviours)
            {
                try { if (behaviour != null) behaviour.enabled = true; }
                catch { }
            }
            pausedInteriorInputBehaviours.Clear();
        }

        /// <summary>
        /// Draws the menu panel near the right edge, 145 px from the top and 560 px tall. It shows
        /// the title, the current interiorAction text and the body of the active page.
        /// </summary>
        private static void DrawInteriorFunctions()
        {
            float width = Math.Min(560f, Screen.width - 30f);
            float height = 560f;
            Rect rect = new Rect(Screen.width - width - 24f, 145f, width, height);
            Color oldColor = GUI.color;
            GUI.color = new Color(0.055f, 0.06f, 0.075f, 0.97f);
            GUI.Box(rect, GUIContent.none);
            GUI.color = oldColor;
            GUI.Label(new Rect(rect.x + 16f, rect.y + 12f, rect.width - 32f, 25f), interiorPage == 0 ? "🏠 WOHNWAGEN-FUNKTIONEN" : InteriorPageTitle(), GUI.skin.label);
            GUI.Label(new Rect(rect.x + 16f, rect.y + 40f, rect.width - 32f, 44f), interiorAction, GUI.skin.label);

            switch (interiorPage)
            {
                case 2: DrawFridgePage(rect); break;
                case 3: DrawBedPage(rect); break;
                case 4: DrawPcPage(rect); break;
                case 5: DrawCalendarPage(rect); break;
                case 6: DrawTrophyPage(rect); break;
                default: DrawInteriorMainPage(rect); break;
            }
        }

        private static string InteriorPageTitle()
        {
            switch (interiorPage)
            {
                case 2: return "🥤 KÜHLSCHRANK";
                case 3: return "🛏 BETT & PAUSE";
                case 4: return "💻 SCHAUSTELLERBÜRO";
                case 5: return "📅 KALENDER & REISEN";
                case 6: return "🏆 TROPHÄEN & ERFOLGE";
                default: return "🏠 WOHNWAGEN";
            }
        }

        /// <summary>
        /// Main page: a two-column grid of eight buttons, with rows 54 px apart. Column width is
        /// (box width − 42) / 2. With a 560 px box that is 259 px, so the columns start 16 px and
        /// 285 px from the panel edge and leave 16 px on the right. The click chain accepts at most
        /// one button per frame.
        /// </summary>
        private static void DrawInteriorMainPage(Rect box)
        {
            float x = box.x + 16f;
            float y = box.y + 94f;
            float gap = 10f;
            float w = (box.width - 42f) / 2f;
            float h = 44f;
            Rect fridge = new Rect(x, y, w, h);
            Rect bed = new Rect(x + w + gap, y, w, h);
            Rect pc = new Rect(x, y + 54f, w, h);
            Rect calendar = new Rect(x + w + gap, y + 54f, w, h);
            Rect trophies = new Rect(x, y + 108f, w, h);
            Rect lights = new Rect(x + w + gap, y + 108f, w, h);
            Rect leave = new Rect(x, y + 162f, w, h);
            Rect close = new Rect(x + w + gap, y + 162f, w, h);

            // The fridge label shows the sum of the three drink counts.
            DrawManualButton(fridge, "🥤 Kühlschrank · " + (CaravanLivingManager.Water + CaravanLivingManager.Cola + CaravanLivingManager.Energy) + " Getränke");
            DrawManualButton(bed, "🛏 Bett · Komfort " + CaravanLivingManager.Comfort + "%");
            DrawManualButton(pc, "💻 PC · Wirtschaftsmodus");
            DrawManualButton(calendar, "📅 Kalender · Reisen");
            DrawManualButton(trophies, "🏆 Trophäen · Level " + ProgressionTaskManager.Level);
            DrawManualButton(lights, interiorLightsOn ? "💡 Licht ausschalten" : "💡 Licht einschalten");
            DrawManualButton(leave, "🚪 Wohnwagen verlassen");
            DrawManualButton(close, "MENÜ SCHLIESSEN");

            if (ManualClicked(fridge)) { interiorPage = 2; interiorAction = "Vorrat ansehen, trinken oder auffüllen."; }
            else if (ManualClicked(bed)) { interiorPage = 3; interiorAction = "Ausruhen ohne die Multiplayer-Uhrzeit zu verändern."; }
            else if (ManualClicked(pc)) { interiorPage = 4; interiorAction = "Dein mobiles Schaustellerbüro."; }
            else if (ManualClicked(calendar)) { interiorPage = 5; interiorAction = CaravanLivingManager.CurrentPlaceText(); }
            else if (ManualClicked(trophies)) { interiorPage = 6; interiorAction = "Level, XP und freigeschaltete Erfolge."; }
            else if (ManualClicked(lights)) ToggleInteriorLights();
            else if (ManualClicked(leave)) { CloseInteriorMenu(); Leave(); }
            else if (ManualClicked(close)) CloseInteriorMenu();
        }

        /// <summary>
        /// Fridge page: three drink buttons, three refill packs in one row and a full refill. Each
        /// button turns a boolean result from CaravanLivingManager into a success or failure text.
        /// The pack row splits (box width − 42) into thirds with 5 px gaps, about 172.7 px each for
        /// a 560 px box.
        /// </summary>
        private static void DrawFridgePage(Rect box)
        {
            GUI.Label(new Rect(box.x + 16f, box.y + 92f, box.width - 32f, 70f),
                "Vorrat " + CaravanLivingManager.FridgeStock + "/" + CaravanLivingManager.FridgeCapacity + " · Wasser " + CaravanLivingManager.Water + " · Cola " + CaravanLivingManager.Cola + " · Energy " + CaravanLivingManager.Energy +
                "\n⚡ Energie " + CaravanLivingManager.NeedEnergy + "% · 🍴 Verpflegung " + CaravanLivingManager.Nutrition + "% · 😊 Komfort " + CaravanLivingManager.Comfort + "%", GUI.skin.label);
            Rect water = new Rect(box.x + 16f, box.y + 170f, box.width - 32f, 40f);
            Rect cola = new Rect(box.x + 16f, box.y + 218f, box.width - 32f, 40f);
            Rect energy = new Rect(box.x + 16f, box.y + 266f, box.width - 32f, 40f);
            Rect fillWater = new Rect(box.x + 16f, box.y + 320f, (box.width - 42f) / 3f, 40f);
            Rect fillCola = new Rect(fillWater.x + fillWater.width + 5f, fillWater.y, fillWater.width, 40f);
            Rect fillEnergy = new Rect(fillCola.x + fillCola.width + 5f, fillWater.y, fillWater.width, 40f);
            Rect fillAll = new Rect(box.x + 16f, box.y + 370f, box.width - 32f, 40f);
            Rect back = new Rect(box.x + 16f, box.y + 450f, box.width - 32f, 38f);

            DrawManualButton(water, "💧 Wasser · 🍴 +10");
            DrawManualButton(cola, "🥤 Cola · 🍴 +15 / ⚡ +5");
            DrawManualButton(energy, "⚡ Energy · 🍴 +5 / ⚡ +25");
            DrawManualButton(fillWater, "+6 Wasser · 6 €");
            DrawManualButton(fillCola, "+6 Cola · 9 €");
            DrawManualButton(fillEnergy, "+4 Energy · 12 €");
            DrawManualButton(fillAll, "KÜHLSCHRANK VOLL AUFFÜLLEN · " + CaravanLivingManager.FillFridgePrice.ToString("N0") + " €");
            DrawManualButton(back, "← ZURÜCK");

            if (ManualClicked(water)) interiorAction = CaravanLivingManager.TakeWater() ? "✓ Wasser genommen." : "Wasser ist leer.";
            else if (ManualClicked(cola)) interiorAction = CaravanLivingManager.TakeCola() ? "✓ Cola genommen." : "Cola ist leer.";
            else if (ManualClicked(energy)) interiorAction = CaravanLivingManager.TakeEnergy() ? "✓ Energy genommen." : "Energy ist leer.";
            else if (ManualClicked(fillWater)) interiorAction = CaravanLivingManager.BuyWaterPack() ? "✓ Wasser aufgefüllt." : "Nicht möglich: Geld fehlt oder Kühlschrank zu voll.";
            else if (ManualClicked(fillCola)) interiorAction = CaravanLivingManager.BuyColaPack() ? "✓ Cola aufgefüllt." : "Nicht möglich: Geld fehlt oder Kühlschrank zu voll.";
            else if (ManualClicked(fillEnergy)) interiorAction = CaravanLivingManager.BuyEnergyPack() ? "✓ Energy aufgefüllt." : "Nicht möglich: Geld fehlt oder Kühlschrank zu voll.";
            else if (ManualClicked(fillAll)) interiorAction = CaravanLivingManager.FillFridge() ? "✓ Kühlschrank ist voll." : "Auffüllen nicht möglich.";
            else if (ManualClicked(back)) { interiorPage = 0; interiorAction = "Wähle eine Wohnwagen-Funktion."; }
        }

        /// <summary>
        /// Bed page: shows energy, comfort and the last rest time in local time as day.month.
        /// hour:minute, or a placeholder if there was none. CaravanLivingManager applies the rest,
        /// and the new values are read back for the status line.
        /// </summary>
        private static void DrawBedPage(Rect box)
        {
            Rect info = new Rect(box.x + 16f, box.y + 98f, box.width - 32f, 70f);
            GUI.Label(info, "⚡ Energie: " + CaravanLivingManager.NeedEnergy + "% · 😊 Komfort: " + CaravanLivingManager.Comfort +
                "%\nLetzte Pause: " + (CaravanLivingManager.LastRestUtc == null ? "noch keine" : CaravanLivingManager.LastRestUtc.Value.ToLocalTime().ToString("dd.MM. HH:mm")) +
                "\nDie globale Multiplayer-Uhrzeit wird nicht vorgespult.", GUI.skin.label);
            Rect rest = new Rect(box.x + 16f, box.y + 190f, box.width - 32f, 44f);
            Rect back = new Rect(box.x + 16f, box.y + 450f, box.width - 32f, 38f);
            DrawManualButton(rest, "🛏 Ausruhen · ⚡ +30 / 😊 +5");
            DrawManualButton(back, "← ZURÜCK");
            if (ManualClicked(rest))
            {
                CaravanLivingManager.Rest();
                interiorAction = "✓ Ausgeruht · Energie " + CaravanLivingManager.NeedEnergy + "% · Komfort " + CaravanLivingManager.Comfort + "%.";
                JalsaVel.UI.Hud.ShowMessage("🛏 Kurze Pause im Wohnwagen", 2.5f);
            }
            else if (ManualClicked(back)) { interiorPage = 0; interiorAction = "Wähle eine Wohnwagen-Funktion."; }
        }

        /// <summary>
        /// PC page: five shortcuts into the manager menu. labels and tabs are paired by index, so
        /// both arrays must keep the same order and length. Rows start at y 150 and are 50 px
        /// apart, so the fifth ends at 390, above the back button at 450. After a click the menu is
        /// closed and the method returns at once.
        /// </summary>
        private static void DrawPcPage(Rect box)
        {
            GUI.Label(new Rect(box.x + 16f, box.y + 92f, box.width - 32f, 42f), "Der PC öffnet direkt die vorhandenen Bereiche deines Wirtschaftsmodus.", GUI.skin.label);
            string[] labels = { "🏢 Unternehmen", "💶 Finanzen", "🗺 Reisen & Plätze", "⭐ Level & Aufgaben", "🔨 Auktion" };
            string[] tabs = { "Company", "Finance", "Travel", "Tasks", "Auction" };
            for (int i = 0; i < labels.Length; i++)
            {
                Rect rect = new Rect(box.x + 16f, box.y + 150f + i * 50f, box.width - 32f, 40f);
                DrawManualButton(rect, labels[i]);
                if (ManualClicked(rect))
                {
                    CloseInteriorMenu();
                    FairgroundManagerMenu.OpenTabFromExternal(tabs[i]);
                    return;
                }
            }
            Rect back = new Rect(box.x + 16f, box.y + 450f, box.width - 32f, 38f);
            DrawManualButton(back, "← ZURÜCK");
            if (ManualClicked(back)) { interiorPage = 0; interiorAction = "Wähle eine Wohnwagen-Funktion."; }
        }

        /// <summary>
        /// Calendar page: shows the current place and the upcoming accepted trips, one per line, or
        /// a placeholder when there are none. Its button closes the menu and opens the travel tab.
        /// </summary>
        private static void DrawCalendarPage(Rect box)
        {
            GUI.Label(new Rect(box.x + 16f, box.y + 92f, box.width - 32f, 46f), "Aktueller Platz:\n" + CaravanLivingManager.CurrentPlaceText(), GUI.skin.label);
            var upcoming = CaravanLivingManager.UpcomingPlaces();
            string upcomingText = upcoming.Length == 0 ? "Keine kommenden angenommenen Reisen." : string.Join("\n", upcoming);
            GUI.Label(new Rect(box.x + 16f, box.y + 160f, box.width - 32f, 190f), "Nächste Reisen:\n" + upcomingText, GUI.skin.label);
            Rect open = new Rect(box.x + 16f, box.y + 390f, box.width - 32f, 42f);
            Rect back = new Rect(box.x + 16f, box.y + 450f, box.width - 32f, 38f);
            DrawManualButton(open, "🗺 Reiseverwaltung öffnen");
            DrawManualButton(back, "← ZURÜCK");
            if (ManualClicked(open))
            {
                CloseInteriorMenu();
                FairgroundManagerMenu.OpenTabFromExternal("Travel");
            }
            else if (ManualClicked(back)) { interiorPage = 0; interiorAction = "Wähle eine Wohnwagen-Funktion."; }
        }

        /// <summary>
        /// Trophy page: shows level and XP, then at most seven unlocked achievements in the order
        /// GetViews returns them, each as name and tier.
        /// </summary>
        private static void DrawTrophyPage(Rect box)
        {
            GUI.Label(new Rect(box.x + 16f, box.y + 92f, box.width - 32f, 44f), "Level " + ProgressionTaskManager.Level + " · " + ProgressionTaskManager.Xp.ToString("N0") + " XP · nächste Stufe bei " + ProgressionTaskManager.NextLevelXp.ToString("N0") + " XP", GUI.skin.label);
            var unlocked = AchievementManager.GetViews().Where(x => x.Unlocked).Take(7).ToList();
            string achievements = unlocked.Count == 0 ? "Noch keine Erfolge freigeschaltet." : string.Join("\n", unlocked.Select(x => "🏆 " + x.Name + " · " + x.Tier));
            GUI.Label(new Rect(box.x + 16f, box.y + 150f, box.width - 32f, 240f), achievements, GUI.skin.label);
            Rect open = new Rect(box.x + 16f, box.y + 398f, box.width - 32f, 42f);
            Rect back = new Rect(box.x + 16f, box.y + 450f, box.width - 32f, 38f);
            DrawManualButton(open, "🏆 Alle Erfolge öffnen");
            DrawManualButton(back, "← ZURÜCK");
            if (ManualClicked(open))
            {
                CloseInteriorMenu();
                FairgroundManagerMenu.OpenTabFromExternal("Achievements");
            }
            else if (ManualClicked(back)) { interiorPage = 0; interiorAction = "Wähle eine Wohnwagen-Funktion."; }
        }

        /// <summary>
        /// Flips the remembered state and applies it to all lights under the shell.
        /// </summary>
        private static void ToggleInteriorLights()
        {
            interiorLightsOn = !interiorLightsOn;
            SetInteriorLights(interiorLightsOn);
            interiorAction = interiorLightsOn ? "✓ Wohnwagenlicht eingeschaltet." : "✓ Wohnwagenlicht ausgeschaltet.";
        }

        /// <summary>
        /// Searches inactive children too, so lights are switched even while the shell is hidden.
        /// It does nothing before the shell exists.
        /// </summary>
        private static void SetInteriorLights(bool enabled)
        {
            if (interiorRoot == null) return;
            Light[] lights = interiorRoot.GetComponentsInChildren<Light>(true);
            foreach (Light light in lights)
            {
                if (light != null) light.enabled = enabled;
            }
        }

        /// <summary>
        /// Only draws: a box that brightens while the mouse is over it, plus the label.
        /// ManualClicked detects clicks separately, so both must be given the same Rect.
        /// </summary>
        private static void DrawManualButton(Rect rect, string text)
        {
            Vector2 mouse = GetGuiMousePosition();
            bool hovered = rect.Contains(mouse);
            Color old = GUI.color;
            GUI.color = hovered ? new Color(0.46f, 0.49f, 0.55f, 0.98f) : new Color(0.30f, 0.32f, 0.36f, 0.94f);
            GUI.Box(rect, GUIContent.none);
            GUI.color = old;
            GUI.Label(new Rect(rect.x + 10f, rect.y + 8f, rect.width - 20f, rect.height - 12f), text, GUI.skin.label);
        }

        /// <summary>
        /// Reports a click inside rect when the Input System left button went down this frame. The
        /// first matching rect records the frame number, and every later call in that frame returns
        /// false. One press therefore triggers at most one action, even if the GUI code runs
        /// several times in a frame.
        /// </summary>
        private static bool ManualClicked(Rect rect)
        {
            if (lastInteriorClickFrame == Time.frameCount) return false;
            Mouse mouse = Mouse.current;
            if (mouse == null || !mouse.leftButton.wasPressedThisFrame) return false;
            Vector2 point = GetGuiMousePosition();
            if (!rect.Contains(point)) return false;
            lastInteriorClickFrame = Time.frameCount;
            ModLog.Debug(Prefix + " Manueller Wohnwagen-Klick bei " + point.x.ToString("0") + "/" + point.y.ToString("0"));
            return true;
        }

        /// <summary>
        /// Converts the Input System pointer, whose origin is bottom-left, to IMGUI coordinates
        /// with a top-left origin by flipping y. On a 1080 px tall screen, mouse y 100 becomes GUI
        /// y 980. Without a mouse it returns a point far off-screen that no rect contains.
        /// </summary>
        private static Vector2 GetGuiMousePosition()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null) return new Vector2(-1000f, -1000f);
            Vector2 p = mouse.position.ReadValue();
            return new Vector2(p.x, Screen.height - p.y);
        }

        /// <summary>
        /// Number-key shortcuts, active only on the main page; on any sub-page they do nothing.
        /// Keys 1 and 2 both open page 2, key 3 opens page 3 and key 4 opens page 4. Any other
        /// number leaves the page unchanged.
        /// </summary>
        private static void ExecuteInteriorAction(int action)
        {
            if (interiorPage != 0)
            {
                return;
            }
            switch (action)
            {
                case 1:
                    interiorPage = 2;
                    interiorAction = "Vorrat ansehen, trinken oder auffüllen.";
                    break;
                case 2:
                    interiorPage = 2;
                    interiorAction = "Vorrat ansehen, trinken oder auffüllen.";
                    break;
                case 3:
                    interiorPage = 3;
                    interiorAction = "Ausruhen ohne Multiplayer-Zeitmanipulation.";
                    break;
                case 4:
                    interiorPage = 4;
                    interiorAction = "Dein mobiles Schaustellerbüro.";
                    break;
            }
        }

        /// <summary>
        /// Draws the enter prompt at the bottom centre, at most 430 px wide, with the caravan name
        /// and the distance to one decimal.
        /// </summary>
        private static void DrawWorldPrompt()
        {
            GUI.depth = -16000;
            float width = Math.Min(430f, Screen.width - 30f);
            Rect rect = new Rect((Screen.width - width) / 2f, Screen.height - 112f, width, 72f);
            Color oldColor = GUI.color;
            GUI.color = new Color(0.05f, 0.06f, 0.09f, 0.94f);
            GUI.Box(rect, GUIContent.none);
            GUI.color = oldColor;
            GUI.Label(new Rect(rect.x + 16f, rect.y + 9f, rect.width - 32f, 23f), "🚪 " + nearWorldCaravanName, GUI.skin.label);
            GUI.Label(new Rect(rect.x + 16f, rect.y + 35f, rect.width - 32f, 22f), "E – Wohnwagen betreten · " + nearWorldCaravanDistance.ToString("0.0") + " m", GUI.skin.label);
        }
    }
}
