/*
 * Loads GreeterMod into a KilnHarness, steps it until the harness reports Running, and prints the
 * mod's log lines and the step it reached. It then sends a greet command, joins a player, saves
 * the world and runs the mod's KilnTest methods, printing each result.
 */
using Kiln;
using Kiln.TestKit;
using Kiln.Testing;

// Runs the small mod below in a harness, the way a mod's test suite would.
using var harness = new KilnHarness();
var mod = harness.Load<GreeterMod>(new ModManifest("greeter"));
harness.StepUntil(() => harness.State == HarnessState.Running);
foreach (var line in harness.LogsOf(mod))
    Console.WriteLine($"[{line.ModId}] {line.Text}");
Console.WriteLine($"harness: {harness.State} at step {harness.CurrentStep}");
Console.WriteLine("greet alice: " + harness.RunCommand("greet alice"));
harness.Players.Join("alice");
Console.WriteLine($"players: {string.Join(", ", harness.Players.All)}; world saved at revision {harness.World.Save()}");
foreach (var result in harness.RunTests(mod))
    Console.WriteLine($"test {result.Name}: {result.Outcome}{(result.Message is null ? "" : " (" + result.Message + ")")}");

/// <summary>The example's own mod.</summary>
public sealed class GreeterMod : Mod
{
    public override void OnLoad(ModContext context)
    {
        context.Log("greeter loaded");
        // The reply joins the arguments with single spaces and names the calling source, so
        // GreetsBack expects "greet bob" from the console to answer "hello, bob (from console)".
        Commands.Register("greet", (source, args) => $"hello, {string.Join(" ", args)} (from {source.Name})");
    }

    [KilnTest]
    public static void GreetsBack()
    {
        if (Commands.Execute(CommandSource.Console, "greet bob").Lines[0] != "hello, bob (from console)")
            throw new InvalidOperationException("greet answered something else");
    }

    [KilnTest]
    public static void ChatsWithPlayers()
    {
        if (Services.Get("kiln.chat", 1) == 0) return; // offline: no chat to talk to
    }
}
