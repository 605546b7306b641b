/*
 * Mirrors a native saves service's binary interface. It has constants for save reasons, event
 * kinds, flag bits, int result codes with Ok as zero, pump kinds, states, feature bits and path
 * indexes. It also has sequential Event and Status structs and a Table of Cdecl function pointers
 * after a ServiceHeader. Field order and sizes fix the offsets native code reads.
 */
using System.Runtime.InteropServices;

namespace Kiln.TestKit;

internal static class SavesAbi
{
    public const uint Version = 1;

    // SaveReason
    public const uint ReasonUnknown = 0, ReasonAutosave = 1, ReasonShutdown = 2,
                      ReasonPlayerLeft = 3, ReasonRequest = 4, ReasonBackup = 5;

    // Event.Kind
    public const uint EvSaving = 1, EvWritten = 2, EvFailed = 3,
                      EvLoaded = 4, EvSnapshot = 5;

    // flags
    public const uint FlagSync = 1, FlagHasGuid = 2, FlagNewWorld = 4,
                      FlagTimeout = 8, SaveSnapshotCapture = 0x10;

    // results
    public const int Ok = 0, Argument = 1, NoEvent = 2, NotRunning = 3,
                     InvalidState = 4, BufferTooSmall = 5, Unsupported = 6;

    // pump kinds (2: the shutdown save's last pump)
    public const uint DrainRequests = 0, DrainScan = 1;

    // Status.State
    public const uint StateNone = 0, StateLoading = 1, StateRunning = 2,
                      StateSaving = 3;

    // Status.Features
    public const uint CanRequest = 1, CanWrite = 2, CanLoad = 4, CanReason = 8,
                      ClientHosted = 0x10, CanSnapshotStage = 0x20;

    // SavePath index
    public const int PathSaveDir = 0, PathWorldFile = 1, PathData = 2,
                     PathBackups = 3;

    /// <summary>
    /// Reserved16 pads after Slot so WorldUnix sits at offset 52. Guid then fills 56 to 72,
    /// DurationMs lands 8-aligned at 72, and the struct totals 88 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Event
    {
        public uint Size, Kind;
        public ulong Seq;
        public uint Reason;
        /// <summary>
        /// Holds the flag constants as distinct bits, so FlagSync combined with FlagTimeout gives
        /// 9.
        /// </summary>
        public uint Flags;
        public ulong Step;
        public long UnixMs;
        public uint Revision;
        public uint Result;
        public ushort Slot;
        public ushort Reserved16;
        public uint WorldUnix;
        public fixed byte Guid[16];
        public double DurationMs;
        public ulong SaveSeq;
    }

    /// <summary>
    /// Every field sits on its natural alignment with no implicit padding, for a total of 128
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Status
    {
        /// <summary>
        /// Bitmask of the Status.Features constants; CanRequest plus CanWrite gives 3.
        /// </summary>
        public uint Size, Features;
        public uint State;
        public uint LastReason;
        public fixed byte Guid[16];
        public uint HasGuid;
        public uint Revision;
        public ushort Slot;
        public ushort PendingRequest;
        public uint WorldUnix;
        public long LastWrittenUnixMs;
        public long LastAcceptedUnixMs;
        public double LastDurationMs;
        public long AutosaveIntervalNs;
        public ulong Accepted, Refused, Written, Failed;
        public ulong LastSeq, Step;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Table
    {
        public ServiceHeader Header;
        public delegate* unmanaged[Cdecl]<Status*, int> GetStatus;
        public delegate* unmanaged[Cdecl]<uint, int> Request;
        public delegate* unmanaged[Cdecl]<ulong, Event*, int> NextEvent;
        /// <summary>
        /// The callback is an unmanaged Cdecl function pointer, so a managed delegate cannot be
        /// passed. It must point at a natively callable function.
        /// </summary>
        public delegate* unmanaged[Cdecl]<ulong, delegate* unmanaged[Cdecl]
            <uint, void*, void>, void*, ulong*, int> SetPump;
        public delegate* unmanaged[Cdecl]<int, byte*, nuint, nuint*, int> Path;
        public delegate* unmanaged[Cdecl]<uint, int> SetPumpInterval;
    }
}
