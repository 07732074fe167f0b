/*
 * Holds the schema that the ClientSettings migrations currently describe: two tables,
 * ClientActions and ClientSettings, each keyed by a generated nullable long Id. When a new
 * migration is added, Entity Framework Core's migration tooling builds this model and compares it
 * with the live ClientSettingsContext model to work out the schema changes. This snapshot must
 * stay in step with the latest migration.
 */
#nullable disable
using Guardian.EfCore.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Guardian.EfCore.Migrations.ClientSettingsMigrations
{
    /// <summary>
    /// The attribute ties this snapshot to ClientSettingsContext, which is how the migration
    /// tooling picks the right snapshot when several contexts exist.
    /// </summary>
    [DbContext(typeof(ClientSettingsContext))]
    internal class ClientSettingsContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "3.1.32");

            // Entities are named by string rather than by CLR type, so the snapshot still builds
            // if the model classes are renamed or moved.
            modelBuilder.Entity("Guardian.EfCore.Models.Settings.ClientActions", b =>
                {
                    // A null Id on insert lets the database assign the key; a non-null Id is sent
                    // as given.
                    b.Property<long?>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Action")
                        .HasColumnType("INTEGER");

                    // The boolean is stored in an INTEGER column.
                    b.Property<bool>("Triggered")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("ClientActions");
                });

            modelBuilder.Entity("Guardian.EfCore.Models.Settings.ClientSettings", b =>
                {
                    b.Property<long?>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // When an inserted row holds the CLR default 0 here, EF Core leaves the column
                    // out of the INSERT and the database default 30 is used instead. An explicit 0
                    // therefore cannot be stored on insert; the same holds for every defaulted
                    // column below.
                    b.Property<int>("ClientLogcollectorDataAge")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(30);

                    b.Property<string>("EsetLogsFilter")
                        .HasColumnType("TEXT");

                    b.Property<string>("LogEventIds")
                        .HasColumnType("TEXT");

                    b.Property<string>("LogFilterRules")
                        .HasColumnType("TEXT");

                    b.Property<int>("SaveEsetLogsIntervalSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(60);

                    b.Property<int>("SendClientInfoToServerIntervalSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(60);

                    b.Property<int>("SendEsetLogsToServerIntervalSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(60);

                    b.Property<int>("SyncClientApplicationLogs")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(120);

                    b.Property<int>("SyncClientEsetLicensesIntervalSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(300);

                    b.Property<int>("SyncClientEsetPolicies")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(300);

                    b.Property<int>("SyncClientEsetUpdatesIntervalSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(300);

                    b.Property<int>("SyncClientEsetXml")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(300);

                    // A default of 604800 seconds is seven days, far longer than the 60–300 second
                    // defaults of the other interval columns.
                    b.Property<int>("SyncClientLogcollectorDataSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(604800);

                    b.Property<int>("SyncClientLogcollectorRequestSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(300);

                    b.Property<int>("SyncClientSettingsIntervalSeconds")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(60);

                    b.Property<int>("UpdateSetting")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(2);

                    // Both tables share this key shape; a change to either Id would appear as a
                    // schema difference in the next migration.
                    b.HasKey("Id");

                    b.ToTable("ClientSettings");
                });
#pragma warning restore 612, 618
        }
    }
}
