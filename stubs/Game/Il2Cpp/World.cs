// Stand-in for the game's own classes: the weather.
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace Il2Cpp
{
    public class Weather_Controller : MonoBehaviour
    {
        public int c_Weather_ID;
        /// <summary>The weather profiles; c_Weather_ID indexes them.</summary>
        public List<Il2CppSystem.Object> Weathers = new();

        /// <summary>Switches to the weather profile with this index; an index outside the profiles is ignored.</summary>
        public void kqn(int id)
        {
            if (id >= 0 && id < Weathers.Count)
                c_Weather_ID = id;
        }
    }
}
