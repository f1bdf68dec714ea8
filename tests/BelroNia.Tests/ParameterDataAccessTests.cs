/*
 * Reads the rows that DatabaseFixture seeded through each repository, and has ParameterDataAccess
 * create parameters and then rename them. The "Database" collection shares one fixture and one
 * database between its test classes, and xUnit runs them one after another. The second test
 * therefore deletes the rows it adds in a finally block, so the first test's counts of three
 * parameters and one active dataset stay true.
 */
using BelroNia.Domain.Entities;
using BelroNia.Infrastructure.Repositories;
using Microsoft.EntityFrameworkCore;

namespace BelroNia.Tests;

/// <summary>
/// The repositories and ParameterDataAccess's bulk copy on the migrated database.
/// </summary>
[Collection("Database")]
public class ParameterDataAccessTests
{
    private readonly DatabaseFixture _db;

    public ParameterDataAccessTests(DatabaseFixture db)
    {
        _db = db;
    }

    [Fact]
    public async Task Bulk_copied_rows_read_back_through_the_repositories()
    {
        await using var context = _db.NewContext();
        // Sorting by Id makes the expected order follow the order in which the rows were inserted.
        var parameters = (await new ParameterRepository(context).GetAllAsync()).OrderBy(p => p.Id).ToList();
        Assert.Equal(new[] { "AHI:3:AHI", "RecordingStartDate:4:RecordingStartDate", "SubjectGender:2:SubjectGender" },
            parameters.Select(p => $"{p.Name}:{p.Type}:{p.ParameterUniqueId}"));
        // Each row read back after the bulk copy must have its own positive Id, not a default of
        // zero.
        Assert.Equal(3, parameters.Select(p => p.Id).Distinct().Count(id => id > 0));

        var values = new ParameterValuesRepository(context);
        var date = await values.GetParameterValuesFromParameterIdAndRecordId(_db.Date.Id, _db.Records[1].Id);
        // Value keeps the date in day.month.year text, and ValueDateTime holds the parsed date.
        Assert.Equal((new DateTime(2024, 2, 20, 22, 15, 0), "20.02.2024 22:15:00"), (date.ValueDateTime!.Value, date.Value));
        Assert.Equal(12.25m, (await values.GetParameterValuesFromParameterIdAndRecordId(_db.Number.Id, _db.Records[1].Id)).ValueNumeric);
        Assert.False(await values.AnyItemWithRecordId(-1));

        var active = await new DatastoreRepository(context).GetActiveDatasets();
        Assert.Equal("Active", Assert.Single(active).Name);
        // Order() sorts the names, so the test does not depend on the order the repository
        // returns.
        Assert.Equal(new[] { "R1", "R2", "R3", "R4" }, (await new RecordRepository(context).GetRecordsByDatasetId(active[0].Id)).Select(r => r.RecordUniqueName).Order());
        Assert.NotNull(await new PresetRepository(context).GetPresetByName("default"));
    }

    [Fact]
    public async Task Creates_new_parameters_by_bulk_copy_and_renames_known_ones()
    {
        await using var context = _db.NewContext();
        using var unitOfWork = new UnitOfWork(context);
        var modified = false;
        try
        {
            // The first call adds two unique ids the seed does not contain. The callback stores
            // whether the call reported a change.
            await _db.ParameterDataAccess(unitOfWork, context).ModifyOrCreateParameters(new List<Parameter>
            {
                new() { Name = "PLMS Index", ParameterUniqueId = "PLMSIndex", Type = 3 },
                new() { Name = "ODI", ParameterUniqueId = "ODI", Type = 3 }
            }, m => modified = m);
            // A new context counts the rows in the database itself and not the entities the first
            // context tracks.
            await using (var check = _db.NewContext())
            {
                Assert.Equal(2, await check.Parameters.CountAsync(p => p.ParameterUniqueId == "PLMSIndex" || p.ParameterUniqueId == "ODI"));
            }

            // The same ParameterUniqueId with a new Name must rename the existing row rather than
            // insert a second one.
            await _db.ParameterDataAccess(unitOfWork, context).ModifyOrCreateParameters(new List<Parameter>
            {
                new() { Name = "PLMS Index REM", ParameterUniqueId = "PLMSIndex", Type = 3 }
            }, m => modified = m);

            await using var after = _db.NewContext();
            Assert.True(modified);
            // SingleAsync also proves that no duplicate PLMSIndex row was created.
            Assert.Equal("PLMS Index REM", (await after.Parameters.SingleAsync(p => p.ParameterUniqueId == "PLMSIndex")).Name);
        }
        finally
        {
            // A new context removes both rows even when an assertion failed, so other tests in the
            // collection see only the seeded parameters.
            await using var cleanup = _db.NewContext();
            cleanup.Parameters.RemoveRange(cleanup.Parameters.Where(p => p.ParameterUniqueId == "PLMSIndex" || p.ParameterUniqueId == "ODI"));
            await cleanup.SaveChangesAsync();
        }
    }
}
