/*
 * Runs a CSV-driven merge into the active CorelDRAW document and reports back to the embedded web
 * page. RunMerge first checks its preconditions in order: the trial limit, loaded CSV records, a
 * running CorelDRAW with an active document, at least one template, and a record that matches the
 * templates. Any failed check sends an error and returns before a trial use is counted. It then
 * subscribes the UI's progress and completion handlers to a fresh MergeEngine and converts the
 * measurements into document units. Finally it hands the records, templates and settings to the
 * engine on a background task.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Text.Json;

namespace KitFlow
{
    public partial class KitFlowDocker : UserControl
    {
        private async void RunMerge(string mode, string direction, double spacing, string spacingUnit, bool useVectorNumber, bool useVectorName, bool turboMode = true, bool useNesting = false, double nestingWidth = 150.0, double nestingLength = 250.0, double nestingGap = 1.0, int nestingRotation = 0, string nestingEngine = "csharp", Dictionary<string, string> tokenMap = null, double maxNameWidth = 0, double maxNumberWidth = 0, bool nestingUngroup = true, bool nestingUnion = false, bool nestingDrawFrame = true, bool nestingGroupResult = true, string sizeColumn = "size", string autoFitMode = "proportional", bool nestingNewPage = false, bool nestingFreeze = true, bool nestingFrameInfo = false)
        {
            // --- DEMO LIMIT CHECK ---
            bool licensedFull = KitFlowLicense.IsLicensedFull();
            // Unlicensed installs may run the merge only while the stored use count is below
            // DemoRunLimit. With a limit of 5, counts 0 to 4 proceed and a count of 5 stops here.
            if (!licensedFull)
            {
                int useCount = DemoUsage.Read();
                if (useCount >= DemoRunLimit)
                {
                    SendErrorToWeb($"Trial (Demo) limit reached!\n\n" +
                                   $"You have used the Merge feature {DemoRunLimit} times. Please activate a license " +
                                   $"(About menu → copy Hardware ID) or contact the developer for the full version.");
                    return;
                }
            }

            if (_csvRecords == null || _csvRecords.Count == 0) 
            {
                SendErrorToWeb("Please choose a CSV file first.");
                return;
            }

            dynamic corelApp = GetCorelApp();
            if (corelApp == null) 
            {
                SendErrorToWeb("CorelDRAW is not detected running.\n\nMake sure CorelDRAW is open and an active document is loaded.");
                return;
            }
            dynamic activeDoc = null;
            // A failure while reading ActiveDocument is treated the same as having no document.
            try { activeDoc = corelApp.ActiveDocument; } catch { }
            if (activeDoc == null)
            {
                SendErrorToWeb("No active document in CorelDRAW.\n\nOpen or create a document first, then run the merge.");
                return;
            }

            // Each run gets a new engine with its own handlers, so handlers from an earlier run
            // are not attached to it.
            _mergeEngine = new MergeEngine();
            // The engine raises its events from the worker thread, so each handler uses
            // Dispatcher.Invoke to move the WebView2 post onto the UI thread.
            _mergeEngine.ProgressChanged += (done, total, label) => {
                this.Dispatcher.Invoke(() => {
                    var payload = new { action = "progress", done, total, label };
                    webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
                });
            };
            _mergeEngine.NestingProgressChanged += (phase, percent, detail) => {
                this.Dispatcher.Invoke(() => {
                    var payload = new { action = "nestProgress", phase, percent, detail };
                    webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
                });
            };
            // startTime is captured by the Completed handler. Elapsed time is added to the message
            // only when the run succeeds.
            DateTime startTime = DateTime.Now;
            _mergeEngine.Completed += (success, message) => {
                this.Dispatcher.Invoke(() => {
                    if (success) {
                         double elapsedSec = (DateTime.Now - startTime).TotalSeconds;
                         message += $"\n\nProcessing time: {elapsedSec:F1} s.";
                    }
                    var payload = new { action = "completed", success, message };
                    webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
                });
            };
            
            // Locals pin the records, engine and app that the worker closure uses. If the fields
            // are reassigned during the run, the worker still keeps the originals.
            var records = _csvRecords; 
            var engine = _mergeEngine;
            var app = corelApp;
            Dictionary<string, Dictionary<string, MergeTemplatePart>> templates = new Dictionary<string, Dictionary<string, MergeTemplatePart>>(StringComparer.OrdinalIgnoreCase);

            // In group mode each group template is wrapped in a one-entry map under the key
            // "Group". Every other mode works on a case-insensitive copy of the custom templates.
            if (mode == "group")
            {
                foreach (var kvp in _groupTemplates)
                {
                    templates[kvp.Key] = new Dictionary<string, MergeTemplatePart>(StringComparer.OrdinalIgnoreCase) { { "Group", kvp.Value } };
                }
            }
            else
            {
                templates = new Dictionary<string, Dictionary<string, MergeTemplatePart>>(_customTemplates, StringComparer.OrdinalIgnoreCase);
            }

            if (templates.Count == 0)
            {
                SendErrorToWeb("No jersey template has been set up yet.\n\nSet up the size template (step 2) before running the merge.");
                return;
            }

            if (!HasAnyProcessableRecord(records, templates, sizeColumn))
            {
                SendErrorToWeb("No CSV records match the configured size templates.\n\nCheck the selected size column or set up a template for one of the CSV sizes.");
                return;
            }

            // Convert UI units (cm / mm) into millimeters (1.0 = 1 mm)
            double spacingMm = spacingUnit.ToLower() == "cm" ? spacing * 10.0 : spacing;
            double nestingWidthMm = nestingWidth * 10.0;
            double nestingLengthMm = nestingLength * 10.0;
            double nestingGapMm = nestingGap;
            double maxNameWidthMm = maxNameWidth * 10.0;   // cm → mm
            double maxNumberWidthMm = maxNumberWidth * 10.0; // cm → mm

            // Convert millimeters into active CorelDRAW document units
            double spacingInDocUnits = spacingMm;
            double nestingWidthInDocUnits = nestingWidthMm;
            double nestingLengthInDocUnits = nestingLengthMm;
            double nestingGapInDocUnits = nestingGapMm;
            double maxNameWidthInDocUnits = maxNameWidthMm;
            double maxNumberWidthInDocUnits = maxNumberWidthMm;

            try
            {
                dynamic doc = app.ActiveDocument;
                int toUnit = (int)doc.Unit;
                spacingInDocUnits = (double)app.ConvertUnits(spacingMm, (int)Corel.Interop.VGCore.cdrUnit.cdrMillimeter, toUnit);
                nestingWidthInDocUnits = (double)app.ConvertUnits(nestingWidthMm, (int)Corel.Interop.VGCore.cdrUnit.cdrMillimeter, toUnit);
                nestingLengthInDocUnits = (double)app.ConvertUnits(nestingLengthMm, (int)Corel.Interop.VGCore.cdrUnit.cdrMillimeter, toUnit);
                nestingGapInDocUnits = (double)app.ConvertUnits(nestingGapMm, (int)Corel.Interop.VGCore.cdrUnit.cdrMillimeter, toUnit);
                // The maximum widths are converted only when positive, so a value of 0 stays 0 in
                // any unit.
                if (maxNameWidthMm > 0) maxNameWidthInDocUnits = (double)app.ConvertUnits(maxNameWidthMm, (int)Corel.Interop.VGCore.cdrUnit.cdrMillimeter, toUnit);
                if (maxNumberWidthMm > 0) maxNumberWidthInDocUnits = (double)app.ConvertUnits(maxNumberWidthMm, (int)Corel.Interop.VGCore.cdrUnit.cdrMillimeter, toUnit);
            }
            catch
            {
                spacingInDocUnits = spacingMm;
                nestingWidthInDocUnits = nestingWidthMm;
                nestingLengthInDocUnits = nestingLengthMm;
                nestingGapInDocUnits = nestingGapMm;
                maxNameWidthInDocUnits = maxNameWidthMm;
                maxNumberWidthInDocUnits = maxNumberWidthMm;
            }

            // Ungrouping is passed on only in group mode, whatever the nestingUngroup argument
            // says.
            bool effectiveUngroup = (mode == "group" && nestingUngroup);

            // Consume one trial use only at the very beginning of engine processing
            if (!licensedFull) DemoUsage.Increment();

            // BeginWatch pairs with EndWatch in the finally block, so the watch is closed however
            // the awaited task ends.
            ComDiag.Log($"=== merge start === UI apartment={ComDiag.ApartmentOfCurrent()} · engine={nestingEngine} · nesting={useNesting} · turbo={turboMode}");
            ComDiag.BeginWatch();
            try
            {
                // The engine runs off the UI thread so the panel stays responsive. Its CorelDRAW
                // calls are made through the COM object obtained on the UI side.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    ComDiag.Log("worker apartment=" + ComDiag.ApartmentOfCurrent() + " (COM objects owned by CorelDRAW's STA → calls are marshaled to the STA)");
                    try
                    {
                        engine.Run(records, app, templates, direction, spacingInDocUnits, useVectorNumber, useVectorName, turboMode, useNesting, nestingWidthInDocUnits, nestingLengthInDocUnits, nestingGapInDocUnits, nestingRotation, nestingEngine, tokenMap, maxNameWidthInDocUnits, maxNumberWidthInDocUnits, effectiveUngroup, nestingUnion, nestingDrawFrame, nestingGroupResult, sizeColumn, autoFitMode, nestingNewPage, nestingFreeze, nestingFrameInfo);
                    }
                    catch (Exception ex)
                    {
                        // Classify may return null, and then nothing is logged. The user is still
                        // sent a failed completion message.
                        string cls = ComDiag.Classify(ex);
                        if (cls != null) ComDiag.Log($"FATAL merge abort via {cls}: {ex.Message}");
                        // Engine exceptions are caught inside the task and turned into a
                        // "completed" message with success false. Because of this, they do not
                        // reach the await.
                        this.Dispatcher.Invoke(() => {
                            var payload = new { action = "completed", success = false, message = "Error: " + ex.Message };
                            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
                        });
                    }
                });
            }
            finally
            {
                ComDiag.EndWatch();
            }
        }
    }
}
