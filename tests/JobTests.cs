/*
 * Runs the installer end to end for each job and checks what each run returns, the text of its
 * last run, and the files left behind. The results asserted here are 0 for a finished run, 1 for a
 * failed file check, 2 for refused arguments and 3 for a stopped download. Every class is in the
 * xUnit "mirror" collection, so they share that fixture and do not run in parallel with each
 * other. Each test makes its own Scratch, so runs in one test can depend on files an earlier run
 * in the same test left behind.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DorveNia.Tests
{
    // The jobs of ../shared/JOBS.md, each through the built exe in test mode with the stand-ins.
    [Collection("mirror")]
    public class InstallJobs
    {
        [Fact] // J1
        public void WindowInstallGoesToTheDonePage()
        {
            // The window run with --auto-ui must reach the done page, leave a game client in
            // s.Game, and put the desktop icon in place.
            var s = new Scratch();
            Assert.Equal(0, s.Run("--auto-ui"));
            Assert.Contains("ALL DONE", s.LastRun);
            Assert.True(Engine.IsClient(s.Game));
            Assert.True(File.Exists(Path.Combine(s.Desktop, "MxO Revived.lnk")));
        }

        [Fact] // J2, with the launcher check that failed on a hard-coded backslash
        public void QuietInstallEndsOk()
        {
            var s = new Scratch();
            Assert.Equal(0, s.Run("--auto"));
            // The output is trimmed so that a trailing line break does not hide the result line,
            // which must be the last one.
            Assert.EndsWith("RESULT: OK", s.LastRun.TrimEnd());
            foreach (string f in new[] { "portable.txt", "Local/pubkey.dat", "patchctl_pubrsa.key", "useropts.cfg", "LanveTro-Play.exe", "LanveTro-Launcher.exe" })
                Assert.True(File.Exists(Path.Combine(s.Game, f)), f);
            // After a finished install, the partial download beside the game folder must be gone.
            Assert.False(File.Exists(Path.Combine(s.Games, "MxO_7.6005.7z.part")));
        }

        [Fact] // J2 and the argument rules of Program
        public void BadArgumentsWithAutoExitTwoWithTheMessage()
        {
            var s = new Scratch();
            // All four refused runs add one line each to this file in run order, so lines[0] to
            // lines[3] match the four calls below.
            string file = Path.Combine(s.Tmp, "lanvetro-installer-args-error.txt");
            Assert.Equal(2, s.Run("--auto", "--bogus"));
            Assert.Equal(2, s.Run("--auto", "--test-size"));
            // Here --dir is allowed. The third line shows this run is refused for lacking the
            // test-mode options.
            Assert.Equal(2, s.RunRaw("--auto", "--dir", s.Game));
            // /AUTO is taken as --auto, because the refusal is still written to the file with the
            // same text as the first run.
            Assert.Equal(2, s.Run("/AUTO", "--bogus"));
            string[] lines = File.ReadAllLines(file);
            Assert.Equal("Unknown option: --bogus", lines[0]);
            Assert.Equal("Missing value after --test-size", lines[1]);
            Assert.StartsWith("Test mode needs all of --test-hosts", lines[2]);
            Assert.Equal("Unknown option: --bogus", lines[3]);
        }
    }

    [Collection("mirror")]
    public class DownloadJobs
    {
        [Fact] // J3
        public void StopKeepsThePartFileAndTheNextRunContinuesIt()
        {
            var s = new Scratch();
            string part = Path.Combine(s.Games, "MxO_7.6005.7z.part");
            // Stopping after 1 MB returns 3 and keeps the part file. Its size must be at least
            // 1048576 bytes and below the full 2097743 bytes.
            Assert.Equal(3, s.Run("--auto", "--test-stop-after-mb", "1"));
            Assert.Contains("RESULT: cancelled", s.LastRun);
            Assert.InRange(new FileInfo(part).Length, 1048576, 2000000);
            // The second run must pick up the kept bytes rather than start over, and it must
            // remove the part file once the download is complete.
            Assert.Equal(0, s.Run("--auto"));
            Assert.Contains("Continuing the download at 1.", s.LastRun);
            Assert.False(File.Exists(part));
        }

        [Fact] // J3
        public void DroppedConnectionResumesByItself()
        {
            var s = new Scratch();
            // A dropped connection still ends with 0, so the download resumes within the same run
            // without another start.
            Assert.Equal(0, s.Run("--auto", "--test-drop-after-mb", "1"));
            Assert.Contains("The connection dropped (test: simulated dropped connection)", s.LastRun);
            Assert.Contains("Continuing the download at", s.LastRun);
        }

        [Fact] // J3
        public void WrongShaDeletesTheFileAndWrongSizeSaysItHasChanged()
        {
            var s = new Scratch();
            // With an expected hash the file does not have, the run returns 1 and deletes the part
            // file so that a bad download is not resumed later.
            Assert.Equal(1, s.Run("--auto", "--test-sha", new string('0', 64)));
            Assert.Contains("did not pass the safety check", s.LastRun);
            Assert.False(File.Exists(Path.Combine(s.Games, "MxO_7.6005.7z.part")));
            Assert.Equal(1, s.Run("--auto", "--test-size", "1234"));
            // The served file is 2097743 bytes, so an expected size of 1234 is reported as a
            // changed file, and the run returns 1.
            Assert.Contains("has changed (it is 2097743 bytes, this installer expects 1234)", s.LastRun);
        }

        [Fact] // J3: a missing file, and the sources in order, through the Downloader as Installer makes it
        public void MissingFileIsNotFoundAndTheNextSourceIsTried()
        {
            var s = new Scratch();
            // The Installer is built only for its Cfg. TestUrl makes the missing file the only
            // source.
            var cfg = new Installer(new Options { TestUrl = Mirror.Url + "missing.7z" }, s.Paths()).Cfg;
            string part = Path.Combine(s.Games, "x.part");
            // With only the missing file as a source, the Downloader throws a PlainError whose
            // message names the host and the 404.
            var e = Assert.Throws<PlainError>(() => new Downloader { Cfg = cfg, PartFile = part }.Run(CancellationToken.None));
            Assert.StartsWith("The game file was not found on 127.0.0.1 (error 404)", e.Message);
            // The good file is added after the failing source. A fresh Downloader on the same Cfg
            // must skip past the 404 and fill the part file to Cfg.Size.
            cfg.Sources.Add(new Source { Url = Mirror.Url + "MxO_7.6005.7z" });
            new Downloader { Cfg = cfg, PartFile = part }.Run(CancellationToken.None);
            Assert.Equal(cfg.Size, new FileInfo(part).Length);
        }

        [Fact] // J4
        public void KeptDownloadIsUsedByTheNextInstallBesideIt()
        {
            var s = new Scratch();
            // --keep-download leaves the archive in s.Games under its own name.
            Assert.Equal(0, s.Run("--auto", "--keep-download"));
            Assert.True(File.Exists(Path.Combine(s.Games, "MxO_7.6005.7z")));
            // A second install into a sibling folder must find that archive and never start a
            // download.
            Assert.Equal(0, s.Run("--auto", "--dir", Path.Combine(s.Games, "Second")));
            Assert.Contains("Found an earlier download", s.LastRun);
            Assert.DoesNotContain("Downloading from", s.LastRun);
            Assert.True(Engine.IsClient(Path.Combine(s.Games, "Second")));
        }
    }

    [Collection("mirror")]
    public class ExistingGameJobs
    {
        [Fact] // J5: the spots of Common.TestSearchSpots, and nothing elsewhere
        public void FindClientsLooksInTheTestSpots()
        {
            var s = new Scratch();
            // Each path is under s.Roots. FindClients must return exactly the yes list and none of
            // the no list, and both lists are sorted so that order does not matter.
            string[] yes = { "Games/Any", "Desktop/MxO old", "Program Files/Warner Bros/Game", "Documents/Matrix" };
            string[] no = { "Desktop/Other", "Elsewhere/MxO", "Games/a/b", "Program Files/Other/Game" };
            foreach (string d in yes.Concat(no)) Scratch.MakeGame(Path.Combine(s.Roots, d));
            var found = new Installer(new Options(), s.Paths()).E.FindClients();
            Assert.Equal(yes.Select(d => Path.Combine(s.Roots, d)).OrderBy(x => x), found.OrderBy(x => x));
        }

        [Fact] // J5
        public void PickedFolderResolvesToTheOneGameUpToThreeLevelsDown()
        {
            var s = new Scratch();
            var e = new Installer(new Options(), s.Paths()).E;
            string game = Scratch.MakeGame(Path.Combine(s.Roots, "pick", "a", "b", "c"));
            // A single game three levels below the picked folder is found.
            Assert.Equal(game, e.CheckPicked(Path.Combine(s.Roots, "pick")));
            Scratch.MakeGame(Path.Combine(s.Roots, "pick", "other"));
            // A second game under the same folder makes the pick ambiguous, so the answer is null.
            Assert.Null(e.CheckPicked(Path.Combine(s.Roots, "pick")));
            Scratch.MakeGame(Path.Combine(s.Roots, "deep", "a", "b", "c", "d"));
            // A game four levels down is too deep and is not found.
            Assert.Null(e.CheckPicked(Path.Combine(s.Roots, "deep")));
        }

        [Fact] // J5
        public void UseExistingCopiesTheGameAndSetsTheCopyUp()
        {
            var s = new Scratch();
            string src = Scratch.MakeGame(Path.Combine(s.Roots, "Games", "Old"));
            // These player files in the source must not reach the copy.
            File.WriteAllText(Path.Combine(src, "clienterrors.txt"), "x");
            Directory.CreateDirectory(Path.Combine(src, "Local"));
            File.WriteAllText(Path.Combine(src, "Local", "mine.txt"), "x");
            // The snapshots taken before and after must match, which shows that using the existing
            // game leaves the source untouched.
            var before = s.Snapshot(src);
            Assert.Equal(0, s.Run("--auto", "--use-existing", src));
            Assert.Equal(before, s.Snapshot(src));
            Assert.True(File.Exists(Path.Combine(s.Game, "lanvetro-copy.txt")));
            Assert.False(File.Exists(Path.Combine(s.Game, "clienterrors.txt")));
            Assert.False(File.Exists(Path.Combine(s.Game, "Local", "mine.txt")));
            // The copy gets the built-in address 127.0.0.1.
            Assert.Contains("AuthServerDNSName = \"127.0.0.1\"", File.ReadAllText(Path.Combine(s.Game, "useropts.cfg")));
        }
    }

    [Collection("mirror")]
    public class SetupAndUndoJobs
    {
        [Fact] // J6 and J8
        public void InstallOnAPreparedFolderThenUndoGivesEveryFileBack()
        {
            var s = new Scratch();
            Scratch.MakeGame(s.Game);
            File.WriteAllText(Path.Combine(s.Game, "portable.txt"), "");
            // The hosts file holds the player's line, a blank line, an old marked block, and a
            // player comment after the block.
            string hosts = "127.0.0.1 localhost\r\n\r\n# BEGIN MXO-REVIVED\r\n1.2.3.4 auth.lith.thematrixonline.net\r\n# END MXO-REVIVED\r\n# mine\r\n";
            File.WriteAllText(s.Hosts, hosts);
            string opts = Path.Combine(s.Game, "useropts.cfg"), key = Path.Combine(s.Game, "patchctl_pubrsa.key");
            File.WriteAllText(opts, "AuthServerDNSName = \"old.example\"\r\nScreenWidth = 1600\r\nScreenHeight = 900\r\nOwn = 1");
            File.WriteAllText(key, "old key");
            // The install must still replace a key that is read-only.
            File.SetAttributes(key, FileAttributes.ReadOnly);
            string etc = Path.GetDirectoryName(s.Hosts);
            // The hosts folder is left out of this snapshot because undo does not bring back the
            // old block.
            var before = s.Snapshot(s.Games, s.Desktop);

            Assert.Equal(0, s.Run("--auto"));
            // The old block and the blank line before it are gone, and the player's lines are
            // kept.
            Assert.Equal("127.0.0.1 localhost\r\n# mine\r\n", File.ReadAllText(s.Hosts));
            // Exactly one backup of hosts is made, and it holds the original text.
            Assert.Equal(hosts, File.ReadAllText(Directory.GetFiles(etc, "hosts.lanvetro-bak-*").Single()));
            string o = File.ReadAllText(opts);
            // The player's own server line is switched off with the mark rather than deleted. The
            // 1024 width is not added because the player already set 1600.
            Assert.Contains("#MXO-REVIVED-OFF# AuthServerDNSName = \"old.example\"", o);
            Assert.DoesNotContain("ScreenWidth = 1024", o);
            // The sentinel in the game files carries the built-in address.
            Assert.Equal(SentinelBox.Url("127.0.0.1"), FindSentinel(s.Game));
            var installed = s.Snapshot(etc, s.Games, s.Desktop);
            // A second install over an installed folder changes no file and adds no backup.
            Assert.Equal(0, s.Run("--auto"));
            Assert.Equal(installed, s.Snapshot(etc, s.Games, s.Desktop));

            // the old hosts block stays out (the game does not need it); everything else comes back
            Assert.Equal(0, s.Run("--auto", "--undo"));
            Assert.Equal("127.0.0.1 localhost\r\n# mine\r\n", File.ReadAllText(s.Hosts));
            var after = s.Snapshot(s.Games, s.Desktop);
            // Every file from before the install must be back with the same snapshot value.
            foreach (var kv in before) Assert.True(after.ContainsKey(kv.Key) && after[kv.Key] == kv.Value, kv.Key);
            // Any file that was not there before must be a backup with one of these suffixes.
            Assert.All(after.Keys.Except(before.Keys), k => Assert.Matches(@"\.(lanvetro-bak|before-lanvetro)-", k));
            // The undo info is kept under one renamed copy, not deleted.
            Assert.Single(Directory.GetFiles(Path.Combine(s.Lad, "MxO Revived Setup"), "undo-info.txt.undone-*"));
            // Without --delete-game, the game folder stays.
            Assert.True(Directory.Exists(s.Game));
        }

        [Fact] // J8, with the drive-root check that failed on a hard-coded backslash
        public void UndoWithDeleteGameDeletesTheGameFolder()
        {
            var s = new Scratch();
            Assert.Equal(0, s.Run("--auto"));
            // With --delete-game, the game folder itself is removed.
            Assert.Equal(0, s.Run("--auto", "--undo", "--delete-game"));
            Assert.Contains("OK  Game folder deleted.", s.LastRun);
            Assert.False(Directory.Exists(s.Game));
        }

        [Fact] // J8: the window's undo
        public void WindowUndoPutsThingsBack()
        {
            var s = new Scratch();
            Assert.Equal(0, s.Run("--auto"));
            // The window undo after a quiet install removes the desktop icon, and it removes
            // useropts.cfg because that file did not exist before the install.
            Assert.Equal(0, s.Run("--auto-ui", "--undo"));
            Assert.Contains("The game folder was kept", s.LastRun);
            Assert.False(File.Exists(Path.Combine(s.Desktop, "MxO Revived.lnk")));
            Assert.False(File.Exists(Path.Combine(s.Game, "useropts.cfg")));
        }

        /// <summary>
        /// Returns the sentinel text found in the game's file and ignores the position that Find
        /// returns.
        /// </summary>
        internal static string FindSentinel(string game)
        {
            string text;
            SentinelBox.Find(Path.Combine(game, SentinelBox.RelFile), out text);
            return text;
        }
    }

    [Collection("mirror")]
    public class ServerJobs
    {
        readonly Mirror mirror;
        /// <summary>
        /// xUnit passes in the shared "mirror" fixture, which gives the served folder's public key
        /// file.
        /// </summary>
        public ServerJobs(Mirror m) { mirror = m; }

        [Fact] // J7
        public void SignedAddressIsUsedInEveryFile()
        {
            var s = new Scratch();
            Assert.Equal(0, s.Run("--auto", "--test-server-url", Mirror.Url + "serveraddr.xml", "--test-server-pubkey", mirror.PubKeyFile, "--test-server-allow-lan"));
            Assert.Contains("AuthServerDNSName = \"127.0.0.9\"", File.ReadAllText(Path.Combine(s.Game, "useropts.cfg")));
            // Index 3 of Shortcut.Read is the arguments, which must carry the signed address as
            // well.
            Assert.Contains("+AuthServerDNSName 127.0.0.9 ", Shortcut.Read(Path.Combine(s.Desktop, "MxO Revived.lnk"))[3]);
            Assert.Equal(SentinelBox.Url("127.0.0.9"), SetupAndUndoJobs.FindSentinel(s.Game));
        }

        [Fact] // J7: a loopback answer without allow-lan, and a wrong key
        public void RefusedAnswersGiveTheBuiltInAddress()
        {
            var s = new Scratch();
            // Without allow-lan, the loopback answer is refused and the built-in address is used.
            Assert.Equal(0, s.Run("--auto", "--test-server-url", Mirror.Url + "serveraddr.xml", "--test-server-pubkey", mirror.PubKeyFile));
            Assert.Contains("NOTE  The server address from " + Mirror.Url + "serveraddr.xml was not used (a private, loopback", s.LastRun);
            Assert.Contains("(game server: the built-in address 127.0.0.1)", s.LastRun);
            // Without --test-server-pubkey, the answer is checked against a key other than the
            // mirror's, so it fails.
            Assert.Equal(0, s.Run("--auto", "--test-server-url", Mirror.Url + "serveraddr.xml", "--test-server-allow-lan"));
            Assert.Contains("was not used (bad signature)", s.LastRun);
            Assert.Contains("(game server: the built-in address 127.0.0.1)", s.LastRun);
        }

        [Fact] // J7
        public void HomeLanUsesTheHomeAddressAndSuffix()
        {
            var s = new Scratch();
            // Home LAN mode writes the home address and DNS suffix into useropts.cfg.
            Assert.Equal(0, s.Run("--auto", "--test-home-lan", "yes"));
            string o = File.ReadAllText(Path.Combine(s.Game, "useropts.cfg"));
            Assert.Contains("AuthServerDNSName = \"192.168.0.68\"", o);
            Assert.Contains("MarginServerDNSSuffix = \".home.lanvetro.example\"", o);
        }
    }

    [Collection("mirror")]
    public class WindowJobs
    {
        [Fact] // J9: the window's Cancel path stops with the part file kept; Continue finishes
        public void StoppedWindowRunContinuesToTheDonePage()
        {
            var s = new Scratch();
            // A window run stopped after 1 MB returns 3 and keeps the part file. The next window
            // run must resume it and reach the done page.
            Assert.Equal(3, s.Run("--auto-ui", "--test-stop-after-mb", "1"));
            Assert.Contains("Stopped. Nothing is lost", s.LastRun);
            Assert.Equal(0, s.Run("--auto-ui"));
            Assert.Contains("Continuing the download at", s.LastRun);
            Assert.Contains("ALL DONE", s.LastRun);
        }
    }
}
