using System.Collections.ObjectModel;
using System.Globalization;
using Patch.Management.BackupConsole.Pipes;
using Patch.Management.BackupConsole.States;
using Patch.Management.Core.Backup;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>The newest records of the server's backup audit log: every change, by whom, how it went and why.</summary>
public sealed class AuditPageViewModel(AdminConsoleViewModel console) : AdminPageViewModel(console, AdminPage.Audit, "Audit")
{
    public ObservableCollection<AuditRow> Records { get; } = [];

    public override Task RefreshAsync() => ReadAsync(async () =>
    {
        var records = (await Client.RequireAsync(AdminRequests.Audit())).Audit ?? [];
        Records.Clear();
        foreach (var record in records)
            Records.Add(new AuditRow(record));
    });
}

/// <summary>One audit record.</summary>
public sealed class AuditRow(BackupAdminAuditEntry entry)
{
    public BackupAdminAuditEntry Entry { get; } = entry;
    public string When => DateTimeOffset.TryParse(Entry.At, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
        ? ConsoleText.When(at.ToUnixTimeMilliseconds()) : Entry.At ?? string.Empty;
    public string By => (Entry.Name ?? "Unknown account") + (Entry.Source == "pipe" ? string.Empty : " (" + Entry.Source + ")");
    public string Action => Entry.Action;
    public string Target => Entry.Target;
    public string Reason => Entry.Detail ?? string.Empty;
    public ToneText Result => Entry.Result == "ok" ? new("Done", Tone.Ok) : new(Entry.Result, Tone.Error);
}
