/*
 * Defines the data shapes for GUI status: protection with per-item statuses, engine, activation,
 * license, components, modules, and computer and detection counts, grouped into endpoint, database
 * and detection state objects. GuiStatus supplies the ok, warn and err strings and reduces a set
 * of them to the most severe one. List and dictionary properties start as empty collections, so
 * readers can enumerate them without a null check unless a caller assigns null.
 */
using System;
using System.Collections.Generic;

namespace Guardian.Server.Service.Models.Gui;

public class GuiProtection
{
    public string Status { get; set; }

    public string Description { get; set; }

    public List<GuiProtectionStatus> Statuses { get; set; } = new List<GuiProtectionStatus>();
}

public class GuiProtectionStatus
{
    public string Id { get; set; }

    public string Status { get; set; }

    public string Description { get; set; }
}

public class GuiEngine
{
    public string Installed { get; set; }

    public string InstalledDate { get; set; }

    public string Latest { get; set; }

    public int? AgeDays { get; set; }
}

public class GuiActivation
{
    public bool? Activated { get; set; }

    public string Text { get; set; }
}

public class GuiLicense
{
    public string Tier { get; set; }

    public string ValidUntil { get; set; }
}

public class GuiComponent
{
    public string Name { get; set; }

    public bool Installed { get; set; }

    public bool Running { get; set; }

    public string Version { get; set; }
}

public class GuiModule
{
    public string Name { get; set; }

    public string Version { get; set; }

    public string Date { get; set; }
}

public class GuiComputerCounts
{
    public int Total { get; set; }

    public int Protected { get; set; }
}

public class GuiDetectionCounts
{
    public int Total { get; set; }

    public int Threats { get; set; }

    public int Web { get; set; }

    public int Device { get; set; }

    public int Other { get; set; }

    public int Unacknowledged { get; set; }
}

public static class GuiStatus
{
    public const string Ok = "ok";
    public const string Warn = "warn";
    public const string Err = "err";

    /// <summary>
    /// Returns the most severe status, ranking err above warn above ok. Matching is exact and
    /// case-sensitive, so strings other than the three constants are ignored, and an empty argument
    /// list yields ok. For example, Worst("ok", "warn", "ok") gives warn, and Worst("warn", "err")
    /// gives err.
    /// </summary>
    public static string Worst(params string[] statuses)
    {
        var result = Ok;
        foreach (var s in statuses)
        {
            // Nothing outranks err, so the loop stops at the first one.
            if (s == Err)
            {
                return Err;
            }
            // Warn is only remembered, so a later err still wins.
            if (s == Warn)
            {
                result = Warn;
            }
        }

        return result;
    }
}

public sealed class GuiEndpointState
{
    public GuiProtection Protection { get; set; }
    public GuiEngine Engine { get; set; }
    public GuiActivation Activation { get; set; }
    public GuiLicense License { get; set; }

    public string UpdateMethod { get; set; }
    public bool UpdateMethodFromPortal { get; set; }
    public bool ProtectionInstalled { get; set; }
    public bool? EngineUpToDate { get; set; }

    public bool RmmEnabled { get; set; }
    public bool LicenseFileMissing { get; set; }

    public List<GuiComponent> Components { get; set; } = new List<GuiComponent>();
    public List<GuiModule> Modules { get; set; } = new List<GuiModule>();
}

public sealed class GuiDatabaseState
{
    public GuiComputerCounts Computers { get; set; }
    public int UnknownDevices { get; set; }

    public DateTime? LastUpdateUtc { get; set; }
    public DateTime? NextUpdateUtc { get; set; }
}

public sealed class GuiDetectionState
{
    public GuiDetectionCounts Detections30d { get; set; }

    /// <summary>
    /// Starts as an empty dictionary, and the read-only interface keeps readers from adding entries
    /// through this property.
    /// </summary>
    public IReadOnlyDictionary<string, Guardian.EfCore.Models.Eset.DetectionLogCounts> DetectionsByHost { get; set; }
        = new Dictionary<string, Guardian.EfCore.Models.Eset.DetectionLogCounts>();
}
