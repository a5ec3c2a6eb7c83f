/*
 * Helpers that report to the embedded web page and clear nesting frames from the CorelDRAW
 * document. Messages go to the page as JSON objects posted through the WebView2 core, tagged
 * "error" or "info" by a type field. Frame deletion reaches CorelDRAW through late-bound dynamic
 * calls and wraps its work in one command group. It then reports the outcome to the page as an
 * info message.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Controls;

namespace KitFlow
{
    public partial class KitFlowDocker : UserControl
    {
        // =============================================================
        // HELPERS
        // =============================================================

        /// <summary>Returns true if at least one record has a size column value (default "M") that matches an existing template.</summary>
        private static bool HasAnyProcessableRecord(
            List<Dictionary<string, string>> records,
            Dictionary<string, Dictionary<string, MergeTemplatePart>> templates,
            string sizeColumn)
        {
            foreach (var record in records)
            {
                string sizeValue = "M";
                if (record.TryGetValue(sizeColumn, out string v) && !string.IsNullOrWhiteSpace(v))
                    sizeValue = v.Trim();
                // Returns on the first record whose trimmed size is a template key; for example, a
                // blank size cell looks up "M". An empty record list gives false.
                if (templates.ContainsKey(sizeValue)) return true;
            }
            return false;
        }
        private void SendErrorToWeb(string message)
        {
            var send = new { type = "error", error = message };
            // Unlike SendInfoToWeb, a failure to post here is not caught and reaches the caller.
            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(send));
        }

        private void SendInfoToWeb(bool success, string message)
        {
            var send = new { type = "info", ok = success, message };
            // Posting failures are swallowed, so callers such as the catch in DeleteNestFrames can
            // report without raising a second exception.
            try { webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(send)); } catch { }
        }

        private void DeleteNestFrames()
        {
            dynamic corelApp = GetCorelApp();
            if (corelApp == null)
            {
                SendInfoToWeb(false, "CorelDRAW is not detected running.");
                return;
            }
            try
            {
                dynamic doc = corelApp.ActiveDocument;
                if (doc == null) { SendInfoToWeb(false, "No active document in CorelDRAW."); return; }

                int deleted = 0;
                // Grouping the deletions lets them be undone as one step; a failure to open or
                // close the group is ignored, so deletion still proceeds.
                try { doc.BeginCommandGroup("Delete KitFlow Nesting Frames"); } catch { }
                try
                {
                    dynamic pages = doc.Pages;
                    int pageCount = (int)pages.Count;
                    // CorelDRAW collections here are indexed from 1, so the loops run from 1
                    // through Count inclusive.
                    for (int p = 1; p <= pageCount; p++)
                    {
                        dynamic shapes = pages.Item(p).Shapes;
                        int cnt = (int)shapes.Count;
                        // Matches are collected first and deleted after the scan, so no shape is
                        // removed while the collection is still being indexed.
                        var toDelete = new List<object>();
                        for (int i = 1; i <= cnt; i++)
                        {
                            dynamic shape = shapes.Item(i);
                            string name = "";
                            // A shape whose name cannot be read keeps an empty name and is left in
                            // place.
                            try { name = (string)shape.Name; } catch { }
                            if (name == NestingEngine.FrameName || name == NestingEngine.FrameInfoName)
                                toDelete.Add(shape);
                        }
                        foreach (var s in toDelete)
                        {
                            // Only successful deletes are counted; a shape that fails to delete is
                            // skipped silently.
                            try { ((dynamic)s).Delete(); deleted++; } catch { }
                        }
                    }
                }
                finally { try { doc.EndCommandGroup(); } catch { } }

                try { corelApp.ActiveWindow.Refresh(); } catch { }
                // A zero count, including when every delete failed, is reported as no frames
                // found.
                if (deleted > 0)
                    SendInfoToWeb(true, $"🗑\uFE0F {deleted} nesting frames deleted.");
                else
                    SendInfoToWeb(false, "No nesting frames found.");
            }
            catch (Exception ex)
            {
                SendInfoToWeb(false, "Failed to delete frames: " + ex.Message);
            }
        }



        private static string TokenStatusCode(KitFlowLicense.TokenStatus status)
        {
            switch (status)
            {
                case KitFlowLicense.TokenStatus.Expired:        return "token_expired";
                case KitFlowLicense.TokenStatus.NotYetValid:    return "token_not_yet_valid";
                case KitFlowLicense.TokenStatus.HwidMismatch:   return "token_hwid_mismatch";
                case KitFlowLicense.TokenStatus.BadSignature:   return "token_bad_signature";
                // Any status not listed above falls through to "token_malformed".
                default:                                        return "token_malformed";
            }
        }

        /// <summary>
        /// Lets a raw native window handle be passed where Windows Forms expects an owner window.
        /// </summary>
        private sealed class Win32WindowWrapper : System.Windows.Forms.IWin32Window
        {
            public Win32WindowWrapper(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; }
        }
    }
}
