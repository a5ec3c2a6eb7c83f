/*
 * Records and removes template parts, taken from the current CorelDRAW selection, in a two-level
 * map from size to part name, with part names compared without regard to case. SetTemplatePart
 * first checks for the running app, an active document and a non-empty selection. It then stores
 * the selected shapes with their page and computed height, and reports every outcome through
 * SendTemplatePartStatus. ClearTemplatePart drops one part, or with "ALL" every custom and group
 * template for a size.
 */
using System;
using System.Collections.Generic;
using System.Windows.Markup;

namespace KitFlow
{
    public partial class KitFlowDocker : System.Windows.Controls.UserControl, IComponentConnector
    {
        #region Custom Templates System

        private void SetTemplatePart(string size, string part)
        {
            dynamic app = GetCorelApp();
            if (app == null)
            {
                SendTemplatePartStatus(size, part, false, 0, "CorelDRAW is not detected running.");
                return;
            }

            try
            {
                var doc = app.ActiveDocument;
                if (doc == null)
                {
                    SendTemplatePartStatus(size, part, false, 0, "No active document in CorelDRAW.");
                    return;
                }

                dynamic selection = app.ActiveSelectionRange;
                int selCount = 0;
                // If reading Count throws, selCount stays 0, so the call ends with the "select
                // first" status rather than the outer failure message.
                try { selCount = (int)selection.Count; } catch { }

                if (selCount == 0)
                {
                    SendTemplatePartStatus(size, part, false, 0, "Please select the pattern object/group in CorelDRAW first.");
                    return;
                }

                dynamic activePage = doc.ActivePage;
                var dynamicShapes = new List<dynamic>();

                // The selection range is indexed from 1 through selCount inclusive, matching these
                // loop bounds.
                for (int i = 1; i <= selCount; i++)
                {
                    dynamicShapes.Add(selection[i]);
                }

                double height = MergeEngine.CalculateTemplateHeight(dynamicShapes);
                if (!_customTemplates.ContainsKey(size))
                {
                    _customTemplates[size] = new Dictionary<string, MergeTemplatePart>(StringComparer.OrdinalIgnoreCase);
                }
                // This replaces any part already set under the same name for this size, e.g.
                // "Front" overwrites an earlier "front".
                _customTemplates[size][part] = new MergeTemplatePart(size, part, activePage, dynamicShapes, height);
                SendTemplatePartStatus(size, part, true, selCount, $"Part '{part}' for size '{size}' set successfully ({selCount} objects).");
            }
            catch (Exception ex)
            {
                SendTemplatePartStatus(size, part, false, 0, $"Failed to set part '{part}' for size '{size}': {ex.Message}");
            }
        }

        private void ClearTemplatePart(string size, string part)
        {
            // This is an exact, case-sensitive match, so "all" is treated as an ordinary part
            // name.
            if (part == "ALL")
            {
                _customTemplates.Remove(size);
                _groupTemplates.Remove(size);
                SendTemplatePartStatus(size, "ALL", true, 0, $"All template parts for size '{size}' have been removed.");
            }
            else
            {
                if (_customTemplates.TryGetValue(size, out var parts))
                {
                    parts.Remove(part);
                    // Removing the last part also drops the size entry. Success is reported even
                    // when the size or part was never set.
                    if (parts.Count == 0)
                    {
                        _customTemplates.Remove(size);
                    }
                }
                SendTemplatePartStatus(size, part, true, 0, $"Part '{part}' for size '{size}' has been removed.");
            }
        }

        #endregion
    }
}
