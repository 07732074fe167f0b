using Microsoft.EntityFrameworkCore;
using Guardian.EfCore.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Guardian.EfCore.Migrations.ServerLogMigrations
{
    public partial class Initial : Migration
    {
    }
}
