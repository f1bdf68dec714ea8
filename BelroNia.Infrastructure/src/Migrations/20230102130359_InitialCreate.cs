/*
 * Up builds the first SQL Server schema: seven tables, a seeded preset row and their indexes. Down
 * removes all of it again. The tables without foreign keys come first. SelectedParameters and
 * ParametersValues come after Parameters and Records, because their foreign keys need those tables
 * to exist already. ParametersValues holds the data as one value per parameter and record, and
 * deleting either side cascades to it. Down drops the referencing tables before the tables they
 * point at.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelroNia.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The key is a Guid with no identity annotation, so the application supplies each Id.
            // FolderPath is nvarchar(450), which is 900 bytes and fits SQL Server's index key size
            // for the unique index created further down.
            migrationBuilder.CreateTable(
                name: "DataSets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FolderPath = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Name = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    Active = table.Column<bool>(type: "bit", nullable: false),
                    Count = table.Column<int>(type: "int", nullable: false),
                    LastRun = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: true),
                    ErrorMessage = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    NewParameter = table.Column<bool>(type: "bit", nullable: true),
                    Success = table.Column<int>(type: "int", nullable: false),
                    Failed = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSets", x => x.Id);
                });

            // Identity "1, 1" means the server numbers new rows from a seed of 1 in steps of 1, so
            // inserts leave Id out. Name may be null, but non-null names are unique through
            // IX_Parameters_Name.
            migrationBuilder.CreateTable(
                name: "Parameters",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(500)", nullable: true),
                    Type = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Parameters", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Presets",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Data = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LastUpdated = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Presets", x => x.Id);
                });

            // RecordUniqueName and FullPath are varchar, not nvarchar like the other tables'
            // strings, so they only store characters of the column collation's code page.
            // DatasetId must be set but has no foreign key here, so the database neither checks it
            // against DataSets nor cascades deletes from there.
            migrationBuilder.CreateTable(
                name: "Records",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordUniqueName = table.Column<string>(type: "varchar(100)", nullable: true),
                    DatasetId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FullPath = table.Column<string>(type: "varchar(200)", nullable: true),
                    LastUpdated = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsSynced = table.Column<bool>(type: "bit", nullable: true),
                    ErrorStatus = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Records", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Reports",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Data = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsActivated = table.Column<bool>(type: "bit", nullable: true),
                    LastUpdated = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Reports", x => x.Id);
                });

            // Created after Parameters, which its foreign key references.
            migrationBuilder.CreateTable(
                name: "SelectedParameters",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Order = table.Column<int>(type: "int", nullable: true),
                    IsIdentifier = table.Column<bool>(type: "bit", nullable: true),
                    ParameterId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SelectedParameters", x => x.Id);
                    // Deleting a Parameters row also deletes its selection. With the unique index
                    // on ParameterId, a parameter has at most one SelectedParameters row.
                    table.ForeignKey(
                        name: "FK_SelectedParameters_Parameters_ParameterId",
                        column: x => x.ParameterId,
                        principalTable: "Parameters",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created last because it references both Parameters and Records, so both must already
            // exist.
            migrationBuilder.CreateTable(
                name: "ParametersValues",
                columns: table => new
                {
                    ParameterId = table.Column<int>(type: "int", nullable: false),
                    RecordId = table.Column<int>(type: "int", nullable: false),
                    Value = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // The composite key allows one Value per parameter and record. For example,
                    // parameter 5 on record 12 can have a single row, and a second insert for that
                    // pair fails with a key violation.
                    table.PrimaryKey("PK_ParametersValues", x => new { x.ParameterId, x.RecordId });
                    // Deleting a parameter removes its values on every record.
                    table.ForeignKey(
                        name: "FK_ParametersValues_Parameters_ParameterId",
                        column: x => x.ParameterId,
                        principalTable: "Parameters",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a record removes all of its parameter values, so both delete
                    // cascades lead into this table.
                    table.ForeignKey(
                        name: "FK_ParametersValues_Records_RecordId",
                        column: x => x.RecordId,
                        principalTable: "Records",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds the preset named "default" with Id 1. Its Data is a JSON array of entries,
            // each with a ParameterName, a FilterType, IsIdentifier false and an empty
            // FilterModels list. The newlines and spaces inside the literal are stored as part of
            // the string. LastUpdated is a fixed literal, so every database gets the same value
            // and not the time the migration ran. The row goes in before IX_Presets_Name exists,
            // and as the only row it cannot break that uniqueness.
            migrationBuilder.InsertData(
                table: "Presets",
                columns: new[] { "Id", "Data", "LastUpdated", "Name" },
                values: new object[] { 1, "[{\"ParameterName\":\"SubjectID\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"ODI\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\n            {\"ParameterName\":\"AHI\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectHeight\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},\n            {\"ParameterName\":\"SubjectWeight\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectBMI\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectDOB\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},\n            {\"ParameterName\":\"SubjectAge\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectGender\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"RecordingStartDate\",\"FilterType\":4,\"IsIdentifier\":false,\"FilterModels\":[]},\n            {\"ParameterName\":\"RecordingTags\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"DeviceType\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"PLMS Index\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\n            {\"ParameterName\":\"Total Sleep Time (m)\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"Wake after Sleep Onset\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\n            {\"ParameterName\":\"StageRLatency\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"Snore Train duration (%)\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]}]", new DateTime(2023, 1, 2, 13, 3, 59, 982, DateTimeKind.Local).AddTicks(378), "default" });

            // The filter makes the index unique only among non-null values. Any number of datasets
            // may have a null FolderPath, but a second dataset with an existing path is rejected.
            // The Name indexes below work the same way.
            migrationBuilder.CreateIndex(
                name: "IX_DataSets_FolderPath",
                table: "DataSets",
                column: "FolderPath",
                unique: true,
                filter: "[FolderPath] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_Parameters_Name",
                table: "Parameters",
                column: "Name",
                unique: true,
                filter: "[Name] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_ParametersValues_ParameterId_RecordId",
                table: "ParametersValues",
                columns: new[] { "ParameterId", "RecordId" });

            // The primary key starts with ParameterId, so finding a record's values by RecordId
            // alone, as the cascade from Records does, is served by this index.
            migrationBuilder.CreateIndex(
                name: "IX_ParametersValues_RecordId",
                table: "ParametersValues",
                column: "RecordId");

            migrationBuilder.CreateIndex(
                name: "IX_Presets_Name",
                table: "Presets",
                column: "Name",
                unique: true,
                filter: "[Name] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_Reports_Name",
                table: "Reports",
                column: "Name",
                unique: true,
                filter: "[Name] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_SelectedParameters_Name",
                table: "SelectedParameters",
                column: "Name",
                unique: true,
                filter: "[Name] IS NOT NULL");

            // ParameterId is non-null, so this index has no filter and every row counts. Each
            // parameter can be selected at most once.
            migrationBuilder.CreateIndex(
                name: "IX_SelectedParameters_ParameterId",
                table: "SelectedParameters",
                column: "ParameterId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // DataSets, Presets and Reports are referenced by no foreign key, so where they are
            // dropped in the order does not matter. Their indexes and the seeded preset go with
            // the tables.
            migrationBuilder.DropTable(
                name: "DataSets");

            // Dropped before Records and Parameters because SQL Server refuses to drop a table
            // that a foreign key still references.
            migrationBuilder.DropTable(
                name: "ParametersValues");

            migrationBuilder.DropTable(
                name: "Presets");

            migrationBuilder.DropTable(
                name: "Reports");

            // SelectedParameters references Parameters, so it must go before Parameters.
            migrationBuilder.DropTable(
                name: "SelectedParameters");

            // By now no foreign key points at Records or Parameters, so both can be dropped.
            migrationBuilder.DropTable(
                name: "Records");

            migrationBuilder.DropTable(
                name: "Parameters");
        }
    }
}
