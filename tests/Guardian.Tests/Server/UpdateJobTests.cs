using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Guardian.Client.Service.Processors.Services;
using Guardian.Core.Enums;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Options;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.Core.Resources;
using Guardian.Core.Secrets;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Caching;
using Guardian.Server.Service.Controllers;
using Guardian.Server.Service.Helpers;
using Guardian.Server.Service.Jobs;
using Guardian.Server.Service.Models.Dashboard;
using Guardian.Server.Service.Models.EsetUpdate;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors;
using Guardian.Server.Service.Processors.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Quartz;
using Quartz.Impl.Matchers;

namespace Guardian.Tests.Server;

/// <summary>
/// The update task and the two weekly checks, each fired through the running server's scheduler,
/// against the update mirror stand-in and a Debian mail server on loopback.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class UpdateJobTests(ServerHost server, MailServer mail) : IClassFixture<MailServer>
{
    // Rising within a run, so no set made here is behind the chain an earlier test's download saw.
    private static int _version = (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 100_000_000);
    private readonly int _setVersion = Interlocked.Increment(ref _version);
    private readonly string _date = "2026" + Random.Shared.Next(1_000_000, 9_999_999);

    private T Get<T>() => server.Services.GetRequiredService<T>();
    private string Folder(string name) => Get<IPathHelper>().GetResourcePath(name);
    private string LocalSet => Path.Combine(Folder(FolderStructure.EsetUpdatesFolder), _date);
    private string MirrorSet => Path.Combine(server.Mirror.Folder, "weekly", _date);

    [Fact]
    public async Task UpdateTaskFetchesTheMirrorsChainIntoTheUpdateFolderAndTheManifestStore()
    {
        await WithSet(async () =>
        {
            // Without a login the mirror refuses (401): the run fails, so the job is retried.
            Get<IWritableOptions<CredentialOptions>>().Update(o => (o.Username, o.Password) = (null, null));
            Assert.IsType<HttpRequestException>((await Fire(TaskEnum.EsetUpdate))?.GetBaseException());

            await Run(TaskEnum.EsetUpdate);

            Assert.Equal("sixty-four", File.ReadAllText(Path.Combine(LocalSet, "x64", "em001.nup")));
            Assert.Equal(_setVersion.ToString(), File.ReadAllText(Path.Combine(LocalSet, "version.txt")));
            // The console's dashboard shows when that run finished.
            Get<GuiSnapshotCache>().Invalidate();
            Assert.Equal(Get<IEsetUpdateProcessor>().GetTaskInformation().LastFinished?.UtcDateTime, (await Get<GuiSnapshotCache>().GetAsync(default)).LastUpdateUtc);
            var stored = Assert.Single(await Get<IEsetManifestRepository>().GetUpdateManifests(), u => u.signature_date == _date);
            Assert.Equal((_setVersion, $"weekly/{_date}/x64/em001.nup"), (stored.version, Assert.Single(stored.files.x64).filename));
        });
    }

    [Fact]
    public async Task AWeeklySetOf20MbWaitsWithItsTotalsShownUntilTheConsoleAllowsIt()
    {
        await WithSet(async () =>
        {
            var updates = Get<IEsetUpdateProcessor>();
            File.WriteAllBytes(Path.Combine(MirrorSet, "x64", "em002.nup"), new byte[EsetUpdatesProcessor.LargeDownloadBytes]);

            await Run(TaskEnum.EsetUpdate);

            DownloadState held = updates.GetDownloadState();
            Assert.Equal((2, 0, EsetUpdatesProcessor.LargeDownloadBytes + 10), (held.TotalDownloadFiles, held.AlreadyDownloadedFiles, held.TotalDownloadSize));
            Assert.False(Directory.Exists(LocalSet));
            Assert.Contains($"{20.0:0.0} MB", (await Notices()).NewUpdates);

            updates.LargeDownloadAllowed = true; // as the console's PostLatestDownloads?allowBiggerThen20Mb=true
            await Run(TaskEnum.EsetUpdate);

            Assert.Equal(EsetUpdatesProcessor.LargeDownloadBytes, new FileInfo(Path.Combine(LocalSet, "x64", "em002.nup")).Length);
            Assert.Equal((0, false, null), (updates.GetDownloadState().TotalDownloadFiles, updates.LargeDownloadAllowed, (await Notices()).NewUpdates));
        });
    }

    [Fact]
    public async Task WeeklyCheckByDatabaseReplacesAFileThatNoLongerMatchesTheStoredManifest()
    {
        await WithSet(async () =>
        {
            using var mirror = new HttpClient { DefaultRequestHeaders = { Authorization = new("Basic", Convert.ToBase64String("vessel:secret"u8)) } };
            var manifest = JsonSerializer.Deserialize<EsetUpdateManifest>(await mirror.GetStringAsync(server.Mirror.Url + "/weekly/manifest.json"), JsonDefaults.CaseInsensitive);
            await Get<IEsetManifestRepository>().AddorUpdateEsetUpdate(manifest.updates.Single(u => u.signature_date == _date));
            Directory.CreateDirectory(Path.Combine(LocalSet, "x64"));
            File.WriteAllText(Path.Combine(LocalSet, "x64", "em001.nup"), "sixty-for!");

            await Run(TaskEnum.CheckWeeklyUpdatesByDatabase);

            Assert.Equal("sixty-four", File.ReadAllText(Path.Combine(LocalSet, "x64", "em001.nup")));
        });
    }

    [Fact]
    public async Task WeeklyCheckByApiFetchesWhatALocalSetLacks()
    {
        await WithSet(async () =>
        {
            Directory.CreateDirectory(LocalSet);
            File.WriteAllText(Path.Combine(LocalSet, "version.txt"), _setVersion.ToString());

            await Run(TaskEnum.CheckWeeklyUpdatesByApi);

            Assert.Equal("sixty-four", File.ReadAllText(Path.Combine(LocalSet, "x64", "em001.nup")));
        });
    }

    [Fact]
    public async Task UpdateTaskOnPop3ImportsTheMailedSetIntoTheDailyRepositoryAndDeletesTheMail()
    {
        var message = new MimeMessage { Subject = "Re: AV updates " + _date };
        message.From.Add(MailboxAddress.Parse("sender@mirror.test"));
        message.To.Add(MailboxAddress.Parse("updates@guardian.test"));
        var body = new BodyBuilder { TextBody = "updates" };
        body.Attachments.Add($"set-{_date}.zip", Zip(("update.ver", $"[ENGINE]\nversion={_setVersion} ({_date})\nversionid={_setVersion}\n"), ($"em{_date}.nup", "daily")));
        message.Body = body.ToMessageBody();
        mail.Deliver(message);

        // A set left from an earlier run whose archive is cut off is dropped, not imported.
        string leftover = Path.Combine(Folder(FolderStructure.EsetMirrorFolder), "Updates", "set-00000000000000-" + _date);
        Directory.CreateDirectory(leftover);
        File.WriteAllBytes(Path.Combine(leftover, "cut.zip"), Zip(($"cut{_date}.nup", "cut"))[..20]);

        var credentials = Get<IWritableOptions<CredentialOptions>>();
        AntiVirusOptions mailSettings = credentials.Value.AntiVirusUpdateEmailSettings;
        credentials.Update(o => o.AntiVirusUpdateEmailSettings = new AntiVirusOptions
        {
            UpdateMethodType = UpdateSettings.Pop3,
            IdentificationSettings = new IdentificationSettings { EmailCredentials = new Credentials { Username = MailServer.User, Password = MailServer.Password } },
            AdditionalSettings = new AdditionalSetting
            {
                UpdateServerSettings = new UpdateServerSettings { Address = "127.0.0.1", PortNumber = mail.Port.ToString(), SecurityType = SecurityType.NoSSLTLS, EnableDeleteExportEmails = true },
                AttachmentExportSettings = new AttachmentExportSettings { SubjectFilter = "AV updates", SenderFilter = "mirror.test" },
            },
        });
        string daily = Folder(FolderStructure.DailyRepoFolder);
        try
        {
            await WithUpdateSetting(UpdateSettings.Pop3, () => Run(TaskEnum.EsetUpdate));

            Assert.Equal("daily", File.ReadAllText(Path.Combine(daily, $"em{_date}.nup")));
            Assert.Contains($"versionid={_setVersion}", File.ReadAllText(Path.Combine(daily, "update.ver")));
            Assert.False(File.Exists(Path.Combine(daily, $"cut{_date}.nup")));
            Assert.False(Directory.Exists(leftover));
            Assert.Empty(mail.Messages());
        }
        finally
        {
            credentials.Update(o => o.AntiVirusUpdateEmailSettings = mailSettings);
            File.Delete(Path.Combine(daily, "update.ver"));
            File.Delete(Path.Combine(daily, $"em{_date}.nup"));
        }
    }

    [Fact]
    public async Task UpdateTaskOnDailyFetchesTheFilesOfTheMirrorsIndexIntoTheDailyRepository()
    {
        // v10: the server settings' default daily mirror version.
        string mirrored = Path.Combine(server.Mirror.Folder, "v10", _date);
        string daily = Path.Combine(Folder(FolderStructure.DailyRepoFolder), _date);
        Directory.CreateDirectory(mirrored);
        File.WriteAllText(Path.Combine(mirrored, "em002.nup"), "daily file");
        try
        {
            await WithUpdateSetting(UpdateSettings.Daily, () => Run(TaskEnum.EsetUpdate));

            Assert.Equal("daily file", File.ReadAllText(Path.Combine(daily, "em002.nup")));
        }
        finally
        {
            Directory.Delete(mirrored, recursive: true);
            if (Directory.Exists(daily)) Directory.Delete(daily, recursive: true);
        }
    }

    [Fact]
    public async Task UpdateTaskOnDailyFailsAndIsRetriedWhenTheMirrorRefusesAndSucceedsOnAnEmptyIndex()
    {
        var config = Get<IConfigStore>();
        Directory.CreateDirectory(Path.Combine(server.Mirror.Folder, "v10"));
        await WithUpdateSetting(UpdateSettings.Daily, async () =>
        {
            // A closed port refuses the connection: the run fails as transient, so the job is retried.
            config.Set("EsetUpdatesBaseUrl", "http://127.0.0.1:9");
            try
            {
                Assert.IsType<TransientSyncException>((await Fire(TaskEnum.EsetUpdate))?.GetBaseException());
                Assert.True(Get<IEsetUpdateProcessor>().GetTaskInformation().LastFailed);
                // The job keeps its attempt count: each failure in a row retries a minute later than the one before.
                async Task<TimeSpan> RetryDelay() => (await (await Get<ISchedulerFactory>().GetScheduler()).GetTrigger(new TriggerKey(
                    TaskTriggerKeys.JobFor(TaskEnum.EsetUpdate).Name + "-retry", "failTriggerGroup")))!.StartTimeUtc - DateTimeOffset.UtcNow;
                var delay = await RetryDelay();
                await Fire(TaskEnum.EsetUpdate);
                Assert.InRange(await RetryDelay() - delay, TimeSpan.FromSeconds(45), TimeSpan.FromSeconds(61));
            }
            finally
            {
                config.Set("EsetUpdatesBaseUrl", server.Mirror.Url);
            }

            // The mirror back, its index empty: nothing to fetch, and the run succeeds.
            await Run(TaskEnum.EsetUpdate);
        });
    }

    /// <summary>The console's notices, as its route answers them.</summary>
    private Task<MessageBalloonData> Notices()
        => ActivatorUtilities.CreateInstance<StartupGuiController>(server.Services).GetMessageBalloonData(default);

    /// <summary>The action with the server settings' update method set to <paramref name="method"/>, then set back.</summary>
    private async Task WithUpdateSetting(UpdateSettings method, Func<Task> act)
    {
        var settings = Get<IServerSettingsRepository>();
        ServerSettings stored = await settings.GetSettings();
        UpdateSettings before = stored.UpdateSetting;
        stored.UpdateSetting = method;
        await settings.AddorUpdateServerSettings(stored);
        try
        {
            await act();
        }
        finally
        {
            stored.UpdateSetting = before;
            await settings.AddorUpdateServerSettings(stored);
        }
    }

    /// <summary>
    /// A set on the mirror (x64 file "em001.nup"), a 64-bit client for the server to fetch it for,
    /// the action, then both sets gone.
    /// </summary>
    private async Task WithSet(Func<Task> act)
    {
        Directory.CreateDirectory(Path.Combine(MirrorSet, "x64"));
        File.WriteAllText(Path.Combine(MirrorSet, "version.txt"), _setVersion.ToString());
        File.WriteAllText(Path.Combine(MirrorSet, "x64", "em001.nup"), "sixty-four");
        var client = new ClientDataPayload { ClientInfo = new ClientInfo { MacAddresses = ["0a0b0c0d0e0f"], Os = "Windows 11", OsType = "64-bits" } };
        await new HttpServerApiClient().UploadClientInfoAsync(server.Address, "UPD-" + _date, JsonSerializer.Serialize(client));
        try
        {
            await act();
        }
        finally
        {
            Directory.Delete(MirrorSet, recursive: true);
            if (Directory.Exists(LocalSet)) Directory.Delete(LocalSet, recursive: true);
        }
    }

    /// <summary>
    /// Runs the task's job, failing on its error. The mirror wants the update login: it is stored
    /// first, as a portal login stores it.
    /// </summary>
    private async Task Run(TaskEnum task)
    {
        Get<IWritableOptions<CredentialOptions>>().Update(o => (o.Username, o.Password) = ("vessel", "secret"));
        Assert.Null(await Fire(task));
    }

    /// <summary>Fires the task's job as the scheduler does and waits for that run to end; its error.</summary>
    private async Task<JobExecutionException> Fire(TaskEnum task)
    {
        IScheduler scheduler = await Get<ISchedulerFactory>().GetScheduler();
        var run = new RunListener(TaskTriggerKeys.JobFor(task), DateTimeOffset.UtcNow);
        scheduler.ListenerManager.AddJobListener(run, KeyMatcher<JobKey>.KeyEquals(run.Job));
        try
        {
            await scheduler.TriggerJob(run.Job);
            return await run.Ended.Task.WaitAsync(TimeSpan.FromSeconds(90));
        }
        finally
        {
            scheduler.ListenerManager.RemoveJobListener(run.Name);
        }
    }

    private sealed class RunListener(JobKey job, DateTimeOffset firedFrom) : IJobListener
    {
        public JobKey Job => job;
        public string Name { get; } = "test-run-" + Guid.NewGuid().ToString("N");
        public TaskCompletionSource<JobExecutionException> Ended { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken ct) => Task.CompletedTask;
        public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken ct) => Task.CompletedTask;

        public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException error, CancellationToken ct)
        {
            if (context.FireTimeUtc >= firedFrom) Ended.TrySetResult(error);
            return Task.CompletedTask;
        }
    }

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }
        return buffer.ToArray();
    }
}
