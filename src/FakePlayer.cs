using Kiln.Api.Game;

namespace Kiln.TestKit;

/// <summary>
/// One fake player: what the loaded game code reads about them, returned by
/// <see cref="HarnessPlayers.Join"/>, listed by <see cref="HarnessPlayers.All"/>. Phases (checkable
/// with <see cref="InGame"/> after the step the test's read came from): a join is in the snapshot
/// from the next step on; a leave takes effect at the next step as well, and the player stays present
/// until then. Every value change is visible from the next step on.
/// </summary>
public sealed class FakePlayer
{
    /// <summary>
    /// Joining and Leaving are the states between a call and the next step; InGame counts Leaving
    /// as still present.
    /// </summary>
    internal enum Stage { Joining, InGame, Leaving, Left }

    /// <summary>
    /// Its Lock guards the position and Phase, shared with the fake's step work.
    /// </summary>
    private readonly PlayersFake _owner;
    private WorldPosition? _position;

    internal FakePlayer(PlayersFake owner, string name, ulong steamId, int slot, uint handle,
        PlayerPermissions rights, bool isAdmin, uint userGroupId, WorldPosition? position)
    {
        _owner = owner;
        Name = name;
        SteamId = steamId;
        Slot = slot;
        Handle = handle;
        Rights = rights;
        IsAdmin = isAdmin;
        UserGroupId = userGroupId;
        _position = position;
    }

    public string Name { get; }
    public ulong SteamId { get; }
    public int Slot { get; }

    /// <summary>Slot + 1, the game's own mapping; the same entity the players scene's prefab spawner created.</summary>
    public EntityId Entity => new((uint)(Slot + 1));

    /// <summary>
    /// Fixed at the join, in the game's own space; a UI read inside a player handler (before the game
    /// writes its popups on the tick thread) therefore sees the rights even without a UI probe fake.
    /// </summary>
    public PlayerPermissions Rights { get; }

    /// <summary>
    /// The UserBits::IsAdmin bit as the test remapped it (admin has no guaranteed own bit in the game's
    /// own space); set or unset in <see cref="Rights"/> as well.
    /// </summary>
    public bool IsAdmin { get; }

    /// <summary>A configured user group's id (0 = none); a live UserController overwrites what a read returns.</summary>
    public uint UserGroupId { get; }

    internal uint Handle { get; }
    internal Stage Phase { get; set; }
    internal ulong JoinedStep { get; set; }

    /// <summary>What a position probe reported from the last step on; what the tick path reads back.</summary>
    internal WorldPosition? SeenPosition { get; set; }
    /// <summary>
    /// Locked so a test thread setting Position and the tick thread reading it see whole values.
    /// </summary>
    internal WorldPosition? LivePosition { get { lock (_owner.Lock) return _position; } }

    /// <summary>
    /// What the position probe reports from the next step on (a move counts in its value-change
    /// series); <c>null</c> makes the probe fail for this player. Tests reading what the level scene
    /// reported wait two steps after the change: the probe reads a step after position-processing,
    /// the level scene runs after that, so its reaction is one more step away.
    /// </summary>
    public WorldPosition? Position
    {
        get => LivePosition;
        set { lock (_owner.Lock) _position = value; }
    }

    /// <summary>Joined and present at the last harness step (not leaving, not gone).</summary>
    public bool InGame { get { lock (_owner.Lock) return Phase is Stage.InGame or Stage.Leaving; } }

    /// <summary>
    /// Starts leaving: from the next step on the players subsystem's map, Joined, Left,
    /// PlayerLeftEvent and an invalidated list say it is gone. False when already leaving or gone.
    /// </summary>
    public bool Leave() => _owner.Leave(this);

    /// <summary>The record the players table hands out, with the position of the last scan.</summary>
    internal unsafe PlayersAbi.Player Native(uint state)
    {
        var p = new PlayersAbi.Player
        {
            Size = (uint)sizeof(PlayersAbi.Player),
            Entity = Entity.Value,
            Slot = (uint)Slot,
            State = state,
            Flags = PlayersAbi.HasSteamId | PlayersAbi.HasAdmin | PlayersAbi.HasPermissions,
            Permissions = (uint)Rights,
            UserGroup = UserGroupId,
            Handle = Handle,
            IsAdmin = IsAdmin ? (byte)1 : (byte)0,
            SteamId = SteamId,
            JoinedStep = JoinedStep,
        };
        if (SeenPosition is { } at)
        {
            p.Flags |= PlayersAbi.HasPosition;
            (p.X, p.Y, p.Z) = (at.X, at.Y, at.Z);
        }
        var name = System.Text.Encoding.UTF8.GetBytes(Name);
        p.NameLen = (uint)name.Length;
        name.CopyTo(new Span<byte>(p.Name, PlayersAbi.NameMax));
        return p;
    }

    /// <summary>
    /// Entity is derived from Slot, so this text never depends on the fake's state.
    /// </summary>
    public override string ToString() => $"{Name} (entity {Entity}, steam {SteamId})";
}
