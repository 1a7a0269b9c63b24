/*
 * Holds the country, region and city of a geo-IP lookup, which Json.NET reads from the JSON fields
 * country, region and city.
 */
using Newtonsoft.Json;

namespace VALMEBEX.Miscellaneous.Tools.GeoIp
{
    public class GeoIpData
    {
        [JsonProperty("country")]
        public string Country { get; set; }

        [JsonProperty("region")]
        public string Region { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        public GeoIpData(string country, string region, string city)
        {
            Country = country;
            Region = region;
            City = city;
        }
    }
}
