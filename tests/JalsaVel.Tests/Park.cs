using System.Globalization;

namespace JalsaVel.Tests;

/// <summary>The park scene as the game lays it out, as start script snippets: Player first, then the rides.</summary>
internal static class Park
{
    /// <summary>The park scene with the local player (Human_Male: PlayerMovement, bnl) at the origin.</summary>
    internal const string Player = """
        scene Altwalder_Kirmes 2
        spawn Human_Male PlayerMovement bnl position=0,0,0
        set - Il2Cpp.PlayerMovement.Instance=@/Human_Male

        """;

    /// <summary>Break Dance, its operator seat 2 m from the player: ride controller and login station, chip stand,
    /// till (Geldkassette, 3 m), cashier job bound to the till, operator job with its AI (on), a gondola seat
    /// (cam_1); the Ride_Rights_Manager holds its three logins (IDs 1 station, 2 cashier, 3 operator).</summary>
    internal const string Breakdance = """
        spawn ---Ride---/Breakdance/Seat_Pos_Operator position=2,0,0
        spawn ---Ride---/Breakdance/Ride_Controller Ride_Controller position=2,0,0
        spawn ---Ride---/Breakdance/Rights_Controller Ride_Rights_Controller ID=1 Ride_Controller=@/---Ride---/Breakdance/Ride_Controller position=2,0,0
        spawn ---Ride---/Breakdance/Chips Token_Controller position=3,0,1
        spawn ---Ride---/Breakdance/Kasse/Geldkassette Checkout Token_Controller=@/---Ride---/Breakdance/Chips Ride_Rights_Controller=@/---Ride---/Breakdance/Rights_Controller position=3,0,0
        spawn ---Ride---/Breakdance/Kasse/Cashier_Job Ride_Job ID=2 Is_Cashier=true Ride_Name=Breakdance Rights_Inputs=@/---Ride---/Breakdance/Kasse/Geldkassette
        spawn ---Ride---/Breakdance/Operator_Job/KI KI_Ride_Operator
        spawn ---Ride---/Breakdance/Operator_Job Ride_Job ID=3 Ride_Name=Breakdance KI_Employee=@/---Ride---/Breakdance/Operator_Job/KI AI_On=true
        spawn ---Ride---/Breakdance/Gondel_1/cam_1 position=5,1,0
        spawn Ride_Rights_Manager Ride_Rights_Manager ride_Logins=@/---Ride---/Breakdance/Rights_Controller,@/---Ride---/Breakdance/Kasse/Cashier_Job,@/---Ride---/Breakdance/Operator_Job
        set - Il2Cpp.Ride_Rights_Manager.Instance=@/Ride_Rights_Manager

        """;

    /// <summary>Explosion (SkyShot), 30 m away, out of purchase range: operator seat, chip stand, a gondola seat (cam_1).</summary>
    internal const string SkyShot = """
        spawn ---Ride---/SkyShot/Seat_Pos_Operator position=30,0,0
        spawn ---Ride---/SkyShot/Chips Token_Controller position=31,0,0
        spawn ---Ride---/SkyShot/Gondel_1/cam_1 position=33,1,0

        """;

    /// <summary>Three visitors, each holding out a ride chip: /Peeps/Peep_N/Chip (N = 1…3).</summary>
    internal const string Visitors = """
        spawn Peeps/Peep_1 Peep
        spawn Peeps/Peep_1/Chip Ride_Token peep=@/Peeps/Peep_1
        spawn Peeps/Peep_2 Peep
        spawn Peeps/Peep_2/Chip Ride_Token peep=@/Peeps/Peep_2
        spawn Peeps/Peep_3 Peep
        spawn Peeps/Peep_3/Chip Ride_Token peep=@/Peeps/Peep_3

        """;
}

/// <summary>Clicks on an on-screen keyboard of the manager menu, as start script lines.</summary>
internal static class OnScreenKeyboard
{
    /// <summary>Rows of equal keys, gap apart, each its share of the width centred, row r at y + r × step.</summary>
    internal static string Type(string text, string[] rows, float[] shares, float x, float width, float gap, float y, float step) =>
        string.Concat(text.Select(c =>
        {
            if (c == ' ') return "click Leerzeichen\n";
            var row = Array.FindIndex(rows, r => r.Contains(c));
            float rowWidth = width * shares[row], key = (rowWidth - gap * (rows[row].Length - 1)) / rows[row].Length;
            return string.Create(CultureInfo.InvariantCulture, $"click {x + (width - rowWidth) / 2f + rows[row].IndexOf(c) * (key + gap) + key / 2f:0.#} {y + row * step}\n");
        }));
}
