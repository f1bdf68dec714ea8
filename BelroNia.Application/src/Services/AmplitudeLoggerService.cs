/*
 * Posts analytics events to Amplitude's HTTP API and looks up the caller's geolocation, both
 * through one HttpClient that the instance owns and disposes in Dispose. TrackEvent builds a
 * single-event JSON body from several sources and posts it: a user id and location values read
 * through IApplicationLogic, an app version from configuration, and runtime OS details. Both
 * methods catch every exception and write it to the console, so a failed send or lookup never
 * reaches the caller.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using BelroNia.Application.Logic;
using BelroNia.Application.Models;
using System.Runtime.InteropServices;
using System.Text;

namespace BelroNia.Application.Services
{
    public class AmplitudeLoggerService : IAmplitudeLoggerService, IDisposable
    {
        private IConfiguration _configuration;
        private IApplicationLogic _applicationLogic;
        /// <summary>
        /// Sent as the api_key field of every body that TrackEvent posts.
        /// </summary>
        private readonly string ApiKey = "YOUR_AMPLITUDE_API_KEY";
        /// <summary>
        /// TrackEvent and GetCountryAsync share this client. After Dispose, calls to either method
        /// fail inside their try blocks and the failure is only logged.
        /// </summary>
        private HttpClient _client = new HttpClient();

        public AmplitudeLoggerService(IConfiguration configuration, IApplicationLogic applicationLogic)
        {
            _configuration = configuration;
            _applicationLogic = applicationLogic;
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        public async Task TrackEvent(string eventType, string message)
        {
            try
            {
                Console.WriteLine("TrackEvent");

                string uniqueUserId = _applicationLogic.GetUniqueUserId();

                string country = _applicationLogic.ReadFromAppSettings("Country");
                string longitude = _applicationLogic.ReadFromAppSettings("Longitude");
                string latitude = _applicationLogic.ReadFromAppSettings("Latitude");
                string city = _applicationLogic.ReadFromAppSettings("City");
                // The colon separates configuration sections, so this reads the key version under
                // the section Released. A missing key yields null, which Newtonsoft writes out as
                // JSON null.
                string appVersion = (_configuration.GetValue(typeof(string), "Released:version") as string);
                string currentOS = RuntimeInformation.OSDescription;
                string osName = GetOSName();
                string osVersion = System.Environment.OSVersion.Version.ToString();

                // Sent as event_properties. Newtonsoft writes timestamp as ISO 8601 text, while
                // the event's time field below is milliseconds since the Unix epoch.
                var eventProperties = new
                {
                    app_version = appVersion,
                    message = message,
                    timestamp = DateTime.UtcNow,
                    system_info = $"OS: {RuntimeInformation.OSDescription} Architecture: {RuntimeInformation.OSArchitecture}"
                };

                // The events array has exactly one element, so each call sends one event. The
                // configured version goes into both app_version and version_name.
                var amplitudeEventBody = new
                {
                    api_key = ApiKey,
                    events = new[]
                    {
                        new
                        {
                            app_version = appVersion,
                            platform = currentOS,
                            os_name = osName,
                            os_version = osVersion,
                            event_properties = eventProperties,
                            user_id = uniqueUserId,
                            city = city,
                            location_lat = latitude,
                            location_lng = longitude,
                            country = country,
                            version_name = appVersion,
                            event_type = eventType,
                            time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                        }
                    }
                };

                var json = JsonConvert.SerializeObject(amplitudeEventBody);

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                Console.WriteLine("Connect to amplitude");

                // The request is awaited inside the try, so network errors and timeouts fall into
                // the catch below and are only logged.
                var response = await _client.PostAsync("https://api.amplitude.com/2/httpapi", content);

                // A non-success status is printed but not thrown, and the response body is never
                // read.
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Failed to send event: {response.StatusCode}");
                }
                Console.WriteLine("finished");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Logging to Amplitude failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks Windows, then Linux, then macOS; any other platform is reported as Unknown.
        /// </summary>
        private static string GetOSName()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return "Windows";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return "Linux";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return "macOS";
            return "Unknown";
        }

        /// <summary>
        /// The response is mapped with System.Text.Json, whose default matching is case-sensitive.
        /// GeoLocationModel's property names must therefore match the response fields exactly, or
        /// carry name attributes.
        /// </summary>
        public async Task<GeoLocationModel> GetCountryAsync()
        {
            try
            {
                string apiUrl = $"http://ip-api.com/json";

                var response = await _client.GetAsync(apiUrl);
                // A non-success status becomes an exception here, so it takes the same empty-model
                // fallback as a network failure.
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();

                // A JSON null body deserializes to null and is replaced with an empty model.
                // Together with the catch, this means the result is never null.
                return System.Text.Json.JsonSerializer.Deserialize<GeoLocationModel>(content) ?? new GeoLocationModel();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error retrieving country: " + ex.Message);

                return new GeoLocationModel();
            }
        }
    }
}
