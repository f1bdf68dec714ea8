/*
 * Exposes HTTP endpoints under api/Database that the front end calls to read, test, change and
 * migrate the database connection and to create a database user. Most actions pass a view model to
 * IDatabaseService, which fills or uses it in place, and return that same object. Every action
 * catches all exceptions, logs them and hands them to IElectronService.HandlingError. Callers
 * therefore get a default or reset value instead of an HTTP error status.
 */
using BelroNia.Application.Services;
using BelroNia.Application.ViewModels;
using BelroNia.Electron.Services;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using System;
using System.Threading.Tasks;

namespace BelroNia.Electron.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DatabaseController : ControllerBase
    {
        private readonly IDatabaseService _databaseService;
        private readonly IElectronService _electronService;

        public DatabaseController(IDatabaseService databaseService, IElectronService electronService)
        {
            _databaseService = databaseService;
            _electronService = electronService;
        }
        [HttpGet]
        public async Task<DatabaseViewModel> Get()
        {
            try
            {
                var databaseViewModel = new DatabaseViewModel();
                // GetConfigForDatabase fills the new view model in place rather than returning
                // one; on failure an empty DatabaseViewModel is returned, so an error looks like
                // an unset configuration.
                await _databaseService.GetConfigForDatabase(databaseViewModel);
                return databaseViewModel;
            }
            catch (Exception ex)
            {                
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                return new DatabaseViewModel();
            }
        }
        [HttpGet("migrate/")]
        public async Task Migrate()
        {
            try
            {
                // Awaiting here keeps migration exceptions inside this try, so a failed migration
                // is reported but the request still ends normally with no body.
                await _databaseService.Migrate();
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                Log.Error(ex, "Parameter;GetDefaultParameters");
            }            
        }
        [HttpPost("user/")]
        public async Task<DatabaseUserViewModel> User(DatabaseViewModel dbViewModel)
        {
            try
            {
                await _databaseService.CreateUserWithPermission(dbViewModel);
                // Only the DatabaseUser part of the posted model goes back, after
                // CreateUserWithPermission has filled it in place.
                return dbViewModel.DatabaseUser;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                return new DatabaseUserViewModel();
            }
        }
        [HttpPost]
        public async Task<DatabaseViewModel> Post(DatabaseViewModel databaseViewModel)
        {
            try
            {
                await _databaseService.Connect(databaseViewModel);
                return databaseViewModel;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                // Every connection and permission flag is cleared on failure so no flag from the
                // posted model survives; a model posted with IsAdmin true comes back false if
                // Connect throws.
                databaseViewModel.IsConnection = false;
                databaseViewModel.IsAdmin = false;
                databaseViewModel.HasReadPermission = false;
                databaseViewModel.HasWritePermission = false;
                return databaseViewModel;
            }
        }                   
        [HttpPut]
        public DatabaseViewModel Put(DatabaseViewModel databaseViewModel)
        {
            try
            {
                // The same posted model is returned on success and on failure alike, so the
                // response does not show whether the change was applied.
                _databaseService.ModifyConnectionString(databaseViewModel);
                return databaseViewModel;
            }
            catch (Exception ex)
            {                
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                return databaseViewModel;
            }
        }
        [HttpGet("NetworkServiceAccess/")]
        public void NetworkServiceAccess()
        {
            try
            {
                _databaseService.GrantNetworkServiceAccess();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
            }
        }
    }
}
