/*
 * Sets up one test database for all "Database" tests and checks the server set-up code against it.
 * DatabaseFixture deletes and migrates the database, adds three parameters, two datasets, five
 * records and their values, and exposes factories for contexts and data access. DatabaseCollection
 * makes xUnit create that fixture once and share it across every class in the "Database"
 * collection. xUnit also runs tests of one collection one after another, so they see the same
 * data. DatabaseTests covers migration, connection checks and creating a SQL login with read and
 * write rights. Each test login goes into Logins so DisposeAsync drops it.
 */
using BelroNia.Application.Constants;
using BelroNia.Application.Logic;
using BelroNia.Application.Services;
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;
using BelroNia.Domain.Entities;
using BelroNia.Infrastructure.DataAccess;
using BelroNia.Infrastructure.Persistence;
using BelroNia.Infrastructure.Repositories;
using Record = BelroNia.Domain.Entities.Record;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.Internal;

namespace BelroNia.Tests;

/// <summary>
/// A fresh database (SQL Server, or its stand-in over PostgreSQL after
/// `bash stubs/SqlServer/setup-db.sh`) migrated with the project's Context, and three parameters
/// (number, date, text) with values for four records of an active dataset and one of an
/// inactive one, written by ParameterDataAccess's bulk copy.
/// </summary>
public sealed class DatabaseFixture : IAsyncLifetime
{
    public const string Server = "localhost";
    public const string Database = "BelroNiaTest";
    /// <summary>
    /// Integrated security, so the fixture and admin checks run as the current OS user.
    /// </summary>
    public static readonly string ConnectionString = $"Data Source={Server};Initial Catalog={Database};Integrated Security=True";

    /// <summary>
    /// The only setting is ConnectionStrings:productionDB. The same configuration goes to Context
    /// and ApplicationLogic.
    /// </summary>
    public readonly IConfigurationRoot Configuration = new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:productionDB"] = ConnectionString }).Build();

    public readonly HostingEnvironment Environment = new() { ContentRootPath = AppContext.BaseDirectory };

    /// <summary>
    /// A new ApplicationLogic is built on every access.
    /// </summary>
    public ApplicationLogic ApplicationLogic => new(Configuration, Environment, new PathConstants());

    /// <summary>
    /// These stay null until InitializeAsync reads the created parameters back by name.
    /// </summary>
    public Parameter Number = null!, Date = null!, Text = null!;
    public List<Record> Records = new();
    /// <summary>
    /// Every record's LastUpdated, and a date bound in the records tests.
    /// </summary>
    public static readonly DateTime Day = new(2024, 2, 1);

    /// <summary>
    /// The options carry no provider; Context receives Configuration instead.
    /// </summary>
    public Context NewContext() => new(new DbContextOptionsBuilder<Context>().Options, Configuration);

    public ParameterDataAccess ParameterDataAccess(UnitOfWork unitOfWork, Context context)
        => new(new Repository<Parameter>(context), unitOfWork, ApplicationLogic);

    public async Task InitializeAsync()
    {
        await using var context = NewContext();
        // Deleting first means each run starts from an empty database whatever an earlier run
        // left.
        await context.Database.EnsureDeletedAsync();
        // UnitOfWork runs on its own context, separate from the one used for inserts.
        using var unitOfWork = new UnitOfWork(NewContext());
        await unitOfWork.DatabaseMigrate();

        // The no-op callback ignores progress. Ids are assigned in the database, which is why the
        // parameters are read back afterwards.
        await ParameterDataAccess(unitOfWork, context).ModifyOrCreateParameters(new List<Parameter>
        {
            new() { Name = "AHI", ParameterUniqueId = "AHI", Type = 3 },
            new() { Name = "RecordingStartDate", ParameterUniqueId = "RecordingStartDate", Type = 4 },
            new() { Name = "SubjectGender", ParameterUniqueId = "SubjectGender", Type = 2 }
        }, _ => { });
        // ToDictionary throws if two parameters share a name.
        var parameters = context.Parameters.ToDictionary(p => p.Name!);
        (Number, Date, Text) = (parameters["AHI"], parameters["RecordingStartDate"], parameters["SubjectGender"]);

        var active = new DataSet("Active", "/data/active") { Id = Guid.NewGuid(), Active = true };
        var inactive = new DataSet("Inactive", "/data/inactive") { Id = Guid.NewGuid(), Active = false };
        context.DataSets.AddRange(active, inactive);
        for (int i = 1; i <= 5; i++)
        {
            // R1 to R4 go to the active dataset and R5 to the inactive one.
            Records.Add(new Record { RecordUniqueName = $"R{i}", FullPath = $"/data/R{i}", DatasetId = i < 5 ? active.Id : inactive.Id, LastUpdated = Day });
        }
        context.Records.AddRange(Records);
        // Saving first gives the records the Ids that the value rows below point at.
        await context.SaveChangesAsync();

        var values = new List<ParametersValue>();
        // The record number is 1-based, so R1 is Records[0].
        void Add(int record, Parameter parameter, string value, decimal? number = null, DateTime? date = null)
            => values.Add(new ParametersValue { ParameterId = parameter.Id, RecordId = Records[record - 1].Id, Value = value, ValueNumeric = number, ValueDateTime = date });
        // Value keeps the text form (decimal comma, dd.MM.yyyy), while ValueNumeric and
        // ValueDateTime hold the typed values.
        Add(1, Number, "5,5", 5.5m); Add(1, Date, "10.01.2024 08:00:00", date: new DateTime(2024, 1, 10, 8, 0, 0)); Add(1, Text, "M");
        Add(2, Number, "12,25", 12.25m); Add(2, Date, "20.02.2024 22:15:00", date: new DateTime(2024, 2, 20, 22, 15, 0)); Add(2, Text, "F");
        Add(3, Number, "30", 30m); Add(3, Date, "05.03.2024 21:30:00", date: new DateTime(2024, 3, 5, 21, 30, 0)); Add(3, Text, "F");
        // R4 has no date, which leaves its date cells empty in tables and exports.
        Add(4, Number, "1", 1m); Add(4, Text, "M");
        // R5 has only a number, 99, which shows up in min/max but not in tables.
        Add(5, Number, "99", 99m);
        await ParameterDataAccess(unitOfWork, context).Flush(values, "ParametersValues", 4);
    }

    /// <summary>Logins that the tests made, dropped with the database.</summary>
    public readonly List<string> Logins = new();

    public async Task DisposeAsync()
    {
        await using var context = NewContext();
        await context.Database.EnsureDeletedAsync();
        // The database is deleted first; logins live at server level, so this connection names no
        // catalog.
        await using var connection = new SqlConnection($"Data Source={Server};Integrated Security=True");
        await connection.OpenAsync();
        foreach (var login in Logins)
        {
            await using var command = new SqlCommand($"DROP LOGIN [{login}]", connection);
            await command.ExecuteNonQueryAsync();
        }
    }
}

/// <summary>
/// Every class marked [Collection("Database")] shares this one fixture instance.
/// </summary>
[CollectionDefinition("Database")]
public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
{
}

/// <summary>
/// The database set-up through DatabaseService and DatabaseConfigurationAndModification: logins
/// and databases of the server (PostgreSQL roles and databases under the stand-in).
/// </summary>
[Collection("Database")]
public class DatabaseTests
{
    private readonly DatabaseFixture _db;

    public DatabaseTests(DatabaseFixture db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns its new UnitOfWork through the out parameter. When connectionString is given, it
    /// replaces the fixture's configuration, so the service starts from that stored connection
    /// string.
    /// </summary>
    private DatabaseService Service(out UnitOfWork unitOfWork, string? connectionString = null)
    {
        unitOfWork = new UnitOfWork(_db.NewContext());
        var configuration = new DatabaseConfigurationAndModification(_db.ApplicationLogic, unitOfWork);
        var settings = connectionString is null ? _db.Configuration : new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:productionDB"] = connectionString }).Build();
        return new DatabaseService(settings, _db.Environment, configuration, unitOfWork, null!, _db.ApplicationLogic, new PathConstants());
    }

    [Fact]
    public async Task Migrates_again_with_nothing_to_do()
    {
        var service = Service(out var unitOfWork);
        var configuration = new DatabaseConfigurationAndModification(_db.ApplicationLogic, unitOfWork);

        // Migrating the already migrated database again must leave it reporting no need for
        // migration.
        await service.Migrate();

        Assert.Equal(DatabaseNeedForMigrationType.NoNeedForMigration, configuration.DoesDatabaseVersionSupportCodeBaseVersion(DatabaseFixture.ConnectionString));
        // A catalog the project never migrated reports that it needs migrating as a new database.
        Assert.Equal(DatabaseNeedForMigrationType.MigrateForNewDatabase, configuration.DoesDatabaseVersionSupportCodeBaseVersion(
            $"Data Source={DatabaseFixture.Server};Initial Catalog=postgres;Integrated Security=True"));
    }

    [Fact]
    public async Task Lists_databases_and_creates_a_user_that_reads_and_writes()
    {
        var service = Service(out _);
        var admin = new DatabaseViewModel();
        // The fixture's integrated login must report a working connection with admin, owner, read
        // and write rights.
        await service.GetConfigForDatabase(admin);
        Assert.Equal((true, "Connection Success", true, true, true, true), (admin.IsConnection, admin.ConnectionStatus, admin.IsAdmin, admin.IsOwner, admin.HasReadPermission, admin.HasWritePermission));
        Assert.Contains(DatabaseFixture.Database, admin.Databases);

        // A random 8-hex suffix keeps names unique across runs. The name is recorded before
        // creation so DisposeAsync drops it even if an assertion fails.
        var user = "belronia_test_" + Guid.NewGuid().ToString("N")[..8];
        _db.Logins.Add(user);
        // The password contains a single quote.
        admin.DatabaseUser = new DatabaseUserViewModel { User = user, Password = "S3cret'pw" };
        await service.CreateUserWithPermission(admin);
        Assert.True(admin.DatabaseUser.Success, admin.DatabaseUser.Message);

        var login = new DatabaseViewModel { ServerName = DatabaseFixture.Server, DatabaseName = DatabaseFixture.Database, UserId = user, Password = "S3cret'pw" };
        await service.Connect(login);
        // The new login can read and write but is neither admin nor owner.
        Assert.Equal((true, false, false, true, true), (login.IsConnection, login.IsAdmin, login.IsOwner, login.HasReadPermission, login.HasWritePermission));
        Assert.Contains(DatabaseFixture.Database, login.Databases);

        admin.DatabaseUser = new DatabaseUserViewModel { User = user, Password = "other" };
        // Creating the same login again must fail.
        await service.CreateUserWithPermission(admin);
        Assert.False(admin.DatabaseUser.Success);

        var wrong = new DatabaseViewModel { ServerName = DatabaseFixture.Server, DatabaseName = DatabaseFixture.Database, UserId = user, Password = "wrong" };
        await service.Connect(wrong);
        // A wrong password gives no connection, and the status text names the password.
        Assert.Equal((false, false), (wrong.IsConnection, wrong.IsAdmin));
        Assert.Contains("password", wrong.ConnectionStatus);
    }

    [Fact]
    public async Task Reads_the_stored_connection_string_of_a_SQL_login_whose_password_holds_an_equals_sign()
    {
        var admin = new DatabaseViewModel();
        await Service(out _).GetConfigForDatabase(admin);
        var user = "belronia_test_" + Guid.NewGuid().ToString("N")[..8];
        _db.Logins.Add(user);
        admin.DatabaseUser = new DatabaseUserViewModel { User = user, Password = "Sleep=2024" };
        await Service(out _).CreateUserWithPermission(admin);
        Assert.True(admin.DatabaseUser.Success, admin.DatabaseUser.Message);

        // Two stored forms are checked: the string built by CreateConnectionString, and a
        // hand-written one with Password=Sleep=2024 unquoted.
        var saved = new DatabaseViewModel { ServerName = DatabaseFixture.Server, DatabaseName = DatabaseFixture.Database, UserId = user, Password = "Sleep=2024" }.CreateConnectionString();
        foreach (var connectionString in new[] { saved, $"Data Source={DatabaseFixture.Server};Initial Catalog={DatabaseFixture.Database};Integrated Security=False;User ID={user};Password=Sleep=2024" })
        {
            var login = new DatabaseViewModel();
            await Service(out _, connectionString).GetConfigForDatabase(login);
            // Both must yield SQL authentication and the whole password "Sleep=2024", so
            // everything after the first '=' stays part of the value.
            Assert.Equal((false, "Sleep=2024", true, false, true, true), (login.IsWindowsAuthentication, login.Password, login.IsConnection, login.IsAdmin, login.HasReadPermission, login.HasWritePermission));
        }
    }
}
