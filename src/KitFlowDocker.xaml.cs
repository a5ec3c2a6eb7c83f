/*
 * Matches a shape object, reached through late-bound dynamic calls, to one of the given part
 * names, and posts template status messages to the WebView2 page as JSON. DetectPartName tries
 * three sources in order: the shape's name, then fixed keyword groups, then text found in the
 * shape or its child shapes through ShapeHasExactText. It returns the first hit, or an empty
 * string. The two Send methods need webView's CoreWebView2 to be initialized before they are
 * called.
 */
using System;
using System.Windows.Controls;

namespace KitFlow
{
    public partial class KitFlowDocker : UserControl
    {
        // Resolve Corel shape name to known part keyword (depan/belakang/lengan/etc.)
        private string DetectPartName(dynamic shape, System.Collections.Generic.List<string> availableParts, System.Collections.Generic.Dictionary<string,string> tokenMap)
        {
            // 1. Try shape.Name exact/contains
            string shapeName = "";
            // A missing or non-string Name throws inside the try, so shapeName stays empty and the
            // name checks below find nothing for non-empty parts.
            try { shapeName = ((string)shape.Name).Trim(); } catch { }
            foreach (var p in availableParts)
            {
                if (shapeName.Equals(p, StringComparison.OrdinalIgnoreCase)) return p;
                // The first part in list order that appears anywhere in the name wins. For
                // example, the name "lengan kiri depan" with parts ["depan", "lengan kiri"]
                // returns "depan".
                if (shapeName.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return p;
            }
            // 2. Keyword heuristics on name
            if (shapeName.IndexOf("depan", StringComparison.OrdinalIgnoreCase) >= 0 || shapeName.IndexOf("front", StringComparison.OrdinalIgnoreCase) >= 0)
            { var d = FindMatchingPart("depan", availableParts); if (d != null) return d; }
            // Each keyword branch returns only when FindMatchingPart gives a non-null part;
            // otherwise control falls through to the next group. So a name containing both "front"
            // and "back" tries depan first.
            if (shapeName.IndexOf("belakang", StringComparison.OrdinalIgnoreCase) >= 0 || shapeName.IndexOf("back", StringComparison.OrdinalIgnoreCase) >= 0)
            { var d = FindMatchingPart("belakang", availableParts); if (d != null) return d; }
            if (shapeName.IndexOf("lengan kiri", StringComparison.OrdinalIgnoreCase) >= 0 || shapeName.IndexOf("lengan_kiri", StringComparison.OrdinalIgnoreCase) >= 0 || shapeName.IndexOf("left sleeve", StringComparison.OrdinalIgnoreCase) >= 0 || shapeName.IndexOf("left_sleeve", StringComparison.OrdinalIgnoreCase) >= 0)
            { var d = FindMatchingPart("lengan kiri", availableParts); if (d != null) return d; }
            if (shapeName.IndexOf("lengan kanan", StringComparison.OrdinalIgnoreCase) >= 0 || shapeName.IndexOf("lengan_kanan", StringComparison.OrdinalIgnoreCase) >= 0 || shapeName.IndexOf("right sleeve", StringComparison.OrdinalIgnoreCase) >= 0 || shapeName.IndexOf("right_sleeve", StringComparison.OrdinalIgnoreCase) >= 0)
            { var d = FindMatchingPart("lengan kanan", availableParts); if (d != null) return d; }
            if (shapeName.IndexOf("celana", StringComparison.OrdinalIgnoreCase) >= 0 || shapeName.IndexOf("pants", StringComparison.OrdinalIgnoreCase) >= 0 || shapeName.IndexOf("shorts", StringComparison.OrdinalIgnoreCase) >= 0)
            { var d = FindMatchingPart("celana", availableParts); if (d != null) return d; }
            if (shapeName.IndexOf("extra", StringComparison.OrdinalIgnoreCase) >= 0)
            { var d = FindMatchingPart("extra", availableParts); if (d != null) return d; }

            // 3. Token text match in shape text content
            foreach (var tok in tokenMap)
            {
                // Tokens are tried in dictionary enumeration order, and the first one whose exact
                // text is found in the shape or any of its descendants decides the result.
                if (ShapeHasExactText(shape, tok.Key))
                {
                    var key = tok.Value;
                    // Translate token key to part heuristic
                    string keyNorm = key.Equals("nama", StringComparison.OrdinalIgnoreCase) ? "depan"
                                   : key.Equals("nomor", StringComparison.OrdinalIgnoreCase) ? "belakang"
                                   : key;
                    var d = FindMatchingPart(keyNorm, availableParts);
                    // When no available part matches, the raw token value is returned, so the
                    // result is not always a member of availableParts.
                    return d ?? key;
                }
            }
            // An empty string means none of the three strategies matched.
            return "";
        }

        // Exact text match helper — also checks the text of child shapes
        private bool ShapeHasExactText(dynamic shape, string value)
        {
            try
            {
                string shapeText = "";
                // The story text is read first, and Contents.Text is used only when that comes
                // back null or empty.
                try { shapeText = (string)shape.Text.Story.Text; } catch {}
                if (string.IsNullOrEmpty(shapeText))
                {
                    try { shapeText = (string)shape.Contents.Text; } catch {}
                }
                // The whole trimmed text must equal the value, ignoring case. For example, "Nama "
                // matches "nama", but "Nama Pemain" does not.
                if (!string.IsNullOrEmpty(shapeText) && shapeText.Trim().Equals(value, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch {}
            // Also check child shapes
            try
            {
                int propCount = (int)shape.Shapes.Count;
                // The Shapes collection is indexed from 1. A shape without Shapes throws, which is
                // caught here and ends the recursion at that level.
                for (int pi = 1; pi <= propCount; pi++)
                {
                    if (ShapeHasExactText(shape.Shapes.Item(pi), value)) return true;
                }
            }
            catch {}
            return false;
        }

        private void SendTemplateGroupStatus(string size, bool success, System.Collections.Generic.List<object> matchedParts, string message)
        {
            var payload = new { type = "templateGroupStatus", size = size, success = success, matchedParts = matchedParts, message = message };
            string json = System.Text.Json.JsonSerializer.Serialize(payload);
            // The page tells these messages apart by the type field: "templateGroupStatus" here
            // and "templatePartStatus" in the method below.
            webView.CoreWebView2.PostWebMessageAsJson(json);
        }
        private void SendTemplatePartStatus(string size, string part, bool success, int count, string message)
        {
            var payload = new { type = "templatePartStatus", size = size, part = part, success = success, count = count, message = message };
            string json = System.Text.Json.JsonSerializer.Serialize(payload);
            webView.CoreWebView2.PostWebMessageAsJson(json);
        }
    }
}
