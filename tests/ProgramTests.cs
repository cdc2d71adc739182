/*
 * End-to-end tests that run the program through App. Each test starts it in a fresh HOME, calls
 * its bridge over HTTP, and checks the JSON replies, the files written, and launch lines such as
 * "explorer.exe <path>" in the collected output. JavaScriptSerializer returns JSON objects as
 * dictionaries and whole numbers as int, so Obj casts nested objects and plain ints compare
 * directly. B64 builds the base64 payloads that /save takes. The folder-dialog test also needs an
 * X display and xdotool: it finds the dialog by window title and clicks fixed coordinates inside
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace PrivoFen.Tests
{
    public class ProgramTests
    {
        static readonly JavaScriptSerializer Ser = new JavaScriptSerializer();

        static Dictionary<string, object> Json(string text)
        {
            return Ser.Deserialize<Dictionary<string, object>>(text);
        }

        /// <summary>
        /// A value that is not a JSON object throws InvalidCastException, which fails the test.
        /// </summary>
        static Dictionary<string, object> Obj(object value)
        {
            return (Dictionary<string, object>)value;
        }

        static string B64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void StartPicksArchiveWritesPreferencesAndOpensPortal()
        {
            using (App app = new App())
            {
                string prefs = Path.Combine(app.AppDir, "Data", "Default", "Preferences");
                Directory.CreateDirectory(Path.GetDirectoryName(prefs));
                // Seeds Preferences with an unrelated key, a profile name and two autoblocking
                // entries, so the checks below can tell a merge from a rewrite.
                File.WriteAllText(prefs, "{\"own\":7,\"profile\":{\"name\":\"x\",\"permission_autoblocking_data\":{\"LoopbackNetwork\":{},\"Other\":{}}}}");
                app.Start();

                Assert.True(Directory.Exists(app.Archive));
                Assert.Equal(app.Archive, Json(App.Call("GET", "/info").Body)["archive_dir"]);
                Dictionary<string, object> root = Json(File.ReadAllText(prefs));
                Dictionary<string, object> profile = Obj(root["profile"]);
                Assert.Equal(7, root["own"]);
                Assert.Equal("x", profile["name"]);
                // Only the LoopbackNetwork entry must be gone; Other and the unrelated keys must
                // survive.
                Assert.Equal(new[] { "Other" }, Obj(profile["permission_autoblocking_data"]).Keys.ToArray());
                Dictionary<string, object> exceptions = Obj(Obj(profile["content_settings"])["exceptions"]);
                // Each of five content-setting keys must allow (setting 1) each of three patterns:
                // the portal with and without its explicit 443 port, and the bridge's own origin,
                // which makes 15 entries.
                foreach (string key in new[] { "loopback_network", "local_network", "local_network_access", "file_system_write_guard", "automatic_downloads" })
                {
                    foreach (string site in new[] { "https://portal.example,*", "https://portal.example:443,*", "http://127.0.0.1:49152,*" })
                    {
                        Assert.Equal(1, Obj(Obj(exceptions[key])[site])["setting"]);
                    }
                }
                string browserStart = "msedge.exe --app=https://portal.example --user-data-dir=" + Path.Combine(app.AppDir, "Data") + " ";
                // Matches by prefix including the trailing space and expects exactly one line, so
                // a second browser launch would fail the test.
                App.WaitFor(() => app.Lines(l => l.StartsWith(browserStart)).Count == 1);
                app.Stop();

                string saved = Path.Combine(app.Home, "baska", "arsiv");
                // On the second start, archive_path.txt (its trailing newline trimmed) must decide
                // the archive, and that folder is created even though it did not exist.
                File.WriteAllText(Path.Combine(app.AppDir, "archive_path.txt"), saved + "\n");
                app.Start();
                Assert.True(Directory.Exists(saved));
                Assert.Equal(saved, Json(App.Call("GET", "/info").Body)["archive_dir"]);
            }
        }

        [Fact]
        public void WatchdogEndsProgramOnceBrowserClosedAndPingsStop()
        {
            using (App app = new App())
            {
                string bin = Path.Combine(app.Home, "bin");
                Directory.CreateDirectory(bin);
                // /bin/true under the name msedge.exe, placed first on PATH, exits at once, so the
                // browser counts as closed almost immediately.
                Process.Start("ln", "-s /bin/true \"" + Path.Combine(bin, "msedge.exe") + "\"").WaitForExit();
                Stopwatch sw = Stopwatch.StartNew();
                app.Start(bin);
                // The portal pings for a few seconds, then its window is gone: the program waits out
                // its first 25 seconds, then ends as the browser is closed and 15 seconds passed silent.
                while (sw.Elapsed.TotalSeconds < 6)
                {
                    App.Call("GET", "/ping");
                    Thread.Sleep(1000);
                }

                // Pings stop at about 6 s, so 15 silent seconds alone would end near 21 s. The
                // 25-second start period pushes the exit to about 25 s, hence the 24 to 29 range
                // and the 40 s cap.
                Assert.True(app.Proc.WaitForExit(40000));
                Assert.Equal(0, app.Proc.ExitCode);
                Assert.InRange(sw.Elapsed.TotalSeconds, 24, 29);
            }
        }

        [Fact]
        public void BridgeAnswersPingOptionsAndUnknownPath()
        {
            using (App app = new App())
            {
                app.Start();
                var ping = App.Call("GET", "/ping");
                Assert.Equal(200, ping.Status);
                Assert.Equal("{\"ok\":true}", ping.Body);

                // A preflight from another origin still gets 204, but Allow-Origin names only the
                // portal, so a browser would not send that site's real request.
                var options = App.Call("OPTIONS", "/save", origin: "https://baska.example");
                Assert.Equal(204, options.Status);
                Assert.Equal("https://portal.example", options.Headers["Access-Control-Allow-Origin"]);
                Assert.Equal("true", options.Headers["Access-Control-Allow-Private-Network"]);

                Assert.Equal(404, App.Call("GET", "/yok").Status);

                // Another site's page, by fetch (its Origin) or by a link or image (no Origin), is refused.
                string body = Ser.Serialize(new { folder_name = "Yabanci", files = new object[] { new { name = "a.txt", b64 = B64("bir") } } });
                Assert.Equal(403, App.Call("POST", "/save", body, "https://baska.example").Status);
                Assert.Equal(403, App.Call("GET", "/open", origin: null).Status);
                Assert.False(Directory.Exists(Path.Combine(app.Archive, "Yabanci")));
                // Gives any explorer launch half a second to reach the collected output before
                // asserting that none happened.
                Thread.Sleep(500);
                Assert.Empty(app.Lines(l => l.StartsWith("explorer.exe ")));
            }
        }

        [Fact]
        public void InfoReportsArchiveAndMissingOffice()
        {
            using (App app = new App())
            {
                app.Start();
                Dictionary<string, object> info = Json(App.Call("GET", "/info").Body);
                Assert.Equal(true, info["ok"]);
                Assert.Equal(true, info["desktop"]);
                Assert.Equal(app.Archive, info["archive_dir"]);
                Assert.Equal(false, info["has_word"]);
                Assert.Equal(false, info["has_excel"]);
                Assert.Equal("1.4.0", info["version"]);
            }
        }

        [Fact]
        public void SaveWritesFilesIntoArchiveFolderOnly()
        {
            using (App app = new App())
            {
                app.Start();
                // Entries use either name/b64 or dosya_adi/b64_data, and both forms are written.
                // "../x.txt" must end up neither in the archive root nor as a fourth file, and the
                // empty name is skipped, so count is 3.
                string body = Ser.Serialize(new
                {
                    folder_name = "Musteri 1",
                    files = new object[] {
                        new { name = "a.txt", b64 = B64("bir") },
                        new { dosya_adi = "b.docx", b64_data = B64("iki") },
                        new { name = "c.xlsx", b64 = B64("uc") },
                        new { name = "../x.txt", b64 = B64("dort") },
                        new { name = "", b64 = B64("bes") }
                    }
                });
                Dictionary<string, object> saved = Json(App.Call("POST", "/save", body).Body);
                string dir = Path.Combine(app.Archive, "Musteri 1");
                Assert.Equal(dir, saved["saved_dir"]);
                Assert.Equal(3, saved["count"]);
                Assert.Equal("bir", File.ReadAllText(Path.Combine(dir, "a.txt")));
                Assert.Equal("iki", File.ReadAllText(Path.Combine(dir, "b.docx")));
                Assert.Equal("uc", File.ReadAllText(Path.Combine(dir, "c.xlsx")));
                Assert.Equal(3, Directory.GetFiles(dir).Length);
                Assert.False(File.Exists(Path.Combine(app.Archive, "x.txt")));

                // Without folder_name, files go into the MUSTERI_BELGELERI folder under the
                // archive.
                body = Ser.Serialize(new { files = new object[] { new { name = "d.pdf", b64 = B64("dort") } } });
                Assert.Equal(Path.Combine(app.Archive, "MUSTERI_BELGELERI"), Json(App.Call("POST", "/save", body).Body)["saved_dir"]);
                Assert.Equal("dort", File.ReadAllText(Path.Combine(app.Archive, "MUSTERI_BELGELERI", "d.pdf")));

                // A folder_name that leaves the archive gets a 500 with ok false and an error
                // quoting the name as given. Nothing is created next to the archive on the
                // Desktop.
                body = Ser.Serialize(new { folder_name = "../disari", files = new object[] { new { name = "e.txt", b64 = B64("bes") } } });
                var outside = App.Call("POST", "/save", body);
                Assert.Equal(500, outside.Status);
                Assert.Equal(false, Json(outside.Body)["ok"]);
                Assert.Equal("Klasor arsiv disinda: ../disari", Json(outside.Body)["error"]);
                Assert.False(Directory.Exists(Path.Combine(app.Home, "Desktop", "disari")));
            }
        }

        [Fact]
        public void OpenShowsSubFolderOrArchiveInExplorer()
        {
            using (App app = new App())
            {
                app.Start();
                string sub = Path.Combine(app.Archive, "Alt");
                Directory.CreateDirectory(sub);
                // An existing subfolder opens itself, while a missing one and ".." both fall back
                // to the archive root. This gives the three lines asserted below, in request
                // order.
                foreach (string subFolder in new[] { "Alt", "Yok", ".." })
                {
                    var open = App.Call("POST", "/open", Ser.Serialize(new { sub_folder = subFolder }));
                    Assert.Equal("{\"ok\":true}", open.Body);
                }
                Predicate<string> explorer = l => l.StartsWith("explorer.exe ");
                App.WaitFor(() => app.Lines(explorer).Count == 3);
                Assert.Equal(new[] { "explorer.exe " + sub, "explorer.exe " + app.Archive, "explorer.exe " + app.Archive }, app.Lines(explorer));

                Directory.Delete(app.Archive, true);
                // Once the archive is deleted, a POST /open with an empty body answers 404.
                var missing = App.Call("POST", "/open");
                Assert.Equal(404, missing.Status);
                Assert.Equal("Klasor bulunamadi", Json(missing.Body)["error"]);
            }
        }

        [Fact]
        public async Task ChangeFolderKeepsArchiveOnCancelAndSavesChoice()
        {
            using (App app = new App())
            {
                string chosen = Path.Combine(app.Home, "Desktop", "ZZ_YENI");
                Directory.CreateDirectory(chosen);
                app.Start();
                string cfg = Path.Combine(app.AppDir, "archive_path.txt");

                // The call blocks until the dialog closes, so it runs on another task while the
                // test drives the dialog.
                var cancel = Task.Run(() => App.Call("POST", "/change_folder"));
                string first = DialogWindow(null);
                Xdotool("windowfocus " + first);
                Xdotool("key Escape");
                Assert.Equal(app.Archive, Json((await cancel).Body)["archive_dir"]);
                // Cancelling keeps the current archive and writes no archive_path.txt.
                Assert.False(File.Exists(cfg));

                var choose = Task.Run(() => App.Call("POST", "/change_folder"));
                // Passing the first dialog's id skips that window if xdotool still lists it after
                // closing.
                string second = DialogWindow(first);
                // In the dialog's tree ZZ_YENI is the row below ZALNORIO_EVRAKLARI; then OK.
                Xdotool("mousemove --window " + second + " 91 150 click 1");
                // The coordinates are relative to the dialog window; the pause lets the row
                // selection register before OK is clicked.
                Thread.Sleep(300);
                Xdotool("mousemove --window " + second + " 175 296 click 1");
                Assert.Equal(chosen, Json((await choose).Body)["archive_dir"]);
                Assert.Equal(chosen, File.ReadAllText(cfg).Trim());
                Assert.Equal(chosen, Json(App.Call("GET", "/info").Body)["archive_dir"]);
                // A body with only folder_name still reports saved_dir, now under the newly chosen
                // archive.
                Assert.Equal(Path.Combine(chosen, "K"), Json(App.Call("POST", "/save", "{\"folder_name\":\"K\"}").Body)["saved_dir"]);
            }
        }

        // The folder dialog's window; after a dialog closes xdotool may still list it for a moment.
        static string DialogWindow(string old)
        {
            string id = null;
            // Takes the last nonempty id other than old, for up to 15 seconds; assigning inside
            // the lambda carries the id out of WaitFor.
            App.WaitFor(() => (id = Xdotool("search --name \"Browse For Folder\"").Split('\n').LastOrDefault(w => w.Length > 0 && w != old)) != null, 15);
            // Gives the newly found dialog a second before any keys or clicks are sent to it.
            Thread.Sleep(1000);
            return id;
        }

        static string Xdotool(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                // Reading stdout to the end before WaitForExit keeps a full pipe buffer from
                // blocking the child.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }
}
