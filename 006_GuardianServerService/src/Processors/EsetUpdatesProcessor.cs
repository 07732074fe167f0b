/*
 * Checks that the locally stored weekly update sets match a manifest and downloads again any file
 * that is absent or whose size or checksum differs. The manifest comes either from the local
 * manifest repository or from the update API, requested relative to the lowest chain version among
 * the update folder's top-level directories. Updates behind the chain are dropped, and each
 * remaining update is checked only for the bitnesses that registered clients use. Missing files
 * are downloaded, a complete set is copied out of the temp folder, and the temp folder is emptied.
 * A lost link stops the loop and is raised once it ends.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Guardian.Core.Helpers;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Models.Settings;
using Guardian.Server.Service.Processors.Interfaces;
using Serilog.Events;

namespace Guardian.Server.Service.Processors;

public partial class EsetUpdatesProcessor : IEsetUpdateProcessor
{
    public async Task CheckWeeklyUpdateFilesCompleteAsync(bool byDatabase)
    {
        ServerSettings settings = await _settingsRepository.GetSettings();

        // When only daily signatures are configured, weekly sets are not checked at all.
        if (settings.UpdateSetting == UpdateSettings.OnlyDailySignature)
            return;

        _logger.Information("Starting to check if the weekly update files complete");
        // The flag is cleared first so that a loss recorded by an earlier run cannot stop this
        // one; it is read after each update's downloads.
        _linkLostDuringDownload = false;
        long? chain;
        EsetUpdateManifest manifest;

        if (byDatabase)
        {
            _logger.Information("Checking weekly update files by local database");
            List<EsetUpdateManifest.EsetUpdate> updates = await _esetManifestRepository.GetUpdateManifests();
            manifest = new EsetUpdateManifest
            {
                updates = updates
            };
        }
        else
        {
            _logger.Information("Checking weekly update files by api");
            // Directories whose version cannot be read drop out, and DefaultIfEmpty makes Min
            // return null when none remain, so the API is then asked with a null chain; versions 5
            // and 7 give chain 5.
            chain = _directoryHelper.GetDirectories(_esetUpdateFolder, "*", SearchOption.TopDirectoryOnly)
                .Select(ChainVersion)
                .Where(version => version.HasValue)
                .DefaultIfEmpty()
                .Min();

            // A null or empty response ends the check with nothing logged here.
            string? nextManifest = await GetUpdateManifest(chain, "Weekly update check", failTask: true);
            if (string.IsNullOrEmpty(nextManifest))
                return;
            
            manifest = JsonSerializer.Deserialize<EsetUpdateManifest>(nextManifest, JsonDefaults.CaseInsensitive);
        }
        // This also covers a deserializer result of null.
        if (manifest?.updates == null)
        {
            _logger.Information("No weekly update changes");
            return;
        }

        // Skipped updates are logged at Debug level only.
        manifest.updates = manifest.updates.Where(update => !IsBehindTheChain(update, LogEventLevel.Debug)).ToList();

        var clientTypes = await _clientInfoRepository.GetClientInfos();
        // OsType is matched against exact strings. If neither bitness occurs, nothing is checked
        // or downloaded, but each set is still copied from temp.
        bool has64Bits = clientTypes.Any(x => x.OsType == "64-bits");
        bool has32Bits = clientTypes.Any(x => x.OsType == "32-bits");

        _logger.Information("Start downloading weekly update files");
        foreach (EsetUpdateManifest.EsetUpdate update in manifest.updates)
        {
            var missingFiles64 = new List<EsetUpdateManifest.UpdateFile>();
            var missingFiles32 = new List<EsetUpdateManifest.UpdateFile>();

            if (has64Bits)
            {
                foreach (EsetUpdateManifest.UpdateFile? file in update.files.x64)
                {
                    string? localFile = null;
                    // A missing date directory counts as a missing file. Otherwise the whole
                    // date/x64 tree is searched by file name alone, and the first match is used.
                    if (_directoryHelper.Exists($"{_esetUpdateFolder}/{update.signature_date}/x64"))
                        localFile = _directoryHelper.GetFiles($"{_esetUpdateFolder}/{update.signature_date}/x64", Path.GetFileName(file?.filename), SearchOption.AllDirectories)?.FirstOrDefault();
                    if (localFile == null)
                    {
                        missingFiles64.Add(file);
                        continue;
                    }

                    long localSize;
                    long localCrc;
                    // A single read yields both length and CRC, and the stream is closed before it
                    // may be reopened for SHA-256.
                    using (FileStream stream = _fileHelper.Open(localFile, FileMode.Open, FileAccess.Read))
                    {
                        localSize = stream.Length;
                        localCrc = _cryptoHelper.CalcCRC32Hash(stream);
                    }
                    // A CRC of zero together with a SHA-256 means the manifest gives only the
                    // SHA-256, so that hash and the size are compared. Otherwise CRC and size are.
                    // A local size of 999 against 1000 marks the file missing whatever the hash.
                    if (file.crc32 == 0 && !string.IsNullOrEmpty(file.sha256))
                    {
                        using FileStream stream = _fileHelper.Open(localFile, FileMode.Open, FileAccess.Read);
                        string? localHashSha256 = _cryptoHelper.CalcSHA256HashString(stream);
                        if (localHashSha256 != file?.sha256 || localSize != file.size)
                            missingFiles64.Add(file);
                    }
                    else if (localCrc != file?.crc32 || localSize != file.size)
                        missingFiles64.Add(file);
                }
            }

            if (has32Bits)
            {
                // Same check as for x64, against the x86 list and directory.
                foreach (EsetUpdateManifest.UpdateFile? file in update.files.x86)
                {
                    string? localFile = null;
                    if (_directoryHelper.Exists($"{_esetUpdateFolder}/{update.signature_date}/x86"))
                        localFile = _directoryHelper.GetFiles($"{_esetUpdateFolder}/{update.signature_date}/x86", Path.GetFileName(file?.filename), SearchOption.AllDirectories)?.FirstOrDefault();
                    if (localFile == null)
                    {
                        missingFiles32.Add(file);
                        continue;
                    }

                    long localSize;
                    long localCrc;
                    using (FileStream stream = _fileHelper.Open(localFile, FileMode.Open, FileAccess.Read))
                    {
                        localSize = stream.Length;
                        localCrc = _cryptoHelper.CalcCRC32Hash(stream);
                    }
                    if (file.crc32 == 0 && !string.IsNullOrEmpty(file.sha256))
                    {
                        using FileStream stream = _fileHelper.Open(localFile, FileMode.Open, FileAccess.Read);
                        string? localHashSha256 = _cryptoHelper.CalcSHA256HashString(stream);
                        if (localHashSha256 != file?.sha256 || localSize != file.size)
                            missingFiles32.Add(file);
                    }
                    else if (localCrc != file?.crc32 || localSize != file.size)
                        missingFiles32.Add(file);
                }
            }

            // Only the missing files go into this copy, so DownloadFiles fetches just those, with
            // true selecting x64 and false selecting x86.
            var nonCompleteUpdate = new EsetUpdateManifest.EsetUpdate
            {
                version = update.version,
                signature_date = update.signature_date,
                files = new EsetUpdateManifest.Files
                {
                    x64 = missingFiles64,
                    x86 = missingFiles32
                }
            };

            // This stays true when nothing is missing, so an already complete set is still copied.
            bool downloadComplete = true;
            if (has64Bits && nonCompleteUpdate.files?.x64?.Count > 0)
            {
                downloadComplete &= await DownloadFiles(nonCompleteUpdate, true);
            }

            if (has32Bits && nonCompleteUpdate.files?.x86?.Count > 0)
            {
                downloadComplete &= await DownloadFiles(nonCompleteUpdate, false);
            }

            // A complete set is moved into place by its signature date; an incomplete one is
            // reported only when the link stayed up and it was not held back, since then the
            // failure is expected.
            if (downloadComplete)
            {
                await CopyCompleteSetsFromTemp([update.signature_date]);
            }
            else if (!_linkLostDuringDownload && !_downloadHeldBack)
            {
                ReportIncompleteSet(update);
            }

            // Breaking here skips the temp cleanup, so partial downloads stay in temp.
            if (_linkLostDuringDownload)
                break;

            // Directories are deleted before files. The Exists check skips nested directories that
            // were already removed with their parent.
            foreach (string directory in _directoryHelper.GetDirectories($"{_tempFolder}/", "*", SearchOption.AllDirectories))
            {
                if (_directoryHelper.Exists(directory))
                    Directory.Delete(directory, true);
            }

            foreach (string file in _directoryHelper.GetFiles(_tempFolder, "*.*", SearchOption.AllDirectories))
            {
                _fileHelper.Delete(file);
            }
        }

        if (_linkLostDuringDownload)
        {
            // The loss is raised only after the loop, so sets finished before it have already been
            // copied.
            ThrowLinkLost("weekly update check");
        }
    }
}
