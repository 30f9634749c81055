/*
 * Downloads one large file from an ordered list of sources into a part file, resuming with HTTP
 * range requests after connection drops, and accepts it only after a size and SHA-256 check. Run
 * tries each source in turn through FromSource. FromSource loops: it requests the file from the
 * part file's current length, follows Google Drive confirmation pages, maps error pages and status
 * codes to messages, and streams the body through Copy. The part file's length on disk carries
 * progress between attempts, between sources and across earlier sessions. Failures that should
 * move on to the next source are raised as SourceFatal; transient network errors stay inside
 * FromSource's retry loop with a growing wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DorveNia
{
    /// <summary>
    /// Snapshot sent to the Progress callback; Done and Total are byte counts, and Report always
    /// fills Total with Cfg.Size.
    /// </summary>
    internal class DownloadProgress
    {
        public long Done, Total;
        public double BytesPerSec;     // 0 = unknown
        public string Phase;           // "Downloading" / "Checking the download"
    }

    /// <summary>
    /// Cfg and PartFile must be set before Run; Log and Progress default to empty delegates, so
    /// callers may leave them unset.
    /// </summary>
    internal class Downloader
    {
        /// <summary>
        /// Sources are tried in list order; Size must match the downloaded length exactly, and
        /// Sha256 is compared with the uppercase hex that Sha256File returns.
        /// </summary>
        public SourceConfig Cfg;
        /// <summary>
        /// Kept between runs so a later Run can resume; it is deleted when it is longer than Size,
        /// after a 416 answer, or when the hash does not match.
        /// </summary>
        public string PartFile;
        public Action<string> Log = delegate { };
        public Action<DownloadProgress> Progress = delegate { };

        // Failed attempts in a row (without progress) before a source is given up.
        public int MaxFailuresInARow = 12;

        // --- test switches, -1 = off.
        public long TestDropAfter = -1;   // abort the connection once after this many download-session bytes (resume test)
        public long TestStopAfter = -1;   // act as if Cancel was pressed once this many bytes have arrived (keeps the part file)

        /// <summary>
        /// Makes TestDropAfter fire only once per Downloader, so the resumed attempt that follows
        /// can finish.
        /// </summary>
        private bool dropped;

        private const string UA = "LanveTro-Installer/1.0 (Windows)";

        public void Run(CancellationToken ct)
        {
            // These are process-wide settings, so they affect every request made through
            // WebRequest in this process, not only this download.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 4;

            // An empty source list is reported as non-retryable, because Try again would fail the
            // same way.
            if (Cfg.Sources.Count == 0)
                throw new PlainError("This installer does not know where to download the game from yet.\r\nPlease tell the MxO Revived team (this is our mistake, not yours).", retry: false);

            // A download stopped in an earlier session may already be complete.
            if (File.Exists(PartFile) && new FileInfo(PartFile).Length == Cfg.Size) {
                Log("The download was already complete from an earlier try - checking it.");
                // If the hash fails, Verify has deleted the file, so the source loop below starts
                // again from zero.
                if (Verify(ct)) return;
            }

            // Collects one message per failed source, in source order.
            var reasons = new List<string>();
            foreach (var src in Cfg.Sources) {
                try {
                    Log("Downloading from " + src.Label + " ...");
                    FromSource(src, ct);
                    // FromSource returns only once the part file has exactly Size bytes, so a
                    // false result here means the hash did not match and the file is gone.
                    if (Verify(ct)) return;
                    // Downloaded, but the check failed - the file is deleted; let Try again go through all the sources again.
                    reasons.Add("The downloaded game file did not pass the safety check (it is damaged, or not the right file), " +
                                "so it was NOT installed.\r\nClick Try again to download it again. If this keeps happening, " +
                                "please tell the MxO Revived team.");
                }
                catch (OperationCanceledException) { throw; }
                catch (PlainError pe) when (pe.Retry) {
                    // Only retryable PlainErrors, SourceFatal included, move on to the next
                    // source; a non-retryable PlainError leaves Run at once.
                    Log("(" + src.Label + " failed: " + pe.Message.Replace("\r\n", " ") + ")");
                    reasons.Add(pe.Message);
                }
            }

            // Each source either returns, adds a reason or throws, so the list is never empty
            // here; one reason is shown alone, and two or more are shown as a dash list.
            if (reasons.Count == 1) throw new PlainError(reasons[0], retry: true);
            throw new PlainError("The game download did not work:\r\n  - " + string.Join("\r\n  - ", reasons), retry: true);
        }

        // One download host, with automatic resume after connection drops.
        private void FromSource(Source src, CancellationToken ct)
        {
            // Replaced by a confirm form's URL after a Drive confirmation page, and reset to the
            // source's first URL after any failed attempt.
            string url = src.FirstUrl;
            var jar = new CookieContainer();   // kept across the confirm page and resumes
            // failsInARow counts attempts without new bytes, confirms caps confirm-page follows at
            // three, and noResume counts range requests the host answered with the whole file.
            int failsInARow = 0, confirms = 0, noResume = 0;

            while (true) {
                ct.ThrowIfCancellationRequested();

                // The resume offset is read from disk each round, so whatever Copy flushed before
                // a drop becomes the new starting point.
                long have = File.Exists(PartFile) ? new FileInfo(PartFile).Length : 0;
                if (have > Cfg.Size) {
                    // Damaged leftover - start over instead of mixing it up.
                    Log("(old part file is too big - starting over)");
                    File.Delete(PartFile); have = 0;
                }
                // Returning hands the full-length file back to Run, which verifies it.
                if (have == Cfg.Size) return;   // got everything in an earlier round

                // Used by the retry branch to tell whether this attempt added any bytes.
                long haveAtStart = have;
                try {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.UserAgent = UA;
                    req.CookieContainer = jar;
                    req.AllowAutoRedirect = true;
                    req.AutomaticDecompression = DecompressionMethods.None; // never touch the file's bytes
                    // Timeout covers getting the response and ReadWriteTimeout covers each stream
                    // read; a stalled read surfaces as an exception that the retry branch handles.
                    req.Timeout = 30000;
                    req.ReadWriteTimeout = 60000;
                    req.KeepAlive = false;
                    // Asks for everything from offset have to the end; for example, have = 5242880
                    // sends "Range: bytes=5242880-".
                    if (have > 0) req.AddRange(have);

                    HttpWebResponse resp;
                    try { resp = (HttpWebResponse)req.GetResponse(); }
                    catch (WebException we) when (we.Response is HttpWebResponse er) {
                        int code = (int)er.StatusCode;
                        // The body is read before closing so that CheckGooglePage can look for
                        // quota or access text in error pages.
                        string body = ReadText(er, 200000);
                        er.Close();

                        if (code == 416 && have > 0) { // "can't give you that range" = the file has changed on the server
                            Log("(server refused to continue the part file - starting over)");
                            // Continuing re-reads the length as zero and asks for the whole file,
                            // without counting a failure.
                            File.Delete(PartFile); continue;
                        }
                        // Google's error pages are checked before status codes, so a quota page
                        // sent with 403 gives the quota message rather than "refused".
                        CheckGooglePage(body, code);
                        if (code == 404 || code == 410) throw new SourceFatal("The game file was not found on " + src.Label + " (error " + code + "). Please tell the MxO Revived team.");
                        if (code == 401 || code == 403) throw new SourceFatal(src.Label + " refused the download (error " + code + "). Please try again later, or tell the MxO Revived team.");
                        // Every other status becomes an IOException and is retried with a wait.
                        throw new IOException("server answered " + code + " " + er.StatusDescription);
                    }

                    using (resp) {
                        string ctype = (resp.ContentType ?? "").ToLowerInvariant();
                        // An HTML answer is either a confirmation page or an error page, never the
                        // file itself.
                        if (ctype.StartsWith("text/html")) {
                            string body = ReadText(resp, 500000);
                            string form = DriveFormUrl(body);
                            // confirms is only reset after a failed attempt, so a host that keeps
                            // returning confirm pages ends up at the "web page instead of the
                            // file" error after three follows.
                            if (form != null && ++confirms <= 3) {
                                Log("(Google Drive asked to confirm the large download - confirming)");
                                url = form; continue;
                            }
                            CheckGooglePage(body, (int)resp.StatusCode);
                            throw new SourceFatal(src.Label + " sent a web page instead of the game file. Please try again later, or tell the MxO Revived team.");
                        }

                        // A value of -1 means the size is unknown, and the size check is skipped.
                        long total = TotalSize(resp, have);
                        if (total > 0 && total != Cfg.Size)
                            throw new SourceFatal("The game file on " + src.Label + " has changed (it is " + total + " bytes, this installer expects " + Cfg.Size +
                                          ").\r\nPlease download the newest installer from https://lanvetro.com.");

                        // A resume counts only when the host answers 206; a 200 to a range request
                        // carries the file from byte zero.
                        bool append = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                        if (have > 0 && !append && ++noResume <= 3) {
                            // The host answered the resume request with the whole file - it may only be a short hiccup,
                            // so ask again a few times (5 s apart) before starting over at zero.
                            Log("(" + src.Label + " ignored the resume request - asking again in 5 s, try " + noResume + " of 3)");
                            // 50 sleeps of 100 ms give the 5 s wait while still reacting to Cancel
                            // quickly; the using block closes this response on continue.
                            for (int i = 0; i < 50; i++) { ct.ThrowIfCancellationRequested(); Thread.Sleep(100); }
                            continue;              // ask for the resume again
                        }
                        if (have > 0 && !append) {
                            Log(src.Label + " does not let us continue where the download stopped - starting the download again from the beginning.");
                            // With have at zero and append false, Copy opens the part file with
                            // Create, which truncates it, and counts from zero.
                            have = 0;
                        } else if (append) {
                            noResume = 0;
                            Log("Continuing the download at " + Mb(have) + " ...");
                        }

                        if (resp.Headers["ETag"] != null)
                            Log("(" + src.Label + ": " + (int)resp.StatusCode + ", size " + total + ", ETag " + resp.Headers["ETag"] + ")");

                        // Copy returns only after Size bytes are on disk; a short stream throws
                        // IOException into the retry branch.
                        Copy(resp, have, append, ct);
                    }
                    // On the next round the loop sees have == Size and returns.
                    failsInARow = 0;
                }
                catch (OperationCanceledException) { throw; }
                catch (PlainError) { throw; }
                catch (Exception e) when (e is IOException || e is WebException || e is ObjectDisposedException) {
                    // Copy closes the response on Cancel, which can surface here as an IO or
                    // dispose error, so Cancel is checked first.
                    ct.ThrowIfCancellationRequested();
                    // Progress is measured from where this attempt began.
                    long now = File.Exists(PartFile) ? new FileInfo(PartFile).Length : 0;
                    // Progress resets the counter before the increment below, so a drop after
                    // progress counts as failure 1, not as one more in a row.
                    if (now > haveAtStart) failsInARow = 0; // progress in this attempt
                    url = src.FirstUrl;
                    confirms = 0;                  // the confirm link may have expired by now
                    // With MaxFailuresInARow = 12, the thirteenth attempt in a row without
                    // progress gives up on this source.
                    if (++failsInARow > MaxFailuresInARow)
                        throw new SourceFatal("The download keeps stopping (" + e.Message + ").\r\nCheck your internet connection and click Try again - it continues where it stopped.");

                    // failsInARow is at least 1 here, and capping the shift at 4 keeps the value
                    // bounded before Math.Min clamps 32 down to 30.
                    int wait = Math.Min(30, 2 << Math.Min(failsInARow, 4)); // 4,8,16,30,30,...
                    Log("The connection dropped (" + e.Message + ") - trying again in " + wait + " s (try " + failsInARow + " of " + MaxFailuresInARow + ") ...");
                    // Done is the kept length, so the progress bar stays where it was; a speed of
                    // 0 means unknown.
                    Report("Connection dropped - trying again in " + wait + " s", now, 0);
                    // Waits in 100 ms slices so Cancel takes effect within about 0.1 s.
                    for (int i = 0; i < wait * 10; i++) { ct.ThrowIfCancellationRequested(); Thread.Sleep(100); }
                }
            }
        }

        /// <summary>
        /// Prefers the total after the slash in Content-Range; otherwise it uses Content-Length and
        /// adds have for a 206, since that length covers only the rest. For example, have = 1000
        /// with a 206 and Content-Length 9000 gives 10000. It returns -1 when neither header helps.
        /// </summary>
        private static long TotalSize(HttpWebResponse r, long have)
        {
            string cr = r.Headers["Content-Range"]; // "bytes 5242880-7266513663/7266513664"
            if (cr != null) {
                Match m = Regex.Match(cr, @"/(\d+)\s*$");
                if (m.Success) return long.Parse(m.Groups[1].Value);
            }
            if (r.ContentLength > 0)
                return r.StatusCode == HttpStatusCode.PartialContent ? r.ContentLength + have : r.ContentLength;
            return -1;
        }

        /// <summary>
        /// Streams the response into the part file, appending or truncating. It reports progress at
        /// most every 0.25 s, with a speed taken over roughly the last 5 s, and throws IOException
        /// if the stream ends before Size bytes.
        /// </summary>
        private void Copy(HttpWebResponse resp, long have, bool append, CancellationToken ct)
        {
            byte[] buf = new byte[256 * 1024];
            // doneSession stays at the starting offset, so the drop test counts only bytes
            // received by this call.
            long doneAll = have, doneSession = have;
            var sw = Stopwatch.StartNew();
            var speedPt = new Queue<KeyValuePair<double, long>>(); // time, bytes - about the last 5 s
            double lastRep = -1;

            // Registering a close on Cancel unblocks a Read that is waiting on the network;
            // FileShare.Read lets other readers open the part file while it is written.
            using (Stream stm = resp.GetResponseStream())
            using (var fs = new FileStream(PartFile, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 20))
            using (ct.Register(delegate { try { resp.Close(); } catch { } })) {
                while (true) {
                    int n;
                    // A read that fails after Cancel becomes OperationCanceledException, so it is
                    // not retried as a dropped connection.
                    try { n = stm.Read(buf, 0, buf.Length); }
                    catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
                    if (n <= 0) break; // complete - the size check decides below, not this line alone
                    fs.Write(buf, 0, n);
                    doneAll += n;
                    if (TestStopAfter >= 0 && doneAll >= TestStopAfter) { // "the user pressed Cancel" during the test: not an error - keep the part file for resume
                        fs.Flush(); Log("(test: pressing Cancel at " + Mb(doneAll) + ")");
                        // Run and FromSource rethrow cancellation, and the flushed part file stays
                        // on disk for resume.
                        throw new OperationCanceledException();
                    }
                    if (TestDropAfter >= 0 && !dropped && (doneAll - doneSession) >= TestDropAfter) {
                        // Flushing first makes the part file length match doneAll, so the retry
                        // resumes at the exact byte.
                        dropped = true; fs.Flush();
                        throw new IOException("test: simulated dropped connection");
                    }
                    double t = sw.Elapsed.TotalSeconds;
                    // Samples are taken when at least 0.25 s have passed since the last report.
                    if (t - lastRep >= 0.25) {
                        speedPt.Enqueue(new KeyValuePair<double, long>(t, doneAll));
                        while (speedPt.Count > 2 && t - speedPt.Peek().Key > 5) speedPt.Dequeue();
                        // Samples older than 5 s are dropped, keeping at least two, and speed is
                        // measured against the oldest one. For example, oldest (2.0 s, 20 MB) and
                        // now (6.0 s, 60 MB) give 10 MB/s. The first sample is its own oldest, so
                        // its speed is 0.
                        KeyValuePair<double, long> a = speedPt.Peek();
                        double bps = (t - a.Key > 0.2) ? (doneAll - a.Value) / (t - a.Key) : 0;
                        Report("Downloading", doneAll, bps);
                        lastRep = t;
                    }
                }
            }
            // The byte count, not the end of the stream, decides whether the download is complete.
            if (doneAll < Cfg.Size)
                throw new IOException("connection ended early at " + Mb(doneAll));
            Report("Downloading", doneAll, 0);
        }

        private void Report(string phase, long done, double bps)
        {
            Progress(new DownloadProgress { Phase = phase, Done = done, Total = Cfg.Size, BytesPerSec = bps });
        }

        // Size first (fast), then SHA-256 - a corrupt file must never be installed.
        private bool Verify(CancellationToken ct)
        {
            long sz = new FileInfo(PartFile).Length;
            if (sz != Cfg.Size) {
                Log("(size is " + sz + ", expected " + Cfg.Size + ")");
                return false;
            }
            Log("Checking the download (this takes a minute) ...");
            string got = Sha256File(PartFile, ct, delegate(long d, long t) { Report("Checking the download", d, 0); });
            Log("    SHA-256 " + got);
            // Without an expected hash, the size check alone passes the file.
            if (string.IsNullOrEmpty(Cfg.Sha256)) { Log("(no expected SHA-256 in this build - size check only)"); return true; }
            // An ordinal comparison works because the config hash is uppercased and Sha256File
            // returns uppercase hex.
            if (got == Cfg.Sha256) { Log("OK  Download complete and checked."); return true; }

            Log("The downloaded file is damaged or not the right one (SHA-256 does not match) - deleting it.");
            // A failed delete is ignored, and the result is still false.
            try { File.Delete(PartFile); } catch { }
            return false;
        }

        /// <summary>
        /// Hashes the file in 1 MiB chunks, checks Cancel after each read and calls progress at
        /// most about every 250 ms with bytes done and the file length.
        /// </summary>
        public static string Sha256File(string file, CancellationToken ct, Action<long, long> progress)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20)) {
                byte[] buf = new byte[1 << 20];
                long done = 0, total = fs.Length;
                int n;
                var sw = Stopwatch.StartNew();
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) {
                    ct.ThrowIfCancellationRequested();
                    sha.TransformBlock(buf, 0, n, null, 0);
                    done += n;
                    if (sw.ElapsedMilliseconds > 250) { progress(done, total); sw.Restart(); }
                }
                // The hash is only available after a final block, here an empty one.
                sha.TransformFinalBlock(buf, 0, 0);
                // BitConverter gives uppercase pairs joined by dashes; removing the dashes leaves
                // 64 hex characters.
                return BitConverter.ToString(sha.Hash).Replace("-", "");
            }
        }

        /// <summary>
        /// Reads until at least max bytes or the end of the stream, so it may overshoot by up to
        /// one 16 KB buffer, then decodes as UTF-8; any failure returns an empty string, which
        /// CheckGooglePage ignores.
        /// </summary>
        private static string ReadText(WebResponse r, int max)
        {
            try {
                using (Stream stm = r.GetResponseStream()) {
                    var ms = new MemoryStream();
                    byte[] buf = new byte[16384];
                    int n;
                    while (ms.Length < max && (n = stm.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            } catch { return ""; }
        }

        // Google Drive's "this file is too big to scan" page: builds the download URL from the form's
        // action and its hidden fields.
        public static string DriveFormUrl(string html)
        {
            // The first pattern looks for the form with id download-form; the fallback accepts any
            // form whose action is the usercontent download path.
            Match f = Regex.Match(html, @"<form[^>]*id=""download-form""[^>]*action=""([^""]+)""[^>]*>(.*?)</form>",
                                  RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!f.Success)
                f = Regex.Match(html, @"<form[^>]*action=""(https://drive\.usercontent\.google\.com/download[^""]*)""[^>]*>(.*?)</form>",
                                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!f.Success) return null;
            // Decodes entities such as &amp; so the URL can be requested as-is.
            string act = WebUtility.HtmlDecode(f.Groups[1].Value);
            // Actions on other hosts are rejected, so the caller treats the page as an error page.
            if (!act.StartsWith("https://drive.usercontent.google.com/", StringComparison.OrdinalIgnoreCase) &&
                !act.StartsWith("https://drive.google.com/", StringComparison.OrdinalIgnoreCase)) return null;

            var q = new List<string>();
            // Each hidden input becomes an escaped name=value pair; an input without a value gives
            // "name=".
            foreach (Match input in Regex.Matches(f.Groups[2].Value, @"<input[^>]*type=""hidden""[^>]*>", RegexOptions.IgnoreCase)) {
                Match nm = Regex.Match(input.Value, @"name=""([^""]+)""");
                Match vl = Regex.Match(input.Value, @"value=""([^""]*)""");
                if (nm.Success) q.Add(Uri.EscapeDataString(WebUtility.HtmlDecode(nm.Groups[1].Value)) + "=" +
                                       Uri.EscapeDataString(WebUtility.HtmlDecode(vl.Success ? vl.Groups[1].Value : "")));
            }
            // A form without hidden fields gives null rather than a bare action.
            if (q.Count == 0) return null;
            // An action without "?" gets "?a=1&b=2"; one that already has a query gets "&a=1&b=2".
            return act + (act.Contains("?") ? "&" : "?") + string.Join("&", q);
        }

        /// <summary>
        /// Searches the lowercased page text and throws SourceFatal for quota or 429, for sign-in
        /// or access pages, and for not-found pages, checked in that order; any other page returns
        /// so the caller can decide.
        /// </summary>
        private static void CheckGooglePage(string body, int code)
        {
            if (string.IsNullOrEmpty(body)) return;
            string b = body.ToLowerInvariant();
            if (b.Contains("quota") || b.Contains("too many users have viewed or downloaded") || code == 429)
                throw new SourceFatal("Too many downloads from Google Drive today - please try again later (in a few hours).\r\n" +
                              "What is already downloaded is kept; the installer continues where it stopped.");
            if ((b.Contains("accounts.google.com") && (b.Contains("sign in") || b.Contains("signin"))) || b.Contains("you need access") || b.Contains("request access"))
                throw new SourceFatal("The game file on Google Drive is not shared for everyone yet. Please tell the MxO Revived team.");
            if (b.Contains("google drive - 404") || b.Contains("file does not exist") || b.Contains("sorry, the file you have requested does not exist"))
                throw new SourceFatal("The game file was not found on Google Drive. Please tell the MxO Revived team.");
        }

        /// <summary>
        /// Divides by 2^20 and keeps one decimal, so 5242880 gives "5.0 MB"; the decimal separator
        /// follows the current culture.
        /// </summary>
        public static string Mb(long b) { return (b / 1048576.0).ToString("0.0") + " MB"; }
        // A source failed in a way that will not be fixed by an automatic retry - switch to the next source.
        private class SourceFatal : PlainError { public SourceFatal(string m) : base(m, retry: true) { } }
    }
}
