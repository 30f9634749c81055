/*
 * Support code for the installer tests. Mirror starts the StandInServer program under mono on port
 * 18080, serving a scratch folder seeded with one archive, and waits for it to write a public key
 * file. xUnit shares one Mirror across every test class in the "mirror" collection. Scratch gives
 * each test its own temporary folder tree and runs the built installer against it, with switches
 * that redirect hosts, local app data, desktop, search roots and log into that tree. Its helpers
 * read back the last log section, build a matching Paths, copy a game folder and hash files so
 * tests can compare them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

// The exe runs share the mirror's fixed port, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorveNia.Tests
{
    /// <summary>The stand-in server (stubs/Server) on the mirror's fixed port, serving a scratch copy of
    /// stubs/mirror that tests may add files to, and a serveraddr.xml signed for SignedIp.</summary>
    public sealed class Mirror : IDisposable
    {
        /// <summary>
        /// Url and the "18080" passed to the server must name the same port.
        /// </summary>
        public const string Url = "http://127.0.0.1:18080/", SignedIp = "127.0.0.9";
        public static readonly string Repo = FindRepo();
        public readonly string Folder = Scratch.NewDir(), PubKeyFile;
        readonly Process server;

        public Mirror()
        {
            File.Copy(Path.Combine(Repo, "stubs", "mirror", "MxO_7.6005.7z"), Path.Combine(Folder, "MxO_7.6005.7z"));
            PubKeyFile = Path.Combine(Scratch.NewDir(), "serveraddr-pub.xml");
            string exe = Path.Combine(Repo, "stubs", "Server", "bin", "Debug", "net48", "StandInServer.exe");
            // The server's arguments are the port, the served folder, the signed IP and the key
            // file path, in that order. Its redirected output is drained by BeginOutputReadLine so
            // that a full pipe cannot stall it.
            server = Process.Start(new ProcessStartInfo("mono", Scratch.Quote(exe, "18080", Folder, SignedIp, PubKeyFile)) { UseShellExecute = false, RedirectStandardOutput = true });
            server.BeginOutputReadLine();
            // The key file's appearance is taken as the sign that the server is ready. Polling
            // every 100 ms for up to 100 tries gives about 10 s, and the constructor returns even
            // if the file never appears.
            for (int i = 0; i < 100 && !File.Exists(PubKeyFile); i++) System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// Kill errors are swallowed, for example when the server has already exited.
        /// </summary>
        public void Dispose() { try { server.Kill(); } catch { } }

        /// <summary>
        /// Climbs from the test assembly's folder until it finds one that holds "stubs". If there
        /// is none, d becomes null at the root and Path.Combine throws.
        /// </summary>
        static string FindRepo()
        {
            string d = Path.GetDirectoryName(typeof(Mirror).Assembly.Location);
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            return d;
        }
    }

    /// <summary>
    /// Test classes marked [Collection("mirror")] share one Mirror instance.
    /// </summary>
    [CollectionDefinition("mirror")]
    public class MirrorCollection : ICollectionFixture<Mirror> { }

    /// <summary>Scratch folders for one test, and runs of the built installer in test mode on them.</summary>
    public class Scratch
    {
        public readonly string Dir = NewDir();
        public string Hosts => Path.Combine(Dir, "etc", "hosts");
        public string Lad => Path.Combine(Dir, "lad");
        public string Desktop => Path.Combine(Dir, "desktop");
        public string Roots => Path.Combine(Dir, "roots");
        public string Games => Path.Combine(Dir, "games");
        public string Game => Path.Combine(Games, "MxO Revived");
        public string Tmp => Path.Combine(Dir, "tmp");
        public string Log => Path.Combine(Dir, "log.txt");

        public Scratch()
        {
            // The hosts file's parent is Dir/etc.
            foreach (string d in new[] { Path.GetDirectoryName(Hosts), Lad, Desktop, Roots, Games, Tmp }) Directory.CreateDirectory(d);
            // The installer starts from a hosts file holding a single CRLF-terminated localhost
            // line.
            File.WriteAllText(Hosts, "127.0.0.1 localhost\r\n");
        }

        public static string NewDir()
        {
            // Each call gives a new folder, named from the first 8 hex digits of a GUID.
            string d = Path.Combine(Path.GetTempPath(), "lanvetro-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Wraps each argument in double quotes: Quote("a b", "c") yields "a b" "c" with the quotes
        /// kept.
        /// </summary>
        public static string Quote(params string[] a) => string.Join(" ", a.Select(x => "\"" + x + "\""));

        /// <summary>Runs the installer with the test switches (and --dir Game unless given) and returns its exit code.</summary>
        public int Run(params string[] args)
        {
            var all = new List<string> { "--test-hosts", Hosts, "--test-localappdata", Lad, "--test-desktop", Desktop, "--test-roots", Roots, "--test-log", Log };
            // A caller's own --dir replaces the default Game folder. The check only matches an
            // argument that is exactly "--dir".
            if (!args.Contains("--dir")) all.AddRange(new[] { "--dir", Game });
            return RunRaw(all.Concat(args).ToArray());
        }

        public int RunRaw(params string[] args)
        {
            var si = new ProcessStartInfo("mono", Quote(new[] { typeof(Installer).Assembly.Location }.Concat(args).ToArray())) { UseShellExecute = false };
            // TMPDIR is set so the installer's temporary files land inside this scratch tree.
            si.EnvironmentVariables["TMPDIR"] = Tmp;
            using (var p = Process.Start(si))
            {
                // A run that takes over 120 s fails the test, and the process is not killed.
                Assert.True(p.WaitForExit(120000), "the installer did not finish");
                return p.ExitCode;
            }
        }

        /// <summary>The log of the last run.</summary>
        public string LastRun { get { string t = File.ReadAllText(Log); return t.Substring(t.LastIndexOf("=== LanveTro-Installer")); } }

        /// <summary>
        /// The start menu sits under Lad. SearchRoots holds only Roots.
        /// </summary>
        internal Paths Paths() => new Paths { Test = true, HostsFile = Hosts, LocalAppData = Lad, Desktop = Desktop, StartMenu = Path.Combine(Lad, "StartMenu-Programs"), SearchRoots = { Roots } };

        /// <summary>Puts a copy of the stand-in game folder at dir.</summary>
        public static string MakeGame(string dir)
        {
            string from = Path.Combine(Mirror.Repo, "stubs", "game");
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Strips the source prefix and its separator, so from/a/b.dat is copied to
                // dir/a/b.dat. File.Copy throws if the target already exists.
                string to = Path.Combine(dir, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            return dir;
        }

        /// <summary>Every file under the folders: relative path to SHA-256.</summary>
        public Dictionary<string, string> Snapshot(params string[] dirs)
        {
            // Keys are paths relative to Dir and start with a separator. Values are Base64 SHA-256
            // hashes, and a repeated key keeps its last hash.
            var r = new Dictionary<string, string>();
            using (var sha = SHA256.Create())
                foreach (string d in dirs)
                    foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                        r[f.Substring(Dir.Length)] = Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(f)));
            return r;
        }
    }
}
