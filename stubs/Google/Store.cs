// Stand-in for Google's servers behind the Calendar v3 and Drive v2 client libraries: calendars,
// events, Drive files and watch channels are JSON files under $STANDIN_DATA/google.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Google.Apis.StandIn
{
    public static class Store
    {
        public static string Folder(params string[] parts)
        {
            string dir = Path.Combine(new[] { Environment.GetEnvironmentVariable("STANDIN_DATA") ?? ".", "google" }.Concat(parts).ToArray());
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static T Read<T>(string file) where T : class
        {
            // times are handed back as local time, as the client library does
            return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file), new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local }) : null;
        }

        public static IEnumerable<T> ReadAll<T>(string folder) where T : class
        {
            return Directory.GetFiles(folder, "*.json").Where(f => Path.GetFileName(f) != "calendar.json").Select(f => Read<T>(f));
        }

        public static void Write(string file, object value)
        {
            File.WriteAllText(file, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        public static string NewId() { return Guid.NewGuid().ToString("N"); }
    }
}
