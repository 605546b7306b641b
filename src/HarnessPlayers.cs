using Kiln.Api.Game;

namespace Kiln.TestKit;

/// <summary>
/// The fake players on <see cref="KilnHarness.Players"/>: join, leave and look. A join or a leave
/// takes effect at the next step, after the players subsystem hears <see cref="PlayerJoinedEvent"/> /
/// <see cref="PlayerLeftEvent"/>, so Joined/Left, the players list and the events agree with the
/// native snapshot they mean to fake; tests await one or a few steps before reading them.
/// </summary>
public sealed class HarnessPlayers
{
    private readonly KilnHarness _harness;

    internal HarnessPlayers(KilnHarness harness) => _harness = harness;

    /// <summary>16: a dedicated Enshrouded server's slots.</summary>
    public int Slots => PlayersFake.Slots;

    /// <summary>
    /// Joins a player at a free slot. It becomes in-game at the next step (queryable through
    /// <see cref="FakePlayer.Entity"/>, <see cref="Players.Find"/>, <see cref="Players.Joined"/> and an
    /// event handler); leaving is just as deferred. Fails when <see cref="Slots"/> are taken.
    /// </summary>
    /// <param name="name">At most 127 bytes of UTF-8.</param>
    /// <param name="steamId">A Steam id; unique when 0, which mints one from the harness seed.</param>
    /// <param name="rights">In the game's own space: the UserRights bits, the remapped admin bit, and Granted to add every known right.</param>
    /// <param name="isAdmin">The admin bit in the game's own space (remapped), without touching other rights.</param>
    /// <param name="position">Where the positions probe reports the player, before the test moves it; null starts at the origin.</param>
    /// <param name="userGroupId">The id of a user group the server config holds; 0 is no group.</param>
    public FakePlayer Join(string name, ulong steamId = 0, PlayerPermissions rights = 0, bool isAdmin = false,
        WorldPosition? position = null, uint userGroupId = 0)
    {
        // Null and empty names are refused before the byte count, which needs a string.
        ArgumentException.ThrowIfNullOrEmpty(name);
        // The limit is in UTF-8 bytes, not chars: a 64-char name of two-byte letters is 128 bytes
        // and is refused.
        if (System.Text.Encoding.UTF8.GetByteCount(name) >= PlayersAbi.NameMax)
            throw new ArgumentException("a player name has at most 127 bytes of UTF-8", nameof(name));
        // Throws when no players fake is present; the slot limit and the steam id minting happen
        // inside the fake.
        return _harness.PlayersFakeOrThrow.Join(name, steamId, rights, isAdmin, position, userGroupId);
    }

    /// <summary>
    /// The present fake players, in slot order: joined ones, and ones whose leave has not happened yet
    /// at the last step; a player gone at the last step is no longer among them. The same snapshot
    /// <see cref="Players.All"/> reads.
    /// </summary>
    public IReadOnlyList<FakePlayer> All => _harness.PlayersFakeOrThrow.Present;
}
