/*
 * Works out and pays a wage to the local player for selling a ride ticket at a game checkout.
 * Quote returns zero unless cashier rewards are enabled, the price is positive, the local player
 * holds a cashier job tied to this checkout or ride, and that player is at the register. Credit
 * pays the wage through MoneyManager.AddMoney and records statistics only when money was actually
 * added.
 */
using Il2Cpp;
using UnityEngine;
using JalsaVel.UI;

namespace JalsaVel.Core;

internal static class NativeCashierWages
{
    internal static decimal Quote(Checkout checkout, string ride, int priceCents)
    {
        var settings = ModSettings.Current;
        if (!settings.EnableCashierRewards || priceCents <= 0
            || !HasNativeJob(checkout, ride) || !IsAtRegister(checkout))
        {
            return 0m;
        }

        // FunHouse pays a fixed 5 whatever the price. Otherwise the wage is a percentage; for
        // example, 450 cents at 10 percent gives 0.45, and a multiplier of 1.5 gives 0.675, which
        // rounds to 0.68.
        var reward = string.Equals(ride, "FunHouse", StringComparison.OrdinalIgnoreCase)
            ? 5m
            : decimal.Round((decimal)priceCents / 100m * (Math.Max(0m, settings.CashierRewardPercent) / 100m), 2, MidpointRounding.AwayFromZero);
        return decimal.Round(reward * OnlineManager.CashierBonusMultiplier, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A local cashier job that has at least one Checkout among its inputs matches only that exact
    /// checkout. A job with no checkout inputs matches by ride name instead.
    /// </summary>
    private static bool HasNativeJob(Checkout checkout, string ride)
    {
        var rights = Ride_Rights_Manager.Instance;
        if (!rights || rights.ride_Logins is null)
        {
            return false;
        }

        foreach (var login in rights.ride_Logins)
        {
            // TryCast converts the IL2CPP object to Ride_Job. The boolean tests are Unity's checks
            // for destroyed objects.
            var job = login ? login.TryCast<Ride_Job>() : null;
            if (!job || !job.Is_Cashier || !RideLoginLockManager.IsLocal(job.Current_Player))
            {
                continue;
            }

            var connected = false;
            if (job.Rights_Inputs is not null)
            {
                foreach (var input in job.Rights_Inputs)
                {
                    var assignedCheckout = input ? input.TryCast<Checkout>() : null;
                    if (assignedCheckout)
                    {
                        connected = true;
                        if (assignedCheckout == checkout)
                        {
                            return true;
                        }
                    }
                }
            }

            if (!connected
                && string.Equals(RideLoginLockManager.ResolveName(job), ride, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Uses the checkout's own seat, or the ride seat's seat when the checkout has none. A checkout
    /// held by another player fails at once. If the seat has a Steam_Player, that player decides;
    /// otherwise the local player's transform must sit under Player_Seating_Pos. With no seat at
    /// all, the checkout flags and a local Steam_player are required.
    /// </summary>
    private static bool IsAtRegister(Checkout checkout)
    {
        var seat = checkout.Basic_Seating_Pos;
        if (!seat && checkout.Ride_Seat)
        {
            seat = checkout.Ride_Seat.Basic_Seating_Pos;
        }
        if (checkout.Steam_player is not null && !RideLoginLockManager.IsLocal(checkout.Steam_player))
        {
            return false;
        }
        if (seat)
        {
            if (seat.Steam_Player is not null)
            {
                return RideLoginLockManager.IsLocal(seat.Steam_Player);
            }
            var player = PlayerMovement.Instance;
            var playerSeat = seat.Player_Seating_Pos;
            return player && playerSeat && player.transform.IsChildOf(playerSeat.transform);
        }
        return checkout.Can_opearted_Stay
               && checkout.Player_In_In
               && RideLoginLockManager.IsLocal(checkout.Steam_player);
    }

    /// <summary>
    /// A zero or negative wage adds nothing, so no statistics, task progress or message are
    /// recorded.
    /// </summary>
    internal static void Credit(string ride, decimal wages)
    {
        var credited = MoneyManager.AddMoney(wages, "Kassieren", ride, nameof(Credit));
        if (credited > 0m)
        {
            EconomyStatistics.RecordIncome(IncomeKind.CashierSale, credited);
            ProgressionTaskManager.RecordTicketSale();
            Hud.ShowMessage($"Kassenlohn für verkauftes Ticket: +{credited:N2} €", 3f);
        }
    }
}
