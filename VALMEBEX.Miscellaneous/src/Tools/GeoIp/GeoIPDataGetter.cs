/*
 * Looks up the caller's location through an HTTP service and answers whether its country is in a
 * fixed list. Instance lazily builds one shared getter that fetches the raw reply. GeoData lazily
 * parses that reply into GeoIpData and falls back to empty strings when the fetch or the parse
 * fails. The parsed data lives in a static field, so the public constructor, given preset data,
 * replaces it for every instance, including Instance.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace VALMEBEX.Miscellaneous.Tools.GeoIp
{
    public class GeoIpDataGetter
    {
        private static readonly object Locker = new object();
        private static readonly string GeoipDetailedUrl = @"http://geoip.example/geoip_detailed.php";

        private static GeoIpDataGetter _instance;
        private static GeoIpData _data;

        private string _content;

        public string CurrentCountry
        {
            get { return GeoData.Country; }
        }

        private readonly string[] _goldenBillionForCrossAdv = new[]
        {
            "ES", "NL", "BE", "TW", "CH",
            "RU", "MX", "HK", "AT", "AR", 
            "PL", "IL", "DK", "SE", "US",
            "GB", "FR", "DE", "JP", "IT",
            "AU", "BR", "CA", "NO", "NZ"
        };

        private GeoIpDataGetter()
        {
            // _content is null at this point, so construction performs the blocking request with a
            // 30-second timeout.
            if (_content == null)
            {
                _content = RequestForGeoIpDataService();
            }
        }

        public GeoIpDataGetter(GeoIpData geoIpData)
        {
            _data = geoIpData;
        }


        public static GeoIpDataGetter Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (Locker)
                    {
                        if (_instance == null)
                        {
                            _instance = new GeoIpDataGetter();
                        }
                    }
                }

                return _instance;
            }
        }


        public string Content
        {
            get
            {
                // An empty reply is requested again on each read until one succeeds.
                if (string.IsNullOrEmpty(_content))
                {
                    _content = RequestForGeoIpDataService();
                }

                return _content;
            }
        }

        public GeoIpData GeoData
        {
            get { return _data ?? (_data = GetGeoIpData()); }
        }


        public bool IsRichCountryForCrossAdvertizing()
        {
            // With the empty fallback country, this check is false.
            return _goldenBillionForCrossAdv.Contains(CurrentCountry);
        }

        private GeoIpData GetGeoIpData()
        {
            var defaultValue = new GeoIpData("", "", "");
            try
            {
                var geoInfo = JsonConvert.DeserializeObject<GeoIpData>(Content);
                // A JSON null reply yields null and also falls back to the empty default.
                if (geoInfo != null)
                {
                    return geoInfo;
                }
            }
            catch (Exception)
            {
            }

            return defaultValue;
        }

        private string RequestForGeoIpDataService()
        {
            var result = string.Empty;
            try
            {
                result = new GetRequester(GeoipDetailedUrl).GetResult(30);
            }
            catch (Exception)
            {
            }
            return result;
        }
    }
}
