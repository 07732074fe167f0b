using Serilog;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
namespace Guardian.Server.Service.Caching
{
    // One slow reader of global state, mirrored in memory, refreshed on demand.
    // While a copy exists, callers wait at most StaleWait for a new one and
    // otherwise get the copy they already have.
    internal sealed class RefreshingValue<T> where T : class
    {
        // How long a caller holding an old copy waits for a refresh
        // before that old copy is returned.
        public static readonly TimeSpan StaleWait = TimeSpan.FromSeconds(1);

        // The allowed age of a copy is at least this many times the shorter
        // of the last two build times, capped at maxStretchedAge.
        public const int LoadFactor = 20;

        private readonly string _name;
        private readonly Func<Task<T>> _build;
        private readonly TimeSpan _maxAge;
        private readonly TimeSpan _maxStretchedAge;
        private readonly TimeSpan _hungAfter;
        private readonly Func<DateTime> _clock;
        private readonly ILogger _logger = Log.ForContext<GuiSnapshotCache>();

        private readonly object _lock = new();
        private T? _value;
        private DateTime _valueAt;
        private TimeSpan? _lastBuild;
        private TimeSpan? _previousBuild;
        private Task<T>? _refresh;
        private DateTime _refreshStartedAt;
        private long _generation;

        // maxAge - how long a copy stays good after it was built
        // hungAfter - how long a run may go without finishing
        //             before a second one is started beside it
        public RefreshingValue(string name, Func<Task<T>> build, TimeSpan maxAge, TimeSpan maxStretchedAge, TimeSpan hungAfter, Func<DateTime> clock)
        {
            _name = name;
            _build = build;
            _maxAge = maxAge;
            _maxStretchedAge = maxStretchedAge;
            _hungAfter = hungAfter;
            _clock = clock;
        }

        // With an old copy at hand, a failed or slow refresh yields that copy;
        // with none, the caller waits for the refresh itself.
        public Task<T> GetAsync(CancellationToken cancellationToken)
        {
            Task<T> refresh;
            T? previous;
            lock (_lock)
            {
                var now = _clock();
                if (_value is not null && now - _valueAt < AgeLimit())
                {
                    return Task.FromResult(_value);
                }
                // A run older than hungAfter is left running but ignored; a new run with a higher
                // generation takes its place.
                if (_refresh is null || now - _refreshStartedAt > _hungAfter)
                {
                    if (_refresh is not null)
                    {
                        _logger.Warning(
                            "Gui snapshot: {Part} refresh still running after {Elapsed}, starting a new one",
                            _name, now - _refreshStartedAt);
                    }
                    _refreshStartedAt = now;
                    _refresh = RunAsync(++_generation);
                    // Reading the exception marks a faulted run as observed, so a failure nobody
                    // awaited is not reported later as unobserved.
                    _refresh.ContinueWith(
                        static t => t.Exception,
                        TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
                }
                // Both are read under the lock so the task and the copy match the same state.
                refresh = _refresh;
                previous = _value;
            }
            if (previous is not null)
            {
                return FreshOrPreviousAsync(refresh, previous, cancellationToken);
            }
            // With no copy, a failed build reaches the caller as its exception.
            return refresh.WaitAsync(cancellationToken);
        }

        public void Invalidate()
        {
            lock (_lock)
            {
                // With no copy left, the next callers wait for the whole build rather than
                // StaleWait.
                _value = default;
                _valueAt = default;
                // Bumping the generation orphans any run in progress, and clearing the slot makes
                // the next caller start a new one.
                _generation++;
                _refresh = null;
            }
        }

        // LoadFactor times the shorter of the last two builds, never below
        // maxAge and capped at maxStretchedAge.
        private TimeSpan AgeLimit()
        {
            // Until two builds have been timed, only maxAge applies.
            if (_lastBuild is null || _previousBuild is null)
            {
                return _maxAge;
            }
            // Example: builds of 300 ms and 200 ms give 200 ms times 20, or 4 s, so a maxAge of 10
            // s still applies. Builds of 2 s and 3 s give 40 s, which a maxStretchedAge of 30 s
            // cuts to 30 s.
            var cycle = _previousBuild < _lastBuild ? _previousBuild.Value : _lastBuild.Value;
            var limit = cycle * LoadFactor;
            if (limit <= _maxAge)
            {
                return _maxAge;
            }
            return limit < _maxStretchedAge ? limit : _maxStretchedAge;
        }

        private async Task<T> FreshOrPreviousAsync(Task<T> refresh, T previous, CancellationToken cancellationToken)
        {
            // A cancelled token ends the delay early, and the next line turns that into an
            // exception.
            await Task.WhenAny(refresh, Task.Delay(StaleWait, cancellationToken));
            cancellationToken.ThrowIfCancellationRequested();
            // A failed or still running refresh yields the old copy, and the run goes on in the
            // background.
            return refresh.IsCompletedSuccessfully ? refresh.Result : previous;
        }

        private Task<T> RunAsync(long generation)
        {
            return Task.Run(async () =>
            {
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    var value = await _build();
                    lock (_lock)
                    {
                        // Runs started before an Invalidate, or replaced as hung, carry an older
                        // generation and must not overwrite the copy or the build times.
                        if (generation == _generation)
                        {
                            _value = value;
                            // Age counts from when the build finished, not from when it started.
                            _valueAt = _clock();
                            // Only the last two build times are kept, so one fast build does not
                            // stretch the limit alone.
                            _previousBuild = _lastBuild;
                            _lastBuild = stopwatch.Elapsed;
                        }
                    }
                    if (stopwatch.Elapsed > TimeSpan.FromSeconds(5))
                    {
                        _logger.Warning("Gui snapshot: {Part} refresh took {Ms} ms", _name, stopwatch.ElapsedMilliseconds);
                    }
                    return value;
                }
                catch (Exception e)
                {
                    _logger.Warning(e, "Gui snapshot: {Part} refresh failed after {Ms} ms", _name, stopwatch.ElapsedMilliseconds);
                    throw;
                }
                finally
                {
                    lock (_lock)
                    {
                        // Only the current run clears the slot, so a replaced run finishing late
                        // does not drop the newer run's task.
                        if (generation == _generation)
                        {
                            _refresh = null;
                        }
                    }
                }
            });
        }
    }
}
