// Stand-in for the host's Kiln.Api (the host is not here; see README.md): the backend that
// answers services, features and log lines, what the host tells each call, and the service tick.
using System.Runtime.InteropServices;
using System.Text;
using Kiln.Api;

namespace Kiln
{
    /// <summary>How severe a log line is; a more severe level compares lower.</summary>
    public enum LogLevel { Error, Warning, Info }

    /// <summary>What the host answers a mod's service, feature and log calls with.</summary>
    public interface IKilnBackend
    {
        string Version { get; }
        bool IsTickThread { get; }
        bool HasFeature(string name);

        /// <summary>The service's native table, or 0 when there is no such service.</summary>
        nint Service(string name, uint minVersion);

        ulong OwnerCreate(string id);
        void Log(ulong owner, LogLevel level, string text);
    }

    /// <summary>One server step as the host hands it to the services and the mods.</summary>
    public readonly record struct TickInfo(ulong Step, uint Clock, uint Ticks, uint Flags, double WallDeltaMs);

    /// <summary>What the host knows of the call running on this thread.</summary>
    public static class HostAccess
    {
        [ThreadStatic] private static ModContext? _current;

        /// <summary>The mod the calls on this thread are credited to; null for the host's own.</summary>
        public static ModContext? Current { get => _current; set => _current = value; }

        public static TickInfo Tick(ulong step, uint clock, uint ticks, uint flags, double wallDeltaMs)
            => new(step, clock, ticks, flags, wallDeltaMs);
    }

    /// <summary>The tick of Kiln's own services, which runs before the mods' hooks each step.</summary>
    public static class ServiceTick
    {
        /// <summary>Whether the host steps the services itself.</summary>
        public static bool HostDriven { get; set; }

        /// <summary>The number of the next service tick: 1 until the first has run.</summary>
        public static ulong Step { get; private set; } = 1;

        public static void Run(ref TickInfo info) => Step++;
    }

    /// <summary>The services' own calls: a mod asks for a service's native table by name.</summary>
    public static class Services
    {
        public static nint Get(string name, uint minVersion) => Backend.Current.Service(name, minVersion);
    }

    /// <summary>UTF-8 text handed across a native table: a pointer and a length.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public readonly unsafe struct NativeStr(byte* bytes, nuint length)
    {
        public readonly byte* Bytes = bytes;
        public readonly nuint Length = length;

        public override string ToString() => Bytes == null ? "" : Encoding.UTF8.GetString(Bytes, (int)Length);
    }

    /// <summary>The first field of every service table: its size and version.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceHeader
    {
        public uint Size, Version;
    }

    /// <summary>Thrown by a mod that needs a service or feature this server does not have.</summary>
    public class KilnUnavailableException(string capability, string? message = null)
        : Exception(message ?? capability + " is unavailable")
    {
        public string? Capability { get; } = capability;
    }
}

namespace Kiln.Api
{
    /// <summary>The backend every call goes through; the built-in one answers with no game and no host.</summary>
    public static class Backend
    {
        public static IKilnBackend Current { get; set; } = new Builtin();

        private sealed class Builtin : IKilnBackend
        {
            private long _owners;

            public string Version => "0.0.0";
            public bool IsTickThread => false;
            public bool HasFeature(string name) => false;
            public nint Service(string name, uint minVersion) => 0;
            public ulong OwnerCreate(string id) => (ulong)Interlocked.Increment(ref _owners);
            public void Log(ulong owner, LogLevel level, string text) => Console.Error.WriteLine($"{level}: {text}");
        }
    }
}
