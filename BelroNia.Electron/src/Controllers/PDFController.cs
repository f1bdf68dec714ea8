/*
 * Returns a file given by the path query value, read fully into memory, as application/pdf, or 404
 * when path is blank or no file exists there.
 */
using Microsoft.AspNetCore.Mvc;
using System.IO;
using System.Text.Json;

namespace BelroNia.Electron.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class PDFController : ControllerBase
    {        
        [HttpGet("GetPDF")]
        public IActionResult GetPdf([FromQuery] string fileName, [FromQuery] string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                return NotFound();
            }

            return File(System.IO.File.ReadAllBytes(path), "application/pdf");
        }
    }
}
