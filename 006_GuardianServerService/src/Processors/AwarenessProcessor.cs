using Guardian.Core.Models.Awareness;
using Guardian.EfCore.Models.General.Awareness;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors.Interfaces;

namespace Guardian.Server.Service.Processors;

/// <summary>
/// Downloads the crew's awareness training results from the portal's awareness API and stores
/// each by the portal's id, for the console's awareness page.
/// </summary>
public sealed class AwarenessProcessor(IGeneralRepository general, PortalCalls portal) : IAwarenessProcessor
{
    public const string Route = "/results";

    private readonly TaskRecord _record = new(TaskEnum.DownloadAwarenessData, Route);

    public TaskInformation GetTaskInformation() => _record.Information;

    public Task DownloadAwarenessData() => _record.Run(async () =>
    {
        if (!portal.Licensed(TaskEnum.DownloadAwarenessData)) return false;

        AwarenessInput? input = await portal.GetJson<AwarenessInput>(portal.AwarenessUrl(Route), useBaseUrl: false);
        if (input?.Result != true || input.Data is null) return true;

        foreach (AwarenessInputData result in input.Data.Where(r => !string.IsNullOrEmpty(r.Id)))
        {
            await general.AddorUpdateAwarenessData(new Awareness
            {
                Id = result.Id!,
                ExamineeName = result.Examinee_name!,
                ExamineeId = result.Examinee_id!,
                Email = result.Email!,
                Passed = result.Passed,
                Ratio = result.Ratio!,
                StartedAt = result.Started_at,
                CompletedAt = result.Completed_at,
                SignoffDate = result.Signoff_date!,
            });
        }
        return true;
    });
}
