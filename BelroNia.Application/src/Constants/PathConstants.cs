/*
 * Builds folder and file paths from Windows special folders, the executable's base directory and
 * an install location read from the registry. Machine-wide paths sit under common application data
 * and per-user paths under roaming application data. SharedFolder and OriginalDefaultData go
 * through GetInstallPathForBelroNia, so reading them throws KeyNotFoundException when the registry
 * entry is absent.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroNia.Application.Constants
{
    public class PathConstants : IPathConstants
    {
        public PathConstants()
        {
        }

        public string ProgramDataBelroNia
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lorvitor Medical", "BelroNia");
            }
        }

        public string ConfigFile { get { return Path.Combine(ProgramDataBelroNia, "config.json"); } }

        public string DefaultParameterDir { get { return Path.Combine(ProgramDataBelroNia, "Data", "I-01"); } }

        /// <summary>
        /// Same path as ProgramDataBelroNia.
        /// </summary>
        public string CommonApplicationBelroNia { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lorvitor Medical", "BelroNia"); } }

        /// <summary>
        /// Lives under the per-user roaming folder, unlike DefaultParameterDir, which sits under
        /// machine-wide application data.
        /// </summary>
        public string ParameterListDir { get { return Path.Combine(AppDataRoamingPath, "Data", "parameter-list"); } }

        /// <summary>
        /// The default data reside in C:/Users/username/AppData/Roaming/Lorvitor Medical/BelroNia/default_data
        /// </summary>
        public string DefaultData { get { return Path.Combine(AppDataRoamingPath, "default_data"); } }

        /// <summary>
        /// Get the ./Shared folder path fetched from GetInstallPathForBelroNia
        /// Use this as path to fetch the original default data.
        /// </summary>
        public string OriginalDefaultData { get { return Path.Combine(SharedFolder, "default_data"); } }

        public string DocumentsPath { get { return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); } }

        public string AppDataRoamingPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorvitor Medical", "BelroNia"); } }

        public string SharedFolder { get { return Path.Combine(GetInstallPathForBelroNia, "Shared"); } }

        /// <summary>
        /// Unlike SharedFolder, this uses the running application's base directory and needs no
        /// registry lookup.
        /// </summary>
        public string AutoScanSharedFolder { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Shared"); } }

        public string GetInstallPathForBelroNia
        {
            get
            {
                // If this uninstall key is missing, localMachine is null, and the OpenSubKey call
                // inside the try then fails; the catch turns that failure into
                // KeyNotFoundException.
                using var localMachine = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\");
                try
                {

                    using var lorvitor64Key = localMachine.OpenSubKey("{C4A3E306-1109-480E-AE93-42F126566EB0}_is1");
                    if (lorvitor64Key == null)
                    {
                        throw new KeyNotFoundException("Key nout found in registry, Please check if BelroNia is installed on the machine");
                    }
                    // GetValue returns null when InstallLocation is absent, and the exception that
                    // ToString then raises is also rethrown as KeyNotFoundException.
                    return lorvitor64Key.GetValue("InstallLocation").ToString();
                }
                catch (Exception)
                {
                    // Every exception from the try block ends here, including the explicit throw
                    // above and registry access errors, so callers only ever see
                    // KeyNotFoundException with no inner exception attached.
                    throw new KeyNotFoundException("Key nout found in registry, Please check if BelroNia is installed on the machine");
                }
            }
        }
    }
}
