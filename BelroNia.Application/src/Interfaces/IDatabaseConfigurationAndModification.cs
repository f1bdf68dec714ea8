/*
 * Lists databases, runs queries against a view model or a connection string, and reports through a
 * DatabaseNeedForMigrationType result whether a database's version fits the code.
 */
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;

namespace BelroNia.Application.Interfaces
{
    public interface IDatabaseConfigurationAndModification
    {
        void GetDatabases(DatabaseViewModel databaseViewModel);

        Task<List<string>> GetDataFromCustomQuery(DatabaseViewModel databaseViewModel, string[] queries);

        List<Tuple<string, string>> GetTableRowsFromConnectionString(string connectionString, string query);

        DatabaseNeedForMigrationType DoesDatabaseVersionSupportCodeBaseVersion(string connectionString);
    }
}
