/*
 * Tests single rules of the parts: removing the hosts block, editing useropts, finding the
 * sentinel, parsing sources, checking folders, loading undo info, unpacking, reading shortcuts
 * back, removing launcher icons, and checking server address routes. Most tests write their input
 * into a fresh folder from Scratch.NewDir and call one part directly. The two classes in the
 * "mirror" collection share that fixture, one to run a full install and one to serve signed
 * answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace DorveNia.Tests
{
    // The rules the jobs rest on, grouped by the part they belong to.
    public class HostsRules
    {
        static string Cut(string text, out int removed)
        {
            // The text goes through a real file and Hosts.Read, so RemoveBlock sees the same form
            // it gets from a real hosts file.
            string f = Path.Combine(Scratch.NewDir(), "hosts");
            File.WriteAllText(f, text);
            return Hosts.RemoveBlock(Hosts.Read(f), out removed);
        }

        [Fact]
        public void UnclosedBlockTakesOnlyItsOldNameLinesAndKeepsTheLineEndings()
        {
            int n;
            // Of the five lines, the blank line, the BEGIN line and the old auth name line are
            // removed, so the count is 3. other.example is not an old name and stays, and the \n
            // endings are kept.
            Assert.Equal("a\n5.6.7.8 other.example\n", Cut("a\n\n# BEGIN MXO-REVIVED\n1.2.3.4 auth.lith.thematrixonline.net\n5.6.7.8 other.example\n", out n));
            Assert.Equal(3, n);
        }

        [Fact]
        public void StrayEndLineIsDropped()
        {
            int n;
            // A lone END line is removed on its own with a count of 1. The CRLF endings are kept,
            // and no final line break is added.
            Assert.Equal("a\r\nb", Cut("a\r\n# END MXO-REVIVED\r\nb", out n));
            Assert.Equal(1, n);
        }
    }

    public class UserOptsRules
    {
        [Fact]
        public void ApplySwitchesOwnServerLinesOffAndStripGivesThemBack()
        {
            // The mixed CRLF and LF endings check that Strip gives back exactly the same text.
            string mine = "AuthServerDNSName = \"old\"\r\nScreenWidth = 1600\nOwn = 1\n";
            bool screen; int off;
            // screen is false because ScreenWidth is already set. off is 1, for the one
            // AuthServerDNSName line switched off.
            string applied = UserOpts.Apply(mine, "1.2.3.4", ".x", out screen, out off);
            Assert.False(screen);
            Assert.Equal(1, off);
            Assert.StartsWith(UserOpts.OffMark + "AuthServerDNSName", applied);
            Assert.Equal("1.2.3.4", UserOpts.BlockValue(applied, "AuthServerDNSName"));
            Assert.Equal(mine, UserOpts.Strip(applied));
        }

        [Fact]
        public void ScreenSizeIsAddedOnlyWhenAbsent()
        {
            bool screen; int off;
            // With no screen lines present, the 1024 size is added and screen is true.
            Assert.Contains("ScreenWidth = 1024", UserOpts.Apply("Own = 1", "1.2.3.4", ".x", out screen, out off));
            Assert.True(screen);
        }

        [Fact]
        public void StripOfAnUnclosedBlockKeepsThePlayersLines()
        {
            // In an unclosed block, only the lines written by the block are dropped, and the
            // player's Own line stays.
            Assert.Equal("Own = 2\r\n", UserOpts.Strip("# BEGIN MXO-REVIVED\r\n# ours\r\nAuthServerDNSName = \"x\"\r\nOwn = 2\r\n"));
            // a whole block after the unclosed one: the player's comment and screen size after it stay
            Assert.Equal("# mine\r\nScreenWidth = 1600\r\n", UserOpts.Strip("# BEGIN MXO-REVIVED\r\nAuthServerDNSName = \"x\"\r\n"
                + string.Join("\r\n", UserOpts.BlockLines("1.2.3.4", ".x", false)) + "\r\n# mine\r\nScreenWidth = 1600\r\n"));
        }

        [Fact]
        public void LaunchArgsRefuseValuesTheCommandLineCannotCarry()
        {
            // The arguments are checked against an exact string. A space, a quote, a plus or an
            // empty value cannot be carried on the command line and throws ArgumentException.
            Assert.Equal("-ignoreunknownvars +AuthServerDNSName 1.2.3.4 +MarginServerDNSSuffix .x +PatchServerDNSName 1.2.3.4 +PatchNotesURL http://1.2.3.4/notes", UserOpts.LaunchArgs("1.2.3.4", ".x"));
            foreach (string bad in new[] { "a b", "a\"b", "a+b", "" })
                Assert.Throws<ArgumentException>(() => UserOpts.LaunchArgs(bad, ".x"));
        }
    }

    public class SentinelRules
    {
        /// <summary>
        /// The entry is the id as 4 bytes, a 4-byte 84, and the original text in UTF-16. It ends
        /// with a two-byte zero, or with "A" and a zero byte when it should be left unterminated.
        /// </summary>
        static byte[] Entry(bool terminated = true)
        {
            var b = new List<byte>(BitConverter.GetBytes(SentinelBox.StringId));
            b.AddRange(BitConverter.GetBytes(84u));
            b.AddRange(Encoding.Unicode.GetBytes(SentinelBox.Original));
            b.AddRange(terminated ? new byte[] { 0, 0 } : new byte[] { 65, 0 });
            return b.ToArray();
        }

        static long Find(params byte[][] parts)
        {
            string f = Path.Combine(Scratch.NewDir(), "zmisc_1.pkb"), text;
            // Three leading bytes shift the entry, so a found text starts at 3 + 4 + 4 = 11.
            File.WriteAllBytes(f, new byte[] { 1, 2, 3 }.Concat(parts.SelectMany(p => p)).ToArray());
            return SentinelBox.Find(f, out text);
        }

        [Fact]
        public void UrlIsPaddedToTheFixedLengthOrRefused()
        {
            // A short host is padded or cut to the fixed length. A host that is too long gives
            // null.
            Assert.Equal("http://1.2.3.4/sentinel/?lanvetro-sentine", SentinelBox.Url("1.2.3.4"));
            Assert.Null(SentinelBox.Url("a-very-long-host-name.example.org"));
        }

        [Fact]
        public void FindNeedsExactlyOneTerminatedEntry()
        {
            // Find returns the text's offset for exactly one terminated entry, -2 for two entries,
            // and -1 for none or for an unterminated one.
            Assert.Equal(11, Find(Entry()));
            Assert.Equal(-2, Find(Entry(), Entry()));
            Assert.Equal(-1, Find(new byte[200]));
            Assert.Equal(-1, Find(Entry(false)));
        }
    }

    public class SourceRules
    {
        [Fact]
        public void ParseSkipsBadLinesAndKeepsSourcesInOrder()
        {
            // The comment line, "=bad", "noeq" and the unknown key are skipped. The empty file=
            // keeps the default name, the CRLF is trimmed, and the hash is upper-cased.
            var c = SourceConfig.Parse("# c\nmirror=http://a.example/x\n=bad\nnoeq\ndrive-id=ab&c=1\r\nsize=12\nsha256=ab\nunknown=1\nfile=\n");
            Assert.Equal(new[] { "a.example", "Google Drive" }, c.Sources.Select(s => s.Label));
            Assert.Equal("MxO_7.6005.7z", c.FileName);
            Assert.Equal(12, c.Size);
            Assert.Equal("AB", c.Sha256);
            Assert.Equal("http://a.example/x", c.Sources[0].FirstUrl);
            // The Drive id "ab&c=1" is escaped into the query, giving ab%26c%3D1.
            Assert.Equal("https://drive.usercontent.google.com/download?id=ab%26c%3D1&export=download&confirm=t", c.Sources[1].FirstUrl);
        }

        [Fact]
        public void DriveFormIsFollowedOnlyToGoogle()
        {
            // The &amp; in the form is decoded and then escaped again as %26 in the built URL.
            string form = "<form id=\"download-form\" action=\"{0}\" method=\"get\"><input type=\"hidden\" name=\"id\" value=\"abc\"><input type=\"hidden\" name=\"confirm\" value=\"t&amp;x\"></form>";
            Assert.Equal("https://drive.usercontent.google.com/download?id=abc&confirm=t%26x", Downloader.DriveFormUrl(string.Format(form, "https://drive.usercontent.google.com/download")));
            // A form that points anywhere other than the Drive download host gives null.
            Assert.Null(Downloader.DriveFormUrl(string.Format(form, "https://elsewhere.example/download")));
        }
    }

    public class FolderAndStateRules
    {
        [Fact]
        public void BadFolderReasonRefusesRelativePathsAndWholeDrives()
        {
            Assert.StartsWith("Please choose a folder on this PC", Installer.BadFolderReason("games/MxO"));
            // The root of the temp path stands for a whole drive.
            Assert.StartsWith("Please choose a folder, not a whole drive", Installer.BadFolderReason(Path.GetPathRoot(Path.GetTempPath())));
            Assert.Null(Installer.BadFolderReason(Path.Combine(Path.GetTempPath(), "MxO Revived")));
        }

        [Fact]
        public void UndoInfoLoadsWhatWasSaved()
        {
            string f = Path.Combine(Scratch.NewDir(), "undo-info.txt");
            var u = new UndoInfo();
            u.Set("A", "x=y"); u.Set("B", null);
            u.Save(f);
            // After loading, the # line is ignored, the empty key is skipped, and the repeated A
            // takes its last value. That leaves two keys, with B's saved null read back as "".
            File.AppendAllText(f, "#C=1\r\n=v\r\nA=last\r\n");
            var back = UndoInfo.Load(f);
            Assert.Equal("last", back.Get("A"));
            Assert.Equal("", back.Get("B"));
            Assert.Equal(2, back.V.Count);
        }

        [Fact] // failed on a hard-coded backslash
        public void ArchiveWithTheGameOneFolderDownUnpacks()
        {
            string dir = Scratch.NewDir(), archive = Path.Combine(dir, "wrapped.7z");
            Scratch.MakeGame(Path.Combine(dir, "Wrapper"));
            // The game sits in a Wrapper folder inside the archive. -bso0 silences 7-Zip's
            // standard output.
            Process.Start(new ProcessStartInfo("7zz", "a -bso0 \"" + archive + "\" Wrapper") { WorkingDirectory = dir, UseShellExecute = false }).WaitForExit();
            // The Extractor must lift the game up one level, so the client ends up directly in the
            // game folder.
            new Extractor().Run(archive, Path.Combine(dir, "game"), CancellationToken.None);
            Assert.True(Engine.IsClient(Path.Combine(dir, "game")));
        }
    }

    public class ShortcutRules
    {
        [Fact]
        public void ReadGivesBackWhatCreateWrote()
        {
            string lnk = Path.Combine(Scratch.NewDir(), "a.lnk");
            // The ü and the spaced, plus-signed arguments check that text survives the Unicode
            // round trip.
            string[] want = { "/games/Müller/LanveTro-Play.exe", "/games/Müller", "Play", "-a +b c", "/games/Müller/LanveTro-Play.exe" };
            Shortcut.Create(lnk, want[0], want[1], want[2], want[3], want[4]);
            Assert.Equal(want, Shortcut.Read(lnk));
            // Without an icon, Read gives null in the fifth place.
            Shortcut.Create(lnk, want[0], want[1], want[2], "--undo");
            Assert.Equal(new[] { want[0], want[1], want[2], "--undo", null }, Shortcut.Read(lnk));
        }
    }

    [Collection("mirror")]
    public class LauncherIconRules
    {
        [Fact] // StepLauncherIcons through Engine.Setup
        public void OldLauncherIconIsRemovedOnlyForThisFolder()
        {
            var s = new Scratch();
            // Both icons point at launchers, but only mine targets this game folder. Only that one
            // may be removed.
            string mine = Path.Combine(s.Desktop, Engine.LauncherIconName), other = Path.Combine(s.Desktop, "MxO Revived Launcher (2).lnk");
            Shortcut.Create(mine, Path.Combine(s.Game, Engine.LauncherExe), s.Game, "", "");
            Shortcut.Create(other, Path.Combine(s.Roots, Engine.LauncherExe), s.Roots, "", "");
            Assert.Equal(0, s.Run("--auto"));
            Assert.False(File.Exists(mine));
            Assert.True(File.Exists(other));
        }
    }

    [Collection("mirror")]
    public class ServerAddressRules
    {
        readonly Mirror mirror;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test has its own key and log.
        /// </summary>
        readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
        readonly List<string> log = new List<string>();
        public ServerAddressRules(Mirror m) { mirror = m; }

        // A serveraddr.xml on the mirror, signed with the test's own key (or another one).
        string Doc(string name, string address, bool sign = true, RSA by = null)
        {
            // The signature covers the exact address text. by lets another key sign, so the answer
            // fails the check.
            string sig = sign ? "<signature>" + Convert.ToBase64String((by ?? key).SignData(Encoding.UTF8.GetBytes(address), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) + "</signature>" : "";
            File.WriteAllText(Path.Combine(mirror.Folder, name), "<serveraddr><address>" + address + "</address>" + sig + "</serveraddr>");
            return Mirror.Url + name;
        }

        string Resolve(bool allowLan, bool test, params string[] urls) => ServerAddress.Resolve("127.0.0.1", urls.ToList(), key.ToXmlString(false), allowLan, test, log.Add);

        [Fact]
        public void EachBadAnswerIsRefusedAndTheNextRouteAsked()
        {
            Assert.Equal("203.0.113.7", Resolve(false, true, "http://127.0.0.1:1/serveraddr.xml", Mirror.Url + "MxO_7.6005.7z", "http://192.0.2.1/serveraddr.xml",
                Doc("nosig.xml", "203.0.113.5", false), Doc("other.xml", "203.0.113.6", true, new RSACryptoServiceProvider(1024)),
                Doc("notip.xml", "1.2.3"), Doc("lan.xml", "192.168.1.5"), Doc("link.xml", "169.254.1.1"), Doc("good.xml", "203.0.113.7")));
            string[] why = { "no answer", "not a serveraddr.xml", "only https", "no signature", "bad signature", "not an IPv4 address", "a private, loopback or link-local address: 192.168.1.5", "link-local address: 169.254.1.1" };
            // Exactly eight NOTE lines appear, one for each refused route and none for good.xml.
            Assert.Equal(why.Length, log.Count(l => l.StartsWith("NOTE")));
            Assert.All(why, w => Assert.Contains(log, l => l.Contains(w)));
        }

        [Fact]
        public void LanAddressNeedsAllowLan()
        {
            Assert.Equal("192.168.1.5", Resolve(true, true, Doc("lan.xml", "192.168.1.5")));
        }

        [Fact]
        public void NoRoutesOrPlainHttpOutsideTestModeGiveTheBuiltInAddress()
        {
            // With no routes there is no NOTE, only the fallback.
            Assert.Equal("127.0.0.1", Resolve(false, true));
            Assert.Empty(log.Where(l => l.StartsWith("NOTE")));
            // Outside test mode, even a loopback http route is refused.
            Assert.Equal("127.0.0.1", Resolve(false, false, Doc("good.xml", "203.0.113.7")));
            Assert.Contains(log, l => l.Contains("only https"));
        }
    }
}
