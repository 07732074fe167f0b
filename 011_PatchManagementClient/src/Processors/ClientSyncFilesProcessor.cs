/*
 * Synchronizes the packages assigned to this client with the package-management server.
 * SyncPackages fetches the package list, then fetches each package's details and runs its install,
 * update and remove step lists through ExecuteProcess, reporting each package's results through
 * the status outbox. ExecuteProcess detects the installed version from registry or file completion
 * checks and decides eligibility. It then downloads and SHA-256-verifies the archive files and
 * runs the steps in list order, with signature checks, the servicing gate and exit-code
 * classification. HeldBack is consulted before each package, and PauseBeforeStepsAsync and
 * StepsEnded share the last-installed fields to space out installers of different packages.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Patch.Management.Client.Processors.Interfaces;
using Patch.Management.Client.Processors.Service;
using Patch.Management.Client.Timing;
using Patch.Management.Core.Clients.Interface;
using Patch.Management.Core.Enums;
using Patch.Management.Core.Helpers;
using Patch.Management.Core.Helpers.AssemblyPath;
using Patch.Management.Core.Helpers.Directory;
using Patch.Management.Core.Helpers.Security.Authenticode;
using Patch.Management.Core.Helpers.File;
using Patch.Management.Core.Helpers.Security.Folders;
using Patch.Management.Core.Helpers.Path;
using Patch.Management.Core.Helpers.Registry;
using Patch.Management.Core.Helpers.Security.Hash;
using Patch.Management.Core.Json;
using Patch.Management.Core.Models;
using Patch.Management.Core.Models.Api;
using Patch.Management.Core.Servicing;
using Patch.Management.Core.Templates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;

namespace Patch.Management.Client.Processors
{
    /// <summary>
    /// An instance keeps its pacing state (the last package whose steps ended, and when) across
    /// SyncPackages calls. Reusing one instance across syncs therefore carries the installer pause
    /// from one sync into the next.
    /// </summary>
    public class ClientSyncFilesProcessor : IClientSyncFilesProcessor
    {
        private readonly IDirectoryHelper _directoryHelper;
        private readonly IFileHelper _fileHelper;
        private readonly IPathHelper _pathHelper;
        private readonly IRegistryHelper _registryHelper;
        private readonly ICryptoHelper _cryptoHelper;
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Folder next to the running assembly, built as the assembly directory plus '/json'.
        /// CreateSyncFileUpdateJson writes syncFilesUpdate.json there, and the 'sync update' step
        /// passes that same file path to the server client.
        /// </summary>
        private readonly string _jsonPath;
        private readonly IServerApiClient _serverApi;
        private readonly ITemplateExpander _templates;
        private readonly ILogger<ClientSyncFilesProcessor> _logger;
        private readonly IHttpClientService _httpClientService;
        private readonly IPackageActivityStore _activities;
        private readonly IStatusOutbox _outbox;
        private readonly IStepProcessRunner _processRunner;
        private readonly IClientEligibility _eligibility;
        private readonly IAuthenticodeVerifier _signatures;
        private readonly IServicingGate _servicing;
        private readonly TimeProvider _time;
        /// <summary>
        /// Remembers archive files the server answered 404 for, per package and file name, with the
        /// time of the next allowed try. ProcessDownloadPackage asks it before each file and
        /// reports NotFound and Found back to it.
        /// </summary>
        private readonly MissingSyncFiles _missingFiles;
        /// <summary>
        /// Host name stamped on every ClientResult. The constructor falls back to the COMPUTERNAME
        /// environment variable when the DNS host name is empty.
        /// </summary>
        private readonly string _clientName;
        private readonly IInstallFolderGuard _installFolders;
        /// <summary>
        /// Remembers registry values accepted as removal leftovers, per package, key and value,
        /// with a recheck time. ExecuteProcess asks it, records into it and clears it during Remove
        /// runs.
        /// </summary>
        private readonly RemoveLeftovers _leftovers;
        /// <summary>
        /// Optional. When null, HeldBack always sees no busy reason and packages are never held
        /// back.
        /// </summary>
        private readonly IInstallerActivity? _installers;
        /// <summary>
        /// Static, so the last busy reason is shared by every instance in the process. It decides
        /// only whether HeldBack logs at information level (a new reason) or at debug level (the
        /// same reason as last time).
        /// </summary>
        private static string? _heldBackFor;
        /// <summary>
        /// Set by StepsEnded and read by PauseBeforeStepsAsync. It stays null until a package in
        /// this instance has finished its step loop, which means no pause is needed.
        /// _lastInstallEnded is a TimeProvider timestamp rather than a DateTime and is only
        /// meaningful through _time.GetElapsedTime.
        /// </summary>
        private string? _lastInstalledPackage;
        private long _lastInstallEnded;

        // Windows Installer runs one install at a time for everyone. After a package's steps end, the
        // service waits before the next package's installer; with no installer in between there is
        // nothing to wait for.
        private async Task PauseBeforeStepsAsync(PackageRun run)
        {
            // A package is not paced against itself, so its update and remove steps may follow its
            // own install steps at once. run.PackageId is the details id set in SyncPackages, the
            // same id StepsEnded stored.
            if (_lastInstalledPackage is null || _lastInstalledPackage == run.PackageId) return;

            // The remaining pause is PackagePause minus the time since the last StepsEnded. With a
            // 30 s pause and 12 s elapsed the wait is 18 s; with 40 s elapsed it is negative and
            // the method returns without waiting.
            TimeSpan wait = ClientTimings.PackagePause - _time.GetElapsedTime(_lastInstallEnded);
            if (wait <= TimeSpan.Zero) return;

            // Rounded up for the log, so a fractional wait such as 17.2 s is shown as 18 s rather
            // than 17.
            _logger.LogInformation(
                "Waiting {Seconds} s after the previous package's installer before {Package}",
                (int)Math.Ceiling(wait.TotalSeconds), run.PackageName);
            // Delays through the injected TimeProvider, so a test clock controls this pause too.
            await Task.Delay(wait, _time);
        }

        // True while another installer is executing steps: package steps wait for their next sync,
        // and say why once. A failing probe never holds work back.
        private bool HeldBack()
        {
            string? busy;
            try
            {
                // BusyReason returns a text while another installer is active and null otherwise.
                // With no _installers the null-conditional yields null without any call.
                busy = _installers?.BusyReason();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not tell whether another installer is running; packages run");
                busy = null;
            }

            // Not busy: log the end of a hold only if a reason was stored, then clear it. A later
            // busy reason is then logged at information level again.
            if (busy is null)
            {
                if (_heldBackFor is not null)
                    _logger.LogInformation("No other installer is running any more; packages run again");
                _heldBackFor = null;
                return false;
            }

            // Information level only when the reason changed, so repeated syncs held back for the
            // same reason add only debug lines.
            if (busy != _heldBackFor)
                _logger.LogInformation("Packages wait for the next sync: {Reason}", busy);
            else
                _logger.LogDebug("Packages still wait: {Reason}", busy);
            _heldBackFor = busy;
            return true;
        }

        /// <summary>
        /// Called after the step loop ends normally, whether steps succeeded, failed or were
        /// stopped. It is not called when a step throws, for example a refused 'sync update',
        /// because that skips straight to ExecuteProcess's catch.
        /// </summary>
        private void StepsEnded(PackageRun run)
        {
            _lastInstalledPackage = run.PackageId;
            _lastInstallEnded = _time.GetTimestamp();
        }

        /// <summary>
        /// Dependencies that have defaults are created here when not supplied. appSettings (or its
        /// Value), signatures and servicing throw ArgumentNullException when null; the remaining
        /// dependencies are stored as given.
        /// </summary>
        public ClientSyncFilesProcessor(
            IOptions<AppSettings> appSettings,
            IDirectoryHelper directoryHelper,
            IFileHelper fileHelper,
            IPathHelper pathHelper,
            ICryptoHelper cryptoHelper,
            IAssemblyPathHelper assemblyPathHelper,
            IServerApiClient serverApi,
            ITemplateExpander templates,
            IRegistryHelper registryHelper,
            IHttpClientService httpClientService,
            IPackageActivityStore activities,
            IStatusOutbox outbox,
            IStepProcessRunner processRunner,
            IClientEligibility eligibility,
            IAuthenticodeVerifier signatures,
            IServicingGate servicing,
            TimeProvider time,
            ILogger<ClientSyncFilesProcessor> logger,
            IInstallFolderGuard? installFolders = null,
            Service.RemoveLeftovers? leftovers = null,
            MissingSyncFiles? missingFiles = null,
            IInstallerActivity? installers = null)
        {
            _appSettings = appSettings?.Value ?? throw new ArgumentNullException(nameof(appSettings));
            _directoryHelper = directoryHelper;
            _fileHelper = fileHelper;
            _cryptoHelper = cryptoHelper;
            _pathHelper = pathHelper;
            _jsonPath = assemblyPathHelper.GetAssemblyDirectoryPath() + "/json";
            _serverApi = serverApi;
            _templates = templates;
            _logger = logger;
            _installFolders = installFolders ?? new InstallFolderGuard();
            // The default leftover and missing-file stores fall back to the system clock when no
            // TimeProvider is passed.
            _leftovers = leftovers ?? new Service.RemoveLeftovers(time ?? TimeProvider.System);
            _missingFiles = missingFiles ?? new Service.MissingSyncFiles(time ?? TimeProvider.System, null);
            _installers = installers;
            _httpClientService = httpClientService;
            _registryHelper = registryHelper;
            _activities = activities;
            _outbox = outbox;
            _processRunner = processRunner;
            _eligibility = eligibility;
            _signatures = signatures ?? throw new ArgumentNullException(nameof(signatures));
            _servicing = servicing ?? throw new ArgumentNullException(nameof(servicing));
            _time = time;
            // Dns.GetHostName gives the local machine's host name. Only a null or empty result
            // switches to the COMPUTERNAME environment variable.
            _clientName = Dns.GetHostName();
            if (string.IsNullOrEmpty(this._clientName))
            {
                this._clientName = Environment.GetEnvironmentVariable("COMPUTERNAME");
            }
        }

        /// <summary>
        /// Identity of the package being processed, shared by its install, update and remove runs.
        /// PackageId is settable because SyncPackages replaces the manifest id with the id from the
        /// package details before any step runs; the name never changes.
        /// </summary>
        private sealed class PackageRun
        {
            public PackageRun(string packageId, string packageName)
            {
                PackageId = packageId;
                PackageName = packageName;
            }

            public string PackageId { get; set; }
            public string PackageName { get; }
        }

        /// <summary>
        /// Result of ValidForCompletionCheck. When a check fails, Failed is that first failing
        /// check and FailedRead its registry read; FailedRead's From32BitView drives the leftover
        /// handling. A pass, or an empty check list, leaves Failed null and FailedRead at its
        /// default.
        /// </summary>
        private readonly record struct CompletionChecksOutcome(
            bool Passed,
            PackageDetails.CompletionCheck? Failed,
            RegistryValueRead FailedRead);

        // The async-file-I/O option keeps reads and hashes off the thread pool's synchronous reads;
        // behavior matches File.OpenRead.
        private static FileStream OpenReadAsync(string path) => new(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 4096,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        // Server durations look like "30m", "5s", "250ms"; anything unreadable waits not at all.
        private static int ParseDurationMs(string? raw)
        {
            // Worked cases: '250ms' returns 250; ' 5S ' is trimmed and lower-cased to '5s' and
            // returns 5000; '30m' returns 1,800,000; a bare '42' returns 42 as milliseconds;
            // 'soon' returns 0.
            if (string.IsNullOrWhiteSpace(raw)) return 0;
            raw = raw.Trim().ToLowerInvariant();
            // The 'ms' suffix is tested first because '250ms' also ends with 's'. Under the 's'
            // rule raw[..^1] would be '250m', which does not parse.
            if (raw.EndsWith("ms") && int.TryParse(raw[..^2], out int ms)) return ms;
            if (raw.EndsWith("s") && int.TryParse(raw[..^1], out int s)) return s * 1000;
            if (raw.EndsWith("m") && int.TryParse(raw[..^1], out int m)) return m * 60_000;
            return int.TryParse(raw, out int bare) ? bare : 0;
        }

        // A value in double quotes loses one outer pair; anything else keeps its characters as entered.
        private static string StripOuterQuotes(string s)
        {
            // Null or empty comes back unchanged. '"a b"' becomes 'a b', '""' becomes an empty
            // string, and a doubly quoted value keeps its inner pair. A lone quote character is
            // returned as is, because both ends must be separate characters.
            if (string.IsNullOrEmpty(s)) return s;
            return s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : s;
        }

        /// <summary>
        /// Overwrites both fields, so when several steps fail, the last failure's reason is the one
        /// reported.
        /// </summary>
        private static void MarkFailed(ClientResult result, string reason)
        {
            result.Result = StatusResult.Fail;
            result.Reason = reason;
        }

        // msiexec exit codes: success and reboot codes pass; "unknown product" passes only for a
        // removal; anything else fails.
        private void InterpretMsiExitCode(int exitCode, PackagePurpose purpose, ClientResult clientResult)
        {
            // The reboot codes 3010 and 1641 leave Result untouched and only replace Reason. A
            // result already marked Fail by an earlier step therefore stays Fail, with the reboot
            // text as its reason.
            switch (exitCode)
            {
                case 0:
                    return;
                case 3010:
                    _logger.LogInformation("msiexec returned 3010: reboot required for {Purpose}", purpose);
                    clientResult.Reason = "msiexec 3010: reboot required";
                    break;
                case 1641:
                    _logger.LogInformation("msiexec returned 1641: installer initiated reboot ({Purpose})", purpose);
                    clientResult.Reason = "msiexec 1641: reboot initiated";
                    break;
                // 1605 and 1614 are the two codes ExecuteProcess counts as 'unknown product' for
                // its leftover decision. Here they pass only for Remove and fail every other
                // purpose.
                case 1614 or 1605:
                    // The product is already gone: removal achieved its goal.
                    if (purpose == PackagePurpose.Remove)
                    {
                        _logger.LogInformation("msiexec returned {ExitCode}: product already gone — treating Remove as success", exitCode);
                        break;
                    }
                    MarkFailed(clientResult, $"msiexec exit {exitCode} (unexpected on {purpose})");
                    break;
                // -1 is the value the process runner reports when msiexec did not start or
                // exceeded its timeout.
                case -1:
                    MarkFailed(clientResult, "msiexec failed to start or timed out");
                    break;
                default:
                    MarkFailed(clientResult, $"msiexec exit {exitCode}");
                    break;
            }
        }

        // Classifies an exit code by the step's own success and reboot code lists.
        private void ApplyExitCodeLists(Command step, int exitCode, ClientResult clientResult)
        {
            // StepExitCodePolicy.Classify sorts the code against the step's own lists. Every class
            // other than Success and Reboot falls to the default branch and fails the result.
            switch (StepExitCodePolicy.Classify(step, exitCode))
            {
                case StepExitClass.Success:
                    return;
                case StepExitClass.Reboot:
                    _logger.LogInformation("{Action} returned {ExitCode}: listed as a reboot code",
                        step.action, exitCode);
                    // An earlier failure keeps its reason; only a result that has not failed gets
                    // the reboot note.
                    if (clientResult.Result != StatusResult.Fail)
                        clientResult.Reason = $"{step.action} {exitCode}: reboot required";
                    break;
                default:
                    // -1 again stands for a timeout or process error, so its message differs from
                    // a plain unlisted code.
                    MarkFailed(clientResult, exitCode == -1
                        ? "timeout or process error in " + step.action
                        : $"{step.action} exit {exitCode} is not a listed success code");
                    break;
            }
        }

        // Null when the file's signature verifies against the agent package policy; otherwise the
        // reason the step must not run.
        private string? CheckSignature(Command step, string? file)
        {
            // Verifies against SignerPolicies.AgentPackages with no second argument. Only Verified
            // decides the outcome; the signer's organization and root thumbprint are just logged.
            SignatureResult signature = _signatures.Verify(file, null, SignerPolicies.AgentPackages);
            if (signature.Verified)
            {
                _logger.LogInformation("{Action}: signature of {File} verified ({Organization}, root {Root})",
                    step.action, file, signature.Signer?.Organization, signature.Signer?.RootThumbprint);
                return null;
            }

            _logger.LogError("{Action}: signature check of {File} failed: {Result}; the package stops",
                step.action, file, signature);
            // The reason carries the file name without its folder, plus the verification result's
            // text.
            return $"signature check failed for {Path.GetFileName(file)}: {signature}";
        }

        /// <summary>
        /// Servicing steps (installers) run under the servicing gate: one holder at a time. With no
        /// timeout there is nothing to bound and the gate is not involved.
        /// </summary>
        private async Task<int?> RunServicingStepAsync(PackageRun run, int? timeoutMs, Func<int> start)
        {
            // A null timeout means the step has no bound, so start runs at once on this thread
            // without taking the servicing gate.
            if (timeoutMs is null) return start();

            // The holder identifies this package to other gate users. The wait is
            // ServicingGate.DefaultWait, the gate is not forced, and the wait cannot be cancelled.
            var acquired = await _servicing.AcquireAsync(
                new ServicingHolder { Kind = "package", Id = run.PackageId },
                ServicingGate.DefaultWait, force: false, CancellationToken.None);
            // Any status other than Acquired yields null. Every caller in ExecuteProcess turns
            // null into a 'servicing busy' failure and stops the package's remaining steps.
            if (acquired.Status != ServicingAcquireStatus.Acquired)
            {
                _logger.LogWarning("Package {PackageId}: the servicing gate stayed busy ({Holder}); the step is retried with the next sync",
                    run.PackageId, acquired.Holder?.ToString() ?? "unknown holder");
                return null;
            }
            // The lease is disposed when start returns or throws, so the gate is released either
            // way. start runs synchronously while the lease is held.
            using (acquired.Lease)
            {
                return start();
            }
        }

        /// <summary>
        /// Entry point for one sync: fetch the package list, process each package in list order,
        /// and send one status report per package that gets past the detail checks.
        /// </summary>
        public async Task SyncPackages()
        {
            _logger.LogInformation("START - Sync Packages.");
            // Interval in seconds, used only in log text and divided by 60 with integer division:
            // 1800 s prints 30 minutes, 90 s prints 1.
            int syncFilesInterval = (int)ClientTimings
                .Packages(_appSettings.ClientSettings.SyncFilesJobsInterval).TotalSeconds;

            // At least one request is made. After each null response the loop waits
            // PackageListRetry and tries again until PackageListRetryWindow has passed since the
            // first attempt. The window is checked only after the delay, so the last request may
            // start just before the window closes.
            var started = _time.GetTimestamp();
            List<PackageManifest>? packages;
            do
            {
                _logger.LogInformation("Fetching Package manifest from PM Server.");
                packages = await _serverApi.GetPackagesAsync();
                if (packages == null)
                {
                    _logger.LogInformation("API Package response unavailable (server unreachable). Trying again in 5 seconds.");
                    await Task.Delay(ClientTimings.PackageListRetry, _time);
                }
            } while (_time.GetElapsedTime(started) < ClientTimings.PackageListRetryWindow
                     && packages == null);

            // No manifest at all (server unreachable or error). Don't loop forever; just log and
            // give the next scheduled run a chance.
            if (packages == null)
            {
                _logger.LogError($"API Package has no response. Re-triggering in {syncFilesInterval/60} minutes. ==============");
                return;
            }

            // Server is up but has no packages assigned. Don't poll in a tight loop; the next
            // scheduled sync runs in syncFilesInterval, which is the right poll cadence.
            if (!packages.Any())
            {
                // With no packages, results queued by earlier runs are still flushed under the
                // label 'earlier runs'; nothing is sent when the outbox is empty.
                if (_outbox.Pending().Count > 0)
                    await SendStatusAsync([], "earlier runs");
                _logger.LogError($"Vessel account doesn't have any active package/s assigned. Re-triggering in {syncFilesInterval/60} minutes. ===========");
                return;
            }

            _logger.LogInformation($"Fetched [{packages.Count}] package/s from PM server.");
            // Activities are reset to the current package list before any status is set for this
            // sync's packages.
            _activities.Reset(packages);

            // When HeldBack reports a busy installer the loop uses break, not continue. The
            // current package and every later one are left for the next sync, and none of them
            // gets a report.
            foreach (PackageManifest package in packages)
            {
                // Another installer is executing steps: package steps wait for their next sync
                // instead of racing that run's installers.
                if (HeldBack()) break;

                var run = new PackageRun(package.Id, package.Name);
                // Collects up to one result per purpose; all of them are sent together after the
                // package.
                List<ClientResult> clientResults = new List<ClientResult>();

                try
                {
                    // A null details response, a 'pm-server' package type and an inactive package
                    // each continue to the next package. continue jumps past SendStatusAsync as
                    // well, so nothing is reported for that package.
                    PackageServerDetails? packageResult = await _serverApi.GetPackageDetailsAsync(package.Id);
                    if (packageResult == null)
                    {
                        _logger.LogError("Package is empty.");
                        continue;
                    }

                    if (packageResult.Package_Type == "pm-server")
                    {
                        _logger.LogInformation("Package is not for client service.");
                        continue;
                    }

                    if (!packageResult.IsActive)
                    {
                        _logger.LogInformation("Package is not active for process.");
                        continue;
                    }

                    // From here on the run carries the id from the details. The step file paths,
                    // the servicing holder, StepsEnded and every ClientResult use this id.
                    run.PackageId = packageResult.Id;
                    _logger.LogInformation("Starting to process Package " + run.PackageName + " - " + run.PackageId);

                    #region INSTALL PACKAGE
                    _logger.LogInformation("===============================================");
                    _logger.LogInformation($"{PackagePurpose.Install.ToString().ToUpper()} - Executing Package {run.PackageName} {run.PackageId} Process. ****");
                    // Install, update and remove are attempted in this fixed order on every sync.
                    // Each ExecuteProcess decides on its own, from completion checks and
                    // eligibility, whether its steps actually run; a null list only logs.
                    if (packageResult.Install_Steps != null)
                    {
                        var installResult = await ExecuteProcess(run, packageResult, packageResult.Install_Steps, packageResult.Clients.install, PackagePurpose.Install);
                        if (installResult != null)
                        {
                            clientResults.Add(installResult);
                        }
                    }
                    else
                    {
                        _logger.LogInformation("Package manifest for INSTALL doesn't have any command/steps to execute.");
                    }
                    #endregion

                    #region UPDATE PACKAGE
                    _logger.LogInformation("===============================================");
                    _logger.LogInformation($"{PackagePurpose.Update.ToString().ToUpper()} - Executing Package {run.PackageName} {run.PackageId} Process. ****");
                    if (packageResult.Update_Steps != null)
                    {
                        var updateResult = await ExecuteProcess(run, packageResult, packageResult.Update_Steps, packageResult.Clients.update, PackagePurpose.Update);
                        if (updateResult != null)
                        {
                            clientResults.Add(updateResult);
                        }
                    }
                    else
                    {
                        _logger.LogInformation("Package manifest for UPDATE doesn't have any command/steps to execute.");
                    }
                    #endregion

                    #region DELETE PACKAGE
                    _logger.LogInformation("===============================================");
                    _logger.LogInformation($"{PackagePurpose.Remove.ToString().ToUpper()} - Executing Package {run.PackageName} {run.PackageId} Process. ****");
                    if (packageResult.Remove_Steps != null)
                    {
                        var removeResult = await ExecuteProcess(run, packageResult, packageResult.Remove_Steps, packageResult.Clients.remove, PackagePurpose.Remove);
                        if (removeResult != null)
                        {
                            clientResults.Add(removeResult);
                        }
                    }
                    else
                    {
                        _logger.LogInformation("Package manifest for REMOVE doesn't have any command/steps to execute.");
                    }
                    #endregion

                }
                catch (Exception ex)
                {
                    // One bad package must not stop the whole sync; it is reported as failed.
                    _logger.LogError("SyncPackages Error - " + ex.Message);
                    // Exceptions that escape the details fetch or ExecuteProcess become one Fail
                    // result carrying the exception message. This includes reading package.Details
                    // before ExecuteProcess's own try block. Results already collected for earlier
                    // purposes are kept and sent with it.
                    var clientResult = NewClientResult(run, StatusResult.Fail);
                    clientResult.Reason = ex.Message;
                    clientResults.Add(clientResult);
                }

                _logger.LogInformation("===============================================");

                #region SEND REPORT TO SERVER SERVICE API
                // Reported per package, so a later package's failure, or the loop stopping, does
                // not hold back this package's results.
                await SendStatusAsync(clientResults, run.PackageName);
                #endregion

                _logger.LogInformation("===============================================");
            }
            _logger.LogInformation($"All [{packages.Count}] packages have been processed. Please check the package report for the result.");
        }

        /// <summary>Queue this run's non-skipped results and send everything queued. A report that the
        /// server did not take keeps the results for a later one.</summary>
        private async Task SendStatusAsync(List<ClientResult> results, string label)
        {
            // Skip results are never queued, so an ineligible or step-less purpose is not
            // reported; every other result enters the outbox before sending.
            _outbox.Add(results.Where(a => a.Result != StatusResult.Skip));
            var pending = _outbox.Pending();
            // Nothing is sent only when this run produced no results at all and the outbox is
            // empty.
            if (!results.Any() && pending.Count == 0)
            {
                _logger.LogInformation("No client history for [" + label + "] to be sent for status report.");
                return;
            }
            _logger.LogInformation("Sending [" + label + "] Client History Status Report to Server Service API.");
            // The request carries the whole pending snapshot, including results from earlier
            // undelivered reports, not just this package's.
            bool delivered = await _serverApi.SendStatusResponseAsync(new StatusRequest
            {
                ClientResults = pending.ToList()
            });
            // Only the snapshot that was sent is removed, so results queued in the meantime stay
            // for the next report.
            if (delivered)
                _outbox.Remove(pending);
            else
                _logger.LogWarning("Status report not delivered; {Count} result(s) stay queued for the next report.",
                    pending.Count);
        }

        /// <summary>
        /// Every result gets a new random ResultId and the current UTC time from the injected
        /// clock. Id is the run's package id, which is the details id once SyncPackages has set it.
        /// </summary>
        private ClientResult NewClientResult(PackageRun run, StatusResult result) => new ClientResult()
        {
            Id = run.PackageId,
            Hostname = _clientName,
            PackageName = run.PackageName,
            Result = result,
            TimeStamp = _time.GetUtcNow().UtcDateTime,
            ResultId = Guid.NewGuid()
        };

        /// <summary>
        /// Runs one purpose of one package and always returns a result: Skip when ineligible or
        /// step-less, otherwise Success or Fail, with exceptions inside its try block turned into
        /// Fail. Order matters: version detection, eligibility and completion checks run before any
        /// download, the download runs before the completion check decides whether steps are
        /// needed, and the step loop runs last.
        /// </summary>
        private async Task<ClientResult?> ExecuteProcess(PackageRun run, PackageServerDetails package, List<Command> commands, Host client, PackagePurpose purpose)
        {
            string currentStep = string.Empty;
            // Read before the try block, so a package without Details or EligibleVersions throws
            // out to the catch in SyncPackages.
            var allowedVersions = package.Details.EligibleVersions.ToArray();
            // '0' is the unknown-version marker used throughout. IsEligibleVersionForUpdate
            // refuses it unless the '*' entry is listed, and IsForDowngrade never treats it as a
            // downgrade.
            string currentVersion = "0";
            string? path = package.Details.InstallFolder;

            ClientResult clientResult = NewClientResult(run, StatusResult.Success);

            try
            {
                // Archive files for the package live in the resource folder data\<package id>; the
                // steps build the same folder from run.PackageId.
                var downloadPath = _pathHelper.GetResourcePath("\\data\\" + package.Id);

                // Version detection order: first a version-named registry check. Only when that
                // yields nothing usable and an install folder is known are the files named in the
                // checks read.
                currentVersion = GetCurrentVersionFromCompletionChecks(package.Details.CompletionChecks);
                if (string.IsNullOrEmpty(currentVersion) || currentVersion == "0")
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        _logger.LogInformation("No version found in CompletionChecks, trying files specified in CompletionChecks...");
                        currentVersion = GetVersionFromCompletionCheckFiles(package.Details.CompletionChecks, path);
                    }
                }

                _logger.LogInformation("Current detected version for EligibleVersions check: " + currentVersion);

                // The install folder is ensured before the checks and eligibility decisions, even
                // when the purpose later turns out to be ineligible.
                if (!string.IsNullOrEmpty(path))
                    _installFolders.Ensure(path);

                bool isEligibleVersion = IsEligibleVersionForUpdate(currentVersion, allowedVersions, purpose);
                var clientAllowed = _eligibility.IsClientAllowedForPackage(client, purpose);
                // Item1 is the allow decision; Item2 is a message, logged below.
                bool isEligibleClient = clientAllowed.Item1;

                // Completion checks are evaluated once, before any step; the steps run only when
                // they fail.
                var checks = ValidForCompletionCheck(purpose, package.Details.CompletionChecks);
                bool completionCheck = checks.Passed;
                string passedReason = "Completion Check passed. Package already installed.";

                // A removal by msiexec alone whose failing check reads its value from the 32-bit
                // registry view only may be looking at a leftover no uninstall can delete.
                bool removeLeftover = purpose == PackagePurpose.Remove && !completionCheck
                    && checks.Failed?.checkType != "file_version"
                    && checks.FailedRead.From32BitView
                    && commands != null && commands.Count > 0
                    && commands.All(c => c.action == "start msiexec");

                // KnownUntil returns a recheck time only for a package, key and value recorded
                // earlier by Record. While one exists, the check counts as passed and no steps
                // run, so that value does not start another uninstall on every sync.
                if (removeLeftover
                    && _leftovers.KnownUntil(package.Id, checks.Failed!.key, checks.FailedRead.Value) is { } recheckAfter)
                {
                    completionCheck = true;
                    passedReason = $"Completion Check passed: {checks.Failed!.key} [{checks.FailedRead.Value}] is only in the 32-bit registry view and msiexec found no product to remove; it is a leftover (checked again after {recheckAfter:u}).";
                }
                // Any Remove run that is not a leftover candidate clears what was recorded for the
                // package, so a later leftover must be confirmed by msiexec again.
                if (purpose == PackagePurpose.Remove && !removeLeftover)
                    _leftovers.Forget(package.Id);
                _logger.LogInformation(clientAllowed.Item2);

                // Eligible on both counts: the steps may run, subject to the download and the
                // completion check.
                if (isEligibleVersion && isEligibleClient)
                {
                    if (commands == null || commands.Count == 0)
                    {
                        var errMsg = "Package manifest for " + purpose.ToString().ToUpper() + " doesn't have any command/steps to execute.";
                        _logger.LogError(errMsg);
                        // Skip results are filtered out by SendStatusAsync, so this case is logged
                        // but not reported.
                        clientResult.Result = StatusResult.Skip;
                        clientResult.Reason = errMsg;
                        return clientResult;
                    }

                    // A download happens when the package folder is missing or its files disagree
                    // with the archive list. The folder is deleted first, so the download starts
                    // from an empty folder.
                    bool filesNeedDownload = await FilesNeedToBeDownloaded(downloadPath, package.Archive_Contents);
                    if (filesNeedDownload)
                    {
                        if (_directoryHelper.Exists(downloadPath))
                            _directoryHelper.Delete(downloadPath, true);
                        UpdatePackageActivities(package.Id, PackageStatus.ReadyToDownload);
                        // ProcessDownloadPackage logs and swallows its own errors, so a failed
                        // download does not end this method. The file checks in the step loop then
                        // fail the result instead.
                        await ProcessDownloadPackage(run, package);
                    }
                    // Called again only for this log line, but it keeps its side effect: if the
                    // file count still differs from the archive list, for example after one failed
                    // file, the folder is deleted here too.
                    _logger.LogInformation($"Package completely downloaded - {!await FilesNeedToBeDownloaded(downloadPath, package.Archive_Contents)}");
                    _logger.LogInformation("Completion check...");

                    // Passed checks mean the goal is already met: installed, updated, or for
                    // Remove gone or an accepted leftover. The steps are not run and the result is
                    // Success.
                    if (completionCheck)
                    {
                        // The reason built above covers both an installed package and an accepted leftover.
                        _logger.LogInformation(passedReason);
                        clientResult.Result = StatusResult.Success;
                        clientResult.Reason = passedReason;
                        // A Remove that passes leaves the activity status as it was.
                        if (purpose != PackagePurpose.Remove)
                            UpdatePackageActivities(package.Id, PackageStatus.AlreadyInstalled);
                    }
                    else
                    {
                        UpdatePackageActivities(package.Id, PackageStatus.ReadyToInstall);

                        // Worked case: a detected 5.1.0 against package version 5.0.2 compares
                        // greater. Without AllowDowngrade the purpose fails with a new result
                        // before any step runs, and the activity is set to AlreadyInstalled.
                        if (IsForDowngrade(package.Version, currentVersion) && !package.Details.AllowDowngrade)
                        {
                            var errMsg = $"Downgrading this package  {purpose.ToString().ToUpper()} {run.PackageId} - {run.PackageName} is not allowed.";
                            _logger.LogInformation(errMsg);
                            UpdatePackageActivities(package.Id, PackageStatus.AlreadyInstalled);
                            var failResult = NewClientResult(run, StatusResult.Fail);
                            failResult.Reason = errMsg;
                            return failResult;
                        }

                        // Steps wait after the previous package's installer, so two packages'
                        // installers never run back to back.
                        await PauseBeforeStepsAsync(run);

                        // stopped ends the loop regardless of stopOnFailure and blocks leftover
                        // recording. It is set when the servicing gate stays busy or when an
                        // msiexec target does not verify.
                        bool stopped = false;
                        // msiexec's answers: "unknown product" (1605/1614) versus any other answer.
                        bool msiUnknownProduct = false;
                        bool msiOtherAnswer = false;
                        // Steps run in the order of the list as received; step.order appears only
                        // in log messages.
                        foreach (var step in commands)
                        {
                            // The install folder is ensured again before every step, not only once
                            // above.
                            if (!string.IsNullOrEmpty(path))
                                _installFolders.Ensure(path);

                            var service = new ServiceInfo() { FileExeName = step.file, Name = step.service };
                            currentStep = step.action;

                            // Both the existence check and the template context's File use this
                            // path under the package folder.
                            string downloadedFile = _pathHelper.GetResourcePath("\\data\\" + run.PackageId + "\\" + step.file);
                            _logger.LogInformation($"Executing Step {step.order} - {step.action}");

                            // step.file is server data: never join it to the package folder unchecked.
                            if (FileBackedActions.Contains(step.action) && !IsContainedStepFile(step.file))
                            {
                                // Only file-backed actions are checked; for other actions
                                // step.file is passed on as a process name or registry key, or not
                                // used at all. A rejected name fails the result and leaves the
                                // loop through break, whatever stopOnFailure says.
                                var errMsg = $"Step {step.order} names a file outside the package folder. Skipping the current process.";
                                _logger.LogWarning(errMsg);
                                clientResult.Result = StatusResult.Fail;
                                clientResult.Reason = errMsg;
                                break;
                            }

                            // The file must have been downloaded. Its absence, for example after a
                            // failed or 404 download, fails the result and ends the loop the same
                            // way as the containment check.
                            if (FileBackedActions.Contains(step.action) && !_fileHelper.Exists(downloadedFile))
                            {
                                var errMsg = downloadedFile + " does not exist. Skipping the current process.";
                                _logger.LogInformation(errMsg);
                                clientResult.Result = StatusResult.Fail;
                                clientResult.Reason = errMsg;
                                break;
                            }

                            // Step attributes are expanded against this step's file and its package.
                            var templateContext = new TemplateContext
                            {
                                File = downloadedFile,
                                PackageId = package.Id,
                                PackageName = package.Name,
                                Version = package.Version,
                                InstallFolder = package.Details?.InstallFolder,
                                PackageFolder = _pathHelper.GetResourcePath("\\data\\" + run.PackageId),
                            };

                            // The step's effective timeout; a process that times out reports -1.
                            int? timeoutMs = StepExitCodePolicy.EffectiveTimeoutMs(step, package.Details);

                            // An installing step runs code out of its file, so the file must verify
                            // before anything executes.
                            if (ProcessActions.Contains(step.action)
                                && StepExitCodePolicy.RequireSignature(package.Details))
                            {
                                // 'start executable' runs from the install folder, so that built
                                // path is what gets verified. The other process actions run, or
                                // pass on, the downloaded file, which is verified instead.
                                string runTarget = step.action == "start executable"
                                    ? CreatePath(step.file, step.file, path)
                                    : downloadedFile;
                                // A failed signature breaks out of the loop before the switch, so
                                // no part of the step runs.
                                string? signatureProblem = CheckSignature(step, runTarget);
                                if (signatureProblem != null)
                                {
                                    MarkFailed(clientResult, signatureProblem);
                                    break;
                                }
                            }

                            // A break inside a nested if within a case only leaves the switch. The
                            // stopped flag and the stopOnFailure test after the switch decide
                            // whether the loop ends.
                            switch (step.action)
                            {
                                case "uninstall service":
                                    // Uses step.service; the step's file is not involved.
                                    _processRunner.StopAndUninstallService(step.service);
                                    break;
                                case "stop executable":
                                    _processRunner.StopExecutable(step.file);
                                    break;
                                case "start msiexec":
                                    // After legacy template expansion, the attributes form the
                                    // whole msiexec command line.
                                    string parameters = _templates.ExpandLegacy(step.attributes, templateContext);
                                    if (StepExitCodePolicy.RequireSignature(package.Details))
                                    {
                                        // When signatures are required, UnverifiedMsiexecTarget
                                        // judges the expanded parameters against the downloaded
                                        // file. A non-null reason fails and stops the package
                                        // before msiexec starts.
                                        string? unverifiedReason = StepExitCodePolicy.UnverifiedMsiexecTarget(parameters, downloadedFile);
                                        if (unverifiedReason != null)
                                        {
                                            _logger.LogError("start msiexec: {Reason}; the package stops", unverifiedReason);
                                            MarkFailed(clientResult, "signature check failed: " + unverifiedReason);
                                            stopped = true;
                                            break;
                                        }
                                    }
                                    // The timeout goes both to the runner and to
                                    // RunServicingStepAsync; with no timeout, msiexec runs without
                                    // the gate.
                                    int? msiCode = await RunServicingStepAsync(run, timeoutMs, () => _processRunner.RunMsiexec(parameters, timeoutMs));
                                    if (msiCode is null)
                                    {
                                        MarkFailed(clientResult, "servicing busy: another install is running");
                                        stopped = true; // the package retries with its next sync
                                        break;
                                    }
                                    // Every msiexec answer sets one of two flags. 1605 or 1614
                                    // sets msiUnknownProduct; any other code, success included,
                                    // sets msiOtherAnswer, which rules out recording a leftover
                                    // for the whole run.
                                    int msiExitCode = msiCode.Value;
                                    // 1605/1614 = msiexec found no product to remove or reinstall.
                                    if (msiExitCode == 1605 || msiExitCode == 1614)
                                        msiUnknownProduct = true;
                                    else
                                        msiOtherAnswer = true;
                                    // A step's own success and reboot code lists replace the
                                    // built-in msiexec table entirely.
                                    if (StepExitCodePolicy.HasExitCodeLists(step))
                                        ApplyExitCodeLists(step, msiExitCode, clientResult);
                                    else
                                        InterpretMsiExitCode(msiExitCode, purpose, clientResult);
                                    break;
                                case "sync update":
                                    // The server client receives the package and the path of
                                    // syncFilesUpdate.json in the json folder.
                                    bool synced = await _serverApi.SyncPackageFilesAsync(package.Id, _jsonPath + $"/syncFilesUpdate.json", package);
                                    if (!synced)
                                    {
                                        // The remaining steps install from the previous files: never run
                                        // them on a failed synchronization.
                                        throw new IOException("Package file synchronization failed; remaining steps are refused");
                                    }

                                    break;
                                case "replace update":
                                    // InstallFolderRegKey names the registry value holding the
                                    // target folder. ReplaceUpdate rethrows its errors, which the
                                    // catch below turns into a failed result.
                                    await ReplaceUpdate(package.Details.InstallFolderRegKey, downloadedFile, package.Archive_Contents);
                                    break;
                                case "install service":
                                    // Installs the service from the install folder, not from the
                                    // package folder.
                                    _processRunner.StartAndInstallService(path, service);
                                    break;
                                case "start extracted executable":
                                    var startExtractedExecutableParameters = _templates.ExpandLegacy(step.attributes, templateContext);
                                    // Runs the downloaded file itself, with the expanded
                                    // attributes as its arguments.
                                    int? runCode = await RunServicingStepAsync(run, timeoutMs,
                                        () => _processRunner.RunExecutable(downloadedFile, startExtractedExecutableParameters, timeoutMs));
                                    if (runCode is null)
                                    {
                                        MarkFailed(clientResult, "servicing busy: another install is running");
                                        stopped = true;
                                        break;
                                    }
                                    int startExtractedExecutableCode = runCode.Value;
                                    // Without exit-code lists only -1 fails; an exit code such as
                                    // 5 leaves the result unchanged.
                                    if (StepExitCodePolicy.HasExitCodeLists(step))
                                        ApplyExitCodeLists(step, startExtractedExecutableCode, clientResult);
                                    else if (startExtractedExecutableCode == -1)
                                        MarkFailed(clientResult, "timeout or process error in " + step.action);
                                    break;
                                case "start executable":
                                    // Built by CreatePath from the step file and the install
                                    // folder, not from the download folder.
                                    string executable = CreatePath(step.file, step.file, path);
                                    _logger.LogInformation(step.action + " -- " + executable);
                                    string startExecutableParameters = _templates.ExpandLegacy(step.attributes, templateContext);
                                    int? startExecutableRunCode = await RunServicingStepAsync(run, timeoutMs,
                                        () => _processRunner.RunExecutable(executable, startExecutableParameters, timeoutMs));
                                    if (startExecutableRunCode is null)
                                    {
                                        MarkFailed(clientResult, "servicing busy: another install is running");
                                        stopped = true;  // retried with the next sync
                                        break;
                                    }
                                    int startExecutableCode = startExecutableRunCode.Value;
                                    if (StepExitCodePolicy.HasExitCodeLists(step))
                                        ApplyExitCodeLists(step, startExecutableCode, clientResult);
                                    else if (startExecutableCode == -1)
                                        MarkFailed(clientResult, "timeout or process error in " + step.action);
                                    break;
                                case "wait":
                                    // The attributes give the duration, and an unreadable value
                                    // delays zero ms; the delay uses the injected clock.
                                    int waitMs = ParseDurationMs(step.attributes);
                                    _logger.LogInformation("wait: sleeping {Ms}ms", waitMs);
                                    await Task.Delay(TimeSpan.FromMilliseconds(waitMs), _time);
                                    break;
                                case "set registry":
                                    // step.file is the full key path under HKLM; the value comes
                                    // from attributes, with {FILE} expanded like every other step.
                                    string registryKey = step.file;
                                    // Null attributes become an empty string, so the value written
                                    // is empty.
                                    string registryData = _templates.ExpandLegacy(step.attributes ?? string.Empty, templateContext);
                                    // REG_SZ registry forms quote a value containing spaces: strip
                                    // one matching pair of outer quotes before writing.
                                    string registryValue = StripOuterQuotes(registryData);
                                    // A false return fails the result and leaves the switch; the
                                    // loop goes on unless stopOnFailure is set.
                                    bool registryWritten = _registryHelper.SetRegistryValue(registryKey, registryValue);
                                    if (!registryWritten)
                                    {
                                        MarkFailed(clientResult, "set registry failed for HKLM\\" + registryKey);
                                        break;
                                    }
                                    _logger.LogInformation("set registry: HKLM\\{Key} = {Value}", registryKey, registryValue);
                                    break;
                                case "start powershell":
                                    // The script runs through -File with its downloaded path
                                    // quoted, and the expanded attributes follow as script
                                    // arguments. TrimEnd drops the trailing space when there are
                                    // no arguments.
                                    string powershellArgs = $"-ExecutionPolicy Bypass -NoProfile -File \"{downloadedFile}\" {_templates.ExpandLegacy(step.attributes ?? string.Empty, templateContext)}".TrimEnd();
                                    int? psCode = await RunServicingStepAsync(run, timeoutMs,
                                        () => _processRunner.RunExecutable("powershell.exe", powershellArgs, timeoutMs));
                                    if (psCode is null)
                                    {
                                        MarkFailed(clientResult, "servicing busy: another install is running");
                                        stopped = true;
                                        break;
                                    }
                                    // Unlike the executable actions, any nonzero PowerShell exit
                                    // fails the result when the step has no code lists.
                                    int psExitCode = psCode.Value;
                                    if (StepExitCodePolicy.HasExitCodeLists(step))
                                        ApplyExitCodeLists(step, psExitCode, clientResult);
                                    else if (psExitCode == -1)
                                        MarkFailed(clientResult, "timeout or process error in " + step.action);
                                    else if (psExitCode != 0)
                                        MarkFailed(clientResult, $"powershell exited {psExitCode}");
                                    break;
                                default:
                                    // An unknown action leaves the result as it was, and the loop
                                    // moves on to the next step.
                                    _logger.LogWarning("Unknown step action '{Action}'; skipping", step.action);
                                    break;
                            }

                            // stopped ends the loop before the stopOnFailure test is reached.
                            if (stopped) break;

                            // Without stopOnFailure, later steps still run after a failure.
                            // Nothing resets the result, so the purpose still reports Fail with
                            // the last failure's reason.
                            if (clientResult.Result == StatusResult.Fail && StepExitCodePolicy.StopOnFailure(package.Details))
                            {
                                _logger.LogInformation("Step {Order} - {Action} failed; stopOnFailure is set, skipping the remaining steps.",
                                    step.order, step.action);
                                break;
                            }
                        }

                        // Recorded even after a failed or stopped loop, so pacing of the next
                        // package starts from now.
                        StepsEnded(run);

                        // msiexec found no product to remove while the failing value sits in the
                        // 32-bit registry view only: that value is recorded as a leftover.
                        if (removeLeftover && msiUnknownProduct && !msiOtherAnswer && !stopped
                            && clientResult.Result != StatusResult.Fail)
                        {
                            // Recorded only when every msiexec step answered 'unknown product',
                            // nothing stopped the loop, and the result is not Fail. On Remove,
                            // InterpretMsiExitCode passes 1605 and 1614, so such a run reaches
                            // this point.
                            _leftovers.Record(package.Id, checks.Failed!.key, checks.FailedRead.Value);
                            // The logged expiry is now plus RemoveLeftovers.Recheck, computed only
                            // for the message.
                            _logger.LogInformation("Remove {PackageId}: msiexec found no product to remove while {Key} reads [{Value}] in the 32-bit registry view only; that value is a leftover and the package counts as removed until {Until:u}",
                                package.Id, checks.Failed.key, checks.FailedRead.Value,
                                _time.GetUtcNow().UtcDateTime + RemoveLeftovers.Recheck);
                        }

                        // Any non-Fail outcome, a Remove included, marks the activity
                        // AlreadyInstalled.
                        UpdatePackageActivities(package.Id, clientResult.Result == StatusResult.Fail ? PackageStatus.Failed : PackageStatus.AlreadyInstalled);
                    }
                    _logger.LogInformation($"{purpose.ToString().ToUpper()} Package {run.PackageName} {run.PackageId} execution completed. ****");
                }
                else
                {
                    // Both tests run, so when client and version are both ineligible, the version
                    // reason (set second) is the one kept. Either way the result is Skip, and
                    // SendStatusAsync does not queue it.
                    if(!isEligibleClient)
                    {
                        clientResult.Result = StatusResult.Skip;
                        clientResult.Reason = $"Package {run.PackageName} {purpose.ToString().ToUpper()} is not eligible for this Client";
                    }
                    if (!isEligibleVersion)
                    {
                        clientResult.Result = StatusResult.Skip;
                        clientResult.Reason = $"Package {run.PackageName} Current Version for {purpose.ToString().ToUpper()} is not eligible for this Client";
                    }

                    // Even when ineligible, an Install or Update whose check passes and whose
                    // files are complete is marked AlreadyInstalled. This call can also delete the
                    // folder when its file count differs.
                    bool filesNeedDownload = await FilesNeedToBeDownloaded(downloadPath, package.Archive_Contents);
                    if (completionCheck && !filesNeedDownload && purpose != PackagePurpose.Remove)
                    {
                        UpdatePackageActivities(package.Id, PackageStatus.AlreadyInstalled);
                    }
                }

                return clientResult;
            }
            catch (Exception ex)
            {
                // Any exception inside the try lands here, including the refused 'sync update' and
                // ReplaceUpdate errors. The result becomes Fail with the exception message, and
                // the activity becomes Failed.
                _logger.LogError(ex.Message);
                _logger.LogError($"{run.PackageName} Process package for {purpose.ToString().ToUpper()} - {currentStep} failed.");

                clientResult.Result = StatusResult.Fail;
                clientResult.Reason = ex.Message;
                UpdatePackageActivities(package.Id, PackageStatus.Failed);
                return clientResult;
            }
        }

        /// <summary>
        /// purpose appears only in log messages; the decision depends on the detected version and
        /// the allowed list alone.
        /// </summary>
        private bool IsEligibleVersionForUpdate(string currentVersion, string[] allowedVersion, PackagePurpose purpose)
        {
            // The bare '*' entry is tested before the unknown-version check, so it admits even a
            // version of '0'. After that, entries are tried one by one until one includes the
            // current version.
            try
            {
                // Any client version is allowed when the server sends the wildcard version "*".
                if (allowedVersion.Where(a => a.Equals("*")).Any())
                {
                    _logger.LogInformation("All client's current version is allowed for " + purpose.ToString().ToUpper());
                    return true;
                }

                // An unknown current version is never eligible: a failed version lookup ("0") must
                // not be waved through. Skip the package instead.
                if (string.IsNullOrEmpty(currentVersion) || currentVersion == "0")
                {
                    _logger.LogInformation("No valid current version detected, not eligible for " + purpose.ToString().ToUpper());
                    return false;
                }

                // A single entry that includes the current version makes it eligible; when none
                // does, the result is false.
                foreach (var eligibleVersion in allowedVersion)
                {
                    var eVersion = string.Empty;
                    var allowAnyPatch = false;
                    var include = false;

                    // A '*' widens the match to a prefix, so "4.2.1.*" allows any patch of 4.2.1
                    // and "4.*" any 4.x.
                    if (eligibleVersion.Contains("*"))
                    {
                        eVersion = eligibleVersion.Replace("*", "");
                        allowAnyPatch = true;
                    }
                    else
                    {
                        eVersion = eligibleVersion;
                    }

                    if (allowAnyPatch)
                    {
                        if (currentVersion.StartsWith(eVersion))
                        {
                            _logger.LogInformation(
                                $"current version {currentVersion} starts with {eligibleVersion} and is allowed for {purpose.ToString().ToUpper()}.");
                            include = true;
                        }
                        else
                            include = false;
                    }
                    else
                    {
                        // Exact entries act as upper bounds: the current version must be strictly
                        // lower. With entry 3.1, a current 3.0 is included, while 3.1 itself and
                        // 3.2 are not.
                        var cVersion = new Version(currentVersion);
                        var eligibleParsed = new Version(eVersion);

                        var result = cVersion.CompareTo(eligibleParsed);

                        if (result > 0)
                        {
                            _logger.LogInformation($"currentVersion is greater than {eligibleParsed}");
                            include = false;
                        }
                        else if (result < 0)
                        {
                            _logger.LogInformation("eligibleVersion is greater than " + currentVersion);
                            include = true;
                        }
                        else
                        {
                            _logger.LogInformation("versions are equal");
                        }
                    }

                    if (include)
                        return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Version text that System.Version cannot parse lands here, for example a single
                // number such as '5' or a letter in a component, and the package is then treated
                // as eligible.
                _logger.LogError("current version/package version is not in correct format. proceeding to update current version.");
                _logger.LogError("error reason - " + ex.Message);
                return true;
            }
        }

        private bool IsForDowngrade(string packageVersion, string currentClientVersion)
        {
            // An unknown version is never a downgrade.
            if (string.IsNullOrEmpty(currentClientVersion) || currentClientVersion == "0")
                return false;

            var isDowngrade = false;
            if (!Version.TryParse(currentClientVersion, out var cVersion)
                || !Version.TryParse(packageVersion, out var pVersion))
            {
                // An unparseable version is not treated as a downgrade.
                _logger.LogWarning($"Cannot compare current version [{currentClientVersion}] with package version [{packageVersion}]; not treated as a downgrade");
                return false;
            }
            // A downgrade only when the installed version is strictly greater. Installed 2.5.0
            // against package 2.4.9 compares greater (minor 5 > 4); equal versions are not a
            // downgrade.
            var result = cVersion.CompareTo(pVersion);

            if (result > 0)
            {
                _logger.LogInformation($"currentVersion {cVersion} is greater than package version {pVersion}");
                isDowngrade = true;
            }
            else if (result < 0)
            {
                _logger.LogInformation($"package version {pVersion}  is greater than currentVersion {cVersion}");
            }
            else
            {
                _logger.LogInformation($"current version {cVersion} and package version {pVersion}, versions are equal");
            }
            return isDowngrade;
        }

        /// <summary>
        /// Fallback for when the registry gave no version. Walks the checks that name a file, in
        /// list order, and returns the first non-empty FileVersion; it returns '0' when no file
        /// exists, none has version text, or anything throws.
        /// </summary>
        private string GetVersionFromCompletionCheckFiles(List<PackageDetails.CompletionCheck>? completionChecks, string installFolder)
        {
            try
            {
                if (completionChecks != null && completionChecks.Any())
                {
                    var checksWithFiles = completionChecks.Where(cc => !string.IsNullOrEmpty(cc.file)).ToList();
                    if (checksWithFiles.Any())
                    {
                        _logger.LogInformation($"CompletionChecks specify {checksWithFiles.Count} file(s), looking for those files only...");

                        foreach (var fileCheck in checksWithFiles)
                        {
                            string checkInstallFolder = installFolder;
                            // A check with its own filePathKey looks in the folder that registry
                            // value names; an empty value keeps the package install folder.
                            if (!string.IsNullOrEmpty(fileCheck.filePathKey))
                            {
                                string keyFolder = _registryHelper.GetRegistryValue(fileCheck.filePathKey);
                                if (!string.IsNullOrEmpty(keyFolder))
                                    checkInstallFolder = keyFolder;
                            }

                            if (!string.IsNullOrEmpty(checkInstallFolder))
                            {
                                string fullPath = checkInstallFolder + "\\" + fileCheck.file;
                                if (_fileHelper.Exists(fullPath))
                                {
                                    FileInfo fileInfo = new(fullPath);
                                    // This reads FileVersion, whereas
                                    // GetCurrentVersionFromCompletionChecks and
                                    // FileVersionCompletionChecks read ProductVersion; the two can
                                    // differ for the same file.
                                    string version = FileVersionInfo.GetVersionInfo(fileInfo.FullName).FileVersion;
                                    if (!string.IsNullOrEmpty(version))
                                    {
                                        _logger.LogInformation("Found version " + version + " from CompletionCheck file: " + fileCheck.file);
                                        return version;
                                    }
                                }
                                else
                                {
                                    _logger.LogInformation("CompletionCheck file not found: " + fullPath);
                                }
                            }
                        }

                        _logger.LogInformation("None of the CompletionCheck files were found or had version info.");
                        return "0";
                    }
                }

                _logger.LogInformation("No files specified in CompletionChecks, cannot determine version from fallback.");
                return "0";
            }
            catch (Exception ex)
            {
                _logger.LogError("GetVersionFromCompletionCheckFiles Error - " + ex.Message);
                return "0";
            }
        }

        /// <summary>
        /// Walks every file under path recursively and keeps those whose last four characters are
        /// '.exe' (case-sensitive). For each it records name, size, CRC32 and file version, then
        /// writes the list as syncFilesUpdate.json in the json folder and returns it.
        /// </summary>
        private List<LiveFileManifest> CreateSyncFileUpdateJson(string path)
        {
            var files = new List<LiveFileManifest>();
            var liveFiles = _directoryHelper.GetFiles(path, "*", SearchOption.AllDirectories);
            _logger.LogInformation($"Files count detected : {liveFiles.Count()}");
            var exeFiles = liveFiles.Where(a => a.Substring(a.Length - 4).Equals(".exe")).ToList();

            foreach (var file in exeFiles)
            {
                var fileInfo = new FileInfo(file);
                var fileStream = _fileHelper.OpenRead(file);
                var manifest = new LiveFileManifest()
                {
                    Filename = _pathHelper.GetFileName(fileInfo.FullName),
                    Filesize = fileInfo.Exists ? fileInfo.Length : 0,
                    Filecrc32 = _cryptoHelper.CalcCRC32Hash(fileStream),
                    fileversion = FileVersionInfo.GetVersionInfo(fileInfo.FullName).FileVersion,
                };
                files.Add(manifest);
            }

            var jsonManifest = System.Text.Json.JsonSerializer.Serialize(
                files, JsonOptions.Default);

            // Replace the manifest atomically, never truncate it in place.
            AtomicFile.WriteAllText(_jsonPath + $"/syncFilesUpdate.json", jsonManifest);
            return files;
        }

        private void UpdatePackageActivities(string packageId, PackageStatus status)
        {
            _activities.SetStatus(packageId, status);
        }

        /// <summary>
        /// When the file name contains 'vanir' in any case, each '{...}' placeholder in path is
        /// replaced by folder plus a backslash: '{DIR}app.exe' with folder 'C:\P' gives
        /// 'C:\P\app.exe'. Otherwise path is appended to folder after a backslash. ExecuteProcess
        /// passes step.file as both file and path.
        /// </summary>
        private string CreatePath(string file, string path, string folder)
        {
            if (file.ToLower().Contains("vanir"))
            {
                return System.Text.RegularExpressions.Regex.Replace(path, "{.*?}", folder + @"\");
            }
            else
            {
                return folder + @"\" + path;
            }
        }

        // A file that is missing after the download, or does not match its manifest sha256,
        // counts as not downloaded. A file that does not match is deleted, so no step finds it.
        private async Task<FileDownloadResult> DownloadPackage(PackageRun run, PackageDetails.ArchiveContent details, string downloadRootUrl)
        {
            // Returns the HTTP outcome, with Ok forced to false when the file is missing
            // afterwards or its SHA-256 differs from the archive entry. The hex comparison ignores
            // case.
            var fileName = details.filename;
            // The file name is server data: it must name a file inside the package folder.
            if (!IsContainedStepFile(fileName))
                throw new InvalidDataException($"Archive file name {fileName} names a file outside the package folder");
            // ServerRootDownloadUrl is a format string whose {0} receives the file name.
            var serverRootDownloadUrl = string.Format(downloadRootUrl, fileName);
            var packageFiles = _pathHelper.GetResourcePath("\\data\\" + run.PackageId);
            var directoryInfo = new DirectoryInfo(packageFiles);

            // The package folder is created on demand, because FilesNeedToBeDownloaded and
            // ExecuteProcess may have deleted it.
            if (!directoryInfo.Exists)
            {
                Directory.CreateDirectory(packageFiles);
            }

            var filePath = Path.Combine(packageFiles, fileName);
            var outcome = await _httpClientService.DownloadFileWithStatusAsync(serverRootDownloadUrl, filePath);

            // The 'with' copy keeps the other outcome fields, such as NotFound, which
            // ProcessDownloadPackage uses to stop retrying.
            if (!File.Exists(filePath) || !outcome.Ok)
                return outcome with { Ok = false };

            string hash;
            await using (var fileStream = OpenReadAsync(filePath))
                hash = await _cryptoHelper.CalcSHA256HashStringAsync(fileStream);
            if (!string.Equals(hash, details.filesha256, StringComparison.OrdinalIgnoreCase))
            {
                // The mismatching file is removed, so the step loop's existence check fails
                // instead of running it.
                File.Delete(filePath);
                return outcome with { Ok = false };
            }
            return outcome;
        }

        private CompletionChecksOutcome ValidForCompletionCheck(PackagePurpose packagePurpose, List<PackageDetails.CompletionCheck>? completionChecks)
        {
            // No checks at all counts as not passed, so such a package runs its steps whenever it
            // is eligible.
            if (completionChecks is null || !completionChecks.Any())
                return new CompletionChecksOutcome(false, null, default);

            // All checks must pass, taken in list order; the first failure returns at once,
            // together with the registry read that caused it.
            foreach (var completionCheck in completionChecks)
            {
                bool isPassed;
                RegistryValueRead valueRead;

                if (completionCheck.checkType == "file_version")
                {
                    _logger.LogInformation("File version completion checks...");
                    // For file_version the registry value is a folder, and the file the check
                    // names must carry the expected ProductVersion there.
                    valueRead = _registryHelper.ReadRegistryValue(completionCheck.filePathKey);
                    (isPassed, _) = FileVersionCompletionChecks(completionCheck, valueRead.Value);
                }
                else
                {
                    // A product may have left its record under its current or its predecessor name.
                    (valueRead, string valueKey) = InstalledVersionKeys.ReadForCompletionCheck(_registryHelper, completionCheck.key);
                    // The key actually read may differ from the configured one when the value was
                    // found under the product's other name.
                    if (!string.Equals(valueKey, completionCheck.key, StringComparison.OrdinalIgnoreCase))
                        _logger.LogDebug($"Completion check key [{completionCheck.key}] names the product's previous name; value {valueRead.Value} read from successor key [{valueKey}].");

                    _logger.LogInformation($"Completion Check {packagePurpose.ToString()} - {completionCheck.key} value - {valueRead.Value}");
                    isPassed = RegistryCompletionChecks(packagePurpose, completionCheck, valueRead.Value);
                }

                if (!isPassed)
                    return new CompletionChecksOutcome(false, completionCheck, valueRead);
            }
            return new CompletionChecksOutcome(true, null, default);
        }

        internal static bool IsContainedStepFile(string? file)
        {
            if (string.IsNullOrEmpty(file)) return true;                 // install-only step: nothing to join
            // Rejects a leading slash or backslash, rooted paths and any colon, then any '..'
            // segment. 'setup\app.msi' passes; '..\x', 'a/../b' and 'C:\x' fail; 'a..b' passes
            // because only a whole '..' segment counts.
            if (file[0] is '/' or '\\' || Path.IsPathRooted(file) || file.Contains(':')) return false;
            foreach (var segment in file.Split(['\\', '/']))
                if (segment is "..") return false;
            return true;
        }

        /// <summary>
        /// Actions whose step.file must name a file inside the package folder, and that file must
        /// exist there before the step runs.
        /// </summary>
        private static readonly HashSet<string> FileBackedActions = new()
        {
            "start msiexec",
            "replace update",
            "install service",
            "start extracted executable",
            "start executable",
            "start powershell"
        };

        /// <summary>
        /// The file-backed actions that start a process. Only these go through the signature check;
        /// 'replace update' and 'install service' do not.
        /// </summary>
        private static readonly HashSet<string> ProcessActions = new()
        {
            "start msiexec",
            "start extracted executable",
            "start executable",
            "start powershell"
        };

        // Passes when the file under the folder named by the registry value carries the expected
        // product version.
        private Tuple<bool, string> FileVersionCompletionChecks(PackageDetails.CompletionCheck cc, string? currentValue)
        {
            // currentValue is the folder read from the registry. A missing folder or file gives
            // false with an empty version; otherwise the ProductVersion must equal expectedValue
            // exactly, case included.
            try
            {
                bool isPassed = false;
                string fullPathToFile = currentValue + "\\" + cc.file;
                string productVersion = "";
                if (_directoryHelper.Exists(currentValue))
                {
                    bool fileExists = _fileHelper.Exists(fullPathToFile);
                    if (fileExists)
                    {
                        FileInfo fileInfo = new(fullPathToFile);
                        productVersion = FileVersionInfo.GetVersionInfo(fileInfo.FullName).ProductVersion;
                        _logger.LogInformation("product version " + productVersion + " -- completion check expected version " + cc.expectedValue);
                        isPassed = productVersion.Equals(cc.expectedValue);
                    }
                }
                return new Tuple<bool, string>(isPassed, productVersion);
            }
            catch (Exception ex)
            {
                _logger.LogError("FileVersionCompletionChecks - " + ex.Message);
                return new Tuple<bool, string>(false, "");
            }
        }

        // Install and Update require expectedValue == actual; Remove requires it to differ.
        private bool RegistryCompletionChecks(PackagePurpose packagePurpose, PackageDetails.CompletionCheck cc, string? currentValue)
        {
            try
            {
                // A registry value that is absent (null) means not installed: it fails an Install
                // and passes an Update or a Remove. Only a value that is present is compared.
                bool isPassed = currentValue != null || packagePurpose != PackagePurpose.Install;
                // For a present value, Install and Update pass only when it equals expectedValue,
                // and Remove passes unless it equals it; the comparison is ordinal and
                // case-sensitive. Any other purpose passes.
                if (currentValue != null)
                {
                    if (packagePurpose == PackagePurpose.Install || packagePurpose == PackagePurpose.Update)
                    {
                        if (currentValue != cc.expectedValue)
                        {
                            _logger.LogInformation($"{packagePurpose.ToString()} - Current registry value [{currentValue}] is not equal to completion check expected value {cc.expectedValue}");
                            isPassed = false;
                        }
                    }
                    else if (packagePurpose == PackagePurpose.Remove && currentValue == cc.expectedValue)
                    {
                        _logger.LogInformation($"{packagePurpose.ToString()} - Current registry value [{currentValue}] is equal to completion check expected value {cc.expectedValue}");
                        isPassed = false;
                    }
                }
                return isPassed;
            }
            catch (Exception ex)
            {
                _logger.LogError("RegistryCompletionChecks - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// First choice is the first non-file check whose key contains 'Version' (case-sensitive);
        /// InstalledVersionKeys.Read may take the value from a related key. If that gives nothing,
        /// the first file_version check's file supplies its ProductVersion. '0' means nothing was
        /// found, or something threw.
        /// </summary>
        private string? GetCurrentVersionFromCompletionChecks(List<PackageDetails.CompletionCheck>? completionChecks)
        {
            try
            {
                if (completionChecks == null || !completionChecks.Any())
                {
                    _logger.LogInformation("No CompletionChecks defined, cannot extract version.");
                    return "0";
                }

                // string-typed checks with version-like keys (e.g., DISPLAYVERSION, ProductVersion)
                var versionStringCheck = completionChecks.FirstOrDefault(cc =>
                    cc.key != null && cc.key.Contains("Version") && cc.checkType != "file_version");

                if (versionStringCheck != null)
                {
                    var (value, valueKey) = InstalledVersionKeys.Read(_registryHelper, versionStringCheck.key);
                    // An empty value falls through to the file-based checks below.
                    if (!string.IsNullOrEmpty(value))
                    {
                        _logger.LogInformation("Found version from registry key [" + valueKey + "]: " + value);
                        if (!string.Equals(valueKey, versionStringCheck.key, StringComparison.OrdinalIgnoreCase))
                            _logger.LogDebug(InstalledVersionKeys.IsSuccessor(versionStringCheck.key, valueKey)
                                ? $"Version key [{versionStringCheck.key}] names the product's previous name; installed version {value} read from successor key [{valueKey}]."
                                : $"Version key [{versionStringCheck.key}] has no value; installed version {value} read from predecessor key [{valueKey}].");
       
                        return value;
                    }
                }

                // file-based checks (e.g., an executable's ProductVersion)
                var fileCheck = completionChecks.FirstOrDefault(cc => cc.checkType == "file_version");
                if (fileCheck != null)
                {
                    // The folder comes from the check's filePathKey registry value; if either the
                    // folder or the file name is empty, the file is skipped.
                    string folder = _registryHelper.GetRegistryValue(fileCheck.filePathKey);
                    if (!string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(fileCheck.file))
                    {
                        string fullPath = folder + "\\" + fileCheck.file;
                        if (_fileHelper.Exists(fullPath))
                        {
                            FileInfo fileInfo = new FileInfo(fullPath);
                            string fileVersion = FileVersionInfo.GetVersionInfo(fileInfo.FullName).ProductVersion;
                            if (!string.IsNullOrEmpty(fileVersion))
                            {
                                _logger.LogInformation("Found version from file [" + fullPath + "]: " + fileVersion);
                                return fileVersion;
                            }
                        }
                    }
                }

                _logger.LogInformation("No version information found in CompletionChecks.");
                return "0";
            }
            catch (Exception ex)
            {
                _logger.LogError("GetCurrentVersionFromCompletionChecks Error - " + ex.Message);
                return "0";
            }
        }

        /// <summary>
        /// Decides whether the package folder must be downloaded again. No archive list means no; a
        /// missing folder means yes. A file count differing from the list (subfolders counted)
        /// means yes and deletes the folder here; otherwise the first listed file whose SHA-256
        /// differs means yes.
        /// </summary>
        private async Task<bool> FilesNeedToBeDownloaded(string downloadFolder, List<PackageDetails.ArchiveContent> contents)
        {
            var startDownload = false;
            // No archive contents: nothing to download.
            if (contents == null || !contents.Any())
            {
                _logger.LogInformation("Archive Content is empty.");
                return false;
            }

            if (_directoryHelper.Exists(downloadFolder))
            {
                var files = _directoryHelper.GetFiles(downloadFolder, "*", SearchOption.AllDirectories);
                if (files.Length != contents.Count)
                {
                    startDownload = true;
                    _directoryHelper.Delete(downloadFolder, true);
                }
                else
                {
                    foreach (var file in files)
                    {
                        // Files are matched to entries by name alone, ignoring case under the
                        // current culture. A file with no matching entry is not hashed and does
                        // not by itself cause a download.
                        var fileArchive = contents.FirstOrDefault(x => string.Equals(x.filename, _pathHelper.GetFileName(file), StringComparison.CurrentCultureIgnoreCase));
                        if (fileArchive != null)
                        {
                            await using (var fileStream = OpenReadAsync(file))
                            {
                                var sha256String = await _cryptoHelper.CalcSHA256HashStringAsync(fileStream);
                                if (!string.Equals(sha256String, fileArchive.filesha256, StringComparison.OrdinalIgnoreCase))
                                {
                                    startDownload = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                startDownload = true;
            }
            return startDownload;
        }

        /// <summary>
        /// key is the registry value naming the target folder. A missing value, a 32-bit-only
        /// folder that does not exist, or a file not in the archive list ends the step without
        /// failing it. Otherwise the file is copied over the target when the target is absent or
        /// its SHA-256 differs.
        /// </summary>
        private async Task ReplaceUpdate(string key, string downloadedFilePath, List<PackageDetails.ArchiveContent> contents)
        {
            var shouldReplace = false;
            try
            {
                RegistryValueRead infoFolderRead = _registryHelper.ReadRegistryValue(key);
                string? infoFolderPath = infoFolderRead.Value;

                if (string.IsNullOrEmpty(infoFolderPath))
                {
                    _logger.LogError("Cant find registry " + key);
                    return;
                }

                string fileName = _pathHelper.GetFileName(downloadedFilePath);
                string destinationFilePath = infoFolderPath + "\\" + fileName;

                // A folder named only by the 32-bit registry view is never created.
                if (infoFolderRead.From32BitView && !_directoryHelper.Exists(infoFolderPath))
                {
                    _logger.LogWarning($"replace update: {key} is only in the 32-bit registry view and its folder {infoFolderPath} does not exist; the folder is not created and the step is skipped");
                    return;
                }
                // Ensured only after the 32-bit test, so that test sees whether the folder existed
                // beforehand.
                _installFolders.Ensure(infoFolderPath);
   
                var fileArchive = contents?.FirstOrDefault(x => string.Equals(x.filename, fileName, StringComparison.CurrentCultureIgnoreCase));
                if (fileArchive == null) return;

                if (!_fileHelper.Exists(destinationFilePath))
                {
                    shouldReplace = true;
                }
                else
                {
                    await using (var fileStream = OpenReadAsync(destinationFilePath))
                    {
                        var sha256String = await _cryptoHelper.CalcSHA256HashStringAsync(fileStream);
                        if (!string.Equals(sha256String, fileArchive.filesha256, StringComparison.OrdinalIgnoreCase))
                            shouldReplace = true;
                    }
                }

                if (shouldReplace)
                {
                    _logger.LogInformation("Replacing file " + destinationFilePath + " base from package file " + downloadedFilePath);
                    File.Copy(downloadedFilePath, destinationFilePath, true);
                }
                else
                {
                    _logger.LogInformation($"file is already updated.");
                }
                
            }
            catch (Exception ex)
            {
                _logger.LogError("Replacing update error - " + ex.Message);
                // Rethrown after logging, so ExecuteProcess marks the purpose failed.
                throw;
            }
        }

        /// <summary>
        /// Downloads each archive file in list order, with up to 10 attempts and backoff, setting
        /// the activity status after each file. Errors outside the per-attempt try are logged and
        /// swallowed, so ExecuteProcess carries on.
        /// </summary>
        private async Task ProcessDownloadPackage(PackageRun run, PackageServerDetails package)
        {
            try
            {
                foreach (var itemFile in package.Archive_Contents)
                {
                    var retriesCount = 0;
                    var isDownloadSuccess = false;
                    var notFound = false;
      
                    // A file that drew a 404 earlier is not requested again before its recheck
                    // time, and for now it counts as a failed download.
                    if (_missingFiles.WaitUntil(package.Id, itemFile.filename) is { } recheckAfter)
                    {
                        _logger.LogDebug("{File} of package {PackageId} was not on the server; next try after {Next:u}",
                            itemFile.filename, package.Id, recheckAfter);
                        UpdatePackageActivities(package.Id, PackageStatus.DownloadProcessFailed);
                        continue;
                    }

                    // The same containment rule as for steps; such a file is never requested.
                    if (!IsContainedStepFile(itemFile.filename))
                    {
                        _logger.LogWarning("Archive file {File} of package {PackageId} names a file outside the package folder; it is not downloaded",
                            itemFile.filename, package.Id);
                        UpdatePackageActivities(package.Id, PackageStatus.DownloadProcessFailed);
                        continue;
                    }

                    do
                    {
                        try
                        {
                            var fileName = itemFile.filename;
                            _logger.LogInformation($"Downloading package {fileName} from {string.Format(package.ServerRootDownloadUrl, fileName)}.");
                            var download = await DownloadPackage(run, itemFile, package.ServerRootDownloadUrl);
                            isDownloadSuccess = download.Ok;
                            // A 404 ends this file's attempts at once, without the retry delays.
                            // The missing-file store returns the next due time and whether this
                            // was the first 404, which picks the log level.
                            if (download.NotFound)
                            {
                                notFound = true;
                                var due = _missingFiles.NotFound(package.Id, fileName, out bool first);
                                if (first)
                                    _logger.LogWarning("The PM server has no {File} for package {PackageId} (404): the package cannot be downloaded until the server stores that file. Next try after {Next:u}, then backing off up to {Cap}; further 404s for it are logged at debug.",
                                        fileName, package.Id, due, ClientTimings.MissingFileBackoff.Cap);
                                else
                                    _logger.LogDebug("{File} of package {PackageId} is still not on the server (404); next try after {Next:u}",
                                        fileName, package.Id, due);
                                break;
                            }
                            // Found is asked after every successful download; a true answer logs
                            // that a previously missing file is back.
                            if (isDownloadSuccess && _missingFiles.Found(package.Id, fileName))
                                _logger.LogInformation("{File} of package {PackageId} is on the server again and downloaded.",
                                    fileName, package.Id);

                        }
                        catch (Exception downloadEx)
                        {
                            _logger.LogError("Downloading " + itemFile.filename + " package failed - " + downloadEx.Message);
                            isDownloadSuccess = false;
                        }

                        // Each failed attempt raises retriesCount and waits
                        // DownloadBackoff.Next(retriesCount - 1), jittered with Random.Shared. The
                        // first failure uses step 0; after the 10th failure the loop ends without
                        // a further delay.
                        retriesCount++;
                        if (!isDownloadSuccess && retriesCount < 10)
                        {
                            TimeSpan pauseTime = ClientTimings.DownloadBackoff.Next(retriesCount - 1,
                                Random.Shared);
                            _logger.LogInformation("{Try} - Retrying download in {Seconds} seconds.",
                                retriesCount, (int)pauseTime.TotalSeconds);
                            await Task.Delay(pauseTime, _time);
                        }
                    }
                    while (!isDownloadSuccess && retriesCount < 10);

                    // The max-retries line is skipped for a 404, which already has its own
                    // message.
                    if (!isDownloadSuccess && !notFound)
                    {
                        _logger.LogInformation($"Max retries count has been reached.");
                    }
                    UpdatePackageActivities(package.Id, isDownloadSuccess ? PackageStatus.DownloadSucceed : PackageStatus.DownloadProcessFailed);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("ProcessDownloadPackage Error - " + ex.Message);
            }
        }
    }
}
