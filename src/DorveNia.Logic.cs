/*
 * Points a game folder's text config and one entry of its binary pack file at another server, and
 * can undo both changes. UserOpts treats the config as pieces split after each newline that keep
 * their endings, so joining them gives back the same text. Apply marks the player's own server
 * lines off and appends a delimited block, and Strip removes such blocks and unmarks those lines.
 * BlockValue reads a value back from the block, and LaunchArgs builds matching command-line
 * overrides. SentinelBox finds a fixed-length UTF-16LE string entry by its 8-byte header and
 * overwrites only its text, checking the write by reading it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DorveNia
{
    internal static class UserOpts
    {
        /// <summary>
        /// Only BeginStart is used to detect a block, so the wording after it can change without
        /// breaking Strip, HasBlock or BlockValue.
        /// </summary>
        public const string Begin = "# BEGIN MXO-REVIVED (added by the MxO Revived setup - remove with its Undo button, or LanveTro-Setup.exe --undo)";
        public const string BeginStart = "# BEGIN MXO-REVIVED";
        public const string End = "# END MXO-REVIVED";
        // Player lines the setup switches off get this mark put in front
        // (the undo finds them by this mark).
        public const string OffMark = "#MXO-REVIVED-OFF# ";
        public const int StartWidth = 1024, StartHeight = 768;
        public const string ForumUrl = "https://forum.server.example/";     // help/back-to-forum
        public const string SignupUrl = "https://signup.server.example/";   // sign-up button in-game

        /// <summary>
        /// Splits after every '\n' with a lookbehind, so each piece keeps its own ending and empty
        /// pieces are dropped; "a\r\nb" gives ["a\r\n", "b"].
        /// </summary>
        public static List<string> Parts(string raw)
        {
            if (raw.Length == 0) return new List<string>();
            return Regex.Split(raw, @"(?<=\n)").Where(p => p.Length > 0).ToList();
        }
        public static bool HasBlock(string raw)
        {
            return Parts(raw).Any(p => WithoutEnding(p).Trim().StartsWith(BeginStart));
        }
        /// <summary>
        /// The list begins with Begin and ends with End. The ports are fixed at 11000 and 10000,
        /// and the screen lines come last, only when screen is true.
        /// </summary>
        public static List<string> BlockLines(string host, string marginSuffix, bool screen)
        {
            var l = new List<string> {
                Begin,
                "# Points this game folder at the MxO Revived server (no hosts-file lines needed). Run the setup again to update it.",
                "AuthServerDNSName = \"" + host + "\"",
                "AuthServerPort = 11000",
                "MarginServerDNSSuffix = \"" + marginSuffix + "\"",
                "MarginServerPort = 10000",
                "PatchServerDNSName = \"" + host + "\"",
                "PatchNotesURL = \"http://" + host + "/notes\"",
                "CommunityButtonURL = \"" + ForumUrl + "\"",
                "AccountButtonURL = \"" + SignupUrl + "\"",
                "SupportButtonURL = \"" + ForumUrl + "\"",
                "InactiveAccountURL = \"" + SignupUrl + "\"",
                "NeverLoggedInURL = \"" + ForumUrl + "\""
            };
            if (screen) { l.Add("ScreenWidth = " + StartWidth); l.Add("ScreenHeight = " + StartHeight); }
            l.Add(End); return l;
        }
        /// <summary>
        /// A key is an identifier at the line start followed by '='. Lines starting with '#',
        /// including OffMark lines, never yield a key, so marked-off lines are neither marked again
        /// nor counted as screen settings.
        /// </summary>
        private static readonly Regex KeyRx = new Regex(@"^\s*([A-Za-z_][A-Za-z0-9_]*)\s*=");
        /// <summary>
        /// These are the same eleven keys the block writes, matched case-insensitively.
        /// </summary>
        public static readonly string[] ServerKeys = { "AuthServerDNSName", "AuthServerPort",
            "MarginServerDNSSuffix", "MarginServerPort", "PatchServerDNSName", "PatchNotesURL",
            "CommunityButtonURL", "AccountButtonURL", "SupportButtonURL", "InactiveAccountURL",
            "NeverLoggedInURL" };

        private static string Key(string line)
        {
            var m = KeyRx.Match(line);
            return m.Success ? m.Groups[1].Value : null;
        }
        private static bool IsServerKey(string k)
        {
            return k != null && ServerKeys.Any(s => string.Equals(s, k, StringComparison.OrdinalIgnoreCase));
        }
        private static bool IsScreenKey(string k)
        {
            return k != null && (k.Equals("ScreenWidth", StringComparison.OrdinalIgnoreCase) ||
                                 k.Equals("ScreenHeight", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Removes every trailing CR and LF, so comparisons ignore whether a line ended in CRLF, LF
        /// or nothing.
        /// </summary>
        private static string WithoutEnding(string part)
        {
            return part.TrimEnd('\r', '\n');
        }

        public static string Strip(string raw)
        {
            // Removes our block and the orphan end marks, and switches player
            // lines marked off back on.
            var parts = Parts(raw);
            var kept = new List<string>();
            for (int i = 0; i < parts.Count; i++)
            {
                string line = WithoutEnding(parts[i]);
                string p = line.Trim();
                // An End is looked for only up to the next start mark. When found, the loop jumps
                // past it, dropping the whole block including End.
                if (p.StartsWith(BeginStart))
                {
                    int end = -1;
                    for (int k = i + 1; k < parts.Count; k++)
                    {
                        string t = WithoutEnding(parts[k]).Trim();
                        if (t == End) { end = k; break; }
                        if (t.StartsWith(BeginStart)) break; // another block starts before this one ends
                    }
                    if (end >= 0) { i = end; continue; }
                    // No end mark: drop the comment lines and our server and screen
                    // lines that follow the start mark.
                    int m = i + 1;
                    while (m < parts.Count)
                    {
                        string t = WithoutEnding(parts[m]);
                        // The next block's start mark ends the scan; that block is handled on its own.
                        if (t.Trim().StartsWith(BeginStart)) break;
                        string lk = Key(t);
                        bool ours = !t.TrimStart().StartsWith("#") || t.StartsWith(OffMark);
                        if (ours && !(IsServerKey(lk) || IsScreenKey(lk))) break;
                        m++;
                    }
                    // Set to m - 1 because the for loop's i++ then resumes at line m.
                    i = m - 1;
                    continue;
                }
                if (p == End) continue;   // orphan delimiter
                // Cuts only the mark and keeps the line's original ending.
                if (line.StartsWith(OffMark)) { kept.Add(parts[i].Substring(OffMark.Length)); continue; }
                kept.Add(parts[i]);
            }
            return string.Concat(kept);
        }

        /// <summary>
        /// Any unmarked ScreenWidth or ScreenHeight line counts, including one inside an existing
        /// block.
        /// </summary>
        public static bool HasOwnScreen(string playerText)
        {
            return Parts(playerText).Any(p => IsScreenKey(Key(WithoutEnding(p))));
        }

        /// <summary>
        /// Each server-key line is prefixed with OffMark and counted, and other lines are copied
        /// unchanged. For "AuthServerPort = 1" the result is the marked line, then CRLF, then the
        /// block with screen lines, with switchedOff = 1 and screenAdded true.
        /// </summary>
        public static string Apply(string playerText, string host, string marginSuffix,
                                   out bool screenAdded, out int switchedOff)
        {
            var kept = new List<string>();
            switchedOff = 0;
            foreach (string part in Parts(playerText))
            {
                if (IsServerKey(Key(WithoutEnding(part)))) { kept.Add(OffMark + part); switchedOff++; continue; }
                kept.Add(part);
            }
            // The start size is only added when the player has set no screen size.
            screenAdded = !HasOwnScreen(playerText);
            string body = string.Concat(kept);
            // Makes the block start on its own line. An empty body gets no blank line in front.
            if (body.Length > 0 && !body.EndsWith("\n")) body += "\r\n";
            return body + string.Join("\r\n", BlockLines(host, marginSuffix, screenAdded)) + "\r\n";
        }

        /// <summary>
        /// Reads only the first block, from its start mark to End, or to the end of the text if End
        /// is missing. It returns the first case-insensitive key match, trimmed after the first
        /// '=', with one pair of surrounding quotes removed. It returns null when there is no block
        /// or no such key.
        /// </summary>
        public static string BlockValue(string raw, string key)
        {
            bool inside = false;
            foreach (string part in Parts(raw))
            {
                string l = WithoutEnding(part), t = l.Trim();
                if (!inside) { if (t.StartsWith(BeginStart)) inside = true; continue; }
                if (t == End) break;
                if (string.Equals(Key(l), key, StringComparison.OrdinalIgnoreCase))
                {
                    string v = l.Substring(l.IndexOf('=') + 1).Trim();
                    return v.Length >= 2 && v.StartsWith("\"") && v.EndsWith("\"")
                        ? v.Substring(1, v.Length - 2) : v;
                }
            }
            return null;
        }
        /// <summary>
        /// Characters from '!' to '~' are allowed except '"' and '+'. Only the four host-based
        /// settings are passed, each prefixed with '+'.
        /// </summary>
        public static string LaunchArgs(string host, string marginSuffix)
        {
            // Only printable ASCII without spaces, quotes or '+'; empty values are refused.
            foreach (string v in new[] { host, marginSuffix })
                if (string.IsNullOrEmpty(v) || v.Any(ch => char.IsWhiteSpace(ch) || ch == '"' || ch == '+' || ch < '!' || ch > '~'))
                    throw new ArgumentException("value not usable on the game's command line: \"" + v + "\"");
            return "-ignoreunknownvars +AuthServerDNSName " + host + " +MarginServerDNSSuffix " + marginSuffix
                + " +PatchServerDNSName " + host + " +PatchNotesURL http://" + host + "/notes";
        }
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// For each given line, removes only the last piece whose text equals it exactly, ignoring
        /// its ending. Duplicates in lines therefore remove that many occurrences, and absent lines
        /// are skipped.
        /// </summary>
        public static string RemoveExactLines(string raw, IList<string> lines)
        {
            var parts = Parts(raw);
            foreach (string line in lines)
            {
                for (int i = parts.Count - 1; i >= 0; i--)
                {
                    if (WithoutEnding(parts[i]) == line) { parts.RemoveAt(i); break; }
                }
            }
            return string.Concat(parts);
        }
    }

    // The game's newspaper-box address (sentinel.lith.thematrixonline.net) is a fixed
    // 41-char string table entry in zmisc_1.pkb, so the setup points it elsewhere
    // by rewriting those 82 UTF-16LE bytes in place.
    internal static class SentinelBox
    {
        /// <summary>
        /// Written with BitConverter as the first four bytes of the header that Find searches for.
        /// </summary>
        public const uint StringId = 1375731974u;          // the URL entry
        /// <summary>
        /// 41 UTF-16 chars take 82 bytes, and the two-byte null after them makes the 84-byte
        /// payload length.
        /// </summary>
        public const int Chars = 41;                       // fixed, never resized
        public const string Original = "http://sentinel.lith.thematrixonline.net/";
        public static string RelFile { get { return Path.Combine("packmaps", "zmisc_1.pkb"); } }

        // Padding after the path, cut to fit the fixed length.
        private const string Pad = "?lanvetro-sentinel-newspaper-box-000000000000";

        /// <summary>
        /// The URL is host plus 17 chars, so hosts over 24 chars give null. Shorter ones are filled
        /// from Pad, which begins with '?' so the filler reads as a query. For host "a.b", the 20
        /// chars are followed by 21 chars of Pad.
        /// </summary>
        public static string Url(string host)
        {
            string url = "http://" + host + "/sentinel/";
            if (url.Length > Chars) return null;
            return url.Length == Chars ? url : (url + Pad).Substring(0, Chars);
        }

        /// <summary>
        /// Recognizes any http URL containing "/sentinel/" while excluding the stock text.
        /// </summary>
        public static bool IsOurs(string s)
        {
            return s != null && s.StartsWith("http://") && s.Contains("/sentinel/") && s != Original;
        }

        // The entry is id(4) + payload length(4) + text; the payload is the
        // 41 chars plus a terminating null (length 84).
        public static long Find(string file, out string text)
        {
            text = null;
            byte[] d = File.ReadAllBytes(file);
            byte[] head = new byte[8];
            BitConverter.GetBytes(StringId).CopyTo(head, 0);
            BitConverter.GetBytes((uint)(Chars * 2 + 2)).CopyTo(head, 4);
            long found = -1;
            for (int i = 0; i + 8 + Chars * 2 + 2 <= d.Length; i++)
            {
                if (d[i] != head[0] || d[i + 1] != head[1] || d[i + 2] != head[2] || d[i + 3] != head[3]) continue;
                if (d[i + 4] != head[4] || d[i + 5] != head[5] || d[i + 6] != head[6] || d[i + 7] != head[7]) continue;
                if (found >= 0) return -2; // more than one match: ambiguous
                found = i + 8;
            }
            if (found < 0) return -1;
            if (d[found + Chars * 2] != 0 || d[found + Chars * 2 + 1] != 0) return -1;
            text = Encoding.Unicode.GetString(d, (int)found, Chars * 2);
            return found;
        }

        /// <summary>
        /// at is the text offset Find returns. Requiring exactly 41 chars from space to '~' keeps
        /// the write at 82 bytes, so the terminator is never touched.
        /// </summary>
        public static void Write(string file, long at, string text)
        {
            if (text.Length != Chars || text.Any(c => c < ' ' || c > '~'))
                throw new ArgumentException("bad newspaper address: " + text);
            byte[] b = Encoding.Unicode.GetBytes(text);
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                fs.Position = at;
                fs.Write(b, 0, b.Length);
                // Flush(true) forces the bytes to disk before the read-back. The loop tolerates
                // partial reads, and any difference throws IOException.
                fs.Flush(true); fs.Position = at;
                var back = new byte[b.Length];
                int n = 0;
                while (n < back.Length) { int m = fs.Read(back, n, back.Length - n); if (m <= 0) break; n += m; }
                if (!back.SequenceEqual(b)) throw new IOException("read-back differs");
            }
        }
    }
}
