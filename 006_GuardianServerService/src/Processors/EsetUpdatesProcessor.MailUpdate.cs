/*
 * Fetches antivirus update attachments from a mailbox, or picks them up from an external mail
 * client's export folder, and imports them. It first prepares the email update folder. It then
 * loads a text list of message IDs that were already handled, scans POP3 or IMAP mail for new
 * messages whose subject and sender pass the filters, and stages each message's attachments in its
 * own set folder. Staged sets, both left over from earlier runs and new, are imported in list
 * order, followed by the update root folder. In external client mode only the export folder is
 * imported. The ID list is saved in a finally block, so handled IDs persist even when connecting
 * or importing throws.
 */
using System.Diagnostics;
using Guardian.Core.Enums;
using Guardian.Core.Options;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.Core.Resources;
using Guardian.EfCore.Models;
using Guardian.EfCore.Models.Settings;
using Guardian.Server.Service.Helpers;
using Guardian.Server.Service.Processors.Interfaces;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Search;
using Microsoft.Extensions.Options;
using MimeKit;
using Serilog;

namespace Guardian.Server.Service.Processors;

public partial class EsetUpdatesProcessor : IEsetUpdateProcessor
{
    /// <summary>
    /// Runs its steps in a fixed order: local preparation first, then mail retrieval, then import.
    /// Nothing happens beyond the preparation steps when no email settings are configured.
    /// </summary>
    private async Task RunEmailUpdateAsync()
    {
        await UnpackLevelZip();

        _logger.Information("Start with updating ESET by email");

        // The cleanup runs before any new set folder is created, so only folders from earlier runs
        // are pruned here.
        PruneCorruptSetFolders(_emailUpdateFolder);

        PrunePendingParts();

        _logger.Information("Check if there are e-mail settings");
        // Every later step, including saving the ID list, sits inside this check, so a run without
        // email settings never touches the list file.
        if (_credentialOptions?.Value?.AntiVirusUpdateEmailSettings != null) {
            // The folder imported at the end: the email "Updates" root, or the external mail client's export folder.
            var importFolder = _emailUpdateFolder;
            var importExternalFolder = false;
            //Check if there are new emails with Antivirus updates
            var emailListPath = Path.Combine(_pathHelper.GetResourcePath(FolderStructure.TempFolder ?? string.Empty), "email-list.txt");

            var emailList = new List<string>();
            // Creating an empty file on first run lets the read below proceed without a
            // missing-file branch.
            if (!_fileHelper.Exists(emailListPath))
                _fileHelper.WriteAllText(emailListPath, string.Empty);

            // Each line is one handled message ID. A message whose ID is already in this list is
            // skipped, so it is never imported twice.
            using (var reader = new StringReader(_fileHelper.ReadAllText(emailListPath))) {
                string? line;
                while ((line = await reader.ReadLineAsync()) != null)
                    emailList.Add(line);
            }

            // Folders left from earlier runs are collected before scanning. New folders are
            // appended to the same list, so one loop later imports old and new sets together.
            var leftoverFolders = LeftoverStagedSets();

            try {
                _logger.Information("Get all the email settings");

                var emailServer = _credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.AdditionalSettings?.UpdateServerSettings?.Address?.Trim();
                var emailServerPortNumber = _credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.AdditionalSettings?.UpdateServerSettings?.PortNumber ?? string.Empty;
                var emailAddress = _credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.IdentificationSettings?.EmailCredentials?.Username?.Trim();
                var emailPassword = _credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.IdentificationSettings?.EmailCredentials?.Password;
                // A missing security type falls back to the enum's default value before it is
                // mapped to MailKit socket options.
                var emailServerSecurityType = _antiVirusHelper.GetSocketOptionsFromSecurityType(_credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.AdditionalSettings?.UpdateServerSettings?.SecurityType ?? default);
                // An empty or null configured filter becomes "AV updates". The match below is a
                // case-insensitive substring, so a subject like "Weekly av UPDATES" passes.
                var emailServerSubjectFilter = !string.IsNullOrEmpty(_credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.AdditionalSettings?.AttachmentExportSettings?.SubjectFilter)
                    ? _credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.AdditionalSettings?.AttachmentExportSettings?.SubjectFilter
                    : "AV updates";
                var emailServerSenderFilter = _credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.AdditionalSettings?.AttachmentExportSettings?.SenderFilter;
                var emailAcceptedSenders = AcceptedSenders(emailServerSenderFilter);
                var emailServerDeleteUpdateEmails = _credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.AdditionalSettings?.UpdateServerSettings?.EnableDeleteExportEmails;

                // The timestamp is set before connecting, so it records the attempt even if the
                // connection then fails.
                _lastEmailUpdateDateTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

                _logger.Information(
                    "Email update settings: method={Method} host={Host} port={Port} security={Security} socket={Socket} user={User} subjectFilter={SubjectFilter} senderFilter={SenderFilter} deleteAfter={Delete}",
                    _credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.UpdateMethodType,
                    emailServer, emailServerPortNumber,
                    _credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.AdditionalSettings?.UpdateServerSettings?.SecurityType,
                    emailServerSecurityType, emailAddress, emailServerSubjectFilter, emailAcceptedSenders, emailServerDeleteUpdateEmails);

                if (_credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.UpdateMethodType == UpdateSettings.Pop3
                    || _credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.UpdateMethodType == UpdateSettings.IMAP) {
                    // This only warns. Execution continues, and an empty port makes int.Parse
                    // throw. With no catch here, the exception leaves the method after the finally
                    // block saves the list.
                    if (string.IsNullOrEmpty(emailServer) || string.IsNullOrEmpty(emailServerPortNumber) || string.IsNullOrEmpty(emailAddress))
                        _logger.Warning("Email update settings incomplete (host/port/user empty) — connection will fail");
                }
                if (_credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.UpdateMethodType == UpdateSettings.Pop3) {
                    _logger.Information("Receiving emails by POP3 selected");
                    using (var client = new Pop3Client()) {
                        _logger.Information("POP3 connecting to {Host}:{Port} ({Socket})", emailServer, emailServerPortNumber, emailServerSecurityType);
                        await client.ConnectAsync(emailServer, int.Parse(emailServerPortNumber), emailServerSecurityType);
                        await client.AuthenticateAsync(emailAddress, emailPassword);
                        // This is set only after authentication returns. If connecting or
                        // authenticating throws, the field keeps its previous value.
                        _lastEmailConnectionCheck = client.IsConnected && client.IsAuthenticated;
                        _logger.Information("POP3 connected={Connected} authenticated={Authenticated}", client.IsConnected, client.IsAuthenticated);
                        _logger.Information($"POP3 - There are {client.Count} to check if there are new updates");
                        // Messages are fetched by index from 0 to Count - 1, and every message is
                        // downloaded in full before the filters are checked.
                        for (int i = 0; i < client.Count; i++) {
                            var message = await client.GetMessageAsync(i);
                            var senderAddress = message.From?.Mailboxes?.FirstOrDefault()?.Address;
                            _logger.Debug("POP3 scan #{Index}: subject='{Subject}' from='{From}'", i, message.Subject, senderAddress);

                            //Check if the subject contains the filter, the sender is accepted & the e-mail is new
                            if (!string.IsNullOrEmpty(message.Subject)
                                && message.Subject.Contains(emailServerSubjectFilter!, StringComparison.OrdinalIgnoreCase)
                                && SenderMatches(senderAddress, emailAcceptedSenders)
                                && emailList.All(n => n != message.MessageId)) {
                                // Reached only when the subject contains the filter, the first
                                // From mailbox passes SenderMatches, and the Message-ID is not yet
                                // listed.
                                _logger.Information("POP3 - Email with update files found");
                                // The current number of staged sets is passed in when naming the
                                // folder, so it changes as each saved set is appended.
                                var folderName = NewStagedSetFolder(leftoverFolders.Count);
                                var emailAttachments = message.Attachments;
                                // The three outcomes decide whether the ID is recorded. Saved
                                // keeps the folder and records the ID. NothingToSave removes the
                                // folder and records the ID, so the message is not retried.
                                switch (await SaveUpdateAttachments(emailAttachments, folderName, "POP3", message.Date)) {
                                    case MailImport.Saved:
                                        leftoverFolders.Add(folderName);
                                        emailList.Add(message.MessageId);
                                        // Deletion is requested only for messages whose
                                        // attachments were saved. Skipped or failed messages stay
                                        // on the server.
                                        if (emailServerDeleteUpdateEmails == true)
                                            await client.DeleteMessageAsync(i);
                                        break;
                                    case MailImport.NothingToSave:
                                        DiscardEmptySetFolder(folderName);
                                        emailList.Add(message.MessageId);
                                        break;
                                    // Any other result keeps the folder for import but leaves the
                                    // ID unrecorded, so the same message is scanned and staged
                                    // again on the next run.
                                    default:
                                        leftoverFolders.Add(folderName);
                                        break;
                                }
                            }
                        }

                        _logger.Information("Close connection with POP3 client");
                        await client.DisconnectAsync(true);
                    }
                }
                else if (_credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.UpdateMethodType == UpdateSettings.IMAP) {
                    _logger.Information("Receiving emails by IMAP selected");
                    using (var client = new ImapClient()) {
                        _logger.Information("IMAP connecting to {Host}:{Port} ({Socket})", emailServer, emailServerPortNumber, emailServerSecurityType);
                        await client.ConnectAsync(emailServer, int.Parse(emailServerPortNumber), emailServerSecurityType);
                        await client.AuthenticateAsync(emailAddress, emailPassword);
                        _lastEmailConnectionCheck = client.IsConnected && client.IsAuthenticated;
                        _logger.Information("IMAP connected={Connected} authenticated={Authenticated}", client.IsConnected, client.IsAuthenticated);

                        // Only the Inbox is scanned. It is opened read-write because the deletion
                        // flags below modify it.
                        var emailAvFolder = client.Inbox;
                        await emailAvFolder.OpenAsync(FolderAccess.ReadWrite);

                        _logger.Information($"IMAP - There are {emailAvFolder.Count} to check if there are new updates");
                        for (int i = 0; i < emailAvFolder.Count; i++) {
                            var message = await emailAvFolder.GetMessageAsync(i);
                            var senderAddress = message.From?.Mailboxes?.FirstOrDefault()?.Address;
                            _logger.Debug("IMAP scan #{Index}: subject='{Subject}' from='{From}'", i, message.Subject, senderAddress);

                            //Check if the subject contains the filter, the sender is accepted & the e-mail is new
                            if (!string.IsNullOrEmpty(message.Subject)
                                && message.Subject.Contains(emailServerSubjectFilter!, StringComparison.OrdinalIgnoreCase)
                                && SenderMatches(senderAddress, emailAcceptedSenders)
                                && emailList.All(n => n != message.MessageId)) {
                                _logger.Information("IMAP - Email with update files found");
                                var folderName = NewStagedSetFolder(leftoverFolders.Count);
                                var emailAttachments = message.Attachments;
                                switch (await SaveUpdateAttachments(emailAttachments, folderName, "IMAP", message.Date)) {
                                    case MailImport.Saved:
                                        leftoverFolders.Add(folderName);
                                        emailList.Add(message.MessageId);
                                        // IMAP only flags the message here. Removal happens
                                        // through the expunge after the loop, while the indexes
                                        // stay stable during the scan.
                                        if (emailServerDeleteUpdateEmails == true)
                                            await emailAvFolder.AddFlagsAsync(i, MessageFlags.Deleted, true);
                                        // The continue skips nothing, because no statement follows
                                        // the switch inside the loop body.
                                        continue;
                                    case MailImport.NothingToSave:
                                        DiscardEmptySetFolder(folderName);
                                        emailList.Add(message.MessageId);
                                        break;
                                    default:
                                        leftoverFolders.Add(folderName);
                                        break;
                                }
                            }
                        }

                        //Definitely deletes the messages marked as deleted
                        if (emailServerDeleteUpdateEmails == true)
                            await emailAvFolder.ExpungeAsync();

                        // The expunge above runs only when deletion is enabled. Otherwise, flagged
                        // messages stay until another client expunges them.
                        _logger.Information("Close connection with IMAP client");
                        await client.DisconnectAsync(true);
                    }
                }
                else if (_credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.UpdateMethodType == UpdateSettings.ExternalMailClient) {
                    _logger.Information("Receiving emails by External mail client selected");

                    // This branch connects to no mail server. It only redirects the final import
                    // to a folder filled by another program.
                    var emailExportFolder = _credentialOptions.Value.AntiVirusUpdateEmailSettings.AdditionalSettings.UpdateServerSettings.ExternalMailFolder;
                    // An empty setting falls back to a fixed default folder, which is created if
                    // absent.
                    if (string.IsNullOrEmpty(emailExportFolder))
                        emailExportFolder = @"c:\nod32\TC\file";

                    if (!_directoryHelper.Exists(emailExportFolder))
                        _directoryHelper.CreateDirectory(emailExportFolder);

                    _logger.Information("Using export folder: " + emailExportFolder);
                    importFolder = emailExportFolder;
                    importExternalFolder = true;
                }

                // In external mode, leftover staged sets are not imported in this run, and only
                // the export folder is processed.
                if (importExternalFolder) {
                    await ImportOneFolder(importFolder, cleanupAfterImport: true);
                }
                else {
                    // Staged sets are imported before the root folder, in the order they were
                    // listed.
                    foreach (var folderName in leftoverFolders)
                        await ImportStagedSet(folderName);
                    await ImportOneFolder(importFolder, cleanupAfterImport: true);
                }
            }
            finally {
                // Saving here keeps IDs recorded before an exception, so those messages are not
                // staged again on the next run.
                SaveEmailList(emailListPath, emailList);
                // In external mode the export folder gets the same corrupt-set cleanup that the
                // email folder got at the start.
                if (importExternalFolder)
                    PruneCorruptSetFolders(importFolder);
            }
        }
    }
}
