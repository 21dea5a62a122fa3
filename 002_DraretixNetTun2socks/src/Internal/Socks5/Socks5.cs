/*
 * SOCKS5 byte values for address types, authentication methods and reply codes; each member holds
 * the protocol's own number, so it casts directly to and from a byte.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Sockets;

namespace Draretix.Net.Tun2socks.Internal.Socks5;

internal enum Socks5AddressType : byte
{
    V4 = 0x01,
    Domain = 0x03,
    V6 = 0x04
}

internal enum Socks5Method : byte
{
    NoAuthentication = 0x00,
    Gssapi = 0x01,
    UsernamePassword = 0x02,
    NoAcceptableMethods = 0xFF
}

internal enum Socks5ReplyCode : byte
{
    Succeeded = 0x00,
    GeneralFailure = 0x01,
    NotAllowed = 0x02,
    NetworkUnreachable = 0x03,
    HostUnreachable = 0x04,
    ConnectionRefused = 0x05,
    TtlExpired = 0x06,
    CommandNotSupported = 0x07,
    AddressTypeNotSupported = 0x08
}
