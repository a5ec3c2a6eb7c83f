using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace KitFlow
{
    public partial class KitFlowDocker : UserControl
    {
        private const int DemoRunLimit = 50;
        /// <summary>
        /// Set by ProcessSelectedCsv before parsing and cleared by ResetCsv; after a failed parse
        /// it still holds the newly chosen path while the records are null.
        /// </summary>
        private string _csvFilePath;
        /// <summary>
        /// Null until a CSV with at least one data row has been parsed, and set back to null when a
        /// parse fails or the CSV is reset.
        /// </summary>
        private List<Dictionary<string, string>> _csvRecords;
        /// <summary>
        /// Only dereferenced here through a null-conditional call, so a cancel request that arrives
        /// before any merge engine exists does nothing.
        /// </summary>
        private MergeEngine _mergeEngine;
        /// <summary>
        /// Non-null only while the undocked window is open; the Closing handler sets it back to
        /// null, and GetHostWindowHandle prefers it as the owner for dialogs.
        /// </summary>
        private Window _floatingWindow;
        /// <summary>
        /// Guards activate and deactivate against overlapping: the message handler sets it before
        /// starting the async work, and the activation task clears it in its finally block; a
        /// request that arrives meanwhile only gets PostLicenseBusy.
        /// </summary>
        private bool _licenseBusy;

        /// <summary>
        /// A static constructor runs once, before the type is first used, so the resolver is
        /// attached to the AppDomain a single time however many dockers are created.
        /// </summary>
        static KitFlowDocker()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        /// <summary>
        /// The runtime calls this only after its normal probing fails; it looks for a file named
        /// after the requested assembly beside this assembly.
        /// </summary>
        private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string folder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
                string name = new System.Reflection.AssemblyName(args.Name).Name ?? "";
                string path = Path.Combine(folder, name + ".dll");
                if (File.Exists(path))
                {
                    return System.Reflection.Assembly.LoadFrom(path);
                }
            }
            catch { }
            // Returning null, including after any exception swallowed above, tells the runtime
            // this handler could not supply the assembly.
            return null;
        }
        /// <summary>
        /// Outer keys ignore case, so sizes "m" and "M" share one entry. The map is emptied
        /// whenever a new CSV loads successfully and on reset.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, MergeTemplatePart>> _customTemplates = new Dictionary<string, Dictionary<string, MergeTemplatePart>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One entry per size, ignoring case; unlike _customTemplates it is cleared only by
        /// ResetCsv, not when another CSV is loaded.
        /// </summary>
        private readonly Dictionary<string, MergeTemplatePart> _groupTemplates = new Dictionary<string, MergeTemplatePart>(StringComparer.OrdinalIgnoreCase);

        public KitFlowDocker()
        {
            InitializeComponent();
            // WebView2 setup is deferred to the Loaded event, where the async handler can await
            // runtime initialization.
            Loaded += KitFlowDocker_Loaded;
        }

        private void UndockButton_Click(object sender, RoutedEventArgs e)
        {
            // A second undock click only brings the existing floating window forward instead of
            // creating another one.
            if (_floatingWindow != null)
            {
                _floatingWindow.Activate();
                return;
            }

            // 1. Remove the WebView from its current parent
            DockerContentGrid.Children.Remove(webView);
            // A WPF element can have only one parent, so the WebView must leave the grid before it
            // can become the new window's Content; the placeholder fills the docked area
            // meanwhile.
            PlaceholderText.Visibility = Visibility.Visible;

            // 2. Create the floating window
            _floatingWindow = new Window
            {
                Title = "KitFlow - Floating Window",
                Width = 850,
                Height = 650,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = webView,
                Topmost = true
            };

            // 3. Handle closing of the floating window to dock it back
            _floatingWindow.Closing += (s, ev) =>
            {
                // Content is detached first because adding the WebView back to the grid while it
                // is still the window's content would give it two parents.
                _floatingWindow.Content = null;
                DockerContentGrid.Children.Add(webView);
                PlaceholderText.Visibility = Visibility.Collapsed;
                // Clearing the field lets the next undock click build a fresh window.
                _floatingWindow = null;
            };

            // 4. Show the window
            _floatingWindow.Show();
        }

        /// <summary>
        /// An async void event handler; every failure is caught inside it so that it is shown as a
        /// message box rather than escaping to the dispatcher.
        /// </summary>
        private async void KitFlowDocker_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Refresh the subscription token in the background if it's due (every 7 days).
                LicenseClient.RefreshIfNeededAsync(7);   // fire and forget

                // 1. Define the user data folder path
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // The WebView2 user data lives in a per-user folder such as
                // LocalApplicationData\KitFlow\WebView2_Cache.
                string cacheFolder = Path.Combine(localAppData, "KitFlow", "WebView2_Cache");

                // 2. Create the CoreWebView2 Environment with the custom cache folder
                var environment = await CoreWebView2Environment.CreateAsync(null, cacheFolder);

                // 3. Ensure the WebView2 is initialized with this environment
                await webView.EnsureCoreWebView2Async(environment);

                // Register the web message handler
                webView.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;

                // Load the local HTML file from the web folder
                string dllPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Falls back to the AppDomain base directory when no directory can be derived from
                // the assembly location.
                string dllDir = Path.GetDirectoryName(dllPath) ?? AppDomain.CurrentDomain.BaseDirectory;
                string htmlPath = Path.Combine(dllDir, "web", "index.html");
                
                // The page is looked for in the "web" folder beside the assembly first, then under
                // the current working directory; the error names only the second path tried.
                if (File.Exists(htmlPath))
                {
                    webView.Source = new Uri(htmlPath);
                }
                else
                {
                    // Try the current working directory
                    htmlPath = Path.Combine(Environment.CurrentDirectory, "web", "index.html");
                    if (File.Exists(htmlPath))
                    {
                        webView.Source = new Uri(htmlPath);
                    }
                    else
                    {
                        MessageBox.Show("UI file not found at:\n" + htmlPath, "KitFlow Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during setup, most often a missing WebView2 Runtime, lands here, and
                // the docker is left without a loaded page.
                MessageBox.Show("Failed to initialize WebView2:\n" + ex.Message + "\n\nMake sure the WebView2 Runtime is installed.", "KitFlow Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Each message from the page is a JSON object whose "action" string selects the handler.
        /// If the page posts a bare string, the root is not an object, TryGetProperty throws, and
        /// the catch below reports the error.
        /// </summary>
        private void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string json = e.WebMessageAsJson;
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    if (root.TryGetProperty("action", out var actionProp))
                    {
                        // A missing or null action becomes "" and, like any unknown action,
                        // matches no case and is ignored.
                        switch (actionProp.GetString() ?? "")
                        {
                            case "chooseCsv":
                                // BeginInvoke queues the modal file dialog to run after this event
                                // handler returns instead of opening it inside the WebView
                                // callback.
                                Dispatcher.BeginInvoke(new Action(() => ChooseCsv()));
                                break;

                            case "checkConnection":
                                Dispatcher.BeginInvoke(new Action(() => CheckConnection()));
                                break;

                            case "getLicense":
                                // The license and support requests are answered synchronously on
                                // the current thread.
                                SendLicenseInfo();
                                break;

                            case "supportReport":
                                SendSupportReport();
                                break;

                            case "dryRun":
                                // GetBoolean throws when the property holds anything other than
                                // true or false, which aborts the whole message through the outer
                                // catch.
                                bool dryRunVectorNum = root.TryGetProperty("useVectorNumber", out var dnb) && dnb.GetBoolean();
                                bool dryRunVectorName = root.TryGetProperty("useVectorName", out var dnm) && dnm.GetBoolean();
                                SendDryRun(dryRunVectorNum, dryRunVectorName);
                                break;

                            case "activateLicense":
                                string licenseKey = root.TryGetProperty("key", out var keyProp) ? keyProp.GetString() ?? "" : "";
                                // The check and the set both run in this handler, so a second
                                // activate or deactivate that arrives before the task finishes is
                                // rejected with a busy reply.
                                if (!_licenseBusy)
                                {
                                    _licenseBusy = true;
                                    // The task is discarded rather than awaited; the handler
                                    // returns at once, and the task's finally block resets
                                    // _licenseBusy.
                                    _ = HandleActivateLicenseAsync(licenseKey);
                                }
                                else PostLicenseBusy();
                                break;

                            case "deactivateLicense":
                                if (!_licenseBusy)
                                {
                                    _licenseBusy = true;
                                    _ = HandleDeactivateLicenseAsync();
                                }
                                else PostLicenseBusy();
                                break;

                            case "resetCsv":
                                // Dispatcher.Invoke runs the reset synchronously, so the state is
                                // already cleared when the next message is handled.
                                Dispatcher.Invoke(new Action(() => ResetCsv()));
                                break;

                            case "setTemplatePart":
                                string tSize = root.TryGetProperty("size", out var tSProp) ? tSProp.GetString() ?? "" : "";
                                string tPart = root.TryGetProperty("part", out var tPProp) ? tPProp.GetString() ?? "" : "";
                                // Both size and part must be non-empty strings, otherwise the
                                // message is silently dropped.
                                if (!string.IsNullOrEmpty(tSize) && !string.IsNullOrEmpty(tPart))
                                {
                                    Dispatcher.Invoke(new Action(() => SetTemplatePart(tSize, tPart)));
                                }
                                break;

                            case "clearTemplatePart":
                                string csSize = root.TryGetProperty("size", out var csSProp) ? csSProp.GetString() ?? "" : "";
                                string csPart = root.TryGetProperty("part", out var csPProp) ? csPProp.GetString() ?? "" : "";
                                if (!string.IsNullOrEmpty(csSize) && !string.IsNullOrEmpty(csPart))
                                {
                                    // Unlike setTemplatePart, this call is made directly rather
                                    // than through the dispatcher.
                                    ClearTemplatePart(csSize, csPart);
                                }
                                break;

                            case "setTemplateGroup":
                                string grpSize = root.TryGetProperty("size", out var grpSProp) ? grpSProp.GetString() ?? "" : "";
                                List<string> grpAvailParts = new List<string>();
                                if (root.TryGetProperty("availableParts", out var grpAvProp) && grpAvProp.ValueKind == JsonValueKind.Array)
                                {
                                    foreach (JsonElement el in grpAvProp.EnumerateArray())
                                    {
                                        string ap = el.GetString();
                                        // JSON null entries yield null and are skipped, but a
                                        // number in the array makes GetString throw, which aborts
                                        // the whole message.
                                        if (ap != null) grpAvailParts.Add(ap);
                                    }
                                }
                                var grpTokenMap = ParseTokenMap(root);
                                // Only the size is required; an empty list of available parts is
                                // passed through as is.
                                if (!string.IsNullOrEmpty(grpSize))
                                {
                                    Dispatcher.Invoke(new Action(() => SetTemplateGroup(grpSize, grpAvailParts, grpTokenMap)));
                                }
                                break;

                            case "runMerge":
                                // Each option falls back to a default when missing, and the string
                                // options also fall back when the value is JSON null; numeric and
                                // boolean options throw on a null or mistyped value.
                                string mode = root.TryGetProperty("mode", out var modeProp) ? modeProp.GetString() ?? "loose" : "loose";
                                string direction = root.TryGetProperty("direction", out var dirProp) ? dirProp.GetString() ?? "down" : "down";
                                double spacing = root.TryGetProperty("spacing", out var spProp) ? spProp.GetDouble() : 10.0;
                                string spacingUnit = root.TryGetProperty("spacingUnit", out var spuProp) ? spuProp.GetString() ?? "mm" : "mm";
                                bool useVectorNum = root.TryGetProperty("useVectorNumber", out var vnProp) && vnProp.GetBoolean();
                                bool useVectorName = root.TryGetProperty("useVectorName", out var snProp) && snProp.GetBoolean();
                                // Turbo mode, like nestingUngroup, nestingDrawFrame,
                                // nestingGroupResult and nestingFreeze, defaults to true when
                                // absent, whereas the other flags default to false.
                                bool turboMode = root.TryGetProperty("turboMode", out var tmProp) ? tmProp.GetBoolean() : true;
                                bool useNesting = root.TryGetProperty("useNesting", out var nsProp) && nsProp.GetBoolean();
                                double nestingWidth = root.TryGetProperty("nestingWidth", out var nwProp) ? nwProp.GetDouble() : 150.0;
                                double nestingLength = root.TryGetProperty("nestingLength", out var nlProp) ? nlProp.GetDouble() : 250.0;
                                double nestingGap = root.TryGetProperty("nestingGap", out var ngProp) ? ngProp.GetDouble() : 1.0;
                                // GetInt32 throws for a fractional value such as 90.5, so the
                                // rotation must arrive as a whole number.
                                int nestingRotation = root.TryGetProperty("nestingRotation", out var nrProp) ? nrProp.GetInt32() : 0;
                                string nestingEngine = root.TryGetProperty("nestingEngine", out var neProp) ? neProp.GetString() ?? "csharp" : "csharp";
                                var tokenMap = ParseTokenMap(root);
                                // Both width limits default to 0.0 when the page does not send
                                // them.
                                double maxNameWidth = root.TryGetProperty("maxNameWidth", out var mnwProp) ? mnwProp.GetDouble() : 0.0;
                                double maxNumberWidth = root.TryGetProperty("maxNumberWidth", out var mnumProp) ? mnumProp.GetDouble() : 0.0;
                                bool nestingUngroup = root.TryGetProperty("nestingUngroup", out var nuProp) ? nuProp.GetBoolean() : true;
                                bool nestingUnion = root.TryGetProperty("nestingUnion", out var nuniProp) && nuniProp.GetBoolean();
                                bool nestingDrawFrame = root.TryGetProperty("nestingDrawFrame", out var ndfProp) ? ndfProp.GetBoolean() : true;
                                bool nestingGroupResult = root.TryGetProperty("nestingGroupResult", out var ngrProp) ? ngrProp.GetBoolean() : true;
                                bool nestingNewPage = root.TryGetProperty("nestingNewPage", out var npProp) && npProp.GetBoolean();
                                bool nestingFreeze = root.TryGetProperty("nestingFreeze", out var nfProp) ? nfProp.GetBoolean() : true;
                                bool nestingFrameInfo = root.TryGetProperty("nestingFrameInfo", out var nfiProp) && nfiProp.GetBoolean();
                                // This overrides any turboMode value the page sent, including an
                                // explicit false.
                                if (nestingNewPage) turboMode = true; // required for NewPage
                                string sizeColumn = root.TryGetProperty("sizeColumn", out var scProp) ? scProp.GetString() ?? "size" : "size";
                                string autoFitMode = root.TryGetProperty("autoFitMode", out var afmProp) ? afmProp.GetString() ?? "proportional" : "proportional";
                                // The merge is started directly on the current thread with every
                                // parsed option.
                                RunMerge(mode, direction, spacing, spacingUnit, useVectorNum, useVectorName, turboMode, useNesting, nestingWidth, nestingLength, nestingGap, nestingRotation, nestingEngine, tokenMap, maxNameWidth, maxNumberWidth, nestingUngroup, nestingUnion, nestingDrawFrame, nestingGroupResult, sizeColumn, autoFitMode, nestingNewPage, nestingFreeze, nestingFrameInfo);
                                break;

                            case "cancelMerge":
                                // Cancel is only forwarded to the engine; nothing here waits for
                                // the merge to stop.
                                _mergeEngine?.Cancel();
                                break;

                            case "deleteFrames":
                                DeleteNestFrames();
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is reported twice: a blocking message box with the stack trace,
                // then an error message posted to the page.
                MessageBox.Show("Debug Error WebMessageReceived: " + ex.Message + "\n\nStackTrace: " + ex.StackTrace, "KitFlow Debug", MessageBoxButton.OK, MessageBoxImage.Error);
                SendErrorToWeb("Failed to process message: " + ex.Message);
            }
        }

        private void ChooseCsv()
        {
            try
            {
                // Owning the dialog by the host window keeps it stacked with that window rather
                // than behind another one.
                IntPtr hWnd = GetHostWindowHandle();

                var dialog = new System.Windows.Forms.OpenFileDialog
                {
                    Title = "Choose CSV data file",
                    Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                    DefaultExt = ".csv",
                    AutoUpgradeEnabled = false,
                    CheckFileExists = true
                };

                // With no handle found, the dialog opens without an owner window.
                System.Windows.Forms.DialogResult result = hWnd != IntPtr.Zero
                    ? dialog.ShowDialog(new Win32WindowWrapper(hWnd))
                    : dialog.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    // Cancelling the dialog leaves the previously loaded CSV and templates
                    // untouched.
                    ProcessSelectedCsv(dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                SendErrorToWeb("Failed to open file dialog: " + ex.Message);
            }
        }

        // Handle of the window hosting this docker.
        //  * docker floating window → its own HWND (dialog stays above ITS OWN window)
        //  * docker docked          → Corel main window (dialog stays below Corel, never steals focus)
        // Never use GetActiveWindow(): Corel's window state is unknown to us, which is
        // WHY the dialog would end up behind it.
        private IntPtr GetHostWindowHandle()
        {
            try
            {
                // While undocked, the floating window owns the dialog; otherwise Window.GetWindow
                // returns the WPF window containing this control, or null when there is none.
                Window host = _floatingWindow ?? Window.GetWindow(this);
                if (host != null)
                {
                    IntPtr handle = new System.Windows.Interop.WindowInteropHelper(host).Handle;
                    // The handle is zero when the window's native window has not been created yet,
                    // so the process fallback below is tried.
                    if (handle != IntPtr.Zero) return handle;
                }
            }
            catch { }

            try
            {
                // Last resort is the process main window, which may itself be zero; the caller
                // treats zero as "no owner".
                return System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        private void ProcessSelectedCsv(string filePath)
        {
            _csvFilePath = filePath;
            string fileName = Path.GetFileName(_csvFilePath);

            try
            {
                // A header-only file yields zero records and is turned into an exception, so it
                // follows the same error path as a parse failure.
                _csvRecords = CsvParser.Parse(_csvFilePath);
                if (_csvRecords.Count == 0)
                    throw new InvalidOperationException("The CSV file contains no data rows (only a header).");

                // Per-size templates from the previous CSV are dropped only after the new file
                // parsed with at least one row.
                _customTemplates.Clear();

                // Collect the distinct sizes from the CSV records
                var availableCompanies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                
                foreach (var rec in _csvRecords)
                {
                    string sz;
                    if (rec.TryGetValue("size", out sz) && !string.IsNullOrWhiteSpace(sz))
                    {
                        availableCompanies.Add(sz.Trim());
                    }
                }
                
                if (availableCompanies.Count == 0)
                {
                    // When no row has a size value, the single default size "M" is reported so the
                    // page always receives at least one entry.
                    availableCompanies.Add("M");
                }

                var previewRecords = new List<Dictionary<string, string>>();
                // At most five rows are sent as the preview, though the full record list is sent
                // alongside it.
                int previewCount = Math.Min(_csvRecords.Count, 5);
                for (int i = 0; i < previewCount; i++)
                {
                    previewRecords.Add(_csvRecords[i]);
                }

                // The headers are read from the file in a separate call rather than taken from the
                // parsed records.
                string[] csvHeaders = CsvParser.GetHeaders(_csvFilePath);

                var data = new
                {
                    action = "csvLoaded",
                    fileName = fileName,
                    headers = csvHeaders,
                    recordsCount = _csvRecords.Count,
                    previewRecords = previewRecords,
                    allRecords = _csvRecords,
                    availableCompanies = new List<string>(availableCompanies)
                };

                string responseJson = JsonSerializer.Serialize(data);
                // System.Text.Json keeps the anonymous type's property names as written, so the
                // page receives exactly these lower-case keys.
                webView.CoreWebView2.PostWebMessageAsJson(responseJson);
            }
            catch (Exception ex)
            {
                _csvRecords = null;
                SendErrorToWeb("Failed to read CSV:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Clears both template maps, unlike ProcessSelectedCsv, which clears only the custom ones.
        /// </summary>
        private void ResetCsv()
        {
            _csvRecords = null;
            _csvFilePath = null;
            _customTemplates.Clear();
            _groupTemplates.Clear();
            try
            {
                var response = new { action = "csvReset" };
                string responseJson = JsonSerializer.Serialize(response);
                webView.CoreWebView2.PostWebMessageAsJson(responseJson);
            }
            catch { }
        }

        /// <summary>
        /// Builds a case-insensitive map from token to column name: [{"token":" NUM
        /// ","column":"Number"}] gives "NUM" → "Number". Tokens are trimmed but columns are not,
        /// entries with an empty token or column are skipped, and a repeated token keeps its last
        /// column.
        /// </summary>
        private static Dictionary<string, string> ParseTokenMap(JsonElement root)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            JsonElement tok;
            if (root.TryGetProperty("tokens", out tok) && tok.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement el in tok.EnumerateArray())
                {
                    // Each entry is guarded on its own, so a non-object element such as a plain
                    // string is skipped without losing the other tokens.
                    try
                    {
                        string name = el.TryGetProperty("token", out var tp) ? tp.GetString() ?? "" : "";
                        string col = el.TryGetProperty("column", out var cp) ? cp.GetString() ?? "" : "";
                        name = name.Trim();
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(col)) map[name] = col;
                    }
                    catch { }
                }
            }
            return map;
        }

        /// <summary>
        /// Reports connected whenever the host application object is obtained, even with no open
        /// document; the document name stays "" when there is none or it cannot be read.
        /// </summary>
        private void CheckConnection()
        {
            bool connected = false;
            string docName = "";
            try
            {
                dynamic corelApp = GetCorelApp();
                if (corelApp != null)
                {
                    connected = true;
                    try
                    {
                        dynamic doc = corelApp.ActiveDocument;
                        if (doc != null)
                        {
                            // A null Name casts to a null string and becomes "" before trimming.
                            docName = ((string)doc.Name ?? "").Trim();
                        }
                    }
                    catch { }
                }
            }
            catch { }

            try
            {
                var status = new { action = "connectionStatus", connected = connected, docName = docName };
                string responseJson = JsonSerializer.Serialize(status);
                webView.CoreWebView2.PostWebMessageAsJson(responseJson);
            }
            catch { }
        }

        // ══════════════════════════════════════════
        //  LICENSE ACTIVATION / DEACTIVATION
        // ══════════════════════════════════════════
        private async System.Threading.Tasks.Task HandleActivateLicenseAsync(string key)
        {
            // The key's shape picks the path: any "." means an offline token, a key accepted by
            // LooksLikeLicenseKey goes to the server, and anything else is tried as a perpetual
            // key. Because the dot test comes first, a dotted key never reaches the server.
            bool ok = false;
            // These defaults remain if an exception is thrown before they are assigned, so the
            // page then sees ok=false with code "perpetual_invalid".
            string code = "perpetual_invalid";
            string detail = "";
            try
            {
                key = (key ?? "").Trim();
                if (key.Contains("."))
                {
                    // Offline subscription token
                    var info = KitFlowLicense.VerifyToken(key);
                    // The && short-circuits, so a token is saved only after it verifies as Valid.
                    ok = info.Status == KitFlowLicense.TokenStatus.Valid && KitFlowLicense.SaveToken(key);
                    code = ok ? "subscription_saved" : TokenStatusCode(info.Status);
                    // The expiry is formatted as year-month-day followed by the plan in
                    // parentheses, for example "Subscription active until 2030-01-31 (Pro)".
                    detail = ok ? string.Format("Subscription active until {0:yyyy-MM-dd} ({1})", info.ExpUtc, info.Plan) : "";
                }
                else if (LooksLikeLicenseKey(key))
                {
                    // Online license key → activate subscription on the server
                    var r = await LicenseClient.ActivateAsync(key);
                    ok = r.Ok;
                    if (ok)
                    {
                        code = "subscription_saved";
                        // Without a returned token the success text carries no expiry date.
                        detail = r.Token != null ? string.Format("Subscription active until {0:yyyy-MM-dd} ({1})", r.Token.ExpUtc, r.Plan) : "License activated.";
                    }
                    else
                    {
                        // An offline outcome is reported with the fixed code "offline"; any other
                        // failure passes the server's code through.
                        code = (r.Outcome == LicenseClient.Outcome.Offline) ? "offline" : r.Code;
                        detail = r.Message;
                    }
                }
                else
                {
                    // Legacy perpetual key
                    ok = KitFlowLicense.Activate(key);
                    code = ok ? "perpetual_activated" : "perpetual_invalid";
                    detail = ok ? "Perpetual license activated." : "";
                }
            }
            catch { }

            try
            {
                // InvokeAsync moves the reply onto the UI thread, where the WebView must be used,
                // wherever the await above resumed.
                await Dispatcher.InvokeAsync(new Action(() =>
                {
                    try
                    {
                        // licensed is read fresh after the attempt, so it shows the resulting
                        // state even when ok is false.
                        var resp = new { action = "licenseResult", ok = ok, licensed = KitFlowLicense.IsLicensedFull(), code = code, detail = detail };
                        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(resp));
                    }
                    catch { }
                    // Follows the result with a full license update, outside the inner try, so it
                    // runs even if posting the result failed.
                    SendLicenseInfo();
                }));
            }
            catch { }
            finally { _licenseBusy = false; }
        }
    }
}
