using Kiln;
using Kiln.TestKit;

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

/// <summary>The example's own mod.</summary>
public sealed class GreeterMod : Mod
{
    public override void OnLoad(ModContext context)
    {
        context.Log("greeter loaded");
        Commands.Register("greet", (source, args) => $"hello, {string.Join(" ", args)} (from {source.Name})");
    }
}
