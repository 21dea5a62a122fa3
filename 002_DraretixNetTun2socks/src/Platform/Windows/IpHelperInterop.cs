/*
 * Declares the native Windows calls and row layouts used to add and remove interface addresses and
 * routes, read and update per-interface IP settings, set an interface's DNS servers and flush the
 * resolver cache. The Initialize calls fill a row with defaults that a caller then edits before
 * passing it to the matching Create or Delete call. Get and Set on the interface row form a
 * read-modify-write pair. SOCKADDR_INET is the address union shared by the address, route and
 * prefix rows.
 */
using System.Net;
using System.Net.Sockets;
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Draretix.Net.Tun2socks.Platform.Windows;

internal static partial class IpHelperInterop
{
    /// <summary>
    /// Every LibraryImport entry binds to this library; only DnsFlushResolverCache comes from
    /// dnsapi.dll.
    /// </summary>
    private const string Dll = "iphlpapi.dll";

    /// <summary>
    /// Windows address-family values written into SOCKADDR_INET.family and
    /// MIB_IPINTERFACE_ROW.Family.
    /// </summary>
    public const ushort AF_INET = 2;
    public const ushort AF_INET6 = 23;
    /// <summary>
    /// Bits OR-ed into DNS_INTERFACE_SETTINGS.Flags: IPV6 makes the settings apply to IPv6 and
    /// NAMESERVER selects the NameServer field.
    /// </summary>
    public const ulong DNS_SETTING_IPV6 = 0x1;
    public const ulong DNS_SETTING_NAMESERVER = 0x2;
    public const uint DNS_INTERFACE_SETTINGS_VERSION1 = 1;
    /// <summary>
    /// Every uint-returning call here reports success as 0; any other value is a Win32 error code.
    /// </summary>
    public const uint NO_ERROR = 0;

    /// <summary>
    /// The out row needs no input; the native side fills every field with defaults.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "InitializeUnicastIpAddressEntry")]
    public static partial void InitializeUnicastIpAddressEntry(out MIB_UNICASTIPADDRESS_ROW row);

    [LibraryImport(Dll, EntryPoint = "CreateUnicastIpAddressEntry")]
    public static partial uint CreateUnicastIpAddressEntry(in MIB_UNICASTIPADDRESS_ROW row);

    [LibraryImport(Dll, EntryPoint = "DeleteUnicastIpAddressEntry")]
    public static partial uint DeleteUnicastIpAddressEntry(in MIB_UNICASTIPADDRESS_ROW row);

    [LibraryImport(Dll, EntryPoint = "InitializeIpForwardEntry")]
    public static partial void InitializeIpForwardEntry(out MIB_IPFORWARD_ROW2 row);

    [LibraryImport(Dll, EntryPoint = "CreateIpForwardEntry2")]
    public static partial uint CreateIpForwardEntry2(in MIB_IPFORWARD_ROW2 row);

    [LibraryImport(Dll, EntryPoint = "DeleteIpForwardEntry2")]
    public static partial uint DeleteIpForwardEntry2(in MIB_IPFORWARD_ROW2 row);

    /// <summary>
    /// The row is both key and result: the caller sets Family plus InterfaceLuid or InterfaceIndex,
    /// and the native call fills the rest in place.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "GetIpInterfaceEntry")]
    public static partial uint GetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW row);

    /// <summary>
    /// Callers normally pass a row just filled by GetIpInterfaceEntry, so fields they leave
    /// untouched keep their current values.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "SetIpInterfaceEntry")]
    public static partial uint SetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW row);

    /// <summary>
    /// The settings are passed by reference without being copied back, and the strings behind their
    /// pointers must stay allocated until the call returns.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "SetInterfaceDnsSettings")]
    public static partial uint SetInterfaceDnsSettings(Guid interfaceGuid, in DNS_INTERFACE_SETTINGS settings);

    /// <summary>
    /// Declared void, so callers get no success or failure result.
    /// </summary>
    [DllImport("dnsapi.dll", ExactSpelling = true)]
    public static extern void DnsFlushResolverCache();

    /// <summary>Union SOCKADDR_INET (28 octets).</summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    public unsafe struct SOCKADDR_INET
    {
        /// <summary>
        /// family decides which of the overlapping fields at offset 4 hold meaningful data.
        /// </summary>
        [FieldOffset(0)]  public ushort family;
        [FieldOffset(2)]  public ushort port;
        [FieldOffset(4)]  public uint   v4Addr;          // valid if family == AF_INET
        [FieldOffset(4)]  public uint   v6FlowInfo;      // sin6_flowinfo, valid if family == AF_INET6
        /// <summary>
        /// The IPv6 address bytes are stored in network order as written by
        /// IPAddress.TryWriteBytes.
        /// </summary>
        [FieldOffset(8)]  public fixed byte v6Addr[16];
        [FieldOffset(24)] public uint   v6ScopeId;

        public static SOCKADDR_INET FromIp(IPAddress ip)
        {
            // Zero-initialised, so port, flow info and scope id stay 0 unless set later.
            var sa = new SOCKADDR_INET();
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                sa.family = AF_INET6;
                // Writes the 16 bytes directly into the fixed buffer; the IPAddress scope id is
                // not copied into v6ScopeId.
                var dst = new Span<byte>(sa.v6Addr, 16);
                ip.TryWriteBytes(dst, out _);
            }
            else
            {
                sa.family = AF_INET;
                // Any address that is not IPv6 is treated as IPv4 and written as 4 network-order
                // bytes.
                Span<byte> b = stackalloc byte[4];
                ip.TryWriteBytes(b, out _);
                sa.v4Addr = BinaryPrimitives.ReadUInt32LittleEndian(b);
            }
            return sa;
        }
    }

    /// <summary>
    /// MIB_IPFORWARD_ROW2 struct.
    /// </summary>
    public struct MIB_IPFORWARD_ROW2
    {
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public IP_ADDRESS_PREFIX DestinationPrefix;
        public SOCKADDR_INET NextHop;
        public byte SitePrefixLength;
        public uint ValidLifetime;
        public uint PreferredLifetime;
        public uint Metric;
        /// <summary>
        /// Native enums are marshalled as 4-byte ints so the offsets of later fields line up.
        /// </summary>
        public int Protocol; // enum NL_ROUTE_PROTOCOL -> 4 octets
        public byte Loopback;
        public byte AutoconfigureAddress;
        public byte Publish;
        public byte Immortal;
        public uint Age;
        public int Origin; // enum NL_ROUTE_ORIGIN -> 4 octets
    }

    /// <summary>
    /// MIB_IPINTERFACE_ROW struct.
    /// </summary>
    public unsafe struct MIB_IPINTERFACE_ROW
    {
        public ushort Family; // AF_INET or AF_INET6
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public uint MaxReassemblySize;
        public ulong InterfaceIdentifier;
        public uint MinRouterAdvertisementInterval;
        public uint MaxRouterAdvertisementInterval;
        public byte AdvertisingEnabled;
        public byte ForwardingEnabled;
        public byte WeakHostSend;
        public byte WeakHostReceive;
        public byte UseAutomaticMetric;
        public byte UseNeighborUnreachabilityDetection;
        public byte ManagedAddressConfigurationSupported;
        public byte OtherStatefulConfigurationSupported;
        public byte AdvertiseDefaultRoute;
        public int RouterDiscoveryBehavior; // enum NL_ROUTER_DISCOVERY_BEHAVIOR
        public uint DadTransmits;
        public uint BaseReachableTime;
        public uint RetransmitTime;
        public uint PathMtuDiscoveryTimeout;
        public int LinkLocalAddressBehavior; // enum NL_LINK_LOCAL_ADDRESS_BEHAVIOR
        public uint LinkLocalAddressTimeout;
        /// <summary>
        /// An inline fixed buffer keeps all 16 zone indices inside the struct, so its size matches
        /// the native row.
        /// </summary>
        public fixed uint ZoneIndices[16]; // Array of NL_NUMBER_OF_SCOPE_LEVELS u32
        public uint SitePrefixLength;
        public uint Metric;
        public uint NlMtu;
        public byte Connected;
        public byte SupportsWakeUpPatterns;
        public byte SupportsNeighborDiscovery;
        public byte SupportsRouterDiscovery;
        public uint ReachableTime;
        public byte TransmitOffload;
        public byte ReceiveOffload;
        public byte DisableDefaultRoutes;
    }

    /// <summary>
    /// MIB_UNICASTIPADDRESS_ROW struct.
    /// </summary>
    public struct MIB_UNICASTIPADDRESS_ROW
    {
        public SOCKADDR_INET Address;
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public int PrefixOrigin;
        public int SuffixOrigin;
        public uint ValidLifetime;
        public uint PreferredLifetime;
        public byte OnLinkPrefixLength;
        public byte SkipAsSource;
        public int DadState;
        public uint ScopeId;
        public long CreationTimeStamp;
    }

    /// <summary>
    /// Struct IP_ADDRESS_PREFIX.
    /// </summary>
    public struct IP_ADDRESS_PREFIX
    {
        public SOCKADDR_INET Prefix;
        /// <summary>
        /// A length of 0 with an all-zero prefix describes a default route.
        /// </summary>
        public byte PrefixLength;
    }

    /// <summary>
    /// DNS_INTERFACE_SETTINGS struct (DNS_INTERFACE_SETTINGS_VERSION1).
    /// </summary>
    public struct DNS_INTERFACE_SETTINGS
    {
        /// <summary>
        /// Must be DNS_INTERFACE_SETTINGS_VERSION1, because this struct holds only the version 1
        /// field set.
        /// </summary>
        public uint Version;
        public ulong Flags;
        /// <summary>
        /// Domain, NameServer and SearchList are raw pointers to native strings that the caller
        /// allocates and frees.
        /// </summary>
        public IntPtr Domain;
        public IntPtr NameServer;
        public IntPtr SearchList;
        public uint RegistrationEnabled;
        public uint RegisterAdapterName;
        public uint EnableLLMNR;
        public uint QueryAdapterName;
        public IntPtr ProfileNameServer;
    }
}
