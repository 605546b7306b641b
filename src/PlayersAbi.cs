/*
 * Mirrors a native players service's binary interface. It holds constants for the version, limits
 * and bit flags, and blittable structs whose field order fixes their memory layout. A Table of
 * Cdecl function pointers follows a ServiceHeader. Calls through the Table pass pointers to these
 * structs for the native side to read or write.
 */
using System.Runtime.InteropServices;

namespace Kiln.TestKit;

internal static class PlayersAbi
{
    public const uint Version = 1;
    /// <summary>
    /// The size of the Player.Name buffer.
    /// </summary>
    public const int NameMax = 128;
    public const uint MaxSlots = 64;
    // Player.State
    public const uint StateJoining = 1, StateInGame = 2, StateLeaving = 3;
    // Player.Flags
    public const uint HasPosition = 1, HasSteamId = 2,
                      HasAdmin = 4, HasPermissions = 8,
                      FromRecords = 0x10, FromLog = 0x20;
    // Event.Kind
    public const uint EventJoined = 1, EventLeft = 2;
    // Status.Source
    public const uint SourceNone = 0, SourceRecords = 1, SourceLog = 2;
    // ListFilter
    public const uint ListInGame = 0, ListAll = 1;

    /// <summary>
    /// Sequential layout: the seven uints and NameLen fill 32 bytes, so AccountId lands 8-aligned
    /// at offset 32 and the struct totals 56 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SlotRaw
    {
        public uint Size, Handle, Peer, State, UserGroup, Permissions, Entity;
        public uint NameLen;
        public ulong AccountId;
        public uint InfoEntity, InfoHandle, InfoAdmin, InfoNonzero;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Player
    {
        /// <summary>
        /// Eight uints take 32 bytes, and IsAdmin plus the seven Reserved8 bytes bring AccountId to
        /// offset 40. The coordinates then start at 56, Name at 92, and the total is 224 bytes.
        /// </summary>
        public uint Size, Entity, Slot, State, Flags,
                    Permissions, UserGroup, Handle;
        public byte IsAdmin;
        public fixed byte Reserved8[7];
        public ulong AccountId,
                     SteamId;
        public double X, Y, Z;        // valid iff HasPosition
        public ulong JoinedStep;
        public uint NameLen;
        public fixed byte Name[NameMax];
        public uint Reserved;
    }

    /// <summary>
    /// Without an attribute this still lays out sequentially, the C# default for structs. Player
    /// starts 8-aligned at offset 24, for 248 bytes.
    /// </summary>
    public struct Event
    {
        public ulong Seq;
        public uint Kind;
        public uint Reserved;
        public ulong Step;
        public Player Player;
    }

    /// <summary>
    /// The one-byte fields plus Reserved8 fill offsets 8 to 15, so Slots starts at 16. The nuint
    /// fields make the total size depend on pointer width.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Status
    {
        public uint Size, Source;
        public byte Records, Admin, Positions, Log, MapOk, LayoutOk;
        public byte Simulated;
        public byte Reserved8;
        public uint Slots;
        public uint InGame, Connected;
        public uint Reserved;
        public ulong LastSeq;
        public ulong Scans, LogLines, LogMatched;
        public nuint World;
        public nuint ServerPlayers, BasicInfos;
    }

    /// <summary>
    /// Slots must keep this order after Header, since each field's offset locates the matching
    /// native entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Table
    {
        public ServiceHeader Header;
        public delegate* unmanaged[Cdecl]<Status*, int> Status;
        public delegate* unmanaged[Cdecl]<uint, Player*, uint, uint*, int> List;
        public delegate* unmanaged[Cdecl]<uint, Player*, int> Get;
        public delegate* unmanaged[Cdecl]<NativeStr, Player*, int> FindName;
        public delegate* unmanaged[Cdecl]<ulong, Player*, int> FindSteamId;
        public delegate* unmanaged[Cdecl]<uint, Vec3*, int> Position;
        public delegate* unmanaged[Cdecl]<ulong, Event*, uint, uint*, int> Events;
        /// <summary>
        /// This is the only entry that returns its value directly rather than an int.
        /// </summary>
        public delegate* unmanaged[Cdecl]<ulong> LastSeq;
        public delegate* unmanaged[Cdecl]<ulong, nint, nint, ulong*, int> Subscribe;
        public delegate* unmanaged[Cdecl]<ulong, int> Unsubscribe;
        public delegate* unmanaged[Cdecl]<uint, SlotRaw*, int> RawSlot;
        public delegate* unmanaged[Cdecl]<NativeStr*, uint, Player*, uint, uint*,
                                          Event*, uint, uint*, int> ReplayLog;
        public delegate* unmanaged[Cdecl]<uint, Vec3*, int> ProbePosition;
    }

    public struct Vec3 { public double X, Y, Z; }
}
