using System;
using System.Globalization;

namespace Obvilin.ClientCommon.Core
{
    public static class SharedCountryInfo
    {
        public class CountryNameWithIsFallback
        {
            public bool IsKnownCountry { get; set; }

            /// <summary>
            /// True when no name was found and CountryNameOrFallbackString holds the code itself.
            /// </summary>
            public bool IsFallbackName { get; set; }

            public string CountryNameOrFallbackString { get; set; }

            public override string ToString()
            {
                return CountryNameOrFallbackString;
            }
        }

        /// <summary>
        /// The English name of the country with the given two-letter code; an unknown code falls
        /// back to the code itself.
        /// </summary>
        public static CountryNameWithIsFallback GetCountryNameWithIsFallback(string countryCode)
        {
            try
            {
                if (countryCode != null && countryCode.Length == 2)
                {
                    var region = new RegionInfo(countryCode);
                    return new CountryNameWithIsFallback { IsKnownCountry = true, IsFallbackName = false, CountryNameOrFallbackString = region.EnglishName };
                }
            }
            catch (ArgumentException)
            {
                // not a known region
            }
            return new CountryNameWithIsFallback { IsKnownCountry = false, IsFallbackName = true, CountryNameOrFallbackString = countryCode };
        }
    }
}
