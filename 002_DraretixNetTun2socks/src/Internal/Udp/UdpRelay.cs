using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Draretix.Net.Tun2socks.Internal.Dns;
using Draretix.Net.Tun2socks.Internal.Ip;
using Microsoft.Extensions.Logging;

namespace Draretix.Net.Tun2socks.Internal.Udp;

/// <summary>
/// Userspace UDP relay: each <c>(client endpoint, remote endpoint)</c> pair gets its own
/// connected datagram socket, so replies route back without any per-packet session
/// bookkeeping. Non-DNS UDP (QUIC/HTTP-3 among others) passes through unmodified; only
/// fake-IP remotes are resolved through the <see cref="MapDnsProcessor"/> map.
/// </summary>
internal sealed class UdpRelay : IDisposable
{
	// Relayed UDP traffic is low-volume (DNS, QUIC, STUN) but long-lived, so the caps are
	// conservative: a UDP flood must not be able to exhaust sockets or the channel queues.
	private const int MaxFlows = 1024;

	/// <summary>Fake-IP resolution cache: a successful lookup is reused for this window.</summary>
	private const long FakeResolveTtlMs = 30_000;

	/// <summary>A failed fake-IP resolution is retried sooner, so a briefly unknown host recovers.</summary>
	private const long FakeResolveNegativeTtlMs = 5_000;

	/// <summary>Bounds the fake-resolution cache against a flood of distinct destinations.</summary>
	private const int MaxFakeResolutions = 4096;

	/// <summary>IPv4 + UDP header bytes preceding the payload in a relayed reply.</summary>
	private const int IpV4Overhead = Ipv4.MinHeaderLength + UdpHeader.HeaderLength;

	/// <summary>IPv6 + UDP header bytes preceding the payload in a relayed reply.</summary>
	private const int IpV6Overhead = Ipv6.HeaderLength + UdpHeader.HeaderLength;

	private readonly int _mtu;
	private readonly Action<Socket>? _protect;
	private readonly IReadOnlySet<int> _blockedPorts;
	private readonly long _idleTimeoutMs;
	private readonly MapDnsProcessor? _mapDns;
	private readonly Func<string, AddressFamily, CancellationToken, ValueTask<IPAddress?>>? _hostResolver;
	private readonly Action<byte[], int> _emit;
	private readonly ILogger _logger;
	private readonly CancellationToken _ct;

	private readonly ConcurrentDictionary<UdpFlowKey, UdpFlow> _flows = new();
	private readonly ConcurrentDictionary<FakeKey, FakeState> _fakeResolutions = new();

	private long _packetsRelayed;
	private long _packetsDropped;
	private int _flowCount;
	private int _disposed;

	public UdpRelay(
		int mtu,
		Action<Socket>? protect,
		IReadOnlySet<int> blockedPorts,
		TimeSpan idleTimeout,
		MapDnsProcessor? mapDns,
		Func<string, AddressFamily, CancellationToken, ValueTask<IPAddress?>>? hostResolver,
		Action<byte[], int> emit,
		ILogger logger,
		CancellationToken ct)
	{
		_mtu = mtu;
		_protect = protect;
		_blockedPorts = blockedPorts;
		// Clamped to at least one second so a zero or negative timeout cannot close flows on every
		// tick.
		_idleTimeoutMs = (long)Math.Max(1000, idleTimeout.TotalMilliseconds);
		_mapDns = mapDns;
		_hostResolver = hostResolver;
		_emit = emit;
		_logger = logger;
		_ct = ct;
	}

	public long PacketsRelayed => Volatile.Read(ref _packetsRelayed);

	public long PacketsDropped => Volatile.Read(ref _packetsDropped);

	public int ActiveFlows => Volatile.Read(ref _flowCount);

	/// <summary>Forwards one tun → socks datagram. Never blocks; an unrelayable datagram is dropped.</summary>
	public void Forward(ReadOnlySpan<byte> ipPacket)
	{
		if (_disposed != 0)
		{
			return;
		}

		if (!TryParse(ipPacket, out var key, out var payloadOffset, out var payloadLength))
		{
			Drop();
			return;
		}

		// Checked against the original destination port before any fake-IP mapping; the real
		// endpoint keeps the same port.
		if (_blockedPorts.Contains(key.RemotePort))
		{
			Drop();
			return;
		}

		if (IsNonRelayableDestination(key))
		{
			Drop();
			return;
		}

		var payload = ipPacket.Slice(payloadOffset, payloadLength);

		if (_flows.TryGetValue(key, out var flow))
		{
			SendOnFlow(flow, payload);
			return;
		}

		if (!IsFakeRemote(key))
		{
			// Flows to real addresses connect straight to the packet's destination; fake addresses
			// need a lookup first.
			OpenFlowAndSend(key, key.RemoteEndPoint(), payload);
			return;
		}

		// Fake-IP remote: resolve the hostname to a real address first instead of dropping.
		if (TryResolveFakeTarget(key, payload, out var realIp))
		{
			OpenFlowAndSend(key, new IPEndPoint(realIp!, key.RemotePort), payload);
		}
	}

	private void SendOnFlow(UdpFlow flow, ReadOnlySpan<byte> payload)
	{
		if (flow.Send(payload))
		{
			flow.Touch(Now());
			Interlocked.Increment(ref _packetsRelayed);
		}
		else
		{
			Drop();
		}
	}

	/// <summary>Opens a flow toward <paramref name="connectEndPoint"/> and sends the first datagram.</summary>
	private void OpenFlowAndSend(UdpFlowKey key, IPEndPoint connectEndPoint, ReadOnlySpan<byte> payload)
	{
		// A null flow means the cap was reached or the socket could not be created or connected.
		var flow = TryCreateFlow(key, connectEndPoint);
		if (flow is null)
		{
			Drop();
			return;
		}

		SendOnFlow(flow, payload);
	}

	/// <summary>Closes flows idle for at least the configured timeout.</summary>
	public void OnTick(long nowMs)
	{
		foreach (var pair in _flows)
		{
			// Activity is refreshed both on send and on each reply, so a flow stays open while
			// either direction is active.
			if (nowMs - pair.Value.LastActivityMs >= _idleTimeoutMs)
			{
				RemoveFlow(pair.Key);
			}
		}
	}

	public void Dispose()
	{
		if (Interlocked.Exchange(ref _disposed, 1) != 0)
		{
			return;
		}

		// Flows opened concurrently with this loop may be missed; AwaitResolutionAsync rechecks
		// the disposed flag for the flows it creates.
		foreach (var pair in _flows)
		{
			RemoveFlow(pair.Key);
		}
	}

	private void RemoveFlow(UdpFlowKey key)
	{
		if (_flows.TryRemove(key, out var flow))
		{
			Interlocked.Decrement(ref _flowCount);
			flow.Dispose();
		}
	}

	private UdpFlow? TryCreateFlow(UdpFlowKey key, IPEndPoint connectEndPoint)
	{
		// Increment first, then check, so two racing creators cannot both pass the cap; every
		// failure path below must undo the increment or the count drifts upward permanently.
		if (Interlocked.Increment(ref _flowCount) > MaxFlows)
		{
			Interlocked.Decrement(ref _flowCount);
			RelayLog.CapacityReached(_logger, MaxFlows);
			return null;
		}

		Socket socket;
		try
		{
			var family = key.Version == IpVersion.V4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
			socket = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
		}
		catch (Exception ex)
		{
			Interlocked.Decrement(ref _flowCount);
			RelayLog.SocketError(_logger, ex);
			return null;
		}

		try
		{
			// The protect callback runs before Connect so the socket is set up before any traffic
			// leaves on it.
			_protect?.Invoke(socket);
			socket.Connect(connectEndPoint);
		}
		catch (Exception ex)
		{
			Interlocked.Decrement(ref _flowCount);
			RelayLog.SocketError(_logger, ex);
			socket.Dispose();
			return null;
		}

		var flow = new UdpFlow(key, socket);
		// Only the flow placed in the map may own a receive loop, so the losing socket is disposed
		// before any receive starts.
		if (!_flows.TryAdd(key, flow))
		{
			// A concurrent packet won the race for this 5-tuple; use its flow.
			Interlocked.Decrement(ref _flowCount);
			flow.Dispose();
			// May return null if the winner was removed in between; the caller then drops the
			// datagram.
			return _flows.GetValueOrDefault(key);
		}

		// Logged only after the flow is in the map.
		RelayLog.FlowOpened(_logger, ClientAddress(key), connectEndPoint.ToString());

		// Touched before the receive loop starts so an OnTick running right after insertion does
		// not see a zero timestamp and close the new flow.
		flow.Touch(Now());
		_ = Task.Run(() => ReceiveLoopAsync(flow));
		return flow;
	}

	/// <summary>Reads replies until the socket errors, the flow idles out, or the relay is disposed.</summary>
	private async Task ReceiveLoopAsync(UdpFlow flow)
	{
		var scratch = ArrayPool<byte>.Shared.Rent(_mtu);
		var replies = 0;
		try
		{
			while (!_ct.IsCancellationRequested)
			{
				int received;
				try
				{
					// The receive length is capped at the MTU even though the rented array may be
					// larger, so a reply never exceeds what EmitReply can frame; a larger datagram
					// raises MessageSize.
					received = await flow.Socket.ReceiveAsync(scratch.AsMemory(0, _mtu), SocketFlags.None, _ct).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					break;
				}
				catch (SocketException ex) when (ex.SocketErrorCode == SocketError.MessageSize)
				{
					// Datagram larger than the reply buffer: drop it, keep the flow.
					Drop();
					continue;
				}
				catch (SocketException ex)
				{
					RelayLog.ReceiveEnded(_logger, RemoteAddress(flow.Key), ex.SocketErrorCode);
					break;
				}
				catch (ObjectDisposedException)
				{
					break;
				}

				if (replies++ == 0)
				{
					// First reply proves the datagram path end-to-end (logged once, not per reply).
					RelayLog.ReplyReceived(_logger, RemoteAddress(flow.Key), received);
				}

				flow.Touch(Now());
				EmitReply(flow.Key, scratch.AsSpan(0, received));
			}
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(scratch);
			// The loop's exit always removes the flow, which also disposes the socket; removal is
			// idempotent via TryRemove, so OnTick or Dispose racing here is harmless.
			RemoveFlow(flow.Key);
		}
	}

	/// <summary>Wraps a socket reply back into an IP+UDP datagram addressed to the client.</summary>
	private void EmitReply(UdpFlowKey key, ReadOnlySpan<byte> payload)
	{
		var overhead = key.Version == IpVersion.V4 ? IpV4Overhead : IpV6Overhead;
		// Example: with MTU 1500 an IPv4 reply carries at most 1500 − 28 = 1472 payload bytes, an
		// IPv6 reply 1500 − 48 = 1452.
		if (overhead + payload.Length > _mtu)
		{
			RelayLog.ReplyDropped(_logger, payload.Length, "exceeds mtu");
			Drop();
			return;
		}

		var buffer = ArrayPool<byte>.Shared.Rent(overhead + payload.Length);
		var written = key.Version == IpVersion.V4
			? UdpDatagram.WriteV4(buffer, key.RemoteV4, key.RemotePort, key.ClientV4, key.ClientPort, payload)
			: UdpDatagram.WriteV6(buffer, key.Remote, key.RemotePort, key.Client, key.ClientPort, payload);

		// A zero length from the writer means framing failed; the buffer is returned only on this
		// path.
		if (written == 0)
		{
			ArrayPool<byte>.Shared.Return(buffer);
			RelayLog.ReplyDropped(_logger, payload.Length, "frame failed");
			Drop();
			return;
		}

		// Ownership of the rented buffer passes to the emit callback here; it is not returned on
		// this path.
		_emit(buffer, written);
	}

	private bool IsFakeRemote(UdpFlowKey key)
	{
		if (_mapDns is null)
		{
			return false;
		}

		return key.Version == IpVersion.V4
			? _mapDns.IsFakeIp(key.RemoteV4)
			: _mapDns.IsFakeIp(key.Remote);
	}

	private static bool IsNonRelayableDestination(UdpFlowKey key)
	{
		if (key.Version == IpVersion.V4)
		{
			var address = key.RemoteV4.Value;
			return (address >> 28) == 0x0E // 224.0.0.0/4 multicast
				|| address == uint.MaxValue // 255.255.255.255
				|| (address >> 16) == 0xA9FE; // 169.254.0.0/16
		}

		var high = key.Remote.High;
		return (high >> 56) == 0xFF // ff00::/8 multicast
			|| (high >> 54) == 0b1111111010; // fe80::/10 link-local
	}

	/// <summary>
	/// Resolves a fake-IP-mapped remote to its real address through the hostname the DNS map
	/// remembers. When the lookup does not complete synchronously, the flow's first datagram is
	/// queued and sent once the resolution finishes in the background.
	/// </summary>
	private bool TryResolveFakeTarget(UdpFlowKey key, ReadOnlySpan<byte> firstPayload, out IPAddress? realIp)
	{
		realIp = null;
		if (_hostResolver is null)
		{
			Drop();
			return false;
		}

		var fakeKey = new FakeKey(key.Version, key.Remote);
		var now = Now();
		if (_fakeResolutions.TryGetValue(fakeKey, out var cached))
		{
			// While a lookup is in flight every further datagram to this fake address is dropped;
			// the app's retransmission after completion hits the cache.
			if (cached.Pending)
			{
				Drop();
				return false;
			}

			// An expired entry falls through to a fresh lookup, so a cached answer is reused for
			// at most 30 s and a failure for at most 5 s.
			if (now < cached.ExpiryMs)
			{
				if (cached.Real is null)
				{
					Drop();
					return false;
				}

				realIp = cached.Real;
				return true;
			}
		}

		if (!TryGetFakeHostname(key, out var hostname) || hostname is null)
		{
			SetFakeState(fakeKey, new FakeState(null, false, now + FakeResolveNegativeTtlMs));
			RelayLog.FakeNoHostname(_logger, RemoteAddress(key));
			Drop();
			return false;
		}

		var family = key.Version == IpVersion.V4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
		var pending = _hostResolver(hostname, family, _ct);
		if (pending.IsCompletedSuccessfully)
		{
			var resolved = pending.Result;
			if (resolved is null)
			{
				SetFakeState(fakeKey, new FakeState(null, false, now + FakeResolveNegativeTtlMs));
				RelayLog.FakeUnresolved(_logger, hostname, RemoteAddress(key));
				Drop();
				return false;
			}

			SetFakeState(fakeKey, new FakeState(resolved, false, now + FakeResolveTtlMs));
			RelayLog.FakeResolved(_logger, hostname, RemoteAddress(key), resolved.ToString());
			realIp = resolved;
			return true;
		}

		// The pending marker has expiry 0 and is never pruned while pending, so concurrent
		// datagrams for the same fake address are dropped instead of starting duplicate lookups;
		// only AwaitResolutionAsync clears it.
		SetFakeState(fakeKey, new FakeState(null, true, 0));
		// The payload span is copied to an array because the span cannot outlive this call, while
		// the send happens after the lookup completes.
		_ = AwaitResolutionAsync(fakeKey, key, hostname, RemoteAddress(key), pending, firstPayload.ToArray());
		return false;
	}

	/// <summary>Completes a pending fake resolution and opens the flow with the queued datagram.</summary>
	private async Task AwaitResolutionAsync(
		FakeKey fk,
		UdpFlowKey key,
		string hostname,
		string fake,
		ValueTask<IPAddress?> pending,
		byte[] firstDatagram)
	{
		IPAddress? real = null;
		try
		{
			real = await pending.ConfigureAwait(false);
		}
		catch
		{
			// Resolution failed; the unresolved state below makes retransmissions fail fast.
		}

		if (real is null)
		{
			_fakeResolutions[fk] = new FakeState(null, false, Now() + FakeResolveNegativeTtlMs);
			RelayLog.FakeUnresolved(_logger, hostname, fake);
			Drop();
			return;
		}

		_fakeResolutions[fk] = new FakeState(real, false, Now() + FakeResolveTtlMs);
		RelayLog.FakeResolved(_logger, hostname, fake, real.ToString());

		if (_disposed != 0)
		{
			Drop();
			return;
		}

		// A retransmission that already won the race opens the flow; otherwise the queued
		// first datagram seeds it.
		var flow = _flows.TryGetValue(key, out var existing)
			? existing
			: TryCreateFlow(key, new IPEndPoint(real, key.RemotePort));
		if (flow is null)
		{
			Drop();
			return;
		}

		SendOnFlow(flow, firstDatagram);

		// The relay may have been disposed (and its flow table drained) while the lookup was
		// in flight; a flow created here is then on nobody's cleanup list. Remove it — at
		// worst this closes a flow a concurrent racer just opened (its app retransmits).
		if (_disposed != 0)
		{
			RemoveFlow(key);
		}
	}

	private static string RemoteAddress(UdpFlowKey key)
		=> (key.Version == IpVersion.V4 ? key.RemoteV4.ToIPAddress() : key.Remote.ToIPAddress()).ToString();

	private static string ClientAddress(UdpFlowKey key)
		=> (key.Version == IpVersion.V4 ? key.ClientV4.ToIPAddress() : key.Client.ToIPAddress()).ToString();

	private bool TryGetFakeHostname(UdpFlowKey key, out string? hostname)
	{
		hostname = null;
		if (_mapDns is null)
		{
			return false;
		}

		return key.Version == IpVersion.V4
			? _mapDns.TryGetHostname(key.RemoteV4, out hostname)
			: _mapDns.TryGetHostname(key.Remote, out hostname);
	}

	/// <summary>Stores a resolution, evicting expired entries when the cache is full.</summary>
	private void SetFakeState(FakeKey fk, FakeState state)
	{
		// Replacing an existing key never triggers a prune, so updating the pending marker to its
		// result cannot evict it.
		if (!_fakeResolutions.ContainsKey(fk) && _fakeResolutions.Count >= MaxFakeResolutions)
		{
			PruneFakeResolutions();
		}

		_fakeResolutions[fk] = state;
	}

	private void PruneFakeResolutions()
	{
		var now = Now();
		foreach (var pair in _fakeResolutions)
		{
			// Pending entries are kept because their expiry of 0 would otherwise mark them as
			// expired.
			if (!pair.Value.Pending && now >= pair.Value.ExpiryMs)
			{
				_fakeResolutions.TryRemove(pair.Key, out _);
			}
		}

		// All live: drop the cache wholesale rather than grow unbounded (re-resolution is cheap).
		if (_fakeResolutions.Count >= MaxFakeResolutions)
		{
			// Clearing also discards pending markers, so a datagram arriving during an in-flight
			// lookup may start a second lookup for the same address.
			_fakeResolutions.Clear();
		}
	}

	private void Drop() => Interlocked.Increment(ref _packetsDropped);

	private static long Now() => Environment.TickCount64;

	/// <summary>Extracts the flow key and the UDP payload span from an IP datagram. False for non-UDP or malformed input.</summary>
	private static bool TryParse(ReadOnlySpan<byte> ipPacket, out UdpFlowKey key, out int payloadOffset, out int payloadLength)
	{
		key = default;
		payloadOffset = 0;
		payloadLength = 0;

		var version = IpPacketParser.GetVersion(ipPacket);
		switch (version)
		{
			case IpVersion.V4:
			{
				if (!Ipv4.TryParse(ipPacket, out var headerLength, out var totalLength))
				{
					return false;
				}

				if (Ipv4.Protocol(ipPacket) != IpProtocol.Udp)
				{
					return false;
				}

				// The slice ends at the IPv4 total length, not the span end, so trailing link
				// padding is not counted as UDP bytes.
				var transport = ipPacket.Slice(headerLength, totalLength - headerLength);
				if (!TryReadUdpLength(transport, out var udpLength))
				{
					return false;
				}

				key = UdpFlowKey.V4(
					Ipv4.Source(ipPacket), UdpHeader.SourcePort(transport),
					Ipv4.Destination(ipPacket), UdpHeader.DestinationPort(transport));
				payloadOffset = headerLength + UdpHeader.HeaderLength;
				// The UDP length field, not the IP length, bounds the payload; TryReadUdpLength
				// ensures it is at least 8 and within the transport slice, so the result is never
				// negative.
				payloadLength = udpLength - UdpHeader.HeaderLength;
				return true;
			}

			case IpVersion.V6:
			{
				if (!Ipv6.TryParse(ipPacket, out var payloadLen))
				{
					return false;
				}

				if (Ipv6.NextHeader(ipPacket) != IpProtocol.Udp)
				{
					return false;
				}

				// Only a UDP header directly after the fixed 40-byte header is accepted; any
				// extension header makes NextHeader differ from UDP and the packet is dropped.
				var transport = ipPacket.Slice(Ipv6.HeaderLength, payloadLen);
				if (!TryReadUdpLength(transport, out var udpLength))
				{
					return false;
				}

				key = UdpFlowKey.V6(
					Ipv6.Source(ipPacket), UdpHeader.SourcePort(transport),
					Ipv6.Destination(ipPacket), UdpHeader.DestinationPort(transport));
				payloadOffset = Ipv6.HeaderLength + UdpHeader.HeaderLength;
				payloadLength = udpLength - UdpHeader.HeaderLength;
				return true;
			}

			default:
				return false;
		}
	}

	/// <summary>Validates the UDP length field against the available bytes; returns the covered datagram length.</summary>
	private static bool TryReadUdpLength(ReadOnlySpan<byte> udp, out int udpLen)
	{
		udpLen = 0;
		if (udp.Length < UdpHeader.HeaderLength)
		{
			return false;
		}

		var length = UdpHeader.Length(udp);
		if (length < UdpHeader.HeaderLength || length > udp.Length)
		{
			return false;
		}

		udpLen = length;
		return true;
	}

	private readonly record struct UdpFlowKey(
		IpVersion Version,
		Ipv6Address Client,
		ushort ClientPort,
		Ipv6Address Remote,
		ushort RemotePort)
	{
		/// <summary>Maps an IPv4 4-tuple into the shared 128-bit slot layout.</summary>
		public static UdpFlowKey V4(Ipv4Address client, ushort clientPort, Ipv4Address remote, ushort remotePort)
			=> new(IpVersion.V4, new Ipv6Address(0, client.Value), clientPort, new Ipv6Address(0, remote.Value), remotePort);

		public static UdpFlowKey V6(Ipv6Address client, ushort clientPort, Ipv6Address remote, ushort remotePort)
			=> new(IpVersion.V6, client, clientPort, remote, remotePort);

		public Ipv4Address ClientV4 => new((uint)Client.Low);

		public Ipv4Address RemoteV4 => new((uint)Remote.Low);

		public IPEndPoint RemoteEndPoint()
			=> new(Version == IpVersion.V4 ? RemoteV4.ToIPAddress() : Remote.ToIPAddress(), RemotePort);
	}

	/// <summary>Cached fake-IP resolution. <paramref name="Pending"/> marks an in-flight lookup; a null <paramref name="Real"/> caches "unresolvable".</summary>
	private readonly record struct FakeState(IPAddress? Real, bool Pending, long ExpiryMs);

	/// <summary>Cache key for a fake-IP remote (IPv4 in <see cref="Ipv6Address.Low"/>, IPv6 as copied).</summary>
	private readonly record struct FakeKey(IpVersion Version, Ipv6Address Address);

	private sealed class UdpFlow : IDisposable
	{
		private long _lastActivityMs;
		private int _disposed;

		public UdpFlow(UdpFlowKey key, Socket socket)
		{
			Key = key;
			Socket = socket;
		}

		public UdpFlowKey Key { get; }

		public Socket Socket { get; }

		public long LastActivityMs => Volatile.Read(ref _lastActivityMs);

		public void Touch(long nowMs) => Volatile.Write(ref _lastActivityMs, nowMs);

		public bool Send(ReadOnlySpan<byte> payload)
		{
			try
			{
				// A send failure on a connected socket drops only this datagram; the flow stays
				// until its receive loop ends or it idles out.
				Socket.Send(payload, SocketFlags.None);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public void Dispose()
		{
			if (Interlocked.Exchange(ref _disposed, 1) != 0)
			{
				return;
			}

			try
			{
				Socket.Dispose();
			}
			catch
			{
				// Best effort.
			}
		}
	}
}
