using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using System.Net;

namespace BelroNia.Electron.Controllers
{
    /// <summary>
    /// Answers UseExceptionHandler("/Error") (Startup) for every method. The exception is already
    /// logged by the exception handler; this only gives the window a short page with status 500.
    /// </summary>
    [Route("Error")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ErrorController : ControllerBase
    {
        public IActionResult Error()
        {
            var feature = HttpContext.Features.Get<IExceptionHandlerPathFeature>();
            var message = WebUtility.HtmlEncode(feature?.Error.Message ?? "Unknown error");
            var path = WebUtility.HtmlEncode(feature?.Path ?? "");
            return new ContentResult
            {
                StatusCode = 500,
                ContentType = "text/html; charset=utf-8",
                Content = $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Error</title></head><body style=\"font-family:sans-serif\"><h1>Error</h1><p>{path}: {message}</p></body></html>"
            };
        }
    }
}
