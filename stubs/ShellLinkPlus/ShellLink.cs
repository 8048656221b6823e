// Stand-in for ShellLinkPlus, the Windows shell-link (.lnk) library, which no package registry serves.
// A link file here holds its properties as "Name=value" lines: Save writes them and Load reads them back.
using System;
using System.Collections.Generic;
using System.IO;

namespace ShellLinkPlus
{
    public class ShellLink
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public string TargetPath { get { return Get("TargetPath"); } set { _values["TargetPath"] = value; } }
        public string WorkingDirectory { get { return Get("WorkingDirectory"); } set { _values["WorkingDirectory"] = value; } }
        public string Arguments { get { return Get("Arguments"); } set { _values["Arguments"] = value; } }
        public string IconPath { get { return Get("IconPath"); } set { _values["IconPath"] = value; } }
        public string Description { get { return Get("Description"); } set { _values["Description"] = value; } }
        public string AppUserModelID { get { return Get("AppUserModelID"); } set { _values["AppUserModelID"] = value; } }

        private string Get(string name)
        {
            string value;
            return _values.TryGetValue(name, out value) && value != null ? value : "";
        }

        /// <summary>
        /// Writes the link; as on Windows, a link into a folder that does not exist fails.
        /// </summary>
        public void Save(string path)
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> v in _values)
            {
                lines.Add(v.Key + "=" + v.Value);
            }
            File.WriteAllLines(path, lines);
        }

        public void Load(string path)
        {
            _values.Clear();
            foreach (string line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                if (i > 0)
                {
                    _values[line.Substring(0, i)] = line.Substring(i + 1);
                }
            }
        }
    }
}
