/*
 * Holds one static default URL that any code can read or replace.
 */
using System.Net.Http;
using GPSTracking;
using Newtonsoft.Json;

namespace GPSTracking
{
    public class WebHelpers
    {
        public static string DefaultUrl { get; set; }
    }
}
