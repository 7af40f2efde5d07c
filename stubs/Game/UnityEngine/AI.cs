// Stand-in for the game's engine (Unity): the navigation mesh answers with the given point and a straight path.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshQueryFilter
    {
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Il2CppStructArray<Vector3> corners { get; internal set; } = new Vector3[0];
    }

    public static class NavMesh
    {
        /// <summary>Every point is walkable: the nearest one is the point itself.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }

        /// <summary>A straight path from source to target.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
