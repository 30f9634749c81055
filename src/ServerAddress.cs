/*
 * Picks the game server address by asking each route in turn for a serveraddr.xml answer, and
 * falls back to the built-in address when none passes. Resolve walks the routes in order, logs one
 * NOTE for each refused route, and returns the first address that Ask accepts. Ask rejects an
 * answer on the first failing check: the route must be https (plain http only for a loopback route
 * in test mode), the XML must be well formed, and the RSA SHA-256 PKCS#1 signature over the
 * trimmed address must match the given public key. The address must also be a dotted IPv4 address
 * that is not private, loopback or link-local unless allowLan is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace DorveNia
{
    // Where the MxO Revived game server lives today. A route answers with serveraddr.xml:
    //   <serveraddr><address>1.2.3.4</address><signature>(base64)</signature></serveraddr>
    // The signature is RSA with SHA-256 over the address text (UTF-8). Any problem with an
    // answer means the next route; when no route passes, the built-in address is used.
    static class ServerAddress
    {
        public static readonly string[] DefaultUrls = { Common.WebsiteUrl + "/serveraddr.xml" };

        /// <summary>
        /// A null list counts as empty, so the result is builtInIp and only the fallback line is
        /// logged. Routes after the first passing one are never asked.
        /// </summary>
        public static string Resolve(string builtInIp, List<string> urls, string pubKeyXml, bool allowLan, bool test, Action<string> log)
        {
            foreach (string url in urls ?? new List<string>())
            {
                // why is null only when the route passed, and ip is then set.
                string ip, why = Ask(url, pubKeyXml, allowLan, test, out ip);
                if (why == null)
                {
                    log("OK  Game server address " + ip + " (signed answer from " + url + ").");
                    return ip;
                }
                log("NOTE  The server address from " + url + " was not used (" + why + ").");
            }
            log("    (game server: the built-in address " + builtInIp + ")");
            return builtInIp;
        }

        // One route: null when its answer passes every check (the address is in ip), else the reason.
        static string Ask(string url, string pubKeyXml, bool allowLan, bool test, out string ip)
        {
            ip = null;
            Uri u;
            // Relative or malformed strings are refused before any request is made.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return "not a web address";
            // Plain http only in test mode, and only on this computer.
            if (u.Scheme != Uri.UriSchemeHttps && !(test && u.Scheme == Uri.UriSchemeHttp && u.IsLoopback)) return "only https addresses are asked";
            string xml;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(u);
                // Both limits are 5 seconds, so a dead route cannot hold up the list for long. Any
                // exception is reported as "no answer", including an error status, which
                // GetResponse throws as a WebException.
                req.Timeout = 5000; req.ReadWriteTimeout = 5000;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    xml = sr.ReadToEnd();
            }
            catch (Exception e) { return "no answer: " + e.Message; }
            string addr, sig;
            try
            {
                // With no resolver, a DTD or external entity in the answer is not fetched.
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(xml);
                if (doc.DocumentElement.Name != "serveraddr") return "not a serveraddr.xml";
                // A missing address element is thrown as an XmlException so the catch below
                // handles it. The text is trimmed, and the signature is checked against exactly
                // these trimmed bytes.
                addr = (doc.DocumentElement["address"] ?? throw new XmlException("no address")).InnerText.Trim();
                // A missing signature element gives null here and is reported as "no signature",
                // not as a format error.
                sig = doc.DocumentElement["signature"]?.InnerText.Trim();
            }
            catch (XmlException) { return "not a serveraddr.xml"; }
            if (string.IsNullOrEmpty(sig)) return "no signature";
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Key XML that will not load throws, and the catch below reports it as a bad
                    // signature.
                    rsa.FromXmlString(pubKeyXml);
                    // The address is verified before it is parsed, so text without a valid
                    // signature is never used. Bad base64 throws FormatException, which the catch
                    // below also reports as a bad signature.
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(addr), Convert.FromBase64String(sig), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        return "bad signature";
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is XmlException) { return "bad signature"; }
            IPAddress a;
            // TryParse also accepts short forms such as "1.2.3", so the part count check refuses
            // them. The family check refuses IPv6.
            if (!IPAddress.TryParse(addr, out a) || a.AddressFamily != AddressFamily.InterNetwork || addr.Split('.').Length != 4) return "not an IPv4 address: " + addr;
            byte[] b = a.GetAddressBytes();
            bool lan = b[0] == 10 || b[0] == 127 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
            if (lan && !allowLan) return "a private, loopback or link-local address: " + addr;
            ip = addr;
            return null;
        }
    }
}
