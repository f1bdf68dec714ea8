// Stand-in for the Windows registry (Microsoft.Win32.Registry, RegistryKey) on machines without
// one: only the members BelroNia calls, read from a JSON file of keys and their values, e.g.
// { "HKEY_LOCAL_MACHINE\\Software\\...\\Noxturnal_is1": { "InstallLocation": "/opt/noxturnal" } }.
// The file is named by the environment variable WINDOWS_REGISTRY_FILE.
using System.Text.Json;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE");
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly string _name;

        internal RegistryKey(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Null when no key of the file lies at or below the path, as for a missing key.
        /// </summary>
        public RegistryKey? OpenSubKey(string name)
        {
            var path = _name + "\\" + name.Trim('\\');
            return ReadKeys().Keys.Any(k => k.Equals(path, StringComparison.OrdinalIgnoreCase)
                || k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)) ? new RegistryKey(path) : null;
        }

        public object? GetValue(string name)
        {
            var key = ReadKeys().FirstOrDefault(k => k.Key.Equals(_name, StringComparison.OrdinalIgnoreCase)).Value;
            return key != null && key.TryGetValue(name, out var value) ? value : null;
        }

        /// <summary>Nothing to release: the file is read on each call.</summary>
        public void Dispose()
        {
        }

        private static Dictionary<string, Dictionary<string, string>> ReadKeys()
        {
            var file = Environment.GetEnvironmentVariable("WINDOWS_REGISTRY_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return new Dictionary<string, Dictionary<string, string>>();
            }
            return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file))!;
        }
    }
}
