namespace Patch.Management.Client.Processors;

using System;
using System.Threading;

// What the client last heard from the Server: the address that was tried and whether it answered. A PIN only describes one address, so until that
// address has been tried its state is pending.
public sealed class ServerContact
{
	private readonly TimeProvider _time;

	// Written and read from different threads: Volatile.Read/Volatile.Write are the synchronisation.
	private Observation _last;

	public ServerContact(TimeProvider time)
	{
		// A null provider falls back to the system clock, so tests can pass a fake clock and
		// production can pass null.
		_time = time ?? TimeProvider.System;
	}

	public Observation Last => Volatile.Read(ref _last);

	public void Answered(string address)
	{
		// The address is trimmed, and null is stored as empty, so that Describe's case-insensitive
		// comparison with the trimmed PIN can match.
		Volatile.Write(ref _last, new Observation((address ?? string.Empty).Trim(), true, _time.GetUtcNow()));
	}

	public void NoAnswer(string address)
	{
		Volatile.Write(ref _last, new Observation((address ?? string.Empty).Trim(), false, _time.GetUtcNow()));
	}

	public static (string Address, string State) Describe(string pin, Observation last, string known)
	{
		pin = (pin ?? string.Empty).Trim();
		if (pin.Length > 0)
		{
			// A PIN is reported as pending until the last observation concerns that same address,
			// compared case-insensitively, so an answer from some other address never counts for
			// the PIN.
			return last == null || !string.Equals(last.Address, pin, StringComparison.OrdinalIgnoreCase) ? (pin, "pending") : (pin, last.Answered ? "answered" : "no_answer");
		}
		if (last == null)
		{
			return ((known ?? string.Empty).Trim(), "pending");
		}
		// An observation recorded with a null or blank address falls back to the known address,
		// while its answered state is still reported.
		var address = last.Address.Length > 0 ? last.Address : (known ?? string.Empty).Trim();
		return (address, last.Answered ? "answered" : "no_answer");
	}

	public sealed record Observation(string Address, bool Answered, DateTimeOffset At);
}
