/*
 * Starts the installer: Main parses the command line into Options and turns them into a Paths set.
 * That set is either the real Windows locations or a scratch layout for test mode. Main then
 * points FileLog at its targets, checks for administrator rights outside test mode, and hands off
 * to Headless.Run for --auto or to MainForm otherwise, returning their exit code. Common supplies
 * the real folder locations, the guard that keeps test paths off system folders, the server route
 * choice and the places to search for an existing game. UndoInfo stores the key=value record that
 * Undo reads back, and Hosts reads the hosts file while keeping its encoding and newlines, and
 * strips the installer's marked block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace DorveNia
{
    /// <summary>
    /// A flat set of switches filled by Program.Parse; each field keeps its default (false, null or
    /// -1) unless its switch appears.
    /// </summary>
    class Options
    {
        public bool Undo;
        public bool Auto;          // silent / headless run
        public bool AutoUi;
        public bool KeepDownload;
        public bool DeleteGame;    // --delete-game: undo also removes the game files
        public bool DownloadOnly;  // --test-download-only
        public bool DriveNoConfirm;// --test-drive-noconfirm
        public string Dir;
        public string UseExisting;
        // test mode (always runs on a scratch area with fake files):
        public string TestHosts;
        public string TestLad;
        public string TestDesktop;
        public string TestStartMenu;
        public string TestRoots;
        public string TestLog;       // also write the log here
        public string TestUrl;
        public string TestDriveId;
        public string TestSha;
        /// <summary>
        /// -1 means the switch was not given; MakePaths treats any value of 0 or more here, or in
        /// the two fields below, as a reason to enter test mode.
        /// </summary>
        public long TestSize = -1;
        public long DropAfterMb = -1;
        public long StopAfterMb = -1;
        public string Snapshots;
        public string TestServerUrl;    // server routes to use (;-separated, "live" = the shipped defaults)
        public string TestServerPubKey; // file holding the server's public signing key
        public bool TestServerAllowLan;
        public string TestHomeLan;      // "yes"/"no"/unset: pretend the computer is/isn't on a home network in test mode
        /// <summary>
        /// True when any of the five path-redirecting switches is set; MakePaths also enters test
        /// mode for many other switches, so this alone does not decide it.
        /// </summary>
        public bool AnyTest { get { return TestHosts != null || TestLad != null || TestDesktop != null || TestRoots != null || TestStartMenu != null; } }
    }

    static class Program
    {
        public const string DefaultDir = @"C:\Games\MxO Revived";
        public const string Title = "MxO Revived installer";

        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Options opt;
            Paths paths;
            // Parse and MakePaths throw ArgumentException for bad input, and MakePaths can also
            // throw while reading the key file; every such error ends the run with exit code 2
            // before any log file is set.
            try { opt = Parse(args); paths = MakePaths(opt); }
            catch (Exception e)
            {
                // With --auto (or /auto) there is no user to show a box to, so argument errors go
                // to a file in the temp folder and the run returns 2.
                if (args.Any(a => a.ToLowerInvariant() == "--auto" || a.ToLowerInvariant() == "/auto")) { try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lanvetro-installer-args-error.txt"), e.Message + "\r\n"); } catch { } return 2; }
                MessageBox.Show(e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error); return 2;
            }

            // Logging starts only after MakePaths, because the log file lives under
            // Paths.StateDir, which depends on the real or test LocalAppData.
            FileLog.LogFile = paths.LogFile;
            FileLog.TestLogFile = opt.TestLog == null ? null : System.IO.Path.GetFullPath(opt.TestLog);
            FileLog.Write("=== LanveTro-Installer " + typeof(Program).Assembly.GetName().Version + (paths.Test ? " [TEST MODE]" : "") + " args: " + string.Join(" ", args));

            // Test mode skips this check; a real run without admin rights stops with exit code 1.
            if (!paths.Test && !Common.IsAdmin())
            {
                MessageBox.Show("This installer needs administrator rights.\r\n\r\nClose this box, double-click LanveTro-Installer.exe again and click Yes when Windows asks.", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }

            // Headless.Run returns 0, 1 or 3; the window path returns whatever MainForm sets as
            // ExitCode.
            if (opt.Auto) return Headless.Run(opt, paths);

            var form = new MainForm(opt, paths);
            Application.Run(form);
            return form.ExitCode;
        }

        /// <summary>
        /// Walks the arguments once, matching each switch case-insensitively; a leading slash is
        /// read as two dashes, so /DIR and --dir are the same switch.
        /// </summary>
        static Options Parse(string[] a)
        {
            var o = new Options();
            for (int i = 0; i < a.Length; i++)
            {
                string k = a[i].ToLowerInvariant();
                if (k.StartsWith("/")) k = "--" + k.Substring(1);
                // Next consumes the following argument by advancing the loop index, so that value
                // is never read as a switch. Example: for {"--dir", "X"} at i = 0, Next returns
                // "X" and leaves i at 1, and the loop's i++ moves to 2. At the end of the array it
                // throws instead.
                Func<string> Next = () => { if (i + 1 >= a.Length) throw new ArgumentException("Missing value after " + a[i]); return a[++i]; };
                switch (k)
                {
                    case "--undo": case "-undo": o.Undo = true; break;
                    case "--auto": o.Auto = true; break;
                    case "--auto-ui": o.AutoUi = true; break;
                    case "--dir": o.Dir = Next(); break;
                    case "--use-existing": o.UseExisting = Next(); break;
                    case "--keep-download": o.KeepDownload = true; break;
                    case "--delete-game": o.DeleteGame = true; break;
                    case "--test-hosts": o.TestHosts = Next(); break;
                    case "--test-localappdata": o.TestLad = Next(); break;
                    case "--test-desktop": o.TestDesktop = Next(); break;
                    case "--test-startmenu": o.TestStartMenu = Next(); break;
                    case "--test-roots": o.TestRoots = Next(); break;
                    case "--test-log": o.TestLog = Next(); break;
                    case "--test-snapshots": o.Snapshots = Next(); break;
                    case "--test-url": o.TestUrl = Next(); break;
                    case "--test-drive-id": o.TestDriveId = Next(); break;
                    case "--test-drive-noconfirm": o.DriveNoConfirm = true; break;
                    // long.Parse throws on a non-number, which Main reports like any other
                    // argument error.
                    case "--test-size": o.TestSize = long.Parse(Next()); break;
                    case "--test-sha": o.TestSha = Next(); break;
                    case "--test-drop-after-mb": o.DropAfterMb = long.Parse(Next()); break;
                    case "--test-stop-after-mb": o.StopAfterMb = long.Parse(Next()); break;
                    case "--test-download-only": o.DownloadOnly = true; break;
                    case "--test-server-url": o.TestServerUrl = Next(); break;
                    case "--test-server-pubkey": o.TestServerPubKey = Next(); break;
                    case "--test-server-allow-lan": o.TestServerAllowLan = true; break;
                    // The value is lowercased first, so YES and No are accepted; anything else
                    // stops parsing.
                    case "--test-home-lan": o.TestHomeLan = Next().ToLowerInvariant(); if (o.TestHomeLan != "yes" && o.TestHomeLan != "no") throw new ArgumentException("--test-home-lan needs yes or no"); break;
                    // Any switch not listed, including a stray value with no switch before it, is
                    // rejected rather than ignored.
                    default: throw new ArgumentException("Unknown option: " + a[i]);
                }
            }
            return o;
        }

        static Paths MakePaths(Options o)
        {
            // --auto, --auto-ui and --delete-game count as well as every test switch, so any of
            // them puts the run into test mode and needs the required test paths; only a run with
            // none of them gets the real system locations.
            if (o.AnyTest || o.Auto || o.AutoUi || o.TestLog != null || o.Snapshots != null || o.TestUrl != null || o.TestDriveId != null || o.TestSize >= 0 || o.TestSha != null || o.DropAfterMb >= 0 || o.StopAfterMb >= 0 || o.DownloadOnly || o.DeleteGame || o.TestServerUrl != null || o.TestServerPubKey != null || o.TestServerAllowLan)
            {
                // --test-startmenu is optional and defaults to a folder under the test
                // LocalAppData; the other four path switches must all be given.
                if (o.TestHosts == null || o.TestLad == null || o.TestDesktop == null || o.TestRoots == null)
                    throw new ArgumentException("Test mode needs all of --test-hosts, --test-localappdata, --test-desktop and --test-roots.");
                var p = new Paths { Test = true
                    , HostsFile = System.IO.Path.GetFullPath(o.TestHosts)
                    , LocalAppData = System.IO.Path.GetFullPath(o.TestLad)
                    , Desktop = System.IO.Path.GetFullPath(o.TestDesktop)
                    , StartMenu = System.IO.Path.GetFullPath(o.TestStartMenu ?? System.IO.Path.Combine(o.TestLad, "StartMenu-Programs"))
                    , SearchRoots = o.TestRoots.Split(';').Where(s => s.Trim() != "").Select(s => System.IO.Path.GetFullPath(s.Trim())).ToList() };
                // Every path the test run could write to, including the install folder and
                // --use-existing, is collected so RefuseRealPath can throw on the first one inside
                // a real system location.
                var allowed = new List<string> { p.HostsFile, p.LocalAppData, p.Desktop, p.StartMenu }; allowed.AddRange(p.SearchRoots);
                if (o.Dir != null) allowed.Add(o.Dir);
                if (o.UseExisting != null) allowed.Add(o.UseExisting);
                foreach (var ap in allowed) Common.RefuseRealPath(ap);
                // Undo can run without an install folder; an install needs one of the two.
                if (o.Dir == null && o.UseExisting == null && !o.Undo) throw new ArgumentException("Test mode needs --dir (a scratch install folder) or --use-existing.");
                // BadFolderReason returns null for an acceptable folder; any other value refuses
                // it.
                if (o.Dir != null && Installer.BadFolderReason(System.IO.Path.GetFullPath(o.Dir)) != null) throw new ArgumentException("Refusing test install folder: " + o.Dir);
                Common.ServerOptions(p, o.TestServerUrl, o.TestServerAllowLan, o.TestServerPubKey);
                // Any value other than "yes", including unset, leaves TestHomeLan false.
                p.TestHomeLan = o.TestHomeLan == "yes";
                return p;
            }
            // Real runs use the current user's system folders and the spots from RealSearchSpots;
            // SearchRoots stays empty here.
            var real = new Paths { Test = false, HostsFile = Common.RealHosts, LocalAppData = Common.RealLad, Desktop = Common.RealDesktop, StartMenu = Common.RealStartMenu, Spots = Common.RealSearchSpots() };
            // With Test false, ServerOptions ignores the other arguments and applies the shipped
            // defaults.
            Common.ServerOptions(real, null, false, null);
            return real;
        }
    }

    /// <summary>
    /// Built by Common.Spots: CheckSelf marks a Dir that may itself hold the game, and ChildOk,
    /// when not null, is the name filter for its child folders.
    /// </summary>
    class SearchSpot { public string Dir; public bool CheckSelf; public Func<string, bool> ChildOk; }

    /// <summary>Pieces shared by the window and the quiet mode.</summary>
    static class Common
    {
        public const string SignupUrl = "https://signup.lanvetro.com";
        public const string WebsiteUrl = "https://lanvetro.com";
        public const string AntivirusGameNote = "If Windows Security, AVG or another antivirus says \"mxorev.exe\" or \"matrix.exe\" is a threat or blocks it: that is the game itself.\r\nIt starts from a temporary copy (Temp\\LanveTro.0\\mxorev.exe in the game folder; older versions: %TEMP%\\MatrixOnline.0\\matrix.exe). Choose Allow / Restore,\r\nor add an exception for the game folder, then start the game again.";

        [DllImport("shell32.dll")] static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, out IntPtr path);

        // The normal places, for the real installation.
        public static string RealHosts { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts"); } }
        public static string RealLad { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        public static string RealDesktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
        public static string RealStartMenu { get { return Environment.GetFolderPath(Environment.SpecialFolder.Programs); } }

        /// <summary>
        /// Both sides get one trailing backslash before the prefix test, so C:\Games\MxO is under
        /// C:\Games but C:\GamesX is not; an empty root matches nothing.
        /// </summary>
        static bool Under(string x, string root) { return !string.IsNullOrEmpty(root) && (x.TrimEnd('\\') + "\\").StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Case-insensitive equality that ignores trailing backslashes; a null b is compared as
        /// empty.
        /// </summary>
        static bool Same(string a, string b) { return string.Equals(a.TrimEnd('\\'), (b ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }

        /// <summary>Test mode must never be able to touch a real system location by mistake.</summary>
        public static void RefuseRealPath(string x)
        {
            // Resolves relative and dotted paths first, so the checks see where the path really
            // points.
            x = System.IO.Path.GetFullPath(x);
            // Refuses anything under the Windows folder, the real hosts file, the real
            // LocalAppData itself and anything under its two game and setup folders, the real
            // desktop, anything under either Start Menu programs tree, and the public desktop.
            if (Under(x, Environment.GetFolderPath(Environment.SpecialFolder.Windows)) || Same(x, RealHosts) || Same(x, RealLad) || Under(x, System.IO.Path.Combine(RealLad, @"The Matrix Online")) || Under(x, System.IO.Path.Combine(RealLad, @"MxO Revived Setup")) || Same(x, RealDesktop) || Under(x, RealStartMenu) || Under(x, Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)) || Same(x, Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)) || x.StartsWith("G:", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Refusing test path (real system location): " + x);
        }

        /// <summary>The MxO Revived route addresses this run should use. Live computers always use the shipped defaults and ignore test switches.</summary>
        public static void ServerOptions(Paths p, string testUrls, bool allowLan, string testPubKeyFile)
        {
            // Real runs get a fresh copy of the defaults and return before any test argument is
            // read.
            if (!p.Test) { p.ServerUrls = new List<string>(ServerAddress.DefaultUrls); return; }
            // "live" in any case, with spaces around it ignored, selects the defaults; otherwise
            // the ;-separated list is trimmed and blanks are dropped, so "a; ;b" gives two routes.
            // A null testUrls leaves ServerUrls as it was.
            if (testUrls != null) p.ServerUrls = testUrls.Trim().Equals("live", StringComparison.OrdinalIgnoreCase) ? new List<string>(ServerAddress.DefaultUrls)
                : new List<string>(testUrls.Split(';').Select(s => s.Trim()).Where(s => s != ""));
            p.ServerAllowLan = allowLan;
            // The key file is read here, during MakePaths, so a missing file surfaces in Main as
            // an argument error.
            if (testPubKeyFile != null) p.ServerPubKeyXml = System.IO.File.ReadAllText(testPubKeyFile);
        }

        /// <summary>
        /// Substring match on the lowercased name, so "TheMatrixOnline" and "MxO Revived" both
        /// match; null counts as empty.
        /// </summary>
        public static bool GameName(string n) { n = (n ?? "").ToLowerInvariant(); return n.Contains("matrix") || n.Contains("mxo"); }
        /// <summary>
        /// Accepts anything GameName accepts, plus the three publisher fragments.
        /// </summary>
        public static bool PublisherName(string n) { if (GameName(n)) return true; n = (n ?? "").ToLowerInvariant(); return n.Contains("sony online") || n.Contains("warner") || n.Contains("monolith"); }

        /// <summary>Where to look for an existing install on a real computer: the installer's own folder, the desktop
        /// and download folders, the Games folder and game folders on the system drive, publisher folders under
        /// Program Files, and Documents.</summary>
        public static List<SearchSpot> RealSearchSpots()
        {
            // The root of the drive holding the system folder, such as C:\, is where the Games
            // folder and game-named folders are looked for.
            string sysDrive = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
            string self = AppDomain.CurrentDomain.BaseDirectory;
            return Spots(self, new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Downloads() },
                sysDrive, new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) },
                new[] { Environment.GetFolderPath(Environment.SpecialFolder.Personal) });
        }

        /// <summary>Same search list but for the made-up layout the test mode uses (its Desktop, Public Desktop, Downloads, Program Files and Documents folders).</summary>
        public static List<SearchSpot> TestSearchSpots(IEnumerable<string> fakeDrives)
        {
            // Each non-empty fake drive root gets the same pattern as a real computer but no
            // installer folder, and the drives' spots follow one another in the given order.
            var list = new List<SearchSpot>();
            foreach (var d in fakeDrives ?? Enumerable.Empty<string>())
                if (!string.IsNullOrEmpty(d)) list.AddRange(
                    Spots(null, new[] { System.IO.Path.Combine(d, "Desktop"), System.IO.Path.Combine(d, "Public Desktop"), System.IO.Path.Combine(d, "Downloads") },
                        d, new[] { System.IO.Path.Combine(d, "Program Files (x86)"), System.IO.Path.Combine(d, "Program Files") }, new[] { System.IO.Path.Combine(d, "Documents") }));
            return list;
        }

        /// <summary>
        /// Builds the list in search order: the installer folder, early personal folders, the
        /// system drive's Games folder and game-named folders, publisher folders in each Program
        /// Files, then the late personal folders.
        /// </summary>
        static List<SearchSpot> Spots(string exeDir, string[] personalFirst, string sys, string[] programFiles, string[] personalLast)
        {
            var list = new List<SearchSpot>();
            // The installer's own folder is checked only as itself, with no child filter.
            if (!string.IsNullOrEmpty(exeDir)) list.Add(new SearchSpot { Dir = exeDir, CheckSelf = true });
            // Personal folders are not candidates themselves; only children with a game-like name
            // qualify.
            foreach (var d in personalFirst) if (!string.IsNullOrEmpty(d)) list.Add(new SearchSpot { Dir = d, ChildOk = GameName });
            if (!string.IsNullOrEmpty(sys))
            {
                // Games is added whether or not it exists, and every child of it qualifies.
                list.Add(new SearchSpot { Dir = System.IO.Path.Combine(sys, "Games"), CheckSelf = true, ChildOk = (n) => true });
                foreach (var d in Subfolders(sys, GameName)) list.Add(new SearchSpot { Dir = d, CheckSelf = true, ChildOk = (n) => true });
            }
            foreach (var pf in programFiles)
            {
                foreach (var d in Subfolders(pf, PublisherName)) list.Add(new SearchSpot { Dir = d, CheckSelf = true, ChildOk = (n) => true });
            }
            foreach (var d in personalLast) if (!string.IsNullOrEmpty(d)) list.Add(new SearchSpot { Dir = d, ChildOk = GameName });
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keeps only the first entry for each folder and flag combination, so a folder listed
            // twice with the same flags keeps its earlier position, while the same folder with
            // different flags stays twice.
            return list.Where(s => seen.Add(s.Dir.TrimEnd('\\') + "|" + s.CheckSelf + "|" + (s.ChildOk != null))).ToList();
        }

        static List<string> Subfolders(string dir, Func<string, bool> ok)
        {
            var result = new List<string>();
            // A null, empty or missing dir gives an empty list, and an error while listing is
            // swallowed, so an unreadable folder contributes nothing.
            try { if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) return result;
                foreach (var d in System.IO.Directory.GetDirectories(dir))
                    try { var fi = new System.IO.DirectoryInfo(d); if ((fi.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) continue; if (ok(fi.Name)) result.Add(d); } catch { }
            } catch { }
            return result;
        }

        /// <summary>The Downloads folder's real path through SHGetKnownFolderPath, which follows redirection;
        /// falls back to the Downloads folder in the user profile.</summary>
        public static string Downloads()
        {
            // The buffer returned by the shell call is copied to a string and then freed with
            // FreeCoTaskMem; a non-zero result or any exception falls through to the profile path.
            try { IntPtr p; if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out p) == 0) { string s = Marshal.PtrToStringUni(p); Marshal.FreeCoTaskMem(p); return s; } } catch { }
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        /// <summary>
        /// Any failure reading the current identity counts as not admin.
        /// </summary>
        public static bool IsAdmin()
        {
            try
                {
                    var p = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                    return p.IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch { return false; }
        }
    }

    /// <summary>
    /// Its message is shown or logged as is; Headless logs it with line breaks turned into " / ".
    /// Retry defaults to true unless the thrower passes false.
    /// </summary>
    class PlainError : Exception
    {
        public bool Retry;
        public PlainError(string plain, bool retry = true) : base(plain) { Retry = retry; }
    }

    /// <summary>
    /// Every location a run uses, fixed once by MakePaths; the derived properties build on
    /// LocalAppData, Desktop and StartMenu, so in test mode the undo record and log land in the
    /// scratch area.
    /// </summary>
    class Paths
    {
        public bool Test;
        public string HostsFile;
        public string LocalAppData;
        public string Desktop;
        public string StartMenu;
        public List<SearchSpot> Spots;
        // the MxO Revived route addresses to use
        public List<string> ServerUrls;
        public bool ServerAllowLan;
        public string ServerPubKeyXml;        // test mode: the server's public signing key
        public bool TestHomeLan;              // test mode: pretend this computer is on a home network
        public string MxoDataDir { get { return System.IO.Path.Combine(LocalAppData, @"The Matrix Online"); } }
        public string StateDir { get { return System.IO.Path.Combine(LocalAppData, @"MxO Revived Setup"); } }
        public string StateFile { get { return System.IO.Path.Combine(StateDir, "undo-info.txt"); } }
        public string LogFile { get { return System.IO.Path.Combine(StateDir, "setup-log.txt"); } }
        public string ShortcutFile { get { return System.IO.Path.Combine(Desktop, "MxO Revived.lnk"); } }
        /// <summary>
        /// Stays null when StartMenu is null instead of throwing from Path.Combine.
        /// </summary>
        public string StartMenuFolder { get { return StartMenu == null ? null : System.IO.Path.Combine(StartMenu, "MxO Revived"); } }
        /// <summary>Test mode: the folders given with --test-roots.</summary>
        public List<string> SearchRoots = new List<string>();
    }

    /// <summary>Writes every step to a log file using normal Windows line endings.</summary>
    static class FileLog
    {
        /// <summary>
        /// A single lock covers writes to both files, so lines from different threads do not
        /// interleave.
        /// </summary>
        static readonly object L = new object();
        public static string LogFile = null, TestLogFile = null;
        public static void Write(string line)
        {
            // Timestamps use local time, to the second.
            var text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n";
            lock (L)
                foreach (var f in new[] { LogFile, TestLogFile })
                    if (f != null) { try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(f)); System.IO.File.AppendAllText(f, text, Encoding.UTF8); } catch { } }
        }
    }

    static class Headless
    {
        public static int Run(Options o, Paths p)
        {
            var inst = new Installer(o, p);
            inst.Log = line => FileLog.Write(line);
            // Starting at -10 makes the first report, even at 0%, get logged.
            int lastPc = -10;
            // Logs only when progress rose at least 10 points or went backwards: reports at 0, 4,
            // 12, 19 and 23 percent log 0, 12 and 23, and a drop from 80 to 5 logs again.
            inst.Progress = (text, frac) => { int pc = (int)(frac * 100); if (pc >= lastPc + 10 || pc < lastPc) { lastPc = pc; FileLog.Write("  .. " + text); } };
            inst.StepChanged = (n, st) => FileLog.Write("[step " + n + " " + st + "]");
            var cts = new CancellationTokenSource();
            try
            {
                // With --delete-game the callback approves every folder it is asked about;
                // otherwise it approves none.
                if (o.Undo) { inst.Undo(o.DeleteGame ? (Func<string, bool>)(d => true) : (d => false)); FileLog.Write("RESULT: undo OK"); return 0; }
                // Falls back to DefaultDir when --dir is absent, as with --use-existing alone.
                string dir = o.Dir ?? Program.DefaultDir;
                inst.Install(dir, o.UseExisting, o.KeepDownload, cts.Token);
                FileLog.Write("RESULT: OK");
                return 0;
            }
            catch (OperationCanceledException) { FileLog.Write("RESULT: cancelled - " + Installer.PausedText); return 3; }
            catch (PlainError e) { FileLog.Write("STOPPED: " + e.Message.Replace("\r\n", " / ")); FileLog.Write("RESULT: FAILED"); return 1; }
            catch (Exception e) { FileLog.Write("STOPPED (unexpected): " + e); FileLog.Write("RESULT: FAILED"); return 1; }
        }
    }

    /// <summary>Keeps track of what was changed so Undo can restore it.</summary>
    class UndoInfo
    {
        /// <summary>
        /// Keys are matched case-insensitively, in memory and after Load.
        /// </summary>
        public Dictionary<string, string> V = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Get(string k) { string v; return V.TryGetValue(k, out v) ? v : null; }
        public bool Has(string k) { return V.ContainsKey(k); }
        /// <summary>
        /// Null is stored as empty, so after Set(k, null) Has is true and Get returns "" rather
        /// than null.
        /// </summary>
        public void Set(string k, string v) { V[k] = v ?? ""; }
        public void Remove(string k) { V.Remove(k); }
        public static UndoInfo Load(string file)
        {
            var u = new UndoInfo();
            // A missing file gives an empty record rather than an error.
            if (System.IO.File.Exists(file)) foreach (var line in System.IO.File.ReadAllLines(file, Encoding.UTF8))
            {
                // Skips # comments and lines with no '=' or an empty key; only the first '='
                // splits, so a value may contain '=', and a later duplicate key overwrites an
                // earlier one.
                int i = line.IndexOf('='); if (i <= 0 || line.StartsWith("#")) continue;
                u.V[line.Substring(0, i)] = line.Substring(i + 1);
            }
            return u;
        }
        public void Save(string file)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            var sb = new StringBuilder("# MxO Revived setup - what was changed (used by LanveTro-Setup.exe --undo)\r\n");
            foreach (var kv in V) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
            // Rewrites the whole file each time with one pair per line, so a value holding a line
            // break would not read back as one entry.
            System.IO.File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
        }
    }

    static class Hosts
    {
        /// <summary>
        /// Markers are compared after trimming: BEGIN by prefix, END by exact match.
        /// </summary>
        public const string BeginStart = "# BEGIN MXO-REVIVED";
        public const string End = "# END MXO-REVIVED";

        /// <summary>
        /// What Read learned about the file, kept so a caller can write text back in the same
        /// encoding and newline style.
        /// </summary>
        public class FileText
        {
            public Encoding Enc;
            public string Raw;
            public string Nl;
            public List<string> Lines;
            public bool EndsWithNl;
        }

        public static FileText Read(string path)
        {
            var data = System.IO.File.ReadAllBytes(path);
            // A UTF-8 byte order mark selects a UTF-8 encoding that writes the mark again;
            // otherwise Encoding.Default is used.
            bool bom = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF;
            var enc = bom ? new UTF8Encoding(true) : Encoding.Default;
            string raw = System.IO.File.ReadAllText(path, enc);
            var f = new FileText { Enc = enc, Raw = raw, EndsWithNl = raw.EndsWith("\n") };
            // The newline style follows the file: CRLF if any appears, else LF if any appears,
            // else CRLF for a one-line or empty file.
            f.Nl = raw.Contains("\r\n") ? "\r\n" : (raw.Contains("\n") ? "\n" : "\r\n");
            var parts = Regex.Split(raw, "\r?\n").ToList();
            // Splitting "a\r\nb\r\n" gives a, b and a trailing empty piece, which is dropped so
            // Lines holds only real lines; an empty file gives one empty line.
            if (f.EndsWithNl) parts.RemoveAt(parts.Count - 1);
            f.Lines = parts;
            return f;
        }

        /// <summary>
        /// Text after the marker on the same line is allowed, because only the trimmed prefix is
        /// compared.
        /// </summary>
        public static bool HasBlock(FileText f) { return f.Lines.Any(l => l.Trim().StartsWith(BeginStart)); }

        /// <summary>
        /// A line naming only these hosts counts as part of a block whose END is missing.
        /// </summary>
        public static readonly string[] OldNames = new[]
        {
            "patch.lith.thematrixonline.net", "auth.lith.thematrixonline.net", "reality.lith.thematrixonline.net",
            "recursion.lith.thematrixonline.net", "lpad1.lith.thematrixonline.net", "lpad2.lith.thematrixonline.net",
            "lpad3.lith.thematrixonline.net", "lpad4.lith.thematrixonline.net", "patchnotes.lith.thematrixonline.net",
            "wdc.thematrixonline.com", "thematrixonline.com", "forum.lith.thematrixonline.net",
            "account.lith.thematrixonline.net", "support.lith.thematrixonline.net", "expired.lith.thematrixonline.net",
            "faq.lith.thematrixonline.net", "vector.lith.thematrixonline.net"
        };
        /// <summary>
        /// An address of hex digits, colons and dots, then host names up to an optional # comment.
        /// </summary>
        static readonly Regex LineRx = new Regex(@"^\s*([0-9A-Fa-f:.]+)\s+([^#]*?)\s*(#.*)?$");
        /// <summary>
        /// True only for an entry line whose every host name is in OldNames, compared in lowercase;
        /// blank and comment-only lines return false.
        /// </summary>
        static bool OnlyOldNames(string line)
        {
            var m = LineRx.Match(line);
            if (!m.Success) return false;
            var names = m.Groups[2].Value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return names.Length > 0 && names.All(n => OldNames.Contains(n.ToLowerInvariant()));
        }

        /// <summary>Takes the MxO Revived block away, and also cleans up a block that was never closed (its BEGIN
        /// line and the old-name lines right after it) and stray END lines.</summary>
        public static string RemoveBlock(FileText f, out int removed)
        {
            var lines = f.Lines;
            var drop = new bool[lines.Count];
            removed = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                // Lines already dropped as part of an earlier block are not rescanned.
                if (drop[i] || !lines[i].Trim().StartsWith(BeginStart)) continue;
                int end = -1;
                // The END search stops at the next BEGIN, so a block missing its END never
                // swallows the following block.
                for (int j = i + 1; j < lines.Count; j++) { string t = lines[j].Trim(); if (t == End) { end = j; break; } if (t.StartsWith(BeginStart)) break; }
                if (end >= 0) for (int j = i; j <= end; j++) drop[j] = true;
                else { drop[i] = true; for (int j = i + 1; j < lines.Count && OnlyOldNames(lines[j]); j++) drop[j] = true; }
                // One blank line just before a removed block goes with it.
                if (i > 0 && lines[i - 1].Trim() == "" && !drop[i - 1]) drop[i - 1] = true;
            }
            // END lines anywhere else are removed too, paired or not.
            for (int i = 0; i < lines.Count; i++) if (lines[i].Trim() == End) drop[i] = true;
            var kept = new List<string>();
            for (int i = 0; i < lines.Count; i++) { if (drop[i]) removed++; else kept.Add(lines[i]); }
            // Rebuilds with the file's own newline style and keeps a final newline only if the
            // file had one; if nothing is kept the result is empty. removed counts every dropped
            // line, blank ones included.
            return kept.Count == 0 ? "" : string.Join(f.Nl, kept) + (f.EndsWithNl ? f.Nl : "");
        }
    }
}
