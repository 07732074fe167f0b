using System;
using System.Collections.Generic;
using System.Management;
using EnumerationOptions = System.Management.EnumerationOptions;
using System.Threading.Tasks;

namespace Guardian.Client.Service.Helpers;

/// <summary>
/// A synchronous process query with a hard wall-clock deadline. The query runs on a background
/// thread and the caller waits at most the limit; if the query has not finished by then the caller
/// gets back <c>null</c> and is released. The query may still be running afterwards, it cannot be
/// cancelled, but it is then the only query in flight.
/// </summary>
internal sealed class ProcessQuery
{
    /// <summary>
    /// Kept below HardLimit so WMI normally gives up on its own before the caller stops waiting.
    /// </summary>
    private static readonly TimeSpan WmiTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The caller's deadline. Once a query has run this long the caller is released with what it
    /// has (nothing), and never waits again while that query is still in flight.
    /// </summary>
    private static readonly TimeSpan HardLimit = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The running msiexec.exe processes, with their command line and creation date.
    /// </summary>
    public static readonly ProcessQuery Wmi = new ProcessQuery(QueryWmi, HardLimit);

    private readonly Func<IReadOnlyList<RunningProcess>> _query;
    private readonly TimeSpan _limit;
    private readonly object _gate = new();
    private Task<IReadOnlyList<RunningProcess>>? _inFlight;

    internal ProcessQuery(Func<IReadOnlyList<RunningProcess>> query, TimeSpan limit)
    {
        _query = query;
        _limit = limit;
    }

    /// <summary>
    /// Runs the query and waits at most the limit. Null means one of three things, and callers must
    /// not be able to tell them apart: the query failed, the query has not finished, or a previous
    /// query is still in flight and was not started again.
    /// </summary>
    public IReadOnlyList<RunningProcess>? Run()
    {
        Task<IReadOnlyList<RunningProcess>> running;
        lock (_gate)
        {
            // A completed task, whether it succeeded, failed or was never started, lets a new
            // query begin; only an unfinished one blocks.
            if (_inFlight is { IsCompleted: false })
            {
                return null;
            }

            // Started and stored under the lock, so two callers racing here never both start a
            // query.
            _inFlight = Task.Run(_query);
            running = _inFlight;
        }

        try
        {
            // Wait returns false on timeout and leaves the task running; _inFlight still points at
            // it, so the next Run returns null at once instead of stacking a second query. A
            // faulted task makes Wait throw, and that also becomes null.
            return running.Wait(_limit) ? running.Result : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static IReadOnlyList<RunningProcess> QueryWmi()
    {
        var options = new EnumerationOptions
        {
            Timeout = WmiTimeout,

            // Return an enumerator rather than a complete collection.
            ReturnImmediately = true,
            Rewindable = false,
        };

        using var searcher = new ManagementObjectSearcher(
            new ManagementScope(@"root\cimv2"),
            new ObjectQuery(
                "SELECT CommandLine, CreationDate FROM Win32_Process WHERE Name = 'msiexec.exe'"),
            options);

        using var results = searcher.Get();
        var processes = new List<RunningProcess>();

        // Each object is disposed as it is read, because the enumerator is forward only and not
        // rewindable.
        foreach (ManagementBaseObject process in results)
        {
            using (process)
            {
                // CreationDate arrives as a CIM datetime string; it is converted and stored as
                // UTC. A missing value gives null rather than throwing.
                DateTime? created =
                    process["CreationDate"] is string cim
                        ? ManagementDateTimeConverter.ToDateTime(cim).ToUniversalTime()
                        : null;

                processes.Add(new RunningProcess(
                    process["CommandLine"] as string,
                    created));
            }
        }

        return processes;
    }
}
