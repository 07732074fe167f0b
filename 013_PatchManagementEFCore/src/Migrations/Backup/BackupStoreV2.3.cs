using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Patch.Management.EFCore.Backup;

namespace Patch.Management.EFCore.Migrations.Backup
{
	[DbContext(typeof(BackupDbContext))]
	[Migration("20261009172250_BackupStoreV2")]
	public partial class BackupStoreV2 : Migration
	{
	}
}
