/*
 * Keeps a set of friended player ids and writes it to a JSON file after every change. Initialize
 * loads or creates the file, replaces a missing set with an empty one and saves at once; it should
 * run first so the stored ids are loaded.
 */
namespace JalsaVel.Core;

internal static class FriendManager
{
    private sealed class FriendSave
    {
        public HashSet<long> PlayerIds { get; set; } = new();
    }

    private static FriendSave save = new();

    internal static void Initialize()
    {
        save = JsonFile.LoadOrCreate(ModPaths.FriendsFile, () => new FriendSave());
        save.PlayerIds ??= new();
        Persist();
    }

    internal static bool Contains(long playerId)
    {
        return save.PlayerIds.Contains(playerId);
    }

    internal static IReadOnlyCollection<long> GetIds()
    {
        // Returns the live set, not a copy, so later changes show through.
        return save.PlayerIds;
    }

    /// <summary>Adds or removes a friend and returns true when the player is friended afterwards.</summary>
    internal static bool Toggle(long playerId)
    {
        // Add returns false when the id is already present, and that case removes the id instead.
        bool added = save.PlayerIds.Add(playerId);

        if (!added)
        {
            save.PlayerIds.Remove(playerId);
        }

        Persist();
        return added;
    }

    internal static bool Remove(long playerId)
    {
        bool removed = save.PlayerIds.Remove(playerId);

        if (removed)
        {
            Persist();
        }

        return removed;
    }

    private static void Persist()
    {
        JsonFile.Save(ModPaths.FriendsFile, save);
    }
}
