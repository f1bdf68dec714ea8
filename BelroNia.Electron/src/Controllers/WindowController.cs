/*
 * Renders MVC views under the window route instead of JSON: a process-check page built from data
 * in the query string, a PDF page and a documentation page. Only ProcessCheck decodes its input
 * before binding it to a view model; PDF copies plain query values into a PDFViewModel.
 */
using Microsoft.AspNetCore.Mvc;
using BelroNia.Application.Models;
using BelroNia.Application.Services;
using BelroNia.Application.ViewModels;
using Serilog;
using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace BelroNia.Electron.Controllers
{
    [Route("window")]
    public class WindowController : Controller
    {
        private ISettingsService _settingsService;
        public WindowController(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        [HttpGet("processcheck")]
        public async Task<IActionResult> ProcessCheck([FromQuery] string data)
        {
            try
            {
                if (string.IsNullOrEmpty(data))
                    return BadRequest("No data provided.");

                // data is Base64 of UTF-8 JSON; the JSON {} travels as e30=. Invalid Base64 throws
                // FormatException and invalid JSON throws JsonException, both ending in the catch.
                byte[] decodedBytes = Convert.FromBase64String(data);
                var decodedJson = Encoding.UTF8.GetString(decodedBytes);
                var modelBase = JsonSerializer.Deserialize<ProcessCheckModelBase>(decodedJson);
                return View(modelBase);

            } catch (Exception ex)
            {
                Log.Error(ex, "WindowController;ProcessCheck", ex);
                // The error path renders the same view with a ProcessCheckModel carrying the
                // message and error type, so the view receives a model either way.
                return View(new ProcessCheckModel { ErrorMessageString = "Unkown Error: " + ex.Message, Error = ProcessCheckErrorType.Unkown});
            }
        }

        [HttpGet("PDF")]
        public IActionResult PDF([FromQuery] string path, string name)
        {
            try
            {   
                var pdfView = new PDFViewModel();
                pdfView.Name = name;
                pdfView.Path = path;
                return View(pdfView);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "WindowController;PDF");
                return View();
            }           
        }
        [HttpGet("Documentation")]
        public async Task<IActionResult> Documentation()
        {
            try
            {               
                return View();
            }
            catch (Exception)
            {              
                return View();
            }
        }
    }
}
