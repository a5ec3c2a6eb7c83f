/*
 * Decides whether this Windows install may run fully, from either a permanent license or a
 * time-limited subscription token, both checked with RSA SHA-256 PKCS#1 signatures and tied to a
 * hardware ID. The hardware ID is a short hash of the registry MachineGuid and the first
 * processor's ProcessorId; it is computed once and cached. A license file is a signature over that
 * ID, while a token is a signed JSON payload naming the ID, a plan and a validity window. Files
 * for the license, the token and a per-user encrypted license key sit in one folder under local
 * application data, and the Clear methods remove them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace KitFlow
{
    public static class KitFlowLicense
    {
        /// <summary>
        /// Seconds of tolerance on both ends of a token's window: a token counts as started 60 s
        /// before its nbf and stays valid until 60 s after its exp.
        /// </summary>
        private const int TokenClockSkewSeconds = 60;

        /// <summary>
        /// Verifies permanent license files, a separate key from the one used for subscription
        /// tokens.
        /// </summary>
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>pQYhGVDdkNwbkSEeswvZOuVTENnkHeQkHcUCcnAi4E3fOjWiVmdJKj+eq9m484kyL1k7x4JqmaEEPK24jok++qUX1AJHZpD5a0QAOVY65Sko/FvWCdlKetIPjl8udZDu2gOU9lpGMyKELlAsKwMWdugpQ3f9M2wDf0xYq8n1BRmt6GL9I2EKs+37Q73NQDwNuRlkq1cKMHLMWOlviQeXD9EXoiuTr4GikwP6riRzvsNmU9F5FsP+Ee1YQzXZKz3oEVXw0mCMhE5D9SQQOdSKPWCPcMqax7Hxr63dt4kjttzomp/zD8/Qg/guLlSuUviRCnzipQy1P9PKGgD3g/vvbQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private const string TokenPublicKeyXml = "<RSAKeyValue><Modulus>44BCGjzpcvxvYlg87Pc6uVvD0K3SyfOyhQBWCzUdhYwIrLW2v9WtyAsyiP9vsfE/GirMcF9CXX6/Dlbv4xDlfDWFkR8bmBg7V4TTSDv/3bVDqj6Wx+3f8VGH3gvtGk92NLIjZU2NK1NiirEdSbpoIYDP0duedIvjygaQV8y9jImHTk7Poj0DwDYTYoZwxoDoPyw34MfryiuShCecMtUxYtkjhzrcgvxVmjOrKHoOuBPIX4Bu45o5dAfOABf7dvCs8CtgOJ8BfaKSuLGp52yHLqn6uIZiUOucTDP6GmH0bbThI6hgqKTkDbd1AF1BIdkZPUO+9TWDvDv61DYKJvUxzQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Filled on the first GetHardwareId call and reused for the life of the process.
        /// </summary>
        private static string _cachedHwid;

        /// <summary>
        /// Result of VerifyToken; Malformed is also the fallback for any parse failure or
        /// exception.
        /// </summary>
        public enum TokenStatus
        {
            Valid,
            Expired,
            NotYetValid,
            HwidMismatch,
            BadSignature,
            Malformed,
        }

        /// <summary>
        /// HwidMismatch, NotYetValid and Expired results still carry Hwid, Plan, ExpUtc and
        /// LicenseRef, because these are set before those checks; DaysLeft stays 0 unless Valid.
        /// </summary>
        public sealed class TokenInfo
        {
            public TokenStatus Status;
            public DateTime ExpUtc;
            public int DaysLeft;
            public string Plan = "";
            public string LicenseRef = "";
            public string Hwid = "";
        }

        public static string GetHardwareId()
        {
            if (_cachedHwid != null)
                return _cachedHwid;

            // If either read fails it contributes an empty part, so the ID is still produced, just
            // from less input.
            string source = (ReadMachineGuid() + "|" + ReadProcessorId()).ToUpperInvariant();
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
                // Only the first 8 hash bytes are kept: 16 hex digits grouped as four blocks of
                // four, for example "0A1B-2C3D-4E5F-6071".
                var hexBuilder = new StringBuilder(16);
                for (int i = 0; i < 8; i++)
                    hexBuilder.Append(hash[i].ToString("X2"));

                string hex = hexBuilder.ToString();
                _cachedHwid = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" +
                              hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
            }
            return _cachedHwid;
        }

        private static string ReadMachineGuid()
        {
            try
            {
                // The 64-bit registry view is forced, so a 32-bit process reads the same
                // MachineGuid as a 64-bit one.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey cryptoKey = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    string guid = cryptoKey?.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrEmpty(guid))
                        return guid.Trim();
                }
            }
            catch
            {
            }
            return "";
        }

        private static string ReadProcessorId()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (ManagementBaseObject processor in searcher.Get())
                    {
                        string id = processor["ProcessorId"] as string;
                        if (!string.IsNullOrEmpty(id))
                            return id.Trim();
                        // Only the first processor returned is looked at, even when its
                        // ProcessorId is empty.
                        break;
                    }
                }
            }
            catch
            {
            }
            return "";
        }

        private static string LicensePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KitFlow", "license.key");

        private static string TokenPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KitFlow", "sub.token");

        private static string LicenseKeyPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KitFlow", "sub.key");

        /// <summary>
        /// A license is valid only on the machine whose hardware ID string was signed. Bad Base64,
        /// a wrong signature or any exception all give false.
        /// </summary>
        public static bool Verify(string licenseBase64)
        {
            if (string.IsNullOrWhiteSpace(licenseBase64))
                return false;

            try
            {
                byte[] signature = Convert.FromBase64String(licenseBase64.Trim());
                byte[] data = Encoding.UTF8.GetBytes(GetHardwareId());
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool IsActivated()
        {
            try
            {
                // The stored file is checked again on every call, so moving it to another machine
                // fails here.
                return File.Exists(LicensePath) && Verify(File.ReadAllText(LicensePath));
            }
            catch
            {
                return false;
            }
        }

        public static bool Activate(string licenseBase64)
        {
            // Nothing is written unless the signature matches this machine, and the trimmed text
            // is what gets stored.
            if (!Verify(licenseBase64))
                return false;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LicensePath) ?? "");
                File.WriteAllText(LicensePath, licenseBase64.Trim());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null for a missing, unreadable or blank file; the text is not checked here.
        /// </summary>
        public static string ReadToken()
        {
            try
            {
                if (!File.Exists(TokenPath))
                    return null;
                string token = File.ReadAllText(TokenPath).Trim();
                return string.IsNullOrWhiteSpace(token) ? null : token;
            }
            catch
            {
                return null;
            }
        }

        public static TokenInfo InspectStoredToken()
        {
            string token = ReadToken();
            // Returns null when no token is stored, so callers must tell that apart from a stored
            // but invalid token.
            return string.IsNullOrWhiteSpace(token) ? null : VerifyToken(token);
        }

        public static bool SaveToken(string token)
        {
            // A null or blank token comes back Malformed, so the later Trim is reached only for a
            // token that passed every check.
            TokenInfo info = VerifyToken(token);
            if (info.Status != TokenStatus.Valid)
                return false;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TokenPath) ?? "");
                File.WriteAllText(TokenPath, token.Trim());
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool HasValidSubscription(out TokenInfo info)
        {
            info = InspectStoredToken();
            return info != null && info.Status == TokenStatus.Valid;
        }

        public static bool IsLicensedFull()
        {
            TokenInfo info;
            // A valid subscription is tried first; the license file is read only when there is
            // none.
            return HasValidSubscription(out info) || IsActivated();
        }

        public static bool SaveLicenseKey(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                return false;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseKeyPath) ?? "");
                // DPAPI with CurrentUser scope, so only the same Windows user can decrypt the key;
                // ReadLicenseKey from another account returns null.
                byte[] encrypted = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(licenseKey.Trim()), null, DataProtectionScope.CurrentUser);
                File.WriteAllText(LicenseKeyPath, Convert.ToBase64String(encrypted));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string ReadLicenseKey()
        {
            try
            {
                if (!File.Exists(LicenseKeyPath))
                    return null;
                byte[] encrypted = Convert.FromBase64String(File.ReadAllText(LicenseKeyPath).Trim());
                string key = Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));
                return string.IsNullOrWhiteSpace(key) ? null : key;
            }
            catch
            {
                return null;
            }
        }

        public static void ClearLicenseKey()
        {
            try
            {
                if (File.Exists(LicenseKeyPath))
                    File.Delete(LicenseKeyPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each deletion has its own try, so a failure on one file does not stop the other two from
        /// being removed.
        /// </summary>
        public static void ClearAllLocal()
        {
            try
            {
                if (File.Exists(TokenPath))
                    File.Delete(TokenPath);
            }
            catch
            {
            }

            try
            {
                if (File.Exists(LicenseKeyPath))
                    File.Delete(LicenseKeyPath);
            }
            catch
            {
            }

            try
            {
                if (File.Exists(LicensePath))
                    File.Delete(LicensePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Expects two dot-separated base64url parts, a JSON payload and its signature. The
        /// signature is checked before any field is read, then v must be 1 and hwid, plan, nbf and
        /// exp must be present. Only after that come the machine match, the time window and the
        /// clock guard.
        /// </summary>
        public static TokenInfo VerifyToken(string token)
        {
            var info = new TokenInfo { Status = TokenStatus.Malformed };
            if (string.IsNullOrWhiteSpace(token))
                return info;

            try
            {
                string[] parts = token.Trim().Split('.');
                if (parts.Length != 2)
                    return info;

                // A segment whose length leaves remainder 1 makes the decoder throw, and the catch
                // reports Malformed.
                byte[] payloadBytes = Base64UrlDecode(parts[0]);
                byte[] signature = Base64UrlDecode(parts[1]);

                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(TokenPublicKeyXml);
                    if (!rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        info.Status = TokenStatus.BadSignature;
                        return info;
                    }
                }

                string payload = Encoding.UTF8.GetString(payloadBytes);

                long version;
                if (!TryReadLong(payload, "v", out version) || version != 1L)
                    return info;

                string hwid;
                if (!TryReadString(payload, "hwid", out hwid) || string.IsNullOrWhiteSpace(hwid))
                    return info;

                string plan;
                if (!TryReadString(payload, "plan", out plan) || string.IsNullOrWhiteSpace(plan))
                    return info;

                long notBefore;
                if (!TryReadLong(payload, "nbf", out notBefore))
                    return info;

                long expires;
                if (!TryReadLong(payload, "exp", out expires))
                    return info;

                info.Hwid = hwid;
                info.Plan = plan;
                info.ExpUtc = UnixToUtc(expires);

                // LicenseRef prefers a non-blank "lic"; otherwise it takes "sub" as read, even
                // when empty.
                string licenseRef;
                if (TryReadString(payload, "lic", out licenseRef) && !string.IsNullOrWhiteSpace(licenseRef))
                {
                    info.LicenseRef = licenseRef;
                }
                else
                {
                    string subject;
                    if (TryReadString(payload, "sub", out subject))
                        info.LicenseRef = subject;
                }

                // Compared case-insensitively, so a token with a lowercase ID matches the
                // uppercase hex ID from GetHardwareId.
                if (!string.Equals(hwid, GetHardwareId(), StringComparison.OrdinalIgnoreCase))
                {
                    info.Status = TokenStatus.HwidMismatch;
                    return info;
                }

                long now = UtcNowUnix();
                // With nbf = now + 30 the token is still accepted, since now + 60 is not below
                // nbf.
                if (now + TokenClockSkewSeconds < notBefore)
                {
                    info.Status = TokenStatus.NotYetValid;
                    return info;
                }

                if (now - TokenClockSkewSeconds > expires)
                {
                    info.Status = TokenStatus.Expired;
                    return info;
                }

                // A false result from the guard is reported as Expired, even when the token's own
                // window is still open.
                if (!SubscriptionClockGuard.Observe(now))
                {
                    info.Status = TokenStatus.Expired;
                    return info;
                }

                // Whole days left, rounded down: 200000 s remaining gives 200000 / 86400 = 2.31,
                // so 2.
                info.DaysLeft = Math.Max(0, (int)Math.Floor((expires - now) / 86400d));
                info.Status = TokenStatus.Valid;
                return info;
            }
            catch
            {
                return info;
            }
        }

        private static long UtcNowUnix()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static DateTime UnixToUtc(long unixSeconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime;
        }

        /// <summary>
        /// Maps the URL-safe alphabet back and restores padding: a 6-character segment (remainder
        /// 2) gets "==" and a 7-character one gets "=".
        /// </summary>
        private static byte[] Base64UrlDecode(string input)
        {
            string base64 = input.Replace('-', '+').Replace('_', '/');
            int remainder = base64.Length % 4;
            if (remainder == 2)
                base64 += "==";
            else if (remainder == 3)
                base64 += "=";
            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// Finds the first occurrence of the quoted key, then the first colon after it, then skips
        /// whitespace. For {"v": 1} and key v, the key is at 1, the colon search starts at 4, and
        /// the value starts at 6. Returns -1 when the key is absent or nothing follows the colon.
        /// </summary>
        private static int FindValueStart(string json, string key)
        {
            int keyIndex = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (keyIndex < 0)
                return -1;

            int colonIndex = json.IndexOf(':', keyIndex + key.Length + 2);
            if (colonIndex < 0)
                return -1;

            int start = colonIndex + 1;
            while (start < json.Length && char.IsWhiteSpace(json[start]))
                start++;
            return start < json.Length ? start : -1;
        }

        /// <summary>
        /// Reads a quoted string, turning \n, \t and \r into control characters and any other
        /// escaped character into itself. An unquoted value is accepted only as a run of numeric
        /// characters and returned as text. An unterminated string gives false.
        /// </summary>
        private static bool TryReadString(string json, string key, out string value)
        {
            value = "";
            int pos = FindValueStart(json, key);
            if (pos < 0)
                return false;

            if (json[pos] == '"')
            {
                var builder = new StringBuilder();
                pos++;
                while (pos < json.Length)
                {
                    char c = json[pos];
                    if (c == '\\' && pos + 1 < json.Length)
                    {
                        char escaped = json[pos + 1];
                        switch (escaped)
                        {
                            case 'n':
                                builder.Append('\n');
                                break;
                            case 't':
                                builder.Append('\t');
                                break;
                            case 'r':
                                builder.Append('\r');
                                break;
                            default:
                                builder.Append(escaped);
                                break;
                        }
                        pos += 2;
                    }
                    else
                    {
                        if (c == '"')
                        {
                            value = builder.ToString();
                            return true;
                        }
                        builder.Append(c);
                        pos++;
                    }
                }
                return false;
            }

            int end = pos;
            while (end < json.Length && "0123456789+-.eE".IndexOf(json[end]) >= 0)
                end++;
            if (end == pos)
                return false;

            value = json.Substring(pos, end - pos);
            return true;
        }

        private static bool TryReadLong(string json, string key, out long value)
        {
            value = 0L;
            int start = FindValueStart(json, key);
            if (start < 0)
                return false;

            // An opening quote is skipped, so both 1 and "1" read as 1.
            if (json[start] == '"')
                start++;

            int end = start;
            // Only digits and signs are taken, so a value like 1.5 stops at the dot and reads as
            // 1.
            while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-' || json[end] == '+'))
                end++;

            return end > start &&
                   long.TryParse(json.Substring(start, end - start), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }
}
