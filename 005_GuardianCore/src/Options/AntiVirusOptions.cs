/*
 * Plain settings classes that bind a nested options tree. AntiVirusOptions is the root and holds
 * an update method, identification data with three separate credential sets, and extra settings
 * for the update server, SMTP, attachment export and client-state sending. The classes carry no
 * logic. Reference-typed members are set to null! only to satisfy nullable analysis, so a section
 * missing from the bound data stays null at run time.
 */
using Guardian.Core.Enums;
using Guardian.EfCore.Models.Settings;

namespace Guardian.Core.Options;

public class AntiVirusOptions
{
    public bool EnableSmtpClientSend { get; set; }
    public UpdateSettings UpdateMethodType { get; set; }
    public IdentificationSettings IdentificationSettings { get; set; } = null!;
    public AdditionalSetting AdditionalSettings { get; set; } = null!;
}

public class IdentificationSettings
{
    public string? VesselName { get; set; }
    public string? UniqueId { get; set; }
    /// <summary>
    /// Email, download and SMTP credentials are kept as separate instances; PortalLogin in
    /// CredentialOptionsExtensions prefers DownloadCredentials over the top-level login.
    /// </summary>
    public Credentials EmailCredentials { get; set; } = null!;
    public Credentials DownloadCredentials { get; set; } = null!;
    public bool IsRequiredSmtpAuthentication { get; set; }
    public Credentials SmtpCredentials { get; set; } = null!;
}

public class AdditionalSetting
{
    public UpdateServerSettings UpdateServerSettings { get; set; } = null!;
    public SmtpSettings SmtpSettings { get; set; } = null!;
    public AttachmentExportSettings AttachmentExportSettings { get; set; } = null!;
    public ClientStateSendSettings ClientStateSendSettings { get; set; } = null!;
}

public class UpdateServerSettings
{
    public SecurityType SecurityType { get; set; }
    public string Address { get; set; } = null!;
    /// <summary>
    /// Ports are kept as strings, so any parsing or range check happens where they are used.
    /// </summary>
    public string PortNumber { get; set; } = null!;
    public bool EnableDeleteExportEmails { get; set; }
    public string ExternalMailFolder { get; set; } = null!;
}

public class SmtpSettings
{
    public SecurityType SecurityType { get; set; }
    public string Address { get; set; } = null!;
    public string PortNumber { get; set; } = null!;
}

public class AttachmentExportSettings
{
    public string SubjectFilter { get; set; } = null!;
    public string SenderFilter { get; set; } = null!;
}

public class ClientStateSendSettings
{
    public bool EnableSendOnUpdated { get; set; }
    public string EmailSender { get; set; } = null!;
    public string EmailCC { get; set; } = null!;
}
