/*
 * Sums, in the database, the byte lengths of upload chunks still awaited: chunks marked needed and
 * not yet received, belonging to uploads in the "open" state.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Patch.Management.Core.Backup;
using Patch.Management.EFCore.Backup;


namespace Patch.Management.Server.Backup;

public sealed partial class BackupCatalog : IBackupCatalog
{
    private sealed partial class PendingUploadBytesQuery
    {
        internal Task<long> SumPendingBytes(BackupDbContext db)
        {
            var chunks = db.UploadChunks;
            var uploads = db.Uploads;
            // The inner join on upload_id drops chunks with no matching upload, and each length is
            // cast to long before summing so large totals cannot overflow int.
            return chunks
                .Join(uploads, c => c.upload_id, u => u.upload_id, (c, u) => new { c, u })
                .Where(x => x.u.state == "open"
                            && x.c.needed == true
                            && x.c.received_at == null)
                .SumAsync(x => (long)x.c.len, this.ct);
        }
    }
}
