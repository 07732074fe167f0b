using Patch.Management.Server.Database;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>Signalled once the WU schema is migrated; the WU routes and jobs wait for it.</summary>
public sealed class WuDbReadyState : DbReadyState;
