// Stand-in for the game's own classes: the player, the main menu and the Steam session (with Steamworks' CSteamID).
using Il2CppSteamworks;
using UnityEngine;

namespace Il2CppSteamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
    }
}

namespace Il2Cpp
{
    /// <summary>A player in the session.</summary>
    public class bnl : MonoBehaviour
    {
        public CSteamID steam_ID;
    }

    public class Steam_Manager : MonoBehaviour
    {
        /// <summary>The joined lobby; null in single player.</summary>
        public static CSteamID? Lobby;
        public static bool Is_Owner;
        /// <summary>The local player, or null.</summary>
        public static bnl Steam_Player;
    }

    public class PlayerMovement : MonoBehaviour
    {
        public static PlayerMovement Instance;
        public static bool Block_Moving;
        public static bool Block_Zoom;

        public bool Lock_Cam_Rotation;
        public bool Locked_Free_View;
        public bool locked_Free_View;
        public bool stop_Head_Moving;
        public bool move_Head_Up_Down = true;
        public Vector2 moving;
        public Vector2 to_Moving;
        public Vector3 moveDirection;
        public CharacterController controller;
        public AudioListener AudioListener;
        public Transform cam_Trans;
    }

    public class Menu_Manager : MonoBehaviour
    {
        public GameObject Main_Menu;
    }
}
