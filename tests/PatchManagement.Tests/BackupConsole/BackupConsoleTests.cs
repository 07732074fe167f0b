using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Patch.Management.BackupConsole.Pipes;
using Patch.Management.BackupConsole.States;
using Patch.Management.BackupConsole.ViewModels;
using Patch.Management.Client.Pipes;
using PatchManagement.Tests.BackupClient;
using PatchManagement.Tests.BackupServer;

namespace PatchManagement.Tests.BackupConsole;

/// <summary>
/// The backup client's (008) view models as its window composes them, against the client service's status
/// pipe through 010's TrayPipeTransport (the pipe in this process's own TMPDIR).
/// </summary>
[Collection(BackupClientCollection.Name)]
public sealed class BackupConsoleTests(BackupServerHost server) : IClassFixture<BackupServerHost>
{
    /// <summary>
    /// No service: the footer says so. A service not yet enrolled: backup is not active. Enrolled, its status
    /// shows the "not licensed" page; the folders, a restore asked and the administrator's notices reach the
    /// service and come back refused at its licence gate, in the person's words.
    /// </summary>
    [Fact]
    public async Task TheClientsViewModelsShowTheServiceThroughItsStatusPipe()
    {
        using var client = new BackupClientHost(server);
        var shell = new ShellViewModel(new ConsoleContext
        {
            Admin = null, Tray = new TrayClient(new TrayPipeTransport()), Dialogs = null!, OwnFilesOnly = true
        }, ConsoleMode.MyFiles, null);
        var files = (MyFilesPageViewModel)shell.CurrentPage!;
        await shell.StartAsync();
        Assert.Equal((PipeFailureText.Client(PipeFailure.NotRunning), Tone.Error), (shell.FootText, shell.FootTone));

        var pipe = client.Host.Services.GetServices<IHostedService>().OfType<ClientStatusPipeService>().Single();
        await pipe.StartAsync(CancellationToken.None);
        try
        {
            await shell.TickAsync();
            Assert.Null(shell.CrewStatus);
            Assert.Equal(("Backup is not active on this PC.", Tone.Neutral), (shell.FootText, shell.FootTone));

            await client.EnrollAsync(server);
            await shell.TickAsync();
            files.TakeStatus(shell.CrewStatus!);
            Assert.Equal((true, "Backup is not licensed", Tone.Error), (files.ShowsUnlicensed, files.State.Text, files.State.Tone));
            Assert.Equal((false, false, false), (files.ShowsBackUpNow, files.ShowsPause, files.ShowsExclusions));
            Assert.Equal(string.Empty, shell.FootText);

            await files.RefreshAsync();
            Assert.Equal(("Backup is not licensed for this site.", 0), (files.Explorer.Error, files.Explorer.Tree.Count));
            var refused = await Assert.ThrowsAsync<ConsoleRequestException>(() => files.Explorer.Source.RestoreAsync(
                new ExplorerEntry("a.txt", false, 2, null, null, 5, 0, null, "", "synced", 0), new ExplorerVersion(7, 1, 5, 0, 0, "local"), false));
            Assert.Equal("not_licensed", refused.Code);

            shell.NavigateTo("restores");
            await shell.CurrentPage!.RefreshAsync();
            Assert.Equal(("Backup is not licensed for this site.", Tone.Error), (shell.FootText, shell.FootTone));
        }
        finally
        {
            await pipe.StopAsync(CancellationToken.None);
        }
    }
}
