using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Guardian.Core.Helpers
{
    /// <summary>
    /// Runs a host as a Windows service without losing the process to the service controller when it takes long to start.
    ///
    /// Connect runs the service dispatcher on a background thread, so the controller can be answered
    /// before the host is built. The host's start waits in WaitForStartAsync until the controller has
    /// called OnStart; OnStart in turn asks the controller for more time until the host has reached its
    /// start, and exits the process when it does not get there within <see cref="StartDeadline"/>.
    /// Start-up work opened with EnterCriticalStartup is allowed to finish before that exit.
    /// A stop that arrives while the host is still starting is held until the host has reached its start.
    /// </summary>
    public class EarlyServiceLifetime : ServiceBase, IHostLifetime
    {
        private IHostApplicationLifetime _applicationLifetime;
        private bool _startReached;
        private bool _stoppedBeforeStart;
        /// <summary>
        /// Written by OnStop and OnShutdown on the dispatcher thread and read by StopAsync on a
        /// host thread without the lock, hence volatile.
        /// </summary>
        private volatile bool _stopRequested;
        /// <summary>
        /// Nesting depth of EnterCriticalStartup; only the move from 0 to 1 and from 1 to 0 touches
        /// _notCritical.
        /// </summary>
        private int _critical;

        private readonly object _gate = new();
        private readonly ManualResetEventSlim _startReachedSignal = new(false);
        private readonly ManualResetEventSlim _notCritical = new(true);
        private readonly ManualResetEventSlim _hostStopped = new(false);
        /// <summary>
        /// Continuations run asynchronously so that completing this from OnStart never runs the
        /// host's start on the dispatcher thread and holds up OnStart.
        /// </summary>
        private readonly TaskCompletionSource _startCalled =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _dispatcherStopped =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private TimeSpan _shutdownTimeout = TimeSpan.FromSeconds(30);

        /// <summary>The time asked from the service controller with each request for more time.</summary>
        public static readonly TimeSpan StartWaitHint = TimeSpan.FromSeconds(30);

        /// <summary>How long each wait lasts before more time is asked for again.</summary>
        public static readonly TimeSpan StartPollInterval = TimeSpan.FromSeconds(10);

        /// <summary>How long OnStart waits for the host to reach its start before giving up.</summary>
        public static readonly TimeSpan StartDeadline = TimeSpan.FromMinutes(3);

        public EarlyServiceLifetime(string serviceName)
        {
            ServiceName = serviceName;
            CanStop = true;
            CanShutdown = true;
        }

        private static ILogger Logger => Log.ForContext<EarlyServiceLifetime>();

        public void Connect()
        {
            // A background thread, so a dispatcher that never returns does not keep the process
            // alive after the host ends.
            var thread = new Thread(() =>
            {
                try
                {
                    ServiceBase.Run(this);
                    // Runs once ServiceBase.Run returns, also when OnStart was never called, so
                    // waiters on either task are always released.
                    DispatcherStopped(null);
                }
                catch (Exception exception)
                {
                    DispatcherStopped(exception);
                }
            })
            { IsBackground = true, Name = "SCM dispatcher" };
            thread.Start();
        }

        protected void DispatcherStopped(Exception exception)
        {
            // A host start still waiting for OnStart would otherwise wait forever.
            _startCalled.TrySetException(exception
                ?? new InvalidOperationException($"The {ServiceName} service stopped without starting"));

            if (exception is null)
                _dispatcherStopped.TrySetResult();
            else
                _dispatcherStopped.TrySetException(exception);
        }

        /// <summary>
        /// Must be called before the host starts; WaitForStartAsync throws otherwise.
        /// </summary>
        public void Attach(IHostApplicationLifetime applicationLifetime, TimeSpan shutdownTimeout)
        {
            _applicationLifetime = applicationLifetime ?? throw new ArgumentNullException(nameof(applicationLifetime));
            _shutdownTimeout = shutdownTimeout;
        }

        /// <summary>Keeps the process from exiting on a failed start while start-up work that must not be interrupted runs. Nests.</summary>
        public void EnterCriticalStartup()
        {
            // Only the first of nested entries resets the event, so a nested leave does not
            // release the wait early.
            if (Interlocked.Increment(ref _critical) == 1)
                _notCritical.Reset();
        }

        public void LeaveCriticalStartup()
        {
            if (Interlocked.Decrement(ref _critical) == 0)
                _notCritical.Set();
        }

        public bool InCriticalStartup => !_notCritical.IsSet;

        /// <summary>Waits up to <paramref name="timeout"/> for the service dispatcher to end. Returns true once it has ended, also when it ended with an error.</summary>
        public bool WaitUntilStopped(TimeSpan timeout)
        {
            // A dispatcher that ended with an exception faults the task, and Wait rethrows it as
            // AggregateException; that still counts as ended.
            try { return _dispatcherStopped.Task.Wait(timeout); }
            catch (AggregateException) { return true; }
        }

        /// <summary>Called by the host before it starts: the returned task completes once the service controller has called OnStart. Throws when the service was stopped before the host got here.</summary>
        public Task WaitForStartAsync(CancellationToken cancellationToken)
        {
            if (_applicationLifetime is null)
                throw new InvalidOperationException("Attach the host before it starts");

            bool stoppedBeforeStart;
            // Setting _startReached and reading _stoppedBeforeStart under one lock pairs with
            // StopForScm, so a stop is seen either here or there, never by neither.
            lock (_gate)
            {
                _startReached = true;
                stoppedBeforeStart = _stoppedBeforeStart;
            }

            // Lifetime callbacks are only wired when the host will go on to start.
            if (!stoppedBeforeStart)
            {
                _applicationLifetime.ApplicationStarted.Register(() =>
                    Logger.Information("The {Service} service is running", ServiceName));
                _applicationLifetime.ApplicationStopped.Register(() => _hostStopped.Set());
            }

            // Set even when throwing, so OnStart and a stop held in StopForScm stop waiting.
            _startReachedSignal.Set();

            if (stoppedBeforeStart)
                throw new ServiceStoppedBeforeStartException(ServiceName);

            return _startCalled.Task.WaitAsync(cancellationToken);
        }

        /// <summary>Called by the host at shutdown.</summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // When the controller asked for the stop, the service is already stopping and Stop
            // must not be called again.
            if (!_stopRequested)
                await Task.Run(RequestServiceStop, CancellationToken.None).ConfigureAwait(false);

            await _dispatcherStopped.Task.ConfigureAwait(false);
        }

        /// <summary>Stops the service through the service controller. It may block, so it runs on its own thread.</summary>
        protected virtual void RequestServiceStop() => Stop();

        protected override void OnStart(string[] args)
        {
            // Releases the host's start, then gives the host until StartDeadline to reach it.
            _startCalled.TrySetResult();

            // With 10 s polls and a 3 min deadline this asks for 30 s more time up to 18 times;
            // the 30 s hint always covers the next 10 s wait.
            if (!WaitForHost(_startReachedSignal.Wait, RequestAdditionalTime, StartWaitHint, StartPollInterval, StartDeadline))
            {
                // Critical start-up work is allowed to finish before the process exits.
                WaitForHost(_notCritical.Wait, RequestAdditionalTime, StartWaitHint, StartPollInterval, TimeSpan.MaxValue);
                Logger.Fatal("The {Service} service was not ready to start after {Deadline}; it exits so Windows shows the start as failed", ServiceName, StartDeadline);
                Log.CloseAndFlush();
                // Exits the whole process; the log is flushed first because nothing after this
                // runs.
                Environment.Exit(1);
            }

            // A service stopped while it was starting never returns from its start.
            bool stoppedBeforeStart;
            lock (_gate) { stoppedBeforeStart = _stoppedBeforeStart; }
            if (stoppedBeforeStart)
                Thread.Sleep(Timeout.Infinite);

            base.OnStart(args);
            OnStarted();
        }

        /// <summary>
        /// Asks the controller for <paramref name="waitHint"/> more time every <paramref name="pollInterval"/>
        /// until <paramref name="waitFor"/> succeeds. Returns false once <paramref name="deadline"/> has passed.
        /// </summary>
        public static bool WaitForHost(Func<TimeSpan, bool> waitFor, Action<int> requestAdditionalTime,
                                       TimeSpan waitHint, TimeSpan pollInterval, TimeSpan deadline)
        {
            // Counts intended wait time, not wall-clock time; a waitFor that returns early makes
            // the loop end sooner than the deadline.
            for (var asked = TimeSpan.Zero; asked < deadline; asked += pollInterval)
            {
                // Milliseconds are truncated to int; a hint of about 24.8 days or more would
                // overflow.
                try { requestAdditionalTime((int)waitHint.TotalMilliseconds); }
                catch (InvalidOperationException) { /* The service is no longer pending; there is nothing to ask for. */ }

                if (waitFor(pollInterval))
                    return true;
            }
            return false;
        }

        protected virtual void OnStarted() { }

        protected override void OnStop()
        {
            StopForScm();
            base.OnStop();
        }

        protected override void OnShutdown()
        {
            StopForScm();
            base.OnShutdown();
        }

        private void StopForScm()
        {
            bool hostNotStarted;
            lock (_gate)
            {
                _stopRequested = true;
                // The host has not reached WaitForStartAsync yet, so there is no application
                // lifetime to stop.
                hostNotStarted = !_startReached;
                if (hostNotStarted)
                    _stoppedBeforeStart = true;
            }

            if (hostNotStarted)
            {
                // The host learns of the stop in WaitForStartAsync; hold the stop until it gets there.
                Logger.Information("The {Service} service is stopped while it is still starting; it stops once it is ready", ServiceName);
                // Returns after StartDeadline even if the host never gets there.
                WaitForHost(_startReachedSignal.Wait, RequestAdditionalTime, StartWaitHint, StartPollInterval, StartDeadline);
                return;
            }

            _applicationLifetime?.StopApplication();
            // Bounded so the controller's stop call returns even if the host does not finish
            // stopping.
            _hostStopped.Wait(_shutdownTimeout);
        }

        /// <summary>Marks the stop as coming from the service controller, so StopAsync does not stop the service again.</summary>
        protected void MarkStopRequested() => _stopRequested = true;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases any thread still blocked on these events before the service is
                // disposed.
                _hostStopped.Set();
                _startReachedSignal.Set();
                _notCritical.Set();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>Thrown when the service controller stopped the service before the host started.</summary>
    public sealed class ServiceStoppedBeforeStartException : Exception
    {
        public ServiceStoppedBeforeStartException(string serviceName)
            : base($"The {serviceName} service was stopped before it started") { }
    }
}
