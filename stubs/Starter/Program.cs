// STAND-IN for the starter LanveTro-Play.exe and the launcher LanveTro-Launcher.exe, separate
// programs that are not in this repository. The installer embeds this one program under both
// names. It starts launcher.exe beside it with the arguments it got.
using System.Diagnostics;
using System.IO;
using System.Linq;

static class Starter
{
    static int Main(string[] args)
    {
        string launcher = Path.Combine(Path.GetDirectoryName(typeof(Starter).Assembly.Location), "launcher.exe");
        Process.Start(new ProcessStartInfo(launcher, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false });
        return 0;
    }
}
