using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace KitFlow
{
    /// <summary>
    /// CorelDRAW COM threading diagnostics: a handler on AppDomain.FirstChanceException
    /// counts RPC_E_WRONG_THREAD and related threading COM HRESULTs, writes
    /// lines to a local log and switches no thread.
    /// </summary>
    internal static class ComDiag
    {
        // HRESULT values raised when a COM member is invoked from the wrong
        // apartment/thread, the server is busy or COM is not initialised.
        private const int RPC_E_WRONG_THREAD = unchecked((int)0x8001010E);
        /// <summary>
        /// These six codes are the only ones IsThreadingHr, Name and OnFirstChance recognise; a new
        /// code must be added to all three or it is neither counted nor named.
        /// </summary>
        private const int RPC_E_SERVERCALL_RETRYLATER = unchecked((int)0x8001010A);
        private const int RPC_E_SERVERCALL_REJECTED = unchecked((int)0x8001010B);
        private const int RPC_E_CANTCALLOUT_ININPUTSYNCCALL = unchecked((int)0x8001010D);
        private const int RPC_E_DISCONNECTED = unchecked((int)0x80010108);
        private const int CO_E_NOTINITIALIZED = unchecked((int)0x800401F0);

        /// <summary>
        /// Cached after the first call; stays null until LogPath runs, so only the first caller
        /// pays for the directory check.
        /// </summary>
        private static string _logPath;
        private static int _watching;
        private static int _wrongThread, _retryLater, _rejected,
                           _cantCallout, _disconnected, _notInit;
        /// <summary>
        /// Reset by BeginWatch; only lines numbered 1 to 10 are written, later hits still count
        /// toward the summary.
        /// </summary>
        private static int _loggedSamples; // cap the once-per-sample lines to don't flood

        private static string LogPath()
        {
            if (_logPath != null) return _logPath;
            try
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KitFlow");
                Directory.CreateDirectory(d);
                _logPath = Path.Combine(d, "com-thread-diag.log");
            }
            catch { _logPath = Path.Combine(Path.GetTempPath(), "kitflow-com-thread-diag.log"); }
            return _logPath;
        }

        private static readonly object _gate = new object();

        // Cap the log so a long-running Corel session can't bloat it. When it
        // grows past 512 KB we keep one rotated copy (".old") and start fresh.
        private const long MaxLogBytes = 512 * 1024;

        /// <summary>Time-stamped diagnostic line appended to LogPath().</summary>
        public static void Log(string msg)
        {
            try
            {
                // The lock keeps rotation and append from interleaving between threads; without it
                // two threads could both move the file and lose lines.
                lock (_gate)
                {
                    string p = LogPath();
                    try
                    {
                        var fi = new FileInfo(p);
                        if (fi.Exists && fi.Length > MaxLogBytes)
                        {
                            string old = p + ".old";
                            // The previous ".old" is deleted first because File.Move fails when
                            // the target exists.
                            try { if (File.Exists(old)) File.Delete(old); } catch { }
                            try { File.Move(p, old); } catch { }
                        }
                    }
                    catch { /* rotation is best-effort */ }
                    // Runs even when rotation failed, so a full log keeps growing rather than
                    // dropping lines.
                    File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {msg}{Environment.NewLine}");
                }
            }
            catch { }
        }

        /// <summary>
        /// Apartment state (STA/MTA) of the current managed thread.
        /// Useful as context on every log line.
        /// </summary>
        public static string ApartmentOfCurrent()
        {
            // Managed-thread-only; GetApartmentState works on this CLR and
            // tells us whether we are STA or MTA without touching OLE TLS.
            try { return System.Threading.Thread.CurrentThread.GetApartmentState().ToString(); }
            catch { return "?"; }
        }

        private static bool IsThreadingHr(int hr)
            => hr == RPC_E_WRONG_THREAD
            || hr == RPC_E_SERVERCALL_RETRYLATER
            || hr == RPC_E_SERVERCALL_REJECTED
            || hr == RPC_E_CANTCALLOUT_ININPUTSYNCCALL
            || hr == RPC_E_DISCONNECTED
            || hr == CO_E_NOTINITIALIZED;

        private static string Name(int hr)
        {
            switch (hr)
            {
                case RPC_E_WRONG_THREAD               : return "RPC_E_WRONG_THREAD";
                case RPC_E_SERVERCALL_RETRYLATER      : return "RPC_E_SERVERCALL_RETRYLATER";
                case RPC_E_SERVERCALL_REJECTED        : return "RPC_E_SERVERCALL_REJECTED";
                case RPC_E_CANTCALLOUT_ININPUTSYNCCALL: return "RPC_E_CANTCALLOUT_ININPUTSYNCCALL";
                case RPC_E_DISCONNECTED               : return "RPC_E_DISCONNECTED";
                case CO_E_NOTINITIALIZED              : return "CO_E_NOTINITIALIZED";
                // Unknown codes print as hex, e.g. -2147467259 becomes "0x80004005".
                default                               : return $"0x{hr:X8}";
            }
        }

        /// <summary>
        /// Return HRESULT name for an exception that is a threading COM error,
        /// else null for "not a threading COM error" (lets catch-sites decide
        /// what else they want to treat as actionable).
        /// </summary>
        public static string Classify(Exception ex)
        {
            var cex = ex as System.Runtime.InteropServices.COMException;
            // Only COMException is checked; a wrapped COM error inside another exception type
            // returns null.
            if (cex != null && IsThreadingHr(cex.HResult))
                return Name(cex.HResult);
            return null;
        }

        /// <summary>
        /// Install a process-wide FirstChanceException counter for the whole
        /// duration of one merge. Cheap: every throw is compared to a
        /// constant. At most 10 sample lines are logged; the summary is written by
        /// EndWatch. Thread-safe; idempotent.
        /// </summary>
        public static void BeginWatch()
        {
            // The exchange lets one caller win; a second BeginWatch during the same merge returns
            // without resetting the counters.
            if (Interlocked.Exchange(ref _watching, 1) == 1) return;
            // Counters are zeroed before the handler is attached, so no hit from this merge is
            // lost to the reset.
            _wrongThread = _retryLater = _rejected = _cantCallout =
                _disconnected = _notInit = 0;
            _loggedSamples = 0;
            try
            {
                AppDomain.CurrentDomain.FirstChanceException += OnFirstChance;
            }
            catch { }
        }

        public static void EndWatch()
        {
            // Only the call that flips the flag from 1 to 0 unsubscribes and writes the summary,
            // so repeated EndWatch calls log once.
            if (Interlocked.Exchange(ref _watching, 0) == 0) return;
            try { AppDomain.CurrentDomain.FirstChanceException -= OnFirstChance; }
            catch { }
            // Plain reads after unsubscribing; a handler already running on another thread may
            // still add a hit that is not in this total.
            int total = _wrongThread + _retryLater + _rejected + _cantCallout + _disconnected + _notInit;
            if (total > 0)
                Log($"SUMMARY com-threading: total={total} wrongThread={_wrongThread} retryLater={_retryLater} " +
                    $"rejected={_rejected} cantCallout={_cantCallout} disconnected={_disconnected} notInit={_notInit}");
            else
                Log("SUMMARY com-threading: 0 (no RPC_E_WRONG_THREAD/RETRYLATER etc. during merge)");
        }

        private static void OnFirstChance(object sender, FirstChanceExceptionEventArgs e)
        {
            // The handler runs for every throw in the process, so it must never throw itself; any
            // failure is swallowed.
            try
            {
                var cex = e.Exception as System.Runtime.InteropServices.COMException;
                if (cex == null) return;
                int hr = cex.HResult;
                switch (hr)
                {
                    case RPC_E_WRONG_THREAD   : Interlocked.Increment(ref _wrongThread); break;
                    case RPC_E_SERVERCALL_RETRYLATER:
                                                Interlocked.Increment(ref _retryLater); break;
                    case RPC_E_SERVERCALL_REJECTED:
                                                Interlocked.Increment(ref _rejected); break;
                    case RPC_E_CANTCALLOUT_ININPUTSYNCCALL:
                                                Interlocked.Increment(ref _cantCallout); break;
                    case RPC_E_DISCONNECTED   : Interlocked.Increment(ref _disconnected); break;
                    case CO_E_NOTINITIALIZED  : Interlocked.Increment(ref _notInit); break;
                    default                   :
                        // any other non-threading throw is noise here
                        return;
                }
                // Bound log volume: 10 sample lines per merge is enough to diagnose.
                if (Interlocked.Increment(ref _loggedSamples) <= 10)
                    Log($"COM threading {Name(hr)} @ {ApartmentOfCurrent()} thread: {cex.Message}");
            }
            catch { }
        }
    }
}
