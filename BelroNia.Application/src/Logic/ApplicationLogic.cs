/*
 * Reads configuration, the Windows registry and small JSON files for the rest of the application.
 * The registry members open the machine-wide uninstall key and try the non-US subkey before the US
 * one. They record which subkey was taken in IsUsVersion, then build an executable path or a
 * version string from its values; any failure comes out as KeyNotFoundException. The settings
 * writers read a JSON file, change keys and write the whole file back. WriteToAppsettings then
 * reloads the injected configuration root, so later reads through ReadFromAppSettings see the new
 * values.
 */
using BelroNia.Application.Constants;
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Serilog;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace BelroNia.Application.Logic
{
    public class ApplicationLogic : IApplicationLogic
    {
        string _rootPath;
        IPathConstants _pathConstants;
        private IConfigurationRoot _configRoot { get; set; }

        public ApplicationLogic(IConfiguration configuration, IHostEnvironment env, IPathConstants pathConstants)
        {
            _rootPath = env.ContentRootPath;
            _pathConstants = pathConstants;
            // The cast throws InvalidCastException when the injected configuration is not a root.
            // The root is needed because WriteToAppsettings calls Reload on it and walks its
            // Providers.
            _configRoot = (IConfigurationRoot)configuration;
        }
        /// <summary>
        /// This path is relative to HKEY_LOCAL_MACHINE. Each registry member opens it outside its
        /// try block. A missing key gives null there, so the first OpenSubKey inside the try
        /// throws, and that error is rethrown as KeyNotFoundException.
        /// </summary>
        public string NoxturnalApplicationRegistryPath => @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Null until a registry member runs. It is set to false when the non-US subkey exists and
        /// to true otherwise. It is set before the US subkey is opened, so it stays true even when
        /// that subkey is also missing and the member throws.
        /// </summary>
        public bool? IsUsVersion { get; set; }


        public CultureInfo GetCultureInfo()
        {
            return CultureInfo.CurrentCulture;
        }


        public string GetConnectionString
        {
            get
            {
                // Read from the current configuration on every get, so a value reloaded by
                // WriteToAppsettings is seen at once. An absent entry throws KeyNotFoundException
                // rather than returning null.
                return _configRoot.GetConnectionString("productionDB") ?? throw new KeyNotFoundException("Connection String not found in Appsettings");
            }
        }

        /// <summary>
        /// With Windows authentication, userId and password are ignored and Integrated Security is
        /// SSPI; otherwise it is False and the credentials are inserted as given. Example: ("db01",
        /// "u", "p", false) gives "Server=db01;Integrated Security=False;User
        /// ID=u;Password=p;TrustServerCertificate=True;".
        /// </summary>
        public string BuildConnectionString(string serverName, string userId, string password, bool isWindowsAuthentication)
        {
            string connectionString = "";
            string integratedSecurity = "False";
            if (isWindowsAuthentication)
            {
                integratedSecurity = "SSPI";
                connectionString = $"Server={serverName};Integrated Security={integratedSecurity};TrustServerCertificate=True;";
            }
            else
            {
                connectionString = $"Server={serverName};Integrated Security={integratedSecurity};User ID={userId};Password={password};TrustServerCertificate=True;";
            }

            return connectionString;
        }
        /// <summary>
        /// Sets IsUsVersion from which uninstall subkey exists and returns nothing. Any failure is
        /// rethrown as KeyNotFoundException.
        /// </summary>
        public void GetNoxturnalCulture()
        {
            using var key = Registry.LocalMachine.OpenSubKey(NoxturnalApplicationRegistryPath);
            try
            {
                using var registryKey = key.OpenSubKey("Noxturnal_is1");
                if (registryKey == null)
                {
                    IsUsVersion = true;
                    using var usKey = key.OpenSubKey("Noxturnal US_is1");
                }
                else
                {
                    IsUsVersion = false;

                }
            }
            catch (Exception ex)
            {
                Log.Error("Cannot find noxturnal Culture in the registry", ex.Message);
                throw new KeyNotFoundException("Key nout found in registry, Please check if noxturnal is installed on the machine");
            }
        }
        /// <summary>
        /// Returns the full path of LorvitorCmd.exe in the Noxturnal install folder and sets
        /// IsUsVersion as a side effect. Any failure, including a missing exe, is rethrown as
        /// KeyNotFoundException.
        /// </summary>
        public string GetNoxturnalApplicationPath()
        {
            using var key = Registry.LocalMachine.OpenSubKey(NoxturnalApplicationRegistryPath);
            try
            {
                var registryKey = key.OpenSubKey("Noxturnal_is1");
                if (registryKey == null)
                {
                    IsUsVersion = true;
                    registryKey = key.OpenSubKey("Noxturnal US_is1");
                }
                else
                {
                    IsUsVersion = false;

                }
                // registryKey is reassigned above, so the key it ends up with is disposed through
                // this alias.
                using var openedKey = registryKey;
                // GetValue returns null when InstallLocation is absent, and ToString on that null
                // throws inside the try. A null registryKey, which occurs when neither subkey
                // exists, throws the same way.
                string installPath = registryKey.GetValue("InstallLocation").ToString();
                Log.Information("InstallPath: " + installPath);

                string lorvitorCmdApplicationPath = Path.Combine(installPath, "LorvitorCmd.exe");
                if (!File.Exists(lorvitorCmdApplicationPath))
                {
                    throw new FileNotFoundException("Noxturnal application not found in the registry");
                }
                return lorvitorCmdApplicationPath;
            }
            catch (Exception ex)
            {
                Log.Error("Cannot find noxturnal installation path in the registry", ex.Message);
                throw new KeyNotFoundException("Key nout found in registry, Please check if noxturnal is installed on the machine");
            }
        }


        /// <summary>
        /// Does the same lookup as the method above but returns the path of the other executable in
        /// the install folder. As a getter, every access reads the registry, checks the disk and
        /// may change IsUsVersion.
        /// </summary>
        public string GetNoxturnalApplicationRegisterPath
        {
            get
            {
                using var key = Registry.LocalMachine.OpenSubKey(NoxturnalApplicationRegistryPath);

                try
                {
                    var registryKey = key.OpenSubKey("Noxturnal_is1");
                    if (registryKey == null)
                    {
                        IsUsVersion = true;
                        registryKey = key.OpenSubKey("Noxturnal US_is1");
                    }
                    else
                    {
                        IsUsVersion = false;

                    }
                    // registryKey is reassigned above, so the key it ends up with is disposed
                    // through this alias.
                    using var openedKey = registryKey;
                    string installPath = registryKey.GetValue("InstallLocation").ToString();
                    Log.Information("InstallPath: " + installPath);
                    string noxturnalApplicationPath = Path.Combine(installPath, "Noxturnal.exe");
                    if (!File.Exists(noxturnalApplicationPath))
                    {
                        throw new FileNotFoundException("Noxturnal application not found in the registry");
                    }
                    return noxturnalApplicationPath;
                }
                catch (Exception ex)
                {
                    Log.Error("Cannot find noxturnal installation path in the registry", ex.Message);
                    throw new KeyNotFoundException("Key nout found in registry, Please check if noxturnal is installed on the machine");
                }
            }

        }
        /// <summary>
        /// Prefers DisplayVersion. Without it the version is taken from DisplayName by removing the
        /// product prefix, e.g. "Lorvitor Medical Noxturnal US 6.1" gives "6.1".
        /// </summary>
        public string GetNoxturnalApplicationVersion()
        {
            using var key = Registry.LocalMachine.OpenSubKey(NoxturnalApplicationRegistryPath);

            try
            {
                var registryKey = key.OpenSubKey("Noxturnal_is1");
                if (registryKey == null)
                {
                    IsUsVersion = true;
                    registryKey = key.OpenSubKey("Noxturnal US_is1");
                }
                else
                {
                    IsUsVersion = false;

                }
                // registryKey is reassigned above, so the key it ends up with is disposed through
                // this alias.
                using var openedKey = registryKey;

                string noxturnalApplicationVersion = "";


                if (registryKey.GetValue("DisplayVersion") == null)
                {
                    noxturnalApplicationVersion = registryKey.GetValue("DisplayName").ToString();
                    // The longer US prefix is removed first because the shorter prefix is
                    // contained in it; in the other order "... US 6.1" would become "US 6.1".
                    // Replace also removes any later occurrences, not only a leading one.
                    noxturnalApplicationVersion = noxturnalApplicationVersion.Replace("Lorvitor Medical Noxturnal US ", "").Replace("Lorvitor Medical Noxturnal ", "");
                }
                else
                {
                    noxturnalApplicationVersion = registryKey.GetValue("DisplayVersion").ToString();
                }

                return noxturnalApplicationVersion;
            }
            catch (Exception ex)
            {
                Log.Error("Cannot find noxturnal version path in the registry", ex.Message);
                throw new KeyNotFoundException("Key nout found in registry, Please check if noxturnal is installed on the machine");
            }
        }

        public string GetBelroNiaAppsettingsPath
        {
            get
            {
                string appsettingsPath = Path.Combine(_pathConstants.SharedFolder, "appsettings.json");
                Log.Information("GetBelroNiaAppsettingsPath: " + appsettingsPath);

                return appsettingsPath;
            }
        }
        public string GetBelroNiaScanStatePath => Path.Combine(_pathConstants.ProgramDataBelroNia, "scan_state.json");

        /// <summary>
        /// Keys use the colon form, such as "Section:Child", and AddOrUpdateAppSetting handles only
        /// one or two segments. The value is serialized by Newtonsoft, so an object is written as
        /// nested JSON.
        /// </summary>
        public void WriteToAppsettings<T>(string key, T value)
        {
            string appsettingsPath = Path.Combine(_pathConstants.SharedFolder, "appsettings.json");

            // Write errors are logged and swallowed inside AddOrUpdateAppSetting, so the reload
            // below runs even when the file was not changed.
            AddOrUpdateAppSetting(key, value, appsettingsPath);
            _configRoot.Reload();

            // direct modify the memory configs so that the changes visit immediately
            foreach (var provider in _configRoot.Providers.ToList())
            {
                // Reloading the outer root does not reload the configuration that a chained
                // provider wraps. Its private _config field is therefore read by reflection and
                // reloaded directly. This depends on the field's name: if the field is absent,
                // GetField returns null and GetValue throws. A wrapped configuration that is not a
                // root gives null and is skipped.
                if (provider is ChainedConfigurationProvider)
                {
                    var config = typeof(ChainedConfigurationProvider)
                        .GetField("_config", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .GetValue(provider) as IConfigurationRoot;
                    config?.Reload();
                }
            }

        }



        /// <summary>
        /// Stores flat string pairs in a file in the shared folder. The file must already exist,
        /// because OpenAndRead opens it with FileMode.Open and throws FileNotFoundException
        /// otherwise. ReadFromConfig, by contrast, creates the file when it is missing.
        /// </summary>
        public void WriteToConfig(string key, string value, string fileName)
        {
            string filePath = Path.Combine(_pathConstants.SharedFolder, fileName);

            string jsonData = OpenAndRead(filePath);
            Dictionary<string, string> jsonStruct;
            if (string.IsNullOrEmpty(jsonData))
            {
                //create new jsonStruct
                jsonStruct = new Dictionary<string, string>();
            }
            else
            {
                jsonStruct = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(jsonData);
            }
            // TryAdd fails only for an existing key, so these steps either insert a new key or
            // overwrite the old value.
            if (!jsonStruct.TryAdd(key, value))
            {
                //add alternative update
                jsonStruct[key] = value;
            }

            string newJsonData = System.Text.Json.JsonSerializer.Serialize(jsonStruct);

            using (FileStream fs = File.Create(filePath))
            {

                Byte[] info = Encoding.ASCII.GetBytes(newJsonData);
                // Add some information to the file.
                fs.Write(info, 0, info.Length);
            }





        }
        /// <summary>
        /// Reads the whole file, changes one key and writes the file back indented. A one-segment
        /// key sets a top-level property. "parent:child" sets a property inside parent, creating
        /// parent as an empty object when it is absent. A key of three or more segments changes
        /// nothing, but the file is still rewritten.
        /// </summary>
        public void AddOrUpdateAppSetting<T>(string key, T value, string filePath)
        {

            try
            {
                var json = File.ReadAllText(filePath);
                var jsonObj = JObject.Parse(json);
                var keys = key.Split(':');
                if (keys.Length == 2) // Assuming the format is "parentKey:childKey"
                {
                    var parentKey = keys[0];
                    var childKey = keys[1];
                    // When the parent exists but is not an object, such as a string, the
                    // assignment below throws and the catch logs the error.
                    if (jsonObj[parentKey] == null)
                    {
                        jsonObj[parentKey] = new JObject(); // Create the parent section if it doesn't exist
                    }

                    jsonObj[parentKey][childKey] = JToken.FromObject(value); // Update or add the child key and value
                }
                else if (keys.Length == 1)
                {
                    // Handle the case for non-nested keys
                    jsonObj[keys[0]] = JToken.FromObject(value);
                }

                // The new text goes to a sibling .tmp file and is then copied over the original,
                // so a failure while writing leaves the original intact.
                var tempPath = filePath + ".tmp";
                File.WriteAllText(tempPath, jsonObj.ToString(Newtonsoft.Json.Formatting.Indented));
                File.Copy(tempPath, filePath, true);
                File.Delete(tempPath);
            }
            catch (Exception ex)
            {
                // Errors are not rethrown, so callers, WriteToAppsettings included, cannot tell
                // that the write failed.
                Log.Error(ex, "Error writing app settings");
                Console.WriteLine("Error writing app settings: " + ex.Message);
            }
        }

        public JObject LoadJsonFromFile(string filePath)
        {
            using (StreamReader file = File.OpenText(filePath))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                return (JObject)JToken.ReadFrom(reader);
            }
        }

        /// <summary>
        /// Walks the tree depth first and sets each matching property it reaches to a string,
        /// whatever its old type. The return leaves only the current object: in {"k":1,"c":{"k":2}}
        /// only the top k changes, but in {"a":{"k":1},"b":{"k":2}} both change.
        /// </summary>
        public void UpdateJsonValue(JToken json, string key, string newValue)
        {
            foreach (JToken child in json.Children())
            {
                if (child is JProperty property)
                {
                    if (property.Name == key)
                    {
                        property.Value = newValue;
                        return; // Assuming unique keys, once found and updated, we can exit
                    }
                    else if (property.Value.Type == JTokenType.Object || property.Value.Type == JTokenType.Array)
                    {
                        UpdateJsonValue(property.Value, key, newValue);
                    }
                }
                // Elements of an array are objects or arrays, not properties.
                else if (child.Type == JTokenType.Object || child.Type == JTokenType.Array)
                {
                    UpdateJsonValue(child, key, newValue);
                }
            }
        }
        public void SaveJsonToFile(JObject json, string filePath)
        {
            // CreateText truncates the file. JsonTextWriter does no formatting by default, so the
            // output is compact, unlike the indented output of the settings writers.
            using (StreamWriter file = File.CreateText(filePath))
            using (JsonTextWriter writer = new JsonTextWriter(file))
            {
                json.WriteTo(writer);
            }
        }
        public string ReadFromConfig(string key, string fileName)
        {

            string filePath = Path.Combine(_pathConstants.SharedFolder, fileName);
            if (!File.Exists(filePath))
            {
                using (var fs = File.Create(filePath))
                {

                }
            }
            string jsonData = OpenAndRead(filePath);
            if (string.IsNullOrEmpty(jsonData))
            {
                return "";
            }

            var jsonStruct = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(jsonData);

            // For a missing key, FirstOrDefault gives the default pair, whose Value is null. So a
            // missing key returns null, while an empty file returns "".
            var selected = jsonStruct.FirstOrDefault(x => x.Key == key);

            return selected.Value;
        }

        public string OpenAndRead(string path)
        {
            string message = "";
            // FileShare.Read lets other readers open the file during the read, but writers fail
            // until the stream closes.
            using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (fs.Length == 0)
                {
                    return message;
                }
                //asynchronously read the information from the file. 
                byte[] buffer = new byte[fs.Length];
                // The constructor flag only affects GetPreamble. GetString still decodes a leading
                // byte-order mark as the character U+FEFF.
                UTF8Encoding utf8 = new UTF8Encoding(true);
                IAsyncResult asyncResult = fs.BeginRead(buffer, 0, buffer.Length, null, null);
                int numBytesToRead = fs.EndRead(asyncResult);
                message = utf8.GetString(buffer, 0, numBytesToRead); //displaying the text from the file.
            }
            return message;
        }

        public string ReadFromAppSettings(string key)
        {
            // Value is null when the key is missing. Nested keys use the colon form.
            return _configRoot.GetSection(key).Value;
        }

        public IConfigurationSection ReadFromConfigurationSection(string key)
        {
            return _configRoot.GetSection(key);
        }


        /// <summary>
        /// Same merge as AddOrUpdateAppSettings, but it writes through a .tmp file and rethrows
        /// after logging. Keys split on ':' may have any depth, and a missing file is treated as an
        /// empty object.
        /// </summary>
        public void AddOrUpdateAppSettings_Copy(Dictionary<string, object> settings, string filePath)
        {
            try
            {
                // Read existing JSON
                var json = File.Exists(filePath) ? File.ReadAllText(filePath) : "{}";
                var jsonObj = JObject.Parse(json);

                foreach (var entry in settings)
                {
                    var keys = entry.Key.Split(':');
                    JObject current = jsonObj;

                    // Traverse or create the nested structure
                    for (int i = 0; i < keys.Length - 1; i++)
                    {
                        var key = keys[i];
                        // An intermediate value that is not an object is replaced, and its old
                        // value is lost. With {"A":"x"}, setting "A:B:C" to 5 gives
                        // {"A":{"B":{"C":5}}}.
                        if (current[key] == null || current[key].Type != JTokenType.Object)
                        {
                            current[key] = new JObject();
                        }
                        current = (JObject)current[key];
                    }

                    // Set the final key to the value
                    var finalKey = keys[keys.Length - 1];
                    current[finalKey] = JToken.FromObject(entry.Value);
                }

                File.WriteAllText(filePath + ".tmp", jsonObj.ToString(Newtonsoft.Json.Formatting.Indented));
                File.Copy(filePath + ".tmp", filePath, true);
                File.Delete(filePath + ".tmp");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error updating app settings: " + ex.Message);
                Serilog.Log.Error(ex.Message, "Error updating app settings");
                throw;
            }
        }

        /// <summary>
        /// Merges like AddOrUpdateAppSettings_Copy but writes the file in place, creating it if
        /// needed. It logs and swallows every error.
        /// </summary>
        public void AddOrUpdateAppSettings(Dictionary<string, object> settings, string filePath)
        {
            try
            {
                Serilog.Log.Information("AddOrUpdateAppSettings");
                var json = File.Exists(filePath) ? File.ReadAllText(filePath) : "{}";
                var jsonObj = JObject.Parse(json);

                foreach (var entry in settings)
                {
                    var keys = entry.Key.Split(':');
                    JObject current = jsonObj;

                    for (int i = 0; i < keys.Length - 1; i++)
                    {
                        var key = keys[i];
                        if (current[key] == null || current[key].Type != JTokenType.Object)
                        {
                            current[key] = new JObject();
                        }
                        current = (JObject)current[key];
                    }

                    var finalKey = keys[keys.Length - 1];
                    current[finalKey] = JToken.FromObject(entry.Value);
                    Serilog.Log.Information("finalKey: " + finalKey);

                }
                // FileShare.None makes the open fail with IOException while another handle has the
                // file open. That error is caught and logged below.
                var fileStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                try
                {
                    // OpenOrCreate keeps the old bytes. Without truncation, a shorter new text
                    // would leave the tail of the old JSON after it.
                    fileStream.SetLength(0);
                    using (var streamWriter = new StreamWriter(fileStream))
                    {
                        streamWriter.Write(jsonObj.ToString(Newtonsoft.Json.Formatting.Indented));
                        Serilog.Log.Information("Write complete");
                    }
                }
                finally
                {
                    // Disposing the StreamWriter already closed the stream, and a second Dispose
                    // does nothing. This call covers a failure before the writer is created.
                    fileStream?.Dispose();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error updating app settings: " + ex.Message);
                Serilog.Log.Error("Error updating app settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Hashes the MAC address of the first interface in the returned list, so the ID changes if
        /// a different interface comes first. With no interfaces, the index throws
        /// IndexOutOfRangeException.
        /// </summary>
        public string GetUniqueUserId()
        {

            var networkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            var networkCardMac = networkInterfaces[0].GetPhysicalAddress().ToString();

            using (SHA256 sha256 = SHA256.Create())
            {
                // Combine data and hash it
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(networkCardMac));

                // Take the first 8 bytes of the hash to create a shorter ID
                string uniqueId = BitConverter.ToString(hashBytes).Replace("-", "").Substring(0, 16);
                return uniqueId;
            }

        }
    }
}
