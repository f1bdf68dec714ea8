/*
 * Routes api/NoxturnalCLI requests to INoxturnalCLIService. A GET with a path segment opens a
 * study from that path. A POST runs a command model through CommandCLIHandler and returns its view
 * model. Exceptions are passed to IElectronService.HandlingError and answered with an empty
 * result.
 */
using Microsoft.AspNetCore.Mvc;
using BelroNia.Application.Models;
using BelroNia.Application.Services;
using BelroNia.Application.ViewModels;
using BelroNia.Electron.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelroNia.Electron.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class NoxturnalCLIController : ControllerBase
    {
        private INoxturnalCLIService _noxturnalCLIService;
        private IElectronService _electronService;

        public NoxturnalCLIController(INoxturnalCLIService noxturnalCLIService, IElectronService electronService,
            ISettingsService settingsService)
        {
            _noxturnalCLIService = noxturnalCLIService;
            _electronService = electronService;
        }

        // GET: api/<NoxturnalCLIController>
        [HttpGet]
        public IEnumerable<string> Get()
        {
            return new string[] { "value1", "value2" };
        }

        /// <summary>
        /// The path is bound from a single route segment. The service call is not awaited, so the
        /// returned task completes once OpenStudyInNoxturnal returns.
        /// </summary>
        [HttpGet("{path}")]
        public async Task Get([FromRoute] string path)
        {
            try
            {
                _noxturnalCLIService.OpenStudyInNoxturnal(path);
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
            }
        }

        [HttpPost]
        public async Task<NoxturnalCLIViewModel> Post([FromBody] NoxturnalCLIModel model)
        {
            try
            {
                // On failure a new empty NoxturnalCLIViewModel is returned, so callers must
                // inspect its contents rather than the status code.
                return await _noxturnalCLIService.CommandCLIHandler(model);   
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                return new NoxturnalCLIViewModel();
            }
        }
    }
}
