/*
 * Registers the current CorelDRAW selection as the group template for one size and reports the
 * outcome through SendTemplateGroupStatus. A single selected Group has its child shapes scanned
 * for part names but is stored as one template shape. Any other selection has each object scanned
 * and kept as a template shape. The shapes' height comes from MergeEngine.CalculateTemplateHeight
 * and is stored with them in _groupTemplates under the size key.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Corel.Interop.VGCore;

namespace KitFlow
{
    public partial class KitFlowDocker : UserControl
    {
        /// <summary>
        /// Every early exit sends a failure status with a message, and _groupTemplates is written
        /// only once the whole selection has been read.
        /// </summary>
        private void SetTemplateGroup(string size, List<string> availableParts, Dictionary<string, string> tokenMap = null)
        {
            // The default map compares keys ignoring case.
            if (tokenMap == null) tokenMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            dynamic app = GetCorelApp();
            if (app == null)
            {
                SendTemplateGroupStatus(size, false, null, "CorelDRAW is not detected running.");
                return;
            }

            try
            {
                dynamic doc = app.ActiveDocument;
                if (doc == null)
                {
                    SendTemplateGroupStatus(size, false, null, "No active document in CorelDRAW.");
                    return;
                }

                dynamic sel = app.ActiveSelectionRange;
                int selectionCount = 0;
                // If Count cannot be read it stays 0, so the user gets the "select a Group"
                // message instead of an exception.
                try { selectionCount = (int)sel.Count; } catch { }

                if (selectionCount == 0)
                {
                    SendTemplateGroupStatus(size, false, null, "Please select one jersey pattern Group in CorelDRAW first.");
                    return;
                }

                var rootObjects = new List<dynamic>();
                // CorelDRAW collections are 1-based, so the loop runs from 1 through Count
                // inclusive.
                for (int i = 1; i <= selectionCount; i++)
                {
                    // Items that throw are skipped, so rootObjects can be shorter than
                    // selectionCount, or even empty.
                    try { rootObjects.Add(sel.Item(i)); } catch { }
                }

                if (rootObjects.Count == 0)
                {
                    SendTemplateGroupStatus(size, false, null, "No objects could be read from the selection.");
                    return;
                }

                dynamic page = doc.ActivePage;
                var detectedParts = new List<object>();
                int autoDetected = 0;
                List<dynamic> templateShapes;

                int firstType = 0;
                try { firstType = (int)rootObjects[0].Type; } catch { }
                // Group mode needs exactly one object whose type is a group; a single non-group
                // object or several objects take the per-object branch.
                bool isDirectGroup = rootObjects.Count == 1 && firstType == (int)cdrShapeType.cdrGroupShape;

                if (isDirectGroup)
                {
                    dynamic grp = rootObjects[0];
                    int shapeCount = 0;
                    try { shapeCount = (int)grp.Shapes.Count; } catch { }

                    if (shapeCount == 0)
                    {
                        SendTemplateGroupStatus(size, false, null, "The selected group is empty.");
                        return;
                    }

                    // Each child gets one entry; with three children where only the second has no
                    // detected name, the labels are name, "Part 2", name.
                    for (int si = 1; si <= shapeCount; si++)
                    {
                        dynamic p = grp.Shapes.Item(si);
                        string partName = DetectPartName(p, availableParts, tokenMap);
                        string label = !string.IsNullOrEmpty(partName) ? partName : "Part " + si;
                        detectedParts.Add(new { Name = label, Count = 1 });
                        if (!string.IsNullOrEmpty(partName)) autoDetected++;
                    }

                    templateShapes = new List<dynamic>();
                    // Only the group itself becomes the template shape; its children serve only to
                    // build the part labels.
                    templateShapes.Add(grp);
                }
                else
                {
                    for (int ri = 0; ri < rootObjects.Count; ri++)
                    {
                        string partName = DetectPartName(rootObjects[ri], availableParts, tokenMap);
                        // The index is shifted by one so labels start at "Part 1", as in the group
                        // branch.
                        string label = !string.IsNullOrEmpty(partName) ? partName : "Part " + (ri + 1);
                        detectedParts.Add(new { Name = label, Count = 1 });
                        if (!string.IsNullOrEmpty(partName)) autoDetected++;
                    }

                    templateShapes = rootObjects;
                }

                double height = MergeEngine.CalculateTemplateHeight(templateShapes);

                // A template already stored for the same size is replaced.
                _groupTemplates[size] = new MergeTemplatePart(size, "Group", page, templateShapes, height);

                // For example, three selected non-group objects give the mode text "3 objects".
                string mode = isDirectGroup ? "Group" : (rootObjects.Count == 1 ? "Single object" : rootObjects.Count + " objects");
                SendTemplateGroupStatus(size, true, detectedParts,
                    mode + " set for size " + size + ": " + detectedParts.Count + " parts (" + autoDetected + " auto-detected from token/placeholder).");
            }
            catch (Exception ex)
            {
                // Any exception inside the try, including COM failures, is reported as a failed
                // status carrying its message.
                SendTemplateGroupStatus(size, false, null, "Failed to process the group: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first part, in list order, whose name contains keyword ignoring case, or
        /// null if none does; an empty keyword matches the first part.
        /// </summary>
        private string FindMatchingPart(string keyword, List<string> availableParts)
        {
            foreach (var part in availableParts)
            {
                if (part.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    return part;
            }
            return null;
        }
    }
}
