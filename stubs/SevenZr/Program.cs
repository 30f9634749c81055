// STAND-IN for 7-Zip's 7zr.exe, which is a Windows program and cannot run here. It runs Debian's
// 7-Zip (7zz, package 7zip) with the arguments it was given; 7zz writes to this program's own
// output, and its exit code is passed back.
using System.Diagnostics;
using System.Linq;

static class SevenZr
{
    static int Main(string[] args)
    {
        var si = new ProcessStartInfo("7zz", string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""))) { UseShellExecute = false };
        using (var p = Process.Start(si)) { p.WaitForExit(); return p.ExitCode; }
    }
}
