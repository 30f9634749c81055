/*
 * Unpacks the downloaded 7z archive into the install folder. It copies an embedded 7zr.exe into a
 * fresh temp folder and runs it into an "_unpacking" folder inside the install folder, turning its
 * percentage output into Percent calls and its stderr text into user messages. It then finds the
 * folder holding the client, moves that folder's contents up into the install folder and confirms
 * the result with Engine.IsClient. The temp folder is removed in finally; the unpack folder is
 * removed after the move, or at the start of the next run if a run failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DorveNia
{
    internal class Extractor
    {
        public Action<string> Log = delegate { };
        public Action<int> Percent = delegate { };

        public void Run(string archive, string installDir, CancellationToken ct)
        {
            Directory.CreateDirectory(installDir);
            // Eight random hex characters keep separate runs, or leftovers from crashed runs, from
            // sharing a folder.
            string tmp = Path.Combine(Path.GetTempPath(), "LanveTro-7z-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string unpack = Path.Combine(installDir, "_unpacking"); // same drive as the game folder, then files are moved
            try {
                Directory.CreateDirectory(tmp);
                string sevenZr = Path.Combine(tmp, "7zr.exe");
                // The tool is written out from the installer's own resources on every run, so no
                // separately installed copy is needed.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("7zr.exe"))
                using (FileStream f = File.Create(sevenZr)) s.CopyTo(f);

                // Clearing leftovers first keeps stale files from an earlier failed run out of
                // this run's result.
                if (Directory.Exists(unpack)) { // a half-done unpack from a failed earlier try - delete it first
                    Log("(removing an unfinished earlier unpack)");
                    Directory.Delete(unpack, true);
                }
                Directory.CreateDirectory(unpack);
                // x extracts with full paths and -y answers every prompt with yes; -bsp1 and -bso1
                // send progress and messages to stdout, and -bse2 sends errors to stderr. The
                // quotes keep paths with spaces intact.
                var si = new ProcessStartInfo(sevenZr) {
                    Arguments = "x -y -bsp1 -bso1 -bse2 -o\"" + unpack + "\" \"" + archive + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = tmp
                };
                var err = new StringBuilder();
                var all = new StringBuilder();
                int lastPct = -1;
                using (Process p = new Process { StartInfo = si }) {
                    try { p.Start(); }
                    catch (Exception e) { throw new PlainError("Could not start the unpacking tool (7-Zip). If your antivirus showed a message, choose Allow, then click Try again.\r\n(" + e.Message + ")", retry: true); }
                    // stderr is read asynchronously while stdout is read below, so neither pipe
                    // can fill up and stall 7-Zip; the lock is needed because the handler runs on
                    // another thread.
                    p.ErrorDataReceived += delegate(object o, DataReceivedEventArgs e) { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
                    p.BeginErrorReadLine();

                    // Cancel must really stop 7-Zip, not only the reading of its output.
                    using (ct.Register(delegate { try { if (!p.HasExited) p.Kill(); } catch { } })) {
                        // When Cancel kills 7-Zip, stdout reaches its end and the read loop below
                        // finishes.
                        StreamReader so = p.StandardOutput;
                        char[] cbuf = new char[4096];
                        var win = new StringBuilder();
                        int n;
                        var pct = new Regex(@"(\d{1,3})%");
                        // 7-Zip redraws its progress with backspaces, so the text is kept in a
                        // window and the last "NN%" in it wins; for example, "12% 3 - a.dat  37%"
                        // gives 37. The window is cleared after a match and trimmed to its last
                        // 512 characters once it passes 8192.
                        while ((n = so.Read(cbuf, 0, cbuf.Length)) > 0) {
                            win.Append(cbuf, 0, n);
                            if (win.Length > 8192) win.Remove(0, win.Length - 512);
                            MatchCollection m = pct.Matches(win.ToString());
                            if (m.Count > 0) {
                                int v = int.Parse(m[m.Count - 1].Groups[1].Value);
                                // Repeated values and values above 100 are not reported.
                                if (v != lastPct && v <= 100) { lastPct = v; Percent(v); }
                                win.Clear();
                            }
                            all.Append(cbuf, 0, n);
                            // Keeps only the recent tail of the output, 2000 to 4000 characters,
                            // for the final log line.
                            if (all.Length > 4000) all.Remove(0, all.Length - 2000);
                        }
                        // Waiting for exit makes ExitCode available below.
                        p.WaitForExit();
                    }
                    // A kill leaves a non-zero exit code, so Cancel is checked before the exit
                    // code is read as an error.
                    if (ct.IsCancellationRequested) {
                        Log("(7-Zip stopped: cancelled, exit code " + p.ExitCode + ")");
                        ct.ThrowIfCancellationRequested();
                    }

                    // The character class [\b] matches backspace, so progress redraws become line
                    // breaks.
                    string outp = Regex.Replace(all.ToString(), @"[\b]+", "\n");
                    if (p.ExitCode != 0) {
                        Log("(7-Zip exit code " + p.ExitCode + ")");
                        Log("(" + err.ToString().Trim().Replace("\r\n", " | ") + ")");
                        string el = err.ToString().ToLowerInvariant();
                        // stderr text is matched in order: disk full, then access denied, then
                        // archive damage, then a generic message; every case is retryable.
                        if (el.Contains("not enough space") || el.Contains("disk full") || el.Contains("there is not enough space"))
                            throw new PlainError("The disk is full. Free up some space (about 6 GB is needed) and click Try again.", retry: true);
                        if (el.Contains("access") && el.Contains("denied"))
                            throw new PlainError("Windows or your antivirus did not allow the game files to be written.\r\nIf your antivirus showed a message, choose Allow, then click Try again.", retry: true);
                        if (el.Contains("crc") || el.Contains("data error") || el.Contains("headers error") || el.Contains("unexpected end"))
                            throw new PlainError("The downloaded game file is damaged. Click Try again to download it again.", retry: true);
                        throw new PlainError("Unpacking the game did not work (7-Zip error " + p.ExitCode + ").\r\nIf your antivirus showed a message, choose Allow, then click Try again.", retry: true);
                    }
                    // Logs only the text after the last "Everything is Ok", with whitespace
                    // collapsed.
                    Log("(7-Zip: " + Regex.Replace(outp, @"\s+", " ").Trim().Split(new[] { "Everything is Ok" }, StringSplitOptions.None).Last().Trim() + ")");
                }
                // Reports 100 even when 7-Zip's last printed percentage was lower.
                Percent(100);

                // The archive can keep the files at the top, or inside a wrapper folder.
                string clientDir = FindClientDir(unpack);
                if (clientDir == null)
                    throw new PlainError("The game files were unpacked, but launcher.exe is missing.\r\n" +
                                         "Your antivirus may have removed it: open the antivirus, restore / allow the file, then click Try again.", retry: true);
                // Logs the path relative to the unpack folder; for example, launcher.exe in
                // _unpacking\Game logs "Game".
                string layout = clientDir.Length > unpack.Length ? clientDir.Substring(unpack.Length).TrimStart('\\') : "(top level)";
                Log("(archive layout: launcher.exe found in " + layout + ")");

                // The contents are moved, not the folder, so a wrapper folder's files land
                // directly in installDir.
                MoveContents(clientDir, installDir);
                // A leftover unpack folder is only logged here; the next run deletes it before
                // unpacking.
                try { Directory.Delete(unpack, true); } catch (Exception e) { Log("(could not remove " + unpack + ": " + e.Message + ")"); }

                // Checks the final folder again, since the move could have left files behind.
                if (!Engine.IsClient(installDir))
                    throw new PlainError("The game files were unpacked, but launcher.exe or client.dll is missing in " + installDir + ".\r\n" +
                                         "Your antivirus may have removed it: restore / allow the file, then click Try again.", retry: true);
                Log("OK  Game unpacked into " + installDir);
            } finally {
                // Removes the copied tool even after an error or Cancel.
                try { Directory.Delete(tmp, true); } catch { }
            }
        }

        /// <summary>
        /// Checks the root, then depths 1 to 3, and returns the first client folder found at the
        /// shallowest depth. Depth is the number of separators in the path below root; for example,
        /// root\A\B has "\A\B", which is depth 2. Each depth pass lists all subfolders again.
        /// </summary>
        private static string FindClientDir(string root)
        {
            if (Engine.IsClient(root)) return root;
            // look up to three folder levels down, the shallowest level first
            for (int depth = 1; depth <= 3; depth++) {
                string hit = Directory.GetDirectories(root, "*", SearchOption.AllDirectories)
                    .Where(d => d.Substring(root.Length).Count(c => c == Path.DirectorySeparatorChar) == depth)
                    .FirstOrDefault(Engine.IsClient);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Moves files, replacing existing ones, and merges folders: a folder that is missing at
        /// the target is moved whole, and one that exists is merged recursively.
        /// </summary>
        private static void MoveContents(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src)) {
                string to = Path.Combine(dst, Path.GetFileName(f));
                // Setting the attributes to Normal clears read-only, which would otherwise make
                // File.Delete fail.
                if (File.Exists(to)) { File.SetAttributes(to, FileAttributes.Normal); File.Delete(to); }
                File.Move(f, to);
            }
            foreach (string d in Directory.GetDirectories(src)) {
                string to = Path.Combine(dst, Path.GetFileName(d));
                // Folders named _unpacking are skipped and stay in place.
                if (string.Equals(Path.GetFileName(d), "_unpacking", StringComparison.OrdinalIgnoreCase)) continue;
                if (!Directory.Exists(to)) Directory.Move(d, to); else MoveContents(d, to);
            }
        }
    }
}
