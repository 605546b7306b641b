using Kiln;

namespace TestMods;

/// <summary>Logs a line from OnLoad.</summary>
public sealed class HelloMod : Mod
{
    public override void OnLoad(ModContext context) => context.Log("hello from " + context.Info.Id);
}
