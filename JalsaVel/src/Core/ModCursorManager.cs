using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalsaVel.Core;

/// <summary>
/// Frees the mouse cursor for the mod's windows. Each window holds the cursor under its own key
/// (owner); the cursor stays free while any owner holds it. The game locks the cursor again on its
/// own, so the holding window calls Maintain on every late frame. The state from before the first
/// owner is put back once the last owner lets go.
/// </summary>
internal static class ModCursorManager
{
    private static readonly HashSet<string> Owners = new(StringComparer.Ordinal);
    private static bool savedVisible;
    private static CursorLockMode savedLockState;

    internal static void Acquire(string owner)
    {
        if (Owners.Count == 0)
        {
            savedVisible = Cursor.visible;
            savedLockState = Cursor.lockState;
        }
        Owners.Add(owner);
        Unlock();
    }

    /// <summary>
    /// Releasing an owner that holds nothing changes nothing, so it is safe on every frame.
    /// </summary>
    internal static void Release(string owner)
    {
        if (!Owners.Remove(owner) || Owners.Count > 0)
            return;
        Cursor.lockState = savedLockState;
        Cursor.visible = savedVisible;
    }

    /// <summary>
    /// Keeps the cursor held under owner and frees it again for this frame.
    /// </summary>
    internal static void Maintain(string owner)
    {
        if (!Owners.Contains(owner))
            Acquire(owner);
        else
            Unlock();
    }

    /// <summary>
    /// Holds or releases the cursor for owner according to active; called on every late frame.
    /// </summary>
    internal static void SetOwnerActive(string owner, bool active)
    {
        if (active)
        {
            if (!Owners.Contains(owner))
                Acquire(owner);
        }
        else
        {
            Release(owner);
        }
    }

    private static void Unlock()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }
}
