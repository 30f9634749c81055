// STAND-IN for the game's download mirror and for the route server, which cannot be reached
// here. One small HTTP server on 127.0.0.1:
//   - serves the files of a folder, with byte ranges (206 and Content-Range; 416 for a start past
//     the end; 404 for a missing file);
//   - serves /serveraddr.xml: the address given on the command line, signed (RSA, SHA-256) with a
//     key pair made at start; the public key (RSA XML) is written to a file once it listens.
// Usage: StandInServer PORT FOLDER ADDRESS PUBKEY-FILE. It runs until Ctrl+C or kill (SIGTERM).
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class StandInServer
{
    static int Main(string[] args)
    {
        if (args.Length != 4) { Console.Error.WriteLine("usage: StandInServer PORT FOLDER ADDRESS PUBKEY-FILE"); return 2; }
        string folder = Path.GetFullPath(args[1]);
        byte[] addrXml;
        string pubXml;
        using (var rsa = new RSACryptoServiceProvider(2048))
        {
            string sig = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(args[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            addrXml = Encoding.UTF8.GetBytes("<serveraddr><address>" + args[2] + "</address><signature>" + sig + "</signature></serveraddr>");
            pubXml = rsa.ToXmlString(false);
        }
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        http.Start();
        // written once the server listens, so that a caller can wait for this file
        File.WriteAllText(args[3], pubXml);
        var stopped = new ManualResetEvent(false);
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
        Console.WriteLine("stand-in server on 127.0.0.1:" + args[0] + " serving " + folder);
        new Thread(() => { while (http.IsListening) try { var c = http.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(c, folder, addrXml)); } catch { } }) { IsBackground = true }.Start();
        stopped.WaitOne();
        http.Stop();
        Console.WriteLine("stand-in server stopped");
        return 0;
    }

    static void Serve(HttpListenerContext c, string folder, byte[] addrXml)
    {
        var resp = c.Response;
        try
        {
            string name = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/'));
            Console.WriteLine(c.Request.HttpMethod + " /" + name + (c.Request.Headers["Range"] != null ? " " + c.Request.Headers["Range"] : ""));
            if (name == "serveraddr.xml") { resp.ContentType = "text/xml"; Send(resp, new MemoryStream(addrXml), 0, addrXml.Length); return; }
            string file = Path.GetFullPath(Path.Combine(folder, name));
            if (!file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file)) { resp.StatusCode = 404; resp.Close(); return; }
            using (var fs = File.OpenRead(file))
            {
                long len = fs.Length, from = 0, to = len - 1;
                resp.ContentType = "application/octet-stream";
                Match m = Regex.Match(c.Request.Headers["Range"] ?? "", @"^bytes=(\d+)-(\d*)$");
                if (m.Success)
                {
                    from = long.Parse(m.Groups[1].Value);
                    if (m.Groups[2].Value != "") to = Math.Min(to, long.Parse(m.Groups[2].Value));
                    if (from >= len || from > to) { resp.StatusCode = 416; resp.AddHeader("Content-Range", "bytes */" + len); resp.Close(); return; }
                    resp.StatusCode = 206;
                    resp.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + len);
                }
                Send(resp, fs, from, to - from + 1);
            }
        }
        catch (Exception e) { Console.WriteLine("(request ended: " + e.Message + ")"); try { resp.Abort(); } catch { } }
    }

    static void Send(HttpListenerResponse resp, Stream s, long from, long count)
    {
        resp.ContentLength64 = count;
        s.Position = from;
        var buf = new byte[65536];
        for (int n; count > 0 && (n = s.Read(buf, 0, (int)Math.Min(buf.Length, count))) > 0; count -= n) resp.OutputStream.Write(buf, 0, n);
        resp.Close();
    }
}
