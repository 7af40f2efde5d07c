// Stand-in for the game's own classes: visitors (peeps), their movement and the visitor controller.
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Il2Cpp
{
    /// <summary>A visitor's mode.</summary>
    public enum re { Mode_None, Mode_Shopping }

    /// <summary>The visitor controller's mode.</summary>
    public enum sd { Mode_Normal }

    /// <summary>A value the game passes along with a walk order.</summary>
    public struct ra { }

    public class Peep_Controller : MonoBehaviour
    {
        public static Peep_Controller Instance;

        public int Current_Peeps;
        public sd Mode;
        public List<Peep> peepList = new();
    }

    public class Peep : MonoBehaviour
    {
        public re Peep_Mode;
        public Peep_Moving Peep_Moving;
        /// <summary>What the visitor is busy with, or null.</summary>
        public MonoBehaviour Point_Of_Interest;
        public string PoI_Name;

        /// <summary>Sends the visitor to the destination; the stand-in has him arrive at once.</summary>
        public void gtk(Vector3 destination, float arg1, float arg2, ra arg3, Il2CppSystem.Object arg4,
            bool arg5, bool arg6, bool arg7, bool arg8, uint arg9, bool arg10)
        {
            transform.position = destination;
            if (Peep_Moving)
                Peep_Moving.transform.position = destination;
        }
    }

    public class Peep_Moving : MonoBehaviour
    {
        public NavMeshQueryFilter walkableFilter;
        public bool forceNavMeshPathForCurrentDestination;

        public Vector3 Current_Pos => transform.position;
    }
}
