/*
 * Adds fake players through the harness and reads them back through the unmanaged kiln.players
 * function table, using pointers and stack buffers. Joins and leaves take effect at the next step,
 * and each step records a Left event that the Events call returns after a mark. The Position call
 * reads the value stored at the last step, while ProbePosition reads the live value, but only on
 * the tick thread. Join checks the player's name, steam id and the server's 16 slots, and FindName
 * prefers an exact name match over a case-insensitive one.
 */
using System.Text;
using Kiln.Api.Game;
using Xunit;

namespace Kiln.TestKit.Tests;

/// <summary>The fake players and the kiln.players table.</summary>
public sealed unsafe class PlayersTests
{
    /// <summary>
    /// Fetches version 1 of the kiln.players service and treats it as a pointer to the ABI table.
    /// </summary>
    private static PlayersAbi.Table* Table => (PlayersAbi.Table*)Services.Get("kiln.players", 1);

    [Fact]
    public void JoinedPlayersAreInGameFromTheNextStepAndReadBackThroughTheTable()
    {
        using var harness = new KilnHarness();
        var alice = harness.Players.Join("alice", position: new WorldPosition(1, 2, 3));
        var bob = harness.Players.Join("Bob", steamId: 42, userGroupId: 1);
        // A joined player is only counted as in game after the next step.
        Assert.False(alice.InGame);
        harness.Step();
        Assert.True(alice.InGame);
        Assert.Equal([alice, bob], harness.Players.All);

        // The caller sets Size to the size of the struct before calling Status.
        var status = new PlayersAbi.Status { Size = (uint)sizeof(PlayersAbi.Status) };
        Assert.Equal(FakeTables.Ok, Table->Status(&status));
        Assert.Equal((2u, 2u, 16u), (status.InGame, status.Connected, status.Slots));
        var list = stackalloc PlayersAbi.Player[2];
        uint count;
        // A buffer of one entry is too small for two players; the call still reports through count
        // that 2 are needed.
        Assert.Equal(FakeTables.BufferTooSmall, Table->List(1, list, 1, &count));
        Assert.Equal(2u, count);
        Assert.Equal(FakeTables.Ok, Table->List(1, list, 2, &count));
        Assert.Equal("Bob", PlayersFake.NameOf(list[1]));

        PlayersAbi.Player found;
        Assert.Equal(FakeTables.Ok, Table->Get(bob.Entity.Value, &found));
        // Bob's steam id and user group are the values passed to Join.
        Assert.Equal((42UL, 1u, 2u), (found.SteamId, found.UserGroup, found.State));
        Assert.Equal(FakeTables.Ok, Table->FindSteamId(42, &found));
        Assert.Equal(bob.Entity.Value, found.Entity);

        PlayersAbi.Vec3 at;
        alice.Position = new WorldPosition(4, 5, 6);
        // Position still gives X = 1, the value stored at the last step, not the 4 just set.
        Assert.Equal(FakeTables.Ok, Table->Position(alice.Entity.Value, &at));
        Assert.Equal(1, at.X);
        // Probing the live position outside the tick thread is refused.
        Assert.Equal(FakeTables.WrongThread, Table->ProbePosition(alice.Entity.Value, &at));
        // Inside Run the probe is allowed and sees the live X of 4; -1 marks a refused probe.
        Assert.Equal(4.0, harness.Run(() =>
        {
            PlayersAbi.Vec3 live;
            return Table->ProbePosition(alice.Entity.Value, &live) == FakeTables.Ok ? live.X : -1;
        }));

        // The sequence mark lets Events return only what happens after this point.
        var mark = Table->LastSeq();
        Assert.True(bob.Leave());
        // A second Leave returns false because the leave is already pending.
        Assert.False(bob.Leave());
        // Bob stays in the list until the next step applies the leave.
        Assert.Contains(bob, harness.Players.All);
        harness.Step();
        Assert.False(bob.InGame);
        Assert.Equal([alice], harness.Players.All);
        var events = stackalloc PlayersAbi.Event[4];
        Assert.Equal(FakeTables.Ok, Table->Events(mark, events, 4, &count));
        Assert.Equal(1u, count);
        Assert.Equal((PlayersAbi.EventLeft, "Bob"), (events[0].Kind, PlayersFake.NameOf(events[0].Player)));

        // Overriding the capability makes the table answer Unavailable.
        harness.Capabilities.Override("kiln.players", false);
        Assert.Equal(FakeTables.Unavailable, Table->List(1, list, 2, &count));
    }

    [Fact]
    public void JoinRefusesAFullServerBadNamesAndATakenSteamId()
    {
        using var harness = new KilnHarness();
        Assert.Throws<ArgumentException>(() => harness.Players.Join(""));
        // 64 copies of é take 128 bytes in UTF-8, while the 127 ASCII letters below take 127
        // bytes, so the first name is refused and the second accepted.
        Assert.Throws<ArgumentException>(() => harness.Players.Join(new string('é', 64)));
        harness.Players.Join(new string('a', 127), steamId: 7);
        Assert.Contains("is on the server already", Assert.Throws<InvalidOperationException>(() => harness.Players.Join("again", steamId: 7)).Message);
        // 15 more players fill the 16 slots. Players joined without a steam id still each get a
        // distinct one.
        for (var i = 1; i < 16; i++) harness.Players.Join("p" + i);
        Assert.Equal(16, harness.Players.All.Select(p => p.SteamId).Distinct().Count());
        Assert.Contains("the server is full", Assert.Throws<InvalidOperationException>(() => harness.Players.Join("seventeenth")).Message);
    }

    [Fact]
    public void JoinAndLeaveBetweenScansEmitNothingAndFindNamePrefersAnExactName()
    {
        using var harness = new KilnHarness();
        harness.Players.Join("BOB");
        harness.Players.Join("bob");
        harness.Step();
        var mark = Table->LastSeq();
        // ghost joins and leaves before the next step runs, so that step records no event for it.
        Assert.True(harness.Players.Join("ghost").Leave());
        harness.Step();
        uint count;
        var events = stackalloc PlayersAbi.Event[4];
        Assert.Equal(FakeTables.Ok, Table->Events(mark, events, 4, &count));
        Assert.Equal(0u, count);

        PlayersAbi.Player found;
        // An exact name match comes first; "Bob" has none, so it falls back to a case-insensitive
        // match, here BOB.
        foreach (var (query, name) in new[] { ("bob", "bob"), ("BOB", "BOB"), ("Bob", "BOB") })
        {
            var bytes = Encoding.UTF8.GetBytes(query);
            fixed (byte* b = bytes)
                Assert.Equal(FakeTables.Ok, Table->FindName(new NativeStr(b, (nuint)bytes.Length), &found));
            Assert.Equal(name, PlayersFake.NameOf(found));
        }
        fixed (byte* b = "nobody"u8)
            Assert.Equal(FakeTables.NotFound, Table->FindName(new NativeStr(b, 6), &found));
    }
}
