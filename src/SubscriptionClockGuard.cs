using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Timers;
using System.IO;
using Microsoft.Win32;
using System.Globalization;
using KitFlow.TrueContour;

namespace KitFlow
{
    // =========================================================================
    // SUBSCRIPTION CLOCK GUARD (anti-rollback)
    // -------------------------------------------------------------------------
    // A subscription's expiry can be defeated by setting the system clock
    // backwards and restarting.
    //
    // This guard keeps a high-water mark of "the latest time this machine has EVER
    // observed" in THREE independent stores:
    //   1. HKCU registry
    //   2. %LocalAppData%    - hidden file
    //   3. %AppData%\Roaming - hidden file
    //
    // Each record carries an HMAC-SHA256 and this machine's hardware id, so a
    // hand-edited or copied record does not validate. The highest valid timestamp
    // across all stores wins. If it lies more than a tolerance in the FUTURE, the
    // clock has been rolled back and the caller must DENY.
    // =========================================================================
    internal static class SubscriptionClockGuard
    {
        private const string RegSubKey = @"Software\KitFlow";
        private const string RegValue = "sub_seen";
        private static readonly byte[] Secret =
            Encoding.UTF8.GetBytes("<SUBSCRIPTION_CLOCK_HMAC_SECRET>");

        // Tolerates a few minutes of ordinary NTP drift / time-zone jitter while
        // still flagging any realistic rollback (which means setting the clock back
        // by *days*). One day is a deliberately wide margin.
        private const long RollbackToleranceSeconds = 24L * 60 * 60;

        /// <summary>
        /// Both file stores use the same file name under different base folders, so they hold
        /// identical tokens.
        /// </summary>
        private static IEnumerable<string> FileStores()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roam = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            yield return Path.Combine(local, "KitFlow", "subclock.dat");
            yield return Path.Combine(roam, "KitFlow", "subclock.dat");
        }

        private static string Hmac(string body)
        {
            using (var h = new HMACSHA256(Secret))
                return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(body)));
        }

        /// <summary>
        /// Token layout before the outer Base64 is "seconds|hardwareId|hmac". The HMAC covers only
        /// the first two fields joined by '|'.
        /// </summary>
        private static string Token(long unixSeconds)
        {
            string body = unixSeconds.ToString(CultureInfo.InvariantCulture) + "|" + KitFlowLicense.GetHardwareId();
            string raw = body + "|" + Hmac(body);
            // The outer Base64 wraps the whole record, and TryParse undoes it before splitting.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
        }

        private static bool TryParse(string token, out long unixSeconds)
        {
            unixSeconds = 0;
            try
            {
                string raw = Encoding.UTF8.GetString(Convert.FromBase64String((token ?? "").Trim()));
                var parts = raw.Split('|');
                // Any record that does not split into exactly three fields is rejected.
                if (parts.Length != 3) return false;
                string body = parts[0] + "|" + parts[1];
                // Every store is bound to THIS machine's hardware id and is verified by
                // the HMAC, so a record copied off another PC will not validate here.
                if (!string.Equals(parts[1], KitFlowLicense.GetHardwareId(), StringComparison.Ordinal)) return false;
                if (!string.Equals(parts[2], Hmac(body), StringComparison.Ordinal)) return false;
                // Only reached after both the machine id and the HMAC match, so an unverified
                // number is never returned.
                return long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out unixSeconds);
            }
            catch { return false; }
        }

        /// <summary>Highest time this machine has observed (0 if no valid store).</summary>
        private static long Read()
        {
            // Zero means no store held a valid record, and Observe treats that as a first run.
            long best = 0;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegSubKey))
                {
                    // Every store is read, and the largest valid timestamp wins. Losing or
                    // corrupting some stores does not lower the mark while one valid store
                    // remains.
                    if (key?.GetValue(RegValue) is string s && TryParse(s, out long t)) best = Math.Max(best, t);
                }
            }
            catch { }
            foreach (string path in FileStores())
            {
                try
                {
                    if (File.Exists(path) && TryParse(File.ReadAllText(path), out long t)) best = Math.Max(best, t);
                }
                catch { }
            }
            return best;
        }

        private static void Write(long unixSeconds)
        {
            // The same token goes to all three stores. A failure in one store does not stop the
            // others from being written.
            string token = Token(unixSeconds);
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegSubKey))
                    key?.SetValue(RegValue, token, RegistryValueKind.String);
            }
            catch { }
            foreach (string path in FileStores())
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path) ?? "");
                    File.WriteAllText(path, token);
                    try { File.SetAttributes(path, FileAttributes.Hidden); } catch { }
                }
                catch { }
            }
        }

        /// <summary>
        /// Observe the current wall-clock time. Returns false when a rollback is detected
        /// (the clock reads meaningfully EARLIER than a previously-recorded observation),
        /// in which case the caller must not trust the clock and must DENY.
        /// Never moves the high-water mark backwards, so a rollback cannot launder itself.
        /// </summary>
        public static bool Observe(long nowUnixSeconds)
        {
            long hw = Read();
            // Denies only when the clock is more than a full day behind the mark. For example,
            // with a mark of 1,000,000, a time of 913,599 is denied, while 913,600 passes.
            if (hw > 0 && nowUnixSeconds < hw - RollbackToleranceSeconds) return false;
            // Writes the larger of the mark and now, so the stored value only ever rises or stays
            // the same.
            Write(Math.Max(hw, nowUnixSeconds));
            return true;
        }
    }
}
