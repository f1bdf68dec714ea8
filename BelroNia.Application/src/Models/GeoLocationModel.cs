/*
 * Holds a location lookup result under lowercase property names. Every string field starts as an
 * empty string and lat and lon start at zero, so an unset field reads as empty or zero rather than
 * null.
 */
namespace BelroNia.Application.Models;

public class GeoLocationModel
{
    public string status { get; set; } = string.Empty;
    public string country { get; set; } = string.Empty;
    public string countryCode { get; set; } = string.Empty;
    public string region { get; set; } = string.Empty;
    public string regionName { get; set; } = string.Empty;
    public string city { get; set; } = string.Empty;
    public string zip { get; set; } = string.Empty;
    public double lat { get; set; }
    public double lon { get; set; }
    public string timezone { get; set; } = string.Empty;
    public string isp { get; set; } = string.Empty;
    public string org { get; set; } = string.Empty;
    public string query { get; set; } = string.Empty;

}
