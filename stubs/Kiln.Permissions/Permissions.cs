// Stand-in for the host's Kiln.Permissions (the host is not here; see README.md): the rules of
// <kiln>/config/permissions.json and the server config's user groups, and the commands they guard.
using System.Text.Json;
using System.Text.Json.Nodes;
using Kiln.Api;
using Kiln.Api.Game;

namespace Kiln.Permissions
{
    /// <summary>Who may run a command that needs a permission.</summary>
    public static class Permissions
    {
        private static readonly object Lock = new();
        private static Dictionary<string, HashSet<string>> _byName = new(StringComparer.Ordinal);
        private static HashSet<uint> _adminGroups = [];

        static Permissions() => Reload();

        /// <summary>
        /// Read permissions.json (a player's name and the permissions granted to it) and the server
        /// config (a user group with canKickBan grants every permission). A missing file grants
        /// nothing; a file that can't be read is logged and its previous rules stay.
        /// </summary>
        public static void Reload()
        {
            var names = Read(KilnPaths.Config is { } config ? Path.Combine(config, "permissions.json") : null, json =>
                json.AsObject().ToDictionary(p => p.Key, p => p.Value!.AsArray().Select(x => x!.GetValue<string>()).ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal));
            var groups = Read(KilnPaths.Root is { } root ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(root))!, "enshrouded_server.json") : null, json =>
                (json["userGroups"]?.AsArray() ?? []).Select((g, i) => (Group: (uint)i + 1, Admin: g?["canKickBan"]?.GetValue<bool>() == true))
                    .Where(g => g.Admin).Select(g => g.Group).ToHashSet());
            lock (Lock)
            {
                _byName = names ?? _byName;
                _adminGroups = groups ?? _adminGroups;
            }
        }

        /// <summary>The console may run everything; a player what its name or its user group is granted.</summary>
        internal static bool Allows(CommandSource source, string permission)
        {
            if (source.Player is not { } player) return true;
            lock (Lock)
                if (_byName.TryGetValue(source.Name, out var granted) && granted.Contains(permission)) return true;
            var group = GroupOf(player);
            lock (Lock) return group != 0 && _adminGroups.Contains(group);
        }

        /// <summary>The parsed file; empty when there is none; null when it can't be read.</summary>
        private static T? Read<T>(string? path, Func<JsonNode, T> parse) where T : class, new()
        {
            if (path is null || !File.Exists(path)) return new T();
            try
            {
                return parse(JsonNode.Parse(File.ReadAllText(path)) ?? throw new JsonException("the file is empty"));
            }
            catch (Exception ex) when (ex is IOException or JsonException or ArgumentException or InvalidOperationException or FormatException or NullReferenceException)
            {
                Backend.Current.Log(0, LogLevel.Warning, $"permissions: {path} could not be read, the rules before it stay: {ex.Message}");
                return null;
            }
        }

        /// <summary>The 1-based user group the kiln.players table reports for the entity; 0 when none.</summary>
        private static unsafe uint GroupOf(EntityId player)
        {
            var table = Services.Get("kiln.players", 1);
            if (table == 0) return 0;
            // The table's third function (after status and list) is get(entity, player*).
            var get = ((delegate* unmanaged[Cdecl]<uint, byte*, int>*)(table + sizeof(ServiceHeader)))[2];
            var record = stackalloc byte[PlayerSize];
            *(uint*)record = PlayerSize;
            // The player record's seventh uint is its user group.
            return get(player.Value, record) == 0 ? ((uint*)record)[6] : 0;
        }

        private const int PlayerSize = 256;
    }
}

namespace Kiln
{
    /// <summary>Who runs a command: the console, or a player.</summary>
    public sealed class CommandSource
    {
        private CommandSource(string name, EntityId? player)
        {
            Name = name;
            Player = player;
        }

        public static CommandSource Console { get; } = new("console", null);

        public static CommandSource ForPlayer(EntityId entity, string name) => new(name, entity);

        public string Name { get; }
        public EntityId? Player { get; }
    }

    /// <summary>What a command answered: whether it ran, and its reply lines.</summary>
    public sealed record CommandResult(bool Ok, IReadOnlyList<string> Lines)
    {
        public override string ToString() => string.Join("\n", Lines);
    }

    /// <summary>The command registry: a mod's commands go with its unload.</summary>
    public static class Commands
    {
        private static readonly Dictionary<string, Command> All = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Register a command; its reply is split into lines. With a permission, a player needs it.</summary>
        public static void Register(string name, Func<CommandSource, string[], string> handler, string? permission = null)
        {
            var command = new Command(handler, permission, HostAccess.Current);
            lock (All) All[name] = command;
            command.Owner?.OnRetire(() =>
            {
                lock (All)
                    if (All.GetValueOrDefault(name) == command) All.Remove(name);
            });
        }

        public static CommandResult Execute(CommandSource source, string line)
        {
            var words = line.Trim().TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return new(false, ["no command given"]);
            Command? command;
            lock (All) command = All.GetValueOrDefault(words[0]);
            if (command is null) return new(false, [$"unknown command: {words[0]}"]);
            if (command.Permission is { } permission && !Kiln.Permissions.Permissions.Allows(source, permission))
                return new(false, [$"{source.Name} may not run {words[0]}: it needs the permission {permission}"]);
            string? reply = null;
            var ran = true;
            if (command.Owner is { } mod) ran = mod.Guard("the command " + words[0], () => reply = command.Handler(source, words[1..]));
            else reply = command.Handler(source, words[1..]);
            return ran ? new(true, reply?.Split('\n') ?? []) : new(false, [$"{words[0]} failed"]);
        }

        private sealed record Command(Func<CommandSource, string[], string> Handler, string? Permission, ModContext? Owner);
    }
}
