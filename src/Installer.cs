using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DorveNia
{
    /// <summary>
    /// The job itself - find/move/download the game (or use the one that is already on the PC), then
    /// unpack it and set it all up, reporting as it goes. Nothing here touches the window.
    /// </summary>
    internal class Installer
    {
        public readonly Options O;
        public readonly Paths P;
        public readonly Engine E;
        public readonly SourceConfig Cfg;

        /// <summary>The game takes about 8 GB, so the download also needs about this much spare to be on the safe side.</summary>
        public const long NeedBytes = 8L << 30;

        public const string PausedText = "Nothing is lost: run the installer again (or click Continue) and it carries on where it stopped.";

        public Action<string> Log = delegate { };
        public Action<string, double> Progress = delegate { };       // (text, fraction 0..1)
        public Action<int, string> StepChanged = delegate { };       // (step 1..3, state: start/done/skip)
        /// <summary>The game folder the setup actually ran on (may differ from what was picked).</summary>
        public string LastClient;

        public Installer(Options o, Paths p)
        {
            O = o; P = p;
            E = new Engine(p);
            E.Log = delegate (string s) { Log(s); };

            byte[] config = Res("download-source.txt");
            Cfg = SourceConfig.Parse(Encoding.UTF8.GetString(config));
            // Test overrides (automatic testing only) - use a local file / a different size / none.
            if (o.TestUrl != null || o.TestDriveId != null) Cfg.Sources.Clear();
            if (o.TestDriveId != null) Cfg.Sources.Add(new Source { Drive = true, Url = o.TestDriveId, NoConfirm = o.DriveNoConfirm });
            if (o.TestUrl != null) Cfg.Sources.Add(new Source { Url = o.TestUrl });
            if (o.TestSize >= 0) Cfg.Size = o.TestSize;
            // "none" sets the hash to empty, which the download log reports as "(none)".
            if (o.TestSha != null) Cfg.Sha256 = o.TestSha == "none" ? "" : o.TestSha.ToUpperInvariant();
        }

        private static byte[] Res(string name)
        {
            // The resource name must match exactly how it is embedded in the assembly; otherwise
            // the stream is null and CopyTo throws.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        // Where the downloaded archive lives: next to the game folder (in its parent folder).
        public string DownloadDir(string dir) { return Path.GetDirectoryName(dir.TrimEnd('\\')) ?? dir; }
        public string PartFile(string dir) { return Path.Combine(DownloadDir(dir), Cfg.FileName + ".part"); }
        public string ArchiveFile(string dir) { return Path.Combine(DownloadDir(dir), Cfg.FileName); }

        // ---- is this a sensible folder to install into? ----

        public static string BadFolderReason(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return "Please choose an install folder.";
            string full;
            try { full = Path.GetFullPath(dir.Trim()); }
            catch { return "That is not a valid folder name."; }

            bool Under(Environment.SpecialFolder f)
            {
                string d = Environment.GetFolderPath(f);
                // Both sides end in a backslash before comparing, so "C:\Windows2" is not taken as
                // under "C:\Windows". An empty result means the special folder does not exist on
                // this PC, and then nothing is under it.
                return d != "" && (full.TrimEnd('\\') + "\\").StartsWith(d.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
            }

            // Not a drive-relative path like "X:foo" - that would really be taken relative to that drive's
            // current folder - and not a network path.
            if (!Path.IsPathRooted(dir.Trim()) || full.StartsWith(@"\\"))
                return "Please choose a folder on this PC, for example C:\\Games\\MxO Revived";
            // The root and the full path have the same length only when the path is a bare drive
            // such as "C:\".
            if (Path.GetPathRoot(full).TrimEnd('\\').Length == full.TrimEnd('\\').Length)
                return "Please choose a folder, not a whole drive (for example C:\\Games\\MxO Revived).";
            if (Under(Environment.SpecialFolder.Windows))
                return "Please do not install into the Windows folder.";
            if (Under(Environment.SpecialFolder.ProgramFiles) || Under(Environment.SpecialFolder.ProgramFilesX86))
                return "Please choose a folder outside \"Program Files\" - the game updates its own files and Windows blocks that there.\r\nFor example C:\\Games\\MxO Revived";
            if (full.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return "That folder name has characters Windows does not allow.";
            return null;
        }

        public static long FreeBytes(string dir)
        {
            // Any failure (bad path, drive missing or not ready) returns -1, which callers treat
            // as "unknown" rather than "full".
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace; }
            catch { return -1; }
        }

        public static string Gb(long b) { return (b / 1073741824.0).ToString("0.0") + " GB"; }

        // ---- the whole job ----

        public void Install(string dir, string existing, bool keepDownload, CancellationToken ct)
        {
            Log("Install folder: " + dir + (existing != null ? "   (using the existing game: " + existing + ")" : "") + (keepDownload ? "   keep download: yes" : ""));

            if (existing != null)
            {
                string client = Engine.IsClient(existing) ? Path.GetFullPath(existing) : E.CheckPicked(existing);
                if (client == null)
                    throw new PlainError("That folder does not have the game in it (launcher.exe and client.dll): " + existing, false);

                // The folder the user chose might be a different one than where the game actually is -
                // then make sure a proper MxO Revived folder exists there and put the game into it,
                // instead of editing the existing game where it is.
                string chosenDir = string.IsNullOrWhiteSpace(dir) ? null : Path.GetFullPath(dir.Trim()).TrimEnd('\\');
                // The existing game is set up in place only when it is already an own Revived
                // folder, when no folder was chosen, or when the chosen folder is the game's own
                // folder; otherwise the chosen folder gets its own copy.
                if (!Engine.IsOwnRevivedFolder(client, false, false) && chosenDir != null && !Engine.SameFolder(chosenDir, client))
                {
                    StepChanged(1, "skip");
                    // A game in the chosen folder that is not an own Revived folder is refused
                    // rather than set up, so a game used by other servers is never changed.
                    if (Engine.IsClient(chosenDir) && !Engine.IsOwnRevivedFolder(chosenDir, false, false))
                        throw new PlainError("The folder " + chosenDir + " already has a Matrix Online game in it that is not a separate MxO Revived folder. Choose a new or empty folder for MxO Revived (for example C:\\Games\\MxO Revived) - it gets its own folder, so it never interferes with ReJacked or other servers.", false);
                    if (Engine.IsClient(chosenDir))
                    {
                        Log("OK  The game is already in " + chosenDir + " - setting up that copy; " + client + " is not changed.");
                        StepChanged(2, "skip");
                    }
                    else
                    {
                        // The chosen folder is only validated here, where it is about to receive a
                        // copy; when it already holds the game it is reused as it stands.
                        string problem = BadFolderReason(dir);
                        if (problem != null) throw new PlainError(problem, false);
                        StepChanged(2, "start");
                        Progress("Copying the game ...", 0);
                        E.CopyGame(client, chosenDir, delegate (long done, long total, string rel)
                        {
                            ct.ThrowIfCancellationRequested();
                            // An empty source (total 0) shows 100% instead of dividing by zero.
                            // Cancellation is checked per copied item, so a cancel stops the copy
                            // between files.
                            Progress("Copying the game:  " + (total == 0 ? 100 : done * 100 / total) + "%", total == 0 ? 1 : (double)done / total);
                        });
                        StepChanged(2, "done");
                    }
                    RunSetup(chosenDir, false, ct, true);
                }
                else
                {
                    StepChanged(1, "skip"); StepChanged(2, "skip");
                    RunSetup(client, false, ct, false);
                }
                return;
            }

            string bad = BadFolderReason(dir);
            if (bad != null) throw new PlainError(bad, false);
            dir = Path.GetFullPath(dir.Trim()).TrimEnd('\\');

            bool installedByUs = false;
            // A leftover "_unpacking" folder marks an interrupted unpack, so the game files there
            // may be incomplete; that case goes through Download and Unpack again instead of being
            // reused.
            if (Engine.IsClient(dir) && !Directory.Exists(Path.Combine(dir, "_unpacking")))
            {
                Log("OK  The game is already in " + dir + " - no download needed.");
                StepChanged(1, "skip"); StepChanged(2, "skip");
            }
            else
            {
                Download(dir, ct);
                // Test-only exit: the part file stays as it is and no setup runs.
                if (O.DownloadOnly) { Log("(test: --test-download-only - stopping after the download)"); return; }
                Unpack(dir, keepDownload, ct);
                installedByUs = true;
            }
            RunSetup(dir, installedByUs, ct);
        }

        private void Download(string dir, CancellationToken ct)
        {
            StepChanged(1, "start");
            string part = PartFile(dir), final = ArchiveFile(dir);
            Directory.CreateDirectory(DownloadDir(dir));

            // an earlier (apparently complete) download may already be sitting in the folder
            if (!File.Exists(part) && File.Exists(final) && new FileInfo(final).Length == Cfg.Size)
            { Log("Found an earlier download (" + final + ") - using it."); File.Move(final, part); }

            long already = File.Exists(part) ? new FileInfo(part).Length : 0;
            long free = FreeBytes(dir);
            // Bytes already in the part file count against the 8 GB estimate. Capping at Cfg.Size
            // keeps an oversized part file from lowering the need further; e.g. 3 GB already
            // downloaded leaves 5 GB needed.
            long need = NeedBytes - Math.Min(already, Cfg.Size);
            Log("(free space on " + Path.GetPathRoot(dir) + ": " + Gb(free) + ", part file so far: " + Downloader.Mb(already) + ")");
            // A negative free value means the drive could not be read; the check is skipped rather
            // than blocking the install.
            if (free >= 0 && free < need)
                throw new PlainError("Not enough free space on drive " + Path.GetPathRoot(dir).TrimEnd('\\') + " - the game needs about 8 GB, there is " + Gb(free) + " free.\r\nFree up some space (or choose a folder on another drive) and click Try again.", true);

            Downloader d = new Downloader { Cfg = Cfg, PartFile = part, Log = delegate (string s) { Log(s); } };
            if (O.DropAfterMb >= 0) d.TestDropAfter = O.DropAfterMb * 1048576L;
            if (O.StopAfterMb >= 0) d.TestStopAfter = O.StopAfterMb * 1048576L;
            if (Cfg.Sources.Count > 0) Log("(download size " + Cfg.Size + " bytes, expected SHA-256 " + (string.IsNullOrEmpty(Cfg.Sha256) ? "(none)" : Cfg.Sha256) + ")");
            d.Progress = delegate (DownloadProgress pr)
            {
                string t = pr.Phase + ":  " + Downloader.Mb(pr.Done) + " of " + Downloader.Mb(pr.Total);
                if (pr.BytesPerSec > 1.0)
                {
                    t += "   (" + (pr.BytesPerSec / 1048576).ToString("0.0") + " MB/s";
                    double eta = (pr.Total - pr.Done) / pr.BytesPerSec;
                    // Under 90 seconds the time is shown in seconds; from then on in whole minutes
                    // rounded up, e.g. 125 s shows as "3 min".
                    t += ", about " + (eta >= 90 ? ((int)Math.Ceiling(eta / 60)).ToString() + " min" : ((int)eta).ToString() + " s") + " left)";
                }
                Progress(t, pr.Total > 0 ? (double)pr.Done / pr.Total : 0);
            };
            d.Run(ct);
            StepChanged(1, "done");
        }

        private void Unpack(string dir, bool keepDownload, CancellationToken ct)
        {
            StepChanged(2, "start");
            string part = PartFile(dir);
            long free = FreeBytes(dir);
            // Unpacking checks against 6 GB rather than NeedBytes because the archive already sits
            // on disk at this point.
            if (free >= 0 && free < (6L << 30))
                throw new PlainError("Not enough free space on drive " + Path.GetPathRoot(dir).TrimEnd('\\') + " to unpack the game - it needs about 6 GB, there is " + Gb(free) + " free.\r\nFree up some space and click Try again (the download is kept).", true);

            Log("Unpacking the game into " + dir + " (a few minutes) ...");
            Progress("Unpacking the game ...", 0);
            Extractor x = new Extractor { Log = delegate (string s) { Log(s); }, Percent = delegate (int pc) { Progress("Unpacking the game:  " + pc + "%", pc / 100.0); } };
            x.Run(part, dir, ct);

            if (keepDownload)
            {
                // rename the archive to its own file name (next to the game folder), so it can be unpacked again later
                string final = ArchiveFile(dir);
                try
                {
                    // Any earlier archive with the same name is removed first, because File.Move
                    // fails when the target exists. A failed rename is only logged, since the game
                    // itself is already unpacked.
                    if (File.Exists(final)) File.Delete(final);
                    File.Move(part, final);
                    Log("OK  The download is kept as " + final);
                }
                catch (Exception ex) { Log("(could not rename the download: " + ex.Message + ")"); }
            }
            else
            {
                try { File.Delete(part); Log("OK  The downloaded file was deleted (it is not needed any more)."); }
                catch (Exception ex) { Log("(could not delete " + part + ": " + ex.Message + ")"); }
            }
            StepChanged(2, "done");
        }

        /// <param name="selfContained">True when the game was copied by this installer from another folder
        /// into the chosen one (see "the folder the user chose might be a different one" above).</param>
        private void RunSetup(string client, bool installedByUs, CancellationToken ct, bool selfContained = false)
        {
            // Remember where the game ended up before anything can go wrong, so "Undo" still finds the right folder.
            LastClient = client;
            StepChanged(3, "start");
            Progress("Setting up MxO Revived ...", 1);

            // Copy this installer next to the backups, so "Undo" still works later even after the user has
            // deleted the installer they started.
            string kept = null;
            try
            {
                Directory.CreateDirectory(P.StateDir);
                kept = Path.Combine(P.StateDir, "LanveTro-Installer.exe");
                string self = Application.ExecutablePath;
                // The copy is skipped when the installer is already running from that copy, since
                // a file cannot be copied onto itself while it runs.
                if (!string.Equals(Path.GetFullPath(self), kept, StringComparison.OrdinalIgnoreCase))
                    File.Copy(self, kept, true);
            }
            catch (Exception ex) { Log("(could not keep a copy of the installer for Undo: " + ex.Message + ")"); kept = null; }

            E.Setup(client, kept, installedByUs, selfContained);
            Log("");
            Log("ALL DONE - the game is in " + client);
            StepChanged(3, "done");
        }

        /// <summary>Put everything back. Asks about the game folder only if it is still there.</summary>
        public void Undo(Func<string, bool> askDelete)
        {
            Log("Putting things back ...");
            E.Undo();
            string folder = E.LastUndo != null ? E.LastUndo.Get("InstalledFolder") : null;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                Log("DONE - your PC is back the way it was before MxO Revived (the game folder was left as it is).");
                return;
            }
            // Deletion is only offered for a folder that still holds the game, passes the same
            // install-folder rules and is not a drive root (at least one path separator).
            if (!Engine.IsClient(folder) || BadFolderReason(folder) != null || Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar).Count(c => c == Path.DirectorySeparatorChar) < 1)
            {
                Log("(game folder " + folder + " left as it is - it does not look like the game folder any more)");
                return;
            }
            if (!askDelete(folder)) { Log("The game folder was kept: " + folder); return; }
            Log("Deleting the game folder " + folder + " ...");
            try { DeleteTree(folder); Log("OK  Game folder deleted."); }
            catch (Exception ex) { throw new PlainError("Could not delete all of the game folder " + folder + " (" + ex.Message + ").\r\nClose the game if it is running, then delete the folder yourself.", false); }
        }

        private static void DeleteTree(string dir)
        {
            // Attributes are reset first because Directory.Delete fails on read-only files. A file
            // that cannot be reset is skipped here and surfaces as an error from the delete.
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
            Directory.Delete(dir, true);
        }
    }
}
