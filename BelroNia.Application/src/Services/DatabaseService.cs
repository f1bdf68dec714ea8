/*
 * Manages the application's SQL Server connection: it reads the "productionDB" connection string,
 * splits it into fields on a DatabaseViewModel, and probes the server for sysadmin and role
 * membership. It also creates logins and users with a fixed set of grants and rewrites the stored
 * connection string. Most T-SQL runs through GetDataFromCustomQuery, which receives the view model
 * with the statements. GetConfigForDatabase parses first, then checks admin rights, then the
 * connection, then read and write roles, then lists databases. ModifyConnectionString writes
 * appsettings.json, then disposes record logic, reloads configuration and re-initializes record
 * logic, in that order. Names and literals are escaped by doubling their closing delimiter before
 * they are concatenated into SQL.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using BelroNia.Application.Constants;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Logic;
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;
using Serilog;
using System.Data;

namespace BelroNia.Application.Services
{using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Hosting;
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;

    public class DatabaseService : IDatabaseService
    {
        private IConfiguration _configuration { get; set; }
        private IDatabaseConfigurationAndModification _databaseConfigurationAndModification { get; set; }
        private IUnitOfWork _unitOfWork { get; set; }
        private readonly IPathConstants _pathConstants;
        private readonly string _rootPath;
        private readonly string _appDataRoamingPath;
        private IConfigurationRoot _configRoot { get; set; }

        private IRecordLogic _recordLogic;

        private IApplicationLogic _applicationLogic { get; set; }

        /// <summary>
        /// These key names are matched by ParseSingleField as case-insensitive substrings of each
        /// ';'-separated segment of the connection string.
        /// </summary>
        private readonly string _DataSource = "Data Source";
        private readonly string _InitialCatalog = "Initial Catalog";
        private readonly string _UserId = "User Id";
        private readonly string _Password = "Password";
        private readonly string _IntegratedSecurity = "Integrated Security";

        public DatabaseService(IConfiguration configuration, IHostEnvironment env, IDatabaseConfigurationAndModification databaseConfigurationAndModification, IUnitOfWork unitOfWork, IRecordLogic recordLogic, IApplicationLogic applicationLogic, IPathConstants pathConstants)
        {
            // ContentRootPath is stored in _rootPath, and _appDataRoamingPath is never assigned
            // here.
            _rootPath = env.ContentRootPath;
            _configuration = configuration;
            _databaseConfigurationAndModification = databaseConfigurationAndModification;
            _unitOfWork = unitOfWork;
            _recordLogic = recordLogic;
            // The cast throws InvalidCastException unless the injected configuration is itself a
            // root; ModifyConnectionString needs the root to call Reload.
            _configRoot = (IConfigurationRoot)configuration;
            _applicationLogic = applicationLogic;
            _pathConstants = pathConstants;
        }
        /// <summary>
        /// Fills the view model from the stored connection string and probes the server. It throws
        /// DbUpdateException when the admin probe has marked the connection as failed.
        /// </summary>
        public async Task GetConfigForDatabase(DatabaseViewModel databaseViewModel)
        {
            // This returns before parsing, because parsing a null string in
            // ParseConnectionStringToDatabaseViewModel would throw.
            if (CheckIfConnectionStringIsNew())
            {
                databaseViewModel.ConnectionStatus = "Check Connection string";
                return;
            }
            Log.Information("GetConfigForDatabase, Production");
            string connectionString = _configuration.GetConnectionString("productionDB");

            ParseConnectionStringToDatabaseViewModel(connectionString, databaseViewModel);



            // AdminPrivileges sets IsConnection only in its catch, and only to false. So the check
            // below catches a failed probe, and otherwise IsConnection keeps the value it already
            // had.
            await AdminPrivileges(databaseViewModel);

            if (databaseViewModel.IsConnection == false)
            {
                throw new DbUpdateException("Failed to Connect to Database");
            }

            await UserWriteReadPermission(databaseViewModel);

            _databaseConfigurationAndModification.GetDatabases(databaseViewModel);

        }

        /// <summary>
        /// Unlike GetConfigForDatabase, this never throws on a failed connection. AdminPrivileges
        /// and UserWriteReadPermission catch their errors and leave the flags false.
        /// </summary>
        public async Task Connect(DatabaseViewModel viewModel)
        {
            viewModel.CommandText = "SELECT name FROM master.sys.databases";


            _databaseConfigurationAndModification.GetDatabases(viewModel);
            await AdminPrivileges(viewModel);

            await UserWriteReadPermission(viewModel);


        }


        /// <summary>
        /// Builds one batch of statements for either a Windows or a SQL login and runs them in
        /// order. Any exception is reported through DatabaseUser.Success and Message instead of
        /// being thrown.
        /// </summary>
        public async Task CreateUserWithPermission(DatabaseViewModel dbViewModel)
        {
            try
            {
                var userViewModel = dbViewModel.DatabaseUser;
                var queries = new List<string>();
                if (userViewModel.IsWindowsAuthentication)
                {
                    // The bracketed form doubles ']', so a user "a]b" becomes [a]]b]. The literal
                    // form on the next line doubles "'" for the quoted sp_addrolemember arguments.
                    var parsedUser = EscapeIdentifier(userViewModel.ParsedUser);
                    var parsedUserLiteral = EscapeLiteral(userViewModel.ParsedUser);
                    // Domain "CORP" and user "ann" give [CORP\ann]. Each part is escaped
                    // separately, and the backslash stays between them.
                    var usernameWithDomain = $"[{EscapeIdentifier(userViewModel.Domain)}\\{parsedUser}]";
                    // CREATE LOGIN is a server-level statement, so it runs in master. The batch
                    // then switches to the target database before CREATE USER and the grants,
                    // which need the database context.
                    queries.Add("USE [master];");
                    queries.Add("CREATE LOGIN " + usernameWithDomain + " FROM WINDOWS;");
                    queries.Add("USE [" + EscapeIdentifier(dbViewModel.DatabaseName) + "];");
                    queries.Add($"CREATE USER [{parsedUser}] FOR LOGIN {usernameWithDomain};");
                    queries.Add("GRANT SELECT, INSERT, UPDATE, DELETE ON SCHEMA::dbo TO [" + parsedUser + "];");
                    queries.Add("EXEC sp_addrolemember 'db_datareader', '" + parsedUserLiteral + "';");
                    queries.Add("EXEC sp_addrolemember 'db_datawriter','" + parsedUserLiteral + "';");
                    queries.Add("GRANT EXECUTE ON OBJECT::[dbo].[get_records_with_filter_and_selected_params] TO [" + parsedUser + "];");
                    queries.Add("GRANT EXECUTE ON OBJECT::[dbo].[get_min_max_values_for_parameter] TO [" + parsedUser + "];");
                }

                else
                {
                    var user = EscapeIdentifier(userViewModel.User);
                    queries.Add("USE [master]");
                    queries.Add($"CREATE LOGIN [{user}] WITH PASSWORD = '{EscapeLiteral(userViewModel.Password)}';");
                    queries.Add("USE [" + EscapeIdentifier(dbViewModel.DatabaseName) + "];");
                    queries.Add($"CREATE USER [{user}] FOR LOGIN [{user}];");
                    queries.Add("GRANT SELECT, INSERT, UPDATE, DELETE ON SCHEMA::dbo TO [" + user + "];");
                    queries.Add("EXEC sp_addrolemember 'db_datareader', '" + EscapeLiteral(userViewModel.User) + "';");
                    queries.Add("EXEC sp_addrolemember 'db_datawriter','" + EscapeLiteral(userViewModel.User) + "';");
                    queries.Add("GRANT EXECUTE ON OBJECT::[dbo].[get_records_with_filter_and_selected_params] TO [" + user + "];");
                    queries.Add("GRANT EXECUTE ON OBJECT::[dbo].[get_min_max_values_for_parameter] TO [" + user + "];");
                }
                // The password is already written into the CREATE LOGIN text. Clearing it here
                // means the view model does not keep it, whether the batch succeeds or fails.
                dbViewModel.DatabaseUser.Password = "";
                await _databaseConfigurationAndModification.GetDataFromCustomQuery(dbViewModel, queries.ToArray());
                dbViewModel.DatabaseUser.Success = true;


            }
            catch (Exception ex)
            {
                dbViewModel.DatabaseUser.Success = false;
                dbViewModel.DatabaseUser.Message = ex.Message;
            }

        }

        /// <summary>
        /// Returns true when the setting is missing or equals the exact text
        /// {{ConnectionStringProduction}}. Any other value counts as configured.
        /// </summary>
        public bool CheckIfConnectionStringIsNew()
        {
            Log.Information("GetConfigForDatabase, Production");
            string connectionString = _configuration.GetConnectionString("productionDB");
            if (connectionString == null || connectionString == "{{ConnectionStringProduction}}")
            {
                return true;
            }
            return false;
        }

        public async Task AdminPrivileges(DatabaseViewModel viewModel)
        {
            try
            {
                // The database name sits in a double-quoted identifier, so '"' is doubled: my"db
                // becomes "my""db".
                string isAdminQuery = "USE \"" + EscapeQuotedIdentifier(viewModel.DatabaseName) + "\";SELECT IS_SRVROLEMEMBER('sysadmin', SUSER_SNAME())";

                var result = await _databaseConfigurationAndModification.GetDataFromCustomQuery(viewModel, new string[] { isAdminQuery });

                if (result == null || result.Count == 0)
                {
                    viewModel.IsAdmin = false;
                    return;
                }

                // IS_SRVROLEMEMBER yields 1, 0 or NULL. Only a first value equal to the string "1"
                // sets IsAdmin, and anything else leaves it false.
                viewModel.IsAdmin = result.First().Equals("1");
            }
            catch (Exception)
            {
                // A thrown query is treated as an unreachable server. The connection flag is
                // cleared here, and GetConfigForDatabase turns that into its exception.
                viewModel.IsConnection = false;
                viewModel.IsAdmin = false;
                //This Method will be called when connection are not up,
            }

        }

        public async Task UserWriteReadPermission(DatabaseViewModel viewModel)
        {
            try
            {
                // Lists the database roles the current user belongs to in the named database. Each
                // returned value is compared with the role names below.
                string roleQueryCommand = "USE \"" + EscapeQuotedIdentifier(viewModel.DatabaseName) + "\";SELECT " +
             "r.name role_principal_name, m.name AS member_principal_name " +
             "FROM sys.database_role_members rm " +
             "JOIN sys.database_principals r ON rm.role_principal_id = r.principal_id " +
             "JOIN sys.database_principals m ON rm.member_principal_id = m.principal_id " +
             "WHERE m.name = CURRENT_USER";

                var result = await _databaseConfigurationAndModification.GetDataFromCustomQuery(viewModel, new string[] { roleQueryCommand });

                // On a null result both permissions are cleared, but IsOwner and IsAdmin keep
                // their earlier values.
                if (result == null)
                {
                    viewModel.HasReadPermission = false;
                    viewModel.HasWritePermission = false;
                    return;
                }
                // Only the current user's role memberships are read, so the db_owner membership of
                // dbo or of another user does not set IsOwner.
                viewModel.IsOwner = result.FindIndex(m => m.Equals("db_owner")) == -1 ? false : true;

                // db_owner counts as admin here. Through the fallbacks below, this then grants
                // both read and write.
                if (viewModel.IsOwner == true)
                {
                    viewModel.IsAdmin = true;
                }

                // Each permission comes from its own role, then from IsAdmin, then from IsOwner.
                // Example: a user who is only in db_datawriter and is not sysadmin gets read false
                // and write true.
                viewModel.HasReadPermission = result.FindIndex(m => m.Equals("db_datareader")) != -1 ? true :
                    viewModel.IsAdmin == true ? true : viewModel.IsOwner;
                viewModel.HasWritePermission = result.FindIndex(m => m.Equals("db_datawriter")) != -1 ? true :
                    viewModel.IsAdmin == true ? true : viewModel.IsOwner;
            }
            catch (Exception)
            {
                // IsOwner is not reset here, so it keeps any value it had before the failure.
                viewModel.IsAdmin = false;
                viewModel.HasReadPermission = false;
                viewModel.HasWritePermission = false;
            }


        }

        /// <summary>
        /// Stores a new connection string in the shared appsettings.json and makes the running
        /// services use it. It throws before writing anything if the database needs a newer client.
        /// </summary>
        public void ModifyConnectionString(DatabaseViewModel databaseVM)
        {
            string appsettingsPath = System.IO.Path.Combine(_pathConstants.SharedFolder, "appsettings.json");
            string keyToUpdate = "ConnectionStrings:productionDB";
            var connString = databaseVM.CreateConnectionString();
            // A new database skips the version check and is always marked for migration. An
            // existing one is checked against the code base version using the new connection
            // string.
            DatabaseNeedForMigrationType needForMigration = databaseVM.IsNewDatabase ? DatabaseNeedForMigrationType.MigrateForNewDatabase : _databaseConfigurationAndModification.DoesDatabaseVersionSupportCodeBaseVersion(connString);

            // This check comes before the AddOrUpdateAppSetting write, so a database made by a newer client
            // throws and leaves the stored connection string unchanged.
            if (needForMigration == DatabaseNeedForMigrationType.YouNeedToUpdateYourBelroNiaClient)
            {
                throw new Exception("The Database you selected is generated with newer client, Please Update your BelroNia Client");
            }

            if (needForMigration == DatabaseNeedForMigrationType.YouNeedToUpdateYourBelroNiaClient || needForMigration == DatabaseNeedForMigrationType.MigrateForNewDatabase)
            {
                databaseVM.MigrationNeeded = true;
            }
            // The connection string is written before the configuration is reloaded. Reload then
            // picks up the value from the file.
            _applicationLogic.AddOrUpdateAppSetting(keyToUpdate, connString, appsettingsPath);

            // Record logic is disposed before the reload and initialized after it, so it is
            // rebuilt with the new connection string.
            _recordLogic.Dispose();

            _configRoot.Reload();

            foreach (var provider in _configRoot.Providers)
            {
                if (provider is ChainedConfigurationProvider chainedConfigurationProvider)
                {
                    // The inner root of a chained provider is read from its private "_config"
                    // field by reflection. When GetField finds no such field it returns null, and
                    // that nested reload is skipped.
                    var configField = typeof(ChainedConfigurationProvider).GetField("_config", BindingFlags.NonPublic | BindingFlags.Instance);

                    if (configField?.GetValue(chainedConfigurationProvider) is IConfigurationRoot innerConfig)
                    {
                        innerConfig.Reload();
                    }
                }
            }
            _recordLogic.Initialize();
        }

        /// <summary>
        /// Each field is looked up independently, so an absent key yields an empty string rather
        /// than an error. With no Password, PasswordLength is 0.
        /// </summary>
        public void ParseConnectionStringToDatabaseViewModel(string connectionString, DatabaseViewModel databaseViewModel)
        {
            var connStringsList = connectionString.Split(';').ToList();
            databaseViewModel.ServerName = ParseSingleField(_DataSource, connStringsList);
            databaseViewModel.DatabaseName = ParseSingleField(_InitialCatalog, connStringsList);
            databaseViewModel.UserId = ParseSingleField(_UserId, connStringsList);
            var pass = ParseSingleField(_Password, connStringsList);
            databaseViewModel.Password = pass;
            databaseViewModel.PasswordLength = pass.Length;
            // Integrated Security counts as Windows authentication only with the values that turn
            // it on: "True", "SSPI" or "Yes"; "False" or "No" is a SQL login.
            databaseViewModel.IsWindowsAuthentication = new[] { "true", "sspi", "yes" }.Contains(ParseSingleField(_IntegratedSecurity, connStringsList).ToLowerInvariant());
            databaseViewModel.CommandText = "SELECT name FROM master.sys.databases";
        }
        public void CheckIfUserIsAdmin()
        {

        }

        /// <summary>
        /// Finds the one segment containing the field name, case-insensitively, and returns the
        /// text after its '=', trimmed and unquoted. SingleOrDefault throws
        /// InvalidOperationException if two segments contain the name, and no match returns "".
        /// </summary>
        public string ParseSingleField(string fieldName, List<string> fields)
        {
            string field = fields.SingleOrDefault(m => m.Contains(fieldName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(field))
            {
                var indexOfFieldName = field.IndexOf(fieldName, StringComparison.OrdinalIgnoreCase);
                // This keeps the text after the field name. For "User Id = sa", that is " = sa",
                // which is trimmed to "sa" below.
                field = field.Substring(indexOfFieldName + fieldName.Length, field.Length - (indexOfFieldName + fieldName.Length));
                // Only the "=" that separates name and value is removed, so a password such as
                // "a=b" stays "a=b". SqlConnectionStringBuilder writes such a value in quotes,
                // which are taken off again.
                field = field.Substring(field.IndexOf('=') + 1).TrimStart().TrimEnd();
                // A value wrapped in matching quotes loses them, and doubled inner quotes are
                // collapsed. For example, 'a''b' becomes a'b and "x" becomes x. A single character
                // is returned as is.
                return field.Length > 1 && (field[0] == '"' || field[0] == '\'') && field[^1] == field[0] ? field[1..^1].Replace(new string(field[0], 2), field[0].ToString()) : field;
            }
            return "";
        }

        /// <summary>
        /// Runs synchronously on its own SqlConnection built from the stored connection string, and
        /// any failure propagates to the caller. The login and user are created only if they do not
        /// exist yet.
        /// </summary>
        public void GrantNetworkServiceAccess()
        {
            Log.Information("GetConfigForDatabase, Production");
            string connectionString = _configuration.GetConnectionString("productionDB");
            DatabaseViewModel databaseViewModel = new DatabaseViewModel();
            ParseConnectionStringToDatabaseViewModel(connectionString, databaseViewModel);
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                // The login check runs at server level before USE switches to the configured
                // database. The user check and the role grants then apply inside that database.
                using (var command = new SqlCommand(@"
                IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE name = N'NT AUTHORITY\NETWORK SERVICE')
                BEGIN
                    CREATE LOGIN [NT AUTHORITY\NETWORK SERVICE] FROM WINDOWS;
                END;

                USE [" + EscapeIdentifier(databaseViewModel.DatabaseName) + @"];

                IF NOT EXISTS (SELECT * FROM sys.database_principals WHERE name = N'NT AUTHORITY\NETWORK SERVICE')
                BEGIN
                    CREATE USER [NT AUTHORITY\NETWORK SERVICE] FOR LOGIN [NT AUTHORITY\NETWORK SERVICE];
                END;

                EXEC sp_addrolemember N'db_datareader', N'NT AUTHORITY\NETWORK SERVICE';
                EXEC sp_addrolemember N'db_datawriter', N'NT AUTHORITY\NETWORK SERVICE';
            ", connection))
                {
                    command.ExecuteNonQuery();
                }
            }
            Log.Information("Permissions granted successfully to Network Service.");
        }

        public async Task Migrate()
        {
            // Delegates the schema migration to the unit of work.
            await _unitOfWork.DatabaseMigrate();
        }
        public void Dispose()
        {
            // Only the unit of work is disposed here, and record logic is left as it is.
            _unitOfWork.Dispose();
        }

        /// <summary>
        /// Null passes through as null. The result is meant to go inside [ ], where ']' must be
        /// doubled.
        /// </summary>
        private static string EscapeIdentifier(string value)
        {
            return value?.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles '"' for names written as "..." in the USE statements above.
        /// </summary>
        private static string EscapeQuotedIdentifier(string value)
        {
            return value?.Replace("\"", "\"\"");
        }

        private static string EscapeLiteral(string value)
        {
            // Doubles "'" for values placed inside single-quoted SQL strings, such as passwords
            // and role member names.
            return value?.Replace("'", "''");
        }
    }
}
