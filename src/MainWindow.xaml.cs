/*
 * Hosts a web billing dashboard inside a WebView2 control and connects it to local hardware and
 * services. Startup runs in a fixed order from the Loaded event: license check, an optional
 * monthly cache purge, WebView2 setup with host objects and print services, polyfill injection,
 * order sync server start, then the first navigation. Navigation and DOMContentLoaded events then
 * drive the server reachability notices, a retry timer and a Print Server auto-start that takes an
 * auth token from the page session. The order sync server reaches the page's storage through
 * callbacks that run scripts on the UI thread and poll window globals for results. Shared flags
 * such as _isWebViewReady, _isServerReachable and _isShowingFallback gate these paths.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using BrinoNix.Bluetooth;
using BrinoNix.Services;

namespace BrinoNix
{
    [SupportedOSPlatform("windows10.0.17763.0")]
    public partial class MainWindow : Window
    {
        /// <summary>
        /// InitializeOrderSyncServerAsync creates this once, on port 3000. It stays null until
        /// then, and it also stays null if construction throws, which is why every use is
        /// null-checked.
        /// </summary>
        private LocalOrderSyncServer? _orderSyncServer;
        /// <summary>
        /// Each window field here holds at most one open instance. The Closed handler that sets the
        /// window up resets the field to null, so the next click builds a fresh window instead of
        /// activating a closed one.
        /// </summary>
        private PrintServerWindow? _printServerWindow;
        private Window? _usbPrinterConfigWindow;
        private Window? _networkPrinterConfigWindow;
        private Window? _bluetoothPrinterConfigWindow;
        /// <summary>
        /// Tracks whether this window started the order sync server. It is set after StartAsync
        /// returns and cleared on Stop or on a failed start. The status text reads it whenever the
        /// Print Server is not enabled.
        /// </summary>
        private bool _isServerRunning = false;
        /// <summary>
        /// These three services are created in InitializeWebView2Async, after the WebView2 core
        /// exists. The print handler is built from the CoreWebView2 and the print service from the
        /// print handler, so that order is fixed. Before setup they are null, and the config
        /// windows opened early receive null.
        /// </summary>
        private BluetoothManager? _bluetoothManager;
        private PrintHandler? _printHandler;
        private WebSocketPrintService? _webSocketPrintService;
        /// <summary>
        /// Goes true right after EnsureCoreWebView2Async succeeds and never returns to false. Every
        /// script call and navigation checks it first, so calls made before setup become no-ops or
        /// return empty results.
        /// </summary>
        private bool _isWebViewReady = false;
        
        /// <summary>
        /// One client is reused for every reachability probe and disposed in OnClosed.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Base for the first navigation and for reachability probes. Probes use only its scheme
        /// and host. NavigationCompleted compares the current page against it as a case-insensitive
        /// prefix.
        /// </summary>
        private readonly string _billingUrl = "https://pos.example/dashboard";
        /// <summary>
        /// Starts true, so nothing counts as offline before the first probe. It is written both
        /// from UI-thread handlers and from Task.Run bodies after each
        /// CheckBillingServerReachableAsync.
        /// </summary>
        private bool _isServerReachable = true; // Track server reachability
        private bool _isShowingFallback = false; // Track if fallback is displayed
        /// <summary>
        /// The constructor creates this timer with a 5-second interval but does not start it. Its
        /// only Start call is in the NavigationCompleted success branch.
        /// </summary>
        private DispatcherTimer? _retryTimer; // Retry timer for server connection
        
        // License management
        private LicenseKeyManager? _licenseManager;

        /// <summary>
        /// The constructor only wires events and the timer. All async work waits for Loaded, when
        /// the window is shown and can serve as Owner of the license dialog.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            
            // Check license before initializing
            this.Loaded += async (s, e) =>
            {
                // A failed license check closes the window and skips all WebView2 and server
                // setup. CheckLicenseOnStartupAsync returns true in every other case, including
                // when it throws internally.
                if (!await CheckLicenseOnStartupAsync())
                {
                    this.Close();
                    return;
                }
                
                await InitializeApplicationAsync();
            };
            
            // While running, the timer's ticks re-navigate to the billing site as long as the
            // server is unreachable and the fallback page or a blank page is shown (see
            // RetryTimer_Tick).
            _retryTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _retryTimer.Tick += RetryTimer_Tick;
            
            // Monitor network availability
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        }
        
        // Flag to track if cache should be cleared after WebView2 is ready
        private bool _shouldClearCachesOnLoad = false;
        
        /// <summary>
        /// Check if cache should be cleared automatically (monthly)
        /// </summary>
        private async Task CheckAndClearCacheIfNeededAsync()
        {
            try
            {
                // CreateSubKey opens the key or creates it when it is missing, so a first run gets
                // an empty key with no stored date. The key lives under the current user, so each
                // Windows account keeps its own monthly schedule.
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\DorviroSyterel\Cache");
                if (key == null)
                    return;
                
                // Get last cache clear date
                DateTime lastClearDate = DateTime.MinValue;
                // The date is written below in round-trip "O" format. A missing, empty or
                // unparsable value leaves lastClearDate at MinValue, which forces a clear.
                var lastClearValue = key.GetValue("LastCacheClearDate")?.ToString();
                
                if (!string.IsNullOrEmpty(lastClearValue) && 
                    DateTime.TryParse(lastClearValue, out var parsedDate))
                {
                    lastClearDate = parsedDate;
                }
                
                var now = DateTime.Now;
                // Example: a date stored 40 days ago gives 40 >= 30, so caches are purged and the
                // stored date moves to now. A date 29.5 days ago gives no purge. The MinValue test
                // is separate, so a first run always clears whatever the subtraction gives.
                var daysSinceLastClear = (now - lastClearDate).TotalDays;
                
                // Clear cache if it's been more than 30 days (approximately 1 month)
                if (lastClearDate == DateTime.MinValue || daysSinceLastClear >= 30)
                {
                    Console.WriteLine($"🗑️ Clearing cache automatically (last cleared: {(lastClearDate == DateTime.MinValue ? "never" : lastClearDate.ToString("yyyy-MM-dd"))})");
                    // ClearAllCachesAsync swallows its own errors. The new date is therefore
                    // written even when some folders could not be deleted, and the next purge
                    // waits another 30 days.
                    await ClearAllCachesAsync();
                    
                    // Update last clear date
                    key.SetValue("LastCacheClearDate", now.ToString("O"));
                    Console.WriteLine($"✅ Cache cleared successfully. Next clear: {now.AddDays(30):yyyy-MM-dd}");
                }
            }
            catch (Exception ex)
            {
                // A registry or purge error is only logged, and startup still goes on to WebView2
                // setup.
                Console.WriteLine($"⚠️ Error checking/clearing cache: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Clear all WebView2 caches automatically (comprehensive version)
        /// </summary>
        private async Task ClearAllCachesAsync()
        {
            // InitializeApplicationAsync runs this before CoreWebView2Environment.CreateAsync, so
            // no browser process of this session holds these folders yet. The path built here must
            // match the user data folder InitializeWebView2Async passes to WebView2, or the
            // deletes hit a folder WebView2 never uses.
            try
            {
                // Clear caches BEFORE WebView2 is fully initialized
                // This method clears the cache directories directly from disk
                // Browser stores are also cleared after WebView2 is ready via JavaScript
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrinoNix",
                    "WebView2");
                    
                if (!Directory.Exists(userDataFolder))
                {
                    // Directory doesn't exist yet, will be created on WebView2 initialization
                    // Set flag to clear after initialization
                    _shouldClearCachesOnLoad = true;
                    return;
                }
                
                try
                {
                    // 1. Clear HTTP cache directory (can be done without WebView2)
                    var cacheFolders = new[]
                    {
                        Path.Combine(userDataFolder, "Cache"),
                        Path.Combine(userDataFolder, "Code Cache"),
                        Path.Combine(userDataFolder, "GPUCache"),
                        Path.Combine(userDataFolder, "ShaderCache")
                    };
                    
                    // Each folder is deleted on its own with its errors ignored, so a locked or
                    // vanished folder does not stop the remaining ones from being removed.
                    foreach (var cacheFolder in cacheFolders)
                    {
                        if (Directory.Exists(cacheFolder))
                        {
                            try
                            {
                                Directory.Delete(cacheFolder, true);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    
                    // 2. Clear IndexedDB directory (can be done without WebView2)
                    var indexedDBFolder = Path.Combine(userDataFolder, "IndexedDB");
                    // Removing this folder drops every IndexedDB database the pages stored. The
                    // order callbacks in InitializeOrderSyncServerAsync read and write orders
                    // through IndexedDB functions.
                    if (Directory.Exists(indexedDBFolder))
                    {
                        try
                        {
                            Directory.Delete(indexedDBFolder, true);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    
                    // 3. Clear localStorage and sessionStorage directories (can be done without WebView2)
                    var storageFolders = new[]
                    {
                        Path.Combine(userDataFolder, "Local Storage"),
                        Path.Combine(userDataFolder, "Session Storage")
                    };
                    
                    // Local Storage is deleted as a whole here. The script in
                    // ClearWebCachesViaJavaScriptAsync instead keeps three named keys when it
                    // clears the same store.
                    foreach (var storageFolder in storageFolders)
                    {
                        if (Directory.Exists(storageFolder))
                        {
                            try
                            {
                                Directory.Delete(storageFolder, true);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                
                // Set flag to also clear browser data via JavaScript after WebView2 is ready
                _shouldClearCachesOnLoad = true;
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Combined initialization
        /// </summary>
        private async Task InitializeApplicationAsync()
        {
            // Check and clear cache automatically if it's time (monthly)
            await CheckAndClearCacheIfNeededAsync();
            
            // Then, initialize WebView2
            await InitializeWebView2Async();
        }

        private async Task<bool> CheckLicenseOnStartupAsync()
        {
            try
            {
                _licenseManager = new LicenseKeyManager();
                // Validation runs before any WebView2 or server setup. An invalid result opens the
                // activation dialog once.
                var validationResult = await _licenseManager.ValidateLicenseAsync();
                
                if (!validationResult.IsValid)
                {
                    // Show license activation window
                    var licenseWindow = new LicenseKeyWindow();
                    // Owner makes the dialog modal over this window and lets CenterOwner place it
                    // over the main window.
                    licenseWindow.Owner = this;
                    licenseWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    var result = licenseWindow.ShowDialog();
                    
                    // Activation counts if the dialog returns true or sets IsLicenseActivated. The
                    // app closes only when both are missing.
                    if (result != true && !licenseWindow.IsLicenseActivated)
                    {
                        // User closed without activating
                        MessageBox.Show(
                            "License activation is required to use this application.",
                            "License Required",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        this.Close();
                        return false;
                    }
                    
                    // Re-validate after activation
                    validationResult = _licenseManager.ValidateLicense();
                    // After activation the license is checked again, this time with the
                    // synchronous ValidateLicense. A result that is still invalid shows its own
                    // message and closes the app.
                    if (!validationResult.IsValid)
                    {
                        MessageBox.Show(
                            validationResult.Message,
                            "License Validation Failed",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        this.Close();
                        return false;
                    }
                }
                
                // Check if license is expired
                if (validationResult.ExpiryDate.HasValue && DateTime.Now > validationResult.ExpiryDate.Value)
                {
                    // A result can be valid yet carry an ExpiryDate earlier than the local clock.
                    // That case shows this notice and the dialog. The dialog's return value is not
                    // consulted: the app continues only if the re-check afterwards reports valid.
                    MessageBox.Show(
                        $"Your license has expired on {validationResult.ExpiryDate.Value:yyyy-MM-dd}. Please activate a new license.",
                        "License Expired",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    
                    // Show activation window
                    var licenseWindow = new LicenseKeyWindow();
                    licenseWindow.Owner = this;
                    licenseWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    licenseWindow.ShowDialog();
                    
                    // Re-validate
                    validationResult = await _licenseManager.ValidateLicenseAsync();
                    if (!validationResult.IsValid)
                    {
                        this.Close();
                        return false;
                    }
                }
                
                // Show warning if license is expiring soon (within 7 days)
                if (validationResult.DaysRemaining > 0 && validationResult.DaysRemaining <= 7)
                {
                    // A DaysRemaining of 1 to 7 shows this reminder. A value of 0, or of 8 and
                    // above, shows nothing, and startup goes on either way.
                    MessageBox.Show(
                        $"Your license will expire in {validationResult.DaysRemaining} day(s). Please renew your license soon.",
                        "License Expiring Soon",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                
                // License is valid
                _ = validationResult.Type;
                return true;
            }
            catch (Exception ex)
            {
                // If license check fails, show error but allow app to continue
                MessageBox.Show(
                    $"Error checking license: {ex.Message}\n\nApplication will continue, but please activate a valid license.",
                    "License Check Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return true; // Allow app to continue even if license check fails
            }
        }

        /// <summary>
        /// Clear web caches via JavaScript after WebView2 is initialized
        /// </summary>
        private async Task ClearWebCachesViaJavaScriptAsync()
        {
            try
            {
                // Returns at once until WebView2 is ready. Its only caller is a DOMContentLoaded
                // handler, which runs after setup has set the flag.
                if (!_isWebViewReady || webView.CoreWebView2 == null)
                    return;
                    
                // The script runs in the current page's origin, so it reaches only that origin's
                // IndexedDB, storage, caches and service workers. It copies three named
                // localStorage keys out and writes them back after clearing. deleteDatabase calls
                // are not awaited, and each step logs its failure and moves on.
                var clearScript = @"
                    (async function() {
                        try {
                            console.log('🗑️ Starting automatic cache clear...');
                            
                            // 1. Clear IndexedDB
                            try {
                                const databases = await indexedDB.databases();
                                for (const db of databases) {
                                    if (db.name) {
                                        indexedDB.deleteDatabase(db.name);
                                        console.log('✅ Deleted IndexedDB:', db.name);
                                    }
                                }
                            } catch (e) {
                                console.warn('⚠️ Error clearing IndexedDB:', e);
                            }
                            
                            // 2. Clear localStorage (except critical items)
                            try {
                                const criticalKeys = ['print_server_token', 'auth_token', 'user_preferences'];
                                const keysToKeep = {};
                                criticalKeys.forEach(key => {
                                    const value = localStorage.getItem(key);
                                    if (value) {
                                        keysToKeep[key] = value;
                                    }
                                });
                                localStorage.clear();
                                // Restore critical keys
                                Object.keys(keysToKeep).forEach(key => {
                                    localStorage.setItem(key, keysToKeep[key]);
                                });
                                console.log('✅ Cleared localStorage (preserved critical items)');
                            } catch (e) {
                                console.warn('⚠️ Error clearing localStorage:', e);
                            }
                            
                            // 3. Clear sessionStorage
                            try {
                                sessionStorage.clear();
                                console.log('✅ Cleared sessionStorage');
                            } catch (e) {
                                console.warn('⚠️ Error clearing sessionStorage:', e);
                            }
                            
                            // 4. Clear Service Worker cache
                            try {
                                if ('caches' in window) {
                                    const cacheNames = await caches.keys();
                                    await Promise.all(
                                        cacheNames.map(cacheName => {
                                            console.log('🗑️ Deleting cache:', cacheName);
                                            return caches.delete(cacheName);
                                        })
                                    );
                                    console.log('✅ Cleared Service Worker caches');
                                }
                            } catch (e) {
                                console.warn('⚠️ Error clearing Service Worker cache:', e);
                            }
                            
                            // 5. Unregister Service Workers
                            try {
                                if ('serviceWorker' in navigator) {
                                    const registrations = await navigator.serviceWorker.getRegistrations();
                                    await Promise.all(
                                        registrations.map(registration => {
                                            console.log('🗑️ Unregistering Service Worker:', registration.scope);
                                            return registration.unregister();
                                        })
                                    );
                                    console.log('✅ Unregistered Service Workers');
                                }
                            } catch (e) {
                                console.warn('⚠️ Error unregistering Service Workers:', e);
                            }
                            
                            console.log('✅ Automatic cache clear completed');
                            return 'success';
                        } catch (e) {
                            console.error('❌ Error during cache clear:', e);
                            return 'error: ' + e.message;
                        }
                    })();
                ";
                
                // ExecuteScriptAsync completes once the top-level expression is evaluated. The
                // async function returns a promise, so clearing may still be running in the page
                // when this line logs.
                await webView.CoreWebView2.ExecuteScriptAsync(clearScript);
                Console.WriteLine("✅ Web caches cleared via JavaScript");
            }
            catch (Exception)
            {
            }
        }

        private async Task InjectPolyfill()
        {
            try
            {
                if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0))
                {
                    // Load the polyfill that exposes hardware access (Bluetooth/printing) to the page
                    var polyfillPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView", "webview-polyfill.js");
                    
                    // The file is read from the WebView folder next to the executable. Registering
                    // it with AddScriptToExecuteOnDocumentCreatedAsync makes it run before page
                    // scripts in every document created afterwards, including later navigations.
                    if (File.Exists(polyfillPath))
                    {
                        var polyfillScript = await File.ReadAllTextAsync(polyfillPath);
                        await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(polyfillScript);
                    }
                    else
                    {
                        // Warn the user and fall back to a minimal polyfill
                        MessageBox.Show("Critical: webview-polyfill.js is missing from the output directory. Bluetooth and printing features will not work. Please ensure the file is present in the WebView folder and set to 'Copy if newer' in project properties.", "Polyfill Missing", MessageBoxButton.OK, MessageBoxImage.Error);
                        
                        // Without the file, the fallback script only makes sure
                        // window.chrome.webview.hostObjects exists as an object, so page code that
                        // touches those properties does not fail on an undefined parent.
                        var minimalPolyfill = "(function(){if(!window.chrome)window.chrome={};if(!chrome.webview)chrome.webview={};if(!chrome.webview.hostObjects)chrome.webview.hostObjects={};})();";
                        await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(minimalPolyfill);
                    }
                }
                else
                {
                    // On older Windows builds only this message is shown, and no script is
                    // registered.
                    MessageBox.Show("WebView2 features require Windows 10 version 1809 or later.", "Unsupported OS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // The error is shown but not rethrown, so InitializeWebView2Async goes on to start
                // the order server and navigate.
                MessageBox.Show($"Error injecting polyfill: {ex.Message}", "Polyfill Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task InitializeWebView2Async()
        {
            try
            {
                if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0))
                {
                    // This per-user folder under LocalApplicationData keeps cookies and storage
                    // across runs. ClearAllCachesAsync deletes subfolders of this same path.
                    var userDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BrinoNix",
                        "WebView2");
                    
                    Directory.CreateDirectory(userDataFolder);
                    
                    // A null browser folder uses the installed WebView2 runtime. The explicit user
                    // data folder replaces the default location next to the executable.
                    var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                    // No CoreWebView2 member may be touched before this finishes. If it throws,
                    // the outer catch shows the error, none of the setup below runs, and
                    // _isWebViewReady stays false.
                    await webView.EnsureCoreWebView2Async(environment);
                    
                    // Registered before the polyfill, so it runs first in every new document and
                    // leaves hostObjects.sync defined as at least an empty object.
                    await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.chrome.webview.hostObjects.sync = window.chrome.webview.hostObjects.sync || {};");
                    
                    // Mark WebView as ready early to prevent race conditions
                    _isWebViewReady = true;
                    
                    // Default script dialogs let page alert and confirm calls show native boxes.
                    // Web messaging stays enabled for the WebMessageReceived handler below.
                    var settings = webView.CoreWebView2.Settings;
                    settings.AreDefaultScriptDialogsEnabled = true;
                    settings.IsStatusBarEnabled = false;
                    settings.IsWebMessageEnabled = true;
                    
                    // SECURITY: Allow the order sync server's self-signed certificate for local network connections (localhost and private ranges)
                    webView.CoreWebView2.ServerCertificateErrorDetected += (sender, args) =>
                    {
                        try
                        {
                            Console.WriteLine($"🔐 ServerCertificateErrorDetected: {args.RequestUri}");
                            Console.WriteLine($"   Error Status: {args.ErrorStatus}");
                            Console.WriteLine($"   Certificate: {args.ServerCertificate?.Subject ?? "null"}");
                            
                            // Parse the URI to extract the host
                            Uri? uri = null;
                            try
                            {
                                // A RequestUri that cannot be parsed is cancelled outright instead
                                // of getting the default handling.
                                uri = new Uri(args.RequestUri);
                            }
                            catch (Exception)
                            {
                                // If URI parsing fails, cancel
                                args.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                                return;
                            }
                            
                            // The host is lower-cased so the name checks ignore case. Both the
                            // bare and the bracketed ::1 spellings are listed, so the loopback
                            // test matches whichever form Uri.Host returns.
                            string host = uri.Host.ToLower();
                            
                            // Check if it's a local network connection
                            // Allow localhost (127.0.0.1, ::1, localhost) and private network ranges (192.168.x.x, 10.x.x.x, 172.16-31.x.x)
                            bool isLocalhost = host == "localhost" || 
                                              host == "127.0.0.1" || 
                                              host == "::1" ||
                                              host == "[::1]";
                            
                            // Only a literal IP address counts, so a name such as 10.example.com does not
                            bool isPrivateNetwork = System.Net.IPAddress.TryParse(host, out _) &&
                                                   (host.StartsWith("192.168.") || 
                                                   host.StartsWith("10.") ||
                                                   (host.StartsWith("172.") && 
                                                    int.TryParse(host.Split('.')[1], out int secondOctet) && 
                                                    secondOctet >= 16 && secondOctet <= 31));
                            
                            // Check if port is 3000 (our local order sync server)
                            bool isLocalServer = uri.Port == 3000;
                            
                            // Check if this is our self-signed certificate (contains our subject name)
                            bool isOurCertificate = args.ServerCertificate?.Subject?.Contains("LocalOrderSync", StringComparison.OrdinalIgnoreCase) ?? false;
                            
                            if ((isLocalhost || isPrivateNetwork) && isLocalServer && isOurCertificate)
                            {
                                // Allow our self-signed certificate for an order sync server on this machine or the local network
                                Console.WriteLine($"✅ Allowing self-signed certificate for local network: {args.RequestUri}");
                                Console.WriteLine($"   Host: {host}, Port: {uri.Port}, IsLocalhost: {isLocalhost}, IsPrivateNetwork: {isPrivateNetwork}");
                                args.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
                            }
                            else
                            {
                                // Use default handling for all other certificate errors
                                Console.WriteLine($"⚠️ Certificate error for non-local network or unknown certificate: {args.RequestUri}");
                                Console.WriteLine($"   Host: {host}, Port: {uri.Port}, Certificate Subject: {args.ServerCertificate?.Subject ?? "null"}");
                                // Default hands the certificate error back to WebView2's normal
                                // handling.
                                args.Action = CoreWebView2ServerCertificateErrorAction.Default;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"❌ Error handling certificate error: {ex.Message}");
                            Console.WriteLine($"   Stack trace: {ex.StackTrace}");
                            // Any exception while deciding also falls back to Default, so an error
                            // here never allows a certificate.
                            args.Action = CoreWebView2ServerCertificateErrorAction.Default;
                        }
                    };
                    
                    // Initialize Bluetooth manager
                    _bluetoothManager = new BluetoothManager();
                    
                    // Page script reaches this object as chrome.webview.hostObjects.bluetooth. It
                    // is added before the first Navigate call further down.
                    webView.CoreWebView2.AddHostObjectToScript("bluetooth", _bluetoothManager);

                    // Initialize print handler
                    _printHandler = new PrintHandler(webView.CoreWebView2);
                    if (_bluetoothManager != null)
                    {
                        // The print handler is given the same manager instance that the page sees
                        // through the bluetooth host object.
                        _printHandler.SetBluetoothManager(_bluetoothManager);
                    }
                    webView.CoreWebView2.AddHostObjectToScript("printHandler", _printHandler);
                    
                    // Initialize Print Server service
                    _webSocketPrintService = new WebSocketPrintService(_printHandler);
                    // Connection state changes repaint the Print Server button and status text
                    // through WebSocketPrintService_ConnectionStateChanged.
                    _webSocketPrintService.ConnectionStateChanged += WebSocketPrintService_ConnectionStateChanged;
                    
                    // Show the initial Print Server status
                    var isActuallyRunning = _webSocketPrintService.IsEnabled && 
                                          (_webSocketPrintService.IsConnected || _webSocketPrintService.IsFallbackMode);
                    // "Running" means enabled and either connected or in fallback mode. The same
                    // test is repeated wherever the button is refreshed, so any change to it must
                    // be made in each place.
                    UpdatePrintServerButtonStatus(isActuallyRunning);
                    UpdatePrintServerStatusText();

                    // Try to auto-start the Print Server whenever a page has loaded (e.g. after login)
                    webView.CoreWebView2.DOMContentLoaded += async (sender, args) =>
                    {
                        // Delay to allow Alpine.js components to initialize
                        await Task.Delay(2000);
                        // This handler runs on every DOMContentLoaded, not just once.
                        // StartPrintServerAutoAsync returns early while the service is enabled, so
                        // later page loads only retry after a start that failed or was skipped,
                        // for example before login.
                        await StartPrintServerAutoAsync();
                    };
                    
                    // Add WebMessageReceived handler
                    webView.CoreWebView2.WebMessageReceived += (sender, args) =>
                    {
                        try
                        {
                            // Incoming page messages are only logged. Nothing replies to them or
                            // acts on them here.
                            var message = args.TryGetWebMessageAsString();
                            Console.WriteLine($"[C#] 📨 WebMessageReceived: {message}");
                            Console.WriteLine($"[C#] 📨 Message length: {message?.Length ?? 0}");
                            Console.WriteLine($"[C#] 📨 Sender: {sender?.GetType().Name ?? "null"}");
                        }
                        catch (Exception)
                        {
                        }
                    };
                    
                    // The polyfill is registered before the first navigation, so the very first
                    // billing page already gets it.
                    await InjectPolyfill();

                    // The order sync server starts here with no user action. A failure is only
                    // logged, after which UpdateServerStatusUI shows Stopped.
                    await InitializeOrderSyncServerAsync();
                    UpdateServerStatusUI(_isServerRunning);
                    // First navigation. The reachability probe runs in the background after it
                    // starts.
                    NavigateToBillingSite();
                    
                    // Clear caches after WebView2 is initialized (if flag was set)
                    if (_shouldClearCachesOnLoad)
                    {
                        // Wait for WebView2 to be ready, then clear caches via JavaScript
                        webView.CoreWebView2.DOMContentLoaded += async (sender, args) =>
                        {
                            // The handler stays attached: only the loads before the first clear may clear
                            if (!_shouldClearCachesOnLoad)
                                return;
                            // Wait a bit for page to fully load
                            await Task.Delay(2000);
                            // The flag is reset only after the script has run. That stops later
                            // page loads, which still reach this attached handler, from clearing
                            // again.
                            await ClearWebCachesViaJavaScriptAsync();
                            _shouldClearCachesOnLoad = false;
                        };
                    }
                    
                    // Every navigation result triggers a fresh reachability probe and a notice to
                    // the page. A failed load may swap in the waiting page. A successful load
                    // clears the fallback flag, and it either stops the retry timer or, when the
                    // fallback had been showing and the server is still down, starts it.
                    webView.CoreWebView2.NavigationCompleted += async (sender, args) =>
                    {
                        if (!args.IsSuccess)
                        {
                            // Check server reachability asynchronously (don't block UI)
                            var isReachable = await CheckBillingServerReachableAsync();
                            _isServerReachable = isReachable;
                            
                            // Notify bundled site about server status
                            await NotifyWebViewServerStatus(isReachable);
                            
                            // Check if we're already on the billing site (to prevent redirects)
                            var currentUrl = webView.CoreWebView2.Source ?? "";
                            // Example: a failed load while Source is empty or about:blank shows
                            // the waiting page and sets _isShowingFallback. A failed load whose
                            // Source is still a billing URL, or any other real page, is left in
                            // place.
                            if (!currentUrl.StartsWith(_billingUrl, StringComparison.OrdinalIgnoreCase) &&
                                (string.IsNullOrEmpty(currentUrl) || currentUrl == "about:blank"))
                            {
                                // Show simple fallback HTML (no redirect)
                                webView.CoreWebView2.NavigateToString("<html><body style='background: #f0f0f0; font-family: Arial; padding: 20px;'><h2>Waiting for connection...</h2><p>The application is trying to connect to the server.</p></body></html>");
                                _isShowingFallback = true;
                            }
                        }
                        else
                        {
                            // Page loaded successfully
                            var wasShowingFallback = _isShowingFallback;
                            // Loading the waiting page through NavigateToString also completes
                            // successfully and lands here. wasShowingFallback is then true, so if
                            // the server is still unreachable the retry timer below is started.
                            // Any later successful load clears the flag again.
                            _isShowingFallback = false;
                            
                            // Check server reachability and notify bundled site
                            // Important: Notify even when page loads successfully to ensure JavaScript variable is set
                            var wasOffline = !_isServerReachable;
                            var serverReachable = await CheckBillingServerReachableAsync();
                            _isServerReachable = serverReachable;
                            
                            if (serverReachable)
                            {
                                // A reachable server ends retrying, whatever page is shown.
                                _retryTimer?.Stop();
                                // If coming back online, notify and trigger sync after a delay
                                if (wasOffline)
                                {
                                    // Give the JavaScript a moment to be ready
                                    await Task.Delay(1000);
                                    // Both branches send the same notice. The offline-to-online
                                    // case only waits one second first so that page script has
                                    // time to get ready.
                                    await NotifyWebViewServerStatus(serverReachable);
                                }
                                else
                                {
                                    // Even if not coming back online, notify to ensure JavaScript variable is set
                                    await NotifyWebViewServerStatus(serverReachable);
                                }
                            }
                            else
                            {
                                // Server unreachable, restart retry timer in case we were showing fallback
                                if (wasShowingFallback)
                                {
                                    _retryTimer?.Start();
                                }
                                // Notify webpage that server is not reachable
                                await NotifyWebViewServerStatus(serverReachable);
                            }
                        }
                    };
                    
                    // Auto-start Print Server happens via the DOMContentLoaded handler above
                }
                else
                {
                    MessageBox.Show("WebView2 features require Windows 10 version 1809 or later.", "Unsupported OS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error initializing WebView2: {ex.Message}", "Initialization Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        private async Task<bool> CheckBillingServerReachableAsync()
        {
            try
            {
                // Only the scheme and host of _billingUrl are probed, which drops the dashboard
                // path and any non-default port. Any exception, including the 5-second
                // cancellation or a name lookup failure, counts as unreachable.
                var uri = new Uri(_billingUrl);
                var fullUrl = new Uri($"{uri.Scheme}://{uri.Host}");
                
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is never
                // read. Any final status outside 2xx counts as unreachable.
                using var response = await _httpClient.GetAsync(fullUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Notify WebView about server status (called when offline-first page loads or status changes)
        /// </summary>
        private async Task NotifyWebViewServerStatus(bool isReachable)
        {
            try
            {
                // Several callers run inside Task.Run, off the UI thread. CoreWebView2 may only be
                // used from the UI thread, so those calls are sent to the dispatcher.
                if (!Dispatcher.CheckAccess())
                {
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        await NotifyWebViewServerStatusInternal(isReachable);
                    });
                    return;
                }
                
                await NotifyWebViewServerStatusInternal(isReachable);
            }
            catch (Exception)
            {
                // Silently fail
            }
        }
        
        private async Task NotifyWebViewServerStatusInternal(bool isReachable)
        {
            try
            {
                // Notify WebView (non-blocking)
                if (_isWebViewReady && webView.CoreWebView2 != null)
                {
                    // bool.ToString gives True or False, and lower-casing turns it into a
                    // JavaScript literal. wasOffline is read before the global is overwritten.
                    // Example: the first true notice after a load finds the global undefined, so
                    // wasOffline is true, every sync function present runs and server-online
                    // fires. A second true notice finds true and does nothing more, which is why
                    // successful loads also notify.
                    var script = $@"
                        (function() {{
                            // Update the global variable for the prevention script
                            const wasOffline = !window.__serverReachable;
                            const isNowReachable = {isReachable.ToString().ToLower()};
                            window.__serverReachable = isNowReachable;
                            console.log('Server status updated:', window.__serverReachable);
                            
                            // If server just came back online, trigger sync
                            if (isNowReachable && wasOffline) {{
                                console.log('🌐 Server came back online - triggering order sync...');
                                
                                // Trigger sync functions if they exist
                                if (typeof handleOnlineStatus === 'function') {{
                                    handleOnlineStatus();
                                }}
                                
                                // Also trigger sync directly if available
                                if (typeof syncOfflineOrders === 'function') {{
                                    syncOfflineOrders();
                                }}
                                
                                // Trigger sync for pending operations
                                if (typeof syncPendingItemAdditions === 'function') {{
                                    syncPendingItemAdditions();
                                }}
                                
                                if (typeof syncStatusUpdates === 'function') {{
                                    syncStatusUpdates();
                                }}
                                
                                if (typeof syncOfflineLoyaltyPoints === 'function') {{
                                    syncOfflineLoyaltyPoints();
                                }}
                                
                                // Dispatch custom event for Alpine.js/Livewire to handle
                                window.dispatchEvent(new Event('server-online'));
                            }}
                        }})();
                    ";
                    await webView.CoreWebView2.ExecuteScriptAsync(script);
                }
            }
            catch (Exception)
            {
                // Silently fail - don't interrupt UI
            }
        }
        
        private void NavigateToBillingSite()
        {
            // Does nothing before WebView2 is ready, so retry ticks or network events that arrive
            // earlier are dropped.
            if (!_isWebViewReady || webView.CoreWebView2 == null)
                return;
                
            // Always navigate to billing URL - the offline-first.html handles fallback
            try
            {
                webView.CoreWebView2.Navigate(_billingUrl);
                
                // Check server reachability asynchronously and notify
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The probe runs on the thread pool while navigation proceeds. It updates
                        // _isServerReachable and sends its notice through the dispatcher-aware
                        // NotifyWebViewServerStatus.
                        var isReachable = await CheckBillingServerReachableAsync();
                        _isServerReachable = isReachable;
                        await NotifyWebViewServerStatus(isReachable);
                    }
                    catch (Exception)
                    {
                        // Silently fail
                    }
                });
            }
            catch (Exception)
            {
                // Silently fail - don't interrupt user
            }
        }
        
        /// <summary>
        /// Retry timer tick - checks server and reloads if available
        /// </summary>
        private void RetryTimer_Tick(object? sender, EventArgs e)
        {
            // DispatcherTimer ticks run on the UI thread every 5 seconds while the timer runs. A
            // tick acts only when the last probe said unreachable. Otherwise it does nothing until
            // NavigationCompleted stops the timer.
            if (_isWebViewReady && !_isServerReachable)
            {
                var currentUrl = webView.CoreWebView2?.Source ?? "";
                
                // Only retry if we're currently showing fallback or about:blank
                if (_isShowingFallback || string.IsNullOrEmpty(currentUrl) || currentUrl == "about:blank")
                {
                    // This navigation raises NavigationCompleted, which probes again and stops the
                    // timer once the server answers.
                    NavigateToBillingSite();
                }
                else
                {
                    // We're showing something else, stop the timer
                    _retryTimer?.Stop();
                }
            }
        }
        
        /// <summary>
        /// Handle network availability changes
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            // NetworkAvailabilityChanged can arrive on a thread-pool thread, so UI work goes
            // through Dispatcher.Invoke and NotifyWebViewServerStatus. A network being available
            // only means some interface works, so the billing server is still probed.
            if (e.IsAvailable)
            {
                // Network is available, check server
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var isReachable = await CheckBillingServerReachableAsync();
                        _isServerReachable = isReachable;
                        
                        // Server is back online, reload if the fallback is shown
                        if (isReachable && _isShowingFallback)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                NavigateToBillingSite();
                            });
                        }
                        // Always notify webpage about server status
                        await NotifyWebViewServerStatus(isReachable);
                    }
                    catch (Exception)
                    {
                        // Silently fail
                    }
                });
            }
            else
            {
                // Losing the network marks the server unreachable at once, without a probe.
                _isServerReachable = false;
                // Notify webpage that server is not available
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await NotifyWebViewServerStatus(false);
                    }
                    catch (Exception)
                    {
                        // Silently fail
                    }
                });
            }
        }

        private async void StartOrderSyncServer()
        {
            // As an async void method, an exception escaping it would go unobserved to the
            // dispatcher. The catch below reports the error and resets the status instead.
            try
            {
                if (_orderSyncServer == null)
                {
                    await InitializeOrderSyncServerAsync();
                }

                // InitializeOrderSyncServerAsync already starts the server and sets
                // _isServerRunning. When it has just created the server, this block is skipped and
                // the started message does not appear.
                if (_orderSyncServer != null && !_isServerRunning)
                {
                    await _orderSyncServer.StartAsync();
                    _isServerRunning = true;
                    
                    UpdateServerStatusUI(true);
                    
                    var ip = _orderSyncServer.GetLocalIPAddress();
                    // Without a local IP address the displayed URL falls back to localhost. The
                    // port matches the 3000 passed to the server constructor.
                    var serverUrl = ip != null ? $"https://{ip}:3000" : "https://localhost:3000";
                    
                    MessageBox.Show(
                        $"Order Sync Server started successfully!\n\n" +
                        $"Server URL: {serverUrl}\n\n" +
                        $"Device 2 can now connect to this server to receive orders.\n\n" +
                        $"SSE endpoint: {serverUrl}/api/orders/events",
                        "Server Started",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error starting server: {ex.Message}", "Server Error", MessageBoxButton.OK, MessageBoxImage.Error);
                _isServerRunning = false;
                UpdateServerStatusUI(false);
            }
        }

        private void StopOrderSyncServer()
        {
            try
            {
                // The server is stopped only when this window has recorded it as running, so a
                // second Stop click shows nothing.
                if (_orderSyncServer != null && _isServerRunning)
                {
                    _orderSyncServer.Stop();
                    _isServerRunning = false;
                    UpdateServerStatusUI(false);
                    
                    MessageBox.Show("Order Sync Server stopped.", "Server Stopped", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error stopping server: {ex.Message}", "Server Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// One status text is shared by both servers. While the Print Server is enabled its state
        /// wins and isRunning is ignored. The order sync branch below repeats the same text as
        /// UpdatePrintServerStatusText, so wording changes need both places.
        /// </summary>
        private void UpdateServerStatusUI(bool isRunning)
        {
            // If Print Server is enabled, show Print Server status instead
            if (_webSocketPrintService != null && _webSocketPrintService.IsEnabled)
            {
                UpdatePrintServerStatusText();
                return;
            }
            
            if (ServerStatusText != null)
            {
                if (isRunning)
                {
                    var ip = _orderSyncServer?.GetLocalIPAddress();
                    var serverUrl = ip != null ? $"{ip}:3000" : "localhost:3000";
                    ServerStatusText.Text = $"Order Sync Server: Running on {serverUrl}";
                    ServerStatusText.Foreground = Brushes.LightGreen;
                }
                else
                {
                    ServerStatusText.Text = $"Order Sync Server: Stopped";
                    ServerStatusText.Foreground = Brushes.Orange;
                }
            }
        }
        
        /// <summary>
        /// Builds the server once, installs three callbacks that read and write orders through page
        /// script, then starts it. Each callback posts its WebView2 work to the dispatcher at Send
        /// priority and awaits a TaskCompletionSource, so it works whichever thread the server
        /// calls it from. When WebView2 is not ready, the callbacks answer with an empty list or
        /// false.
        /// </summary>
        private async Task InitializeOrderSyncServerAsync()
        {
            try
            {
                if (_orderSyncServer == null)
                {
                    _orderSyncServer = new LocalOrderSyncServer(3000);
                    
                    // Set up callback to get orders from JavaScript (IndexedDB)
                    _orderSyncServer.GetOrdersCallback = async () =>
                    {
                        try
                        {
                            // The TaskCompletionSource carries the result back across the
                            // dispatcher hop. Every branch of the posted action sets it: the
                            // not-ready return, the normal end and the catch.
                            var tcs = new TaskCompletionSource<string>();
                            
                            Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                            {
                                try
                                {
                                    // Checked on the UI thread when the posted action runs, not
                                    // when the server call arrived.
                                    if (!_isWebViewReady || webView?.CoreWebView2 == null)
                                    {
                                        tcs.SetResult("{\"orders\":[]}");
                                        return;
                                    }
                                    
                                    // Use a global variable to pass the async result back
                                    var script = @"
                                    (function() {
                                        try {
                                            if (typeof getOrdersFromIndexedDB === 'function') {
                                                getOrdersFromIndexedDB().then(function(orders) {
                                                    window.__getOrdersResult = JSON.stringify({ orders: orders || [] });
                                                    window.__getOrdersReady = true;
                                                }).catch(function(e) {
                                                    console.error('Error getting orders:', e);
                                                    window.__getOrdersResult = JSON.stringify({ orders: [] });
                                                    window.__getOrdersReady = true;
                                                });
                                            } else {
                                                // Function not available - set result immediately (no async operation needed)
                                                window.__getOrdersResult = JSON.stringify({ orders: [] });
                                                window.__getOrdersReady = true;
                                            }
                                        } catch (e) {
                                            console.error('Error in getOrders script:', e);
                                            window.__getOrdersResult = JSON.stringify({ orders: [] });
                                            window.__getOrdersReady = true;
                                        }
                                    })();
                                ";
                                // ExecuteScriptAsync returns only the script's synchronous value,
                                // not what a promise resolves to. The page's getter therefore
                                // writes its answer into two window globals, which the loop below
                                // polls. A missing function, a rejected promise or a thrown error
                                // all leave an empty orders list there.
                                await webView.CoreWebView2.ExecuteScriptAsync(script);
                                
                                // Wait for result with timeout (check every 100ms, max 5 seconds)
                                string result = "{\"orders\":[]}";
                                // Up to 50 checks with 100 ms between them, about 4.9 seconds of
                                // waiting, because the first check has no delay. If the page never
                                // answers, the empty-list default is returned.
                                var maxAttempts = 50; // 5 seconds total
                                for (int i = 0; i < maxAttempts; i++)
                                {
                                    if (i > 0) await System.Threading.Tasks.Task.Delay(100);
                                    
                                    // Always check for result, even on first attempt (async operation might complete instantly)
                                    var checkScript = @"
                                        (function() {
                                            if (window.__getOrdersReady && window.__getOrdersResult) {
                                                return window.__getOrdersResult;
                                            }
                                            return 'pending';
                                        })();
                                    ";
                                    
                                    var checkResult = await webView.CoreWebView2.ExecuteScriptAsync(checkScript);
                                    
                                    // Parse JSON string result
                                    if (checkResult != null && checkResult.StartsWith("\"") && checkResult.EndsWith("\""))
                                    {
                                        // A string coming back from the check script is
                                        // JSON-encoded with quotes and escapes, and deserializing
                                        // gives the raw JSON text. Example: a quoted pending
                                        // becomes pending, which fails the test below, so the loop
                                        // waits again.
                                        checkResult = JsonSerializer.Deserialize<string>(checkResult);
                                    }
                                    
                                    if (checkResult != "pending" && checkResult != "\"pending\"" && !string.IsNullOrWhiteSpace(checkResult))
                                    {
                                        result = checkResult;
                                        break;
                                    }
                                }
                                
                                // Cleanup
                                await webView.CoreWebView2.ExecuteScriptAsync("window.__getOrdersResult = null; window.__getOrdersReady = false;");
                                
                                Console.WriteLine($"GetOrdersCallback result length: {result?.Length ?? 0}");
                                // null, {} and blank replies are normalized to an empty orders
                                // object, so the server always receives the orders shape.
                                if (string.IsNullOrWhiteSpace(result) || result == "null" || result == "{}")
                                {
                                    result = "{\"orders\":[]}";
                                }
                                
                                tcs.SetResult(result);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("Error getting orders: " + ex.Message);
                                    tcs.SetResult("{\"orders\":[]}");
                                }
                            }), System.Windows.Threading.DispatcherPriority.Send);
                            
                            return await tcs.Task;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error in GetOrdersCallback: " + ex.Message);
                            return "{\"orders\":[]}";
                        }
                    };
                    
                    // Set up callback to update order status
                    _orderSyncServer.UpdateOrderStatusCallback = async (localId, status) =>
                    {
                        var tcs = new TaskCompletionSource<bool>();
                        
                        Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                        {
                            try
                            {
                                if (!_isWebViewReady || webView?.CoreWebView2 == null)
                                {
                                    tcs.SetResult(false);
                                    return;
                                }
                                
                                // Both values are escaped for embedding between the single quotes
                                // of the script, so a quote or newline inside an id cannot end the
                                // literal.
                                var escapedLocalId = EscapeJavaScriptString(localId);
                                var escapedStatus = EscapeJavaScriptString(status);
                                // The async function's result lands in a global of this call's own, read back below
                                var resultName = "__orderStatusResult_" + Guid.NewGuid().ToString("N");
                                
                                // A GUID-based global name per call keeps concurrent status
                                // updates from reading each other's results. The "N" format gives
                                // 32 hex digits, which is valid inside a JavaScript identifier.
                                var script = $@"
                                (async function() {{
                                    try {{
                                        if (typeof updateOrderStatusInIndexedDB === 'function') {{
                                            const result = await updateOrderStatusInIndexedDB('{escapedLocalId}', '{escapedStatus}');
                                            return result ? 'true' : 'false';
                                        }}
                                        return 'false';
                                    }} catch (e) {{
                                        console.error('Error updating order status:', e);
                                        return 'false';
                                    }}
                                }})().then(function(r) {{ window.{resultName} = r; }});
                            ";
                                await webView.CoreWebView2.ExecuteScriptAsync(script);
                                
                                // Wait for the result (check every 100ms, max 5 seconds)
                                var result = "null";
                                // The first check comes after 100 ms, and up to 50 checks give
                                // about 5 seconds. While the global is unset, the ?? expression
                                // yields null, which comes back as the text null. Once set, the
                                // string true comes back JSON-quoted, hence the second comparison
                                // below.
                                for (int i = 0; i < 50 && result == "null"; i++)
                                {
                                    await System.Threading.Tasks.Task.Delay(100);
                                    result = await webView.CoreWebView2.ExecuteScriptAsync($"window.{resultName} ?? null");
                                }
                                // Deleting the per-call global stops window from gaining one extra
                                // property per request.
                                await webView.CoreWebView2.ExecuteScriptAsync($"delete window.{resultName};");
                                tcs.SetResult(result == "true" || result == "\"true\"");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error updating order status: " + ex.Message);
                                tcs.SetResult(false);
                            }
                        }), System.Windows.Threading.DispatcherPriority.Send);
                        
                        return await tcs.Task;
                    };
                    
                    // Set up callback to save orders received from other devices
                    _orderSyncServer.SaveOrderCallback = async (orderJson) =>
                    {
                        var tcs = new TaskCompletionSource<bool>();
                        
                        Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                        {
                            try
                            {
                                if (!_isWebViewReady || webView?.CoreWebView2 == null)
                                {
                                    Console.WriteLine("❌ SaveOrderCallback: WebView not ready");
                                    tcs.SetResult(false);
                                    return;
                                }
                                
                                // The whole order JSON is escaped and passed as a string argument,
                                // so the page function receives text, not an object.
                                var escapedOrderJson = EscapeJavaScriptString(orderJson);
                                
                                // 'true' here only means saveOrderToIndexedDB existed and was
                                // called. The save's own outcome is logged in the page and never
                                // reaches this callback.
                                var script = @"
                                    (function() {
                                        try {
                                            if (typeof saveOrderToIndexedDB === 'function') {
                                                // Fire-and-forget the async save; log any errors in JS
                                                saveOrderToIndexedDB('" + escapedOrderJson + @"')
                                                    .then(function(result) {
                                                        console.log('saveOrderToIndexedDB completed with result:', result);
                                                    })
                                                    .catch(function(e) {
                                                        console.error('Error saving order in saveOrderToIndexedDB:', e);
                                                    });
                                                // Indicate that the call was successfully dispatched
                                                return 'true';
                                            }
                                            console.error('saveOrderToIndexedDB function not found');
                                            return 'false';
                                        } catch (e) {
                                            console.error('Error saving order:', e);
                                            return 'false';
                                        }
                                    })();
                                ";
                                
                                Console.WriteLine("🔄 SaveOrderCallback: Executing script to save order");
                                var result = await webView.CoreWebView2.ExecuteScriptAsync(script);
                                
                                // WebView2 returns JSON-quoted strings, so remove quotes and parse
                                var cleanResult = result?.Trim('"') ?? "false";
                                var success = cleanResult == "true";
                                
                                Console.WriteLine($"SaveOrderCallback result: {result} -> {success}");
                                
                                tcs.SetResult(success);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error saving order: " + ex.Message);
                                Console.WriteLine("Stack trace: " + ex.StackTrace);
                                tcs.SetResult(false);
                            }
                        }), System.Windows.Threading.DispatcherPriority.Send);
                        
                        return await tcs.Task;
                    };
                    
                    // All callbacks are assigned before the server starts. If StartAsync throws,
                    // _isServerRunning stays false and only a log line records the error.
                    await _orderSyncServer.StartAsync();
                    _isServerRunning = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error initializing order sync server: " + ex.Message);
            }
        }

        private void OpenUSBPrinterConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only one instance at a time: a live window is brought to the front, otherwise a
                // new one is built. It receives the current print handler, which is still null if
                // WebView2 setup has not run.
                if (_usbPrinterConfigWindow == null || !_usbPrinterConfigWindow.IsLoaded)
                {
                    _usbPrinterConfigWindow = new USBPrinterConfigWindow(_printHandler);
                    _usbPrinterConfigWindow.Closed += (s, args) => _usbPrinterConfigWindow = null;
                    _usbPrinterConfigWindow.Show();
                }
                else
                {
                    _usbPrinterConfigWindow.Activate();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening USB/Bluetooth Printer Configuration: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenBluetoothPrinterConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                
                if (_bluetoothPrinterConfigWindow == null || !_bluetoothPrinterConfigWindow.IsLoaded)
                {
                    // A window opened before WebView2 setup receives a null Bluetooth manager. A
                    // reopened window receives the current one.
                    _bluetoothPrinterConfigWindow = new BluetoothPrinterConfigWindow(_bluetoothManager);
                    _bluetoothPrinterConfigWindow.Closed += (s, args) => _bluetoothPrinterConfigWindow = null;
                    _bluetoothPrinterConfigWindow.Show();
                }
                else
                {
                    _bluetoothPrinterConfigWindow.Activate();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Bluetooth Printer Configuration: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenNetworkPrinterConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                
                if (_networkPrinterConfigWindow == null || !_networkPrinterConfigWindow.IsLoaded)
                {
                    _networkPrinterConfigWindow = new NetworkPrinterConfigWindow(_printHandler);
                    _networkPrinterConfigWindow.Closed += (s, args) => _networkPrinterConfigWindow = null;
                    _networkPrinterConfigWindow.Show();
                }
                else
                {
                    _networkPrinterConfigWindow.Activate();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Network Printer Configuration: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The dialog's result is ignored. The license is checked again afterwards only to warn;
        /// this path never closes the app.
        /// </summary>
        private async void OpenLicenseWindow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var licenseWindow = new LicenseKeyWindow();
                licenseWindow.Owner = this;
                licenseWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                licenseWindow.ShowDialog();
                
                // Re-validate license after window closes
                if (_licenseManager != null)
                {
                    var validationResult = await _licenseManager.ValidateLicenseAsync();
                    if (!validationResult.IsValid)
                    {
                        MessageBox.Show(
                            "License is not valid. The application may not function properly.",
                            "License Warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening License Window: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void StartPrintServer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button works as a toggle. While the service is enabled, a click offers to
                // stop it; otherwise the interactive start flow runs.
                if (_webSocketPrintService != null && _webSocketPrintService.IsEnabled)
                {
                    var result = MessageBox.Show(
                        "Print Server is already running.\n\nWould you like to stop it?",
                        "Print Server Status",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    
                    if (result == MessageBoxResult.Yes)
                    {
                        // Button and text are refreshed right after Stop, independent of any
                        // ConnectionStateChanged the service raises.
                        await _webSocketPrintService.Stop();
                        UpdatePrintServerButtonStatus(false);
                        UpdatePrintServerStatusText();
                    }
                    return;
                }
                
                // Try to start Print Server service
                await StartPrintServerServiceAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error starting Print Server: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        private async void OpenPrintServerWindow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_printServerWindow == null || !_printServerWindow.IsLoaded)
                {
                    // Pass the main WebView2 control so PrintServerWindow can get auth token from authenticated session
                    _printServerWindow = new PrintServerWindow(webView);
                    _printServerWindow.Closed += (s, args) => _printServerWindow = null;
                    _printServerWindow.Show();
                }
                else
                {
                    _printServerWindow.Activate();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Print Server window: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        private async Task StartPrintServerAutoAsync()
        {
            try
            {
                // Silent counterpart of StartPrintServerServiceAsync for the page-load trigger.
                // Every failure returns without a message, so the next page load can try again.
                if (_webSocketPrintService == null || _printHandler == null || !_isWebViewReady || webView.CoreWebView2 == null)
                    return;
                    
                // Skip if already running
                if (_webSocketPrintService.IsEnabled)
                    return;
                
                // Get API URL from current page
                var apiBaseUrl = "https://pos.example";
                try
                {
                    var currentUrl = webView.CoreWebView2.Source ?? "";
                    if (!string.IsNullOrEmpty(currentUrl) && Uri.TryCreate(currentUrl, UriKind.Absolute, out var currentUri))
                    {
                        apiBaseUrl = $"{currentUri.Scheme}://{currentUri.Host}";
                    }
                }
                catch { }
                
                _webSocketPrintService.SetApiUrl(apiBaseUrl);
                
                // Get authentication token and outlet ID
                var authSuccess = await GetAuthTokenAndOutletIdAsync();
                if (!authSuccess)
                {
                    // Silently skip auto-start if authentication fails
                    // User can manually start later when logged in
                    return;
                }
                
                // Start the service
                await _webSocketPrintService.Start();
                
                // Update button status
                var isRunning = _webSocketPrintService != null && 
                               _webSocketPrintService.IsEnabled && 
                               (_webSocketPrintService.IsConnected || _webSocketPrintService.IsFallbackMode);
                UpdatePrintServerButtonStatus(isRunning);
                UpdatePrintServerStatusText();
                
                // Pre-connect Bluetooth printers in background (non-blocking)
                if (isRunning)
                {
                    // The Bluetooth pre-connect runs off the UI thread after a 3-second pause, and
                    // its errors are swallowed inside PreConnectBluetoothPrinters.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(3000); // Wait for Print Server to fully start
                        await PreConnectBluetoothPrinters();
                    });
                }
            }
            catch (Exception)
            {
                // Silently fail - don't interrupt user
            }
        }

        // Pre-connect saved Bluetooth printers from registry
        private async Task PreConnectBluetoothPrinters()
        {
            try
            {
                if (_printHandler == null || _bluetoothManager == null)
                    return;

                // OpenSubKey returns null when the printer settings key is absent, which ends the
                // method without connecting anything.
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\DorviroSyterel\PrinterSettings");
                if (key == null)
                    return;

                // Get device IDs from registry
                var kotIdValue = key.GetValue("bluetooth_kot_device_id")?.ToString();
                // Each saved id must parse as an unsigned 64-bit number and be nonzero. An empty,
                // non-numeric or zero value skips that printer. The two connects run one after the
                // other, and an exception from the first also skips the second.
                if (!string.IsNullOrEmpty(kotIdValue) && ulong.TryParse(kotIdValue, out var kotDeviceId) && kotDeviceId != 0)
                {
                    await _bluetoothManager.Connect(kotDeviceId);
                }

                var billIdValue = key.GetValue("bluetooth_bill_device_id")?.ToString();
                if (!string.IsNullOrEmpty(billIdValue) && ulong.TryParse(billIdValue, out var billDeviceId) && billDeviceId != 0)
                {
                    await _bluetoothManager.Connect(billDeviceId);
                }
            }
            catch (Exception)
            {
            }
        }
        
        private async Task<bool> StartPrintServerServiceAsync()
        {
            try
            {
                // Interactive start: unlike the auto-start path, each failure here shows a
                // message.
                if (_webSocketPrintService == null || _printHandler == null || !_isWebViewReady || webView.CoreWebView2 == null)
                {
                    MessageBox.Show("Print Server service is not ready. Please wait for the application to fully load.", "Service Not Ready", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                
                // Check if already running
                if (_webSocketPrintService.IsEnabled)
                {
                    MessageBox.Show("Print Server service is already running.", "Already Running", MessageBoxButton.OK, MessageBoxImage.Information);
                    return true;
                }
                
                // Get API URL from current page
                var apiBaseUrl = "https://pos.example"; // Default
                try
                {
                    var currentUrl = webView.CoreWebView2.Source ?? "";
                    if (!string.IsNullOrEmpty(currentUrl) && Uri.TryCreate(currentUrl, UriKind.Absolute, out var currentUri))
                    {
                        apiBaseUrl = $"{currentUri.Scheme}://{currentUri.Host}";
                    }
                }
                catch { }
                
                _webSocketPrintService.SetApiUrl(apiBaseUrl);
                
                // Try to get token from Print Server Window WebView first (if it's open and authenticated)
                bool tokenObtained = false;
                // The Print Server window is asked first when it is open. The fixed 2.5-second
                // wait gives its page time to load before the token request.
                if (_printServerWindow != null && _printServerWindow.IsLoaded)
                {
                    try
                    {
                        // Wait a bit for the Print Server Window WebView to load
                        await Task.Delay(2500);
                        var (authToken, outletId) = await _printServerWindow.GetAuthTokenAndOutletIdAsync();
                        
                        if (!string.IsNullOrEmpty(authToken))
                        {
                            if (!string.IsNullOrEmpty(outletId))
                            {
                                _webSocketPrintService?.SetOutletId(outletId);
                            }
                            // 10080 minutes equals the 604800-second default of the page-script
                            // path (604800 / 60), so both token sources set the same lifetime.
                            int tokenExpiresIn = 10080; // 7 days in minutes
                            _webSocketPrintService?.SetAuthToken(authToken, tokenExpiresIn);
                            tokenObtained = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                
                // If not obtained from Print Server Window, try main WebView
                if (!tokenObtained)
                {
                    tokenObtained = await GetAuthTokenAndOutletIdAsync();
                }
                
                if (!tokenObtained)
                {
                    // Check if we're on login page
                    var currentUrl = webView.CoreWebView2?.Source ?? "";
                    // Login detection is a plain substring test, so any URL containing /login
                    // counts as a login page.
                    bool isOnLoginPage = currentUrl.Contains("/login") || currentUrl.Contains("/auth/login");
                    
                    var errorMsg = $"Could not obtain authentication token. ";
                    if (isOnLoginPage)
                    {
                        errorMsg += "You appear to be on the login page. Please navigate to the dashboard and ensure you are logged in, then try again.";
                    }
                    else
                    {
                        errorMsg += "Please ensure you are logged in to the web application.\n\nThe Print Server web page will open - you can enable it there, or login and try again.";
                    }
                    
                    MessageBox.Show(errorMsg, "Authentication Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    
                    // If on login page, navigate to dashboard
                    if (isOnLoginPage && webView.CoreWebView2 != null)
                    {
                        try
                        {
                            // GetLeftPart(Authority) keeps the scheme, host and port of the
                            // current page. A URL containing the default host name instead goes to
                            // the fixed default base.
                            var baseUrl = currentUrl.Contains("pos.example") ? "https://pos.example" : new Uri(currentUrl).GetLeftPart(UriPartial.Authority);
                            webView.CoreWebView2.Navigate($"{baseUrl}/dashboard");
                        }
                        catch { }
                    }
                    
                    return false;
                }
                
                // Start the service
                await _webSocketPrintService.Start();
                
                // Update button status - check if service is actually running
                var isRunning = _webSocketPrintService != null && 
                               _webSocketPrintService.IsEnabled && 
                               (_webSocketPrintService.IsConnected || _webSocketPrintService.IsFallbackMode);
                
                UpdatePrintServerButtonStatus(isRunning);
                UpdatePrintServerStatusText();
                
                // If the start leaves the service neither connected nor in fallback mode, false is
                // returned with no message. The status text then reads Starting if the service is
                // enabled.
                if (isRunning)
                {
                    MessageBox.Show(
                        "✅ Print Server started successfully!\n\n" +
                        "The service is now connected via SSE and will automatically process print jobs from all devices.\n\n" +
                        "You can close this window - the service runs in the background.",
                        "Print Server Started",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error starting Print Server service: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Gets the outlet id and a print-server token by running fetch calls inside the page, so
        /// the requests carry its session cookies. Each script stores its JSON result in a window
        /// global that is polled, because ExecuteScriptAsync does not wait for promises. Returns
        /// true only after SetAuthToken has been called with a nonempty token.
        /// </summary>
        private async Task<bool> GetAuthTokenAndOutletIdAsync()
        {
            try
            {
                if (!_isWebViewReady || webView.CoreWebView2 == null)
                    return false;

                // Wait a bit for page to load if needed
                await Task.Delay(500);

                // First check if we're on a login page
                var currentUrl = webView.CoreWebView2.Source ?? "";
                // An empty Source or a login page means there is no session, so the method gives
                // up before running any script.
                if (string.IsNullOrEmpty(currentUrl) || 
                    currentUrl.Contains("/login") || 
                    currentUrl.Contains("/auth/login"))
                {
                    return false; // Not on a valid page with session
                }

                // Get API base URL from current page
                var apiBaseUrl = "https://pos.example"; // Default
                Uri? currentUri;
                try
                {
                    // apiBaseUrl is used only further down, when the page has to be navigated to
                    // the print server page.
                    if (!string.IsNullOrEmpty(currentUrl) && Uri.TryCreate(currentUrl, UriKind.Absolute, out currentUri))
                    {
                        apiBaseUrl = $"{currentUri.Scheme}://{currentUri.Host}";
                    }
                }
                catch { }

                // Step 1: Get user info (includes outlet_id) via existing session cookie
                var outletId = "1";
                // The outlet id defaults to 1 and keeps that value when the user request fails,
                // times out or reports no authentication. Step 2 runs in every one of those cases.
                try
                {
                    var userAuthScript = @"
                        (async function() {
                            window.__userAuthResult = null; // a result of an earlier call on this page is not this call's
                            try {
                                // Check if we have a valid session by trying to get user info
                                const response = await fetch('/api/user', {
                                    method: 'GET',
                                    credentials: 'include',
                                    headers: {
                                        'Accept': 'application/json',
                                        'X-Requested-With': 'XMLHttpRequest'
                                    }
                                });
                                
                                if (response.ok) {
                                    const user = await response.json();
                                    // The API already returns outlet_id from session('selected_outlet_id')
                                    window.__userAuthResult = JSON.stringify({ 
                                        success: true, 
                                        authenticated: true,
                                        outlet_id: user.outlet_id || user.outlet?.id || '1' 
                                    });
                                } else if (response.status === 401 || response.status === 403) {
                                    window.__userAuthResult = JSON.stringify({ 
                                        success: false, 
                                        authenticated: false,
                                        error: 'Not authenticated - status: ' + response.status 
                                    });
                                } else {
                                    window.__userAuthResult = JSON.stringify({ 
                                        success: false, 
                                        authenticated: false,
                                        error: 'Failed to check auth - status: ' + response.status 
                                    });
                                }
                            } catch (e) {
                                window.__userAuthResult = JSON.stringify({ 
                                    success: false, 
                                    authenticated: false,
                                    error: e.message 
                                });
                            }
                        })();
                    ";
                    
                    // ExecuteScriptAsync discards the async function's promise. The answer appears
                    // later in window.__userAuthResult.
                    await webView.CoreWebView2.ExecuteScriptAsync(userAuthScript);
                    
                    // Wait for result
                    string? userResultJson = null;
                    // Ten checks at 300 ms each, about 3 seconds. A string reply arrives
                    // JSON-quoted, and the manual unquoting undoes escaped quotes, \n and \r.
                    var userAuthMaxAttempts = 10; // 3 seconds
                    for (int i = 0; i < userAuthMaxAttempts && string.IsNullOrWhiteSpace(userResultJson); i++)
                    {
                        await Task.Delay(300);
                        var retrieveUserAuthScript = "(function() { return window.__userAuthResult || null; })();";
                        var userResult = await webView.CoreWebView2.ExecuteScriptAsync(retrieveUserAuthScript);
                        if (!string.IsNullOrWhiteSpace(userResult) && userResult != "null" && userResult != "undefined")
                        {
                            userResultJson = userResult;
                            // Remove quotes if present
                            if (userResultJson.StartsWith("\"") && userResultJson.EndsWith("\""))
                            {
                                userResultJson = userResultJson.Substring(1, userResultJson.Length - 2)
                                    .Replace("\\\"", "\"")
                                    .Replace("\\n", "\n")
                                    .Replace("\\r", "\r");
                            }
                            if (userResultJson != "null" && userResultJson != "undefined")
                            {
                                break;
                            }
                        }
                    }
                    
                    if (!string.IsNullOrWhiteSpace(userResultJson) && userResultJson != "null" && userResultJson != "undefined")
                    {
                        var userResult = JsonSerializer.Deserialize<JsonElement>(userResultJson);
                        // The outlet id is used only when authenticated is true. A number is read
                        // with GetInt32, a string as it is, and any other kind, such as null,
                        // resets to 1.
                        if (userResult.TryGetProperty("authenticated", out var authProp) && authProp.GetBoolean())
                        {
                            if (userResult.TryGetProperty("outlet_id", out var outletIdProp))
                            {
                                if (outletIdProp.ValueKind == JsonValueKind.Number)
                                {
                                    outletId = outletIdProp.GetInt32().ToString();
                                }
                                else if (outletIdProp.ValueKind == JsonValueKind.String)
                                {
                                    outletId = outletIdProp.GetString() ?? "1";
                                }
                                else
                                {
                                    outletId = "1"; // No outlet selected
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Continue with default outlet ID
                }
                
                // The outlet id is set on the service even if step 2 then fails to get a token.
                _webSocketPrintService?.SetOutletId(outletId);

                // Step 2: Get token via existing session cookie (same call as Print Server page uses)
                try
                {
                    // Small delay before token request
                    await Task.Delay(300);
                    
                    // The script looks for a CSRF value in the usual meta and input places, then
                    // posts to the token endpoint with the session cookie. expires_in is in
                    // seconds, with 604800 when the reply has none.
                    var tokenScript = @"
                        (async function() {
                            window.__tokenResult = null; // a result of an earlier call on this page is not this call's
                            try {
                                await new Promise(r => setTimeout(r, 500));
                                
                                let csrfToken = document.querySelector('meta[name=""csrf-token""]')?.content || 
                                               document.querySelector('meta[name=""_token""]')?.content || 
                                               document.querySelector('input[name=""_token""]')?.value || '';
                                
                                if (!csrfToken && typeof window.Laravel !== 'undefined' && window.Laravel.csrfToken) {
                                    csrfToken = window.Laravel.csrfToken;
                                }
                                
                                console.log('Getting print server token, CSRF:', csrfToken ? 'found' : 'missing');
                                
                                const response = await fetch('/print-server/token', {
                                    method: 'POST',
                                    headers: {
                                        'Content-Type': 'application/json',
                                        'Accept': 'application/json',
                                        'X-CSRF-TOKEN': csrfToken,
                                        'X-Requested-With': 'XMLHttpRequest'
                                    },
                                    credentials: 'include'
                                });
                                
                                console.log('Token response status:', response.status);
                                
                                if (response.ok) {
                                    const data = await response.json();
                                    window.__tokenResult = JSON.stringify({
                                        success: true,
                                        token: data.token || '',
                                        expires_in: data.expires_in || 604800
                                    });
                                } else {
                                    let errorText = '';
                                    try {
                                        errorText = await response.text();
                                    } catch (e) {
                                        errorText = 'Could not read error response';
                                    }
                                    window.__tokenResult = JSON.stringify({
                                        success: false,
                                        error: 'Status ' + response.status + ': ' + errorText.substring(0, 200)
                                    });
                                }
                            } catch (e) {
                                console.error('Token fetch error:', e);
                                window.__tokenResult = JSON.stringify({
                                    success: false,
                                    error: e.message || String(e)
                                });
                            }
                        })();
                    ";
                    
                    await webView.CoreWebView2.ExecuteScriptAsync(tokenScript);
                    
                    string? tokenResult = null;
                    // Twenty checks at 500 ms each, about 10 seconds, on top of the script's own
                    // 500 ms pause.
                    var tokenMaxAttempts = 20; // 10 seconds total
                    for (int i = 0; i < tokenMaxAttempts && string.IsNullOrWhiteSpace(tokenResult); i++)
                    {
                        await Task.Delay(500);
                        var retrieveTokenScript = "(function() { return window.__tokenResult || null; })();";
                        var tResult = await webView.CoreWebView2.ExecuteScriptAsync(retrieveTokenScript);
                        if (!string.IsNullOrWhiteSpace(tResult) && tResult != "null" && tResult != "undefined")
                        {
                            tokenResult = tResult;
                            if (tokenResult.StartsWith("\"") && tokenResult.EndsWith("\""))
                            {
                                tokenResult = tokenResult.Substring(1, tokenResult.Length - 2)
                                    .Replace("\\\"", "\"")
                                    .Replace("\\n", "\n")
                                    .Replace("\\r", "\r");
                            }
                            if (tokenResult != "null" && tokenResult != "undefined")
                            {
                                break;
                            }
                        }
                    }
                    
                    // With no result, a page that is neither the print server page nor the
                    // dashboard is navigated to the print server page. Fixed waits of 2 and 1.5
                    // seconds replace any load event, and the token script then runs against
                    // whichever page is loaded by then.
                    if (string.IsNullOrWhiteSpace(tokenResult) || tokenResult == "null" || tokenResult == "undefined" || tokenResult == "{}")
                    {
                        // Try alternative: navigate to print server page and wait
                        var currentPageUrl = webView.CoreWebView2.Source ?? "";
                        if (!currentPageUrl.Contains("/print-server") && !currentPageUrl.Contains("/dashboard"))
                        {
                            // Navigate to print server page
                            webView.CoreWebView2.Navigate(apiBaseUrl + "/print-server");
                            await Task.Delay(2000); // Wait for page load
                        }
                        
                        // Wait a bit for Alpine.js to initialize
                        await Task.Delay(1500);
                        
                        // Check if page is ready
                        var checkReadyScript = @"
                            (function() {
                                if (document.readyState === 'complete') {
                                    return 'ready';
                                }
                                return 'not-ready';
                            })();
                        ";
                        await webView.CoreWebView2.ExecuteScriptAsync(checkReadyScript);
                        
                        // Try again: the async script itself only returns a promise, so its result is read back
                        await webView.CoreWebView2.ExecuteScriptAsync(tokenScript);
                        tokenResult = null;
                        // This second poll keeps the raw, JSON-quoted reply. Unquoting happens
                        // once, after the storage fallback.
                        for (int i = 0; i < tokenMaxAttempts && (string.IsNullOrWhiteSpace(tokenResult) || tokenResult == "null"); i++)
                        {
                            await Task.Delay(500);
                            tokenResult = await webView.CoreWebView2.ExecuteScriptAsync("(function() { return window.__tokenResult || null; })();");
                        }
                        // The last resort reads a stored print_server_token from local or session
                        // storage. That script is synchronous, so its JSON-quoted string comes
                        // back directly and is unquoted below along with the other sources.
                        if (tokenResult == "null" || tokenResult == "undefined" || string.IsNullOrWhiteSpace(tokenResult) || tokenResult == "{}")
                        {
                            // Last resort: try to get from localStorage
                            var storageScript = @"
                                (function() {
                                    try {
                                        const token = localStorage.getItem('print_server_token') || 
                                                     sessionStorage.getItem('print_server_token');
                                        if (token) {
                                            return JSON.stringify({ success: true, token: token, expires_in: 604800 });
                                        }
                                        return JSON.stringify({ success: false, error: 'No token in storage' });
                                    } catch (e) {
                                        return JSON.stringify({ success: false, error: e.message });
                                    }
                                })();
                            ";
                            var storageResult = await webView.CoreWebView2.ExecuteScriptAsync(storageScript);
                            if (!string.IsNullOrWhiteSpace(storageResult) && storageResult != "{}" && storageResult != "null")
                            {
                                tokenResult = storageResult;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                    
                    // Example: a reply of the form "{\"success\":true,...}" loses its outer
                    // quotes, and its inner escaped quotes become plain quotes, leaving JSON
                    // object text ready to parse.
                    if (tokenResult.StartsWith("\"") && tokenResult.EndsWith("\""))
                    {
                        tokenResult = tokenResult.Substring(1, tokenResult.Length - 2)
                            .Replace("\\\"", "\"")
                            .Replace("\\n", "\n")
                            .Replace("\\r", "\r");
                    }
                    
                    if (string.IsNullOrWhiteSpace(tokenResult) || tokenResult == "{}" || tokenResult == "null")
                    {
                        return false;
                    }
                    
                    JsonElement tokenData;
                    try
                    {
                        tokenData = JsonSerializer.Deserialize<JsonElement>(tokenResult);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    
                    // success must be true and token a nonempty string. Anything else falls
                    // through to the final return false.
                    if (tokenData.TryGetProperty("success", out var tokenSuccessProp) && tokenSuccessProp.GetBoolean())
                    {
                        if (tokenData.TryGetProperty("token", out var tokenProp))
                        {
                            var sanctumToken = tokenProp.GetString() ?? "";
                            if (string.IsNullOrEmpty(sanctumToken))
                                return false;
                            
                            int expiresIn = 604800; // 7 days default
                            if (tokenData.TryGetProperty("expires_in", out var expiresProp))
                            {
                                expiresIn = expiresProp.GetInt32();
                            }
                            // Seconds to minutes: 604800 / 60 = 10080. GetInt32 throws on a
                            // non-integer expires_in, and the surrounding catch turns that into
                            // false.
                            int expiresInMinutes = expiresIn / 60;
                            
                            _webSocketPrintService?.SetAuthToken(sanctumToken, expiresInMinutes);
                            return true;
                            }
                    }
                }
                catch (Exception)
                {
                    // Silently fail - Could not obtain token
                    return false;
                }

                // Neither method worked
                return false;
            }
            catch (Exception)
            {
                // Silently fail on exception
                return false;
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the refresh on the UI thread whichever thread raised the event,
        /// and blocks that thread until the controls are updated.
        /// </summary>
        private void WebSocketPrintService_ConnectionStateChanged(object? sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                if (_webSocketPrintService != null)
                {
                    var isRunning = _webSocketPrintService.IsEnabled && 
                                   (_webSocketPrintService.IsConnected || _webSocketPrintService.IsFallbackMode);
                    UpdatePrintServerButtonStatus(isRunning);
                    UpdatePrintServerStatusText();
                }
            });
        }

        private void UpdatePrintServerButtonStatus(bool isRunning)
        {
            // The label switches between start and stop to match the toggle in
            // StartPrintServer_Click.
            if (StartPrintServerButton != null)
            {
                if (isRunning)
                {
                    StartPrintServerButton.Content = "⏹ Stop Print Server";
                    StartPrintServerButton.ToolTip = "Print Server SSE service is running. Click to stop the service.";
                }
                else
                {
                    StartPrintServerButton.Content = "▶ Start Print Server";
                    StartPrintServerButton.ToolTip = "Starts Print Server SSE service for instant print job processing in the background.";
                }
            }
        }
        
        private void UpdatePrintServerStatusText()
        {
            if (ServerStatusText == null || _webSocketPrintService == null)
                return;
                
            // Three Print Server states: connected shows green Running, fallback mode shows
            // orange, and enabled with neither shows yellow Starting. When the service is
            // disabled, the order sync server state is shown.
            if (_webSocketPrintService.IsEnabled)
            {
                if (_webSocketPrintService.IsConnected)
                {
                    ServerStatusText.Text = "⚡ Print Server: Running";
                    ServerStatusText.Foreground = Brushes.LightGreen;
                }
                else if (_webSocketPrintService.IsFallbackMode)
                {
                    ServerStatusText.Text = "⚡ Print Server: Running (Fallback Mode)";
                    ServerStatusText.Foreground = Brushes.Orange;
                }
                else
                {
                    ServerStatusText.Text = "⚡ Print Server: Starting...";
                    ServerStatusText.Foreground = Brushes.Yellow;
                }
            }
            else
            {
                // Fallback to order sync server status
                if (_isServerRunning)
                {
                    var ip = _orderSyncServer?.GetLocalIPAddress();
                    var serverUrl = ip != null ? $"{ip}:3000" : "localhost:3000";
                    ServerStatusText.Text = $"Order Sync Server: Running on {serverUrl}";
                    ServerStatusText.Foreground = Brushes.LightGreen;
                }
                else
                {
                    ServerStatusText.Text = $"Order Sync Server: Stopped";
                    ServerStatusText.Foreground = Brushes.Orange;
                }
            }
        }

        private static string EscapeJavaScriptString(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20 || c > 0x7E)
                        {
                            sb.AppendFormat("\\u{0:X4}", (int)c);
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Teardown runs in dependency order: first the print service, which was built on the print
        /// handler, then the order server and Bluetooth, the timer and network event, the HTTP
        /// client, and finally the child windows.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (_webSocketPrintService != null)
            {
                // Unsubscribing first keeps state changes raised during Stop from updating this
                // window's controls.
                _webSocketPrintService.ConnectionStateChanged -= WebSocketPrintService_ConnectionStateChanged;
                // Wait up to 5 seconds for the service to stop
                _webSocketPrintService?.Stop().Wait(TimeSpan.FromSeconds(5));
                // Dispose runs whether or not Stop finished within the 5-second wait.
                _webSocketPrintService?.Dispose();
            }
            
            _orderSyncServer?.Dispose();
            _bluetoothManager?.Dispose();
            
            // Cleanup retry timer
            if (_retryTimer != null)
            {
                _retryTimer.Tick -= RetryTimer_Tick;
                _retryTimer.Stop();
            }
            
            // Unsubscribe from network change events
            NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
            
            _httpClient?.Dispose();
            // The child windows were shown without an Owner, so they do not close with this window
            // and are closed here. Their Closed handlers clear the matching fields.
            _printServerWindow?.Close();
            _usbPrinterConfigWindow?.Close();
            _networkPrinterConfigWindow?.Close();
            _bluetoothPrinterConfigWindow?.Close();
            base.OnClosed(e);
        }
    }
}
