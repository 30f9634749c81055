using System;
using System.Collections.Generic;

namespace DorveNia
{
    // One place the game file can be downloaded from.
    // Google Drive direct-download URLs are https://drive.usercontent.google.com/download?id=<FILE ID>&export=download
    //   - for big files add "&confirm=t" (Google shows an "are you sure?" page otherwise)
    internal class Source
    {
        /// <summary>
        /// Set only by a drive-id line; when true, Url holds a file id rather than a full address.
        /// </summary>
        public bool Drive;
        public string Url;       // Google Drive file id, or the full mirror URL
        public bool NoConfirm;   // leave out "&confirm=t" in the Google Drive URL

        public string Label {
            // Mirror URLs must be absolute: new Uri throws on a relative or malformed value.
            get { return Drive ? "Google Drive" : new Uri(Url).Host; }
        }
        public string FirstUrl {
            get {
                // The id is escaped so an id holding '&' or '=' cannot add query parameters.
                return Drive
                    ? "https://drive.usercontent.google.com/download?id=" + Uri.EscapeDataString(Url)
                      + "&export=download" + (NoConfirm ? "" : "&confirm=t")
                    : Url;
            }
        }
    }

    internal class SourceConfig
    {
        public List<Source> Sources = new List<Source>();
        public string FileName = "MxO_7.6005.7z";
        public long Size;
        public string Sha256;

        /// <summary>
        /// Unknown keys, lines without '=', lines starting with '=' and empty values are skipped.
        /// Sources keep file order, and each drive-id or mirror line adds one; later file, size or
        /// sha256 lines overwrite earlier ones.
        /// </summary>
        public static SourceConfig Parse(string text)
        {
            var cfg = new SourceConfig();
            foreach (var raw in text.Split('\n')) {
                string line = raw.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();
                if (val == "") continue;
                switch (key) {
                    case "drive-id": cfg.Sources.Add(new Source {Drive = true, Url = val}); break;
                    case "mirror":   cfg.Sources.Add(new Source {Url = val}); break;
                    case "file":     cfg.FileName = val; break;
                    // A size that is not a whole number throws FormatException out of Parse.
                    case "size":     cfg.Size = long.Parse(val); break;
                    // Upper-cased to match the hex string Sha256File returns, which is compared
                    // with ==.
                    case "sha256":   cfg.Sha256 = val.ToUpperInvariant(); break;
                }
            }
            return cfg;
        }
    }
}
