/*
 * Checks a JSON manifest for a newer release on a thread-pool thread and hands the result back on
 * the UI's SynchronizationContext. FetchAsync downloads the manifest, whose address the
 * GSNAP_UPDATE_URL environment variable can replace. It pulls four string fields out with a regex
 * rather than a JSON parser, then calls done with either the info or the exception, never both.
 * IsNewer compares dotted version strings.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GSnap {
    internal class UpdateInfo {
        public string Version;
        public string Notes;
        public string Download;   // download URL for Windows
        public string Page;       // release web page
    }

    internal static class Updates {
        const string ManifestUrl = "https://downloads.example/gsnap/version.json";

        public static string Current {
            get { return typeof(Updates).Assembly.GetName().Version.ToString(3); }
        }

        public static void FetchAsync(SynchronizationContext ui, Action<UpdateInfo, Exception> done) {
            ThreadPool.QueueUserWorkItem(delegate {
                UpdateInfo info = null;
                Exception error = null;
                try {
                    // OR-ing adds TLS 1.2 without dropping the protocols already enabled, and the
                    // setting applies to the whole process.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    var req = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("GSNAP_UPDATE_URL") ?? ManifestUrl);
                    req.UserAgent = "gsnap/" + Current + " (Windows)";
                    req.Timeout = 15000;
                    // The cache is bypassed so an old copy of the manifest is never reused.
                    req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    using (var resp = req.GetResponse())
                    using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                        string json = r.ReadToEnd();
                        info = new UpdateInfo {
                            Version = Field(json, "version"),
                            Notes = Field(json, "notes"),
                            Download = Field(json, "windows"),
                            Page = Field(json, "page"),
                        };
                    }
                    // Only version is required; the other fields may be null.
                    if (info.Version == null) throw new InvalidDataException("The update information is not valid.");
                } catch (Exception ex) { info = null; error = ex; }
                // done runs once, later, on the UI thread, never on the worker thread.
                ui.Post(delegate { done(info, error); }, null);
            });
        }

        static string Field(string json, string name) {
            // The pattern finds the first "name": "..." pair anywhere in the text and allows
            // backslash escapes inside the value. A field holding a number or other non-string
            // value yields null.
            Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }

        /// <summary>True if <paramref name="candidate"/> is a strictly higher version.</summary>
        public static bool IsNewer(string candidate, string current) {
            Version a, b;
            // An unparsable string on either side gives false. Missing parts compare as lower, so
            // IsNewer("1.4.0", "1.4") is true.
            return Version.TryParse(candidate, out a) && Version.TryParse(current, out b) && a > b;
        }
    }
}
