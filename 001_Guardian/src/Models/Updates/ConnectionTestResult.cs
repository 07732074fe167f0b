/*
 * Immutable result of a connection test; the license type stays null unless it is given.
 */
using Guardian.Clients.GuardianServerService.Models.Tools;

namespace Guardian.Models.Updates;

public sealed record ConnectionTestResult(
    bool Succeeded,
    string Message,
    string Details,
    LicenseTypeEnum? LicenseType = null);
