/*
 * Holds one settable server URL string for code that needs the server address.
 */
namespace BelroNia.Electron.Services
{
    public interface IServerUrlOptions
    {
        string ServerUrl { get; set; }
    }
}
