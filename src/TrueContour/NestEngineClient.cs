/*
 * Runs an external nesting executable as a child process to place part outlines on a sheet,
 * exchanging the job and its placements through JSON files in a temporary folder. TryPlace locates
 * the executable and has WriteJob serialise the sheet settings and each part's loops into a
 * uniquely named job file. It then starts the process with the job and result paths as arguments,
 * forwards its progress lines to a callback and waits up to a fixed budget. After a zero exit code
 * it parses the result with ReadResult, which uses plain substring searches through ReadNumber and
 * ReadNumberArray rather than a full JSON parser. Both temporary files are deleted in a finally
 * block whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

/* C#-side client for KitFlow.NestEngine.exe. We serialise the part loops to
 * JSON in %TEMP%, launch the engine with a wall-clock timeout, read back
 * {id + target minX + target bottom, rotated} per part, then clean up.
 *
 * Exe discovery: the exe is looked for in a NestEngine/ subfolder next to
 * this assembly, then next to the assembly itself. If it's missing the client
 * returns false with failReason set. */

namespace KitFlow.TrueContour
{
    public static class NestEngineClient
    {
        // Wall-clock budget for one nest, in milliseconds.
        private const int TimeoutMs = 900000;

        /// <summary>
        /// Returns the first candidate that exists, so the NestEngine subfolder wins when both
        /// copies are present; any exception while building or probing the paths is swallowed and
        /// reported as null, the same as no file found.
        /// </summary>
        private static string FindEngineExe()
        {
            try
            {
                // When no directory comes back, the empty-string fallback makes both candidates
                // relative to the current working directory.
                string dllDir = Path.GetDirectoryName(typeof(NestEngineClient).Assembly.Location) ?? "";
                string[] candidates = new[]
                {
                    Path.Combine(dllDir, "NestEngine", "KitFlow.NestEngine.exe"),
                    Path.Combine(dllDir, "KitFlow.NestEngine.exe"),
                };
                foreach (var c in candidates) if (File.Exists(c)) return c;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Lets callers check availability up front; TryPlace repeats the same search itself on
        /// every call.
        /// </summary>
        public static string EnginePath() => FindEngineExe();

        /* Place `parts` on one sheet via the engine subprocess. Returns false
         * (and sets failReason) if the engine is missing, timed out, exited
         * non-zero, or its output couldn't be read. */
        public static bool TryPlace(
            string engine,
            IList<NestInput> parts,
            double sheetWidth, double sheetLength,
            double gap, bool allowRotate180,
            Action<double> progress,
            out NestResult result,
            out string failReason)
        {
            // Both out values are set before any return path, so every false return still leaves
            // callers an empty NestResult and a reason string.
            result = new NestResult();
            failReason = "";

            // The engine argument is not used to find the executable; it is only copied into the
            // job's engine field.
            string exe = FindEngineExe();
            if (exe == null) { failReason = "engine exe not found"; return false; }

            string tmpDir = Path.Combine(Path.GetTempPath(), "KitFlow");
            // Format "N" gives 32 hex digits with no hyphens, so concurrent calls sharing the temp
            // folder get distinct job and result file names.
            string jobId = Guid.NewGuid().ToString("N");
            string jobPath = Path.Combine(tmpDir, "nest_job_" + jobId + ".json");
            string resultPath = Path.Combine(tmpDir, "nest_result_" + jobId + ".json");

            try
            {
                Directory.CreateDirectory(tmpDir);
                WriteJob(jobPath, engine, parts, sheetWidth, sheetLength, gap, allowRotate180);

                // Diagnostic: leave the LAST job on disk so the exact same
                // nest can be replayed against the exe by hand —
                //   %LOCALAPPDATA%\KitFlow\last-nest-job.json.
                // Silent on failure; gated on an env var.
                try
                {
                    if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KITFLOW_DUMP_JOB")))
                    {
                        string dumpDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KitFlow");
                        Directory.CreateDirectory(dumpDir);
                        // Overwrite is true so each dumped job replaces the previous one.
                        File.Copy(jobPath, Path.Combine(dumpDir, "last-nest-job.json"), true);
                    }
                }
                catch { }

                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = "\"" + jobPath + "\" \"" + resultPath + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };

                // Filled from the error-event handler; it is only read after the process has
                // exited.
                var stderr = new StringBuilder();
                using (var proc = new Process { StartInfo = psi })
                {
                    proc.OutputDataReceived += (s, e) =>
                    {
                        if (e.Data == null) return;
                        // "P <n>" progress lines forwarded as 0..1.
                        string line = e.Data.Trim();
                        // "P 42" becomes 0.42, "P 150" is clamped to 1.0 and "P -5" to 0; lines
                        // whose remainder is not an integer are ignored, and exceptions from the
                        // callback are swallowed so they cannot stop output reading.
                        if (line.Length > 2 && line[0] == 'P' && line[1] == ' ')
                        {
                            int p;
                            if (int.TryParse(line.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out p))
                            {
                                try { progress?.Invoke(Math.Max(0, Math.Min(100, p)) / 100.0); } catch { }
                            }
                        }
                    };
                    proc.ErrorDataReceived += (s, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };

                    proc.Start();
                    // Asynchronous reads can only begin after Start; they keep both pipes drained
                    // so the child is not blocked writing to a full buffer.
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();

                    // On timeout the result is never read; the finally block still removes
                    // whichever files exist.
                    if (!proc.WaitForExit(TimeoutMs))
                    {
                        try { proc.Kill(); } catch { }
                        failReason = "engine timeout";
                        return false;
                    }
                    // Drain async output into captured fields before reading the result file.
                    proc.WaitForExit();
                    // A non-zero exit reports the code plus at most 400 characters of captured
                    // stderr.
                    if (proc.ExitCode != 0)
                    {
                        failReason = string.Format("engine exit {0}: {1}", proc.ExitCode, Truncate(stderr.ToString(), 400));
                        return false;
                    }
                }

                // A zero exit code without a result file still counts as failure.
                if (!File.Exists(resultPath)) { failReason = "result.json missing"; return false; }
                // Missing keys inside the result read as 0 rather than throwing, so true can come
                // with default values; file I/O errors reach the catch below.
                result = ReadResult(resultPath);
                return true;
            }
            catch (Exception ex) { failReason = ex.Message; return false; }
            finally
            {
                // Each delete has its own try so a failure on the job file does not stop the
                // result file from being removed.
                try { if (File.Exists(jobPath)) File.Delete(jobPath); } catch { }
                try { if (File.Exists(resultPath)) File.Delete(resultPath); } catch { }
            }
        }

        // ---- job JSON writer (hand-rolled) ----
        private static void WriteJob(string path, string engine, IList<NestInput> parts,
                                     double w, double l, double gap, bool rot)
        {
            var inv = CultureInfo.InvariantCulture;
            // Initial capacity is 1<<20 characters, which limits regrowth for large jobs.
            var sb = new StringBuilder(1 << 20);
            sb.Append("{\"engine\":\"").Append(engine).Append("\",");
            // The "R" round-trip format with the invariant culture gives a period decimal
            // separator and enough digits to reproduce each double exactly.
            sb.Append("\"width\":").Append(w.ToString("R", inv)).Append(',');
            sb.Append("\"length\":").Append(l.ToString("R", inv)).Append(',');
            sb.Append("\"gap\":").Append(gap.ToString("R", inv)).Append(',');
            sb.Append("\"rotate180\":").Append(rot ? "true" : "false").Append(',');
            sb.Append("\"parts\":[");
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(p.Id.ToString(inv)).Append(',');
                // A null group is written as an empty string.
                sb.Append("\"group\":\"").Append(JsonEscape(p.Group ?? "")).Append("\",");
                sb.Append("\"loops\":[");
                bool firstLoop = true;
                foreach (var loop in p.Loops)
                {
                    // Loops with fewer than three points cannot enclose area and are dropped; the
                    // firstLoop flag, not the index, decides commas, so skipped loops leave no
                    // stray separators.
                    if (loop.Count < 3) continue;
                    if (!firstLoop) sb.Append(',');
                    firstLoop = false;
                    sb.Append('[');
                    for (int k = 0; k < loop.Count; k++)
                    {
                        if (k > 0) sb.Append(',');
                        // Points are flattened as x,y,x,y inside each loop's array, so a triangle
                        // becomes six numbers.
                        sb.Append(loop[k].x.ToString("R", inv)).Append(',').Append(loop[k].y.ToString("R", inv));
                    }
                    sb.Append(']');
                }
                sb.Append("]}");
            }
            sb.Append("]}");
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        private static string JsonEscape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                if (ch == '"' || ch == '\\') { sb.Append('\\').Append(ch); }
                else if (ch < 0x20) { sb.Append("\\u").Append(((int)ch).ToString("x4")); }
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        // ---- result JSON reader: minimal extractor, just enough fields ----
        private static NestResult ReadResult(string path)
        {
            var text = File.ReadAllText(path);
            // An absent key reads as 0, so a missing sheets or unplaced count looks the same as
            // zero.
            var res = new NestResult
            {
                Sheets = (int)ReadNumber(text, "\"sheets\":"),
                Unplaced = (int)ReadNumber(text, "\"unplaced\":"),
                TotalPartArea = ReadNumber(text, "\"totalPartArea\":"),
            };
            ReadNumberArray(text, "\"usedLengthPerSheet\":", res.UsedLengthPerSheet);
            ReadNumberArray(text, "\"partAreaPerSheet\":", res.PartAreaPerSheet);

            // placements array. We scan objects sequentially for: id, placed, sheet, x, y, rot180.
            int pStart = text.IndexOf("\"placements\":", StringComparison.Ordinal);
            if (pStart >= 0)
            {
                // If no '[' follows the key, bracket is -1 and oIdx 0, so the loop below does not
                // run.
                int bracket = text.IndexOf('[', pStart);
                int oIdx = bracket + 1;
                while (oIdx > 0 && oIdx < text.Length)
                {
                    int obj = text.IndexOf('{', oIdx);
                    if (obj < 0) break;
                    int objEnd = text.IndexOf('}', obj);
                    if (objEnd < 0) break;
                    // Each object runs from a '{' to the next '}', so placement objects must be
                    // flat with no nested braces.
                    string body = text.Substring(obj, objEnd - obj + 1);
                    res.Placements.Add(new NestPlacement
                    {
                        Id = (int)ReadNumber(body, "\"id\":"),
                        Placed = body.IndexOf("\"placed\":true", StringComparison.OrdinalIgnoreCase) >= 0,
                        Sheet = (int)ReadNumber(body, "\"sheet\":"),
                        TargetMinX = ReadNumber(body, "\"x\":"),
                        TargetMinYFromBottom = ReadNumber(body, "\"y\":"),
                        Rotated180 = body.IndexOf("\"rot180\":true", StringComparison.OrdinalIgnoreCase) >= 0
                    });
                    oIdx = objEnd + 1;
                    // The scan ends once the next ']' comes before the next '{', meaning the
                    // placements array has closed, so objects later in the file are not read as
                    // placements.
                    int nextClose = text.IndexOf('{', oIdx);
                    int arrClose = text.IndexOf(']', oIdx);
                    if (arrClose >= 0 && (nextClose < 0 || arrClose < nextClose)) break;
                }
            }
            return res;
        }

        /// <summary>
        /// Only the first occurrence of key is used. The scan then runs over digits, signs, '.',
        /// 'e', 'E' and spaces and parses that span, so with key "x": and text "x": 12.5,"y" it
        /// takes " 12.5" and returns 12.5. A missing key or unparsable span gives 0.0, since
        /// TryParse leaves v at 0 on failure.
        /// </summary>
        private static double ReadNumber(string s, string key)
        {
            int i = s.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return 0.0;
            i += key.Length;
            int j = i;
            while (j < s.Length && ((char.IsDigit(s[j]) || s[j] == '-' || s[j] == '+' || s[j] == '.' || s[j] == 'e' || s[j] == 'E') || s[j] == ' ')) j++;
            double v;
            double.TryParse(s.Substring(i, j - i).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
            return v;
        }

        /// <summary>
        /// Takes the text between the first '[' after key and the following ']', splits it on
        /// commas and appends each token that parses; [1.5, 2, x] adds 1.5 and 2, and an empty
        /// array adds nothing.
        /// </summary>
        private static void ReadNumberArray(string s, string key, List<double> target)
        {
            int kIdx = s.IndexOf(key, StringComparison.Ordinal);
            if (kIdx < 0) return;
            int open = s.IndexOf('[', kIdx);
            int close = s.IndexOf(']', open + 1);
            if (open < 0 || close < 0) return;
            string body = s.Substring(open + 1, close - open - 1);
            foreach (var tok in body.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double v;
                if (double.TryParse(tok.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    target.Add(v);
            }
        }

        private static string Truncate(string s, int max)
        {
            // The ellipsis is added only when the text is cut, so a truncated result is max plus
            // one characters long.
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }
    }
}
