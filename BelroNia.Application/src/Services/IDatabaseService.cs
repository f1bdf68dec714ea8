/*
 * Contract for database setup: connecting, creating a user with permissions, migrating, reading
 * and changing the connection string, and granting network service access.
 */
using BelroNia.Application.ViewModels;

namespace BelroNia.Application.Services
{
    public interface IDatabaseService
    {
        Task Connect(DatabaseViewModel viewModel);
        Task CreateUserWithPermission(DatabaseViewModel viewModel);
        Task Migrate();
        Task GetConfigForDatabase(DatabaseViewModel databaseViewModel);
        void ModifyConnectionString(DatabaseViewModel databaseVM);
        bool CheckIfConnectionStringIsNew();
        void GrantNetworkServiceAccess();
    }
}
