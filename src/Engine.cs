/*
 * Prepares a game folder to play on one server and can later reverse every change it made. It
 * finds a game folder, or copies one, then writes embedded key files, a starter, a launcher,
 * config edits and icons into it. Setup runs the Step methods in a fixed order and saves the
 * shared UndoInfo record after each one, so if a later step throws, the record still lists
 * everything already changed. Each Step records whether a file existed, a backup path or an
 * earlier value under a named key. The matching Undo method reads those keys back and acts only
 * while the file still holds what the setup wrote. ResolveServer must run before the steps,
 * because ServerIp and MarginSuffix feed useropts.cfg, the newspaper address and every icon's
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.Win32;

namespace DorveNia
{
    // The install logic. The keys, the starter and the launcher are embedded into this EXE; every
    // change is recorded in the setup's state file so that Undo can put it back exactly.
    class Engine
    {
        /// <summary>
        /// Source of every path and switch the methods use: state file, hosts file, desktop, start
        /// menu, search spots, and the Test flag that shortens waits and skips system-wide actions.
        /// </summary>
        public Paths P;
        /// <summary>
        /// Starts equal to BuiltInIp. ResolveServer may replace it with the resolved address and
        /// then with the home address, and every later step reads the value current at its call.
        /// </summary>
        public string ServerIp;
        /// <summary>
        /// The address read once from the embedded server.txt. ResolveServer passes it on as the
        /// fallback, so it never changes after construction.
        /// </summary>
        public readonly string BuiltInIp;
        /// <summary>
        /// Loaded once in the constructor. SameBytes compares files on disk with these arrays to
        /// decide whether a key file is "ours", both when installing and when undoing.
        /// </summary>
        public byte[] PubKey, PatchKey;
        public const string PublicMarginSuffix = ".lanvetro.example";
        /// <summary>
        /// MarginSuffix chooses between the two suffixes according to Home. The chosen suffix goes
        /// into the launch arguments, useropts.cfg and the world-name check.
        /// </summary>
        public const string HomeMarginSuffix = ".home.lanvetro.example";

        // How the game reaches the world server: the public name normally, the home name when
        // this PC sits in the same home network as the server.
        public bool Home;
        /// <summary>
        /// HomeLanServer excludes this address when scanning local adapters and probes it over
        /// HTTP, so it must be the server's own home address.
        /// </summary>
        const string HomeLanIp = "192.168.0.68";
        /// <summary>
        /// Matched as plain text with StartsWith, so the trailing dot matters: without it, a third
        /// octet with more digits would also match.
        /// </summary>
        const string HomeLanPrefix = "192.168.0.";

        /// <summary>
        /// Appended to every hosts-file PlainError, so each blocked write or failed read-back tells
        /// the buyer the same thing.
        /// </summary>
        const string AvText =
            "Your antivirus (for example AVG or Windows Security) blocked a change to the Windows \"hosts\" file.\r\n" +
            "Open your antivirus, choose Allow for this change (or turn its hosts-file protection off for a minute),\r\n" +
            "then click Try again.";

        // Counters for the tests: how often the search ran.
        public static int FindCalls = 0;
        /// <summary>
        /// Interlocked keeps both counts correct even if searches overlap on several threads;
        /// FindClients and Walk each add one per call.
        /// </summary>
        public static int WalkCalls = 0;

        // The launcher travels inside this setup and runs only while the .NET 10 Desktop Runtime
        // is installed. Undo removes exactly what the setup put there.
        public const string LauncherExe = "LanveTro-Launcher.exe";
        public const string LauncherIconName = "MxO Revived Launcher.lnk";
        public const string LauncherMarker = "lanvetro-launcher-icon.txt";
        public const string DotnetDownloadUrl = "https://dotnet.microsoft.com/download/dotnet/10.0";
        public const string DotnetHeading = "The new MxO Revived launcher needs a free Microsoft download";
        public const string DotnetBody =
            "The new launcher runs on Microsoft's free .NET 10 Desktop Runtime, which is not on this PC yet.\r\n\r\n" +
            "Get it here (choose \".NET Desktop Runtime\", Windows x64), then start MxO Revived again:";
        public const string DotnetAfter = "Or play the regular way, just like before.";
        /// <summary>
        /// Set by StepLauncher and read by StepLauncherIcons for its last log line. Setup therefore
        /// has to call StepLauncher first, which it does.
        /// </summary>
        public bool LauncherInstalled, LauncherRuntimeMissing;

        // The embedded starter in the game folder: checks for signed updates, then starts the game.
        public const string StarterName = "LanveTro-Play.exe";
        /// <summary>
        /// Written only by StepStarter and read by IconTarget. StepStarter must run before
        /// StepShortcut and StepStartMenu, or the icons would point at launcher.exe.
        /// </summary>
        bool starterReady;

        /// <summary>
        /// Keeps the record Undo acted on, because Undo renames the state file at its end.
        /// </summary>
        public UndoInfo LastUndo;
        /// <summary>
        /// A no-op default, so every Log call works even when no one has subscribed.
        /// </summary>
        public Action<string> Log = delegate { };

        /// <summary>
        /// All three embedded resources are read here. A missing resource makes Res fail, so
        /// construction fails instead of carrying empty keys.
        /// </summary>
        public Engine(Paths p)
        {
            P = p;
            PubKey = Res("pubkey.dat");
            PatchKey = Res("patchctl_pubrsa.key");
            // Trim drops spaces and a line break around the address in server.txt, so ServerIp can
            // be compared as text later.
            BuiltInIp = ServerIp = Encoding.ASCII.GetString(Res("server.txt")).Trim();
        }

        // Ask the server where it lives today (signed serveraddr.xml). Any problem means: use the
        // built-in address.
        public void ResolveServer()
        {
            // A public key given through P takes precedence over the embedded serveraddr-pub.xml.
            string pubXml = P.ServerPubKeyXml ?? Encoding.UTF8.GetString(Res("serveraddr-pub.xml"));
            ServerIp = ServerAddress.Resolve(BuiltInIp, P.ServerUrls, pubXml,
                P.ServerAllowLan, P.Test, Log);
            // In test mode no adapter scan or HTTP probe runs; P.TestHomeLan alone decides whether
            // the home case is simulated.
            string homeIp = P.Test ? (P.TestHomeLan ? HomeLanIp : null) : HomeLanServer();
            Home = homeIp != null;
            if (Home)
            {
                Log("This PC is in the same home network as the server - using its home address " + homeIp + " instead of " + ServerIp + ".");
                // The home address overrides even a freshly resolved public one. Home is set just
                // above, so MarginSuffix switches to the home suffix together with it.
                ServerIp = homeIp;
            }
            Log("    (world server: <world name>" + MarginSuffix + ", e.g. vector" + MarginSuffix + ")");
            // The sample world name gets the suffix chosen above. The lookup is skipped in test
            // mode, so tests make no DNS query.
            if (!P.Test) CheckWorldName("vector" + MarginSuffix);
        }

        // The name suffix the game logs in under: the home one only inside the home network.
        public string MarginSuffix { get { return Home ? HomeMarginSuffix : PublicMarginSuffix; } }

        // The world name must point at the server; if it does not, the setup says so.
        void CheckWorldName(string name)
        {
            try
            {
                // The lookup runs in a task so Wait(4000) can bound it. After a timeout the task
                // is simply left running and its result ignored.
                Task<IPAddress[]> t = Task.Run(() => Dns.GetHostAddresses(name));
                if (!t.Wait(4000)) { Log("NOTE  Could not look up " + name + " in time (no internet?). The game needs it to enter the world."); return; }
                // Only IPv4 answers are kept, and they are compared with ServerIp as strings. An
                // IPv6-only answer therefore counts as "nothing".
                List<string> got = t.Result.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToList();
                if (got.Contains(ServerIp)) Log("    (checked: " + name + " -> " + ServerIp + ")");
                else Log("NOTE  " + name + " points at " + (got.Count == 0 ? "nothing" : string.Join(", ", got)) +
                    ", not at " + ServerIp + ". Logging in may work but entering the world may not - tell the MxO Revived team.");
            }
            catch (Exception e) { Log("NOTE  Could not look up " + name + " (" + (e.InnerException ?? e).Message + "). The game needs it to enter the world."); }
        }

        // The home-network address, or null outside the home network (or when anything is unsure):
        // 1. an active network card with an address in the home range (other than the server's);
        // 2. a quick HTTP request that gets the server's own notes page back.
        static string HomeLanServer()
        {
            // Any failure means null (no adapter info, refused connection, timeout, or a
            // non-success status that GetResponse raises as a WebException), so doubt always falls
            // back to the public name.
            try
            {
                // cheapest check first: no usable home-network card, then no network call
                if (!NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.OperationalStatus == OperationalStatus.Up)
                        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                        .Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                            && a.Address.ToString().StartsWith(HomeLanPrefix)
                            && a.Address.ToString() != HomeLanIp))
                    return null;
                // probe: does the home address answer with the server's notes page? (1.5 s budget)
                var req = (HttpWebRequest)WebRequest.Create("http://" + HomeLanIp + "/notes");
                // 1.5 s caps both the connect and the read. Proxy = null sends the request
                // straight to the local address instead of through a configured proxy.
                req.Timeout = 1500; req.ReadWriteTimeout = 1500; req.Proxy = null;
                // Both the response and the reader are disposed even when the text check fails.
                // Only a page containing the expected phrase makes the home address count.
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                    return sr.ReadToEnd().Contains("MxO Revived") ? HomeLanIp : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// GetManifestResourceStream returns null for an unknown name, so a missing resource ends
        /// in an exception here, not in an empty array.
        /// </summary>
        static byte[] Res(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        /// <summary>
        /// A fixed-width, millisecond timestamp. Backup names stay unique within a run and sort by
        /// time in plain ordinal order, which PruneBackups relies on.
        /// </summary>
        static string Stamp() { return DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"); }

        /// <summary>
        /// Uppercase hex with the dashes of BitConverter removed. CleanupOldHosts compares it by
        /// string equality with the recorded HostsWrittenSha, so both must use this format.
        /// </summary>
        static string Sha(byte[] b)
        {
            using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "");
        }

        /// <summary>
        /// A missing file is simply "not the same", so callers treat an absent file as not ours. A
        /// locked file makes ReadAllBytes throw to the caller's catch.
        /// </summary>
        static bool SameBytes(string file, byte[] b)
        {
            return File.Exists(file) && File.ReadAllBytes(file).SequenceEqual(b);
        }

        // --- the game folder and the setup steps ---

        // A game folder is a folder with the game's launcher.exe AND its client.dll in it.
        public static bool IsClient(string dir)
        {
            // A path that cannot be checked counts as no game folder, so the searches just skip
            // it.
            try { return File.Exists(Path.Combine(dir, "launcher.exe")) && File.Exists(Path.Combine(dir, "client.dll")); }
            catch { return false; }
        }

        // Folder names that are never worth looking inside (Windows, recycle bin, dev folders...).
        static readonly string[] SkipNames = { "Windows", "$Recycle.Bin", "System Volume Information", "WindowsApps",
            "node_modules", ".git", "packmaps", "resource", "Common Files", "Windows Defender", "Microsoft" };

        // Files the launcher writes into the game folder itself (removed together with it).
        static readonly string[] LauncherDataFiles = { "launcher-settings.json", "launcher-login.dat", "patchnotes-cache.txt",
            "launcher.log", "lanvetro-one-icon.txt", "lanvetro-launcher-update.txt", "lanvetro-launcher-noask.txt",
            "lanvetro-report-id.dat", "lanvetro-report-server.txt", "launcher-running.txt",
            "lanvetro-launcher-welcome.txt", "lanvetro-launcher-welcome.txt.shown" };

        /// <summary>
        /// Every spot shares one budget, so the whole search looks at no more than 2000 child
        /// folders. The seen set ignores case and a trailing backslash, so a folder reached twice
        /// is listed once.
        /// </summary>
        public List<string> FindClients()
        {
            Interlocked.Increment(ref FindCalls);
            List<string> found = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The budget counts child folders only. Self-only spots are still checked after it
            // runs out, because Look tests CheckSelf before its loop.
            int budget = 2000;
            // the default spots plus the folders recorded earlier
            List<SearchSpot> spots = new List<SearchSpot>(P.Spots ?? Common.TestSearchSpots(P.SearchRoots));
            // Earlier installs are appended after the default spots as self-only checks, so a
            // recorded folder is found even outside the default places.
            foreach (string d in RecordedInstalls()) spots.Add(new SearchSpot { Dir = d, CheckSelf = true });
            foreach (SearchSpot s in spots) Look(s, found, seen, ref budget);
            return found;
        }

        // One search spot: the top folder itself (CheckSelf) or its direct children
        // (of which only ChildOk names are looked into).
        void Look(SearchSpot s, List<string> found, HashSet<string> seen, ref int budget)
        {
            // An empty spot, an unusable path or a folder that no longer exists ends this spot
            // quietly, and the search moves on.
            if (s == null || string.IsNullOrEmpty(s.Dir)) return;
            string full; try { full = Path.GetFullPath(s.Dir); } catch { return; }
            if (!Directory.Exists(full)) return;
            // A spot that is itself a game folder ends here without its children being looked at;
            // a nested second install is not listed.
            if (s.CheckSelf && IsClient(full)) { if (seen.Add(full.TrimEnd('\\'))) found.Add(full); return; }
            if (s.ChildOk == null) return; // self-only spot with no install directly in it
            string[] subs; try { subs = Directory.GetDirectories(full); } catch { return; }
            foreach (string d in subs)
            {
                // Every child, even a skipped one, costs one unit. For example, with budget 1 the
                // first child is looked at and budget drops to 0, then the next child returns at
                // once. Later spots also end on their first child.
                if (budget-- <= 0) return;
                try
                {
                    DirectoryInfo di = new DirectoryInfo(d);
                    // Junctions and symbolic links are skipped, so a link cannot lead the search
                    // into a loop or onto another drive.
                    if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if (SkipNames.Any(n => string.Equals(n, di.Name, StringComparison.OrdinalIgnoreCase))) continue;
                    // ChildOk is the spot's own name filter; a thrown exception in any of these
                    // checks just skips that child.
                    if (!s.ChildOk(di.Name)) continue;
                }
                catch { continue; }
                // Only direct children are tested; Look never descends further. The seen key is
                // trimmed, while the listed path stays as Windows returned it.
                if (IsClient(d) && seen.Add(d.TrimEnd('\\'))) found.Add(d);
            }
        }

        // Game folders known from earlier: ReJacked's install folder (read fresh from the registry)
        // and the folders recorded in this setup's state file.
        List<string> RecordedInstalls()
        {
            // The registry read and the state-file read are guarded separately, so a failure in
            // one still lets the other add its folders.
            List<string> dirs = new List<string>();
            try
            {
                // In test mode the real registry is not read, so tests see only the folders
                // recorded in their own state file.
                if (!P.Test)
                {
                    string rj = ReJackedFolder();
                    if (!string.IsNullOrEmpty(rj)) dirs.Add(rj);
                }
            }
            catch { }
            try
            {
                if (File.Exists(P.StateFile))
                {
                    UndoInfo old = UndoInfo.Load(P.StateFile);
                    // CopiedFrom is the source of an in-app copy, so the original folder shows up
                    // in the search again next time.
                    foreach (string k in new[] { "ClientFolder", "CopiedFrom" })
                        { string d = old.Get(k); if (!string.IsNullOrEmpty(d)) dirs.Add(d); }
                }
            }
            catch { }
            return dirs;
        }

        // Looks a few folders down for a game folder, with one hard ceiling so the search ends.
        void Walk(string dir, int depth, List<string> found, HashSet<string> seen, ref int budget)
        {
            // Every visit counts, the start folder too. Budget 5000 from CheckPicked therefore
            // caps the folders checked, not the depth.
            Interlocked.Increment(ref WalkCalls);
            if (budget-- <= 0) return; // hard ceiling: the search must end eventually
            // seen is keyed on the path as given, ignoring case, so a folder reached twice is
            // skipped.
            if (!seen.Add(dir)) return;
            // A game folder found is not searched further, so an install nested inside another one
            // is never counted.
            if (IsClient(dir)) { found.Add(dir); return; }
            // With depth 3 from CheckPicked, the picked folder's children get 2, grandchildren 1
            // and great-grandchildren 0. Folders up to three levels down are tested, but the last
            // level is not opened.
            if (depth <= 0) return;
            string[] subs;
            try { subs = Directory.GetDirectories(dir); }
            catch { return; } // no permission or the folder vanished meanwhile - look elsewhere
            foreach (string d in subs)
            {
                try
                {
                    DirectoryInfo di = new DirectoryInfo(d);
                    if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue; // no junctions / shortcut loops
                    if (SkipNames.Any(n => string.Equals(n, di.Name, StringComparison.OrdinalIgnoreCase))) continue;
                }
                catch { continue; }
                Walk(d, depth - 1, found, seen, ref budget);
            }
        }

        // The folder the buyer points at: a game folder itself, or the single one found inside it -
        // null when none or several are found.
        public string CheckPicked(string dir)
        {
            // A missing or empty path is answered with null before any search.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
            if (IsClient(dir)) return Path.GetFullPath(dir);
            List<string> found = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int budget = 5000; // hard ceiling on the whole search - it must end eventually
            Walk(Path.GetFullPath(dir), 3, found, seen, ref budget);
            // Zero matches and two or more matches both give null. The buyer must then point at
            // one game folder exactly.
            if (found.Count != 1) return null;
            return found[0];
        }

        // What else lives in this game folder - for the warning that asks before any change.
        public static string Describe(string dir)
        {
            // Labels are joined with ", " and the result is empty when none apply. An exception
            // keeps the labels added so far.
            List<string> kinds = new List<string>();
            try
            {
                // Any of the three signs marks the folder as belonging to the other server: its
                // data folder, its backup of client.dll, or being the folder in its registry
                // entry.
                if (Directory.Exists(Path.Combine(dir, ".rejacked")) ||
                    File.Exists(Path.Combine(dir, "client.dll.pre-key-patch.bak")) ||
                    SameFolder(ReJackedFolder(), dir)) kinds.Add("ReJacked");
                string so = Path.Combine(dir, "useropts.cfg");
                if (File.Exists(Path.Combine(dir, StarterName)) ||
                    (File.Exists(so) && UserOpts.HasBlock(File.ReadAllText(so, UserOpts.Latin1)))) kinds.Add("MxO Revived");
                if (File.Exists(Path.Combine(dir, "portable.txt"))) kinds.Add("self-contained");
            }
            catch { }
            return string.Join(", ", kinds);
        }

        public static bool UsedByOtherServer(string dir)
        {
            // A plain substring test on Describe's label text, so it depends on that exact label.
            return Describe(dir).Contains("ReJacked");
        }

        // A folder MxO Revived may play from: installed or made self-contained by this setup, or
        // a copy / self-contained folder that no other server uses.
        public static bool IsOwnRevivedFolder(string dir, bool installedByUs = false, bool selfContained = false)
        {
            // && binds tighter than ||. Either flag alone qualifies the folder; otherwise it needs
            // portable.txt or the copy marker, and must not be used by the other server.
            return installedByUs || selfContained
                || (File.Exists(Path.Combine(dir, "portable.txt")) || File.Exists(Path.Combine(dir, "lanvetro-copy.txt"))) && !UsedByOtherServer(dir);
        }

        // ReJacked's current folder, read from its own registry entry - null when not installed or unreadable.
        static string ReJackedFolder()
        {
            try
            {
                // The key is opened read-only from the current user's hive. A missing key or a
                // non-string value gives null.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Rejacked\Rejacked Launcher\game"))
                    return k == null ? null : k.GetValue("install_dir") as string;
            }
            catch { return null; }
        }

        public static bool SameFolder(string a, string b)
        {
            // Either side empty means "not the same", so an unset recorded folder never matches a
            // real one.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Both paths are made absolute and lose trailing slashes, so "C:\Games\" and
            // "c:\games" compare equal.
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // Files a full copy of the game folder must not take along:
        // per-user data, setup-written extras, logs, backups and other servers' records.
        static bool SkipInCopy(string rel)
        {
            // Paths are normalised to backslashes so the first segment can be cut at the first
            // '\'; a top-level file has no segment, and top is null.
            string r = rel.Replace('/', '\\');
            string name = Path.GetFileName(r).ToLowerInvariant();
            string top = r.Contains("\\") ? r.Substring(0, r.IndexOf('\\')).ToLowerInvariant() : null;
            // Whole data folders are skipped by their first segment. For example,
            // "Local\pubkey.dat" and "Temp\x" are left out, and the copy gets no one's login key
            // or profiles.
            if (top != null && new[] { "local", "documents", "pictures", "registry", ".rejacked", "temp", "crashdumps" }.Contains(top)) return true;
            // This list only applies at the top level: "portable.txt" is skipped, but
            // "sub\portable.txt" is copied.
            if (top == null && new[] { "portable.txt", "launchererrors.txt", "clienterrors.txt", "recoverycf.zcf",
                    "updater-state.json", "updater.log", "lanvetro-play.exe", "lanvetro-play.exe.bak-previous",
                    "lanvetro-copy.txt", "client.dll.pre-key-patch.bak" }.Contains(name)) return true;
            // These patterns apply at any depth, so "logs\a.log" and "client.dll.bak-1" are both
            // left out.
            if (name.EndsWith(".log") || name.EndsWith(".mxo-new") || name.Contains(".bak-") || name.Contains(".before-") || name.Contains(".mxo-bak")) return true;
            return false;
        }

        // In-app copy of the game folder: the source is only read, nothing in it ever changes.
        public void CopyGame(string src, string dst, Action<long, long, string> progress = null)
        {
            // Both paths lose their trailing backslash, so the nesting checks below can append
            // exactly one.
            src = Path.GetFullPath(src).TrimEnd('\\');
            dst = Path.GetFullPath(dst).TrimEnd('\\');
            if (!IsClient(src)) throw new PlainError("The folder " + src + " does not have the game in it (launcher.exe and client.dll).", true);
            // The backslash is appended before StartsWith, so "C:\Game2" does not count as inside
            // "C:\Game". Nesting either way is refused, because the copy would otherwise enumerate
            // its own output.
            if (SameFolder(src, dst) || dst.StartsWith(src + "\\", StringComparison.OrdinalIgnoreCase) || src.StartsWith(dst + "\\", StringComparison.OrdinalIgnoreCase))
                throw new PlainError("The new folder must not be inside the game folder you copy (or the other way round). Choose another place.", true);
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // The Windows folder check is skipped in test mode, so tests may point at any temp
            // folder.
            if (!P.Test && !string.IsNullOrEmpty(win) && (dst + "\\").StartsWith(win.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                throw new PlainError("Please choose a folder outside Windows, e.g. C:\\Games\\MxO Revived.", true);
            // Only a folder created by this call is deleted after a failed copy, so an empty
            // folder the buyer picked survives.
            bool createdNow = !Directory.Exists(dst);
            if (!createdNow && Directory.EnumerateFileSystemEntries(dst).Any())
                throw new PlainError("The folder " + dst + " is not empty. Choose a new or empty folder for the MxO Revived copy.", true);

            var files = new List<KeyValuePair<string, long>>();
            foreach (string f in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
            {
                FileInfo fi = new FileInfo(f);
                // Linked files are skipped; everything else is listed with its size before any
                // byte is copied.
                if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) continue; // no links / shortcut loops
                // The relative path drops the source prefix plus its separator, matching the rel
                // format SkipInCopy expects.
                string rel = f.Substring(src.Length + 1);
                if (SkipInCopy(rel)) continue;
                files.Add(new KeyValuePair<string, long>(rel, fi.Length));
            }
            // ReJacked's key-patched client.dll: the copy gets the original from its backup.
            string keyBak = Path.Combine(src, "client.dll.pre-key-patch.bak");
            // If the backup exists, the copy's client.dll is taken from it, not from the patched
            // file.
            bool usePrePatch = File.Exists(keyBak);
            long total = files.Sum(x => x.Value);
            long done = 0;
            // free space check with 300 MB of slack; a drive that cannot be read is not checked
            try
            {
                string root = Path.GetPathRoot(dst);
                long free = new DriveInfo(root).AvailableFreeSpace;
                // The needed space is the copied size plus 300 MB, about 0.29 GiB. For example, 8
                // GiB of files needs about 8.3 GiB free.
                if (free < total + 300L * 1024 * 1024)
                    throw new PlainError(string.Format("Not enough free space on {0} for the copy: it needs about {1:N1} GB, {2:N1} GB are free. Free some space or choose another drive.",
                        root, (total + 300L * 1024 * 1024) / 1073741824.0, free / 1073741824.0), true);
            }
            catch (PlainError) { throw; } catch { }
            Log(string.Format("Copying the game to {0} ({1:N0} files, {2:N1} GB) - your folder {3} is only read, not changed.", dst, files.Count, total / 1073741824.0, src));
            try
            {
                Directory.CreateDirectory(dst);
                foreach (var f in files)
                {
                    string s = Path.Combine(src, f.Key), t = Path.Combine(dst, f.Key);
                    if (usePrePatch && string.Equals(f.Key, "client.dll", StringComparison.OrdinalIgnoreCase)) s = keyBak;
                    Directory.CreateDirectory(Path.GetDirectoryName(t));
                    // No overwrite: the target folder was new or empty, so a name clash means
                    // something went wrong and ends the copy.
                    File.Copy(s, t, false);
                    // The read-only flag is cleared on each copied file, so the later steps can
                    // rewrite keys and useropts.cfg in the copy.
                    File.SetAttributes(t, File.GetAttributes(t) & ~FileAttributes.ReadOnly);
                    done += f.Value;
                    if (progress != null) progress(done, total, f.Key);
                }
                // The marker is written only after every file is copied. IsOwnRevivedFolder
                // therefore accepts only a finished copy.
                File.WriteAllText(Path.Combine(dst, "lanvetro-copy.txt"),
                    "MxO Revived copy of " + src + ", made " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") +
                    " by the MxO Revived setup.\r\nOnly this folder plays on MxO Revived. The original folder was not changed.\r\n",
                    Encoding.ASCII);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A failed copy leaves no half-filled folder that the search would later list.
                // Only I/O and access errors reach this cleanup.
                if (createdNow) { try { Directory.Delete(dst, true); } catch { } }
                throw new PlainError("The copy could not be made (" + e.Message + ").\r\nIf your antivirus showed a message, choose Allow, then click Try again.", true);
            }
            Log("OK  Game copied" + (usePrePatch ? " (client.dll: the original, not ReJacked's key-patched one)" : "") + ".");
            // The copy is recorded in a separate load-and-save of the state file. Undo reports the
            // copy but never deletes it.
            UndoInfo st = UndoInfo.Load(P.StateFile);
            st.Set("CopiedFolder", dst);
            st.Set("CopiedFrom", src);
            st.Save(P.StateFile);
        }

        // client = the game folder; uninstallExe = where the setup program was started from
        // (its Undo icon goes into the Start Menu).
        public void Setup(string client, string uninstallExe = null, bool installedByUs = false, bool selfContained = false)
        {
            // MxO Revived plays only from its own folder, never from one another server uses
            if (!IsOwnRevivedFolder(client, installedByUs, selfContained)) throw new PlainError(
                "MxO Revived now always plays from its own separate folder, so other servers (ReJacked, MxOemu ...) keep theirs untouched.\r\n" +
                "Run the setup again and choose \"Make a separate MxO Revived copy\" - your folder " + client + " was not changed.", true);
            // The state is loaded before any change, so keys from earlier runs are updated in
            // place, not lost.
            UndoInfo u = UndoInfo.Load(P.StateFile);
            u.Set("ClientFolder", client);
            // InstalledFolder is kept only while it names the same folder; a switch to another
            // folder drops it.
            if (installedByUs) u.Set("InstalledFolder", client);
            else if (u.Get("InstalledFolder") != null && !string.Equals(u.Get("InstalledFolder"), client, StringComparison.OrdinalIgnoreCase))
                u.Remove("InstalledFolder");
            Log("Game folder: " + client);
            // ResolveServer runs before every step that writes ServerIp or MarginSuffix.
            ResolveServer();

            // undo=false: a hosts-file failure is only logged, so setup continues.
            CleanupOldHosts(u, false);
            // Saving after each step keeps the record complete up to the step that last succeeded,
            // if a later one throws.
            u.Save(P.StateFile);
            // Passing true creates portable.txt whenever it is missing, so every folder set up
            // here gets its own key and data folder.
            StepPortable(u, client, true);
            u.Save(P.StateFile);
            Log("OK  The shared login key and settings of other Matrix Online installs (" + P.MxoDataDir + ", %APPDATA%\\The Matrix Online) are not read or written: this folder has its own (portable.txt, Local\\pubkey.dat).");
            StepPatchKey(u, client);
            u.Save(P.StateFile);
            StepUserOpts(u, client);
            u.Save(P.StateFile);
            StepSentinel(u, client);
            u.Save(P.StateFile);
            // The starter step sets starterReady, which IconTarget reads in the two icon steps
            // that follow.
            StepStarter(u, client);
            u.Save(P.StateFile);
            StepShortcut(u, client);
            u.Save(P.StateFile);
            StepStartMenu(u, client, uninstallExe);
            u.Save(P.StateFile);
            // The launcher goes in after the icons. StepLauncherIcons then reports on
            // LauncherInstalled as this step left it.
            StepLauncher(u, client);
            u.Save(P.StateFile);
            StepLauncherIcons(u, client);
            u.Save(P.StateFile);
        }

        // --- MxO Revived Launcher ---
        // The question shown when the free .NET 10 Desktop Runtime is missing.
        public static string DotnetQuestion
        {
            // Built fresh on each read from the four launcher constants, followed by the question
            // itself.
            get { return DotnetHeading + "\r\n\r\n" + DotnetBody + "\r\n" + DotnetDownloadUrl + "\r\n\r\n" + DotnetAfter + "\r\n\r\nOpen the download page now?"; }
        }

        // Files embedded under "launcher-classic/" map to their place in the game folder.
        static List<KeyValuePair<string, string>> LauncherResources()
        {
            // The prefix is cut off and '/' becomes '\'. For example,
            // "launcher-classic/assets/x.png" maps to "assets\x.png". Sorting by that path gives a
            // fixed write order.
            const string prefix = "launcher-classic/";
            return Assembly.GetExecutingAssembly().GetManifestResourceNames()
                .Where(n => n.StartsWith(prefix, StringComparison.Ordinal))
                .Select(n => new KeyValuePair<string, string>(n, n.Substring(prefix.Length).Replace('/', '\\')))
                .OrderBy(x => x.Value).ToList();
        }

        // Is the Microsoft .NET 10 Desktop Runtime (x64) installed? Registry first, then the folders.
        public static bool DesktopRuntime10Present()
        {
            try
            {
                // The 64-bit registry view is opened explicitly, so a 32-bit process still sees
                // the x64 install entries.
                using (var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var sf = lm.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App"))
                    if (sf != null && sf.GetValueNames().Any(v => v.StartsWith("10.", StringComparison.Ordinal))) return true;
            }
            catch { }
            try // folder check in the 64-bit Program Files
            {
                // ProgramW6432 names the 64-bit Program Files even from a 32-bit process. When it
                // is unset, the ordinary folder is used.
                string pf = Environment.GetEnvironmentVariable("ProgramW6432");
                if (string.IsNullOrEmpty(pf)) pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string sh = Path.Combine(pf, @"dotnet\shared\Microsoft.WindowsDesktop.App");
                if (Directory.Exists(sh))
                    if (Directory.GetDirectories(sh, "10.*").Any(x => File.Exists(Path.Combine(x, "PresentationFramework.dll")))) return true;
            }
            catch { }
            return false;
        }

        static System.Version FileVer(string f)
        {
            try
            {
                FileVersionInfo v = FileVersionInfo.GetVersionInfo(f);
                // Null on failure. Callers treat null as "unknown" and then do not keep the file
                // already in the folder.
                return new System.Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart);
            }
            catch { return null; }
        }

        void StepLauncher(UndoInfo u, string client)
        {
            // Reset first, so a skipped or failed run reports no launcher.
            LauncherInstalled = false;
            var res = LauncherResources();
            if (res.Count == 0) { Log("NOTE  This setup carries no MxO Revived Launcher - skipped."); return; }
            string dest = Path.Combine(client, LauncherExe);
            try
            {
                string prevFolder = u.Get("LauncherFolder");
                // When the game folder changed, UndoLauncher with undo=false removes the old
                // folder's files and clears its keys. The keys below are then written fresh for
                // the new folder.
                if (!string.IsNullOrEmpty(prevFolder) && !string.Equals(prevFolder, client, StringComparison.OrdinalIgnoreCase))
                    UndoLauncher(u, false); // the game folder moved; remove the old folder's files first
                if (!u.Has("LauncherFolder"))
                    u.Set("LauncherCreated", File.Exists(dest) ? "0" : "1"); // 1 = the setup added this file = undo removes it
                u.Set("LauncherFolder", client);
                // a newer launcher already in the folder is never overwritten
                KeyValuePair<string, string> main = res.First(x => x.Value.Equals(LauncherExe, StringComparison.OrdinalIgnoreCase));
                byte[] mainBytes = Res(main.Key);
                // The embedded exe is written to a temp file only to read its file version, then
                // deleted whatever happens.
                System.Version newerVersion; var tmp = Path.Combine(Path.GetTempPath(), "lanvetro-launcher-" + Guid.NewGuid().ToString("N") + ".exe");
                try { File.WriteAllBytes(tmp, mainBytes); newerVersion = FileVer(tmp); } finally { try { File.Delete(tmp); } catch { } }
                System.Version haveVersion = File.Exists(dest) ? FileVer(dest) : null;
                // The folder's launcher is kept only when both versions are known and the folder's
                // is strictly newer. An equal or unreadable version is overwritten.
                if (haveVersion != null && newerVersion != null && haveVersion > newerVersion)
                {
                    Log("OK  MxO Revived Launcher: the game folder already has a newer one (" + haveVersion + ", from the update list) - kept.");
                    LauncherInstalled = true;
                }
                else
                {
                    foreach (var r in res)
                    {
                        string target = Path.GetFullPath(Path.Combine(client, r.Value));
                        // Each resource path must resolve inside the game folder, so a name with
                        // ".." cannot write outside it.
                        if (!target.StartsWith(client.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("bad resource path " + r.Value);
                        byte[] bytes = Res(r.Key);
                        // Files already identical are skipped, so a re-run writes nothing new.
                        if (SameBytes(target, bytes)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        string tmpf = target + ".mxo-setup";
                        // Bytes go to a side file first and are read back; the real file is
                        // replaced only after that check passes.
                        File.WriteAllBytes(tmpf, bytes);
                        if (!SameBytes(tmpf, bytes)) throw new IOException("read-back differs: " + r.Value);
                        if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
                        File.Move(tmpf, target);
                    }
                    // antivirus may take a file away for a moment: re-check before claiming success
                    if (!P.Test) Thread.Sleep(1000);
                    // Every file is compared again after the pause; one that vanished or changed
                    // fails the whole step.
                    if (!res.All(r => SameBytes(Path.Combine(client, r.Value), Res(r.Key))))
                        throw new IOException("a launcher file was removed or changed right after writing (antivirus?)");
                    LauncherInstalled = true;
                    Log("OK  MxO Revived Launcher " + newerVersion + " (" + res.Count + " files) put into the game folder.");
                }
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException || e is InvalidOperationException)
            {
                // Side files left by a write that stopped half-way are removed.
                foreach (var r in res) { try { File.Delete(Path.Combine(client, r.Value) + ".mxo-setup"); } catch { } }
                Log("NOTE  Could not put the MxO Revived Launcher into the game folder (" + e.Message +
                    "). The \"MxO Revived\" icon works as before.");
            }
            // Checked whether or not the copy worked, because the icon text and the launcher
            // itself depend on it.
            LauncherRuntimeMissing = !DesktopRuntime10Present();
            Log(LauncherRuntimeMissing
                ? "NOTE  The MxO Revived Launcher needs the Microsoft .NET 10 Desktop Runtime, which is not on this PC (free: " + DotnetDownloadUrl + "). The \"MxO Revived\" icon does not need it."
                : "OK  Microsoft .NET 10 Desktop Runtime found (needed by the MxO Revived Launcher).");
        }

        // Separate "MxO Revived Launcher" icons of earlier versions that point at the launcher are
        // removed: the "MxO Revived" icon opens the launcher now.
        void StepLauncherIcons(UndoInfo u, string client)
        {
            string target = Path.GetFullPath(Path.Combine(client, LauncherExe));
            // Candidates come from the record kept by earlier versions plus any matching .lnk on
            // the desktop or in the start menu. Distinct removes duplicates, ignoring case.
            var spots = new List<string>((u.Get("LauncherShortcut") ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (string dir in new[] { P.Desktop, P.StartMenuFolder })
                try { if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) spots.AddRange(Directory.GetFiles(dir, "MxO Revived Launcher*.lnk")); } catch { }
            int removed = 0;
            foreach (string lnk in spots.Distinct(StringComparer.OrdinalIgnoreCase))
                try
                {
                    // Only shortcuts whose name starts with the launcher icon's name are
                    // considered, even among recorded paths.
                    if (!File.Exists(lnk) || !Path.GetFileName(lnk).StartsWith("MxO Revived Launcher", StringComparison.OrdinalIgnoreCase)) continue;
                    string p = Shortcut.Read(lnk)[0];
                    // The first value Shortcut.Read returns is compared with the launcher's full
                    // path. Icons pointing anywhere else are left alone.
                    if (string.IsNullOrEmpty(p) || !string.Equals(Path.GetFullPath(p), target, StringComparison.OrdinalIgnoreCase)) continue;
                    File.Delete(lnk);
                    ++removed;
                }
                catch (Exception e) { Log("NOTE  Could not remove the old icon " + lnk + " (" + e.Message + ")."); }
            // The old key is dropped even when some icons could not be removed, and each failure
            // is only logged.
            u.Remove("LauncherShortcut");
            if (removed > 0) Log("OK  The separate \"" + LauncherIconName.Replace(".lnk", "") + "\" icon was removed (" + removed + "): the \"MxO Revived\" icon opens the launcher now.");
            if (LauncherInstalled) Log("OK  The \"MxO Revived\" icon opens the MxO Revived Launcher" + (LauncherRuntimeMissing ? " once the Microsoft .NET 10 Desktop Runtime is installed (until then it asks, or plays as before)." : "."));
        }

        /// <summary>
        /// undo=true, from Undo, turns a failed delete into a PlainError that stops the undo.
        /// undo=false, from setup moving folders, only logs it.
        /// </summary>
        void UndoLauncher(UndoInfo u, bool undo = true)
        {
            // shortcuts recorded by earlier versions
            foreach (string lnk in (u.Get("LauncherShortcut") ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                try { if (File.Exists(lnk)) { File.Delete(lnk); Log("OK  Icon removed: " + lnk); } }
                catch (Exception e) { Log("NOTE  Could not remove " + lnk + " (" + e.Message + ")."); }
            u.Remove("LauncherShortcut");
            string folder = u.Get("LauncherFolder");
            // Files are deleted only when the record says the setup added the launcher; a launcher
            // that was there before stays.
            if (!string.IsNullOrEmpty(folder) && u.Get("LauncherCreated") == "1" && Directory.Exists(folder))
                try
                {
                    // Removes the embedded files, the launcher's data files, the marker and an
                    // options backup, plus any side file left from a write that stopped.
                    var names = LauncherResources().Select(r => r.Value).Concat(LauncherDataFiles).Concat(new[] { LauncherMarker, "options.cfg.bak-launcher" }).ToList();
                    foreach (string n in names) { string t = Path.Combine(folder, n); if (File.Exists(t)) { File.SetAttributes(t, FileAttributes.Normal); File.Delete(t); } if (File.Exists(t + ".mxo-setup")) File.Delete(t + ".mxo-setup"); }
                    string assets = Path.Combine(folder, "assets");
                    // The assets folder goes only when it is empty, so files placed there by
                    // others survive.
                    if (Directory.Exists(assets) && !Directory.EnumerateFileSystemEntries(assets).Any()) Directory.Delete(assets);
                    Log("OK  MxO Revived Launcher removed from " + folder + ".");
                }
                catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
                {
                    if (!undo) Log("NOTE  Could not remove the MxO Revived Launcher from " + folder + " (" + e.Message + ").");
                    else throw new PlainError("Could not remove the MxO Revived Launcher from " + folder + " (" + e.Message + "). Close it, then click Try again.", true);
                }
            // Reached only when no PlainError was thrown, so a failed undo keeps the keys for the
            // next try.
            u.Remove("LauncherFolder"); u.Remove("LauncherCreated");
        }

        // --- Start Menu shortcut ---
        void StepStartMenu(UndoInfo u, string client, string uninstallExe)
        {
            // A null start-menu folder skips this step entirely.
            if (P.StartMenuFolder == null) return; // a test without a start-menu folder
            string dir = P.StartMenuFolder;
            string target = IconTarget(client); // same choice as the Desktop icon
            try
            {
                // The icon uses the same target, arguments and picture as the desktop icon.
                Directory.CreateDirectory(dir);
                string lnk = Path.Combine(dir, "MxO Revived.lnk");
                Shortcut.Create(lnk, target, client, "Play The Matrix Online on MxO Revived", GameArgs, IconPicture(client, target));
                // The .lnk must exist afterwards; a silent failure becomes an error.
                if (!File.Exists(lnk)) throw new IOException("shortcut not created");
                // Recorded only after the main icon exists. Undo then deletes every .lnk in this
                // folder, the undo icon too.
                u.Set("StartMenuFolder", dir);
                if (uninstallExe != null)
                    Shortcut.Create(Path.Combine(dir, "Undo MxO Revived setup.lnk"), uninstallExe,
                        Path.GetDirectoryName(uninstallExe), "Remove the MxO Revived setup", "--undo");
                Log("OK  Start Menu icon \"MxO Revived\" created.");
            }
            catch (Exception e)
            {
                throw new PlainError("Could not put the \"MxO Revived\" icon into the Start Menu.\r\nIf your antivirus showed a message, choose Allow, then click Try again.\r\n(" + e.Message + ")", true);
            }
        }

        // The launch arguments every icon uses.
        public string GameArgs { get { return UserOpts.LaunchArgs(ServerIp, MarginSuffix); } }
        /// <summary>
        /// Every read copies the resource out again.
        /// </summary>
        public byte[] StarterBytes { get { return Res(StarterName); } }

        // Shortcut target: the embedded starter once it is in place, otherwise the game's own launcher.
        string IconTarget(string client) { return starterReady ? Path.Combine(client, StarterName) : Path.Combine(client, "launcher.exe"); }
        // Which file the icon shows: the starter from version 1.0.11 on, otherwise launcher.exe.
        static string IconPicture(string client, string target)
        {
            if (!target.EndsWith(StarterName, StringComparison.OrdinalIgnoreCase)) return Path.Combine(client, "launcher.exe");
            var v = AsmVersion(target);
            // An unreadable version counts as too old, so the icon shows launcher.exe's picture.
            return (v != null && v >= new System.Version(1, 0, 11)) ? target : Path.Combine(client, "launcher.exe");
        }
        static System.Version AsmVersion(string file)
        {
            // Null when the file is not a managed assembly or cannot be read.
            try { return AssemblyName.GetAssemblyName(file).Version; }
            catch { return null; }
        }
        // Version of the embedded starter bytes.
        public static System.Version AsmVersion(byte[] b)
        {
            // The version can only be read from a file, so the bytes go to a uniquely named temp
            // file that is always deleted. A failed write gives null.
            string tmp = Path.Combine(Path.GetTempPath(), "lanvetro-starter-" + Guid.NewGuid().ToString("N") + ".tmp");
            try { File.WriteAllBytes(tmp, b); return AsmVersion(tmp); }
            catch { return null; }
            finally { try { File.Delete(tmp); } catch { } }
        }

        void StepStarter(UndoInfo u, string client)
        {
            // Reset first: a failure below leaves the icons on launcher.exe.
            starterReady = false;
            string dest = Path.Combine(client, StarterName);
            string oldPath = u.Get("StarterFile");
            if (!string.IsNullOrEmpty(oldPath) && !string.Equals(Path.GetFullPath(oldPath), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            {
                UndoStarter(u, false);
                u.Remove("StarterFile"); u.Remove("StarterCreated");
            }
            byte[] bytes = StarterBytes;
            System.Version embedded = AsmVersion(bytes);
            try
            {
                bool existed = File.Exists(dest);
                // Recorded once per folder: "1" means the setup added the file, so only then does
                // Undo delete it.
                if (!u.Has("StarterFile")) u.Set("StarterCreated", existed ? "0" : "1");
                u.Set("StarterFile", dest);
                if (existed && SameBytes(dest, bytes)) { Log("OK  MxO Revived starter (" + StarterName + ") was already in place."); starterReady = true; return; }
                // a newer starter already in the folder (it may have updated itself) is never overwritten
                System.Version haveVersion = existed ? AsmVersion(dest) : null;
                // Keeps a starter that is strictly newer; an equal or unreadable version is
                // overwritten. Either kept case still marks the starter ready.
                if (haveVersion != null && embedded != null && haveVersion > embedded) { Log("OK  MxO Revived starter: the game folder already has a newer one (" + haveVersion + ", it updates itself) - kept."); starterReady = true; return; }
                string tmp = dest + ".mxo-setup";
                File.WriteAllBytes(tmp, bytes);
                // The side file is checked before the original is touched, so a bad write leaves
                // the old starter in place.
                if (!SameBytes(tmp, bytes)) throw new IOException("read-back differs");
                if (existed) { File.SetAttributes(dest, FileAttributes.Normal); File.Delete(dest); }
                File.Move(tmp, dest);
                // read back (antivirus may remove a just-written file; then the icons use launcher.exe)
                if (P.Test) { if (!SameBytes(dest, bytes)) throw new IOException("read-back differs"); }
                else
                {
                    // A 1.5 s pause gives security software time to take the file away before the
                    // final check.
                    Thread.Sleep(1500);
                    if (!SameBytes(dest, bytes)) throw new IOException("the file was removed or changed right after writing (antivirus?)");
                }
                starterReady = true;
                Log("OK  MxO Revived starter (" + StarterName + " " + embedded + ") put into the game folder: it checks for signed updates at every start.");
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            {
                // On failure only the side file is removed, and starterReady stays false.
                try { File.Delete(dest + ".mxo-setup"); } catch { }
                Log("NOTE  Could not put the MxO Revived starter into the game folder (" + e.Message + ").");
                Log("      The icons start launcher.exe directly for now (no automatic updates). If your antivirus showed a message, choose Allow and run this setup again.");
            }
        }

        void UndoStarter(UndoInfo u, bool undo = true)
        {
            string file = u.Get("StarterFile");
            // Files the setup did not add are never deleted. An exception here becomes a
            // PlainError during Undo and a log line otherwise.
            if (string.IsNullOrEmpty(file) || u.Get("StarterCreated") != "1") return; // a pre-existing file of the buyer's is never touched
            try
            {
                // The starter and the files it or this setup may leave next to it (backup, staged
                // update, temp, failed) are removed together.
                foreach (string f in new[] { file, file + ".bak-previous", file + ".mxo-new", file + ".mxo-setup", file + ".failed" })
                    if (File.Exists(f)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
                Log("OK  MxO Revived starter removed from " + Path.GetDirectoryName(file) + ".");
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            {
                if (!undo) Log("NOTE  Could not remove the MxO Revived starter from " + Path.GetDirectoryName(file) + " (" + e.Message + ").");
                else throw new PlainError("Could not remove " + file + " (" + e.Message + "). Close the game, then click Try again.", true);
            }
        }

        // Desktop shortcut: target = the starter, or the game's own launcher as fallback.
        void StepShortcut(UndoInfo u, string client)
        {
            // The shortcut file comes from P; the target follows starterReady as set by
            // StepStarter.
            string lnk = P.ShortcutFile, target = IconTarget(client);
            try
            {
                Directory.CreateDirectory(P.Desktop);
                Shortcut.Create(lnk, target, client, "Play The Matrix Online on MxO Revived", GameArgs, IconPicture(client, target));
                if (!File.Exists(lnk)) throw new IOException("shortcut not created");
                // Recorded only after the file exists, so Undo never deletes a shortcut the setup
                // did not create.
                u.Set("Shortcut", lnk);
                Log("OK  Desktop icon \"MxO Revived\" created.");
                Log("    (the icons start " + Path.GetFileName(target) + " " + GameArgs + ")");
            }
            catch (Exception e)
            {
                throw new PlainError("Could not put the \"MxO Revived\" icon on your desktop.\r\nIf your antivirus showed a message, choose Allow, then click Try again.\r\n(" + e.Message + ")", true);
            }
        }

        // --- undo: restore the system exactly as it was ---
        public void Undo()
        {
            // The record is loaded before checking the file, so the hosts cleanup and later checks
            // run even without one.
            UndoInfo u = UndoInfo.Load(P.StateFile);
            bool hadState = File.Exists(P.StateFile);
            if (!hadState) Log("(No record of an earlier setup on this PC - removing old MxO Revived hosts-file lines only.)");
            // undo=true: a blocked hosts file throws at once, before any other change is undone.
            // The state file is not renamed, so Try again repeats the whole undo.
            CleanupOldHosts(u, true); // hosts file first: it is where an undo most often gets blocked
            // the shared login key: only when the record says this setup touched it
            if (u.Has("PubKeyBackup")) UndoFile(Path.Combine(P.MxoDataDir, "pubkey.dat"), PubKey, u.Get("PubKeyBackup"), hadState, "Login key (pubkey.dat)");
            else Log("OK  Shared login key of other installs: not touched by this setup, so nothing to undo there.");
            if (u.Get("PatchKeyFile") != null) UndoFile(u.Get("PatchKeyFile"), PatchKey, u.Get("PatchKeyBackup"), true, "Patch key (patchctl_pubrsa.key)");
            if (u.Get("PortableKeyFile") != null) UndoFile(u.Get("PortableKeyFile"), PubKey, u.Get("PortableKeyBackup"), true, "Login key in the game folder (Local\\pubkey.dat)");
            // portable.txt is removed only while it is still the empty file the setup created
            string portableTxt = u.Get("PortableTxtCreated");
            // A length of 0 means the file is still the empty one the setup wrote. Once the game
            // or the buyer puts anything in it, it stays.
            if (!string.IsNullOrEmpty(portableTxt) && File.Exists(portableTxt) && new FileInfo(portableTxt).Length == 0)
                try { File.Delete(portableTxt); Log("OK  portable.txt removed from the game folder (the game uses the normal per-user folders again)."); }
                catch (Exception e) when (e is UnauthorizedAccessException || e is IOException) { throw new PlainError("Could not remove portable.txt (" + e.Message + "). Click Try again.", true); }
            UndoUserOpts(u); // useropts.cfg: how the game reaches the server
            UndoSentinel(u); // newspaper boxes: the original address back
            UndoLauncher(u);
            UndoStarter(u);
            string desktop = u.Get("Shortcut");
            if (!string.IsNullOrEmpty(desktop) && File.Exists(desktop))
                try { File.Delete(desktop); Log("OK  Desktop icon \"MxO Revived\" removed."); }
                catch (Exception e) { throw new PlainError("Could not remove the desktop icon (" + e.Message + "). Click Try again.", true); }
            string startMenu = u.Get("StartMenuFolder");
            // only remove the folder this setup created (checked by name)
            if (!string.IsNullOrEmpty(startMenu) && Directory.Exists(startMenu) && Path.GetFileName(startMenu) == "MxO Revived")
                try
                {
                    foreach (string f in Directory.GetFiles(startMenu, "*.lnk")) File.Delete(f);
                    // The folder itself is deleted only when nothing but the removed .lnk files
                    // was in it.
                    if (Directory.GetFileSystemEntries(startMenu).Length == 0) Directory.Delete(startMenu);
                    Log("OK  Start Menu icons \"MxO Revived\" removed.");
                }
                catch (Exception e) { throw new PlainError("Could not remove the Start Menu icons (" + e.Message + "). Click Try again.", true); }
            // a folder copy made in-app is not removed; the buyer is told where it is
            string copied = u.Get("CopiedFolder");
            if (!string.IsNullOrEmpty(copied) && Directory.Exists(copied))
                Log("NOTE  " + copied + " is the copy the setup made for MxO Revived (your original " +
                    u.Get("CopiedFrom") + " was never changed). Delete that folder yourself if you do not need it any more.");
            // the record is renamed, so no state file is left behind
            LastUndo = u;
            // Every step above succeeded by this point, because any PlainError left the method.
            // The timestamped new name keeps the record for reference. A failed rename is ignored.
            if (hadState)
            {
                string closed = P.StateFile + ".undone-" + Stamp();
                try { File.Move(P.StateFile, closed); } catch { }
            }
        }

        /// <summary>
        /// No overwrite; the millisecond stamp makes a clash unlikely. A copy that cannot be made
        /// stops the hosts change before the file is touched.
        /// </summary>
        void CopyBackup(string h, string bak)
        {
            try
            {
                File.Copy(h, bak, false);
                // The copy inherits the hosts file's read-only flag, which is cleared so
                // PruneBackups can delete it later.
                try { File.SetAttributes(bak, File.GetAttributes(bak) & ~FileAttributes.ReadOnly); } catch { }
                PruneBackups(h);
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            { throw new PlainError("Could not make a safety copy of the hosts file, so nothing was changed.\r\n" + AvText + "\r\n(" + e.Message + ")", true); }
        }

        // Only the newest ten safety copies of the hosts file are kept.
        static void PruneBackups(string h)
        {
            try
            {
                // Names carry the Stamp format, so ordinal descending order lists the newest
                // first. With 12 copies, Skip(10) leaves the two oldest to delete.
                var olds = Directory.GetFiles(Path.GetDirectoryName(h), Path.GetFileName(h) + ".lanvetro-bak-*")
                    .OrderByDescending(x => x, StringComparer.Ordinal).Skip(10);
                foreach (string f in olds) { try { File.Delete(f); } catch { } }
            }
            catch { }
        }

        // Windows only uses the changed hosts entries after its name cache is flushed.
        void FlushDns()
        {
            if (P.Test) { Log("    (test mode: DNS flush skipped)"); return; }
            try
            {
                // No window and stdout redirected, so nothing flashes on screen.
                var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), "/flushdns") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
                // Output is read to the end before waiting, so a full pipe cannot block ipconfig.
                // The wait is capped at 15 s, and failures are ignored.
                using (Process pr = Process.Start(psi)) { pr.StandardOutput.ReadToEnd(); pr.WaitForExit(15000); }
            }
            catch { }
        }

        // --- the login key file shared by every Matrix Online install on this PC ---
        void StepPubKey(UndoInfo u)
        {
            // The key shared by every install in P.MxoDataDir, unlike StepPortable's copy inside
            // the game folder.
            string dir = P.MxoDataDir, file = Path.Combine(dir, "pubkey.dat");
            try
            {
                Directory.CreateDirectory(dir);
                // An identical file is left alone. "" is recorded only if no backup is known yet,
                // so an earlier real backup is not lost.
                if (SameBytes(file, PubKey)) { Log("OK  Login key (pubkey.dat) was already in place."); if (!u.Has("PubKeyBackup")) u.Set("PubKeyBackup", ""); return; }
                if (File.Exists(file))
                {
                    // Each replaced key is kept under a timestamped name, and its path goes into
                    // the record for Undo.
                    string bak = Path.Combine(dir, "pubkey.dat.before-lanvetro-" + Stamp());
                    File.Copy(file, bak, false); // keep the old file - Undo puts it back
                    u.Set("PubKeyBackup", bak);
                    Log("    (old login key kept as " + Path.GetFileName(bak) + ")");
                }
                else if (!u.Has("PubKeyBackup")) u.Set("PubKeyBackup", ""); // "" = the file was not there before this setup
                if (File.Exists(file)) File.SetAttributes(file, FileAttributes.Normal); // a read-only key file
                File.WriteAllBytes(file, PubKey);
                // The key is read back after writing, so a silently blocked write becomes an
                // error.
                if (!SameBytes(file, PubKey)) throw new IOException("read-back differs");
                Log("OK  Login key (pubkey.dat) installed.");
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            { throw new PlainError("Could not put the login key into " + dir + ".\r\nIf your antivirus showed a message, choose Allow, then click Try again.\r\n(" + e.Message + ")", true); }
        }

        // --- self-contained game folder: its own Local\pubkey.dat + portable.txt next to the game ---
        void StepPortable(UndoInfo u, string client, bool installedByUs)
        {
            string pr = Path.Combine(client, "portable.txt");
            string local = Path.Combine(client, "Local");
            string file = Path.Combine(local, "pubkey.dat");
            // a record of another game folder: that folder's files are left alone
            if (u.Get("PortableKeyFile") != null && !string.Equals(u.Get("PortableKeyFile"), file, StringComparison.OrdinalIgnoreCase))
            { u.Remove("PortableKeyFile"); u.Remove("PortableKeyBackup"); u.Remove("PortableTxtCreated"); }
            bool portableTxt = File.Exists(pr);
            // Without the flag, only a folder that already has portable.txt gets its own key.
            if (!installedByUs && !portableTxt) return;
            try
            {
                if (!portableTxt)
                {
                    File.WriteAllText(pr, "", Encoding.ASCII);
                    // Only a portable.txt created here is recorded, and Undo deletes it only while
                    // it is still empty.
                    u.Set("PortableTxtCreated", pr);
                    Log("OK  Self-contained game folder: portable.txt created (profiles, screenshots and the login key stay in this folder).");
                }
                Directory.CreateDirectory(local);
                // Recording the path even when the key is already there lets Undo remove it later
                // through UndoFile.
                u.Set("PortableKeyFile", file); // recorded even when the file already had our key
                if (SameBytes(file, PubKey)) { Log("OK  Login key in the game folder (Local\\pubkey.dat) was already in place."); if (!u.Has("PortableKeyBackup")) u.Set("PortableKeyBackup", ""); }
                else
                {
                    // The old key is copied aside before its read-only flag is cleared and it is
                    // overwritten.
                    if (File.Exists(file)) { string bak = Path.Combine(local, "pubkey.dat.before-lanvetro-" + Stamp()); File.Copy(file, bak, false); u.Set("PortableKeyBackup", bak); File.SetAttributes(file, FileAttributes.Normal); }
                    else if (!u.Has("PortableKeyBackup")) u.Set("PortableKeyBackup", "");
                    File.WriteAllBytes(file, PubKey);
                    if (!SameBytes(file, PubKey)) throw new IOException("read-back differs");
                    Log("OK  Login key put into the game folder (Local\\pubkey.dat).");
                }
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            { throw new PlainError("Could not set up the game folder " + client + " (portable.txt / Local\\pubkey.dat).\r\nIf your antivirus showed a message, choose Allow, then click Try again.\r\n(" + e.Message + ")", true); }
        }

        // --- patch key in the game folder ---
        void StepPatchKey(UndoInfo u, string client)
        {
            string file = Path.Combine(client, "patchctl_pubrsa.key");
            try
            {
                if (u.Get("PatchKeyFile") != null && !string.Equals(u.Get("PatchKeyFile"), file, StringComparison.OrdinalIgnoreCase))
                { u.Remove("PatchKeyFile"); u.Remove("PatchKeyBackup"); } // another folder: the new one is a new file, the old one untouched
                u.Set("PatchKeyFile", file); // recorded even when the file already had our key
                // Already correct: nothing is written, and an existing backup record is kept.
                if (SameBytes(file, PatchKey)) { Log("OK  Patch key (patchctl_pubrsa.key) was already in place."); if (!u.Has("PatchKeyBackup")) u.Set("PatchKeyBackup", ""); return; }
                if (File.Exists(file))
                {
                    // The backup goes next to the key in the game folder, timestamped so an older
                    // backup is never overwritten.
                    string bak = Path.Combine(client, "patchctl_pubrsa.key.before-lanvetro-" + Stamp());
                    File.Copy(file, bak, false);
                    u.Set("PatchKeyBackup", bak);
                    Log("    (old patch key kept as " + Path.GetFileName(bak) + ")");
                    File.SetAttributes(file, FileAttributes.Normal);
                }
                else if (!u.Has("PatchKeyBackup")) u.Set("PatchKeyBackup", "");
                File.WriteAllBytes(file, PatchKey);
                // Read back like the login key, so a blocked write is reported, not assumed.
                if (!SameBytes(file, PatchKey)) throw new IOException("read-back differs");
                Log("OK  Patch key (patchctl_pubrsa.key) put into the game folder.");
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            { throw new PlainError("Could not put the patch key into the game folder " + client + ".\r\nIf your antivirus showed a message, choose Allow, then click Try again.\r\n(" + e.Message + ")", true); }
        }

        // --- useropts.cfg in the game folder: login and world go through MxO Revived ---
        void StepUserOpts(UndoInfo u, string client)
        {
            string f = Path.Combine(client, "useropts.cfg");
            try
            {
                string oldPath = u.Get("UserOptsFile");
                // A different recorded file is first undone with undo=false (errors only logged),
                // then all its keys are dropped, so the new file starts a fresh record.
                if (!string.IsNullOrEmpty(oldPath) && !string.Equals(Path.GetFullPath(oldPath), Path.GetFullPath(f), StringComparison.OrdinalIgnoreCase))
                { UndoUserOpts(u, false); u.Remove("UserOptsFile"); u.Remove("UserOptsCreated"); u.Remove("UserOptsNoFinalNewline"); u.Remove("UserOptsAdded"); u.Remove("UserOptsSeparator"); }
                bool existed = File.Exists(f);
                string old = existed ? File.ReadAllText(f, UserOpts.Latin1) : "";
                // Strip removes the setup's own block first, so a re-run starts from the buyer's
                // own lines.
                string body = UserOpts.Strip(old); // MxO Revived lines out before the others are read
                int offLines;
                if (u.Get("UserOptsAdded") != null)
                {
                    // lines recorded by an earlier version are taken out again
                    var recorded = new List<string>(from s in u.Get("UserOptsAdded").Split('|') where s != "" select s);
                    body = UserOpts.RemoveExactLines(body, recorded);
                    // If an earlier version added a separating line break, it is taken off here
                    // and recorded as "no final newline", so Undo restores the buyer's original
                    // ending.
                    if (u.Get("UserOptsSeparator") == "1" && body.EndsWith("\r\n")) { body = body.Substring(0, body.Length - 2); u.Set("UserOptsNoFinalNewline", "1"); }
                    else if (!u.Has("UserOptsNoFinalNewline")) u.Set("UserOptsNoFinalNewline", "0");
                    u.Remove("UserOptsAdded"); u.Remove("UserOptsSeparator");
                }
                if (!u.Has("UserOptsFile"))
                {
                    u.Set("UserOptsCreated", existed ? "0" : "1");
                    // Records whether the buyer's text ended without a newline. For example, "A=1"
                    // with no line break records "1", so Undo drops the CRLF left before the
                    // setup's block.
                    u.Set("UserOptsNoFinalNewline", body.Length > 0 && !body.EndsWith("\n") ? "1" : "0");
                }
                u.Set("UserOptsFile", f);
                bool screenAdded;
                // Apply adds the setup's settings, reports whether it added a screen size, and
                // counts the buyer's conflicting lines it switched off.
                string want = UserOpts.Apply(body, ServerIp, MarginSuffix, out screenAdded, out offLines);
                // Nothing is written when the result equals the file as read; a re-run with the
                // same address leaves the file untouched.
                if (want == old) Log("OK  Game server addresses: useropts.cfg in the game folder was already set (" + ServerIp + ").");
                else
                {
                    if (existed) File.SetAttributes(f, File.GetAttributes(f) & ~FileAttributes.ReadOnly);
                    File.WriteAllText(f, want, UserOpts.Latin1);
                    // The file is read back in the same Latin-1 encoding, so any difference means
                    // the write did not stay.
                    if (File.ReadAllText(f, UserOpts.Latin1) != want) throw new IOException("read-back differs");
                    Log("OK  The game now connects to MxO Revived: server addresses written to useropts.cfg in the game folder.");
                }
                Log("    (login + updates: " + ServerIp + ", world: <world name>" + MarginSuffix + "; launcher buttons: forum / sign-up site)");
                if (offLines > 0) Log("    (" + offLines + " line(s) of your own for the same settings switched off with \"#MXO-REVIVED-OFF#\" - Undo switches them back on)");
                Log(screenAdded
                    ? "OK  Screen size: the game starts at 1024x768 (change it in the game under Options > Video)."
                    : "OK  Screen size: useropts.cfg already has your own ScreenWidth/ScreenHeight - left as it is.");
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            { throw new PlainError("Could not write the server addresses into useropts.cfg in the game folder " + client +
                    ".\r\nIf your antivirus showed a message, choose Allow, then click Try again.\r\n(" + e.Message + ")", true); }
        }

        void UndoUserOpts(UndoInfo u, bool undo = true)
        {
            string f = u.Get("UserOptsFile");
            // No recorded file means the setup never edited one, so there is nothing to do.
            if (string.IsNullOrEmpty(f)) return; // no recorded file - nothing to undo
            try
            {
                if (!File.Exists(f)) { Log("OK  useropts.cfg is gone already - nothing to undo there."); return; }
                string cur = File.ReadAllText(f, UserOpts.Latin1);
                string body = UserOpts.Strip(cur);
                // The same Strip is used as in StepUserOpts, so exactly the setup's block comes
                // out and the buyer's lines stay.
                bool noFinal = u.Get("UserOptsNoFinalNewline") == "1"; // the recorded end of the file before our block
                // lines recorded by an earlier version are taken out too
                if (u.Get("UserOptsAdded") != null)
                { body = UserOpts.RemoveExactLines(body, new List<string>(from s in u.Get("UserOptsAdded").Split('|') where s != "" select s)); noFinal = noFinal || u.Get("UserOptsSeparator") == "1"; }
                // When the original text ended without a newline, the trailing CRLF is dropped.
                // The file then ends as it did before setup.
                if (noFinal && body.EndsWith("\r\n")) body = body.Substring(0, body.Length - 2);
                // Identical text means none of the setup's lines are left, so the file is not
                // rewritten.
                if (body == cur) { Log("OK  useropts.cfg has no MxO Revived lines - left as it is."); return; }
                File.SetAttributes(f, File.GetAttributes(f) & ~FileAttributes.ReadOnly);
                // A file the setup created is deleted only when nothing but whitespace remains.
                // For example, a file that held just the setup's block ends as "" and is removed.
                if (u.Get("UserOptsCreated") == "1" && body.Trim() == "") { File.Delete(f); Log("OK  useropts.cfg removed from " + Path.GetDirectoryName(f) + " (there was none before setup)."); }
                else { File.WriteAllText(f, body, UserOpts.Latin1); Log("OK  MxO Revived lines taken out of useropts.cfg in " + Path.GetDirectoryName(f) + " (your own lines are as before)."); }
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            {
                if (!undo) Log("NOTE  Could not take the MxO Revived lines out of " + f + " (" + e.Message + ").");
                else throw new PlainError("Could not put back useropts.cfg in the game folder (" + e.Message + "). Click Try again.", true);
            }
        }

        // --- remove the MxO Revived block older setups wrote into the Windows hosts file ---
        void CleanupOldHosts(UndoInfo u, bool undo)
        {
            string h = P.HostsFile;
            // A missing hosts file is not an error, since the game no longer needs it.
            if (string.IsNullOrEmpty(h) || !File.Exists(h)) { Log("OK  Windows hosts file: not found - nothing to clean up."); return; }
            try
            {
                Hosts.FileText cur = Hosts.Read(h);
                // With no block left, the old backup keys are dropped, because nothing remains to
                // restore.
                if (!Hosts.HasBlock(cur)) { Log("OK  Windows hosts file: no MxO Revived lines in it (nothing to clean up)."); u.Remove("HostsBackup"); u.Remove("HostsWrittenSha"); return; }
                // full restore only while the file still is exactly what the setup wrote AND its
                // safety copy has no block either (the copy would otherwise bring it back)
                string recordedBak = u.Get("HostsBackup");
                // A full restore needs the recorded backup to exist and the hosts file's hash to
                // equal the hash recorded after the setup's write. Any later edit by anyone else
                // means only the block is cut out.
                bool putBack = !string.IsNullOrEmpty(recordedBak) && File.Exists(recordedBak) && Sha(File.ReadAllBytes(h)) == u.Get("HostsWrittenSha");
                // The old bytes are read before the new backup is made. A backup that still holds
                // a block would bring the lines back, so it is not used.
                byte[] beforeBytes = putBack ? File.ReadAllBytes(recordedBak) : null;
                if (putBack && Hosts.HasBlock(Hosts.Read(recordedBak))) putBack = false;
                string bak = h + ".lanvetro-bak-" + Stamp();
                // A fresh copy is made before any write, even for a restore. A failure throws
                // PlainError, and nothing is changed.
                CopyBackup(h, bak);
                if (putBack)
                {
                    WriteProtected(h, () => File.WriteAllBytes(h, beforeBytes));
                    // The restore is checked byte for byte; if it did not stay, the fresh copy
                    // goes back.
                    if (!File.ReadAllBytes(h).SequenceEqual(beforeBytes))
                    {
                        try { File.Copy(bak, h, true); } catch { } throw new PlainError(AvText + "\r\n(the change did not stay in the file)", true);
                    }
                }
                else
                {
                    int removed; string cut = Hosts.RemoveBlock(cur, out removed);
                    // The file is written in the encoding it was read in, so untouched lines keep
                    // their bytes.
                    WriteProtected(h, () => File.WriteAllText(h, cut, cur.Enc));
                    CheckReadBack(h, cur.Enc, cut, bak);
                }
                // The DNS cache is flushed so Windows stops using the removed entries at once.
                FlushDns();
                u.Remove("HostsBackup"); u.Remove("HostsWrittenSha");
                Log(putBack ? "OK  Windows hosts file put back exactly as it was before the first MxO Revived setup (the game does not need it any more)."
                            : "OK  Old MxO Revived lines removed from the Windows hosts file (the game does not need them any more).");
                Log("    (other Matrix Online servers such as MxOemu work again on this PC; copy of the hosts file before: " + bak + ")");
            }
            catch (PlainError e)
            {
                // During Undo the error stops everything; during setup it is only reported in the
                // log.
                if (undo) throw;
                Log("NOTE  The old MxO Revived lines could not be taken out of the Windows hosts file - not needed to play on MxO Revived,");
                Log("      but other Matrix Online servers (MxOemu) stay blocked on this PC until they are gone. Run this setup again later,");
                Log("      or click Undo. (" + e.Message.Replace("\r\n", " ") + ")");
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException || e is System.Security.SecurityException)
            {
                if (undo) throw new PlainError(AvText + "\r\n(" + e.Message + ")", true);
                Log("NOTE  Could not read or change the Windows hosts file (" + e.Message + ") - not needed to play on MxO Revived.");
            }
        }

        // hosts is often read-only (other tools protect it) - clear the flag, write, restore it.
        void WriteProtected(string file, Action write)
        {
            // wasRo is set only after GetAttributes succeeds. A failed read of the attributes
            // therefore changes no flags in finally.
            FileAttributes a = FileAttributes.Normal;
            bool wasRo = false;
            try
            {
                a = File.GetAttributes(file); wasRo = (a & FileAttributes.ReadOnly) != 0;
                if (wasRo) File.SetAttributes(file, a & ~FileAttributes.ReadOnly);
                // The flag is put back in finally even when the write throws, so a protected file
                // stays protected.
                write();
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException || e is System.Security.SecurityException)
            { throw new PlainError(AvText + "\r\n(Windows said: " + e.Message + ")", true); }
            finally { try { if (wasRo) File.SetAttributes(file, a); } catch { } }
        }

        // Security software may let a write pass and then put the old text back: the check is
        // repeated 2 s later, and on a difference the safety copy is put back.
        void CheckReadBack(string h, Encoding enc, string text, string bak)
        {
            // Two reads: one right away, one after 2 s (300 ms in test). A tool that quietly
            // restores the old text is then noticed.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (attempt == 1) Thread.Sleep(P.Test ? 300 : 2000);
                string now;
                try { now = File.ReadAllText(h, enc); }
                catch (Exception e) { throw new PlainError(AvText + "\r\n(" + e.Message + ")", true); }
                if (now != text)
                {
                    // On any difference the backup is copied back first, so the file is not left
                    // half-changed.
                    try { File.Copy(bak, h, true); } catch { }
                    throw new PlainError(AvText + "\r\n(the change did not stay in the file)", true);
                }
            }
        }

        /// <summary>
        /// "known" allows deleting when no earlier file existed. "backup" is a path, "" for
        /// "nothing before", or null for "never recorded".
        /// </summary>
        void UndoFile(string f, byte[] ours, string backup, bool known, string label)
        {
            try
            {
                // A file that no longer holds the setup's key belongs to something else and is
                // left as it is.
                if (!SameBytes(f, ours)) { Log("OK  " + label + ": not ours any more (another server's or none) - left as it is."); return; }
                // If a backup exists it is copied back over the file. Otherwise a known record
                // with a non-null backup, even "", deletes the file. Anything else leaves it.
                if (!string.IsNullOrEmpty(backup) && File.Exists(backup)) { File.SetAttributes(f, FileAttributes.Normal); File.Copy(backup, f, true); Log("OK  " + label + ": the old one is back."); }
                else if (known && backup != null) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); Log("OK  " + label + ": removed (there was none before setup)."); }
                else Log("OK  " + label + ": left in place (no earlier one recorded).");
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            { throw new PlainError("Could not put back the " + label + " (" + e.Message + "). Click Try again.", true); }
        }

        // --- the newspaper boxes' address in the game folder ---
        // The boxes in the city open an address written into the game's files; the original
        // server is offline, so the address is pointed at the MxO Revived server.
        void StepSentinel(UndoInfo u, string client)
        {
            string path = Path.Combine(client, SentinelBox.RelFile);
            string recorded = u.Get("SentinelFile");
            // A record for another file is undone with errors only logged, and its keys are
            // dropped before the new folder is handled.
            if (!string.IsNullOrEmpty(recorded) && !string.Equals(Path.GetFullPath(recorded), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
            { UndoSentinel(u, false); u.Remove("SentinelFile"); u.Remove("SentinelOld"); }
            // Null when the address does not fit the space the original address takes in the file.
            string url = SentinelBox.Url(ServerIp);
            try
            {
                if (!File.Exists(path)) { Log("NOTE  Newspaper boxes: " + SentinelBox.RelFile + " not found in the game folder - left as it is."); return; }
                if (url == null) { Log("NOTE  Newspaper boxes: the server address " + ServerIp + " is too long for the newspaper's address - left as it is."); return; }
                // Find returns the offset of the address and its current text, or a negative
                // offset when it is not found.
                string cur; long off = SentinelBox.Find(path, out cur);
                if (off < 0) { Log("NOTE  Newspaper boxes: the newspaper's address was not found in " + SentinelBox.RelFile + " (another game version?) - left as it is."); return; }
                // an address that is neither the original nor ours belongs to someone else
                if (cur != SentinelBox.Original && !SentinelBox.IsOurs(cur)) { Log("NOTE  Newspaper boxes: the newspaper's address in this game folder was changed by something else (" + cur + ") - left as it is."); return; }
                // the Undo value: the current address, or the original one when ours is in place already
                if (!u.Has("SentinelFile")) u.Set("SentinelOld", SentinelBox.IsOurs(cur) ? SentinelBox.Original : cur);
                u.Set("SentinelFile", path);
                if (cur == url) { Log("OK  Newspaper boxes in the city already open the MxO Revived Sentinel (" + url + ")."); return; }
                FileAttributes a0 = File.GetAttributes(path);
                if ((a0 & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, a0 & ~FileAttributes.ReadOnly);
                // The read-only flag is put back in finally even when the write fails.
                try { SentinelBox.Write(path, off, url); } finally { if ((a0 & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, a0); }
                Log("OK  Newspaper boxes in the city now open The Sentinel on the MxO Revived server (" + url + ").");
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException || e is ArgumentException)
            { Log("NOTE  Newspaper boxes: could not change " + SentinelBox.RelFile + " (" + e.Message + "). The game works without it; run the setup again after closing the game."); }
        }

        void UndoSentinel(UndoInfo u, bool undo = true)
        {
            string f = u.Get("SentinelFile");
            if (string.IsNullOrEmpty(f)) return;
            string old = u.Get("SentinelOld");
            // A missing recorded value, or one whose length differs from the original, is replaced
            // by the original. The text written back therefore always has the original's length.
            if (string.IsNullOrEmpty(old) || old.Length != SentinelBox.Original.Length) old = SentinelBox.Original;
            try
            {
                if (!File.Exists(f)) { Log("OK  Newspaper boxes: " + f + " is gone - nothing to undo."); return; }
                string cur; long off = SentinelBox.Find(f, out cur);
                // Only an address recognised as ours is replaced; anything else is left as it is.
                if (off < 0 || !SentinelBox.IsOurs(cur)) { Log("OK  Newspaper boxes: the game folder's newspaper address is not ours any more - left as it is."); return; }
                FileAttributes a0 = File.GetAttributes(f);
                if ((a0 & FileAttributes.ReadOnly) != 0) File.SetAttributes(f, a0 & ~FileAttributes.ReadOnly);
                // The same read-only handling as in StepSentinel: the flag is cleared for the
                // write and put back afterwards.
                try { SentinelBox.Write(f, off, old); } finally { if ((a0 & FileAttributes.ReadOnly) != 0) File.SetAttributes(f, a0); }
                Log("OK  Newspaper boxes: original address put back in " + Path.GetDirectoryName(Path.GetDirectoryName(f)) + " (" + old + ").");
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException || e is ArgumentException)
            {
                if (!undo) Log("NOTE  Newspaper boxes: could not put the original address back in " + f + " (" + e.Message + ").");
                else throw new PlainError("Could not put back the newspaper address in " + f + " (" + e.Message + "). Close the game, then click Try again.", true);
            }
        }
    }
}
