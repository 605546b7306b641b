using Kiln;

namespace TestMods;

/// <summary>Logs a line from OnLoad.</summary>
public sealed class HelloMod : Mod
{
    public override void OnLoad(ModContext context) => context.Log("hello from " + context.Info.Id);
}

/// <summary>Logs what it sees of the server: its lifecycle events, its hooks, the game's lines and the language.</summary>
public sealed class LifecycleMod : Mod
{
    private ModContext _context = null!;

    public override void OnLoad(ModContext context)
    {
        _context = context;
        context.Log("language " + Game.Language);
        Events.On<ModsLoadedEvent>(e => context.Log($"mods loaded: {e.Loaded.Length} loaded, {e.Failed.Length} failed"));
        Events.On<ServerStartingEvent>(e => context.Log($"starting at {e.Step}"));
        Events.On<ServerStartedEvent>(e => context.Log($"started at {e.Step} from {e.Source}"));
        Events.On<ServerStoppingEvent>(e => context.Log($"stopping at {e.Step}: {e.Reason}"));
        context.Pre += t => context.Log($"pre {t.Step}");
        context.Post += t => context.Log($"post {t.Step}");
        context.GameLog += (_, text) => context.Log("game said " + text);
    }

    public override void OnUnload() => _context.Log("unloading");
}

/// <summary>Throws from OnLoad.</summary>
public sealed class BrokenMod : Mod
{
    public override void OnLoad(ModContext context) => throw new InvalidOperationException("cannot start");
}

/// <summary>Registers echo (anyone), kick (needs the kick permission), crash (throws) and feature (the game's answer).</summary>
public sealed class CommandMod : Mod
{
    public override void OnLoad(ModContext context)
    {
        Commands.Register("echo", (_, args) => string.Join(" ", args));
        Commands.Register("kick", (source, args) => $"{source.Name} kicked {args[0]}", permission: "kick");
        Commands.Register("crash", (_, _) => throw new InvalidOperationException("command broke"));
        Commands.Register("feature", (_, args) => Game.HasFeature(args[0]) ? "on" : "off");
    }
}

/// <summary>Faults as its id says: pre (each Pre), every30 (each 30th Pre), handler (on ServerStarted), later (scheduled work), lost (an unobserved task); asker asks for kiln.items at each Pre.</summary>
public sealed class FaultyMod : Mod
{
    public override void OnLoad(ModContext context)
    {
        switch (context.Info.Id)
        {
            case "pre": context.Pre += t => throw new InvalidOperationException("pre broke"); break;
            case "every30": context.Pre += t => { if (t.Step % 30 == 0) throw new InvalidOperationException("pre broke"); }; break;
            case "handler": Events.On<ServerStartedEvent>(_ => throw new InvalidOperationException("handler broke")); break;
            case "later": context.Scheduler.Post(() => throw new InvalidOperationException("work broke")); break;
            case "lost": _ = Task.Run(() => throw new InvalidOperationException("task broke")); break;
            case "asker": context.Pre += _ => Services.Get("kiln.items", 1); break;
        }
    }
}

/// <summary>Registers its config defaults.</summary>
public sealed class ConfiguredMod : Mod
{
    public override void OnLoad(ModContext context) => Config.Register(context.Info.Id, new Defaults());

    private sealed class Defaults
    {
        public int Radius { get; set; } = 5;
    }
}

/// <summary>Keeps itself alive after its unload through a process-wide event.</summary>
public sealed class LeakyMod : Mod
{
    public override void OnLoad(ModContext context) => AppDomain.CurrentDomain.ProcessExit += OnExit;

    private void OnExit(object? sender, EventArgs e)
    {
    }
}
