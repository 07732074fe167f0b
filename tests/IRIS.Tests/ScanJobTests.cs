namespace IRIS.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Threading.Tasks;
    using System.Windows;
    using IRIS.Clients;
    using IRIS.Enum;
    using IRIS.Helpers;
    using IRIS.Models;
    using IRIS.Models.Api;
    using IRIS.Services;
    using IRIS.Stubs;
    using IRIS.ViewModels;
    using IRIS.Views;
    using Xunit;

    public class ScanJobTests : IDisposable
    {
        private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("iris-");

        public void Dispose() => _dir.Delete(true);

        [Fact]
        public async Task DroppedFilesAreJudgedByTheApi()
        {
            using var api = new IrisScanApi { PendingAnswers = 0 };
            UseApi(api);
            SettingsHelper.Update(nameof(AppSettings.AutomaticallyDeleteInfectedFiles), true);
            var known = Write("known.bin", new byte[] { 1, 2, 3 });
            api.Known(Hash(known), dirty: true);
            var gone = Path.Combine(_dir.FullName, "gone.bin");
            var unknown = Write("unknown.txt", "plain text"u8.ToArray());
            var big = Path.Combine(_dir.FullName, "big.bin");
            using (var stream = File.Create(big))
                stream.SetLength(10 * 1024 * 1024 + 1);
            var service = new IrisService(new ApiClient(), null);
            var viewModel = new MainWindowViewModel(service);

            viewModel.DroppedFileCommand.Execute(new DragEventArgs(new[] { known, gone, unknown, big }));
            var rows = viewModel.FilesDropped.ToList();
            for (var i = 0; i < 300 && rows.Any(r => !r.IsFinished); i++)
                await Task.Delay(100);

            // A file that cannot be opened fails its own row; the files after it are still scanned.
            Assert.Equal(new[] { FileStatus.Dirty, FileStatus.Error, FileStatus.Clean, FileStatus.Error }, rows.Select(r => r.Status));
            Assert.Equal("Skipped Scanning due to filesize", rows[3].Progress);
            // The infected row is taken off the list and the rest are numbered from one again.
            await Until(() => viewModel.FilesDropped.Count == 3);
            Assert.Equal(new[] { 1, 2, 3 }, viewModel.FilesDropped.Select(r => r.Id));
        }

        [Fact]
        public async Task PendingScanIsRecheckedUntilItsVerdict()
        {
            using var api = new IrisScanApi { PendingAnswers = 3 };
            UseApi(api);
            var infected = Write("infected.txt", IrisScanApi.Signature);
            var clean = Write("clean.txt", "clean"u8.ToArray());
            var service = new IrisService(new ApiClient(), null);

            // After a pending upload the file is sent again until the verdict comes.
            Assert.Equal("FILE_SCAN_PENDING", (await service.ScanFile(Request(infected))).outcome);
            Assert.Equal("HASH_CHECKED_DIRTY", (await service.ScanFileRepeat(Request(infected), 10)).outcome);
            // A hash check that finds the scan pending is repeated as well.
            await service.ScanFile(Request(clean));
            Assert.Equal("HASH_CHECKED_CLEAN", (await service.CheckHashRepeat(new CheckHashRequest { hash = Hash(clean) }, 10)).outcome);
        }

        [Fact]
        public async Task AnswerNotPendingIsAskedForOnce()
        {
            using var api = new IrisScanApi { PendingAnswers = 3 };
            UseApi(api);
            var known = Write("known.txt", "known"u8.ToArray());
            api.Known(Hash(known), dirty: false);
            var service = new IrisService(new ApiClient(), null);

            Assert.Equal("HASH_CHECKED_CLEAN", (await service.CheckHashRepeat(new CheckHashRequest { hash = Hash(known) }, 10)).outcome);
            Assert.Equal("HASH_CHECKED_CLEAN", (await service.ScanFileRepeat(Request(known), 10)).outcome);
            Assert.Equal(2, api.Calls);
        }

        [Fact]
        public async Task UploadGivesTheWholeFileName()
        {
            using var api = new IrisScanApi();
            UseApi(api);
            var file = Write("x#y&z.txt", "name"u8.ToArray());

            await new IrisService(new ApiClient(), null).ScanFile(Request(file));

            Assert.Equal(new[] { "x#y&z.txt" }, api.FileNames);
        }

        [Fact]
        public async Task AbortDuringAScanOpensTheReportAndClearAllNone()
        {
            using var api = new IrisScanApi();
            UseApi(api);
            var dirty = Write("dirty.bin", new byte[] { 1 });
            api.Known(Hash(dirty), dirty: true);
            var clean = Write("clean.bin", new byte[] { 2 });
            api.Known(Hash(clean), dirty: false);
            var viewModel = new MainWindowViewModel(new IrisService(new ApiClient(), null));

            viewModel.DroppedFileCommand.Execute(new DragEventArgs(new[] { dirty, clean, Write("next.bin", new byte[] { 3 }) }));
            var rows = viewModel.FilesDropped.ToList();
            await Until(() => rows[1].IsFinished);
            // The third file waits for its turn; Abort stops it there.
            viewModel.AbortProcessesCommand.Execute(null);
            ScanReport report = null;
            await Until(() => (report = Application.Current.Windows.OfType<ScanReport>().SingleOrDefault()) is not null);
            Application.Current.Windows.Clear();

            Assert.Equal(new[] { FileStatus.Dirty, FileStatus.Clean, FileStatus.Cancelled }, rows.Select(r => r.Status));
            var nl = Environment.NewLine;
            Assert.Contains($"Scanned: 3{nl}Infected: 1{nl}Clean: 1{nl}{nl}Not Scanned: 1", ((ScanReportViewModel)report?.DataContext)?.ScanReport);

            // Clear all during a scan aborts it too, but leaves no rows to report on.
            viewModel.DroppedFileCommand.Execute(new DragEventArgs(new[] { Write("again.bin", new byte[] { 2 }), Write("later.bin", new byte[] { 4 }) }));
            var again = viewModel.FilesDropped[3];
            await Until(() => again.IsFinished);
            viewModel.RemoveLinesCommand.Execute(true);
            // The drop ends within its next turn and the wait for unfinished rows, two seconds.
            await Task.Delay(TimeSpan.FromSeconds(4));
            Assert.Empty(Application.Current.Windows.OfType<ScanReport>());
        }

        [Fact]
        public async Task UnreachableApiBecomesAFailedOutcome()
        {
            using (var api = new IrisScanApi())
                UseApi(api);
            var service = new IrisService(new ApiClient(), null);

            var response = await service.CheckHash(new CheckHashRequest { hash = new string('0', 64) });

            Assert.False(response.result);
            Assert.StartsWith("Exception", response.outcome);
        }

        /// <summary>Waits until <paramref name="done"/> holds, for at most 30 seconds, so a loaded machine does not fail the test.</summary>
        private static async Task Until(Func<bool> done)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(30); !done() && DateTime.UtcNow < deadline;)
                await Task.Delay(20);
        }

        private static void UseApi(IrisScanApi api)
        {
            SettingsHelper.Update(nameof(AppSettings.IrisEndpointUrl), $"http://127.0.0.1:{api.Port}/iris");
            SettingsHelper.Update(nameof(AppSettings.RecheckDelay), 0);
            SettingsHelper.Update(nameof(AppSettings.AutomaticallyDeleteInfectedFiles), false);
        }

        private string Write(string name, byte[] content)
        {
            var path = Path.Combine(_dir.FullName, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        private static ScanFileRequest Request(string path) =>
            new() { hash = Hash(path), filesize = new FileInfo(path).Length.ToString(), filename = Path.GetFileName(path), path = path };

        private static string Hash(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
    }
}
