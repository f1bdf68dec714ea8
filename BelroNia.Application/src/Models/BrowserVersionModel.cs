/*
 * Holds optional Chrome, V8 engine and Electron version strings, each null until set.
 */
namespace BelroNia.Application.Models;

public class BrowserVersionModel
{
    public string? ChromeVersion { get; set; }
    public string? V8EngineVersion { get; set; }
    public string? ElectronVersion { get; set; }
}
