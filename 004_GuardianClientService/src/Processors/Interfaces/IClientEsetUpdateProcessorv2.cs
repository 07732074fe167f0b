/*
 * Splits updates into a general sync, daily and weekly file syncs against a SendFileMessage
 * manifest list, and separate daily and weekly apply calls, each optionally cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Guardian.Core.Models.Daily;

namespace Guardian.Client.Service.Processors.Interfaces;

public interface IClientEsetUpdateProcessorv2
{
    Task SyncUpdates(CancellationToken ct = default);
    Task SyncDailyUpdateFiles(List<SendFileMessage> manifest, CancellationToken ct = default);
    Task SyncWeeklyUpdateFiles(List<SendFileMessage> manifest, CancellationToken ct = default);
    Task ApplyDailyUpdates(CancellationToken ct = default);
    Task ApplyWeeklyUpdates(CancellationToken ct = default);
}
