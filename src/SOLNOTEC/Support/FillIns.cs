/*
 * Loads per-assembly fill-in values from a JSON key/value list in the SOLNOTEC data folder and
 * looks them up by key with a fallback. The file name is the assembly's simple name, plus -paired
 * when given, so Foo with Room1 gives Foo-Room1.fillins. A missing file leaves the list empty, and
 * read or parse errors are logged through ErrorLog.
 */
using SOLNOTEC.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SOLNOTEC.Support
{
    public class FillIns
    {
        private List<FillInEntry> _values { get; set; } = new List<FillInEntry>();

        public FillIns(Assembly sender, string paired = "")
        {
            try
            {
                string[] parts = sender.FullName.Split(',');
                string path = SOLNOTECFile.getSOLNOTECDirectory + parts[0] + (string.IsNullOrEmpty(paired) ? "" : "-" + paired) + ".fillins";
                FileInfo f = new FileInfo(path);
                if (!f.Exists) return;
                var data = File.ReadAllText(path);
                _values = JsonConvert.DeserializeObject<List<FillInEntry>>(data);
            }
            catch (Exception e)
            {
                Crestron.SimplSharp.ErrorLog.Exception("SOLNOTEC Fillins", e);
            }
        }

        /// <summary>
        /// Keys match exactly and case-sensitively, and the first matching entry wins.
        /// </summary>
        public string getParameter(string key, string useInstead = "")
        {
            FillInEntry entry = _values.Find(x => x.key == key);
            return entry == null ? useInstead : entry.value;
        }
    }

    public class FillInEntry
    {
        public string key { get; set; }
        public string value { get; set; }
    }
}
