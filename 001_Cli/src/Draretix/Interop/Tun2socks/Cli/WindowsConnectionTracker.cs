/*
 * Maps a TCP source port to the process that opened the connection, by running a real-time ETW
 * session named after the current pid and answering lookups with that process's image path.
 * TryStart builds the session in a fixed order: StartSession creates it, EnableProvider subscribes
 * to the two connect event ids, and OpenAndProcess starts a background thread whose callback,
 * OnEvent, parses each event and stores a port-to-pid entry. TryResolveImagePath reads those
 * entries and turns the pid into a path through a short-lived per-pid cache. Stop runs on failure,
 * on ProcessExit or on Dispose: it closes the trace, stops the session, joins the thread and frees
 * the unmanaged buffers.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Draretix.Interop.Tun2socks.Cli;

/// <summary>
/// Maps a TUN-side TCP destination port to the OS process that owns the connection by consuming
/// the built-in kernel network ETW provider. Unlike firewall audit, this does not modify WFP, create
/// shared filters, or rely on a native firewall callout/driver.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsConnectionTracker : IDisposable
{
    /// <summary>
    /// A port entry is trusted for 10 minutes (600,000 ms of Environment.TickCount64) after its
    /// last connect event. Older entries are ignored by lookups and may be evicted.
    /// </summary>
    private const long PortTtlMs = 10 * 60 * 1000;
    /// <summary>
    /// A resolved image path, or a failed lookup stored as null, is reused for 5,000 ms before the
    /// process is queried again.
    /// </summary>
    private const long NameTtlMs = 5 * 1000;
    /// <summary>
    /// Eviction in Record starts only once the port map holds more than this many entries.
    /// </summary>
    private const int MaxEntries = 16384;

    private const ushort TcpIpv4ConnectEventId = 12;
    private const ushort TcpIpv6ConnectEventId = 28;

    /// <summary>
    /// The provider enabled in EnableProvider. Its events carry the ids checked in OnEvent.
    /// </summary>
    private static readonly Guid ProviderGuid = new(0x7dd42a49, 0x5329, 0x4832, 0x8d, 0xfd, 0x43, 0xd9, 0x79, 0x15, 0x3a, 0x88);

    /// <summary>
    /// Written by the ETW callback thread and read by callers of TryResolveImagePath, hence a
    /// concurrent map. A new connect on the same port overwrites the older pid.
    /// </summary>
    private readonly ConcurrentDictionary<int, PortEntry> _byPort = new();
    private readonly ConcurrentDictionary<int, NameEntry> _nameByPid = new();
    /// <summary>
    /// Scratch buffer for event payloads, reused on every callback, so at most 64 bytes of user
    /// data reach the parser.
    /// </summary>
    private readonly byte[] _eventBuffer = new byte[64];
    /// <summary>
    /// Including the pid keeps two running instances from colliding on the same session name.
    /// </summary>
    private readonly string _sessionName = "Draretix-KernelNet-" + Environment.ProcessId;

    private ulong _sessionHandle;
    /// <summary>
    /// Starts at the invalid-handle value so Stop skips CloseTrace if OpenTrace never ran.
    /// </summary>
    private ulong _traceHandle = ulong.MaxValue;
    private IntPtr _propsPtr;
    private IntPtr _paramsPtr;
    private IntPtr _descriptorPtr;
    private IntPtr _filterPtr;
    private Thread? _thread;
    /// <summary>
    /// Held in a field so the delegate stays alive while native code holds the function pointer
    /// made from it.
    /// </summary>
    private NativeMethods.EventRecordCallback? _callback;
    /// <summary>
    /// Set only after every setup step succeeds. Cleared first in Stop so lookups return false.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// 0 until Stop first runs, then 1. Stop uses Interlocked.Exchange on it so the teardown runs
    /// once.
    /// </summary>
    private int _stopped;

    public bool TryStart()
    {
        // The interop structs are declared for 64-bit layouts. If the marshalled logfile struct is
        // not the expected 448 bytes, tracking is not attempted.
        if (!Environment.Is64BitProcess || Marshal.SizeOf<NativeMethods.EventTraceLogfile>() != 448)
            return false;

        try
        {
            // The steps short-circuit. Stop then releases whatever the earlier steps allocated,
            // since it checks each handle and pointer before using it.
            if (!StartSession() || !EnableProvider() || !OpenAndProcess())
            {
                Stop();
                return false;
            }
            _running = true;

            // Stop the ETW session when the process exits, so a clean exit leaves no
            // leftover trace session.
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

            return true;
        }
        catch
        {
            Stop();
            return false;
        }
    }

    /// <summary>
    /// Resolve the image path of the process that owns the TUN-side TCP <paramref name="sourcePort"/>.
    /// </summary>
    public bool TryResolveImagePath(int sourcePort, out string? imagePath)
    {
        imagePath = null;
        if (!_running || !_byPort.TryGetValue(sourcePort, out var entry))
            return false;

        // A stale entry counts as unknown even if it is still in the map. Example: an entry
        // stamped at 1,000 ms is rejected at any tick above 601,000.
        if (Environment.TickCount64 - entry.StampMs > PortTtlMs)
            return false;

        // A pid found here can still yield null when its image path cannot be read.
        imagePath = ResolveName(entry.Pid);
        return imagePath != null;
    }

    private string? ResolveName(int pid)
    {
        var now = Environment.TickCount64;
        // A cached null is returned too, so a process whose path cannot be read is retried at most
        // once per 5 seconds.
        if (_nameByPid.TryGetValue(pid, out var cached) && now - cached.StampMs < NameTtlMs)
            return cached.Path;

        var resolved = ReadProcessImagePath(pid);
        // Stored even when resolved is null, so failures are cached as well.
        _nameByPid[pid] = new NameEntry(resolved, now);
        return resolved;
    }

    // ETW callback: must never throw into native code - swallow everything.
    private void OnEvent(IntPtr recordPtr)
    {
        try
        {
            var record = Marshal.PtrToStructure<NativeMethods.EventRecord>(recordPtr);
            // The provider filter already limits delivery to these ids. The check also guards
            // against other events reaching the callback.
            var eventId = record.EventHeader.EventDescriptor.Id;
            if (eventId != TcpIpv4ConnectEventId &&
                eventId != TcpIpv6ConnectEventId)
                return;

            int length = record.UserDataLength;
            if (length <= 0 || record.UserData == IntPtr.Zero)
                return;
            // Longer payloads are truncated to the 64-byte scratch buffer before parsing.
            if (length > _eventBuffer.Length)
                length = _eventBuffer.Length;

            Marshal.Copy(record.UserData, _eventBuffer, 0, length);
            // The parser gets the event id because IPv4 and IPv6 connect payloads are handled
            // separately.
            if (KernelNetworkConnectEvent.TryParse(
                    eventId,
                    _eventBuffer.AsSpan(0, length),
                    out var processId,
                    out var sourcePort))
            {
                Record(sourcePort, processId);
            }
        }
        catch
        {
            // never let a managed exception propagate into ETW's native caller
        }
    }

    private void Record(int sourcePort, int pid)
    {
        // The stamp refreshes on every connect, so a reused port maps to its latest owner.
        _byPort[sourcePort] = new PortEntry(pid, Environment.TickCount64);

        // Only entries older than the TTL are removed. If every entry is fresh, the map stays
        // above MaxEntries until some age out.
        if (_byPort.Count > MaxEntries)
        {
            var cutoff = Environment.TickCount64 - PortTtlMs;
            // Enumerating a ConcurrentDictionary while removing from it is allowed and does not
            // throw.
            foreach (var kvp in _byPort)
            {
                var entry = kvp.Value;
                if (entry.StampMs < cutoff)
                    _byPort.TryRemove(kvp.Key, out entry);
            }
        }
    }

    private bool StartSession()
    {
        // UTF-16 bytes for the session name plus its terminator. For example, a 23-character name
        // needs (23 + 1) * 2 = 48 bytes after the struct.
        var nameBytes = (_sessionName.Length + 1) * 2;
        var size = Marshal.SizeOf<NativeMethods.EventTraceProperties>() + nameBytes;

        _propsPtr = Marshal.AllocHGlobal(size);
        // Zeroes the whole block, including the name area after the struct, so every field not set
        // below starts at zero.
        for (var offset = 0; offset < size; offset++)
        {
            Marshal.WriteByte(_propsPtr, offset, 0);
        }

        var props = new NativeMethods.EventTraceProperties
        {
            Wnode =
            {
                BufferSize = (uint)size,
                Flags = NativeMethods.WnodeFlagTracedGuid,
                ClientContext = 1 // QueryPerformanceCounter timestamps.
            },
            LogFileMode = NativeMethods.EventTraceRealTimeMode,
            FlushTimer = 1,
            LoggerNameOffset = (uint)Marshal.SizeOf<NativeMethods.EventTraceProperties>()
        };
        // The name is not copied here. StartTrace writes it at LoggerNameOffset inside this same
        // buffer.
        Marshal.StructureToPtr(props, _propsPtr, false);

        var status = NativeMethods.StartTrace(out _sessionHandle, _sessionName, _propsPtr);
        if (status == NativeMethods.ErrorAlreadyExists)
        {
            // Leftover of a crashed run with the same pid - take it over.
            NativeMethods.ControlTrace(0, _sessionName, _propsPtr, NativeMethods.EventTraceControlStop);
            status = NativeMethods.StartTrace(out _sessionHandle, _sessionName, _propsPtr);
        }

        return status == NativeMethods.ErrorSuccess;
    }

    private bool EnableProvider()
    {
        // Only TCP connect events - enough to map a source port to a process.
        // EVENT_FILTER_EVENT_ID: FilterIn, Reserved, Count, Events[2].
        _filterPtr = Marshal.AllocHGlobal(8);
        Marshal.WriteByte(_filterPtr, 0, 1);
        Marshal.WriteByte(_filterPtr, 1, 0);
        Marshal.WriteInt16(_filterPtr, 2, (short)2);
        Marshal.WriteInt16(_filterPtr, 4, (short)TcpIpv4ConnectEventId);
        Marshal.WriteInt16(_filterPtr, 6, (short)TcpIpv6ConnectEventId);

        var filter = new NativeMethods.EventFilterDescriptor
        {
            Ptr = (ulong)_filterPtr,
            Size = 8,
            Type = NativeMethods.EventFilterTypeEventId
        };
        _descriptorPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.EventFilterDescriptor>());
        Marshal.StructureToPtr(filter, _descriptorPtr, false);

        // Version 2 parameters carry the filter descriptor that limits delivery to the connect
        // ids.
        var parameters = new NativeMethods.EnableTraceParameters
        {
            Version = 2,
            EnableFilterDesc = _descriptorPtr,
            FilterDescCount = 1
        };
        _paramsPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.EnableTraceParameters>());
        Marshal.StructureToPtr(parameters, _paramsPtr, false);

        var providerId = ProviderGuid;
        // Verbose level and a match-any keyword with all bits set accept every event from the
        // provider, so the event-id filter alone does the narrowing.
        var status = NativeMethods.EnableTraceEx2(
            _sessionHandle,
            providerId,
            NativeMethods.EventControlCodeEnableProvider,
            NativeMethods.TraceLevelVerbose,
            matchAnyKeyword: ulong.MaxValue,
            matchAllKeyword: 0,
            timeout: 0,
            _paramsPtr);

        return status == NativeMethods.ErrorSuccess;
    }

    private bool OpenAndProcess()
    {
        // Assigned to the field before the function pointer is taken, so the delegate cannot be
        // collected while ETW may call it.
        _callback = OnEvent;
        var logfile = new NativeMethods.EventTraceLogfile
        {
            LoggerName = _sessionName,
            ProcessTraceMode = NativeMethods.ProcessTraceModeRealTime | NativeMethods.ProcessTraceModeEventRecord,
            EventRecordCallback = Marshal.GetFunctionPointerForDelegate(_callback)
        };

        _traceHandle = NativeMethods.OpenTrace(ref logfile);
        if (_traceHandle == NativeMethods.InvalidProcessTraceHandle)
            return false;

        // ProcessTrace blocks until the trace is closed, so it runs on its own thread.
        // IsBackground keeps that thread from holding the process open.
        _thread = new Thread(ProcessLoop) { IsBackground = true, Name = "draretix-etw-net" };
        _thread.Start();
        return true;
    }

    private void ProcessLoop()
    {
        try
        {
            // Returns when CloseTrace or the session stop in Stop ends the trace.
            NativeMethods.ProcessTrace([_traceHandle], 1, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
            // session stopped or torn down
        }
    }

    private void OnProcessExit(object? sender, EventArgs e)
    {
        Stop();
    }

    public void Dispose()
    {
        Stop();
    }

    private void Stop()
    {
        // Idempotent - called on ProcessExit and again on Dispose.
        if (Interlocked.Exchange(ref _stopped, 1) != 0)
            return;

        // Clear the flag first so lookups stop before the session is torn down.
        _running = false;

        try
        {
            AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
        }
        catch
        {
            // ignore
        }

        // Zero and the invalid value both mean OpenTrace never produced a usable handle.
        if (_traceHandle != NativeMethods.InvalidProcessTraceHandle && _traceHandle != 0)
        {
            try
            {
                NativeMethods.CloseTrace(_traceHandle);
            }
            catch
            {
                // ignore
            }
        }

        // The stop uses the session name and the properties buffer, so it requires both a started
        // session and a live buffer.
        if (_sessionHandle != 0 && _propsPtr != IntPtr.Zero)
        {
            try
            {
                NativeMethods.ControlTrace(0, _sessionName, _propsPtr, NativeMethods.EventTraceControlStop);
            }
            catch
            {
                // ignore
            }
        }

        try
        {
            // Waits at most 2 seconds for ProcessTrace to return before the buffers are freed.
            _thread?.Join(2000);
        }
        catch
        {
            // ignore
        }

        Free(ref _propsPtr);
        Free(ref _paramsPtr);
        Free(ref _descriptorPtr);
        Free(ref _filterPtr);
        // Dropped only after the trace is closed and the thread has been joined.
        _callback = null;
    }

    /// <summary>
    /// Resets the pointer to zero so a second call does nothing.
    /// </summary>
    private static void Free(ref IntPtr ptr)
    {
        if (ptr != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(ptr);
            ptr = IntPtr.Zero;
        }
    }

    private readonly record struct PortEntry(int Pid, long StampMs);

    private readonly record struct NameEntry(string? Path, long StampMs);

    private static string? ReadProcessImagePath(int pid)
    {
        // If no handle can be opened, the pid resolves to null and ResolveName caches that result.
        var handle = NativeMethods.OpenProcess(0x1000, false, pid);
        if (handle == IntPtr.Zero)
            return null;

        try
        {
            // capacity is in characters and goes both ways: in as the buffer size, out as the
            // length written.
            var capacity = 1024;
            var builder = new StringBuilder(capacity);
            return NativeMethods.QueryFullProcessImageName(handle, 0, builder, ref capacity)
                ? builder.ToString()
                : null;
        }
        finally
        {
            // Closed in finally so the handle is released whether the query succeeds or fails.
            NativeMethods.CloseHandle(handle);
        }
    }

    private static class NativeMethods
    {
        public const int ErrorSuccess = 0;
        public const int ErrorAlreadyExists = 183;

        public const uint WnodeFlagTracedGuid = 0x00020000;
        public const uint EventTraceRealTimeMode = 0x00000100;

        public const uint ProcessTraceModeRealTime = 0x00000100;
        public const uint ProcessTraceModeEventRecord = 0x10000000;

        public const uint EventControlCodeEnableProvider = 1;
        public const uint EventTraceControlStop = 1;
        public const uint EventFilterTypeEventId = 0x80000200;
        public const byte TraceLevelVerbose = 5;

        /// <summary>
        /// The value OpenTrace returns on failure. The _traceHandle field also starts at it.
        /// </summary>
        public const ulong InvalidProcessTraceHandle = ulong.MaxValue;

        /// <summary>
        /// Field order and types must match the native header exactly, since StartTrace reads the
        /// struct from raw memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WnodeHeader
        {
            public uint BufferSize;
            public uint ProviderId;
            public ulong HistoricalContext;
            public long TimeStamp;
            public Guid Guid;
            public uint ClientContext;
            public uint Flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EventTraceProperties
        {
            public WnodeHeader Wnode;
            public uint BufferSize;
            public uint MinimumBuffers;
            public uint MaximumBuffers;
            public uint MaximumFileSize;
            public uint LogFileMode;
            public uint FlushTimer;
            public uint EnableFlags;
            public int AgeLimit;
            public uint NumberOfBuffers;
            public uint FreeBuffers;
            public uint EventsLost;
            public uint BuffersWritten;
            public uint LogBuffersLost;
            public uint RealTimeBuffersLost;
            public IntPtr LoggerThreadId;
            public uint LogFileNameOffset;
            /// <summary>
            /// Byte offset from the start of the properties buffer to the logger name. StartSession
            /// sets it to the struct size.
            /// </summary>
            public uint LoggerNameOffset;
        }

        // Opaque stand-ins of the right size for ETW members whose contents are never read
        // in managed code.
        [StructLayout(LayoutKind.Sequential, Size = 88)]
        public struct EventTraceBlob
        {
            public long Align;
        }

        [StructLayout(LayoutKind.Sequential, Size = 280)]
        public struct TraceLogfileHeaderBlob
        {
            public long Align;
        }

        /// <summary>
        /// Marshalled by value into OpenTrace. Its marshalled size is checked against 448 in
        /// TryStart.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct EventTraceLogfile
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string? LogFileName;
            [MarshalAs(UnmanagedType.LPWStr)] public string? LoggerName;
            public long CurrentTime;
            public uint BuffersRead;
            public uint ProcessTraceMode;
            public EventTraceBlob CurrentEvent;
            public TraceLogfileHeaderBlob LogfileHeader;
            public IntPtr BufferCallback;
            public uint BufferSize;
            public uint Filled;
            public uint EventsLost;
            /// <summary>
            /// Receives the function pointer created from _callback.
            /// </summary>
            public IntPtr EventRecordCallback;
            public uint IsKernelTrace;
            public IntPtr Context;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EnableTraceParameters
        {
            public uint Version;
            public uint EnableProperty;
            public uint ControlFlags;
            public Guid SourceId;
            public IntPtr EnableFilterDesc;
            public uint FilterDescCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EventFilterDescriptor
        {
            public ulong Ptr;
            public uint Size;
            public uint Type;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EtwBufferContext
        {
            public ushort ProcessorIndex;
            public ushort LoggerId;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EventDescriptor
        {
            public ushort Id;
            public byte Version;
            public byte Channel;
            public byte Level;
            public byte Opcode;
            public ushort Task;
            public ulong Keyword;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EventHeader
        {
            public ushort Size;
            public ushort HeaderType;
            public ushort Flags;
            public ushort EventProperty;
            public uint ThreadId;
            public uint ProcessId;
            public long TimeStamp;
            public Guid ProviderId;
            public EventDescriptor EventDescriptor;
            public ulong ProcessorTime;
            public Guid ActivityId;
        }

        /// <summary>
        /// Copied out of native memory in OnEvent. UserData points at the payload of UserDataLength
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EventRecord
        {
            public EventHeader EventHeader;
            public EtwBufferContext BufferContext;
            public ushort ExtendedDataCount;
            public ushort UserDataLength;
            public IntPtr ExtendedData;
            public IntPtr UserData;
            public IntPtr UserContext;
        }

        /// <summary>
        /// The signature the native side calls for each event, with the EVENT_RECORD pointer as its
        /// only argument.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void EventRecordCallback(IntPtr eventRecord);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int StartTrace(out ulong traceHandle, string instanceName, IntPtr properties);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int ControlTrace(ulong traceHandle, string instanceName, IntPtr properties, uint controlCode);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int EnableTraceEx2(
            ulong traceHandle,
            in Guid providerId,
            uint controlCode,
            byte level,
            ulong matchAnyKeyword,
            ulong matchAllKeyword,
            uint timeout,
            IntPtr enableParameters);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern ulong OpenTrace(ref EventTraceLogfile logfile);

        /// <summary>
        /// Blocks the calling thread while delivering events to the callback.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int ProcessTrace(ulong[] handleArray, uint handleCount, IntPtr startTime, IntPtr endTime);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int CloseTrace(ulong traceHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, ref int lpdwSize);
    }
}
