/*
 * Loads optional development settings from a JSON list of key/value pairs in
 * SOLNOTEC.Development.flag in the SOLNOTEC data folder. When that file is absent, the list stays
 * empty, isDeveloping is false and every lookup returns its fallback.
 */
using SOLNOTEC.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace SOLNOTEC.License
{
    public class Developing
    {
        public bool isDeveloping { get { return _values.Count > 0; } }

        private List<DebugEntry> _values { get; set; } = new List<DebugEntry>();

        public Developing()
        {
            string path = SOLNOTECFile.getSOLNOTECDirectory + "SOLNOTEC.Development.flag";
            FileInfo f = new FileInfo(path);
            if (!f.Exists) return;
            var data = File.ReadAllText(path);
            _values = JsonConvert.DeserializeObject<List<DebugEntry>>(data);
        }

        public string getParameter(string key, string useInstead = "")
        {
            DebugEntry entry = _values.Find(x => x.key == key);
            return entry == null ? useInstead : entry.value;
        }
        
        /// <summary>
        /// The fallback is used only when the key is missing; Convert.ToInt32 throws on a stored
        /// value that is not a whole number.
        /// </summary>
        public int getParameter(string key, int useInstead = 0)
        {
            DebugEntry entry = _values.Find(x => x.key == key);
            return entry == null ? useInstead : Convert.ToInt32(entry.value);
        }
    }

    public class DebugEntry
    {
        public string key { get; set; }
        public string value { get; set; }
    }
}
