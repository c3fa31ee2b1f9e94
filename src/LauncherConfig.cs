/*
 * Reads launcher.ini once into a dictionary that Load fills and Get and GetBool query. A missing
 * file or key yields the caller's fallback.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ChronicleLauncher
{
    /// <summary>
    /// The "key = value" settings of launcher.ini; a missing file or key gives the caller's fallback.
    /// </summary>
    internal sealed class LauncherConfig
    {
        /// <summary>
        /// Keys match with the default, case-sensitive comparer. A key repeated later in the file
        /// overwrites the earlier value.
        /// </summary>
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static LauncherConfig Load(string path)
        {
            LauncherConfig config = new LauncherConfig();
            if (!File.Exists(path)) return config;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                int separator = line.IndexOf('=');
                // Comments, [section] headers and lines without a key are skipped.
                if (line.StartsWith("#") || line.StartsWith(";") || line.StartsWith("[") || separator <= 0) continue;
                // The split is at the first '=', so a value may itself hold '=': "a = b=c" gives
                // key "a" and value "b=c".
                config.values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            return config;
        }
        public string Get(string key, string fallback)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : fallback;
        }
        public bool GetBool(string key, bool fallback)
        {
            // A missing key comes back as "", which matches none of the four words and so yields
            // the fallback; "TRUE" counts as true.
            string value = Get(key, "").ToLowerInvariant();
            if (value == "true" || value == "1") return true;
            if (value == "false" || value == "0") return false;
            return fallback;
        }
    }
}
