// Stand-in for the host's Kiln.Host (the host is not here; see README.md): the mod loader. Each
// mod loads into a collectible load context of its own, in dependency order, and runs as itself.
using System.Reflection;
using System.Runtime.Loader;

namespace Kiln.Host;

/// <summary>One mod the loader has loaded.</summary>
public sealed class LoadedMod
{
    internal LoadedMod(Manifest manifest, string folder, AssemblyLoadContext context, ulong owner, IEnumerable<string> dependencies)
    {
        Manifest = manifest;
        Folder = folder;
        Context = context;
        Owner = owner;
        ResolvedDependencies = dependencies.ToArray();
    }

    public string Id => Manifest.Id;
    public Manifest Manifest { get; }
    public string Folder { get; }
    public AssemblyLoadContext Context { get; }
    public ulong Owner { get; }

    /// <summary>The ids of the loaded mods this one depends on.</summary>
    public IEnumerable<string> ResolvedDependencies { get; }

    public ModContext ModContext { get; internal set; } = null!;
    public Mod? Instance { get; internal set; }
    public int Faults { get; internal set; }
    public string? LastFaultMessage { get; internal set; }
    public bool Disabled { get; internal set; }
    internal Queue<double> FaultTimes { get; } = new();
}

/// <summary>Loads the mods of a mods folder, steps them, counts their faults and runs their tests.</summary>
public sealed partial class ModManager : IModsBackend, IDisposable
{
    private readonly IHostServices _host;
    private readonly string _modsDir;
    private readonly ModManagerOptions _options;
    private readonly object _lock = new();
    private readonly List<LoadedMod> _loaded = [];
    private readonly Dictionary<string, ModEntry> _entries = new(StringComparer.Ordinal);
    private readonly List<(string Id, WeakReference Context)> _unloaded = [];

    public ModManager(IHostServices host, string modsDir, string dataDir, ModManagerOptions options)
    {
        _host = host;
        _modsDir = modsDir;
        _options = options;
    }

    /// <summary>The loaded mods, in load order.</summary>
    public IReadOnlyList<LoadedMod> Mods
    {
        get { lock (_lock) return _loaded.ToArray(); }
    }

    public IReadOnlyList<ModEntry> All
    {
        get { lock (_lock) return _entries.Values.ToArray(); }
    }

    public LoadedMod? Find(string id)
    {
        lock (_lock) return _loaded.Find(m => m.Id == id);
    }

    ModEntry? IModsBackend.Get(string id)
    {
        lock (_lock) return _entries.GetValueOrDefault(id);
    }

    /// <summary>Load every mod of the mods folder, dependencies before their dependents.</summary>
    public void LoadAll()
    {
        var found = new List<(Manifest Manifest, string Folder)>();
        foreach (var folder in Directory.EnumerateDirectories(_modsDir).Order(StringComparer.Ordinal))
            if (ReadOrFail(folder) is { } manifest)
                found.Add((manifest, folder));
        var done = new HashSet<string>(StringComparer.Ordinal);
        void Visit((Manifest Manifest, string Folder) mod)
        {
            if (!done.Add(mod.Manifest.Id)) return;
            foreach (var dependency in mod.Manifest.Dependencies.Keys)
                foreach (var other in found.Where(f => f.Manifest.Id == dependency))
                    Visit(other);
            LoadOne(mod.Manifest, mod.Folder);
        }
        foreach (var mod in found) Visit(mod);
    }

    public ModOperationResult Execute(ModOperation operation, string idOrFolder)
    {
        switch (operation)
        {
            case ModOperation.Load:
                var folder = Path.Combine(_modsDir, idOrFolder);
                if (ReadOrFail(folder) is not { } manifest)
                    return new(false, ((IModsBackend)this).Get(idOrFolder)!.Error!);
                if (Find(manifest.Id) is not null) return new(false, $"mod {manifest.Id} is loaded already");
                var error = LoadOne(manifest, folder);
                return new(error is null, error ?? $"mod {manifest.Id} loaded");
            case ModOperation.Unload:
                if (Find(idOrFolder) is not { } mod) return new(false, $"mod {idOrFolder} is not loaded");
                foreach (var m in WithDependents(mod).AsEnumerable().Reverse()) Unload(m, "unloaded", callOnUnload: true);
                return new(true, $"mod {idOrFolder} unloaded");
            case ModOperation.Reload:
                if (Find(idOrFolder) is not { } old) return new(false, $"mod {idOrFolder} is not loaded");
                var cascade = WithDependents(old);
                foreach (var m in cascade.AsEnumerable().Reverse()) Unload(m, "reloading", callOnUnload: true);
                var failed = cascade.Select(m => LoadOne(m.Manifest, m.Folder) is { } e ? m.Id + ": " + e : null).OfType<string>().ToList();
                return new(failed.Count == 0, failed.Count == 0 ? $"mod {idOrFolder} reloaded" : string.Join("; ", failed));
            default:
                throw new ArgumentOutOfRangeException(nameof(operation));
        }
    }

    /// <summary>The folder's manifest; null, with the folder's mod failed, when it can't be read.</summary>
    private Manifest? ReadOrFail(string folder)
    {
        try
        {
            return Manifest.Read(folder);
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or FormatException or IOException)
        {
            Fail(Path.GetFileName(folder), null, ex.Message);
            return null;
        }
    }

    /// <summary>The mod and every loaded mod that depends on it, transitively, in load order.</summary>
    private List<LoadedMod> WithDependents(LoadedMod mod)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal) { mod.Id };
        var result = new List<LoadedMod>();
        foreach (var m in Mods)
            if (ids.Contains(m.Id) || m.ResolvedDependencies.Any(ids.Contains))
            {
                ids.Add(m.Id);
                result.Add(m);
            }
        return result;
    }

    /// <summary>Load one mod; null when it loaded, else why not.</summary>
    private string? LoadOne(Manifest manifest, string folder)
    {
        var info = new ModInfo(manifest.Id, manifest.Version);
        if (manifest.Side != ModSide.Both && manifest.Side != _options.Side)
            return Fail(manifest.Id, info, $"it is a {manifest.Side.ToString().ToLowerInvariant()} mod and this loader is for the {_options.Side.ToString().ToLowerInvariant()} side");
        if (manifest.ApiVersion != Kiln.Mods.RuntimeApiVersion)
            return Fail(manifest.Id, info, $"ApiVersionMismatch: it targets mod API {manifest.ApiVersion ?? "(none)"}, the runtime's is {Kiln.Mods.RuntimeApiVersion}");
        var resolved = new List<string>();
        foreach (var (id, (range, optional)) in manifest.Dependencies)
        {
            if (Find(id) is not { } dependency)
            {
                if (optional) continue;
                var state = ((IModsBackend)this).Get(id)?.State == ModState.Failed ? "failed to load" : "missing";
                return Fail(manifest.Id, info, $"needs mod {id} {range}, which is {state}");
            }
            if (!Manifest.Satisfies(dependency.Manifest.Version, range))
                return Fail(manifest.Id, info, $"needs mod {id} {range}, but {id} {dependency.Manifest.Version} is loaded");
            resolved.Add(id);
        }
        var off = manifest.Features.Where(f => !_options.HasFeature(f)).ToList();
        if (off.Count > 0)
            return Fail(manifest.Id, info, $"needs feature{(off.Count > 1 ? "s" : "")} {string.Join(", ", off)}, unavailable");

        var context = new ModLoadContext(manifest.Id, folder);
        string? error = null;
        LoadedMod? mod = null;
        try
        {
            var assembly = context.LoadFromAssemblyPath(Path.Combine(folder, manifest.EntryAssembly));
            var type = (manifest.EntryType is { } name ? assembly.GetType(name) : assembly.GetTypes().FirstOrDefault(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract));
            if (type is null || !type.IsSubclassOf(typeof(Mod)) || type.IsAbstract)
                error = $"entry type {manifest.EntryType ?? "(a Mod)"} is not a mod type in {manifest.EntryAssembly}";
            else
            {
                mod = new LoadedMod(manifest, folder, context, _host.OwnerCreate("mod:" + manifest.Id), resolved);
                mod.ModContext = new ModContext(info, mod.Owner, OnFault);
                mod.Instance = (Mod)Activator.CreateInstance(type)!;
                lock (_lock) _loaded.Add(mod);
                mod.ModContext.Enter(() => mod.Instance.OnLoad(mod.ModContext));
            }
        }
        catch (Exception ex)
        {
            error = mod is null ? $"{manifest.EntryAssembly} could not be loaded: {ex.Message}" : $"OnLoad threw {ex.GetType().Name}: {ex.Message}";
        }
        if (error is not null)
        {
            if (mod is not null) Unload(mod, "failed", callOnUnload: false);
            else context.Unload();
            return Fail(manifest.Id, info, error);
        }
        lock (_lock) _entries[manifest.Id] = new ModEntry(ModState.Loaded, null, info);
        _host.Log(LogLevel.Info, $"mod {manifest.Id} {manifest.Version} loaded");
        return null;
    }

    private string Fail(string id, ModInfo? info, string reason)
    {
        lock (_lock) _entries[id] = new ModEntry(ModState.Failed, reason, info);
        _host.Log(LogLevel.Error, $"mod {id} did not load: {reason}");
        return reason;
    }

    /// <summary>OnUnload (unless asked not to), then retire the mod and unload its context.</summary>
    private void Unload(LoadedMod mod, string why, bool callOnUnload)
    {
        if (callOnUnload && mod.Instance is { } instance) mod.ModContext.Guard("OnUnload", instance.OnUnload);
        EndRuns(mod, $"mod {mod.Id} was {why} before its tests finished");
        if (!mod.ModContext.Retired) mod.ModContext.Retire();
        foreach (var other in Mods)
            other.ModContext.Messages.DropFrom(mod.ModContext);
        _host.OwnerRevoke(mod.Owner);
        lock (_lock)
        {
            _loaded.Remove(mod);
            if (_entries.TryGetValue(mod.Id, out var entry) && entry.IsLoaded) _entries.Remove(mod.Id);
            _unloaded.Add((mod.Id, new WeakReference(mod.Context)));
        }
        try
        {
            mod.Context.Unload();
        }
        catch (InvalidOperationException)
        {
            // unloading already
        }
        _host.Log(LogLevel.Info, $"mod {mod.Id} {why}");
    }

    public void UnloadAll(string reason)
    {
        foreach (var mod in Mods.Reverse()) Unload(mod, "unloaded (" + reason + ")", callOnUnload: true);
    }

    /// <summary>Collect, then name the unloaded mods whose load context is still alive.</summary>
    public int CollectAndCountLeaks(out IReadOnlyList<string> leaks)
    {
        (string Id, WeakReference Context)[] unloaded;
        lock (_lock)
        {
            unloaded = [.. _unloaded];
            _unloaded.Clear();
        }
        for (var i = 0; i < 10 && unloaded.Any(u => u.Context.IsAlive); i++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        leaks = unloaded.Where(u => u.Context.IsAlive).Select(u => u.Id).Distinct().ToArray();
        return leaks.Count;
    }

    public string Describe()
    {
        lock (_lock)
            return string.Join("\n", _entries.Values.Select(e =>
            {
                var id = e.Info?.Id ?? "?";
                var live = _loaded.Find(m => m.Id == id);
                return $"{id} {e.Info?.Version} {e.State.ToString().ToLowerInvariant()}"
                    + (live is null ? "" : $", {live.Faults} fault(s){(live.Disabled ? ", disabled" : "")}")
                    + (e.Error is null ? "" : ": " + e.Error);
            }));
    }

    /// <summary>One step of the mods: the game's lines, their scheduled work, then their Pre hooks.</summary>
    public void Pre(ref TickInfo tick, IReadOnlyList<(LogLevel Level, string Text)> gameLines)
    {
        var mods = Mods;
        foreach (var mod in mods)
            foreach (var (level, text) in gameLines)
                mod.ModContext.RunGameLog(level, text);
        foreach (var mod in mods) mod.ModContext.Scheduler.Drain();
        foreach (var mod in mods) mod.ModContext.RunPre(tick);
    }

    public bool AnyPost => Mods.Any(m => m.ModContext.HasPost);

    public void Post(ref TickInfo tick)
    {
        foreach (var mod in Mods) mod.ModContext.RunPost(tick);
    }

    public void PostEvent(object ev) => Events.Post(ev);

    /// <summary>Count a task exception nobody observed against the mod whose code threw it.</summary>
    public void ReportUnobserved(Exception exception)
    {
        var inner = exception is AggregateException a ? a.Flatten().InnerExceptions : [exception];
        foreach (var ex in inner)
        {
            var owner = new System.Diagnostics.StackTrace(ex).GetFrames()
                .Select(f => f.GetMethod()?.DeclaringType?.Assembly)
                .Select(asm => asm is null ? null : AssemblyLoadContext.GetLoadContext(asm))
                .Select(context => Mods.FirstOrDefault(m => m.Context == context))
                .FirstOrDefault(m => m is not null);
            if (owner is null) _host.Log(LogLevel.Warning, $"an unobserved task exception no mod owns: {ex.GetType().Name}: {ex.Message}");
            else OnFault(owner.ModContext, "an unobserved task", ex);
        }
    }

    /// <summary>Count a fault; Limit faults inside the window disable the mod and write a crash report.</summary>
    private void OnFault(ModContext context, string where, Exception ex)
    {
        var mod = Mods.FirstOrDefault(m => m.ModContext == context);
        if (mod is null) return;
        string line;
        var disable = false;
        var policy = _options.Faults;
        lock (_lock)
        {
            mod.Faults++;
            mod.LastFaultMessage = $"{ex.GetType().Name}: {ex.Message}";
            var now = policy.Clock();
            mod.FaultTimes.Enqueue(now);
            while (now - mod.FaultTimes.Peek() > policy.WindowSeconds) mod.FaultTimes.Dequeue();
            line = $"mod {mod.Id} threw in {where} ({mod.FaultTimes.Count}/{policy.Limit}): {mod.LastFaultMessage}";
            if (mod.FaultTimes.Count >= policy.Limit && !mod.Disabled)
            {
                disable = true;
                mod.Disabled = true;
                context.Stopped = true;
            }
        }
        _host.Log(LogLevel.Error, line);
        if (!disable) return;
        _host.Log(LogLevel.Error, $"mod {mod.Id} is disabled: {policy.Limit} faults within {policy.WindowSeconds:0.##} s");
        _options.CrashReports?.Write(mod.Id, line);
    }

    public void Dispose()
    {
        foreach (var mod in Mods.Reverse()) Unload(mod, "retired", callOnUnload: false);
        lock (_runs) _runs.Clear();
    }

    /// <summary>A mod's own load context: Kiln.* assemblies resolve to the host's copies.</summary>
    private sealed class ModLoadContext(string id, string folder) : AssemblyLoadContext("mod:" + id, isCollectible: true)
    {
        protected override Assembly? Load(AssemblyName name)
        {
            if (name.Name?.StartsWith("Kiln.", StringComparison.Ordinal) == true)
            {
                try
                {
                    return Default.LoadFromAssemblyName(name);
                }
                catch (FileNotFoundException)
                {
                    // not one of the host's: the mod's own copy below
                }
            }
            var path = Path.Combine(folder, name.Name + ".dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }
}

/// <summary>The loader's caches of unloaded mods.</summary>
public static class UnloadCaches
{
    /// <summary>
    /// Drop what the loader caches of unloaded mods. This stand-in's loader keeps nothing of a mod
    /// outside its ModManager, which drops a mod when it unloads it, so there is nothing to drop.
    /// </summary>
    public static void Clear(Action<LogLevel, string> log)
    {
    }
}
