// Stand-in for the game's engine (Unity): cameras as values (nothing is rendered); Camera.main follows Unity's rule.
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private static Camera current;

        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        /// <summary>Makes the camera the one that renders next.</summary>
        public static void SetupCurrent(Camera cam) => current = cam;
    }

    public sealed class AudioListener : Behaviour
    {
    }
}
