using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Patch.Management.Core;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Clients;
using Patch.Management.Core.Clients.Interface;
using Patch.Management.Core.Helpers.Credentials;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Models;
using Patch.Management.Core.Reboot;

namespace Patch.Management.Server.Reboot
{
    /// <summary>
    /// Forwards queued reboot-state reports to the platform in pages of up to 200, removing a
    /// report from the outbox only once the platform accepted or rejected it. One run sends at most
    /// MaxBatchesPerRun pages, so at most 2000 reports.
    /// </summary>
    public sealed class RebootStateRelay(
        IHttpClientService http,
        ICredentialsHelper credentials,
        IPmBackends backends,
        RebootStateOutbox outbox,
        IAuthEventSink events,
        TimeProvider time,
        ILogger<RebootStateRelay> logger)
    {
        internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);
        internal static readonly TimeSpan RetryWait = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Used after a 404 or 409, when the platform does not take these reports; the queue is
        /// kept and tried again an hour later.
        /// </summary>
        internal static readonly TimeSpan NotCapableWait = TimeSpan.FromHours(1);

        internal const int MaxBatchesPerRun = 10;

        private readonly IHttpClientService _http =
            http ?? throw new ArgumentNullException(nameof(http));

        private readonly ICredentialsHelper _credentials =
            credentials ?? throw new ArgumentNullException(nameof(credentials));

        private readonly IPmBackends _backends =
            backends ?? throw new ArgumentNullException(nameof(backends));

        private readonly RebootStateOutbox _outbox =
            outbox ?? throw new ArgumentNullException(nameof(outbox));

        /// <summary>
        /// A missing event sink falls back to one that receives the warning events; a missing clock
        /// falls back to the system clock.
        /// </summary>
        private readonly IAuthEventSink _events = events ?? NullAuthEventSink.Instance;

        private readonly TimeProvider _time = time ?? TimeProvider.System;

        private readonly ILogger<RebootStateRelay> _logger =
            logger ?? throw new ArgumentNullException(nameof(logger));

        // Earliest time the next run may talk to the platform; set after a
        // refusal, a 429 or 503, an unreadable answer or a failed request.
        private DateTimeOffset _notBefore = DateTimeOffset.MinValue;

        public async Task RunAsync(CancellationToken ct)
        {
            // Nothing to do while backing off or when the outbox is empty.
            if (_time.GetUtcNow() < _notBefore || _outbox.Count == 0)
            {
                return;
            }

            // The API-role key is fetched once per run and used for every page in that run.
            Credentials? apiCredentials = _credentials.GetCredentials(PmBackendRole.Api);

            // Without a usable key there is nothing this server could send,
            // and the state waits for the next pass.
            if (apiCredentials is null ||
                !_http.AuthorizationIsValid() ||
                !_http.GetApiAccessFlag())
            {
                return;
            }

            // Each page is peeked, not dequeued, so a failed send leaves the page in the outbox
            // for the next run.
            for (Int32 batch = 0; batch < MaxBatchesPerRun; batch++)
            {
                // Up to 200 reports per request.
                IReadOnlyList<PmRebootStateReport> page = _outbox.Peek(200);

                if (page.Count == 0)
                {
                    return;
                }

                // The page is copied into a new list because SendAsync splits and slices it on its
                // own worklist.
                Boolean posted = await SendAsync(
                    [.. page],
                    apiCredentials,
                    ct);

                if (!posted)
                {
                    return;
                }

                // A page below the limit was the last one waiting; the batch
                // limit bounds how much a single run sends.
                if (page.Count < 200)
                {
                    return;
                }
            }
        }

        // Sends one page. A 404 or 409 means the platform does not take these
        // reports yet and backs off for an hour; any other unexpected answer
        // backs off, honouring a Retry-After delta on a 429 or 503. A 422
        // splits the page into halves to isolate the refused report.
        //
        // The halves run on a worklist instead of a recursive call, so a page
        // the platform refuses every time ends in a log line, not in a
        // growing stack.
        //
        // Each request gets its own deadline; a timeout backs off like any
        // other failure.
        private async Task<Boolean> SendAsync(
            List<PmRebootStateReport> page,
            Credentials credentials,
            CancellationToken ct)
        {
            // Last in, first out: the first half of a split page is pushed last so it is sent
            // first, which keeps the reports in queue order.
            var remaining = new Stack<List<PmRebootStateReport>>();
            remaining.Push(page);

            while (remaining.Count > 0)
            {
                List<PmRebootStateReport> current = remaining.Pop();

                // The linked source also cancels when the caller's token does, and it is disposed
                // on each pass so every request gets a fresh 60-second deadline.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                
                linked.CancelAfter(RequestTimeout);

                Int32 status;
                TimeSpan? retryAfter;
                String responseBody;

                try
                {
                    String cloudBody = JsonSerializer.Serialize(
                        new PmRebootStatesRequest { States = current });

                    using HttpResponseMessage response = await _http.SendAsync(
                        new CloudRequest
                        {
                            Method = HttpMethod.Post,
                            Url = _backends.Packages.ApiBase + "/reboot-requests/states",
                            Body = Encoding.UTF8.GetBytes(cloudBody),
                            ContentType = "application/json"
                        },
                        credentials,
                        linked.Token);

                    status = (Int32)response.StatusCode;
                    retryAfter = response.Headers.RetryAfter?.Delta;
                    responseBody = await response.Content.ReadAsStringAsync(linked.Token);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    _logger.LogDebug(
                        "Reboot state relay failed ({Error}); next try in {Wait}",
                        exception.GetType().Name,
                        RetryWait);

                    _notBefore = _time.GetUtcNow() + RetryWait;

                    return false;
                }

                switch (status)
                {
                    case 200:
                        // Accept sets its own back-off when it returns false, so nothing is set
                        // here.
                        if (!Accept(responseBody, current))
                        {
                            return false;
                        }
                        break;

                    case 422:
                        // The platform refused the page as a whole; split it
                        // to find the bad report. A single refused report is
                        // dropped with a log line so it does not block the
                        // queue.
                        if (current.Count > 1)
                        {
                            // Halves are sized by integer division; a page of 5 splits into 2 and
                            // 3, and a page of 200 takes about 8 splits to reach a single refused
                            // report.
                            Int32 half = current.Count / 2;

                            remaining.Push([.. current.Skip(half)]);
                            remaining.Push([.. current.Take(half)]);
                        }
                        else
                        {
                            _logger.LogWarning(
                                "The platform refused the reboot state report {Uid} ({Status}); it is not sent again",
                                current[0].ActionUid,
                                status);

                            // Only the lone refused report is removed. The halves that were
                            // accepted were already removed by Accept as they went through.
                            _outbox.Remove([.. current.Select(PmRebootReportRules.Key)]);
                        }

                        break;

                    case 404:
                    case 409:
                        _notBefore = _time.GetUtcNow() + NotCapableWait;

                        _logger.LogInformation(
                            "The platform does not take reboot state reports ({Status}); they stay queued",
                            status);

                        return false;

                    default:
                        // A positive Retry-After delta is used only on a 429 or 503; every other
                        // status, or a missing or non-positive delta, waits RetryWait. A 503 with
                        // a 120-second delta waits 120 seconds.
                        DateTimeOffset capacityNotBefore = _time.GetUtcNow() +
                                                          (status is 429 or 503 &&
                                                           retryAfter is
                                                           { } delta &&
                                                           delta > TimeSpan.Zero
                                                                ? delta
                                                                : RetryWait);

                        _notBefore = capacityNotBefore;

                        _logger.LogDebug(
                            "Reboot state relay stopped: {Status}",
                            status);

                        return false;
                }
            }

            // Every piece of the page was accepted, or split down to single refused reports that
            // were dropped.
            return true;
        }

        // Removes the reports the platform accepted or rejected. A body that
        // cannot be read removes nothing and backs off, which at worst sends
        // the same page twice.
        private Boolean Accept(
            String body,
            IReadOnlyList<PmRebootStateReport> sent)
        {
            PmRebootStatesResponse? states;

            try
            {
                states = JsonSerializer.Deserialize<PmRebootStatesResponse>(body);
            }
            catch (JsonException)
            {
                states = null;
            }

            if (states is null)
            {
                _logger.LogWarning(
                    "Reboot state relay: the answer does not have the contract shape");

                _notBefore = _time.GetUtcNow() + RetryWait;

                return false;
            }

            // Null lists in the answer count as empty, and rejections without an ActionUid are
            // ignored, so a partial answer still removes what it names.
            var accepted = new HashSet<String>(
                states.Accepted ?? [],
                StringComparer.Ordinal);

            List<PmRebootStateRejection> rejected =
            [
                .. states.Rejected?.Where(r => r?.ActionUid is not null) ?? []
            ];

            var rejectedUids = new HashSet<String>(
                rejected.Select(r => r.ActionUid),
                StringComparer.Ordinal);

            // Only reports from this page are removed; an ActionUid in the answer that matches
            // none of the sent reports is ignored. Keys come from PmRebootReportRules.Key, not
            // from the ActionUid.
            List<String> tell = [.. sent
                .Where(r =>
                    accepted.Contains(r.ActionUid) ||
                    rejectedUids.Contains(r.ActionUid))
                .Select(PmRebootReportRules.Key)];

            var refused = rejected;

            if (refused.Count > 0)
            {
                // The log line and event list at most MaxBatchesPerRun distinct non-null codes, so
                // a large rejection does not flood them.
                var codes = string.Join(
                    ", ",
                    refused
                        .Select(r => r.Code)
                        .Where(c => c is not null)
                        .Distinct(StringComparer.Ordinal)
                        .Take(MaxBatchesPerRun));

                _logger.LogWarning(
                    "The platform rejected {Count} reboot state report(s): {Codes}; they are not sent again",
                    refused.Count,
                    codes);

                _events.Write(
                    3351,
                    AuthEventLevel.Warning,
                    $"The platform rejected {refused.Count} reboot state report(s) ({codes}). They are not sent again.");
            }

            // Rejected reports are removed together with accepted ones, because sending them again
            // would not change the answer.
            _outbox.Remove(tell);
            
            if (tell.Count == 0)
            {
                // Nothing in the answer matched this page; back off rather
                // than send it again at once.
                _notBefore = _time.GetUtcNow() + RetryWait;

                return false;
            }

            return true;
        }
    }
}
