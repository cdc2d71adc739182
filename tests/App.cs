using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrivoFen.Tests
{
    // Runs the built PrivoFen.exe under mono as its users do: its own HOME, the stand-ins of stubs/ on PATH.
    sealed class App : IDisposable
    {
        /// <summary>
        /// A new directory for each instance, so every test starts with an empty profile and
        /// archive; Dispose deletes it.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "privofen-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Written by the output handlers on their own threads and read by the test thread, so
        /// every access takes lock (Output).
        /// </summary>
        public readonly List<string> Output = new List<string>();
        public Process Proc;

        public string AppDir { get { return Path.Combine(Home, ".local", "share", "PrivoFen"); } }
        public string Archive { get { return Path.Combine(Home, "Desktop", "ZALNORIO_EVRAKLARI"); } }

        public App()
        {
            Directory.CreateDirectory(Home);
        }

        public void Start(string pathFirst = null)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string repo = dir;
            // Climbs from the test output directory to the first ancestor that holds stubs, so a
            // stubs directory must exist at or above it.
            while (!Directory.Exists(Path.Combine(repo, "stubs")))
                repo = Path.GetDirectoryName(repo);

            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "PrivoFen.exe") + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["HOME"] = Home;
            // Removing these makes the standard data and config locations resolve under the new
            // HOME, where AppDir expects them.
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            // The order sets lookup priority: an optional pathFirst comes before stubs, and stubs
            // comes before the inherited PATH. For example, Start(bin) finds bin/msedge.exe ahead
            // of any same-named program in stubs.
            psi.EnvironmentVariables["PATH"] = (pathFirst == null ? "" : pathFirst + ":") + Path.Combine(repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");

            Proc = new Process { StartInfo = psi };
            // One handler serves both streams, so stdout and stderr lines are mixed in arrival
            // order; a null Data marks end of stream and is skipped.
            DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
            Proc.OutputDataReceived += collect;
            Proc.ErrorDataReceived += collect;
            Proc.Start();
            Proc.BeginOutputReadLine();
            Proc.BeginErrorReadLine();
            // Polls for up to 20 seconds. A WebException with no response (the bridge is not
            // listening yet) counts as not ready. An exited process fails the test at once instead
            // of waiting out the timeout.
            WaitFor(() =>
            {
                Assert.False(Proc.HasExited, "PrivoFen ended at start");
                try { return Call("GET", "/ping").Status == 200; }
                catch (WebException) { return false; }
            }, 20);
        }

        public List<string> Lines(Predicate<string> match)
        {
            lock (Output) return Output.FindAll(match);
        }

        // As the portal page calls the bridge: with its Origin, unless another (or none, for null) is given.
        public static (int Status, string Body, WebHeaderCollection Headers) Call(string method, string path, string body = "", string origin = "https://portal.example")
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:49152" + path);
            req.Method = method;
            // With origin null the header is left out entirely, which is how a link or image
            // request looks.
            if (origin != null) req.Headers["Origin"] = origin;
            if (method == "POST")
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse res;
            // Non-2xx statuses raise WebException; when it carries a response, that response is
            // used so tests can check 403, 404 or 500 bodies. A refused connection has no response
            // and still throws, which Start's polling catches.
            try { res = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { res = (HttpWebResponse)ex.Response; }
            using (res)
            using (StreamReader reader = new StreamReader(res.GetResponseStream()))
                return ((int)res.StatusCode, reader.ReadToEnd(), res.Headers);
        }

        public static void WaitFor(Func<bool> done, int seconds = 10)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The condition is checked first, so one that already holds returns without sleeping.
            // Otherwise it is rechecked every 200 ms, and an Assert fails once the given seconds
            // have passed.
            while (!done())
            {
                Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(200);
            }
        }

        public void Stop()
        {
            if (Proc == null) return;
            // The process is killed only if it is still running. WaitForExit then reaps it, and
            // setting Proc to null makes a second Stop, such as the one in Dispose, do nothing.
            if (!Proc.HasExited) Proc.Kill();
            Proc.WaitForExit();
            Proc = null;
        }

        public void Dispose()
        {
            Stop();
            // Deletion errors are swallowed so cleanup cannot replace the test's own failure.
            try { Directory.Delete(Home, true); } catch { }
        }
    }
}
