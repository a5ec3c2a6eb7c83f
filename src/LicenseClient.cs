using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace KitFlow
{
    /// <summary>
    /// Online activation and validation against the KitFlow license server.
    ///
    /// Flow: user pastes a key -> POST /api/v1/activate with the key + this machine's
    /// hwid -> the server answers with a signed entitlement token -> the token is
    /// verified (KitFlowLicense) and stored. The server is asked again via
    /// POST /api/v1/validate, which refreshes the stored token.
    /// </summary>
    public static class LicenseClient
    {
        private const string DefaultBaseUrl = "https://license-server.example";

        /// <summary>Outcome of a network-facing call.</summary>
        public enum Outcome
        {
            /// <summary>The server accepted the key and issued/refreshed a valid token.</summary>
            Activated,
            /// <summary>The server rejected the key or its token could not be used. <see cref="Result.Code"/> says which.</summary>
            Failed,
            /// <summary>The server could not be reached (no internet, DNS, TLS, timeout).</summary>
            Offline
        }

        public sealed class Result
        {
            public Outcome Outcome;
            /// <summary>Machine-readable reason, e.g. <c>empty_key</c>, <c>network_error</c>,
            /// <c>no_token</c>, or the code reported by the server.</summary>
            public string Code = "";
            /// <summary>Human-readable message for the dialog.</summary>
            public string Message = "";
            /// <summary>Plan name reported by the server on success (may be empty).</summary>
            public string Plan = "";
            /// <summary>Decoded, verified token on success.</summary>
            public KitFlowLicense.TokenInfo Token;

            public bool Ok => Outcome == Outcome.Activated;
        }

        /// <summary>
        /// Overrides the license server origin. Leave null for the default server.
        /// Read at call time, so set it before activating or refreshing.
        /// </summary>
        public static string BaseUrlOverride;

        /// <summary>
        /// HTTP Host header sent with each request when set.
        /// </summary>
        public static string HostHeaderOverride;

        /// <summary>
        /// One shared client for the process; its default headers are set once here and must not be
        /// changed per request.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();

        /// <summary>
        /// Trailing slashes are stripped so that appending /api/v1/ never yields a double slash.
        /// </summary>
        private static string BaseUrl => (BaseUrlOverride ?? DefaultBaseUrl).TrimEnd('/');

        static LicenseClient()
        {
            // Ensure TLS 1.2 is enabled for this process's HttpClient calls.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; }
            catch { /* defensive */ }
        }

        private static HttpClient CreateClient()
        {
            var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(20);
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.DefaultRequestHeaders.Add("User-Agent", "KitFlow/" + AppVersion());
            return client;
        }

        private static string AppVersion()
        {
            // Falls back to "0" when the assembly has no version.
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0";
        }

        /// <summary>Activate a license key for this device. Persists the returned token on success.</summary>
        public static Task<Result> ActivateAsync(string licenseKey, CancellationToken ct = default)
            => PostAsync("activate", licenseKey, includeAppVersion: true, ct);

        /// <summary>Re-check a key with the server and refresh the stored token.</summary>
        public static Task<Result> ValidateAsync(string licenseKey, CancellationToken ct = default)
            => PostAsync("validate", licenseKey, includeAppVersion: false, ct);

        /// <summary>
        /// Free this device's activation slot on the server (for moving to another PC),
        /// then clear the stored key locally.
        /// </summary>
        public static Task<Result> DeactivateAsync(string licenseKey, CancellationToken ct = default)
            => PostAsync("deactivate", licenseKey, includeAppVersion: false, ct);

        /// <summary>
        /// Re-validates the stored license with the server when its token is missing, expired
        /// or close to expiry.
        /// Safe to call at startup; never throws and does nothing when there is no stored license key.
        /// </summary>
        public static async Task RefreshIfNeededAsync(int refreshWhenDaysLeftBelow = 7)
        {
            try
            {
                var key = KitFlowLicense.ReadLicenseKey();
                if (string.IsNullOrWhiteSpace(key)) return;
                var info = KitFlowLicense.InspectStoredToken();
                // A token with any status other than Valid or Expired, when not null, does not
                // trigger a refresh.
                bool needsRefresh = info == null
                    || info.Status == KitFlowLicense.TokenStatus.Expired
                    || (info.Status == KitFlowLicense.TokenStatus.Valid && info.DaysLeft < refreshWhenDaysLeftBelow);
                if (!needsRefresh) return;
                // The result is discarded; a failed or offline validation leaves the stored token
                // unchanged.
                await ValidateAsync(key).ConfigureAwait(false);
            }
            catch { /* best effort */ }
        }

        private static async Task<Result> PostAsync(string action, string licenseKey, bool includeAppVersion, CancellationToken ct)
        {
            // Starts as Failed so every early return that sets no outcome reports failure.
            var result = new Result { Outcome = Outcome.Failed };

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                result.Code = "empty_key";
                result.Message = "Please enter your license key.";
                return result;
            }

            var form = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("licenseKey", licenseKey.Trim()),
                new KeyValuePair<string, string>("hwid", KitFlowLicense.GetHardwareId())
            };
            if (includeAppVersion)
                form.Add(new KeyValuePair<string, string>("appVersion", AppVersion()));

            string body;
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/v1/" + action))
                {
                    req.Content = new FormUrlEncodedContent(form);
                    // Only non-empty values replace the Host header; null or empty leaves the one
                    // derived from the URL.
                    if (!string.IsNullOrEmpty(HostHeaderOverride)) req.Headers.Host = HostHeaderOverride;
                    using (var resp = await Http.SendAsync(req, ct).ConfigureAwait(false))
                    {
                        body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            }
            catch
            {
                result.Outcome = Outcome.Offline;
                result.Code = "network_error";
                result.Message = "Could not reach the license server. Check your internet connection and try again.";
                return result;
            }

            // A response with any HTTP status is parsed the same way; only the body's ok field
            // decides success.
            bool ok = ReadBool(body, "ok");
            if (ok)
            {
                if (action == "deactivate")
                {
                    KitFlowLicense.ClearLicenseKey();
                    // Deactivation reports Activated so callers can test success through Ok alone;
                    // no token is read or stored.
                    result.Outcome = Outcome.Activated; // reported as success via Ok
                    result.Code = "deactivated";
                    return result;
                }

                if (TryReadString(body, "token", out var token) && !string.IsNullOrWhiteSpace(token))
                {
                    var info = KitFlowLicense.VerifyToken(token);
                    // The token is stored only after it verifies as Valid and the save succeeds; a
                    // failed save reports the verified status, so a valid token whose save failed
                    // still yields a failure code.
                    if (info.Status == KitFlowLicense.TokenStatus.Valid && KitFlowLicense.SaveToken(token))
                    {
                        // Only activation stores the key; validate and deactivate leave the stored
                        // key as it is apart from deactivate clearing it.
                        if (action == "activate")
                            KitFlowLicense.SaveLicenseKey(licenseKey.Trim());
                        result.Outcome = Outcome.Activated;
                        result.Code = "activated";
                        result.Plan = info.Plan;
                        result.Token = info;
                        return result;
                    }
                    // For example a status of Expired gives the code token_expired.
                    result.Code = "token_" + info.Status.ToString().ToLowerInvariant();
                    result.Message = "The server issued a token this device could not verify. Please contact support.";
                    return result;
                }

                result.Code = "no_token";
                result.Message = "The server response did not include a token.";
                return result;
            }

            // Rejected: surface the server's own message for the user.
            TryReadString(body, "code", out string code);
            TryReadString(body, "message", out string message);
            result.Outcome = Outcome.Failed;
            result.Code = string.IsNullOrEmpty(code) ? "server_error" : code;
            result.Message = string.IsNullOrEmpty(message) ? "Activation failed. Please try again." : message;
            return result;
        }

        // ---- tiny dependency-free JSON reading ------------------------------------

        /// <summary>Index of the first character of the value for "key", or -1.</summary>
        private static int ValueStart(string json, string key)
        {
            int k = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return -1;
            // The search for the colon starts just past the quoted key, whose length is the key
            // plus two quotes; only the first occurrence of the quoted key is used, even if it
            // appears nested or inside another string.
            int colon = json.IndexOf(':', k + key.Length + 2);
            if (colon < 0) return -1;
            int i = colon + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            return i < json.Length ? i : -1;
        }

        private static bool ReadBool(string json, string key)
        {
            int start = ValueStart(json, key);
            // Any value other than a literal true, including a missing key, a short body or a
            // non-JSON error page, reads as false and so takes the rejected path.
            if (start < 0 || start + 4 > json.Length) return false;
            return json.Substring(start, 4).Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Reads a JSON string value, un-escaping the basic escapes the server can emit.</summary>
        private static bool TryReadString(string json, string key, out string value)
        {
            value = "";
            int start = ValueStart(json, key);
            if (start < 0 || json[start] != '"') return false;

            var sb = new StringBuilder();
            int i = start + 1;
            while (i < json.Length)
            {
                char ch = json[i];
                if (ch == '\\' && i + 1 < json.Length)
                {
                    char esc = json[i + 1];
                    // Only n, r and t are translated; any other escaped character is kept as the
                    // character after the backslash, so an escaped quote or backslash comes
                    // through literally.
                    sb.Append(esc == 'n' ? '\n' : esc == 'r' ? '\r' : esc == 't' ? '\t' : esc);
                    i += 2;
                    continue;
                }
                if (ch == '"') { value = sb.ToString(); return true; }
                sb.Append(ch);
                i++;
            }
            // An unterminated string yields false with an empty value.
            return false;
        }
    }
}
