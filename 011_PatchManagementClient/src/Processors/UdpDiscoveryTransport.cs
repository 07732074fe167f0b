namespace Patch.Management.Client.Processors;

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

// One answer to a broadcast. From is the address the answer came from.
public sealed record DiscoveryAnswer(IPAddress From, byte[] Data);

// The seam the UDP transport sits behind: sends the probe and yields every answer received until the window lapses.
public interface IDiscoveryTransport
{
	IAsyncEnumerable<DiscoveryAnswer> BroadcastAsync(byte[] probe, TimeSpan window, CancellationToken ct);
}

// The production transport: one UDP socket per broadcast, sent to the broadcast address (or the one address a setting names) on Port. It holds no state between broadcasts.
public sealed class UdpDiscoveryTransport : IDiscoveryTransport
{
	public const int Port = 8815;

	private readonly IPAddress _target;

	public UdpDiscoveryTransport(IPAddress target = null)
	{
		_target = target ?? IPAddress.Broadcast;
	}

	public async IAsyncEnumerable<DiscoveryAnswer> BroadcastAsync(byte[] probe, TimeSpan window, [EnumeratorCancellation] CancellationToken ct)
	{
		using var udpClient = new UdpClient
		{
			EnableBroadcast = true
		};
		using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

		// The window covers the send as well as the receives, and the timer starts before the
		// send.
		cts.CancelAfter(window);
		// The send uses the linked token, so a send that is still pending when the window lapses
		// is cancelled and throws, rather than returning an empty stream.
		await udpClient.SendAsync(probe, new IPEndPoint(_target, UdpDiscoveryTransport.Port), cts.Token);
		while (true)
		{
			var rsp = await ReceiveAsync(udpClient, cts.Token);
			if (rsp == null)
			{
				// An empty receive means either the window lapsed or the caller cancelled. Only
				// the caller's token throws here, so the window running out ends the stream
				// normally.
				ct.ThrowIfCancellationRequested();
				break;
			}

			yield return rsp;
		}
	}

	// A cancelled receive, which is how the window ends, returns null rather than throwing.
	private static async Task<DiscoveryAnswer> ReceiveAsync(UdpClient udpClient, CancellationToken ct)
	{
		try
		{
			var r = await udpClient.ReceiveAsync(ct);
			// From is the sender's address as the socket reports it, which need not be the address
			// the server names itself by.
			return new DiscoveryAnswer(r.RemoteEndPoint.Address, r.Buffer);
		}
		catch (OperationCanceledException)
		{
			return null;
		}
	}
}
