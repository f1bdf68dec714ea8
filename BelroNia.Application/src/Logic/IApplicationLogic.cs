/*
 * Contract for application-wide settings: culture, connection strings, the Noxturnal install path
 * and version, and reading and writing configuration and appsettings values by key, with an
 * optional file name.
 */
using Microsoft.Extensions.Configuration;
using System.Globalization;

namespace BelroNia.Application.Logic
{
    public interface IApplicationLogic
    {
        string NoxturnalApplicationRegistryPath { get; }
        bool? IsUsVersion { get; set; }
        CultureInfo GetCultureInfo();
        void GetNoxturnalCulture();
        string GetUniqueUserId();
        string GetConnectionString { get; }
        /// <summary>
        /// Takes both credentials and a Windows-authentication flag, so one signature covers both
        /// login modes.
        /// </summary>
        string BuildConnectionString(string serverName, string userId, string password, bool isWindowsAuthentication);
        string GetNoxturnalApplicationPath();
        string GetNoxturnalApplicationRegisterPath { get; }
        string GetBelroNiaScanStatePath { get; }
        string GetNoxturnalApplicationVersion();
        string GetBelroNiaAppsettingsPath { get; }
        void WriteToConfig(string key, string value, string? fileName);
        void WriteToAppsettings<T>(string key, T value);
        /// <summary>
        /// Takes a whole dictionary of settings for one file path, unlike the single-key generic
        /// form below.
        /// </summary>
        void AddOrUpdateAppSettings(Dictionary<string, object> settings, string filePath);
        void AddOrUpdateAppSetting<T>(string key, T value, string filePath);
        /// <summary>
        /// The read methods mirror the writers: appsettings by key, a whole configuration section,
        /// or a config value from an optional file.
        /// </summary>
        string ReadFromAppSettings(string key);
        IConfigurationSection ReadFromConfigurationSection(string key);
        string ReadFromConfig(string key, string? fileName);
        string OpenAndRead(string path);
    }
}
