/*
 * Turns free-form bypass entries into deduplicated network prefixes. Parse walks each entry,
 * TryNormalize trims it and parses it as either an address or an address/prefix, and
 * GetNetworkAddress clears the host bits so the result is a canonical network/prefix string. Parse
 * then files that string under IPv4 or IPv6 by the family that TryNormalize reported, and skips
 * entries that fail without reporting them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Draretix.Desktop.Services.Tunneling;

/// <summary>
/// Parses a user-supplied list of destination patterns that should bypass tun2socks entirely
/// (matched flows go straight through the host's real network). Accepts any mix of:
///   - Plain IPv4/IPv6 address                 (e.g. <c>1.2.3.4</c>, <c>2001:db8::1</c>)
///   - CIDR prefix                             (e.g. <c>10.0.0.0/8</c>, <c>fd00::/8</c>)
/// All entries are returned as canonical CIDR strings, split by address family.
/// </summary>
public static class BypassListParser
{
    public static (List<string> Ipv4, List<string> Ipv6) Parse(IEnumerable<string>? entries)
    {
        var ipv4 = new List<string>();
        var ipv6 = new List<string>();

        // A null list yields two empty lists rather than an exception.
        if (entries is null) {
            return (ipv4, ipv6);
        }

        foreach (var raw in entries) {
            // Blank, unparseable, out-of-range or too-broad entries are dropped here without any
            // error.
            if (!TryNormalize(raw, out var family, out var normalized)) {
                continue;
            }

            if (family == AddressFamily.InterNetwork) {
                if (!ipv4.Contains(normalized)) {
                    ipv4.Add(normalized);
                }
            }
            else {
                if (!ipv6.Contains(normalized)) {
                    ipv6.Add(normalized);
                }
            }
        }

        return (ipv4, ipv6);
    }

    private static bool TryNormalize(string raw, out AddressFamily family, out string normalized)
    {
        family = AddressFamily.Unspecified;
        normalized = string.Empty;

        if (string.IsNullOrWhiteSpace(raw)) {
            return false;
        }

        var trimmed = raw.Trim();
        
        IPAddress ip;
        int prefixLength;
        
        var slashIndex = trimmed.IndexOf('/');
        if (slashIndex < 0) {
            if (!IPAddress.TryParse(trimmed, out ip!)) {
                return false;
            }

            // A bare address becomes a single-host prefix: /32 for IPv4, /128 for IPv6.
            prefixLength = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
            
        }
        else {
            var ipPart = trimmed[..slashIndex];
            var prefixPart = trimmed[(slashIndex + 1)..];

            if (!IPAddress.TryParse(ipPart, out ip!)) {
                return false;
            }

            if (!int.TryParse(prefixPart, out prefixLength)) {
                return false;
            }
        }

        family = ip.AddressFamily;
        if (family != AddressFamily.InterNetwork && family != AddressFamily.InterNetworkV6) {
            return false;
        }

        var maxPrefix = family == AddressFamily.InterNetwork ? 32 : 128;
        if (prefixLength < 0 || prefixLength > maxPrefix) {
            return false;
        }
        
        if (prefixLength <= 1) {
            // don't add prefixes <= 1
            return false;
        }

        var network = GetNetworkAddress(ip, prefixLength);
        normalized = $"{network}/{prefixLength}";
        return true;
    }

    private static IPAddress GetNetworkAddress(IPAddress address, int prefixLength)
    {
        var bytes = address.GetAddressBytes();
        var remaining = prefixLength;

        for (var i = 0; i < bytes.Length; i++) {
            var bits = remaining <= 0 ? 0 : remaining > 8 ? 8 : remaining;
            var mask = bits == 0 ? (byte)0 : (byte)(0xFF << (8 - bits));
            bytes[i] &= mask;
            remaining -= bits;
        }

        return new IPAddress(bytes);
    }
}
