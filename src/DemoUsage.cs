/*
 * Keeps a per-user counter in the registry and in two AppData files, each stored as a Base64 token
 * of the count, the hardware id and an HMAC-SHA256 signature over those two fields. Read takes the
 * highest count among tokens that decode, name the current machine and carry a matching signature,
 * plus an unsigned legacy text file. Write stores one fresh token in all three places, and
 * Increment chains Read and Write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace KitFlow
{
    internal static class DemoUsage
    {
        private const string RegSubKey = @"Software\KitFlow";
        private const string RegValue  = "usage";
        private static readonly byte[] Secret = Encoding.UTF8.GetBytes("DEMO_USAGE_HMAC_SECRET_PLACEHOLDER");

        private static IEnumerable<string> FileStores()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roam  = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            yield return Path.Combine(local, "KitFlow", "usage.dat");
            yield return Path.Combine(roam,  "KitFlow", "usage.dat");
        }
        private static string LegacyTxt => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KitFlow", "demo_usage.txt");

        /// <summary>
        /// Base64 HMAC-SHA256 signature of a token body.
        /// </summary>
        private static string Hmac(string body)
        {
            using (var h = new HMACSHA256(Secret)) return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(body)));
        }

        private static string Token(int count)
        {
            // The signed body is "count|hardwareId"; the signature is appended as a third '|'
            // field before the whole string is Base64-encoded.
            string body = count.ToString() + "|" + KitFlowLicense.GetHardwareId();
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(body + "|" + Hmac(body)));
        }

        private static bool TryParse(string token, out int count)
        {
            count = 0;
            try
            {
                string raw = Encoding.UTF8.GetString(Convert.FromBase64String((token ?? "").Trim()));
                string[] p = raw.Split('|');
                if (p.Length != 3) return false;
                string body = p[0] + "|" + p[1];
                // A token made on another machine fails this ordinal id check even when its
                // signature is intact.
                if (!string.Equals(p[1], KitFlowLicense.GetHardwareId(), StringComparison.Ordinal)) return false;
                if (!string.Equals(p[2], Hmac(body), StringComparison.Ordinal)) return false;
                // A negative count parses here but can never beat the starting value of zero in
                // Read.
                return int.TryParse(p[0], out count);
            }
            catch { return false; }
        }

        /// <summary>
        /// Read the highest valid counter from all trackers (registry + both
        /// AppData file paths + legacy .txt). A tracker that fails its
        /// signature check is ignored instead of resetting the count; the
        /// next Write rolls all trackers forward to a consistent state.
        /// </summary>
        public static int Read()
        {
            // With no valid tracker, the result stays 0.
            int best = 0;
            try
            {
                using (var rk = Registry.CurrentUser.OpenSubKey(RegSubKey))
                {
                    string tok = rk?.GetValue(RegValue) as string;
                    int c;
                    if (tok != null && TryParse(tok, out c)) best = Math.Max(best, c);
                }
            }
            catch { /* ignore */ }
            foreach (var store in FileStores())
            {
                try
                {
                    int c;
                    if (File.Exists(store) && TryParse(File.ReadAllText(store), out c)) best = Math.Max(best, c);
                }
                catch { /* ignore */ }
            }
            try
            {
                int c;
                // The legacy file holds a plain integer with no signature and is only ever read,
                // never written.
                if (File.Exists(LegacyTxt) && int.TryParse(File.ReadAllText(LegacyTxt).Trim(), out c)) best = Math.Max(best, c);
            }
            catch { /* ignore */ }
            return best;
        }

        public static void Write(int count)
        {
            string token = Token(count);
            try { using (var rk = Registry.CurrentUser.CreateSubKey(RegSubKey)) rk?.SetValue(RegValue, token, RegistryValueKind.String); }
            catch { /* ignore */ }
            foreach (var store in FileStores())
            {
                // Each store is written on its own, and a failure in one does not stop the others;
                // setting the hidden attribute is a separate try whose failure is also ignored.
                try { Directory.CreateDirectory(Path.GetDirectoryName(store)); File.WriteAllText(store, token); try { File.SetAttributes(store, FileAttributes.Hidden); } catch { } }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// On a profile with no trackers, Read gives 0, so the first call writes and returns 1.
        /// </summary>
        public static int Increment() { int c = Read() + 1; Write(c); return c; }
    }
}
