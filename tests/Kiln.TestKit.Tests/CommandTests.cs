using TestMods;
using Xunit;

namespace Kiln.TestKit.Tests;

/// <summary>Commands as the console and as players, and the permission files.</summary>
public sealed class CommandTests
{
    [Fact]
    public void ConsoleRunsAModsCommand()
    {
        using var harness = new KilnHarness();
        harness.Load<CommandMod>(new ModManifest("commands"));
        harness.Step();
        // The two spaces between the words come back as one in the line the command replies with.
        var result = harness.RunCommand("echo hello  there");
        Assert.True(result.Ok);
        Assert.Equal(["hello there"], result.Lines);
        // The console is not checked against the permission file: kick runs with no grant written.
        Assert.True(harness.RunCommand("kick someone").Ok);
    }

    [Fact]
    public void PlayersRunWhatTheirNameOrTheirGroupIsGranted()
    {
        using (var harness = new KilnHarness())
        {
            harness.Load<CommandMod>(new ModManifest("commands"));
            var alice = harness.Players.Join("alice");
            var bob = harness.Players.Join("bob", userGroupId: 2);
            harness.Step();
            var refused = harness.RunCommand(alice, "kick bob");
            Assert.False(refused.Ok);
            Assert.Equal("alice may not run kick: it needs the permission kick", Assert.Single(refused.Lines));

            // The new grant applies to the next command without a step in between.
            harness.WritePermissions("""{ "alice": ["kick"] }""");
            Assert.Equal("alice kicked bob", Assert.Single(harness.RunCommand(alice, "kick bob").Lines));
            Assert.False(harness.RunCommand(bob, "kick alice").Ok);

            // bob has userGroupId 2 and now passes, while the first group has canKickBan false, so
            // group id 2 picks the second entry, Admin.
            harness.WriteServerConfig("""{ "userGroups": [ { "name": "Friend", "canKickBan": false }, { "name": "Admin", "canKickBan": true } ] }""");
            Assert.True(harness.RunCommand(bob, "kick alice").Ok);
        }
        // A fresh harness starts with no grants, so nothing written by the harness above carries
        // over.
        using (var harness = new KilnHarness())
        {
            harness.Load<CommandMod>(new ModManifest("commands"));
            var alice = harness.Players.Join("alice");
            harness.Step();
            Assert.False(harness.RunCommand(alice, "kick bob").Ok);
        }
    }

    [Fact]
    public void UnknownBadFilesAndThrowingCommandsSaySo()
    {
        using var harness = new KilnHarness();
        harness.Load<CommandMod>(new ModManifest("commands"));
        var alice = harness.Players.Join("alice");
        harness.Step();
        var unknown = harness.RunCommand("nope");
        Assert.False(unknown.Ok);
        Assert.Equal("unknown command: nope", Assert.Single(unknown.Lines));

        harness.WritePermissions("""{ "alice": ["kick"] }""");
        // Both this malformed file and the duplicate key below count as unreadable. Each logs
        // once, and the grant from the first write stays, so alice can still kick.
        harness.WritePermissions("{ not json");
        harness.WritePermissions("""{ "alice": ["ban"], "alice": ["build"] }""");
        Assert.Equal(2, harness.FindLogs("permissions.json could not be read, the rules before it stay").Count);
        Assert.True(harness.RunCommand(alice, "kick bob").Ok);

        var fault = Assert.Throws<ModFaultException>(() => harness.RunCommand("crash"));
        // (1/5) is this mod's first fault out of the five the policy allows.
        Assert.StartsWith("mod commands threw in the command crash (1/5): InvalidOperationException: command broke", fault.Message);
    }
}
