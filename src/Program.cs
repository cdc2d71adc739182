/*
 * Launches Edge or Chrome in app mode on a fixed portal and runs a loopback HTTP bridge so that
 * portal can save files into a local archive folder, open folders in Explorer, change the archive
 * folder and ask which Office apps are registered. Main finds the archive path (the desktop
 * default, replaced by a saved path from the config file if one exists), rewrites the profile's
 * Preferences, starts the bridge thread, then starts the browser and a watchdog thread. Every
 * bridge request refreshes _lastHeartbeat, and the watchdog reads it to decide when to stop the
 * listener and end the process. Preferences are written before launch, so the browser finds them
 * when it opens the profile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PrivoFen
{
    static class Program
    {
        /// <summary>
        /// Created on the bridge thread and stopped by the watchdog; it stays null until the bridge
        /// thread runs, which is why the watchdog checks for null before stopping it.
        /// </summary>
        private static HttpListener _listener;
        /// <summary>
        /// Root for every path the bridge writes or opens. Request threads read it, and
        /// /change_folder replaces it while other requests may be running.
        /// </summary>
        private static string _archivePath = "";
        private static string _appDir = "";
        /// <summary>
        /// Text file holding one archive path, read once at startup and rewritten by
        /// /change_folder.
        /// </summary>
        private static string _cfgFile = "";
        /// <summary>
        /// Cleared only by the watchdog; Main's wait loop and the listener's accept loop both poll
        /// it.
        /// </summary>
        private static bool _running = true;
        /// <summary>
        /// Set by every request that gets past the OPTIONS preflight, including ones later answered
        /// 403 or 404, so any such request counts as a heartbeat.
        /// </summary>
        private static DateTime _lastHeartbeat = DateTime.UtcNow;
        /// <summary>
        /// Gives the watchdog a 25-second grace period from process start, before any heartbeat is
        /// required.
        /// </summary>
        private static DateTime _startTime = DateTime.UtcNow;

        [STAThread]
        static void Main()
        {
            try
            {
                string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                _appDir = Path.Combine(localApp, "PrivoFen");
                string userDataDir = Path.Combine(_appDir, "Data");
                string defaultProfileDir = Path.Combine(userDataDir, "Default");
                // CreateDirectory makes the whole chain (app folder, Data, Default) in one call,
                // so the Preferences file can be written before the browser has ever created the
                // profile.
                Directory.CreateDirectory(defaultProfileDir);

                // Varsayılan arşiv yolu: Masaüstü -> ZALNORIO_EVRAKLARI
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                _archivePath = Path.Combine(desktop, "ZALNORIO_EVRAKLARI");
                _cfgFile = Path.Combine(_appDir, "archive_path.txt");
                // The saved path wins only if it is non-empty after trimming; a blank file falls
                // back to the desktop default.
                if (File.Exists(_cfgFile))
                {
                    string saved = File.ReadAllText(_cfgFile, Encoding.UTF8).Trim();
                    if (!string.IsNullOrEmpty(saved))
                    {
                        _archivePath = saved;
                    }
                }

                if (!Directory.Exists(_archivePath))
                {
                    // A failure here is ignored so the bridge still starts; /open then answers 404
                    // while the folder is missing, and /save tries again when it creates its
                    // subfolder.
                    try { Directory.CreateDirectory(_archivePath); } catch { }
                }

                // Tarayıcı izin tercihlerini (Preferences) her açılış öncesi ön-yapılandırma yaparak 
                // yerel ağ isteklerinin engellenmesini kaldırıyoruz.
                EnsureEdgePreferences(defaultProfileDir);

                // Returns at once; the listener is created on its own thread, so it may start
                // binding only after the browser has been launched.
                StartLocalBridge();

                string browser = FindBrowser();
                if (string.IsNullOrEmpty(browser))
                {
                    MessageBox.Show("Sisteminizde Microsoft Edge veya Google Chrome bulunamadı.\nLütfen Microsoft Edge yükleyiniz.", "PrivoFen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Uygulamayı kiosk (--app) modunda ve özel private network kısıtlarını kapatarak aç
                string url = "https://portal.example";
                string features = "--disable-features=BlockInsecurePrivateNetworkRequests,PrivateNetworkAccessSendPreflights,PrivateNetworkAccessRespectPreflightResults,BlockInsecurePrivateNetworkRequestsFromPrivate,PrivateNetworkAccessPermissionPrompt";
                string args = string.Format("--app=\"{0}\" --user-data-dir=\"{1}\" {2} --window-size=1280,860", url, userDataDir, features);

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = browser;
                psi.Arguments = args;
                psi.UseShellExecute = false;

                // Tarayıcı kapatıldıktan sonra 15 saniye ping alınmazsa,
                // ya da 25 saniyeden uzun süre hiç ping gelmezse uygulamayı otomatik sonlandır!
                Process edgeProc = Process.Start(psi);
                // Trace: the first check comes about 5 s after start (3 s + 2 s), then about every
                // 2 s. Nothing happens before 25 s or while the last request is at most 15 s old.
                // When silence is between 15 and 25 s, the process ends only if the browser has
                // exited. Past 25 s it ends even if the browser is still running. Example: silence
                // of 18 s with the browser open continues the loop; silence of 18 s after the
                // browser closed ends the process.
                Thread watchdog = new Thread(() =>
                {
                    Thread.Sleep(3000);
                    while (_running)
                    {
                        Thread.Sleep(2000);
                        double elapsedSec = (DateTime.UtcNow - _startTime).TotalSeconds;
                        double silenceSec = (DateTime.UtcNow - _lastHeartbeat).TotalSeconds;

                        if (elapsedSec < 25)
                            continue;
                        if (silenceSec <= 15)
                            continue;

                        bool isAlive = false;
                        try
                        {
                            // A null process, an exited one, or HasExited throwing all leave
                            // isAlive false.
                            if (edgeProc != null && !edgeProc.HasExited)
                            {
                                isAlive = true;
                            }
                        }
                        catch { }

                        // Bekçi istekleri (ping) de gönderemezse veya tarayıcı X ile kapatılmışsa tam kapat!
                        if (!isAlive || silenceSec > 25)
                        {
                            _running = false;
                            break;
                        }
                    }
                    // Stopping the listener unblocks GetContext on the bridge thread.
                    // Environment.Exit then ends the whole process, including Main's sleep loop
                    // and any requests still running.
                    try { if (_listener != null) _listener.Stop(); } catch { }
                    Environment.Exit(0);
                })
                { IsBackground = true };
                watchdog.Start();

                // The watchdog and bridge are background threads, so this foreground loop is what
                // keeps the process alive. In practice the process ends through the watchdog's
                // Environment.Exit.
                while (_running)
                {
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // Only exceptions thrown on Main's own thread reach this handler; failures on the
                // bridge and watchdog threads are swallowed where they happen.
                MessageBox.Show("Uygulama başlatılırken hata oluştu:\n" + ex.Message, "PrivoFen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void StartLocalBridge()
        {
            Thread t = new Thread(() =>
            {
                try
                {
                    _listener = new HttpListener();
                    _listener.Prefixes.Add("http://127.0.0.1:49152/");
                    _listener.Start();

                    while (_running && _listener.IsListening)
                    {
                        HttpListenerContext ctx = _listener.GetContext();
                        // Requests run concurrently on pool threads and share the static fields
                        // without locking.
                        ThreadPool.QueueUserWorkItem((c) => HandleRequest((HttpListenerContext)c), ctx);
                    }
                }
                catch { }
            })
            { IsBackground = true };
            t.Start();
        }

        /// <summary>
        /// Adds the CORS headers to every response, answers OPTIONS preflights with 204 before any
        /// origin check, then refreshes the heartbeat. It requires an exact Origin match before
        /// routing on the lowercased path. Any exception in a route becomes a 500 with the
        /// exception message in JSON, and the finally block always closes the response.
        /// </summary>
        private static void HandleRequest(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse res = ctx.Response;

            // CORS başlıkları (Private Network Access destekli); yalnızca portal erişebilir
            res.Headers.Add("Access-Control-Allow-Origin", "https://portal.example");
            res.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            res.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
            res.Headers.Add("Access-Control-Allow-Private-Network", "true");

            if (req.HttpMethod == "OPTIONS")
            {
                res.StatusCode = 204;
                try { res.Close(); } catch { }
                return;
            }

            res.ContentType = "application/json; charset=utf-8";
            // Lowercasing makes /PING and /ping the same route; AbsolutePath leaves out the query
            // string, so parameters there are ignored.
            string path = req.Url.AbsolutePath.ToLowerInvariant();

            JavaScriptSerializer ser = new JavaScriptSerializer();
            // /save bodies carry whole files as base64, and the serializer's default length limit
            // would reject large uploads.
            ser.MaxJsonLength = int.MaxValue;

            // Herhangi bir API isteği servisin aktif olduğunu kanıtlar ve bekçi saatini baştan başlatır!
            _lastHeartbeat = DateTime.UtcNow;

            try
            {
                // Portal dışındaki sitelerin (Origin göndermeyen img/link istekleri dahil) isteklerini reddet
                if (req.Headers["Origin"] != "https://portal.example")
                {
                    // An exact string comparison: a missing header gives null, and an origin with
                    // a different port or a trailing slash is not equal, so both get 403 with an
                    // empty body.
                    res.StatusCode = 403;
                }
                else if (path == "/ping")
                {
                    // Oturumu aktif tutar, heartbeat günceller ve bekçi sayacını baştan başlatır
                    Dictionary<string, object> ok = new Dictionary<string, object>() { { "ok", true } };
                    // The heartbeat was already refreshed above, so this route only confirms that
                    // the bridge is alive.
                    byte[] buf = Encoding.UTF8.GetBytes(ser.Serialize(ok));
                    res.OutputStream.Write(buf, 0, buf.Length);
                }
                else if (path == "/info")
                {
                    bool hasWord = false;
                    bool hasExcel = false;
                    try
                    {
                        // GetTypeFromProgID only looks up the COM registration and returns null
                        // when it is absent; Word is not started here.
                        hasWord = Type.GetTypeFromProgID("Word.Application") != null;
                    }
                    catch { }
                    try
                    {
                        hasExcel = Type.GetTypeFromProgID("Excel.Application") != null;
                    }
                    catch { }

                    // desktop and version are constants; archive_dir reports the current path,
                    // which may have been changed through /change_folder.
                    Dictionary<string, object> data = new Dictionary<string, object>() {
                        { "ok", true },
                        { "desktop", true },
                        { "archive_dir", _archivePath },
                        { "has_word", hasWord },
                        { "has_excel", hasExcel },
                        { "version", "1.4.0" }
                    };
                    string json = ser.Serialize(data);
                    byte[] buf = Encoding.UTF8.GetBytes(json);
                    res.OutputStream.Write(buf, 0, buf.Length);
                }
                else if (path == "/save" && req.HttpMethod == "POST")
                {
                    // Only /save checks for POST; a GET to /save falls through to 404. The body is
                    // decoded with the encoding the client declared.
                    using (StreamReader reader = new StreamReader(req.InputStream, req.ContentEncoding))
                    {
                        string body = reader.ReadToEnd();
                        // Malformed JSON or a non-object body throws here and becomes a 500
                        // through the catch below.
                        Dictionary<string, object> data = ser.Deserialize<Dictionary<string, object>>(body);

                        // Path.Combine returns folder_name alone when it is rooted, and any ".."
                        // parts are resolved by IsInsideFolder. Example: "..\x" resolves outside
                        // the archive and is rejected, while "A\B" passes and CreateDirectory then
                        // makes both levels.
                        string folderName = data.ContainsKey("folder_name") ? data["folder_name"].ToString() : "MUSTERI_BELGELERI";
                        string targetDir = Path.Combine(_archivePath, folderName);
                        if (!IsInsideFolder(_archivePath, targetDir))
                        {
                            // Thrown before anything is written, so the client gets a 500 carrying
                            // this message.
                            throw new UnauthorizedAccessException("Klasor arsiv disinda: " + folderName);
                        }
                        Directory.CreateDirectory(targetDir);

                        int count = 0;
                        // files must be a JSON array, which the serializer turns into an
                        // ArrayList; any other shape saves nothing and count stays 0.
                        if (data.ContainsKey("files") && data["files"] is ArrayList)
                        {
                            ArrayList files = (ArrayList)data["files"];
                            foreach (object obj in files)
                            {
                                if (!(obj is Dictionary<string, object>))
                                    continue;
                                Dictionary<string, object> f = (Dictionary<string, object>)obj;

                                // name falls back to dosya_adi and b64 falls back to b64_data.
                                // Entries without both are skipped silently and not counted.
                                string name = f.ContainsKey("name") ? f["name"].ToString() : (f.ContainsKey("dosya_adi") ? f["dosya_adi"].ToString() : "");
                                string b64 = f.ContainsKey("b64") ? f["b64"].ToString() : (f.ContainsKey("b64_data") ? f["b64_data"].ToString() : "");

                                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(b64))
                                {
                                    // Names that resolve outside the target folder, such as
                                    // "..\a.txt" or an absolute path, are skipped for this entry
                                    // only, without an error.
                                    if (!IsInsideFolder(targetDir, Path.Combine(targetDir, name)))
                                        continue;
                                    // Invalid base64 throws. Any exception from decoding,
                                    // converting or writing aborts the remaining files with a 500,
                                    // and files already written stay on disk.
                                    byte[] bytes = Convert.FromBase64String(b64);
                                    string ext = Path.GetExtension(name).ToLowerInvariant();

                                    // The extension is lowercased, so "Report.DOCX" becomes
                                    // "Report.pdf". When conversion succeeds only the PDF is kept,
                                    // not the original document.
                                    if (ext == ".docx")
                                    {
                                        string baseName = Path.GetFileNameWithoutExtension(name);
                                        string pdfName = baseName + ".pdf";
                                        string pdfPath = Path.Combine(targetDir, pdfName);

                                        // The random name keeps concurrent saves from colliding,
                                        // and the converter reads from this temp file rather than
                                        // from the archive.
                                        string tempDocx = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".docx");
                                        File.WriteAllBytes(tempDocx, bytes);

                                        bool ok = ConvertDocxToPdf(tempDocx, pdfPath);
                                        // The temp file is deleted whether or not conversion
                                        // succeeded; a failed delete is ignored.
                                        try { File.Delete(tempDocx); } catch { }

                                        if (!ok)
                                        {
                                            string fullPath = Path.Combine(targetDir, name);
                                            // When conversion fails, the original bytes are kept
                                            // under the original name so the file is still saved.
                                            File.WriteAllBytes(fullPath, bytes);
                                        }
                                    }
                                    else if (ext == ".xlsx")
                                    {
                                        string baseName = Path.GetFileNameWithoutExtension(name);
                                        string pdfName = baseName + ".pdf";
                                        string pdfPath = Path.Combine(targetDir, pdfName);

                                        string tempXlsx = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
                                        File.WriteAllBytes(tempXlsx, bytes);

                                        bool ok = ConvertXlsxToPdf(tempXlsx, pdfPath);
                                        try { File.Delete(tempXlsx); } catch { }

                                        if (!ok)
                                        {
                                            string fullPath = Path.Combine(targetDir, name);
                                            File.WriteAllBytes(fullPath, bytes);
                                        }
                                    }
                                    else
                                    {
                                        string fullPath = Path.Combine(targetDir, name);
                                        File.WriteAllBytes(fullPath, bytes);
                                    }
                                    // Counts each entry written, whether as a PDF or as the
                                    // original file after a failed conversion.
                                    count++;
                                }
                            }
                        }
                        // saved_dir is the combined target path as built, not normalized by
                        // GetFullPath.
                        Dictionary<string, object> outData = new Dictionary<string, object>() { { "ok", true }, { "saved_dir", targetDir }, { "count", count } };
                        byte[] buf = Encoding.UTF8.GetBytes(ser.Serialize(outData));
                        res.OutputStream.Write(buf, 0, buf.Length);
                    }
                }
                else if (path == "/open")
                {
                    // Unlike /save, a body that won't parse is ignored here and the archive root
                    // is opened.
                    using (StreamReader reader = new StreamReader(req.InputStream, req.ContentEncoding))
                    {
                        string body = reader.ReadToEnd();
                        string subFolderStr = "";
                        try
                        {
                            Dictionary<string, object> data = ser.Deserialize<Dictionary<string, object>>(body);
                            if (data != null && data.ContainsKey("sub_folder"))
                            {
                                subFolderStr = data["sub_folder"].ToString();
                            }
                        }
                        catch { }

                        string targetPath = _archivePath;
                        if (!string.IsNullOrEmpty(subFolderStr))
                        {
                            string subPath = Path.Combine(_archivePath, subFolderStr);
                            // A subfolder outside the archive or one that doesn't exist falls back
                            // silently to the archive root instead of giving an error.
                            if (IsInsideFolder(_archivePath, subPath) && Directory.Exists(subPath))
                            {
                                targetPath = subPath;
                            }
                        }

                        if (Directory.Exists(targetPath) || File.Exists(targetPath))
                        {
                            // Explorer is started with the path as its argument; the response
                            // doesn't wait for the window to appear.
                            Process.Start("explorer.exe", targetPath);
                            byte[] buf = Encoding.UTF8.GetBytes("{\"ok\":true}");
                            res.OutputStream.Write(buf, 0, buf.Length);
                        }
                        else
                        {
                            res.StatusCode = 404;
                            byte[] buf = Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"Klasor bulunamadi\"}");
                            res.OutputStream.Write(buf, 0, buf.Length);
                        }
                    }
                }
                else if (path == "/change_folder")
                {
                    string selected = "";
                    // FolderBrowserDialog needs an STA thread, and pool threads are MTA, so the
                    // dialog runs on its own STA thread. Join blocks this request until the user
                    // closes the dialog, and `selected` is captured by the closure.
                    Thread staThread = new Thread(() =>
                    {
                        using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                        {
                            dlg.Description = "Müşteri Resmi Evraklarının Kaydedileceği Arşiv Klasörünü Seçiniz";
                            dlg.SelectedPath = _archivePath;
                            if (dlg.ShowDialog() == DialogResult.OK)
                            {
                                selected = dlg.SelectedPath;
                            }
                        }
                    });
                    staThread.SetApartmentState(ApartmentState.STA);
                    staThread.Start();
                    staThread.Join();

                    // If the user cancels, the path is unchanged, yet the response still reports
                    // ok with the current path.
                    if (!string.IsNullOrEmpty(selected))
                    {
                        // Takes effect at once for later requests. It is saved so the next start
                        // uses it; if the write fails, the new path lasts only for this run.
                        _archivePath = selected;
                        // Ayarı kaydet
                        try
                        {
                            File.WriteAllText(_cfgFile, _archivePath, Encoding.UTF8);
                        }
                        catch { }
                    }

                    Dictionary<string, object> outData = new Dictionary<string, object>() { { "ok", true }, { "archive_dir", _archivePath } };
                    byte[] buf = Encoding.UTF8.GetBytes(ser.Serialize(outData));
                    res.OutputStream.Write(buf, 0, buf.Length);
                }
                else
                {
                    res.StatusCode = 404;
                }
            }
            catch (Exception ex)
            {
                res.StatusCode = 500;
                Dictionary<string, object> err = new Dictionary<string, object>() { { "ok", false }, { "error", ex.Message } };
                byte[] buf = Encoding.UTF8.GetBytes(ser.Serialize(err));
                res.OutputStream.Write(buf, 0, buf.Length);
            }
            finally
            {
                // Closing sends the response. Errors such as a client that has already
                // disconnected are ignored.
                try { res.Close(); } catch { }
            }
        }

        /// <summary>
        /// Both paths go through GetFullPath, which resolves "." and ".." against the current
        /// directory, and have trailing separators removed. Equal paths count as inside; otherwise
        /// the candidate must start with root plus a separator, so C:\Arch does not contain
        /// C:\Archive2. The match ignores case. Example: base C:\A with candidate C:\A\..\B becomes
        /// C:\B and returns false.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string candidate)
        {
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads the profile's Preferences JSON, or starts from an empty object if the file is
        /// missing or won't parse. It makes sure profile.content_settings.exceptions exists as
        /// nested objects, replacing values of another type, and grants setting 1 to the portal and
        /// bridge origins under five permission keys. It then writes the file back. Any failure is
        /// swallowed so startup goes on. A file that won't parse is replaced by one holding only
        /// these keys.
        /// </summary>
        private static void EnsureEdgePreferences(string defaultDir)
        {
            try
            {
                string prefsFile = Path.Combine(defaultDir, "Preferences");
                string prefsText = "";
                Dictionary<string, object> root = null;
                JavaScriptSerializer ser = new JavaScriptSerializer();
                ser.MaxJsonLength = int.MaxValue;

                if (File.Exists(prefsFile))
                {
                    try
                    {
                        prefsText = File.ReadAllText(prefsFile, Encoding.UTF8);
                        root = ser.Deserialize<Dictionary<string, object>>(prefsText);
                    }
                    catch { }
                }

                if (root == null)
                {
                    root = new Dictionary<string, object>();
                }

                if (!root.ContainsKey("profile") || !(root["profile"] is Dictionary<string, object>))
                {
                    root["profile"] = new Dictionary<string, object>();
                }
                Dictionary<string, object> profile = (Dictionary<string, object>)root["profile"];

                if (!profile.ContainsKey("content_settings") || !(profile["content_settings"] is Dictionary<string, object>))
                {
                    profile["content_settings"] = new Dictionary<string, object>();
                }
                Dictionary<string, object> contentSettings = (Dictionary<string, object>)profile["content_settings"];

                if (!contentSettings.ContainsKey("exceptions") || !(contentSettings["exceptions"] is Dictionary<string, object>))
                {
                    contentSettings["exceptions"] = new Dictionary<string, object>();
                }
                Dictionary<string, object> exceptions = (Dictionary<string, object>)contentSettings["exceptions"];

                // Each key is a content-setting category. Entries already stored for other origins
                // under these keys are kept; only the three patterns below are set.
                string[] keys = new string[] { "loopback_network", "local_network", "local_network_access", "file_system_write_guard", "automatic_downloads" };
                // One dictionary instance is shared by every entry; the serializer writes a
                // separate copy of it at each place.
                Dictionary<string, object> allowValue = new Dictionary<string, object>() { { "setting", 1 } };

                foreach (string key in keys)
                {
                    Dictionary<string, object> setting = null;
                    if (exceptions.ContainsKey(key) && exceptions[key] is Dictionary<string, object>)
                    {
                        setting = (Dictionary<string, object>)exceptions[key];
                    }
                    else
                    {
                        setting = new Dictionary<string, object>();
                        exceptions[key] = setting;
                    }
                    // Each key is a "primary,secondary" origin pattern with a wildcard secondary.
                    // The portal is listed both with and without its explicit port 443.
                    setting["https://portal.example,*"] = allowValue;
                    setting["https://portal.example:443,*"] = allowValue;
                    setting["http://127.0.0.1:49152,*"] = allowValue;
                }

                // permission_autoblocking_data temizle (eski engellemeleri sıfırla)
                if (profile.ContainsKey("permission_autoblocking_data") && profile["permission_autoblocking_data"] is Dictionary<string, object>)
                {
                    // Only these two entries are removed; any other autoblocking data stays.
                    Dictionary<string, object> autoBlocking = (Dictionary<string, object>)profile["permission_autoblocking_data"];
                    if (autoBlocking.ContainsKey("LoopbackNetwork"))
                    {
                        autoBlocking.Remove("LoopbackNetwork");
                    }
                    if (autoBlocking.ContainsKey("LocalNetworkAccess"))
                    {
                        autoBlocking.Remove("LocalNetworkAccess");
                    }
                }

                string updated = ser.Serialize(root);
                // The file is rewritten even when nothing changed, and the original formatting and
                // key order are not kept.
                File.WriteAllText(prefsFile, updated, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Drives Word through late-bound COM: it starts a new instance, hides it, turns off
        /// alerts, opens the file read-only, saves it as PDF, closes without saving and quits. Each
        /// call starts its own Word process, so concurrent saves start several. Any exception
        /// closes and quits what was opened and returns false, and the caller then keeps the
        /// original file.
        /// </summary>
        private static bool ConvertDocxToPdf(string docxPath, string pdfPath)
        {
            object wordApp = null;
            object doc = null;
            try
            {
                Type wordType = Type.GetTypeFromProgID("Word.Application");
                if (wordType == null) return false;
                wordApp = Activator.CreateInstance(wordType);

                // wordApp.Visible = false;
                wordType.InvokeMember("Visible", System.Reflection.BindingFlags.SetProperty, null, wordApp, new object[] { false });
                // wordApp.DisplayAlerts = 0; (wdAlertsNone)
                wordType.InvokeMember("DisplayAlerts", System.Reflection.BindingFlags.SetProperty, null, wordApp, new object[] { 0 });

                // wordApp.Documents
                object documents = wordType.InvokeMember("Documents", System.Reflection.BindingFlags.GetProperty, null, wordApp, null);
                
                // doc = wordApp.Documents.Open(docxPath, ReadOnly = true)
                doc = documents.GetType().InvokeMember("Open", System.Reflection.BindingFlags.InvokeMethod, null, documents, new object[] { docxPath, true });

                // doc.SaveAs(pdfPath, 17); (wdFormatPDF)
                doc.GetType().InvokeMember("SaveAs", System.Reflection.BindingFlags.InvokeMethod, null, doc, new object[] { pdfPath, 17 });

                // doc.Close(false)
                doc.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, doc, new object[] { false });
                // Cleared so the catch block won't try to close an already closed document.
                doc = null;

                // wordApp.Quit()
                wordType.InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, wordApp, null);
                wordApp = null;

                // A SaveAs that returns without error is not taken as success; the PDF must exist
                // and be non-empty.
                return File.Exists(pdfPath) && new FileInfo(pdfPath).Length > 0;
            }
            catch
            {
                // Each cleanup step has its own try, so a failed Close still lets Quit run and the
                // Word process isn't left behind.
                try { if (doc != null) doc.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, doc, new object[] { false }); } catch { }
                try { if (wordApp != null) wordApp.GetType().InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, wordApp, null); } catch { }
                return false;
            }
        }

        /// <summary>
        /// The same late-bound COM sequence as the Word converter, using Excel's Workbooks.Open and
        /// ExportAsFixedFormat. It returns true only when a non-empty PDF exists, and on any
        /// exception it closes the workbook, quits Excel and returns false.
        /// </summary>
        private static bool ConvertXlsxToPdf(string xlsxPath, string pdfPath)
        {
            object excelApp = null;
            object workbook = null;
            try
            {
                Type excelType = Type.GetTypeFromProgID("Excel.Application");
                if (excelType == null) return false;
                excelApp = Activator.CreateInstance(excelType);

                // excelApp.Visible = false;
                excelType.InvokeMember("Visible", System.Reflection.BindingFlags.SetProperty, null, excelApp, new object[] { false });
                // excelApp.DisplayAlerts = false;
                excelType.InvokeMember("DisplayAlerts", System.Reflection.BindingFlags.SetProperty, null, excelApp, new object[] { false });

                // excelApp.Workbooks
                object workbooks = excelType.InvokeMember("Workbooks", System.Reflection.BindingFlags.GetProperty, null, excelApp, null);

                // workbook = excelApp.Workbooks.Open(xlsxPath, ReadOnly = true)
                workbook = workbooks.GetType().InvokeMember("Open", System.Reflection.BindingFlags.InvokeMethod, null, workbooks, new object[] { xlsxPath, true });

                // workbook.ExportAsFixedFormat(0, pdfPath); (xlTypePDF = 0)
                workbook.GetType().InvokeMember("ExportAsFixedFormat", System.Reflection.BindingFlags.InvokeMethod, null, workbook, new object[] { 0, pdfPath });

                // workbook.Close(false)
                workbook.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, workbook, new object[] { false });
                // Cleared so the catch block won't close the workbook a second time.
                workbook = null;

                // excelApp.Quit()
                excelType.InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, excelApp, null);
                excelApp = null;

                return File.Exists(pdfPath) && new FileInfo(pdfPath).Length > 0;
            }
            catch
            {
                // Each cleanup step has its own try, so a failed Close still lets Quit run.
                try { if (workbook != null) workbook.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, workbook, new object[] { false }); } catch { }
                try { if (excelApp != null) excelApp.GetType().InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, excelApp, null); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Checks fixed paths in order (Edge x86, Edge x64, per-user Edge, Chrome x64, Chrome x86),
        /// so an installed Edge is always preferred over Chrome. It then tries the App Paths
        /// registry entry for msedge, and finally returns a bare executable name for Process.Start
        /// to resolve.
        /// </summary>
        private static string FindBrowser()
        {
            string[] possible = new string[]
            {
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\Application\msedge.exe"),
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe"
            };

            foreach (string p in possible)
            {
                if (File.Exists(p))
                    return p;
            }

            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe"))
                {
                    if (key != null)
                    {
                        // An empty name reads the key's default value, which holds the registered
                        // executable path; it is used only if that file exists.
                        object val = key.GetValue("");
                        if (val != null && File.Exists(val.ToString()))
                            return val.ToString();
                    }
                }
            }
            catch { }

            return "msedge.exe";
        }
    }
}
