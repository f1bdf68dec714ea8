/*
 * Result of a database check: no migration, migrate from the old database, update the client, or
 * migrate a new database.
 */
namespace BelroNia.Application.Types
{
    public enum DatabaseNeedForMigrationType
    {
        NoNeedForMigration = 0,
        MigrateFromOldDatabaseToNew = 1,
        YouNeedToUpdateYourBelroNiaClient = 2,
        MigrateForNewDatabase = 3
    }
}
