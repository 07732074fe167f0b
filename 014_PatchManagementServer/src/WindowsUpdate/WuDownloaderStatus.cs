namespace Patch.Management.Server.WindowsUpdate;

/// <summary>
/// What the status page shows about the Windows Update downloader: the last HTTPS egress probe,
/// whether a transfer is running, and the latest trusted repair count.
/// </summary>
public sealed class WuDownloaderStatus {
  /// <summary>
  /// One lock covers the egress pair and both probe times so a reader never sees an address from
  /// one probe beside an error or time from another.
  /// </summary>
  private readonly object _gate = new();
  private string? _egress;
  private string? _egressError;
  private int _transfers;
  /// <summary>
  /// Starts at -1 so the page can tell "never stored" apart from a stored count of zero.
  /// </summary>
  private long _trustedRepairs = -1;

  /// <summary>The address the downloader's HTTPS egress arrives from, or null when it could not say.</summary>
  public string? Egress { get { lock (_gate) return _egress; } }

  /// <summary>The failure message when <see cref="Egress">Egress</see> is null, or null otherwise.</summary>
  public string? EgressError { get { lock (_gate) return _egressError; } }

  /// <summary>The fetch time the served pair was (last) probed for, or null when it never has been.</summary>
  public DateTimeOffset? ProbedForFetch { get; private set; }

  /// <summary>The UTC time of the egress probe the pair came from, or null while there has never been one.</summary>
  public DateTimeOffset? ProbedAt { get; private set; }

  /// <summary>True while any transfer is running.</summary>
  public bool TransferActive => Volatile.Read(ref _transfers) > 0;

  /// <summary>The repair count last stored, or -1 while none has been.</summary>
  public long TrustedRepairCount => Interlocked.Read(ref _trustedRepairs);

  /// <summary>A transfer is starting.</summary>
  internal void TransferStarted() => Interlocked.Increment(ref _transfers);

  /// <summary>A transfer has ended, whatever it ended with.</summary>
  internal void TransferEnded() => Interlocked.Decrement(ref _transfers);

  /// <summary>Store the repair count a search just answered, or <c>-1</c> when that answer carried none.</summary>
  internal void StoreTrusted(long repairCount) => Interlocked.Exchange(ref _trustedRepairs, repairCount);

  /// <summary>Record an egress probe result; a null fetch time keeps the previous one.</summary>
  public void SetEgress(string? egress, string? error, DateTimeOffset at, DateTimeOffset? fetch) {
    // The getters take the same lock, so all four fields change together as one probe result.
    lock (_gate) {
      _egress = egress;
      _egressError = error;
      ProbedAt = at;
      // A null fetch keeps the earlier value: a probe made without a fetch time still updates the
      // pair and ProbedAt, but ProbedForFetch keeps naming the last fetch it was probed for.
      ProbedForFetch = fetch ?? ProbedForFetch;
    }
  }
}
