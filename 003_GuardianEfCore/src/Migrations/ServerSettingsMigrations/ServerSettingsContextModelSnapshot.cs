/*
 * Describes the PostgreSQL model for the "serverSettings" schema as EF Core's migrations tooling
 * last recorded it for ServerSettingsContext. BuildModel first sets schema-wide defaults, then
 * declares five entities with their columns and keys, and only then adds the relationships that
 * tie ClientActions and ClientSettings to SettingsClient. When a new migration is added, the
 * tooling compares this model with the current one and emits only the differences. It therefore
 * has to match the latest migration, or the next migration will add or drop the wrong columns.
 */
#pragma warning disable 219, 612, 618
#nullable disable

using System;
using Guardian.EfCore.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable enable

namespace Guardian.EfCore.Migrations.ServerSettingsMigrations
{
    /// <summary>
    /// The attribute binds the snapshot to ServerSettingsContext, so migration commands for that
    /// context find this model and not one for another context.
    /// </summary>
    [DbContext(typeof(ServerSettingsContext))]
    internal class ServerSettingsContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Entities are named by string, not by CLR type, so the model stays readable even if the
        /// entity classes are later renamed or changed.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 618
            // The identifier limit of 63 is PostgreSQL's maximum name length; longer generated
            // names for keys and indexes are shortened to fit it.
            modelBuilder.HasDefaultSchema("serverSettings").HasAnnotation("ProductVersion", "10.0.7").HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Makes identity-by-default the convention for key columns, so the database numbers
            // new rows but an insert may still supply an explicit Id.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);
#pragma warning restore 618

            // ClientActions holds many rows per client, each with an integer Action code and a
            // Triggered flag.
            modelBuilder.Entity("Guardian.EfCore.Models.Settings.ClientActions", b =>
                {
                    // ValueGeneratedOnAdd on a long key means EF leaves Id out of the INSERT and
                    // reads the database-assigned value back.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<int>("Action")
                        .HasColumnType("integer");

                    b.Property<long>("ClientId")
                        .HasColumnType("bigint");

                    b.Property<bool>("Triggered")
                        .HasColumnType("boolean");

                    b.HasKey("Id");

                    // The index on ClientId is not unique, so one client can own any number of
                    // action rows.
                    b.HasIndex("ClientId");

                    b.ToTable("ClientActions", "serverSettings");
                });

            // ClientSettings stores per-client intervals and filters; the string columns are text
            // with no IsRequired, so they accept null.
            modelBuilder.Entity("Guardian.EfCore.Models.Settings.ClientSettings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // ClientId is the foreign key to Clients and is configured as a one-to-one
                    // link further down.
                    b.Property<long>("ClientId")
                        .HasColumnType("bigint");

                    // These int columns have no database default, so a new row gets whatever the
                    // entity holds, 0 unless it is set.
                    b.Property<int>("ClientLogcollectorDataAge")
                        .HasColumnType("integer");

                    b.Property<string>("EsetLogsFilter")
                        .HasColumnType("text");

                    b.Property<string>("LogEventIds")
                        .HasColumnType("text");

                    b.Property<string>("LogFilterRules")
                        .HasColumnType("text");

                    b.Property<int>("SaveEsetLogsIntervalSeconds")
                        .HasColumnType("integer");

                    b.Property<int>("SendClientInfoToServerIntervalSeconds")
                        .HasColumnType("integer");

                    b.Property<int>("SendEsetLogsToServerIntervalSeconds")
                        .HasColumnType("integer");

                    b.Property<int>("SyncClientApplicationLogs")
                        .HasColumnType("integer");

                    b.Property<int>("SyncClientEsetLicensesIntervalSeconds")
                        .HasColumnType("integer");

                    b.Property<int>("SyncClientEsetPolicies")
                        .HasColumnType("integer");

                    b.Property<int>("SyncClientEsetUpdatesIntervalSeconds")
                        .HasColumnType("integer");

                    b.Property<int>("SyncClientEsetXml")
                        .HasColumnType("integer");

                    b.Property<int>("SyncClientLogcollectorDataSeconds")
                        .HasColumnType("integer");

                    b.Property<int>("SyncClientLogcollectorRequestSeconds")
                        .HasColumnType("integer");

                    b.Property<int>("SyncClientSettingsIntervalSeconds")
                        .HasColumnType("integer");

                    b.Property<int>("UpdateSetting")
                        .HasColumnType("integer");

                    b.HasKey("Id");

                    // The unique index is what limits each client to at most one settings row; a
                    // second insert with the same ClientId fails in the database.
                    b.HasIndex("ClientId")
                        .IsUnique();

                    b.ToTable("ClientSettings", "serverSettings");
                });

            // ServerActions mirrors ClientActions but has no ClientId, so its rows apply
            // server-wide and are not deleted along with any client.
            modelBuilder.Entity("Guardian.EfCore.Models.Settings.ServerActions", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<int>("Action")
                        .HasColumnType("integer");

                    b.Property<bool>("Triggered")
                        .HasColumnType("boolean");

                    b.HasKey("Id");

                    b.ToTable("ServerActions", "serverSettings");
                });

            // ServerSettings has no foreign keys, and most of its columns carry database defaults
            // so a row can be inserted with only the values that differ.
            modelBuilder.Entity("Guardian.EfCore.Models.Settings.ServerSettings", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // With ValueGeneratedOnAdd plus HasDefaultValue, EF leaves the column out of
                    // the INSERT when the property holds its CLR default (null for int?) and reads
                    // back the database value, here 86400.
                    b.Property<int?>("CheckWeeklyUpdatesByApi")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(86400);

                    b.Property<int?>("CheckWeeklyUpdatesByDatabase")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(14400);

                    // Strings follow the same rule: a null DailyMirrorVersion on insert is stored
                    // as "v10".
                    b.Property<string>("DailyMirrorVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("text")
                        .HasDefaultValue("v10");

                    b.Property<int?>("DownloadEsetPoliciesSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(900);

                    b.Property<int?>("DownloadEsetUpdatesSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(86400);

                    b.Property<int?>("DownloadLicenseIntervalSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(86400);

                    // The filter and rule columns here have no default, so null on insert stays
                    // null.
                    b.Property<string>("EsetLogsFilter")
                        .HasColumnType("text");

                    b.Property<int?>("EsetXmlSettingsSyncIntervalSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(86400);

                    // A nullable bool with default false means inserting null gives false; reads
                    // after that return false, not null.
                    b.Property<bool?>("HasNewMessages")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("boolean")
                        .HasDefaultValue(false);

                    b.Property<string>("LogEventIds")
                        .HasColumnType("text");

                    b.Property<string>("LogFilterRules")
                        .HasColumnType("text");

                    b.Property<int?>("NetworkScanIntervalSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(1800);

                    b.Property<int?>("SendClientInfoToApiIntervalSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(86400);

                    b.Property<int?>("SendEsetConfigurationSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(1800);

                    // In these *Seconds columns, 86400 is one day and 604800 is seven days; 600 is
                    // ten minutes.
                    b.Property<int?>("SendLogCollectorToApiIntervalSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(604800);

                    b.Property<int?>("SendLogDataToApiIntervalSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(600);

                    b.Property<int?>("SettingsGetIntervalSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(720);

                    b.Property<int?>("SettingsSyncIntervalSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(86400);

                    // UpdateSetting is a non-nullable int, so its CLR default is 0: an entity with
                    // UpdateSetting = 0 is omitted on insert and stored as 2, and 0 cannot be
                    // inserted this way.
                    b.Property<int>("UpdateSetting")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(2);

                    b.HasKey("Id");

                    b.ToTable("ServerSettings", "serverSettings");
                });

            // SettingsClient maps to the table named "Clients", not a table named after the
            // entity.
            modelBuilder.Entity("Guardian.EfCore.Models.Settings.SettingsClient", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("Hostname")
                        .HasColumnType("text");

                    // timestamp with time zone stores an absolute instant; it is the only date
                    // column in this schema.
                    b.Property<DateTime>("LastSyncDate")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("NodeId")
                        .HasColumnType("text");

                    b.HasKey("Id");

                    b.ToTable("Clients", "serverSettings");
                });

            // Relationships are declared after every entity's columns and keys, each in a second
            // Entity block for the dependent type.
            modelBuilder.Entity("Guardian.EfCore.Models.Settings.ClientActions", b =>
                {
                    // Cascade delete plus IsRequired means every action row must reference an
                    // existing client, and deleting a client deletes all its actions.
                    b.HasOne("Guardian.EfCore.Models.Settings.SettingsClient", "Client")
                        .WithMany("ClientActions")
                        .HasForeignKey("ClientId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Client");
                });

            modelBuilder.Entity("Guardian.EfCore.Models.Settings.ClientSettings", b =>
                {
                    // For a one-to-one link, the dependent must be named in HasForeignKey; here
                    // ClientSettings holds ClientId, so a client's settings row is removed when
                    // the client is deleted.
                    b.HasOne("Guardian.EfCore.Models.Settings.SettingsClient", "Client")
                        .WithOne("ClientSettings")
                        .HasForeignKey("Guardian.EfCore.Models.Settings.ClientSettings", "ClientId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Client");
                });

            // These navigations give SettingsClient a collection of actions and a single settings
            // reference, the inverse sides of the two relationships above.
            modelBuilder.Entity("Guardian.EfCore.Models.Settings.SettingsClient", b =>
                {
                    b.Navigation("ClientActions");

                    b.Navigation("ClientSettings");
                });
#pragma warning restore 612, 618
        }
    }
}
