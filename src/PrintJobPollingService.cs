/*
 * Polls a remote print queue on a timer, prints each pending job through the PrintHandler and
 * reports the outcome back to the server. Settings, the bearer token with its expiry, and a record
 * of job ids already handled (each with the time it was handled) live under one current-user
 * registry key. LoadSettings reads them at construction, and SaveSettings and SaveProcessedJobIds
 * write them back. Start creates a thread-pool timer that calls PollForPrintJobs, which fetches
 * the pending list, skips recorded ids, sends kot and bill jobs to a USB printer and then a
 * network printer on the WPF dispatcher, and posts completed or failed. Polling sends nothing
 * until an unexpired token is held, whether set through SetAuthToken or loaded from the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Runtime.Versioning;

namespace BrinoNix
{
    /// <summary>
    /// Background service that polls the API for pending print jobs
    /// Prints happen automatically in background when enabled
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    public class PrintJobPollingService
    {
        /// <summary>
        /// Every registry read and write in this class uses this one key under HKCU, including the
        /// printer names that the Has...Printer checks look up.
        /// </summary>
        private const string REGISTRY_KEY_PATH = @"Software\DorviroSyterel\PrinterSettings";
        
        /// <summary>
        /// Null while stopped. Start treats a non-null timer as already running, and Stop disposes
        /// it and sets it back to null.
        /// </summary>
        private System.Threading.Timer? _pollingTimer;
        private readonly PrintHandler _printHandler;
        /// <summary>
        /// One client is shared by polls and status reports, with the 10 second timeout set in the
        /// constructor. A timeout surfaces as TaskCanceledException rather than
        /// HttpRequestException, so it lands in the general catch blocks.
        /// </summary>
        private readonly HttpClient _httpClient;
        
        /// <summary>
        /// The initial values below stay in effect when the registry key or a given value is
        /// absent.
        /// </summary>
        private bool _isEnabled = false;
        private string _apiBaseUrl = "https://dine.example";
        private string _outletId = "1";
        /// <summary>
        /// Seconds between timer ticks. LoadSettings replaces stored values under 2 with 3, while
        /// SetPollingInterval raises them to 2.
        /// </summary>
        private int _pollingIntervalSeconds = 3;
        /// <summary>
        /// Set for the length of a poll, so a tick that fires while the previous poll is still
        /// awaiting returns at once instead of starting a second pass over the same jobs.
        /// </summary>
        private bool _isProcessing = false;
        /// <summary>
        /// Maps a job id to the local time it was handled, so jobs the server still lists as
        /// pending are skipped. It is persisted as JSON under processed_job_ids and pruned to the
        /// last 24 hours, and access from the polling thread locks on the dictionary itself.
        /// </summary>
        private readonly Dictionary<int, DateTime> _processedJobIds = new Dictionary<int, DateTime>(); // Track processed jobs with timestamp
        private string? _authToken = null;
        /// <summary>
        /// MinValue means a token loaded without a parsable expiry counts as expired.
        /// </summary>
        private DateTime _tokenExpiryTime = DateTime.MinValue;

        public bool IsEnabled => _isEnabled;
        public string ApiBaseUrl => _apiBaseUrl;
        public string OutletId => _outletId;
        public string? AuthToken => _authToken;

        /// <summary>
        /// Throws on a null handler. Settings are loaded immediately, so the public getters show
        /// the stored values before Start is called.
        /// </summary>
        public PrintJobPollingService(PrintHandler printHandler)
        {
            _printHandler = printHandler ?? throw new ArgumentNullException(nameof(printHandler));
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            LoadSettings();
        }

        /// <summary>
        /// Each value falls back to its field default when missing. An exception part-way through,
        /// such as a denied registry read, leaves the fields not yet read at their defaults.
        /// Processed job ids are loaded only when the key exists.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
                {
                    if (key != null)
                    {
                        // Only the exact string "true" enables polling, which is the form
                        // SaveSettings writes.
                        _isEnabled = key.GetValue("background_polling_enabled")?.ToString() == "true";
                        _apiBaseUrl = key.GetValue("api_base_url")?.ToString() ?? _apiBaseUrl;
                        _outletId = key.GetValue("outlet_id")?.ToString() ?? _outletId;
                        // TryParse writes 0 when the value is missing or unparsable, and the next
                        // line turns that into 3. For example, a stored "1" becomes 1 and then 3,
                        // while a stored "5" stays 5.
                        int.TryParse(key.GetValue("polling_interval_seconds")?.ToString(), out _pollingIntervalSeconds);
                        if (_pollingIntervalSeconds < 2) _pollingIntervalSeconds = 3; // Default to 3 seconds, minimum 2
                        _authToken = key.GetValue("auth_token")?.ToString();
                        // SetAuthToken stores the expiry in round-trip "o" format. When it is
                        // missing or unparsable, _tokenExpiryTime keeps MinValue.
                        if (DateTime.TryParse(key.GetValue("token_expiry")?.ToString(), out var expiry))
                        {
                            _tokenExpiryTime = expiry;
                        }
                        
                        // Load and clean processed job IDs
                        LoadProcessedJobIds();
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail - will use defaults
            }
        }
        
        /// <summary>
        /// Copies only entries stamped within the last 24 hours into the in-memory dictionary,
        /// overwriting any same id already there. Malformed JSON throws inside the try, and then
        /// nothing is loaded.
        /// </summary>
        private void LoadProcessedJobIds()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);
                if (key != null)
                {
                    var processedIdsJson = key.GetValue("processed_job_ids")?.ToString();
                    if (!string.IsNullOrEmpty(processedIdsJson))
                    {
                        var loadedIds = JsonSerializer.Deserialize<Dictionary<int, DateTime>>(processedIdsJson);
                        if (loadedIds != null)
                        {
                            // Clean up old jobs (older than 24 hours) on load
                            var cutoffTime = DateTime.Now.AddHours(-24);
                            foreach (var kvp in loadedIds)
                            {
                                // Example: an entry stamped 30 hours ago is dropped, and one
                                // stamped 2 hours ago is kept.
                                if (kvp.Value > cutoffTime)
                                {
                                    _processedJobIds[kvp.Key] = kvp.Value;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail
            }
        }
        
        /// <summary>
        /// Prunes first so stale ids are not written back. CreateSubKey opens the key, creating it
        /// if absent.
        /// </summary>
        private void SaveProcessedJobIds()
        {
            try
            {
                // Clean up old jobs before saving
                CleanupOldProcessedJobs();
                
                using var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH);
                // With an empty dictionary nothing is written, so whatever value is already stored
                // stays unchanged.
                if (key != null && _processedJobIds.Count > 0)
                {
                    string processedIdsJson;
                    // Serializing under the lock stops the polling thread from adding an id while
                    // the dictionary is being enumerated.
                    lock (_processedJobIds) processedIdsJson = JsonSerializer.Serialize(_processedJobIds);
                    key.SetValue("processed_job_ids", processedIdsJson);
                }
            }
            catch (Exception)
            {
                // Silently fail
            }
        }
        
        private void CleanupOldProcessedJobs()
        {
            try
            {
                // Remove jobs older than 24 hours to prevent indefinite growth
                var cutoffTime = DateTime.Now.AddHours(-24);
                // The list is materialized first because removing entries while enumerating the
                // dictionary would throw. The lock keeps a poll on a pool thread from adding ids
                // meanwhile, as Stop and the save run on the caller's thread.
                lock (_processedJobIds)
                {
                    // Only entries strictly older than the cutoff are removed. Both the cutoff and
                    // the stored stamps use local time from DateTime.Now, so they compare
                    // consistently.
                    var oldJobIds = _processedJobIds
                        .Where(kvp => kvp.Value < cutoffTime)
                        .Select(kvp => kvp.Key)
                        .ToList();
                    
                    foreach (var oldJobId in oldJobIds)
                    {
                        _processedJobIds.Remove(oldJobId);
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Writes the enabled flag, URL, outlet and interval. The token is stored only by
        /// SetAuthToken, so it is left untouched here. The processed ids are saved last.
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH))
                {
                    key?.SetValue("background_polling_enabled", _isEnabled ? "true" : "false");
                    key?.SetValue("api_base_url", _apiBaseUrl);
                    key?.SetValue("outlet_id", _outletId);
                    // An int is stored as a DWORD. LoadSettings reads it back through ToString and
                    // int.TryParse.
                    key?.SetValue("polling_interval_seconds", _pollingIntervalSeconds);
                }
                
                // Save processed job IDs separately
                SaveProcessedJobIds();
            }
            catch (Exception)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Returns early if a timer already exists. Otherwise it marks the service enabled, prunes
        /// old ids and persists everything before scheduling the first tick.
        /// </summary>
        public void Start()
        {
            if (_pollingTimer != null)
            {
                return; // Already started
            }

            // Start polling regardless of _isEnabled check since we're explicitly calling Start
            _isEnabled = true;
            
            // Clean up old processed jobs on start (older than 24 hours)
            CleanupOldProcessedJobs();
            
            SaveSettings();

            // The async lambda runs on a pool thread: first after 2 seconds, then every interval,
            // however long a poll takes, with overlap held off by _isProcessing. The interval is
            // fixed when the timer is created, which is why SetPollingInterval recreates it.
            _pollingTimer = new Timer(
                async (_) => await PollForPrintJobs(),
                null,
                TimeSpan.FromSeconds(2), // Initial delay - start polling after 2 seconds
                TimeSpan.FromSeconds(_pollingIntervalSeconds)
            );
        }

        /// <summary>
        /// Persists enabled=false and the id record before disposing the timer. Disposing stops
        /// further ticks but does not wait for a poll already in flight.
        /// </summary>
        public void Stop()
        {
            _isEnabled = false;
            
            // Save processed job IDs before stopping
            SaveProcessedJobIds();
            
            // Also save other settings before stopping
            SaveSettings();
            
            if (_pollingTimer != null)
            {
                _pollingTimer.Dispose();
                _pollingTimer = null;
            }
        }

        public void SetApiUrl(string url)
        {
            _apiBaseUrl = url?.TrimEnd('/') ?? _apiBaseUrl;
            SaveSettings();
        }

        public void SetOutletId(string outletId)
        {
            // A null argument resets the outlet to "1" rather than keeping the previous value.
            _outletId = outletId ?? "1";
            SaveSettings();
        }

        public void SetPollingInterval(int seconds)
        {
            // For example, 0 or 1 becomes 2.
            if (seconds < 2) seconds = 2; // Minimum 2 seconds
            _pollingIntervalSeconds = seconds;
            SaveSettings();

            // Restart timer with new interval
            if (_pollingTimer != null)
            {
                // Stop stores enabled=false and Start sets it back to true, so after this restart
                // the stored flag is true again. A stopped service is not started, and its next
                // Start uses the new interval.
                Stop();
                Start();
            }
        }

        /// <summary>
        /// The expiry is computed locally as now plus expiryMinutes, not read from the token. A
        /// null or empty token deletes both registry values, and passing false to DeleteValue
        /// avoids an error when they are absent. In memory, such a token makes IsTokenExpired true
        /// whatever the expiry.
        /// </summary>
        public void SetAuthToken(string? token, int expiryMinutes = 60)
        {
            _authToken = token;
            _tokenExpiryTime = DateTime.Now.AddMinutes(expiryMinutes);
            
            // Save to registry
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH);
                if (!string.IsNullOrEmpty(token))
                {
                    key?.SetValue("auth_token", token);
                    // The round-trip format lets DateTime.TryParse in LoadSettings recover the
                    // same instant.
                    key?.SetValue("token_expiry", _tokenExpiryTime.ToString("o"));
                }
                else
                {
                    key?.DeleteValue("auth_token", false);
                    key?.DeleteValue("token_expiry", false);
                }
            }
            catch (Exception)
            {
                // Silently fail
            }
        }

        private bool IsTokenExpired()
        {
            // Returns true from the expiry instant onward. For example, with expiryMinutes = 60 it
            // turns true one hour after SetAuthToken was called.
            return string.IsNullOrEmpty(_authToken) || DateTime.Now >= _tokenExpiryTime;
        }

        /// <summary>
        /// Internal, so it can be called directly as well as from the timer. Every exception is
        /// swallowed, and the finally block clears _isProcessing on every exit, including the early
        /// returns.
        /// </summary>
        internal async Task PollForPrintJobs()
        {
            if (_isProcessing)
            {
                return; // Skip if already processing
            }

            _isProcessing = true;

            try
            {
                // Check if token is expired
                bool tokenExpired = IsTokenExpired();
                if (tokenExpired)
                {
                    // Returns before any HTTP request is made. The finally block below still
                    // clears _isProcessing.
                    return; // Skip polling until a valid token is set
                }

                var url = $"{_apiBaseUrl}/api/print-queue/pending";
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                // Always send outlet ID header
                request.Headers.Add("X-Outlet-Id", _outletId);
                // Send token if available, but don't fail if not available
                if (!string.IsNullOrEmpty(_authToken))
                {
                    request.Headers.Add("Authorization", $"Bearer {_authToken}");
                }

                HttpResponseMessage response;
                try
                {
                    response = await _httpClient.SendAsync(request);
                }
                catch (HttpRequestException)
                {
                    // Network error - will retry next cycle
                    return;
                }
                
                if (!response.IsSuccessStatusCode)
                {
                    // If 401, token expired - clear it
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        // Only the in-memory token is cleared, and the registry copy is left as it
                        // was. Every later tick then returns at the expiry check until
                        // SetAuthToken is called again.
                        _authToken = null;
                    }
                    return; // Skip this cycle if failed
                }

                var content = await response.Content.ReadAsStringAsync();
                // The body is expected to look like {"success": true, "jobs": [...]}. A non-JSON
                // body, or a success value that is not a boolean, throws, and the outer catch
                // absorbs it.
                using var jsonDoc = JsonDocument.Parse(content);

                if (!jsonDoc.RootElement.TryGetProperty("success", out var success) || 
                    !success.GetBoolean())
                {
                    return;
                }

                if (!jsonDoc.RootElement.TryGetProperty("jobs", out var jobsElement))
                {
                    return;
                }

                // Case-insensitive matching lets "id" and "type" bind to Id and Type, while the
                // other fields use explicit names. A JSON null for jobs gives a null list.
                var jobs = JsonSerializer.Deserialize<List<PrintJob>>(jobsElement.GetRawText(), 
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (jobs == null || jobs.Count == 0)
                {
                    return; // No pending jobs
                }

                // Process each job
                foreach (var job in jobs)
                {
                    // Skip if already processed
                    lock (_processedJobIds)
                    {
                        // Ids already recorded are skipped. This also covers jobs the server still
                        // lists because an earlier completed or failed report never got through.
                        if (_processedJobIds.ContainsKey(job.Id))
                        {
                            continue;
                        }
                    }

                    // The id is recorded once processing returns, whether the print succeeded or
                    // failed. This client does not retry that job again while the entry lasts,
                    // which is 24 hours.
                    await ProcessPrintJob(job);
                    // Mark as processed with timestamp
                    lock (_processedJobIds) _processedJobIds[job.Id] = DateTime.Now;
                    
                    // Clean up old jobs periodically (every 50 jobs to reduce I/O)
                    if (_processedJobIds.Count % 50 == 0)
                    {
                        // Runs whenever the count is a multiple of 50. For example, 49 stored
                        // entries plus this new one makes 50, so old ids are pruned and the record
                        // is saved.
                        CleanupOldProcessedJobs();
                        SaveProcessedJobIds();
                    }
                }
            }
            catch (HttpRequestException)
            {
                // Network error - will retry next cycle
                // Silently fail to avoid spamming logs
            }
            catch (Exception)
            {
                // Other errors - will retry next cycle
                // Silently fail to avoid spamming logs
            }
            finally
            {
                // Runs on every exit path, so the next tick can poll again.
                _isProcessing = false;
            }
        }

        /// <summary>
        /// For the paths shown, each job ends in one report: completed after the first successful
        /// printer, otherwise failed with a reason. Exceptions become a failed report carrying the
        /// exception message.
        /// </summary>
        private async Task ProcessPrintJob(PrintJob job)
        {
            // Convert JsonElement to string, handling if print_data is already an object
            string? printData;
            try
            {
                // Re-serializes print_data to JSON text whatever its JSON kind: an object becomes
                // object text, and a string becomes a quoted JSON string. An absent property
                // leaves it null, and the job is reported failed.
                printData = job.PrintData.HasValue 
                    ? JsonSerializer.Serialize(job.PrintData.Value)
                    : null;
                    
                if (string.IsNullOrEmpty(printData))
                {
                    await MarkJobAsFailed(job.Id, "No print data provided");
                    return;
                }

                // Determine which printer was used and try to print
                bool printSuccess = false;
                
                // Only "kot" and "bill" (in any letter case) are handled. Any other type, or a
                // null type, is reported failed below, as is a job that no printer printed.
                if (job.Type?.ToLower() == "kot")
                {
                    // Try USB first, then Network
                    if (HasUSBKOTPrinter())
                    {
                        // Execute print on UI thread
                        printSuccess = await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            // The USB print methods return Task<bool>, so InvokeAsync yields a
                            // nested task. Unwrap awaits the inner task, so success reflects the
                            // finished print rather than just the dispatch. The catch returns
                            // Task.FromResult(false) to keep both branches the same type.
                            try
                            {
                                return _printHandler.PrintKOTToUSB(printData);
                            }
                            catch
                            {
                                return Task.FromResult(false);
                            }
                        }).Task.Unwrap();
                        // A USB failure returns false, so the network printer gets a chance
                        // before the job is reported failed.
                        if (printSuccess)
                        {
                            await MarkJobAsCompleted(job.Id);
                            return;
                        }
                    }
                    
                    // printSuccess is false whenever this line is reached, so the network printer
                    // is tried when no USB printer is configured or the USB print returned false.
                    if (HasNetworkKOTPrinter() && !printSuccess)
                    {
                        // The network print method returns a plain bool on the UI thread, so no
                        // Unwrap is needed.
                        printSuccess = await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                return _printHandler.PrintKOTToNetwork(printData);
                            }
                            catch
                            {
                                return false;
                            }
                        });
                        if (printSuccess)
                        {
                            await MarkJobAsCompleted(job.Id);
                            return;
                        }
                    }
                    
                    // Neither worked
                }
                else if (job.Type?.ToLower() == "bill")
                {
                    // Try USB first, then Network
                    if (HasUSBBillPrinter())
                    {
                        // Same unwrapping as the kot USB branch, because PrintBillToUSB also
                        // returns Task<bool>.
                        printSuccess = await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                return _printHandler.PrintBillToUSB(printData);
                            }
                            catch
                            {
                                return Task.FromResult(false);
                            }
                        }).Task.Unwrap();
                        if (printSuccess)
                        {
                            await MarkJobAsCompleted(job.Id);
                            return;
                        }
                    }
                    
                    if (HasNetworkBillPrinter() && !printSuccess)
                    {
                        // The bill network print runs like the kot network print: a synchronous
                        // bool on the dispatcher, with false on exception.
                        printSuccess = await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                return _printHandler.PrintBillToNetwork(printData);
                            }
                            catch
                            {
                                return false;
                            }
                        });
                        if (printSuccess)
                        {
                            await MarkJobAsCompleted(job.Id);
                            return;
                        }
                    }
                    
                    // Neither worked
                }

                // A kot or bill job reaching here had no configured printer or had every attempt
                // return false. Any other type, including null, is reported as unknown.
                await MarkJobAsFailed(job.Id, job.Type?.ToLower() is "kot" or "bill" ? "No configured printer printed the job" : $"Unknown print job type: {job.Type}");
            }
            catch (Exception ex)
            {
                // Serialization and dispatcher errors are reported with the exception message.
                // Print errors themselves come back as false from the dispatcher lambdas.
                await MarkJobAsFailed(job.Id, ex.Message);
            }
        }

        /// <summary>
        /// Reads the registry on every call and checks only that a printer name is stored, not that
        /// the printer is reachable. A registry error counts as not configured.
        /// </summary>
        private bool HasUSBKOTPrinter()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);
                var printer = key?.GetValue("kot_printer")?.ToString();
                return !string.IsNullOrEmpty(printer);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same check for the bill_printer value.
        /// </summary>
        private bool HasUSBBillPrinter()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);
                var printer = key?.GetValue("bill_printer")?.ToString();
                return !string.IsNullOrEmpty(printer);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same check for the network_kot_printer value.
        /// </summary>
        private bool HasNetworkKOTPrinter()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);
                var printer = key?.GetValue("network_kot_printer")?.ToString();
                return !string.IsNullOrEmpty(printer);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same check for the network_bill_printer value.
        /// </summary>
        private bool HasNetworkBillPrinter()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);
                var printer = key?.GetValue("network_bill_printer")?.ToString();
                return !string.IsNullOrEmpty(printer);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Makes up to 3 attempts, waiting 1 second after the first failure and 2 seconds after the
        /// second. An exception other than HttpRequestException ends the loop at once. Nothing
        /// escapes, so the caller cannot tell whether the report arrived.
        /// </summary>
        private async Task MarkJobAsCompleted(int jobId)
        {
            int maxRetries = 3;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    var completedUrl = $"{_apiBaseUrl}/api/print-queue/{jobId}/completed";
                    // A new request is built on every attempt because an HttpRequestMessage cannot
                    // be sent twice.
                    var request = new HttpRequestMessage(HttpMethod.Post, completedUrl);
                    if (!string.IsNullOrEmpty(_authToken))
                    {
                        request.Headers.Add("Authorization", $"Bearer {_authToken}");
                    }
                    request.Headers.Add("X-Outlet-Id", _outletId);
                    
                    var response = await _httpClient.SendAsync(request);
                    
                    if (response.IsSuccessStatusCode)
                    {
                        break; // Success, exit retry loop
                    }
                    else if (attempt < maxRetries)
                    {
                        // Temporary error - retry after delay
                        await Task.Delay(1000 * attempt);
                    }
                }
                catch (HttpRequestException)
                {
                    if (attempt < maxRetries)
                    {
                        await Task.Delay(1000 * attempt);
                    }
                }
                catch (Exception)
                {
                    break; // Other errors - don't retry
                }
            }
        }

        /// <summary>
        /// Uses the same 3-attempt, 1s-then-2s retry pattern as MarkJobAsCompleted, posting a JSON
        /// body {"error": "..."}. The content and request are rebuilt on every attempt.
        /// </summary>
        private async Task MarkJobAsFailed(int jobId, string error)
        {
            int maxRetries = 3;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    var failedUrl = $"{_apiBaseUrl}/api/print-queue/{jobId}/failed";
                    var content = new StringContent(
                        JsonSerializer.Serialize(new { error = error }),
                        Encoding.UTF8,
                        "application/json"
                    );

                    var request = new HttpRequestMessage(HttpMethod.Post, failedUrl)
                    {
                        Content = content
                    };
                    if (!string.IsNullOrEmpty(_authToken))
                    {
                        request.Headers.Add("Authorization", $"Bearer {_authToken}");
                    }
                    request.Headers.Add("X-Outlet-Id", _outletId);
                    
                    var response = await _httpClient.SendAsync(request);
                    
                    if (response.IsSuccessStatusCode)
                    {
                        break; // Success, exit retry loop
                    }
                    else if (attempt < maxRetries)
                    {
                        // Temporary error - retry after delay
                        await Task.Delay(1000 * attempt);
                    }
                }
                catch (HttpRequestException)
                {
                    if (attempt < maxRetries)
                    {
                        await Task.Delay(1000 * attempt);
                    }
                }
                catch (Exception)
                {
                    break; // Other errors - don't retry
                }
            }
        }

        /// <summary>
        /// Stop persists the settings and id record before the shared HttpClient is disposed.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _httpClient?.Dispose();
        }

        /// <summary>
        /// The shape of each item in the server's jobs array. Id and Type bind by case-insensitive
        /// name, and the remaining properties by their snake_case JSON names.
        /// </summary>
        private class PrintJob
        {
            public int Id { get; set; }
            public string? Type { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("print_data")]
            public JsonElement? PrintData { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("order_number")]
            public string? OrderNumber { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("retry_count")]
            public int RetryCount { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("created_at")]
            public string? CreatedAt { get; set; }
        }
    }
}
