/*
 * Reports the progress and versions of antivirus signature updates, and writes update archives
 * taken from mail into an update folder. Download progress comes from which files of the current
 * download set already exist on disk. Versions come from version.txt and sig.txt files, an update
 * manifest, or the daily repository's update.ver file, depending on whether updates arrive by
 * server or by email. A version that can't be found falls back to an instance cache, and each
 * successful read refreshes that cache, so later calls keep the last known answer.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Timers;
using System.Threading.Tasks;
using Guardian.Core.Helpers;
using Guardian.Core.Models.Eset;
using Guardian.Core.Options;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Models.Settings;
using Guardian.Server.Service.Helpers;
using Guardian.Server.Service.Models.EsetUpdate;
using Guardian.Server.Service.Processors.Interfaces;
using MimeKit;
using Serilog;
using Quartz;
using Microsoft.Win32;

namespace Guardian.Server.Service.Processors;

public partial class EsetUpdatesProcessor : IEsetUpdateProcessor {
    internal enum SetResult {
        Imported,
        NoSet,
        Incomplete,
        Unusable,
    }

    /// <summary>
    /// Outcome of one mail's import: Saved only when at least one attachment was written and none
    /// failed, CouldNotSave when any write failed, and NothingToSave when no attachment qualified.
    /// </summary>
    private enum MailImport {
        Saved,
        NothingToSave,
        CouldNotSave,
    }

    private enum EntryCheck {
        Ok,
        ChecksumMismatch,
        CouldNotCheck,
    }
    public DownloadState GetDownloadState() {
        // Reads the field once so every figure below comes from the same set, even if the field is
        // replaced meanwhile.
        DownloadSet download = _download;
        FileInfo[] present = download.Files.Select(file => new FileInfo(file)).Where(file => file.Exists).ToArray();
        // The first file in list order that is missing on disk is shown as the current download,
        // or null when all exist. For example, with files a, b and c where only a exists, the
        // result is b, with 1 file done.
        return new DownloadState {
            CurrentDownloadingFileName = download.Files.FirstOrDefault(file => !File.Exists(file)) is { } next ? Path.GetFileName(next) : null,
            AlreadyDownloadedFiles = present.Length,
            AlreadyDownloadedSize = present.Sum(f => f.Length),
            TotalDownloadFiles = download.Files.Count,
            TotalDownloadSize = download.Size,
        };
    }

    public EmailUpdateViewModel GetEmailUpdateInformation() => new() {
        LastTimeEmailUpdateConnected = _lastEmailUpdateDateTime,
        LastEmailUpdateConnectionCheck = _lastEmailConnectionCheck,
    };

    public async Task<EsetUpdateViewModel> GetEsetUpdateFolderInformation() {
        long? downloadedVersion = null;
        string[] versionFiles = Directory.GetFiles(_esetUpdateFolder,
            "version.txt", SearchOption.AllDirectories);

        // Keeps the highest value across all version.txt files found recursively; ??= seeds the
        // maximum with the first value. For example, values 5 and 9 give 9. A file that isn't a
        // plain integer makes Convert.ToInt64 throw.
        foreach (var versionFile in versionFiles) {
            string versionText = File.ReadAllText(versionFile);
            long version = Convert.ToInt64(versionText);
            downloadedVersion ??= version;

            if (version > downloadedVersion) {
                downloadedVersion = version;
            }
        }

        long? latestVersion = null;
        string? updateOverview = await GetUpdateManifest(downloadedVersion, "Update overview");

        var settings = await _settingsRepository.GetSettings();

        // For service licenses, the configured update method replaces the stored setting for the
        // rest of this call: Email only when it is set explicitly, Server otherwise.
        if (_credentialOptions?.Value?.LicenseType == LicenseTypeEnum.SERVICE) {
            settings.UpdateSetting = _credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.UpdateMethodType == UpdateSettings.Email ? UpdateSettings.Email : UpdateSettings.Server;
        }

        long totalDownloadSize = 0;

        if (settings.UpdateSetting == UpdateSettings.Server) {
            // Without manifest text, the latest version is the highest value among all sig.txt
            // files.
            if (string.IsNullOrEmpty(updateOverview)) {
                string[] signatureFiles = Directory.GetFiles(_esetUpdateFolder,
                    "sig.txt", SearchOption.AllDirectories);

                foreach (var signatureFile in signatureFiles) {
                    string signatureFileString = File.ReadAllText(signatureFile);
                    long signatureDate = Convert.ToInt64(signatureFileString);
                    latestVersion ??= signatureDate;

                    if (signatureDate > latestVersion) {
                        latestVersion = signatureDate;
                    }
                }
            }
            else {
                // Is our new method
                EsetUpdateManifest? updates = JsonSerializer.Deserialize<EsetUpdateManifest>(updateOverview, JsonDefaults.CaseInsensitive);

                // A manifest without an updates list returns null at once, so the caches are left
                // unchanged.
                if (updates?.updates == null) {
                    return null!;
                }

                // Raises downloadedVersion to the highest signature_date, still including the
                // version.txt maximum, and adds up the sizes of the x86 files; the latest version
                // then equals that same maximum.
                foreach (EsetUpdateManifest.EsetUpdate updateFile in updates.updates) {
                    long version = Convert.ToInt64(updateFile.signature_date);
                    downloadedVersion ??= version;

                    if (version > downloadedVersion) {
                        downloadedVersion = version;
                    }

                    totalDownloadSize += updateFile.files.x86.Sum(x => x.size);
                }

                latestVersion = downloadedVersion;
            }
        }

        // In email mode, both values come only from update.ver and replace anything found in the
        // folder. When the file is missing, both stay null and the view falls back to the caches.
        if (settings.UpdateSetting == UpdateSettings.Email) {
            long? latestDownloadVersion = null;
            long? latestDownloadVersionId = null;

            // Get current latest version from last file
            if (File.Exists(_dailyRepositoryFolder + "/update.ver")) {
                string updateFile = File.ReadAllText(_dailyRepositoryFolder + "/update.ver");

                using var reader = new StringReader(updateFile);

                string? line;

                while ((line = await reader.ReadLineAsync()) != null) {
                    // Takes the text after the last '(' with ')' removed, so "version=1 (567)"
                    // gives 567. "versionid=" lines don't contain "version=", so they are counted
                    // only by the next check.
                    if (line.Contains("version=")) {
                        string substring = line.Substring(line.LastIndexOf('(') + 1).Replace(")", "");

                        long version = Convert.ToInt64(substring);

                        latestDownloadVersion ??= version;

                        if (version > latestDownloadVersion) {
                            latestDownloadVersion = version;
                        }
                    }

                    // Takes the text after the last '=', so "versionid=42" gives 42. The highest
                    // value becomes the downloaded version.
                    if (line.Contains("versionid=")) {
                        string substring = line.Substring(line.LastIndexOf('=') + 1);

                        long versionId = Convert.ToInt64(substring);

                        latestDownloadVersionId ??= versionId;

                        if (versionId > latestDownloadVersionId) {
                            latestDownloadVersionId = versionId;
                        }
                    }
                }
            }

            downloadedVersion = latestDownloadVersionId;
            latestVersion = latestDownloadVersion;
        }

        RMMStatusApplication? currentAntivirusInfo = await _esetInformation.GetApplicationInfoAsync();

        // A null long? gives an empty string here, which sends InstalledVersion to its cache
        // below.
        string latestVersionString = latestVersion.ToString()!;

        // Unless the antivirus reports the command as disabled, by error id or by message text,
        // the installed version becomes the SCANNER32 module date as yyyyMMdd. An unparsable date
        // keeps the latest version string.
        if (currentAntivirusInfo?.Error?.id != (int)ErrorEnum.CommandNotExecutedBecauseItsDisabled) {
            if (currentAntivirusInfo?.Error?.text != "Command not executed because it's disabled.") {
                string? date = currentAntivirusInfo?.Result?.Modules?.FirstOrDefault(x => x.Id == "SCANNER32")?.Date;

                if (DateTime.TryParse(date, out DateTime databaseDateTime)) {
                    latestVersionString = databaseDateTime.ToString("yyyyMMdd");
                }
            }
        }

        // We are done, so update cache items, then return
        var vm = new EsetUpdateViewModel {
            DownloadedVersion = !downloadedVersion.HasValue ? _downloadedVersionCache :
                downloadedVersion.ToString(),
            InstalledVersion = string.IsNullOrEmpty(latestVersionString) ? _installedVersionCache :
                latestVersionString,
            LatestVersion = !latestVersion.HasValue ? _latestVersionCache :
                latestVersion.ToString(),
            DownloadStarted = _downloadStarted,
            DownloadFinished = _downloadFinished,
            NextTimeDownload = _downloadNextTime,
            UpdateType = settings.UpdateSetting,
            TotalDownloadSize = totalDownloadSize
        };

        // Caches change only when a value was found, so a missing value never erases an earlier
        // one.
        _downloadedVersionCache = downloadedVersion.HasValue ? downloadedVersion.ToString()! :
            _downloadedVersionCache;

        _installedVersionCache = !string.IsNullOrEmpty(latestVersionString) ? latestVersionString :
            _installedVersionCache;

        _latestVersionCache = latestVersion.HasValue ? latestVersion.ToString()! :
            _latestVersionCache;

        return vm;
    }
    private async Task<MailImport> UpdateInformationFromEmail(DateTimeOffset sent, string protocol,
        IEnumerable<MimeEntity> attachments, string updateFolder)
    {
        // Every file saved from one mail gets this time as its last-write time.
        var sentUtc = sent.UtcDateTime; // same stamp everything saved from one mail gets
        // A missing Date header yields the default value; the read time stands in, and this is
        // logged once per process.
        if (sent == default || sent == DateTimeOffset.MinValue) {
            sentUtc = DateTime.UtcNow;

            if (!_undatedMailReported) {
                // once per process, not once per mail.
                _undatedMailReported = true;
                _logger.Information("{Protocol} - An update mail has no Date header; the time it is read stands in for when it was sent (said once per service run)", protocol);
            }
        }

        int saved = 0;
        bool hadProblem = false;

        // Attachments that can't be mapped to a target path are logged with the helper's reason
        // and skipped, and they don't count as problems.
        foreach (MimeEntity attachment in MailUpdateAttachmentHelper.Flatten(attachments)) {
            string? filename = (attachment as MimePart)?.FileName;

            if (!MailUpdateAttachmentHelper.TryGetTargetPath(attachment, updateFolder,
                    out string filenameToSave, out string reason)) {
                _logger.Warning("{Protocol} - Skip email attachment {FileName}: {Reason}", protocol, filename, reason);
                continue;
            }

            _logger.Information("{Protocol} - Download email part: {FileName}", protocol, Path.GetFileName(filenameToSave));

            try {
                // File.Create overwrites an existing file of the same name, so a resent archive
                // replaces the earlier copy.
                using (var stream = File.Create(filenameToSave)) {
                    await ((MimePart)attachment).Content.DecodeToAsync(stream);
                }

                // Save with the date this mail was sent, not the date we copied it to disk.
                File.SetLastWriteTimeUtc(filenameToSave, sentUtc);

                saved++;
            } catch (Exception ex) {
                _logger.Warning(ex, "{Protocol} - Could not save email attachment {FileName}", protocol, Path.GetFileName(filenameToSave));
                hadProblem = true;
            }
        }

        // No saved file with a failure means the mail is worth retrying. No saved file and no
        // failure means nothing in it qualified.
        if (saved == 0) {
            if (hadProblem) {
                _logger.Error("{Protocol} - No update archive could be saved from this mail; it is kept for the next run", protocol);
                return MailImport.CouldNotSave;
            }

            _logger.Warning("{Protocol} - This mail matches the update filter but holds no update archive. It is left in the mailbox and skipped from now on.", protocol);
            return MailImport.NothingToSave;
        }

        // Partial success still reports CouldNotSave.
        return hadProblem ? MailImport.CouldNotSave : MailImport.Saved;
    }
}
