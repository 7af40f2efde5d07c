// Stand-in for the game's own classes: stand staff and the game booths (box machine, high striker, ring toss, shooting, derby).
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace Il2Cpp
{
    /// <summary>The employee serving at a food or drinks stand.</summary>
    public class Store_Employee : MonoBehaviour
    {
        public bool on;
        public List<Shutter_Controller> Shutter_Controllers = new();

        /// <summary>Opens or closes the stand's service.</summary>
        public void dzv(bool value) => on = value;
    }

    public class Shutter_Controller : MonoBehaviour
    {
    }

    public class Collect_Stand_Token_Employee : MonoBehaviour
    {
    }

    public class Box_Machine_Controller : MonoBehaviour
    {
        public bool score_Finish;
        public int Score;
    }

    public class High_Striker_Game : MonoBehaviour
    {
        public bool gameRunning;
        public int Score;
    }

    public class Ringt_Toss_Controller : MonoBehaviour
    {
        public List<Peep> waiting_Peeps = new();
        public List<Ring_Toss_Game> ring_Toss_Games = new();
    }

    public class Ring_Toss_Game : MonoBehaviour
    {
        public bool player_In;
        /// <summary>The routine of the visitor playing here, or null.</summary>
        public Il2CppSystem.Object peep_Routine;
    }

    public class Shooting_Both_Controller : MonoBehaviour
    {
        public List<Peep> waiting_Peeps = new();
        public List<Shooting_Booth_Game> Shooting_Booth_Games = new();
    }

    public class Shooting_Booth_Game : MonoBehaviour
    {
        /// <summary>The station's counter, which changes as it is played.</summary>
        public int Counter;

        public int mnk() => Counter;
    }

    public class Derby_Controller : MonoBehaviour
    {
        public bool Racing;
        /// <summary>Visitors taking part.</summary>
        public int Participants;

        public bool mej() => Racing;

        public int meq() => Participants;
    }
}
