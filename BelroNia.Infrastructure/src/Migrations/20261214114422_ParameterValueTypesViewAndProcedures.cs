using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelroNia.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class ParameterValueTypesViewAndProcedures : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Description",
                table: "Presets",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ValueDateTime",
                table: "ParametersValues",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "ValueNumeric",
                table: "ParametersValues",
                type: "decimal(9,2)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParameterUniqueId",
                table: "Parameters",
                type: "nvarchar(150)",
                nullable: true);

            // The view and the procedures that the data access calls. Each Sql call is a batch of
            // its own, as CREATE VIEW and CREATE PROCEDURE must be. Values come in as parameters;
            // only @Constraints and @Order are SQL text by their contract (built by
            // RecordDataAccess and ExportDataAccess), so they are spliced into dynamic SQL.
            migrationBuilder.Sql(@"
CREATE VIEW [dbo].[RecordView] AS
SELECT r.FullPath, pv.Value, pv.ParameterId, CAST(r.Id AS NVARCHAR(MAX)) AS RecordId, r.LastUpdated
FROM dbo.Records r
INNER JOIN dbo.ParametersValues pv ON pv.RecordId = r.Id;");

            // One row: the smallest and the largest numeric value of the parameter.
            migrationBuilder.Sql(@"
CREATE PROCEDURE [dbo].[get_min_max_values_for_parameter]
    @id INT
AS
BEGIN
    SET NOCOUNT ON;

    SELECT MIN(pv.ValueNumeric) AS [min], MAX(pv.ValueNumeric) AS [max]
    FROM dbo.ParametersValues pv
    WHERE pv.ParameterId = @id;
END");

            // The records table: one row per record of an active dataset that has a value of the
            // requested parameters, one column per parameter id ([603]) typed by Parameters.Type
            // (ValueNumeric for 3, 5, 32, 52, ValueDateTime for 4, 42, Value otherwise), filtered
            // by @Constraints, ordered by @Order and paged; then the TotalCount before paging. The
            // pivot is built on every call, so @ForceRefresh has nothing more to refresh.
            migrationBuilder.Sql(@"
CREATE PROCEDURE [dbo].[usp_GetOrRefreshPivotedParameterValues]
    @Constraints NVARCHAR(MAX),
    @ParameterIds NVARCHAR(MAX),
    @Order NVARCHAR(200),
    @Offset INT,
    @Limit INT,
    @ForceRefresh BIT = 0
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @SelectList NVARCHAR(MAX);

    SELECT @SelectList = STRING_AGG(CAST(
        'MAX(CASE WHEN pv.ParameterId = ' + CAST(s.Id AS NVARCHAR(10)) + ' THEN pv.' +
        CASE WHEN p.[Type] IN (3, 5, 32, 52) THEN 'ValueNumeric' WHEN p.[Type] IN (4, 42) THEN 'ValueDateTime' ELSE 'Value' END +
        ' END) AS [' + CAST(s.Id AS NVARCHAR(10)) + ']' AS NVARCHAR(MAX)), ', ')
    FROM (SELECT DISTINCT CAST(value AS INT) AS Id FROM STRING_SPLIT(@ParameterIds, ',') WHERE value <> '') s
    LEFT JOIN dbo.Parameters p ON p.Id = s.Id;

    DECLARE @SQL NVARCHAR(MAX) = N'
    DROP TABLE IF EXISTS #Pivot;

    SELECT pv.RecordId, r.RecordUniqueName' + ISNULL(', ' + @SelectList, '') + N'
    INTO #Pivot
    FROM dbo.ParametersValues pv
    INNER JOIN dbo.Records r ON r.Id = pv.RecordId
    INNER JOIN dbo.DataSets ds ON ds.Id = r.DatasetId
    WHERE ds.Active = 1
    AND pv.ParameterId IN (SELECT CAST(value AS INT) FROM STRING_SPLIT(@ParameterIds, '','') WHERE value <> '''')
    GROUP BY pv.RecordId, r.RecordUniqueName;

    SELECT * FROM #Pivot
    WHERE ' + @Constraints + N'
    ORDER BY ' + @Order + N'
    OFFSET @Offset ROWS FETCH NEXT @Limit ROWS ONLY;

    SELECT COUNT(*) AS TotalCount FROM #Pivot
    WHERE ' + @Constraints + N';

    DROP TABLE #Pivot;';

    EXEC sp_executesql @SQL, N'@ParameterIds NVARCHAR(MAX), @Offset INT, @Limit INT',
        @ParameterIds = @ParameterIds, @Offset = @Offset, @Limit = @Limit;
END");

            // The earlier name of the records table, kept for the grants that name it.
            migrationBuilder.Sql(@"
CREATE PROCEDURE [dbo].[get_records_with_filter_and_selected_params]
    @Constraints NVARCHAR(MAX),
    @ParameterIds NVARCHAR(MAX),
    @Order NVARCHAR(200),
    @Offset INT,
    @Limit INT
AS
BEGIN
    SET NOCOUNT ON;

    EXEC dbo.usp_GetOrRefreshPivotedParameterValues @Constraints = @Constraints, @ParameterIds = @ParameterIds,
        @Order = @Order, @Offset = @Offset, @Limit = @Limit, @ForceRefresh = 0;
END");

            // The export: fills the caller's #EAVTemp with one row per value of each record of an
            // active dataset whose values pass @Constraints. The constraints are aggregates over
            // the record's values, so they are a HAVING over the records grouped by r.Id. With
            // @ParameterIds only the values of those parameters are written.
            migrationBuilder.Sql(@"
CREATE PROCEDURE [dbo].[usp_MaterializeAndPageEAV_CustomParameters]
    @Constraints NVARCHAR(MAX),
    @ParameterIds NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @SQL NVARCHAR(MAX) = N'
    INSERT INTO #EAVTemp (RecordId, RecordUniqueName, ParameterId, ParameterName, ParameterValue, ValueNumeric, ValueDateTime)
    SELECT v.RecordId, rec.RecordUniqueName, v.ParameterId, p.Name, v.Value, v.ValueNumeric, v.ValueDateTime
    FROM dbo.ParametersValues v
    INNER JOIN dbo.Parameters p ON p.Id = v.ParameterId
    INNER JOIN dbo.Records rec ON rec.Id = v.RecordId
    WHERE (@ParameterIds IS NULL OR v.ParameterId IN (SELECT CAST(value AS INT) FROM STRING_SPLIT(@ParameterIds, '','') WHERE value <> ''''))
    AND v.RecordId IN (
        SELECT r.Id
        FROM dbo.Records r
        INNER JOIN dbo.DataSets ds ON ds.Id = r.DatasetId
        LEFT JOIN dbo.ParametersValues pv ON pv.RecordId = r.Id
        WHERE ds.Active = 1
        GROUP BY r.Id
        HAVING ' + @Constraints + N');';

    EXEC sp_executesql @SQL, N'@ParameterIds NVARCHAR(MAX)', @ParameterIds = @ParameterIds;
END");

            migrationBuilder.Sql(@"
CREATE PROCEDURE [dbo].[usp_MaterializeAndPageEAV]
    @Constraints NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;

    EXEC dbo.usp_MaterializeAndPageEAV_CustomParameters @Constraints = @Constraints, @ParameterIds = NULL;
END");

            // The next page of the export: the #EAVTemp rows of the next @Limit records after
            // @LastRecordId, ordered by RecordId.
            migrationBuilder.Sql(@"
CREATE PROCEDURE [dbo].[usp_MaterializeAndPageEAV_Paging]
    @LastRecordId INT,
    @Limit INT
AS
BEGIN
    SET NOCOUNT ON;

    SELECT t.RecordId, t.RecordUniqueName, t.ParameterName, t.ParameterValue, t.ValueNumeric, t.ValueDateTime
    FROM #EAVTemp t
    INNER JOIN (
        SELECT DISTINCT RecordId FROM #EAVTemp
        WHERE RecordId > @LastRecordId
        ORDER BY RecordId
        OFFSET 0 ROWS FETCH NEXT @Limit ROWS ONLY
    ) page ON page.RecordId = t.RecordId
    ORDER BY t.RecordId, t.ParameterId;
END");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS [dbo].[usp_MaterializeAndPageEAV_Paging]");
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS [dbo].[usp_MaterializeAndPageEAV]");
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS [dbo].[usp_MaterializeAndPageEAV_CustomParameters]");
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS [dbo].[get_records_with_filter_and_selected_params]");
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS [dbo].[usp_GetOrRefreshPivotedParameterValues]");
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS [dbo].[get_min_max_values_for_parameter]");
            migrationBuilder.Sql("DROP VIEW IF EXISTS [dbo].[RecordView]");

            migrationBuilder.DropColumn(
                name: "Description",
                table: "Presets");

            migrationBuilder.DropColumn(
                name: "ValueDateTime",
                table: "ParametersValues");

            migrationBuilder.DropColumn(
                name: "ValueNumeric",
                table: "ParametersValues");

            migrationBuilder.DropColumn(
                name: "ParameterUniqueId",
                table: "Parameters");

        }
    }
}
