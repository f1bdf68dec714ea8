/*
 * Accepts an export request at api/Export and passes the posted ExportModel to
 * IExportService.Export. Failures are logged and handed to IElectronService.HandlingError. The
 * request still completes with no body, so a failed export cannot be told apart from the response
 * alone.
 */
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
    public class ExportController : ControllerBase
    {
        private readonly IExportService _exportService;
        private readonly IElectronService _electronService;
        private readonly IRecordService _recordService;
        private readonly IParameterService _parameterService;
        private readonly IDatastoreService _datastoreService;

        public ExportController(IExportService exportService,
            IElectronService electronService,
            IRecordService recordService,
            IParameterService parameterService,
            IDatastoreService datastoreService)
        {
            _electronService = electronService;
            _exportService = exportService;
            _recordService = recordService;
            _parameterService = parameterService;
            _datastoreService = datastoreService;
        }
        [HttpPost]
        public async Task Post([FromBody] ExportModel model)
        {
            try
            {
               // Awaited so that an exception thrown inside the export reaches the catch below
               // rather than staying in an unobserved task.
               await _exportService.Export(model);
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                Log.Error(ex, "Records Get");
            }
        }
    }
}
