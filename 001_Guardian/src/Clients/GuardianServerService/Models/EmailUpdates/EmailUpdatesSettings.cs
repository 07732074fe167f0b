/*
 * Models email-based update settings as a nested tree. EmailUpdatesSettings holds the SMTP client
 * send switch and the update method. Its IdentificationSettings branch holds vessel name, unique
 * id and three Credentials sets. Its AdditionalSetting branch holds update-server, SMTP,
 * attachment-export and client-state-send options. UpdateServerSettings and SmtpSettings share the
 * same SecurityType, Address and string PortNumber shape, and Credentials is reused for the email,
 * download and SMTP logins.
 */
using Guardian.Modals.EmailUpdates.ViewModel;
using Guardian.Models.Settings;

namespace Guardian.Clients.GuardianServerService.Models.EmailUpdates;

public class EmailUpdatesSettings
{
    public bool EnableSmtpClientSend
    {
        get;
        set;
    }

    public UpdateSettings UpdateMethodType
    {
        get;
        set;
    }

    public IdentificationSettings? IdentificationSettings
    {
        get;
        set;
    }

    public AdditionalSetting? AdditionalSettings
    {
        get;
        set;
    }
}

public class IdentificationSettings
{
    public string? VesselName
    {
        get;
        set;
    }

    public string? UniqueId
    {
        get;
        set;
    }

    public Credentials? EmailCredentials
    {
        get;
        set;
    }

    public Credentials? DownloadCredentials
    {
        get;
        set;
    }

    /// <summary>
    /// The flag and SmtpCredentials sit side by side; whether the credentials are used is left to
    /// the code reading this flag.
    /// </summary>
    public bool IsRequiredSmtpAuthentication { get; set; }

    public Credentials SmtpCredentials { get; set; }
}

public class AdditionalSetting
{
    public UpdateServerSettings? UpdateServerSettings
    {
        get;
        set;
    }

    public SmtpSettings? SmtpSettings
    {
        get;
        set;
    }

    public AttachmentExportSettings? AttachmentExportSettings
    {
        get;
        set;
    }

    public ClientStateSendSettings ClientStateSendSettings { get; set; }
}

public class UpdateServerSettings
{
    public SecurityType SecurityType
    {
        get;
        set;
    }

    public string? Address
    {
        get;
        set;
    }

    /// <summary>
    /// The port is a string, so numeric parsing and any range check happen wherever the value is
    /// consumed, not here.
    /// </summary>
    public string? PortNumber
    {
        get;
        set;
    }

    public bool EnableDeleteExportEmails
    {
        get;
        set;
    }

    public string? ExternalMailFolder
    {
        get;
        set;
    }
}

public class SmtpSettings
{
    public SecurityType SecurityType
    {
        get;
        set;
    }

    public string? Address
    {
        get;
        set;
    }

    public string? PortNumber
    {
        get;
        set;
    }
}

public class AttachmentExportSettings
{
    /// <summary>
    /// Both filters are optional; null means the filter was not supplied.
    /// </summary>
    public string? SubjectFilter
    {
        get;
        set;
    }

    public string? SenderFilter
    {
        get;
        set;
    }
}

public class ClientStateSendSettings
{
    /// <summary>
    /// EnableSendOnUpdated is a plain bool, so an absent value reads as false.
    /// </summary>
    public bool EnableSendOnUpdated
    {
        get;
        set;
    }

    public string? EmailSender
    {
        get;
        set;
    }

    public string? EmailCC
    {
        get;
        set;
    }
}

public class Credentials
{
    public string? Username
    {
        get;
        set;
    }

    public string? Password
    {
        get;
        set;
    }


    /// <summary>
    /// Nullable, so a stored null stays distinct from an explicit false.
    /// </summary>
    public bool? EnableIgnoreProxy
    {
        get;
        set;
    }
}
