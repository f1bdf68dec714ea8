using BelroNia.Application.Constants;
using BelroNia.Application.Logic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.Internal;

namespace BelroNia.Tests;

/// <summary>
/// Points the registry stand-in at the Noxturnal stand-in of this checkout and at an install
/// folder holding a copy of Shared/ whose connection string names the database BelroNiaJobs,
/// and makes recordings in the Noxturnal stand-in's format.
/// </summary>
public static class NoxturnalStandIn
{
    public static readonly string Root = FindRoot();

    public static readonly string InstallLocation = Directory.CreateTempSubdirectory("belronia-install").FullName;

    static NoxturnalStandIn()
    {
        Electron.Program.CopyDirectory(Path.Combine(Root, "BelroNia.Electron", "Shared"), Path.Combine(InstallLocation, "Shared"));
        var settings = Path.Combine(InstallLocation, "Shared", "appsettings.json");
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("Initial Catalog=BelroNia;", "Initial Catalog=BelroNiaJobs;"));
        var registry = Path.Combine(Path.GetTempPath(), $"belronia-registry-{Environment.ProcessId}.json");
        File.WriteAllText(registry, System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, Dictionary<string, string>>
        {
            [@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{C4A3E306-1109-480E-AE93-42F126566EB0}_is1"] = new()
            {
                ["InstallLocation"] = InstallLocation
            },
            [@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall\Noxturnal_is1"] = new()
            {
                ["InstallLocation"] = Path.Combine(Root, "stubs", "Noxturnal"),
                ["DisplayVersion"] = "6.3.1.34323"
            }
        }));
        Environment.SetEnvironmentVariable("WINDOWS_REGISTRY_FILE", registry);
    }

    public static ApplicationLogic ApplicationLogic(IConfiguration? configuration = null)
    {
        return new ApplicationLogic(configuration ?? new ConfigurationBuilder().Build(), new HostingEnvironment { ContentRootPath = Root }, new PathConstants());
    }

    /// <summary>
    /// A recording folder with one .ndb file per night, lines of id, label, value and unit.
    /// </summary>
    public static string Recording(string parent, string name, params string[] nights)
    {
        var folder = Directory.CreateDirectory(Path.Combine(parent, name)).FullName;
        for (int i = 0; i < nights.Length; i++)
        {
            File.WriteAllText(Path.Combine(folder, $"night{i + 1}.ndb"), nights[i]);
        }
        return folder;
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "BelroNia.sln")))
        {
            dir = dir.Parent;
        }
        return dir.FullName;
    }
}
