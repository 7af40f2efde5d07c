// Stand-in for the game's own classes: rides, their login rights, jobs, checkouts and chip hand-in.
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Il2Cpp
{
    public class Ride_Rights_Manager : MonoBehaviour
    {
        public static Ride_Rights_Manager Instance;

        public List<Ride_Login> ride_Logins = new();

        /// <summary>A player asks for the login right with this ID: every free login with that ID takes him.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ksa(byte id, bnl player)
        {
            foreach (var login in ride_Logins)
            {
                if (login && login.ID == id && login.Current_Player == null)
                    login.Current_Player = player;
            }
        }
    }

    /// <summary>A place a player logs in at: a ride's control station or a job (cashier, operator).</summary>
    public class Ride_Login : MonoBehaviour
    {
        public byte ID;

        public virtual bnl Current_Player { get; set; }

        /// <summary>Logs this player out if he holds the login.</summary>
        public void jgc(bnl player)
        {
            if (Current_Player == player)
                Current_Player = null;
        }
    }

    public class Ride_Rights_Controller : Ride_Login
    {
        public Button Login_In_Button;
        public bool Player_Available = true;
        public Ride_Controller Ride_Controller;
        public KI_Ride_Operator KI_Ride_Operator;

        public override bnl Current_Player
        {
            get => base.Current_Player;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => base.Current_Player = value;
        }
    }

    public class Ride_Job : Ride_Login
    {
        private bool aiOn;

        public bool Is_Cashier;
        public string Ride_Name;
        public Button Button;
        public MonoBehaviour KI_Employee;
        /// <summary>The objects this job works at, e.g. its checkout.</summary>
        public List<MonoBehaviour> Rights_Inputs = new();

        public override bnl Current_Player
        {
            get => base.Current_Player;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => base.Current_Player = value;
        }

        /// <summary>Whether the game's AI does this job; the AI employee works only while it is on.</summary>
        public bool AI_On
        {
            get => aiOn;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                aiOn = value;
                if (KI_Employee)
                    KI_Employee.enabled = value;
            }
        }
    }

    public class Ride_Controller : MonoBehaviour
    {
        public bool Ride_Started;
    }

    public class KI_Ride_Operator : MonoBehaviour
    {
        public bool Is_Actively_Operating;
    }

    public class Ride_Seat : MonoBehaviour
    {
        public Basic_Seating_Pos Basic_Seating_Pos;
    }

    public class Basic_Seating_Pos : MonoBehaviour
    {
        public bnl Steam_Player;
        public Transform Player_Seating_Pos;
    }

    /// <summary>A ride's cash box: the visitor in c_Peep pays Price when the game completes the sale.</summary>
    public class Checkout : MonoBehaviour
    {
        public Peep c_Peep;
        public int Price;
        public bool KI;
        public bool Is_Open;
        public Ride_Rights_Controller Ride_Rights_Controller;
        public Token_Controller Token_Controller;
        public KI_Ride_Operator KI_Ride_Operator;
        public Basic_Seating_Pos Basic_Seating_Pos;
        public Ride_Seat Ride_Seat;
        public bnl Steam_player;
        public bool Can_opearted_Stay;
        public bool Player_In_In;

        // The game's three ways to complete a sale (each is hooked by the mod).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void dnn() => Sell();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ira() => Sell();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void kam() => Sell();

        /// <summary>An open checkout hands its paying customer over to the ride and is free for the next one.</summary>
        private void Sell()
        {
            if (Is_Open && c_Peep)
                c_Peep = null;
        }
    }

    /// <summary>Where visitors hand in their ride chips (Ride_Token).</summary>
    public class Token_Controller : MonoBehaviour
    {
        public int Collected_Tokens;
        public List<Ride_Token> Clickable_Tokens = new();

        /// <summary>The AI operator takes a chip; true when it was one waiting to be taken.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool KI_Clicked(Ride_Token token) => Take(token);

        /// <summary>The player clicks a chip to take it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void On_Clicked(Ride_Token token) => Take(token);

        private bool Take(Ride_Token token)
        {
            if (!token || !Clickable_Tokens.Remove(token))
                return false;
            Collected_Tokens++;
            return true;
        }
    }

    /// <summary>A ride chip held out by a visitor.</summary>
    public class Ride_Token : MonoBehaviour
    {
        public Peep peep;
    }
}
