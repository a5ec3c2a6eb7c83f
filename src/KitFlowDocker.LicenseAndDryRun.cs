/*
 * Partial of the docker control that answers license, support and pre-nesting requests from the
 * embedded web page by posting JSON messages to the WebView2 control. Deactivation calls the
 * license server, clears local license state only when the server was reached or no valid key is
 * stored, and then refreshes the page's license panel. The support report and the dry-run check
 * query license state, the runtime, the host drawing application through late-bound COM, the
 * nesting engine file and a local diagnostic log. Every post to the page sits inside a catch-all,
 * so a failed post is dropped without a reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace KitFlow
{
    public partial class KitFlowDocker : UserControl

    {
        /// <summary>
        /// Local state is cleared whenever the stored key is missing or fails the key format check,
        /// because the server is skipped, and also when the server answers with any outcome other
        /// than Offline. The result and the refreshed license info are posted on the UI dispatcher.
        /// </summary>
        private async Task HandleDeactivateLicenseAsync()
        {
            bool ok;
            string code;
            string detail = "";
            try
            {
                string key = KitFlowLicense.ReadLicenseKey();
                bool online = !string.IsNullOrWhiteSpace(key) && LooksLikeLicenseKey(key);

                LicenseClient.Result r = null;
                if (online)
                {
                    // A thrown exception is treated like a null result, so it falls into the
                    // offline branch below.
                    try { r = await LicenseClient.DeactivateAsync(key); }
                    catch { r = null; }
                }

                // For example, a well-formed stored key with the server unreachable gives ok=false
                // and keeps the device activated. A blank key skips this branch and is cleared as
                // deactivated.
                if (online && (r == null || r.Outcome == LicenseClient.Outcome.Offline))
                {
                    ok = false; code = "deactivate_offline";
                    detail = "This device is still activated because the license server could not be reached.";
                }
                else
                {
                    KitFlowLicense.ClearAllLocal();
                    ok = true; code = "deactivated";
                }
            }
            catch
            {
                // Any failure while reading the key or clearing local state lands here, and the
                // outcome is reported as not completed.
                ok = false; code = "deactivate_offline";
                detail = "Deactivation could not be completed. Please try again.";
            }

            // _licenseBusy is reset in the finally on every path, even when dispatching to the UI
            // thread throws.
            try
            {
                // WebView2 must be used from its UI thread, so both posts run inside the
                // dispatcher callback.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // full is read after ClearAllLocal has run, so it reflects the state after
                        // deactivation.
                        var msg = new { action = "licenseResult", ok = ok, full = KitFlowLicense.IsLicensedFull(), code = code, detail = detail };
                        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(msg));
                    }
                    catch { }
                    // Runs even if the result post above failed, so the page still gets fresh
                    // license details.
                    SendLicenseInfo();
                });
            }
            catch { }
            finally { _licenseBusy = false; }
        }

        private void PostLicenseBusy()
        {
            try { webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { action = "licenseBusy" })); }
            catch { }
        }

        private static bool LooksLikeLicenseKey(string s)
        {
            // Null is matched as an empty string and fails. "KF-AB12-cd34-EF56-gh78" matches: four
            // groups of exactly four ASCII letters or digits, in either case.
            return System.Text.RegularExpressions.Regex.IsMatch(s ?? "", @"^KF-[A-Za-z0-9]{4}-[A-Za-z0-9]{4}-[A-Za-z0-9]{4}-[A-Za-z0-9]{4}$");
        }

        /// <summary>
        /// The page's license panel is built from the stored subscription token, the perpetual
        /// activation flag and the demo run counter.
        /// </summary>
        private void SendLicenseInfo()

        {
            try
            {
                //   demo: remaining = max(0, limit - runs)
                var info = KitFlowLicense.InspectStoredToken();
                // Only a token whose status is Valid counts. Other statuses are still reported
                // through tokenStatus.
                bool subTrue = info != null && info.Status == KitFlowLicense.TokenStatus.Valid;
                bool perpTrue = KitFlowLicense.IsActivated();
                bool graceTrue = false;          //   state grace = paywall (CanRunNow=false)
                bool fullTrue = subTrue || perpTrue;
                // A valid subscription takes precedence, so kind is "subscription" even when a
                // perpetual activation also exists.
                var kind = subTrue ? "subscription" : perpTrue ? "perpetual" : "none";
                int runs = DemoUsage.Read();
                // Clamped at zero. With a limit of 5 and 7 recorded runs, remaining is 0, not -2.
                int remaining = Math.Max(0, DemoRunLimit - runs);
                var msg = new
                {
                    action = "licenseInfo",
                    hwid = KitFlowLicense.GetHardwareId(),     //   always present
                    full = fullTrue,
                    grace = graceTrue,
                    kind = kind,
                    activated = perpTrue,
                    subscription = subTrue,
                    tokenStatus = info?.Status.ToString(),
                    plan = info?.Plan,
                    exp = info?.ExpUtc.ToString("yyyy-MM-dd"),
                    daysLeft = info?.DaysLeft,
                    //   demo counter
                    demo = !fullTrue,
                    limit = DemoRunLimit,
                    runs = runs,
                    remaining = remaining
                };
                // With no stored token, tokenStatus, plan, exp and daysLeft all serialize as JSON
                // null.
                webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(msg));
            }
            catch { }
        }

        /*   [Support] bangun laporan diagnostik lengkap buat di-copy user */
        private void SendSupportReport()
        {
            string report;
            // A build failure still produces text, so the page always gets a reply containing the
            // exception message.
            try { report = BuildSupportReport(); }
            catch (Exception ex) { report = "Failed to build the support report: " + ex.Message; }
            try
            {
                // uses the `content` field (the JS key `details` is for applySettings only → silently lost)
                var msg = new { action = "supportReport", content = report };
                webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(msg));
            }
            catch { }
        }

        /*   [Support] susun isi laporan: versi KitFlow + lisensi + OS + CorelDRAW + engine + 5 baris diag terakhir. */
        private string BuildSupportReport()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== KitFlow Support Report ===");
            sb.AppendLine($"Generated : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

            //   plugin version (assembly)
            string ver = typeof(KitFlowDocker).Assembly.GetName().Version?.ToString() ?? "?";

            //   licence
            var info = KitFlowLicense.InspectStoredToken();
            // A token whose status is not Valid falls through to the activation check.
            string edition = (info != null && info.Status == KitFlowLicense.TokenStatus.Valid)
                ? $"Full (subscription {info.Plan}, exp {info.ExpUtc:yyyy-MM-dd})"
                : (KitFlowLicense.IsActivated() ? "Full (perpetual)" : "Full (not activated)");

            sb.AppendLine("KitFlow   : v" + ver + "   Edition: " + edition);

            /*   [Licensing] Hardware ID → support bisa issue lisensi/deactivate tanpa device user */
            try { sb.AppendLine("HardwareID: " + KitFlowLicense.GetHardwareId()); } catch { }

            // This line is written for any stored token, including invalid ones, so support can
            // see its status.
            if (info != null) sb.AppendLine($"Sub token : {info.Status}  plan={info.Plan}  exp={info.ExpUtc:yyyy-MM-dd}");

            //   OS + .NET + arch
            try { sb.AppendLine($"OS        : {Environment.OSVersion}  arch={RuntimeInformation.OSArchitecture} proc={RuntimeInformation.ProcessArchitecture}"); } catch { }
            try { sb.AppendLine(".NET      : " + RuntimeInformation.FrameworkDescription); } catch { }

            //   CorelDRAW (late-bind dynamic)
            string corelVer = "not detected";
            try
            {
                dynamic app = GetCorelApp();
                if (app != null)
                {
                    // A version that cannot be read or cast to string still reports that the
                    // application is running.
                    try { corelVer = "v" + (string)app.Version; }
                    catch { corelVer = "running (version unknown)"; }
                }
            }
            catch { }
            sb.AppendLine("CorelDRAW : " + corelVer);

            //   nesting engine (file presence)
            var enginePath = KitFlow.TrueContour.NestEngineClient.EnginePath();
            sb.AppendLine("NestEngine: " + (enginePath != null ? "present @ " + enginePath : "NOT found -> nesting uses the net48 in-process fallback"));
            sb.AppendLine("            (the actual net8-vs-net48 path for a run is shown at the end of that nesting report line)");

            //   last log (5 lines of the diag component)   log dir = LocalApplicationData\KitFlow
            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KitFlow");
            sb.AppendLine("Log folder: " + logDir);
            string diag = Path.Combine(logDir, "com-thread-diag.log");
            if (File.Exists(diag))
            {
                sb.AppendLine("COM diag (last 5 lines):");
                try
                {
                    var lines = File.ReadAllLines(diag);
                    int start = Math.Max(0, lines.Length - 5);
                    for (int i = start; i < lines.Length; i++) sb.AppendLine("  " + lines[i]);
                }
                catch { sb.AppendLine("  (could not read the log)"); }
            }
            else sb.AppendLine("COM diag  : none yet");

            return sb.ToString();
        }

        /*   [DryRun] sanity check pra-Nest, late-bind */
        private void SendDryRun(bool useVectorNumber, bool useVectorName)
        {
            // Each issue carries a level. "block" is used when there is no running application or
            // no active document, and "warn" for a missing engine or a missing font group.
            var issues = new List<object>();
            object app = null;
            bool hasDoc = false;
            try
            {
                app = GetCorelApp();
                if (app == null) issues.Add(new { level = "block", message = "CorelDRAW is not detected running." });
                else
                {
                    try
                    {
                        // If reading ActiveDocument throws, hasDoc stays false and the no-document
                        // block is reported.
                        hasDoc = Convert.ToBoolean(((dynamic)app).ActiveDocument != null);
                    }
                    catch { }
                    if (!hasDoc)
                        issues.Add(new { level = "block", message = "No active document in CorelDRAW." });
                }
            }
            catch { issues.Add(new { level = "block", message = "CorelDRAW is not detected running." }); }

            //   engine presence (file-level)
            if (KitFlow.TrueContour.NestEngineClient.EnginePath() == null)
                issues.Add(new { level = "warn", message = "Fast net8 nesting engine not found — nesting will use the slower net48 fallback." });

            //   font groups in the active document (late-bound dynamic + MergeEngine.HasFontGroup)
            if (hasDoc && (useVectorNumber || useVectorName))
            {
                // Font groups are checked only when a document exists and at least one vector
                // option is on. A COM failure here adds no issue.
                try
                {
                    var doc = ((dynamic)app).ActiveDocument;
                    if (useVectorNumber && !MergeEngine.HasFontGroup(doc, "font_nomor"))
                        issues.Add(new { level = "warn", message = "Vector Number is ON but the \"font_nomor\" group was not found — numbers will stay as text." });
                    if (useVectorName && !MergeEngine.HasFontGroup(doc, "font_nama"))
                        issues.Add(new { level = "warn", message = "Vector Name is ON but the \"font_nama\" group was not found — names will stay as text." });
                }
                catch { }
            }

            try
            {
                // An empty issues list is still posted, as an empty array.
                var msg = new { action = "dryRunResult", issues = issues };
                webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(msg));
            }
            catch { }
        }

        /*   [DryRun] akses COM sengaja diisolasi di helper ini. */
        private object GetCorelApp() => ComHelper.GetCorelApp();

    }
}
