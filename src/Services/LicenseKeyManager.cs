/*
 * Activates and checks a license against an HTTP license server and keeps the accepted activation
 * as string values under one HKEY_CURRENT_USER key. ActivateLicenseAsync and ValidateLicenseAsync
 * post JSON through PostAsync and judge the reply with IsAccepted and ServerMessage. They write
 * the server's plan and expiry with StoreServerDetails, then finish by calling ValidateLicense.
 * ValidateLicense reads back the stored values through GetLicenseInfo and ReadValue and needs no
 * network. The async check falls back to it when the server cannot be reached or gives no usable
 * answer.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace BrinoNix.Services
{
    /// <summary>
    /// Activates, validates and stores the application's license. Only the license server
    /// activates a key; the activation it accepts is kept in the registry for offline use.
    /// </summary>
    public class LicenseKeyManager
    {
        private const string REGISTRY_KEY_PATH = @"Software\DorviroSyterel\License";
        private const string DEFAULT_SERVER_URL = "https://pos.example";
        /// <summary>
        /// One static client serves every instance. After 15 seconds an unanswered request ends in
        /// an exception, which both async methods catch.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private readonly string _serverUrl;

        public enum LicenseType
        {
            OneYear,
            ThreeYears
        }

        public class LicenseValidationResult
        {
            public bool IsValid { get; set; }
            public string Message { get; set; } = "";
            public DateTime? ExpiryDate { get; set; }
            public int DaysRemaining { get; set; }
            public LicenseType Type { get; set; }
        }

        public class LicenseInfo
        {
            public string LicenseKey { get; set; } = "";
            public LicenseType Type { get; set; }
            public DateTime? ActivationDate { get; set; }
            public DateTime? ExpiryDate { get; set; }
            public int DaysRemaining { get; set; }
            public bool IsLifetime { get; set; }
        }

        /// <summary>
        /// The server address comes from serverUrl when given, else from the registry value
        /// "license_server_url", else the billing site's host.
        /// </summary>
        public LicenseKeyManager(string? serverUrl = null)
        {
            // Trailing slashes are removed because PostAsync appends paths that begin with "/". A
            // configured address ending in "/" would otherwise give "//api/license/activate".
            _serverUrl = (serverUrl ?? ReadValue("license_server_url") ?? DEFAULT_SERVER_URL).TrimEnd('/');
        }

        /// <summary>
        /// A network failure becomes an invalid result carrying the exception text. A reply without
        /// "valid": true is refused with the server's message. The registry changes only on
        /// acceptance, and the result then comes from ValidateLicense, so it reflects what was
        /// actually stored.
        /// </summary>
        public async Task<LicenseValidationResult> ActivateLicenseAsync(string key, string userEmail)
        {
            JsonElement answer;
            try
            {
                answer = await PostAsync("/api/license/activate", new { license_key = key, email = userEmail });
            }
            catch (Exception ex)
            {
                return new LicenseValidationResult { IsValid = false, Message = $"Could not reach the license server: {ex.Message}" };
            }

            if (!IsAccepted(answer))
            {
                return new LicenseValidationResult { IsValid = false, Message = ServerMessage(answer, "License activation was refused.") };
            }

            try
            {
                using var registryKey = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH);
                registryKey.SetValue("license_key", key);
                // The round-trip "o" format is used so that DateTime.TryParse in GetLicenseInfo
                // can read the value back.
                registryKey.SetValue("activation_date", DateTime.Now.ToString("o"));
                // The plan and expiry of an earlier activation are removed first. If the new reply
                // carries neither, the activation reads back with no expiry, so IsLifetime is
                // true.
                registryKey.DeleteValue("license_type", false);
                registryKey.DeleteValue("expiry_date", false);
                StoreServerDetails(registryKey, answer);
            }
            catch (Exception ex)
            {
                return new LicenseValidationResult { IsValid = false, Message = $"Could not store the license: {ex.Message}" };
            }

            return ValidateLicense();
        }

        /// <summary>
        /// Asks the license server to confirm the stored key; when the server cannot be reached,
        /// the stored activation decides, since the program is used offline too.
        /// </summary>
        public async Task<LicenseValidationResult> ValidateLicenseAsync()
        {
            var key = GetStoredLicenseKey();
            // With no stored key there is nothing to ask the server, so the local check returns
            // its "No license is activated" result.
            if (string.IsNullOrEmpty(key))
            {
                return ValidateLicense();
            }

            JsonElement answer;
            try
            {
                answer = await PostAsync("/api/license/validate", new { license_key = key });
                // The stored activation decides in this case. That covers a reply that is not a
                // JSON object with a "valid" property, such as a non-JSON body that PostAsync
                // turned into default.
                if (answer.ValueKind != JsonValueKind.Object || !answer.TryGetProperty("valid", out _))
                {
                    return ValidateLicense();
                }
            }
            catch (Exception)
            {
                return ValidateLicense();
            }

            // A definite refusal is returned as invalid, and the registry is left unchanged.
            if (!IsAccepted(answer))
            {
                return new LicenseValidationResult { IsValid = false, Message = ServerMessage(answer, "The license server refused this license.") };
            }

            try
            {
                using var registryKey = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH);
                StoreServerDetails(registryKey, answer);
            }
            catch (Exception)
            {
                // Keep the details stored at activation
            }

            // ExpiryDate, DaysRemaining and Type come from the registry values just refreshed.
            // IsValid and Message come from the server, so a stored expiry that has already passed
            // does not make this result invalid once the server accepts the key.
            var result = ValidateLicense();
            result.IsValid = true;
            result.Message = ServerMessage(answer, "License is valid.");
            return result;
        }

        /// <summary>
        /// Checks the stored activation only: nothing stored, or a passed expiry date, is not valid.
        /// </summary>
        public LicenseValidationResult ValidateLicense()
        {
            var info = GetLicenseInfo();
            var result = new LicenseValidationResult
            {
                ExpiryDate = info.ExpiryDate,
                DaysRemaining = info.DaysRemaining,
                Type = info.Type
            };

            if (string.IsNullOrEmpty(info.LicenseKey))
            {
                result.Message = "No license is activated on this computer.";
            }
            else if (info.ExpiryDate.HasValue && DateTime.Now > info.ExpiryDate.Value)
            {
                // Expiry is compared with the current local time, including the time of day. A
                // date stored with no time part means midnight at its start, so the license stops
                // being valid as that day begins.
                result.Message = $"License expired on {info.ExpiryDate.Value:yyyy-MM-dd}.";
            }
            else
            {
                result.IsValid = true;
                result.Message = "License is valid.";
            }
            return result;
        }

        /// <summary>
        /// Removes the four values that GetLicenseInfo reads. The key itself and license_server_url
        /// stay. Returns true also when the key does not exist.
        /// </summary>
        public bool DeactivateLicense()
        {
            try
            {
                using var registryKey = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, true);
                registryKey?.DeleteValue("license_key", false);
                registryKey?.DeleteValue("license_type", false);
                registryKey?.DeleteValue("activation_date", false);
                registryKey?.DeleteValue("expiry_date", false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string GetStoredLicenseKey()
        {
            return ReadValue("license_key") ?? "";
        }

        public LicenseInfo GetLicenseInfo()
        {
            var info = new LicenseInfo { LicenseKey = GetStoredLicenseKey() };
            // Each value is parsed on its own, and a missing or unreadable one keeps its default.
            // Type stays OneYear, the first member, and the dates stay null. ignoreCase lets
            // "threeyears" match.
            if (Enum.TryParse<LicenseType>(ReadValue("license_type"), true, out var type))
            {
                info.Type = type;
            }
            if (DateTime.TryParse(ReadValue("activation_date"), out var activationDate))
            {
                info.ActivationDate = activationDate;
            }
            if (DateTime.TryParse(ReadValue("expiry_date"), out var expiryDate))
            {
                info.ExpiryDate = expiryDate;
                // Counts whole calendar days from today to the expiry date, with a floor of 0. For
                // example, an expiry at 18:00 the day after tomorrow gives 2, and any past expiry
                // gives 0.
                info.DaysRemaining = Math.Max(0, (expiryDate.Date - DateTime.Today).Days);
            }
            // A stored key with no expiry date counts as lifetime. Without a key, a license is
            // never lifetime.
            info.IsLifetime = !string.IsNullOrEmpty(info.LicenseKey) && !info.ExpiryDate.HasValue;
            return info;
        }

        /// <summary>
        /// The HTTP status code is not checked, so a refusal sent with an error status still
        /// reaches IsAccepted and ServerMessage if its body is JSON. An empty or non-JSON body
        /// returns default, whose ValueKind is Undefined. Network errors propagate to the caller.
        /// </summary>
        private async Task<JsonElement> PostAsync(string path, object body)
        {
            using var response = await _httpClient.PostAsJsonAsync(_serverUrl + path, body);
            var content = await response.Content.ReadAsStringAsync();
            try
            {
                return JsonSerializer.Deserialize<JsonElement>(content);
            }
            catch (JsonException)
            {
                return default;
            }
        }

        private static bool IsAccepted(JsonElement answer)
        {
            // Only the JSON literal true counts. The string "true" or the number 1 is refused.
            return answer.ValueKind == JsonValueKind.Object &&
                   answer.TryGetProperty("valid", out var valid) &&
                   valid.ValueKind == JsonValueKind.True;
        }

        private static string ServerMessage(JsonElement answer, string fallback)
        {
            return answer.ValueKind == JsonValueKind.Object &&
                   answer.TryGetProperty("message", out var message) &&
                   message.ValueKind == JsonValueKind.String
                ? message.GetString() ?? fallback
                : fallback;
        }

        /// <summary>
        /// Stores the plan ("type": "OneYear" or "ThreeYears") and "expiry_date" that the server
        /// sent. An activation without an expiry date does not expire.
        /// </summary>
        private static void StoreServerDetails(RegistryKey registryKey, JsonElement answer)
        {
            // Callers reach this only after IsAccepted, so answer is an object, since
            // TryGetProperty would throw on other kinds. Each field is written only when it is a
            // string. An expiry_date that TryParse cannot read is skipped, which keeps any value
            // already stored.
            if (answer.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String)
            {
                registryKey.SetValue("license_type", type.GetString() ?? "");
            }
            if (answer.TryGetProperty("expiry_date", out var expiry) && expiry.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(expiry.GetString(), out var expiryDate))
            {
                registryKey.SetValue("expiry_date", expiryDate.ToString("o"));
            }
        }

        private static string? ReadValue(string name)
        {
            try
            {
                using var registryKey = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);
                return registryKey?.GetValue(name)?.ToString();
            }
            catch (Exception)
            {
                // Registry errors become null, which callers treat like a missing value.
                return null;
            }
        }
    }
}
