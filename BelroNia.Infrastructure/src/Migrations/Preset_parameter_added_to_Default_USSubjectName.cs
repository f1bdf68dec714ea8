/*
 * Updates the seeded "default" row of the Presets table (key Id 1) so that its JSON Data list
 * begins with a SubjectNameUS entry. Down writes back the earlier list and its earlier LastUpdated
 * value. BuildTargetModel records the full model as it stands once Up has run. EF Core compares
 * against that model when it computes the next migration, so its Presets seed must stay identical
 * to the values Up writes.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace BelroNia.Infrastructure.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to Persistence.Context. The Migration
    /// attribute's id orders it among the other migrations, which EF Core sorts by that string, so
    /// the timestamp prefix fixes when it runs.
    /// </summary>
    [DbContext(typeof(Persistence.Context))]
    [Migration("20240326122938_Preset_parameter_added_to_Default_USSubjectName")]
    public class Preset_parameter_added_to_Default_USSubjectName : Migration
    {
        /// <summary>
        /// Applies the change by rewriting two columns of one existing row. No schema is altered,
        /// so only the seeded preset's content differs after Up.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Emits an UPDATE on Presets WHERE Id = 1. The values array matches the columns array
            // by position: the JSON string goes to Data and the DateTime goes to LastUpdated, so
            // reordering either array would swap them. The new list holds 18 objects,
            // SubjectNameUS followed by the 17 entries Down restores, in the same order. The line
            // breaks and indentation inside the verbatim string are stored as-is, and JSON parsers
            // ignore that whitespace between objects.
            migrationBuilder.UpdateData(
                table: "Presets",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "Data", "LastUpdated" },
                values: new object[]
                {
                    @"[{""ParameterName"":""SubjectNameUS"",""FilterType"":2,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""SubjectID"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""ODI"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""AHI"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""SubjectHeight"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""SubjectWeight"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""SubjectBMI"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""SubjectDOB"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""SubjectAge"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""SubjectGender"",""FilterType"":2,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""RecordingStartDate"",""FilterType"":4,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""RecordingTags"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""DeviceType"",""FilterType"":2,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""PLMS Index"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""Total Sleep Time (m)"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""Wake after Sleep Onset"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""StageRLatency"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""Snore Train duration (%)"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]}]",
                    new DateTime(2024, 3, 26, 12, 29, 38, 39, DateTimeKind.Local).AddTicks(7127)
                });
        }

        /// <summary>
        /// Reverses Up by writing the 17-entry list without SubjectNameUS and the previous
        /// LastUpdated. These values must match what the prior migration's model seeded; otherwise
        /// rolling back would leave the row out of step with that model.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Same positional mapping as in Up: Data first, LastUpdated second. AddTicks adds
            // sub-millisecond precision on top of the millisecond argument, and datetime2 keeps
            // 100 ns units, so the exact value is stored. DateTimeKind.Local is not persisted,
            // because datetime2 carries no offset.
            migrationBuilder.UpdateData(
                table: "Presets",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "Data", "LastUpdated" },
                values: new object[]
                {
                    @"[{""ParameterName"":""SubjectID"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""ODI"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""AHI"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""SubjectHeight"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""SubjectWeight"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""SubjectBMI"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""SubjectDOB"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""SubjectAge"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""SubjectGender"",""FilterType"":2,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""RecordingStartDate"",""FilterType"":4,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""RecordingTags"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""DeviceType"",""FilterType"":2,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""PLMS Index"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""Total Sleep Time (m)"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""Wake after Sleep Onset"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""StageRLatency"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""Snore Train duration (%)"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]}]",
                    new DateTime(2023, 1, 2, 13, 3, 59, 982, DateTimeKind.Local).AddTicks(378)
                });
        }

        /// <summary>
        /// Describes every entity, column, key, index and relationship in the model at this point.
        /// EF Core tooling uses it to check for pending changes and to diff against when the next
        /// migration is added.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // MaxIdentifierLength 128 is the SQL Server limit on object names, so longer generated
            // names for keys or indexes are shortened to fit.
            modelBuilder
                .HasAnnotation("ProductVersion", "6.0.28")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes identity columns the default way SQL Server generates values for integer keys
            // in this model.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // DataSet uses a Guid key marked ValueGeneratedOnAdd, so EF Core supplies the Guid
            // when a row is inserted rather than relying on an identity column.
            modelBuilder.Entity("BelroNia.Shared.Entities.DataSet", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("Active")
                        .HasColumnType("bit");

                    b.Property<int>("Count")
                        .HasColumnType("int");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("Failed")
                        .HasColumnType("int");

                    // At 450 characters, an nvarchar key takes at most 900 bytes (450 × 2), which
                    // keeps FolderPath within SQL Server's index key size for the unique index
                    // below.
                    b.Property<string>("FolderPath")
                        .HasColumnType("nvarchar(450)");

                    b.Property<DateTime?>("LastRun")
                        .HasColumnType("datetime2");

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(50)");

                    b.Property<bool?>("NewParameter")
                        .HasColumnType("bit");

                    b.Property<int?>("Status")
                        .HasColumnType("int");

                    b.Property<int>("Success")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    // The filter leaves NULL rows out of the unique index. Any number of DataSets
                    // may therefore lack a FolderPath, while two rows with the same non-null path
                    // are rejected.
                    b.HasIndex("FolderPath")
                        .IsUnique()
                        .HasFilter("[FolderPath] IS NOT NULL");

                    b.ToTable("DataSets");
                });

            // Parameter has an identity int key and a unique Name among rows where Name is not
            // null.
            modelBuilder.Entity("BelroNia.Shared.Entities.Parameter", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(500)");

                    b.Property<int>("Type")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasFilter("[Name] IS NOT NULL");

                    b.ToTable("Parameters");
                });

            // ParametersValue links one Parameter to one Record and holds the value as text. The
            // composite key (ParameterId, RecordId) allows a single value per pair.
            modelBuilder.Entity("BelroNia.Shared.Entities.ParametersValue", b =>
                {
                    b.Property<int>("ParameterId")
                        .HasColumnType("int");

                    b.Property<int>("RecordId")
                        .HasColumnType("int");

                    b.Property<string>("Value")
                        .HasColumnType("nvarchar(max)");

                    // Key column order matters for lookups: the key's index leads with
                    // ParameterId, so it serves searches by parameter but not searches by record
                    // alone.
                    b.HasKey("ParameterId", "RecordId");

                    // Separate index so queries that filter or join on RecordId alone do not have
                    // to scan the whole table.
                    b.HasIndex("RecordId");

                    b.HasIndex("ParameterId", "RecordId");

                    b.ToTable("ParametersValues");
                });

            // Preset stores its content as a JSON string in Data rather than in related tables.
            // Name is unique among non-null values, limited to 450 characters for the same index
            // reason as FolderPath.
            modelBuilder.Entity("BelroNia.Shared.Entities.Preset", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("Data")
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime>("LastUpdated")
                        .HasColumnType("datetime2");

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasFilter("[Name] IS NOT NULL");

                    b.ToTable("Presets");

                    // The seed is written as an anonymous object whose property names match the
                    // model's properties. This Data string and LastUpdated value must equal the
                    // ones Up writes; if they differ, the next migration would contain another
                    // UpdateData for row 1.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            Data = @"[{""ParameterName"":""SubjectNameUS"",""FilterType"":2,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""SubjectID"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""ODI"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""AHI"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""SubjectHeight"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""SubjectWeight"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""SubjectBMI"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""SubjectDOB"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""SubjectAge"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""SubjectGender"",""FilterType"":2,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""RecordingStartDate"",""FilterType"":4,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""RecordingTags"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""DeviceType"",""FilterType"":2,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""PLMS Index"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""Total Sleep Time (m)"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""Wake after Sleep Onset"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
            {""ParameterName"":""StageRLatency"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},{""ParameterName"":""Snore Train duration (%)"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]}]",
                            LastUpdated = new DateTime(2024, 3, 26, 12, 29, 38, 39, DateTimeKind.Local).AddTicks(7127),
                            Name = "default"
                        });
                });

            // Record has an identity int key and a Guid DatasetId whose type matches DataSet.Id;
            // no relationship between the two is configured here.
            modelBuilder.Entity("BelroNia.Shared.Entities.Record", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<Guid>("DatasetId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int?>("ErrorStatus")
                        .HasColumnType("int");

                    // FullPath and RecordUniqueName use varchar, unlike the nvarchar columns
                    // elsewhere, so they are non-Unicode, capped at 200 and 100 characters.
                    b.Property<string>("FullPath")
                        .HasColumnType("varchar(200)");

                    b.Property<bool?>("IsSynced")
                        .HasColumnType("bit");

                    b.Property<DateTime?>("LastUpdated")
                        .HasColumnType("datetime2");

                    b.Property<string>("RecordUniqueName")
                        .HasColumnType("varchar(100)");

                    b.HasKey("Id");

                    b.ToTable("Records");
                });

            // RecordView is mapped with ToView and no key. EF Core reads rows from the RecordView
            // view but does not create or change that view through migrations.
            modelBuilder.Entity("BelroNia.Shared.Entities.RecordView", b =>
                {
                    b.Property<string>("FullPath")
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime?>("LastUpdated")
                        .HasColumnType("datetime2");

                    b.Property<int>("ParameterId")
                        .HasColumnType("int");

                    // RecordId is a string here, while Records.Id and ParametersValues.RecordId
                    // are int, so comparisons across them need a conversion.
                    b.Property<string>("RecordId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Value")
                        .HasColumnType("nvarchar(max)");

                    b.ToView("RecordView");
                });

            // Report mirrors Preset: JSON text in Data, a LastUpdated timestamp, and a filtered
            // unique Name, plus a nullable IsActivated flag.
            modelBuilder.Entity("BelroNia.Shared.Entities.Report", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("Data")
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool?>("IsActivated")
                        .HasColumnType("bit");

                    b.Property<DateTime>("LastUpdated")
                        .HasColumnType("datetime2");

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasFilter("[Name] IS NOT NULL");

                    b.ToTable("Reports");
                });

            // SelectedParameter stores a chosen Parameter with an optional Order and an
            // IsIdentifier flag. Name is unique when not null.
            modelBuilder.Entity("BelroNia.Shared.Entities.SelectedParameter", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<bool?>("IsIdentifier")
                        .HasColumnType("bit");

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int?>("Order")
                        .HasColumnType("int");

                    b.Property<int>("ParameterId")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasFilter("[Name] IS NOT NULL");

                    // The unique index on ParameterId allows at most one SelectedParameter per
                    // Parameter, which backs the one-to-one relationship configured below.
                    b.HasIndex("ParameterId")
                        .IsUnique();

                    b.ToTable("SelectedParameters");
                });

            // Both foreign keys are required and cascade on delete. Deleting a Parameter or a
            // Record also deletes every ParametersValues row that refers to it.
            modelBuilder.Entity("BelroNia.Shared.Entities.ParametersValue", b =>
                {
                    b.HasOne("BelroNia.Shared.Entities.Parameter", "Parameter")
                        .WithMany("ParametersValues")
                        .HasForeignKey("ParameterId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("BelroNia.Shared.Entities.Record", "Record")
                        .WithMany("ParametersValues")
                        .HasForeignKey("RecordId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Parameter");

                    b.Navigation("Record");
                });

            // In a one-to-one relationship EF Core cannot infer which side holds the foreign key,
            // so the dependent type is named explicitly. SelectedParameter.ParameterId is that
            // key, and deleting the Parameter removes its SelectedParameter.
            modelBuilder.Entity("BelroNia.Shared.Entities.SelectedParameter", b =>
                {
                    b.HasOne("BelroNia.Shared.Entities.Parameter", "Parameter")
                        .WithOne("SelectedParameter")
                        .HasForeignKey("BelroNia.Shared.Entities.SelectedParameter", "ParameterId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Parameter");
                });

            // Declares the inverse navigations on Parameter: a collection of ParametersValues and
            // a single SelectedParameter, matching the relationships above.
            modelBuilder.Entity("BelroNia.Shared.Entities.Parameter", b =>
                {
                    b.Navigation("ParametersValues");

                    b.Navigation("SelectedParameter");
                });

            // Record's collection navigation is the inverse side of the required RecordId foreign
            // key on ParametersValue.
            modelBuilder.Entity("BelroNia.Shared.Entities.Record", b =>
                {
                    b.Navigation("ParametersValues");
                });
#pragma warning restore 612, 618
        }
    }
}
