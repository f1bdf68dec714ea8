/*
 * Contract for sending events to Amplitude and looking up a country as a GeoLocationModel.
 */
using BelroNia.Application.Models;

namespace BelroNia.Application.Services
{
    public interface IAmplitudeLoggerService :IDisposable
    {
        Task TrackEvent(string eventType, string message);
        Task<GeoLocationModel> GetCountryAsync();
    }
}
