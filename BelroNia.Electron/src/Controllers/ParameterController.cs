/*
 * Exposes api/Parameter actions that change a parameter's type, list default parameters, refresh
 * defaults from the CLI tool and export the parameter configuration, each delegating to
 * IParameterService. Every action hands exceptions to IElectronService.HandlingError, logs them,
 * and answers with an empty list, an empty string or no body.
 */
using BelroNia.Application.Services;
using BelroNia.Application.ViewModels;
using BelroNia.Electron.Services;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelroNia.Electron.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ParameterController : ControllerBase
    {
        private readonly IParameterService _parameterService;
        private readonly IElectronService _electronService;
        
        public ParameterController(IParameterService parameterService, IElectronService electronService)
        {
            _parameterService = parameterService;
            _electronService = electronService;
        }

        [HttpPut("{id}/type/{type}")]
        public async Task UpdateParameterType(int id, int type)
        {
            try
            {
                await _parameterService.UpdateParameterType(id, type);
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                Log.Error(ex, "Records Get");
            }
        }
        [HttpGet("GetDefaultParameters/")]
        public async Task<List<ParameterViewModel>> GetDefaultParameters()
        {
            try
            {
                // true goes to GetDefaultParameters unchanged; what it selects is decided by the
                // service.
                return await _parameterService.GetDefaultParameters(true);
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                Log.Error(ex, "Parameter;GetDefaultParameters");
                return new List<ParameterViewModel>();
            }            
        }
        [HttpGet("UpdateDefaultParametersFromNoxturnal")]
        public void UpdateDefaultParametersFromNoxturnal()
        {
            try
            {
                // Waited for: the parameter service and its context belong to this request.
                Task.Factory.StartNew(() =>
                {
                    // Runs on a thread-pool thread while the request thread blocks in Wait. A
                    // failure inside surfaces from Wait as an AggregateException wrapping the
                    // original, and that wrapper is what gets logged below.
                    _parameterService.ParametersFromNoxturnalToDatabase();
                }).Wait();
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                Log.Error(ex, "Parameters;UpdateDefaultParametersFromNoxturnal");                
            }
        }
        [HttpGet("exportparameterconfig/")]
        public async Task<string> ExportParameterConfig()
        {
            try
            {
                return await _parameterService.ExportParameterConfig();
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                Log.Error(ex, "Parameters;ExportParameterConfig");
                // An empty string rather than null is returned on failure, so the client receives
                // an empty configuration text.
                return "";
            }
        }
    }
}
