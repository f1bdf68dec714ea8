/*
 * Serves record data at api/Records: MinMax returns the range for one record id, and a POST builds
 * a record table. RecordTable creates an empty RecordViewModel and lets IRecordService fill it
 * from a pivoted stored-procedure result for the posted RecordModel. Errors go to
 * IElectronService.HandlingError and Serilog, and null is returned, so a null body means failure.
 */
using BelroNia.Application.Logic;
using BelroNia.Application.Models;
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
    public class RecordsController : ControllerBase
    {
        private readonly IRecordService _recordService;
        private readonly IElectronService _electronService;
        private readonly IParameterService _parameterService;
        private readonly IDatastoreService _datastoreService;
        private readonly IRecordLogic _recordLogic;

        public RecordsController(
            IRecordService recordService, IElectronService electronService, IParameterService parameterService,
            IDatastoreService datastoreService, IRecordLogic recordLogic)
        {
            _recordService = recordService;
            _electronService = electronService;
            _parameterService = parameterService;
            _datastoreService = datastoreService;
            _recordLogic = recordLogic;
        }
       
        /// <summary>
        /// The id route value must be an integer; a non-numeric value fails model binding and
        /// [ApiController] answers 400 before this method runs.
        /// </summary>
        [HttpGet("minmax/{id}")]
        public async Task<MinMaxViewModel> MinMax(int id)
        {
            try
            {
                return await _recordService.MinMax(id);
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                Log.Error(ex, "Records Get");
                return null;
            }
        }
        [HttpPost]
        public async Task<RecordViewModel> RecordTable([FromBody] RecordModel model)
        {
            try
            {
                var recordViewModel = new RecordViewModel();
                // The view model is filled in place; if the service throws part way, the partly
                // filled object is dropped and null is returned.
                await _recordService.GetPivotedParametersValuesFromStoreProcedure(model, recordViewModel);                
                return recordViewModel;
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);                
                Log.Error(ex, "Records Get");
                return null;
            }
        }
    }
}
