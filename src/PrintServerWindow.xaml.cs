/*
 * Hosts a web page in an embedded WebView2 browser and reads an auth token and an outlet ID from
 * it; static helpers also turn text into a PNG QR code data URI or HTML snippet, and send raw
 * bytes or Latin-1 text straight to the Windows print spooler. The window's Loaded handler creates
 * the browser on a per-user data folder and navigates to the print-server page. It reloads the
 * page after login redirects, then marks the page ready and clicks the page's enable button.
 * GetAuthTokenAndOutletIdAsync depends on that ready flag: it runs scripts in the page that read
 * storage or call the site's endpoints, leave their results on window variables, and polls those
 * results back. The QR and printer helpers have no fields and share no state with the window or
 * each other.
 */
using System;
using System.Drawing; // For QR code generation
using System.Drawing.Imaging;
using System.IO; // For MemoryStream
using System.Text; // For Encoding
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using System.Drawing.Printing;
using System.Windows.Media;
using ZXing; // QR code generation

namespace BrinoNix
{
    /// <summary>
    /// WebView2-based Print Server Window
    /// Renders the Livewire Print Server page and provides its auth token and outlet ID
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")]
    public partial class PrintServerWindow : Window
    {
        private readonly WebView2 _mainWebView; // Reference to main WebView2 for cookie sharing
        /// <summary>
        /// Every navigation from this window goes to this address, including the retry after a
        /// login redirect. The user and token requests use paths relative to the page it loads, so
        /// they hit the same site.
        /// </summary>
        private readonly string _printServerUrl = "https://pos-portal.example/print-server"; // Remote server URL
        /// <summary>
        /// Set to true only when a navigation completes successfully on an address that is not a
        /// login path. Until then GetAuthTokenAndOutletIdAsync returns defaults without running any
        /// script.
        /// </summary>
        private bool _isPageReady = false;
        
        /// <summary>
        /// The optional main browser argument may be null. WebView2 creation is left to the Loaded
        /// handler, so nothing is navigated until the window has loaded.
        /// </summary>
        public PrintServerWindow(WebView2? mainWebView = null)
        {
            // Builds the XAML-declared controls, including printServerWebView, which every later
            // step uses.
            InitializeComponent();
            
            _mainWebView = mainWebView;
            
            // Set up WebView2
            Loaded += PrintServerWindow_Loaded;
        }
        
        /// <summary>
        /// Gets the authentication token and outlet_id from the page using JavaScript.
        /// The token is requested from the print server token endpoint within the page.
        /// </summary>
        /// <returns>Tuple containing (auth_token, outlet_id) - auth_token may be null if not found</returns>
        public async Task<(string? authToken, string outletId)> GetAuthTokenAndOutletIdAsync()
        {
            // Works in three stages on the page's JavaScript: read an outlet ID from storage, ask
            // the user endpoint if that left the default, then request a token and poll for it.
            // The outlet ID starts as "1" and changes only when a stage parses a value. An
            // exception in the outlet stages is swallowed so the token stage still runs. An
            // exception outside them reaches the outer catch, which discards any outlet ID already
            // found.
            try
            {
                // No script can run before the page has loaded past any login redirect, or before
                // the browser core exists, so the defaults are returned at once.
                if (!_isPageReady || printServerWebView.CoreWebView2 == null)
                {
                    return (null, "1"); // Default outlet ID
                }
                
                string outletId = "1"; // Default
                
                // First, try to get outlet_id from browser storage
                try
                {
                    // Checks two keys in localStorage, then the same two in sessionStorage, and
                    // takes the first non-empty value. The value is wrapped in a JSON object
                    // string with outlet_id, or the script returns null; script errors also give
                    // null.
                    string outletIdScript = @"(function() { 
                        try {
                            const outletId = localStorage.getItem('selected_outlet_id') || 
                                           localStorage.getItem('outlet_id') || 
                                           sessionStorage.getItem('selected_outlet_id') || 
                                           sessionStorage.getItem('outlet_id') || null;
                            return outletId ? JSON.stringify({ success: true, outlet_id: outletId, source: 'storage' }) : null;
                        } catch(e) { return null; }
                    })();";
                    
                    // ExecuteScriptAsync returns the script's value as JSON text. A JavaScript
                    // null arrives as the text null, and a string arrives wrapped in quotes with
                    // its inner quotes escaped.
                    string outletIdResult = await printServerWebView.CoreWebView2.ExecuteScriptAsync(outletIdScript);
                    
                    // Empty text, null and undefined all mean storage held no outlet ID, so
                    // outletId stays "1".
                    if (!string.IsNullOrWhiteSpace(outletIdResult) && 
                        outletIdResult != "null" && 
                        outletIdResult != "undefined")
                    {
                        // Strips the outer quotes and restores escaped quotes and newlines so the
                        // object text inside can be parsed. For example, an object with outlet_id
                        // 4 arrives quoted with a backslash before each inner quote and comes out
                        // as plain {"outlet_id":"4",...}.
                        if (outletIdResult.StartsWith("\"") && outletIdResult.EndsWith("\""))
                        {
                            outletIdResult = outletIdResult.Substring(1, outletIdResult.Length - 2)
                                .Replace("\\\"", "\"")
                                .Replace("\\n", "\n");
                        }
                        
                        if (outletIdResult != "null" && outletIdResult != "undefined")
                        {
                            // Malformed text throws here and is caught by the surrounding catch,
                            // which leaves outletId at its current value.
                            var outletIdData = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(outletIdResult);
                            if (outletIdData.TryGetProperty("outlet_id", out var outletIdProp))
                            {
                                // Storage values are strings, so GetString applies; a JSON null
                                // falls back to "1".
                                outletId = outletIdProp.GetString() ?? "1";
                            }
                        }
                    }
                    
                    // Also try to get from user session via API
                    if (outletId == "1")
                    {
                        // The function is async, so ExecuteScriptAsync returns as soon as the
                        // promise is created, not when the fetch ends. The outcome is written to
                        // window.__outletIdResult and read back by the polling loop below. Every
                        // path sets that variable, including HTTP failure and exceptions. It is cleared
                        // first, so a result left by an earlier call on this page is not read.
                        string userOutletIdScript = @"
                            (async function() {
                                window.__outletIdResult = null;
                                try {
                                    const response = await fetch('/api/user', {
                                        method: 'GET',
                                        credentials: 'include',
                                        headers: { 'Accept': 'application/json', 'X-Requested-With': 'XMLHttpRequest' }
                                    });
                                    if (response.ok) {
                                        const user = await response.json();
                                        // The API returns outlet_id from session('selected_outlet_id') - may be number or string
                                        const outletIdValue = user.outlet_id || user.outlet?.id || '1';
                                        window.__outletIdResult = JSON.stringify({ 
                                            success: true, 
                                            outlet_id: String(outletIdValue), // Ensure it's a string
                                            source: 'api'
                                        });
                                    } else {
                                        window.__outletIdResult = JSON.stringify({ success: false, outlet_id: '1', source: 'api' });
                                    }
                                } catch (e) {
                                    window.__outletIdResult = JSON.stringify({ success: false, outlet_id: '1', source: 'api', error: e.message });
                                }
                            })();
                        ";
                        
                        // Starts the user lookup. This stage also runs when storage explicitly
                        // held "1", because that cannot be told apart from the default.
                        await printServerWebView.CoreWebView2.ExecuteScriptAsync(userOutletIdScript);
                        
                        // Poll for the result
                        string? userResultJson = null;
                        // Ten polls 300 ms apart give the request about three seconds before the
                        // current outlet ID is kept.
                        int outletIdMaxAttempts = 10;
                        int outletIdAttempt = 0;
                        
                        // Stops on the first poll that returns a usable value. A poll that answers
                        // null leaves userResultJson empty, so the loop continues.
                        while (outletIdAttempt < outletIdMaxAttempts && string.IsNullOrWhiteSpace(userResultJson))
                        {
                            await Task.Delay(300);
                            outletIdAttempt++;
                            
                            // Reads the stored result without waiting. Until the fetch ends the
                            // variable is null and the poll yields the text null.
                            string getOutletIdScript = @"(function() { return window.__outletIdResult || null; })();";
                            string pollResult = await printServerWebView.CoreWebView2.ExecuteScriptAsync(getOutletIdScript);
                            
                            if (!string.IsNullOrWhiteSpace(pollResult) && 
                                pollResult != "null" && 
                                pollResult != "undefined")
                            {
                                userResultJson = pollResult;
                                if (userResultJson.StartsWith("\"") && userResultJson.EndsWith("\""))
                                {
                                    // Same unquoting as the storage stage, which also restores
                                    // escaped carriage returns.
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
                        
                        // Still null here when all ten polls found nothing, in which case outletId
                        // keeps its value.
                        if (!string.IsNullOrWhiteSpace(userResultJson) && 
                            userResultJson != "null" && 
                            userResultJson != "undefined")
                        {
                            // The failure objects written by the script also carry outlet_id '1',
                            // so an HTTP error or fetch exception still ends with "1" here.
                            var userOutletIdData = System.Text.Json.JsonSerializer.Deserialize<
                                System.Text.Json.JsonElement>(userResultJson);
                            if (userOutletIdData.TryGetProperty("outlet_id", out var userOutletIdProp))
                            {
                                // Handle both number and string types
                                if (userOutletIdProp.ValueKind == System.Text.Json.JsonValueKind.Number)
                                {
                                    // The shown script always sends a string via String(), but a
                                    // numeric outlet_id is accepted too. GetInt32 throws for a
                                    // fraction or a value outside int range, and the surrounding
                                    // catch then keeps the previous outletId.
                                    outletId = userOutletIdProp.GetInt32().ToString(); // Convert number to string
                                }
                                else if (userOutletIdProp.ValueKind == System.Text.Json.JsonValueKind.String)
                                {
                                    outletId = userOutletIdProp.GetString() ?? "1";
                                }
                                else
                                {
                                    // Any other kind, such as a JSON null, resets to the default.
                                    outletId = "1"; // Fallback
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Failed to get outlet_id, continue with default
                }
                
                // Now fetch the token from the endpoint
                string fetchTokenScript = @"
                    (async function() {
                        window.__tokenResult = null; // a result of an earlier call on this page is not this call's
                        try {
                            await new Promise(r => setTimeout(r, 800));
                            
                            let csrfToken = document.querySelector('meta[name=""csrf-token""]')?.content || 
                                           document.querySelector('meta[name=""_token""]')?.content || '';
                            
                            if (!csrfToken && typeof window.Laravel !== 'undefined' && window.Laravel.csrfToken) {
                                csrfToken = window.Laravel.csrfToken;
                            }
                            
                            console.log('PrintServerWindow: Getting token, CSRF:', csrfToken ? 'found' : 'missing');
                            console.log('PrintServerWindow: Current URL:', window.location.href);
                            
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
                            
                            console.log('PrintServerWindow: Token response status:', response.status);
                            
                            if (response.ok) {
                                const data = await response.json();
                                console.log('PrintServerWindow: Token data received:', data.token ? 'token present' : 'no token');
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
                                    errorText = 'Could not read error response: ' + e.message;
                                }
                                console.error('PrintServerWindow: Token fetch failed:', response.status, errorText);
                                window.__tokenResult = JSON.stringify({
                                    success: false,
                                    error: 'Status ' + response.status + ': ' + errorText.substring(0, 200)
                                });
                            }
                        } catch (e) {
                            console.error('PrintServerWindow: Token fetch exception:', e);
                            window.__tokenResult = JSON.stringify({
                                success: false,
                                error: e.message || String(e)
                            });
                        }
                    })();
                ";
                
                // Starts the token request. Inside the page the script waits 800 ms, then reads a
                // CSRF token from one of two meta tags or from a window global, and POSTs with the
                // page's cookies. Its outcome lands in window.__tokenResult, which the loop below
                // polls just like the user lookup.
                await printServerWebView.CoreWebView2.ExecuteScriptAsync(fetchTokenScript);
                
                // Poll for the result
                string? tokenResultJson = null;
                // Twenty polls 500 ms apart allow about ten seconds. That time must cover the
                // in-page 800 ms delay plus the request itself.
                int tokenMaxAttempts = 20;
                int tokenAttempt = 0;
                
                // Exits early through break once a usable result has been read and unquoted.
                while (tokenAttempt < tokenMaxAttempts && string.IsNullOrWhiteSpace(tokenResultJson))
                {
                    await Task.Delay(500);
                    tokenAttempt++;
                    
                    string getTokenScript = @"(function() { return window.__tokenResult || null; })();";
                    string tokenResult = await printServerWebView.CoreWebView2.ExecuteScriptAsync(getTokenScript);
                    
                    if (!string.IsNullOrWhiteSpace(tokenResult) && 
                        tokenResult != "null" && 
                        tokenResult != "undefined")
                    {
                        tokenResultJson = tokenResult;
                        if (tokenResultJson.StartsWith("\"") && tokenResultJson.EndsWith("\""))
                        {
                            // Same unquoting as the outlet stages, applied to the token result
                            // object.
                            tokenResultJson = tokenResultJson.Substring(1, tokenResultJson.Length - 2)
                                .Replace("\\\"", "\"")
                                .Replace("\\n", "\n")
                                .Replace("\\r", "\r");
                        }
                        
                        if (tokenResultJson != "null" && tokenResultJson != "undefined")
                        {
                            break;
                        }
                    }
                }
                
                // If no result arrived after all polls, for example because the request is still
                // pending, the outlet ID found so far is returned with no token.
                if (string.IsNullOrWhiteSpace(tokenResultJson) || tokenResultJson == "null" || tokenResultJson == "undefined")
                {
                    return (null, outletId);
                }
                
                try
                {
                    // Only a result with success true and a non-empty token string is returned.
                    // Failure objects carry an error text instead of a token. A successful
                    // response without a token was turned into an empty string, so it also falls
                    // through to a null token.
                    var tokenData = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(tokenResultJson);
                    // GetBoolean throws if success is not a boolean; the empty catch below turns
                    // that into the null-token return.
                    if (tokenData.TryGetProperty("success", out var successProp) && successProp.GetBoolean())
                    {
                        if (tokenData.TryGetProperty("token", out var tokenProp))
                        {
                            string? tokenValue = tokenProp.GetString();
                            if (!string.IsNullOrEmpty(tokenValue))
                            {
                                return (tokenValue, outletId);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                
                return (null, outletId);
            }
            catch (Exception)
            {
                // An exception outside the outlet stages, for example from running or polling the
                // token script, discards any outlet ID found earlier and returns the defaults.
                return (null, "1"); // Default outlet ID
            }
        }
        
        /// <summary>
        /// It is async void because it is an event handler. Exceptions after an await do not escape
        /// it: the catch at the end shows them in a message box, and the window stays open without
        /// a page.
        /// </summary>
        private async void PrintServerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Ensure we're on Windows 10 build 17763 or higher
#pragma warning disable CA1416 // WebView2 is only supported on Windows
                if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0))
#pragma warning restore CA1416
                {
                    // Set up WebView2 environment with user data folder
                    string userDataFolder = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BrinoNix",
                        "WebView2"
                    );
                    
                    // CreateDirectory does nothing if the folder already exists, so each opening
                    // of the window reuses it. Passing the folder to CreateAsync lets this browser
                    // share cookies and storage with any other WebView2 created on the same
                    // folder.
                    System.IO.Directory.CreateDirectory(userDataFolder);
                    
                    // Create environment with shared user data folder for cookie sharing
                    var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                    // Binds the control to that environment. CoreWebView2 is null until this
                    // completes, so every use of it below depends on this await.
                    await printServerWebView.EnsureCoreWebView2Async(env);
                    
                    // Configure WebView2 settings
                    var settings = printServerWebView.CoreWebView2.Settings;
                    // Lets the page's alert, confirm and prompt dialogs appear as normal windows.
                    settings.AreDefaultScriptDialogsEnabled = true;
                    settings.IsStatusBarEnabled = false;
                    // Allows the page to post messages to the host through WebView2's message
                    // channel.
                    settings.IsWebMessageEnabled = true;
                    
                    printServerWebView.CoreWebView2.NavigationStarting += (s, args) =>
                    {
                        // WebView2 will handle cookies automatically - shared environment ensures same cookies
                    };
                    
                    // Navigate to remote print server URL
                    printServerWebView.CoreWebView2.Navigate(_printServerUrl);
                    
                    // Inject script to automatically enable print server after page loads
                    printServerWebView.CoreWebView2.NavigationCompleted += async (s, args) =>
                    {
                        // A failed navigation is ignored and leaves _isPageReady unchanged.
                        if (args.IsSuccess)
                        {
                            // Check if we landed on login page - this means cookies weren't shared properly
                            string currentUrl = printServerWebView.CoreWebView2.Source ?? "";
                            // Matches anywhere in the address, so any URL containing /login
                            // counts, including /auth/login. In that case the page is not marked
                            // ready.
                            if (currentUrl.Contains("/login") || currentUrl.Contains("/auth/login"))
                            {
                                // Wait a moment and retry - cookies might need to be shared
                                await Task.Delay(1000);
                                // Navigating again raises NavigationCompleted once more, so this
                                // check runs again each time the redirect repeats.
                                printServerWebView.CoreWebView2.Navigate(_printServerUrl);
                                return;
                            }
                            
                            // Set before the two-second wait, so a token request can start while
                            // the page's components are still initializing.
                            _isPageReady = true;
                            
                            // Wait a bit more for Livewire to fully initialize
                            await Task.Delay(2000);
                            
                            // Inject script to automatically enable print server
                            try
                            {
                                // Looks for the button whose wire:click attribute is
                                // togglePrintServer. The two backslashes reach the script
                                // unchanged and the JavaScript string turns them into one, which
                                // escapes the colon for CSS. The button is clicked only when its
                                // text contains Enable, so a server that is already enabled is not
                                // toggled off.
                                string enableScript = @"
                                    (function() {
                                        // Find the toggle print server button
                                        const toggleBtn = document.querySelector('button[wire\\:click=""togglePrintServer""]');
                                        if (toggleBtn) {
                                            // Check if it says 'Enable' (not already enabled)
                                            if (toggleBtn.textContent.includes('Enable')) {
                                                toggleBtn.click();
                                                console.log('✅ Print Server auto-enabled');
                                                return 'enabled';
                                            } else {
                                                console.log('ℹ️ Print Server already enabled');
                                                return 'already-enabled';
                                            }
                                        } else {
                                            console.warn('⚠️ Print Server toggle button not found');
                                            return 'not-found';
                                        }
                                    })();
                                ";
                                
                                // The returned status string is not inspected; a missing button is
                                // only logged to the page console.
                                await printServerWebView.CoreWebView2.ExecuteScriptAsync(enableScript);
                            }
                            catch (Exception)
                            {
                                // Failed to auto-enable, user can do it manually
                            }
                        }
                    };
                }
                else
                {
                    // Shown when the OS check fails; the window then stays open with no page
                    // loaded.
                    MessageBox.Show("WebView2 is only supported on Windows 10 version 1809 (build 17763) or later.", 
                                  "Platform Not Supported", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Catches failures in creating the environment or starting the browser, such as a
                // missing WebView2 runtime.
                MessageBox.Show($"Unable to load Print Server page: {ex.Message}", 
                              "Print Server", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
    
    /// <summary>
    /// QR Code helper class - simplified version
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class QRCodeHelper
    {
        /// <summary>
        /// Returns a data URI holding a PNG of the QR code, ready for an img src. It returns null
        /// for null or empty text and for any encoding or drawing failure.
        /// </summary>
        public static string? GenerateQRCodeAsBase64(string text, int size = 200)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return null;

                // Render to raw pixel data, then copy it into a bitmap
                var writer = new BarcodeWriterPixelData
                {
                    Format = BarcodeFormat.QR_CODE,
                    Options = new ZXing.Common.EncodingOptions
                    {
                        Height = size,
                        Width = size,
                        Margin = 0
                    }
                };
                
                // ZXing chooses the QR version from the text length, and Margin 0 drops the quiet
                // zone around the code. The requested size is a target: the pixel data reports the
                // width and height actually used below.
                var pixelData = writer.Write(text);

                // Copy pixel data to a new bitmap
                using var bitmap = new System.Drawing.Bitmap(pixelData.Width, pixelData.Height, 
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                
                // Locks the whole bitmap for writing so its pixel buffer can be filled directly.
                // At 32 bits per pixel each row is exactly width × 4 bytes, so one flat copy fills
                // it; for size 200 that is 200 × 200 × 4 = 160000 bytes.
                var bitmapData = bitmap.LockBits(
                    new System.Drawing.Rectangle(0, 0, pixelData.Width, pixelData.Height),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                try
                {
                    System.Runtime.InteropServices.Marshal.Copy(
                        pixelData.Pixels, 0, bitmapData.Scan0, pixelData.Pixels.Length);
                }
                finally
                {
                    // Unlocking in finally releases the buffer even if the copy throws, so Save
                    // and disposal act on an unlocked bitmap.
                    bitmap.UnlockBits(bitmapData);
                }

                using (var ms = new MemoryStream())
                {
                    // PNG is lossless, so the module edges stay exact for scanning.
                    bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    var base64 = Convert.ToBase64String(ms.ToArray());
                    // The result is the data:image/png;base64, prefix followed by the encoded PNG
                    // bytes, for example ready to pass to GenerateQRCodeHtml.
                    return $"data:image/png;base64,{base64}";
                }
            }
            catch
            {
                // Catches every failure, including text too long for any QR version, and reports
                // it as null.
                return null;
            }
        }
        
        /// <summary>
        /// Wraps a data URI, such as one from GenerateQRCodeAsBase64, in a centered block with a
        /// caption. Both values go into the markup exactly as given.
        /// </summary>
        public static string GenerateQRCodeHtml(string qrCodeData, string label = "Scan to pay via UPI")
        {
            // Null or empty input gives an empty string, so a QR generation that returned null
            // drops the whole block.
            if (string.IsNullOrEmpty(qrCodeData)) return "";
            
            // The image is drawn at 180 × 180 whatever its pixel size. Pixelated rendering keeps
            // the modules as hard squares when scaled, for example when a 200-pixel image is drawn
            // at 180.
            return $@"
<div style='text-align: center; margin: 10px 0;'>
    <p style='font-size: 12px; margin: 5px 0;'>{label}</p>
    <img src='{qrCodeData}' style='width: 180px; height: 180px; image-rendering: pixelated;' alt='QR Code' />
</div>";
        }
    }
    
    /// <summary>
    /// Helper class for sending raw commands to printer (for Cash Drawer, Barcode, etc.)
    /// Uses Windows API to send raw ESC/POS commands directly to the printer
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class RawPrinterHelper
    {
        // Structure for DOCINFOA - manually implemented to match Windows API
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private class DOCINFOA
        {
            /// <summary>
            /// Sequential layout with ANSI string pointers matches the three-pointer DOC_INFO_1
            /// structure that StartDocPrinterA reads at level 1.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            public string pDocName = "";
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            public string pOutputFile = "";
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            public string pDataType = "";
        }

        #region DLL Imports

        /// <summary>
        /// The A entry points take ANSI strings, matching CharSet.Ansi and the LPStr fields of
        /// DOCINFOA.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern bool OpenPrinter([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// LPStruct passes a pointer to the DOCINFOA instance, and level 1 tells the spooler to
        /// read it as DOC_INFO_1.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] DOCINFOA di);

        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// Writes dwCount bytes from unmanaged memory; dwWritten reports how many the spooler
        /// accepted.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        #endregion

        /// <summary>
        /// Sends raw bytes to a printer using Windows API
        /// </summary>
        /// <param name="printerName">Name of the printer (empty string for default printer)</param>
        /// <param name="bytes">Raw bytes to send (e.g., ESC/POS commands)</param>
        /// <param name="documentName">Name of the document job</param>
        /// <returns>True if successful, false otherwise</returns>
        public static bool SendBytesToPrinter(string printerName, byte[] bytes, string documentName = "Raw Print Job")
        {
            IntPtr pBytes;
            Int32 dwWritten;
            // Starts as zero so the finally block closes a handle only when one was obtained.
            IntPtr hPrinter = IntPtr.Zero;
            DOCINFOA di = new DOCINFOA();

            try
            {
                // Open printer
                if (!OpenPrinter(printerName.Normalize(), out hPrinter, IntPtr.Zero))
                {
                    // Failure to open, for example for an unknown printer name, returns false
                    // before any document is started.
                    return false;
                }

                di.pDocName = documentName;
                // RAW makes the spooler pass the bytes to the printer unchanged instead of
                // rendering them through the driver. This is what lets ESC/POS control codes reach
                // the device.
                di.pDataType = "RAW";

                // Start document
                if (!StartDocPrinter(hPrinter, 1, di))
                {
                    // The open handle is still closed by the finally block.
                    return false;
                }

                // Start page
                if (!StartPagePrinter(hPrinter))
                {
                    // A document is already open, so it is ended before returning.
                    EndDocPrinter(hPrinter);
                    return false;
                }

                // Allocate memory and copy bytes
                pBytes = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(bytes.Length);
                // The managed array is copied into unmanaged memory because WritePrinter takes a
                // raw pointer.
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, pBytes, bytes.Length);

                // Write bytes to printer
                bool result = WritePrinter(hPrinter, pBytes, bytes.Length, out dwWritten);

                // Free memory
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pBytes);

                // End page and document
                EndPagePrinter(hPrinter);
                // The page is ended before the document, the reverse of the start order; neither
                // return value is checked.
                EndDocPrinter(hPrinter);

                // The result is WritePrinter's success flag alone.
                return result;
            }
            catch (Exception)
            {
                // Any managed exception becomes false, including one from a null printerName or
                // byte array; the finally block still closes an opened handle.
                return false;
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                {
                    // Runs on every path after a successful open, so each handle is released
                    // exactly once.
                    ClosePrinter(hPrinter);
                }
            }
        }

        /// <summary>
        /// Sends a string (encoded as ASCII/ISO-8859-1) to a printer
        /// Useful for ESC/POS commands
        /// </summary>
        public static bool SendStringToPrinter(string printerName, string text, string documentName = "Raw Print Job")
        {
            // ISO-8859-1 maps each character from U+0000 to U+00FF to the single byte of the same
            // value, so control characters pass through unchanged; for example "\x1B@" becomes the
            // bytes 0x1B 0x40. Characters above U+00FF cannot be encoded and are replaced by the
            // encoding's fallback character.
            byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(text);
            // Printer and document names are passed through unchanged, so the same open, write and
            // close sequence and the same false-on-failure rules apply.
            return SendBytesToPrinter(printerName, bytes, documentName);
        }
    }
}
