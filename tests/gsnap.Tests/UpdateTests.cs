/*
 * Serves an update manifest from an HttpListener on a free loopback port and points
 * Updates.FetchAsync at it through GSNAP_UPDATE_URL. It checks that network and manifest failures
 * come back as errors, and that version strings compare numerically.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace GSnap.Tests {
  public class UpdateTests {
    /// <summary>
    /// Binding port 0 lets the system pick a free port, which is released at once so HttpListener
    /// can take it.
    /// </summary>
    static int FreePort() {
      var l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      int port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      return port;
    }

    /// <summary>Runs Updates.FetchAsync against a manifest served on 127.0.0.1, or against a closed port when json is null.</summary>
    internal static Tuple<UpdateInfo, Exception> Fetch(string json) {
      string url = "http://127.0.0.1:" + FreePort() + "/";
      var server = new HttpListener();
      // With no body nothing listens, so the request hits a closed port.
      if (json != null) {
        server.Prefixes.Add(url);
        server.Start();
        // Answers exactly one request with the body as UTF-8 and the default status.
        server.BeginGetContext(ar => {
          var ctx = server.EndGetContext(ar);
          byte[] body = Encoding.UTF8.GetBytes(json);
          ctx.Response.OutputStream.Write(body, 0, body.Length);
          ctx.Response.Close();
        }, null);
      }
      // Cleared in the finally block, so later tests use the default update address.
      Environment.SetEnvironmentVariable("GSNAP_UPDATE_URL", url + "version.json");
      try {
        Tuple<UpdateInfo, Exception> result = null;
        var done = new ManualResetEvent(false);
        // The callback stores its result before signalling, and the wait allows up to 20 seconds.
        Updates.FetchAsync(new SynchronizationContext(), (info, error) => { result = Tuple.Create(info, error); done.Set(); });
        Assert.True(done.WaitOne(20000));
        // Exactly one of info and error must be set.
        Assert.True((result.Item1 == null) != (result.Item2 == null));
        return result;
      } finally {
        Environment.SetEnvironmentVariable("GSNAP_UPDATE_URL", null);
        if (json != null) server.Close();
      }
    }

    [Fact]
    public void FailuresComeBackAsErrors() {
      // A closed port gives a WebException; a missing version or a non-string version gives
      // InvalidDataException.
      Assert.IsAssignableFrom<WebException>(Fetch(null).Item2);
      Assert.IsType<InvalidDataException>(Fetch("{\"notes\": \"no version\"}").Item2);
      Assert.IsType<InvalidDataException>(Fetch("{\"version\": 2}").Item2);
    }

    [Fact]
    public void IsNewerComparesNumerically() {
      // Parts compare as numbers: 10 beats 9, and 2.0 beats 1.9.9. Equal versions aren't newer,
      // and a non-numeric version is never newer; neither is any version compared with an empty
      // current one.
      Assert.True(Updates.IsNewer("1.2.10", "1.2.9"));
      Assert.True(Updates.IsNewer("2.0", "1.9.9"));
      Assert.False(Updates.IsNewer("1.2.9", "1.2.10"));
      Assert.False(Updates.IsNewer("1.0.0", "1.0.0"));
      Assert.False(Updates.IsNewer("beta", "1.0.0"));
      Assert.False(Updates.IsNewer("2.0.0", ""));
    }
  }
}
