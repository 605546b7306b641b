// Stand-in for the host's Kiln.Api (the host is not here; see README.md): the event bus, the
// server's lifecycle, paths, config, the game's answers and the language.
namespace Kiln
{
    /// <summary>One handler on the event bus; Mod is the mod that subscribed, null for others.</summary>
    public sealed class EventSubscription
    {
        internal EventSubscription(ModContext? mod, Delegate handler, Type type, Action<object> call)
        {
            Mod = mod;
            Handler = handler;
            Type = type;
            Call = call;
        }

        public ModContext? Mod { get; }
        public Delegate Handler { get; }
        internal Type Type { get; }
        internal Action<object> Call { get; }
    }

    public static class Events
    {
        private static readonly List<EventSubscription> All = [];

        /// <summary>A snapshot: removing while enumerating it is safe.</summary>
        public static IEnumerable<EventSubscription> Subscriptions
        {
            get { lock (All) return All.ToArray(); }
        }

        /// <summary>Subscribe to events of type T; a mod's subscription goes with its unload.</summary>
        public static EventSubscription On<T>(Action<T> handler)
        {
            ArgumentNullException.ThrowIfNull(handler);
            var subscription = new EventSubscription(HostAccess.Current, handler, typeof(T), e => handler((T)e));
            lock (All) All.Add(subscription);
            return subscription;
        }

        public static void Remove(EventSubscription subscription)
        {
            lock (All) All.Remove(subscription);
        }

        /// <summary>Hand an event to every handler of its type, a mod's as that mod.</summary>
        internal static void Post(object ev)
        {
            foreach (var s in Subscriptions)
            {
                if (!s.Type.IsInstanceOfType(ev)) continue;
                if (s.Mod is { } mod) mod.Guard("a handler of " + ev.GetType().Name, () => s.Call(ev));
                else s.Call(ev);
            }
        }
    }

    public sealed record ModsLoadedEvent(ModEntry[] Loaded, ModEntry[] Failed);

    public sealed record ServerStartingEvent(ulong Step);

    /// <summary>Source: "game-log", "first-step" or "timeout".</summary>
    public sealed record ServerStartedEvent(ulong Step, string Source);

    public sealed record ServerStoppingEvent(ulong Step, string Reason);

    public enum ServerPhase { NotStarted, Starting, Running, Stopping }

    public static class Lifecycle
    {
        public static ServerPhase Phase { get; set; }
        public static bool ModsLoaded { get; set; }
        public static ulong StartedAtStep { get; set; }
    }

    public static class KilnPaths
    {
        private static string? _config;

        /// <summary>The kiln folder of the server.</summary>
        public static string? Root { get; set; }

        /// <summary>The config folder; unset, the config folder of Root.</summary>
        public static string? Config
        {
            get => _config ?? (Root is null ? null : Path.Combine(Root, "config"));
            set => _config = value;
        }
    }

    /// <summary>The registered configs of the mods.</summary>
    public static class Config
    {
        private static readonly Dictionary<string, object> Registered = new(StringComparer.Ordinal);

        public static event Action? RegistryChanged;

        public static void Register(string name, object defaults)
        {
            lock (Registered) Registered[name] = defaults;
            // A mod's registration goes with the mod, as its commands do.
            HostAccess.Current?.OnRetire(() =>
            {
                lock (Registered)
                    if (Registered.GetValueOrDefault(name) == defaults) Registered.Remove(name);
            });
            RegistryChanged?.Invoke();
        }

        /// <summary>Forget every registration, and the world configs' folder with them.</summary>
        public static void Reset()
        {
            lock (Registered) Registered.Clear();
            WorldConfigs.DirectoryProvider = null;
        }
    }

    public static class WorldConfigs
    {
        /// <summary>The current world's config folder, when a world service provides one.</summary>
        public static Func<string>? DirectoryProvider { get; set; }
    }

    public static class Game
    {
        public static bool HasFeature(string name) => Kiln.Api.Backend.Current.HasFeature(name);

        /// <summary>The game's language tag, normalized; a dedicated server's is en-us.</summary>
        public static string Language => ModLocale.Normalize(GameLanguageSource.Override?.Invoke() ?? GameLanguageSource.Default);
    }

    public static class GameLanguageSource
    {
        public const string Default = "en-us";

        public static Func<string>? Override { get; set; }

        public static void ResetForTests() => Override = null;
    }

    public static class ModLocale
    {
        /// <summary>"DE_de" and "de-DE" are both "de-de".</summary>
        public static string Normalize(string tag) => tag.Trim().Replace('_', '-').ToLowerInvariant();
    }
}

namespace Kiln.Api.Game
{
    public readonly record struct EntityId(uint Value)
    {
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public readonly record struct WorldPosition(double X, double Y, double Z);

    [Flags]
    public enum PlayerPermissions : uint
    {
        None = 0,
        Build = 1,
        Interact = 2,
        KickBan = 4,
        Admin = 8,
        Granted = Build | Interact | KickBan | Admin,
    }
}

namespace Kiln.Testing
{
    public enum TestOutcome { Passed, Failed, Skipped, TimeoutFailed }

    public sealed record TestResult(string Name, TestOutcome Outcome, double Ms, string? Message, string? Stack);

    public sealed record TestReport(IReadOnlyList<TestResult> Results);

    /// <summary>A test the runner runs on the tick thread: void, or a Task that may await across steps.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class KilnTestAttribute : Attribute
    {
        /// <summary>Unset, "Type.Method".</summary>
        public string? Name { get; set; }

        /// <summary>0: the manifest's tests.timeoutSeconds, else the host's default.</summary>
        public int TimeoutSeconds { get; set; }

        /// <summary>The first sort key of the run order.</summary>
        public int Order { get; set; }
    }
}
