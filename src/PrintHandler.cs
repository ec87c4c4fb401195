/*
 * Turns order data that arrives as JSON strings into printed kitchen tickets and bills, by two
 * routes. The browser route builds an HTML page, escapes it into a script, and has the hosted
 * WebView2 page open a popup window and call its print dialog. The ESC/POS route builds one string
 * of printer control characters and text and encodes it as Latin-1 bytes. It then hands those
 * bytes, with a printer name or path, to RawPrinterHelper.SendBytesToPrinter, or sends them as hex
 * to the BluetoothManager given through SetBluetoothManager. The destination comes from values
 * under one HKCU registry key, checked in the order queue name, Bluetooth device id, network path,
 * and every public print method turns exceptions into false.
 */
using System;
using System.Drawing.Printing;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using BrinoNix.Bluetooth;
using Microsoft.Win32;

namespace BrinoNix;

/// <summary>
/// Handles printing functionality for KOT and Bills
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")]
public class PrintHandler
{
    /// <summary>
    /// WebView2 core that PrintKOT and PrintBill inject their print script into; both return false
    /// while it is null.
    /// </summary>
    private CoreWebView2? _webView;
    /// <summary>
    /// Stays null until SetBluetoothManager is called, so both Bluetooth print methods return false
    /// before that, and so does the Bluetooth branch of the USB methods.
    /// </summary>
    private BluetoothManager? _bluetoothManager;
    /// <summary>
    /// Key under HKEY_CURRENT_USER that each registry lookup below opens afresh, so changed
    /// settings apply on the next print; a missing key gives a null key and is treated as no
    /// printer configured.
    /// </summary>
    private const string REGISTRY_KEY_PATH = @"Software\DorviroSyterel\PrinterSettings";

    /// <summary>
    /// Keeps the view for the browser print route; the Bluetooth manager is supplied separately and
    /// later.
    /// </summary>
    public PrintHandler(CoreWebView2 webView)
    {
        _webView = webView;
    }

    /// <summary>
    /// Set Bluetooth manager for Bluetooth printing
    /// </summary>
    public void SetBluetoothManager(BluetoothManager bluetoothManager)
    {
        // Replaces any earlier manager; the print methods read the field at call time, so the last
        // one set is used.
        _bluetoothManager = bluetoothManager;
    }

    /// <summary>
    /// Print KOT (Kitchen Order Ticket) from JavaScript
    /// </summary>
    /// <param name="kotDataJson">JSON string containing KOT data</param>
    public async Task<bool> PrintKOT(string kotDataJson)
    {
        // Any failure becomes false instead of reaching the JavaScript caller. That includes
        // malformed JSON, a non-string value in a text field, empty HTML or a failure to run the
        // script.
        try
        {
            if (_webView == null)
            {
                return false;
            }

            // Parse JSON data
            var kotData = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(kotDataJson);

            // Generate HTML for KOT (fallback)
            string html = GenerateKOTHtml(kotData);

            // Print using Windows Print API
            await PrintHtmlContent(html, "KOT");

            // True means the script was handed to the page and ran; the dialog itself opens later
            // from timers inside the page, so a cancelled print still reports true here.
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Print Bill from JavaScript
    /// </summary>
    /// <param name="billDataJson">JSON string containing bill data</param>
    public async Task<bool> PrintBill(string billDataJson)
    {
        try
        {
            if (_webView == null)
            {
                return false;
            }

            // Parse JSON data
            var billData = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(billDataJson);

            // Generate HTML for bill (fallback)
            string html = GenerateBillHtml(billData);

            // Print using Windows Print API
            await PrintHtmlContent(html, "Bill");

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Hands HTML to the page by embedding it inside a JavaScript template literal, so every
    /// character that could end or alter that literal is escaped first. The printing itself happens
    /// in page timers, so the await completes once the script has run, not once printing ends.
    /// </summary>
    private async Task PrintHtmlContent(string html, string title)
    {
        if (_webView == null)
        {
            return;
        }

        try
        {
            // Validate HTML content
            if (string.IsNullOrWhiteSpace(html))
            {
                // Empty or whitespace-only HTML fails here and is rethrown to the caller, which
                // turns it into false.
                throw new Exception("HTML content is empty - cannot print");
            }

            // Escape HTML for JavaScript string literal using template literal
            // Template literals need escaping for backticks and backslashes
            var escapedHtml = html
                .Replace("\\", "\\\\")  // Escape backslashes first
                .Replace("`", "\\`")    // Escape backticks
                .Replace("$", "\\$")    // Escape template literal expressions
                .Replace("\"", "\\\"")  // Escape quotes
                .Replace("\r", "\\r")   // Escape carriage returns
                .Replace("\n", "\\n")   // Escape newlines
                .Replace("'", "\\'");   // Escape single quotes

            // Use print window approach (works better with PDF printers)
            // Create a new window, write HTML, then trigger print
            var printScript = new System.Text.StringBuilder();
            // Everything appended here becomes one immediately invoked function, so its const and
            // any thrown error stay local to this call. The escaped HTML is valid inside backticks
            // because backslashes were doubled before the other escapes added new ones, and each $
            // is escaped so a ${ sequence in the HTML cannot start an interpolation.
            printScript.AppendLine("(function() {");
            printScript.AppendLine("    try {");
            printScript.AppendLine("        // Create a new window for printing (better for PDF printers)");
            // An empty URL gives a blank window whose document can be written directly; a null
            // result means the popup was blocked, and the function stops after the alert.
            printScript.AppendLine("        const printWindow = window.open('', '_blank', 'width=800,height=600,left=100,top=100');");
            printScript.AppendLine("        if (!printWindow) {");
            printScript.AppendLine("            alert('Please allow popups to print. The print dialog requires a new window.');");
            printScript.AppendLine("            return;");
            printScript.AppendLine("        }");
            printScript.AppendLine();
            printScript.AppendLine("        // Write content to the new window");
            // html.Length is the C# length before escaping, so the logged count can be smaller
            // than the escaped text placed in the script.
            printScript.AppendLine($"        console.log('📄 Writing content to print window (length: {html.Length} chars)');");
            // open, write and close must run in this order: close() ends the write stream so the
            // document can finish loading and fire its load event.
            printScript.AppendLine("        printWindow.document.open();");
            // Append without a newline puts the following close() call on the same script line;
            // the semicolon keeps them separate statements. The escaped \r and \n become real line
            // breaks again when the literal is evaluated.
            printScript.Append($"        printWindow.document.write(`{escapedHtml}`);");
            printScript.AppendLine("        printWindow.document.close();");
            printScript.AppendLine("        console.log('✅ Content written to print window');");
            printScript.AppendLine();
            printScript.AppendLine("        // Wait for content to load, then trigger print");
            // Both this handler and the 1 second timer below can reach print(). The handler waits
            // 500 ms after load to let the content render first.
            printScript.AppendLine("        printWindow.onload = function() {");
            printScript.AppendLine("            console.log('📄 Print window loaded, waiting for content to render...');");
            printScript.AppendLine("            setTimeout(function() {");
            printScript.AppendLine("                try {");
            printScript.AppendLine("                    console.log('🖨️ Triggering print dialog...');");
            printScript.AppendLine("                    // Focus the window to ensure print dialog appears");
            printScript.AppendLine("                    printWindow.focus();");
            printScript.AppendLine("                    // Trigger print dialog");
            printScript.AppendLine("                    printWindow.print();");
            printScript.AppendLine("                    console.log('✅ Print dialog triggered');");
            printScript.AppendLine("                    // Close window after a delay (allows time for save dialog)");
            printScript.AppendLine("                    // Note: Don't close too quickly - PDF save dialog needs time");
            printScript.AppendLine("                    setTimeout(function() {");
            printScript.AppendLine("                        if (printWindow && !printWindow.closed) {");
            printScript.AppendLine("                            printWindow.close();");
            printScript.AppendLine("                        }");
            // The 5 second wait before closing keeps the window open while a save-to-file dialog
            // may still use it; the closed check skips windows the user already shut.
            printScript.AppendLine("                    }, 5000); // Longer delay for PDF save dialog");
            printScript.AppendLine("                } catch (e) {");
            printScript.AppendLine("                    console.error('Print error:', e);");
            printScript.AppendLine("                    if (printWindow && !printWindow.closed) {");
            printScript.AppendLine("                        printWindow.close();");
            printScript.AppendLine("                    }");
            printScript.AppendLine("                }");
            printScript.AppendLine("            }, 500); // Wait for content to fully render");
            printScript.AppendLine("        };");
            printScript.AppendLine();
            printScript.AppendLine("        // Fallback: If onload doesn't fire, try after a delay");
            printScript.AppendLine("        setTimeout(function() {");
            // Checked 1000 ms after setup: a blocked or closed window, or a document whose
            // readyState is not yet 'complete', skips this fallback print.
            printScript.AppendLine("            if (printWindow && !printWindow.closed && printWindow.document.readyState === 'complete') {");
            printScript.AppendLine("                try {");
            printScript.AppendLine("                    printWindow.focus();");
            printScript.AppendLine("                    printWindow.print();");
            printScript.AppendLine("                    setTimeout(function() {");
            printScript.AppendLine("                        if (printWindow && !printWindow.closed) {");
            printScript.AppendLine("                            printWindow.close();");
            printScript.AppendLine("                        }");
            printScript.AppendLine("                    }, 5000); // Longer delay for PDF save dialog");
            printScript.AppendLine("                } catch (e) {");
            printScript.AppendLine("                    console.error('Print error (fallback):', e);");
            printScript.AppendLine("                    if (printWindow && !printWindow.closed) {");
            printScript.AppendLine("                        printWindow.close();");
            printScript.AppendLine("                    }");
            printScript.AppendLine("                }");
            printScript.AppendLine("            }");
            printScript.AppendLine("        }, 1000);");
            printScript.AppendLine();
            // Setup errors are reported only to the console and by an alert; nothing is returned
            // to C#, so PrintHtmlContent cannot see that printing failed.
            printScript.AppendLine("    } catch (e) {");
            printScript.AppendLine("        console.error('Print setup error:', e);");
            printScript.AppendLine("        alert('Error setting up print: ' + e.message);");
            printScript.AppendLine("    }");
            printScript.AppendLine("})();");

            // Execute print dialog
            await _webView.ExecuteScriptAsync(printScript.ToString());
        }
        catch (Exception)
        {
            // The bare throw keeps the original stack trace when the exception reaches PrintKOT or
            // PrintBill.
            throw; // Re-throw to let PrintKOT/PrintBill handle it
        }
    }

    /// <summary>
    /// Builds a standalone HTML ticket from the KOT JSON. Each text field falls back to a default
    /// when it is missing or JSON null, but a present non-string value such as a number makes
    /// GetString throw, which the caller reports as false. Every inserted value goes through
    /// WebUtility.HtmlEncode, so a &lt; or &amp; in a name shows as text instead of becoming
    /// markup.
    /// </summary>
    internal string GenerateKOTHtml(System.Text.Json.JsonElement kotData)
    {
        // The default here is 'Restaurant', while the ESC/POS ticket defaults to 'RESTAURANT'.
        var outletName = kotData.TryGetProperty("outlet_name", out var outletNameProp) ? outletNameProp.GetString() ?? "Restaurant" : "Restaurant";
        var kotNumber = kotData.TryGetProperty("kot_number", out var kotNumProp) ? kotNumProp.GetString() ?? "N/A" : "N/A";
        var orderNumber = kotData.TryGetProperty("order_number", out var orderNumProp) ? orderNumProp.GetString() ?? "N/A" : "N/A";
        var orderType = kotData.TryGetProperty("order_type", out var typeProp) ? typeProp.GetString() ?? "TAKEAWAY" : "TAKEAWAY";
        var table = kotData.TryGetProperty("table", out var tableProp) ? tableProp.GetString() ?? "" : "";
        // Date and time are free text joined by one space on the Date line; missing parts just
        // leave it blank.
        var date = kotData.TryGetProperty("date", out var dateProp) ? dateProp.GetString() ?? "" : "";
        var time = kotData.TryGetProperty("time", out var timeProp) ? timeProp.GetString() ?? "" : "";
        var customerNotes = kotData.TryGetProperty("customer_notes", out var notesProp) ? notesProp.GetString() ?? "" : "";

        // Build items list
        string itemsHtml = "";
        // Items that are absent or not an array give an empty list on the ticket rather than an
        // error.
        if (kotData.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                // A non-number quantity counts as 1, and the int cast truncates fractions toward
                // zero, so 2.7 prints as 2 and 0.5 as 0.
                int qty = item.TryGetProperty("quantity", out var qtyProp) && qtyProp.ValueKind == JsonValueKind.Number ? (int)qtyProp.GetDecimal() : 1;
                // name wins over item_name; a name present as JSON null gives 'Item' without
                // consulting item_name.
                var name = item.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? "Item" :
                          (item.TryGetProperty("item_name", out var itemNameProp) ? itemNameProp.GetString() ?? "Item" : "Item");
                // Each item becomes its own paragraph, for example quantity 2 and name Tea give
                // '2x Tea'.
                itemsHtml += $"<p>{qty}x {WebUtility.HtmlEncode(name)}</p>";
            }
        }

        // Interpolated verbatim string: the CSS braces are doubled to stay literal, and the Table
        // row and NOTES block appear only when their values are non-empty.
        return $@"
                <!DOCTYPE html>
                <html>
                <head>
                    <title>KOT - {WebUtility.HtmlEncode(orderNumber)}</title>
                    <style>
                        body {{ font-family: monospace; padding: 20px; }}
                        h2 {{ margin: 0; }}
                        h3 {{ margin: 10px 0; }}
                        hr {{ margin: 15px 0; }}
                    </style>
                </head>
                <body>
                    <h2>{WebUtility.HtmlEncode(outletName)}</h2>
                    <h3>KITCHEN ORDER TICKET</h3>
                    <p><strong>KOT:</strong> {WebUtility.HtmlEncode(kotNumber)}</p>
                    <p><strong>Order:</strong> {WebUtility.HtmlEncode(orderNumber)}</p>
                    <p><strong>Type:</strong> {WebUtility.HtmlEncode(orderType)}</p>
                    {(string.IsNullOrEmpty(table) ? "" : $"<p><strong>Table:</strong> {WebUtility.HtmlEncode(table)}</p>")}
                    <p><strong>Date:</strong> {WebUtility.HtmlEncode(date)} {WebUtility.HtmlEncode(time)}</p>
                    <hr>
                    <h4>ITEMS:</h4>
                    {itemsHtml}
                    {(string.IsNullOrEmpty(customerNotes) ? "" : $"<hr><p><strong>NOTES:</strong> {WebUtility.HtmlEncode(customerNotes)}</p>")}
                </body>
                </html>
            ";
    }

    /// <summary>
    /// Builds the HTML bill. The outlet name comes from outlet.name first and top-level outlet_name
    /// second, and the address only from outlet.address. Money fields are read with GetDecimal, so
    /// a present total, subtotal, tax or discount that is not a JSON number throws and the caller
    /// returns false.
    /// </summary>
    internal string GenerateBillHtml(System.Text.Json.JsonElement billData)
    {
        // Check outlet data first, then fallback to top level
        var outletName = "Restaurant";
        var outletAddress = "";
        var orderNumber = "N/A";
        var date = "";
        var time = "";
        decimal totalAmount = 0;
        decimal subtotal = 0;
        decimal taxAmount = 0;
        decimal discountAmount = 0;

        // Check outlet object first (preferred)
        if (billData.TryGetProperty("outlet", out var outlet))
        {
            if (outlet.TryGetProperty("name", out var outletNameProp))
            {
                outletName = outletNameProp.GetString() ?? "Restaurant";
            }
            if (outlet.TryGetProperty("address", out var addressProp))
            {
                outletAddress = addressProp.GetString() ?? "";
            }
        }

        // Fallback to top level if outlet not found
        if (string.IsNullOrEmpty(outletName) || outletName == "Restaurant")
        {
            // Reached when outlet.name was missing, null or exactly 'Restaurant'; any other
            // outlet.name is kept, but an outlet named 'Restaurant' still yields to outlet_name
            // when that property exists.
            if (billData.TryGetProperty("outlet_name", out var outletNameProp2))
            {
                outletName = outletNameProp2.GetString() ?? "Restaurant";
            }
        }
        // These reads overwrite the defaults set above; a missing field ends with the same default
        // it started with.
        orderNumber = billData.TryGetProperty("order_number", out var orderNumProp) ? orderNumProp.GetString() ?? "N/A" : "N/A";
        date = billData.TryGetProperty("date", out var dateProp) ? dateProp.GetString() ?? "" : "";
        time = billData.TryGetProperty("time", out var timeProp) ? timeProp.GetString() ?? "" : "";
        // Missing money fields print as 0.00, and none of them is recomputed from the items, so
        // the bill shows exactly the totals sent in the JSON.
        totalAmount = billData.TryGetProperty("total_amount", out var totalProp) ? totalProp.GetDecimal() : 0;
        subtotal = billData.TryGetProperty("subtotal", out var subtotalProp) ? subtotalProp.GetDecimal() : 0;
        taxAmount = billData.TryGetProperty("tax_amount", out var taxProp) ? taxProp.GetDecimal() : 0;
        discountAmount = billData.TryGetProperty("discount_amount", out var discountProp) ? discountProp.GetDecimal() : 0;

        // Build items list
        string itemsHtml = "";
        if (billData.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                int qty = 1;
                // GetInt32 throws FormatException for a number that is not a whole 32-bit integer,
                // such as 1.5, and the catch then truncates it through decimal, giving 1.
                if (item.TryGetProperty("quantity", out var qtyProp) && qtyProp.ValueKind == JsonValueKind.Number)
                {
                    // Try to get as int first (handles both int and double formats)
                    try
                    {
                        qty = qtyProp.GetInt32();
                    }
                    catch
                    {
                        // If int conversion fails, get as decimal and convert
                        qty = (int)qtyProp.GetDecimal();
                    }
                }

                var name = item.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? "Item" : "Item";
                decimal unitPrice = item.TryGetProperty("unit_price", out var unitPriceProp) ? unitPriceProp.GetDecimal() : 0;
                // The line amount prefers total_price as sent; only without it is it derived, for
                // example quantity 3 at unit_price 40.50 gives 121.50.
                decimal itemTotal = item.TryGetProperty("total_price", out var itemTotalProp) ? itemTotalProp.GetDecimal() : (unitPrice * qty);

                // The rupee sign can stay here because HTML text is not limited to the Latin-1
                // bytes the ESC/POS methods produce; F2 always shows two decimals.
                itemsHtml += $"<p>{qty}x {WebUtility.HtmlEncode(name)} - ₹{itemTotal:F2}</p>";
            }
        }

        // The Discount line shows only for a positive discount, while Subtotal and Tax always
        // print, even as 0.00.
        return $@"
                <!DOCTYPE html>
                <html>
                <head>
                    <title>Bill - {WebUtility.HtmlEncode(orderNumber)}</title>
                    <style>
                        body {{ font-family: monospace; padding: 20px; }}
                        h2 {{ margin: 0; }}
                        h3 {{ margin: 10px 0; }}
                        hr {{ margin: 15px 0; }}
                        .total {{ font-weight: bold; font-size: 1.2em; }}
                    </style>
                </head>
                <body>
                    <h2>{WebUtility.HtmlEncode(outletName)}</h2>
                    {(string.IsNullOrEmpty(outletAddress) ? "" : $"<p>{WebUtility.HtmlEncode(outletAddress)}</p>")}
                    <hr>
                    <p><strong>Order:</strong> {WebUtility.HtmlEncode(orderNumber)}</p>
                    <p><strong>Date:</strong> {WebUtility.HtmlEncode(date)} {WebUtility.HtmlEncode(time)}</p>
                    <hr>
                    <h4>ITEMS:</h4>
                    {itemsHtml}
                    <hr>
                    <p>Subtotal: ₹{subtotal:F2}</p>
                    {(discountAmount > 0 ? $"<p>Discount: -₹{discountAmount:F2}</p>" : "")}
                    <p>Tax: ₹{taxAmount:F2}</p>
                    <p class=""total"">Total: ₹{totalAmount:F2}</p>
                </body>
                </html>
            ";
    }

    /// <summary>
    /// Print KOT to the configured USB, Bluetooth or Network printer using ESC/POS commands
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    public async Task<bool> PrintKOTToUSB(string kotDataJson)
    {
        // Picks the first configured destination in a fixed order: the kot_printer queue name,
        // then bluetooth_kot_device_id, then network_kot_printer. Only one destination is tried
        // per call, and a failure there returns false without trying the next. With none set, or
        // on any exception, the result is false.
        try
        {
            // Runtime check matching the SupportedOSPlatform attribute, so the Bluetooth calls
            // below run only on Windows 10 build 17763 or later.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0))
            {
                return false;
            }

            // Check for USB printer
            string? usbPrinterName = null;

            // The key is opened and disposed separately for each lookup; a missing key or value
            // leaves the name null.
            using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
            {
                usbPrinterName = key?.GetValue("kot_printer")?.ToString();
            }

            if (!string.IsNullOrEmpty(usbPrinterName))
            {
                // Print to USB using ESC/POS
                var kotData = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(kotDataJson);
                var escPosData = GenerateKOTEscPos(kotData);
                // The queue name, the ESC/POS bytes and the job name 'KOT' go to RawPrinterHelper,
                // and its result is returned as is.
                return RawPrinterHelper.SendBytesToPrinter(usbPrinterName, escPosData, "KOT");
            }

            // Check for Bluetooth printer
            ulong bluetoothDeviceId = 0;

            using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
            {
                var deviceIdValue = key?.GetValue("bluetooth_kot_device_id");
                // A value that does not parse as an unsigned 64-bit number, or parses to 0, means
                // no Bluetooth printer, and the search moves on to the network printer.
                if (deviceIdValue != null && ulong.TryParse(deviceIdValue.ToString(), out ulong deviceId) && deviceId != 0)
                {
                    bluetoothDeviceId = deviceId;
                }
            }

            // PrintKOTToBluetooth reads and parses the same registry value again, so only the
            // nonzero test is done here.
            if (bluetoothDeviceId != 0)
            {
                // Print to Bluetooth using ESC/POS
                return await PrintKOTToBluetooth(kotDataJson);
            }

            // Then check for Network printer
            string? networkPrinterPath = null;

            using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
            {
                networkPrinterPath = key?.GetValue("network_kot_printer")?.ToString();
            }

            if (!string.IsNullOrEmpty(networkPrinterPath))
            {
                // PrintKOTToNetwork rereads the network path from the registry instead of using
                // the value just read.
                return PrintKOTToNetwork(kotDataJson);
            }
        }
        catch (Exception)
        {
        }
        // Reached when nothing is configured or any step threw; the empty catch gives callers
        // nothing beyond false.
        return false;
    }

    /// <summary>
    /// Print KOT to Network printer using ESC/POS commands
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    public bool PrintKOTToNetwork(string kotDataJson)
    {
        // Can be called on its own; without network_kot_printer it returns false before parsing
        // the JSON.
        try
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0))
            {
                return false;
            }

            string? networkPrinterPath = null;

            using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
            {
                networkPrinterPath = key?.GetValue("network_kot_printer")?.ToString();
            }

            if (string.IsNullOrEmpty(networkPrinterPath))
            {
                return false;
            }

            // Parse JSON and generate ESC/POS
            var kotData = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(kotDataJson);
            // The same ESC/POS bytes as every other KOT destination; only the target passed to
            // RawPrinterHelper differs.
            byte[] escPosData = GenerateKOTEscPos(kotData);

            // Send to network printer
            return RawPrinterHelper.SendBytesToPrinter(networkPrinterPath, escPosData, "KOT");
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Print Bill to the configured USB, Bluetooth or Network printer using ESC/POS commands
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    public async Task<bool> PrintBillToUSB(string billDataJson)
    {
        // Same order and rules as PrintKOTToUSB, using the bill values bill_printer,
        // bluetooth_bill_device_id and network_bill_printer.
        try
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0))
            {
                return false;
            }

            // Check for USB printer
            string? usbPrinterName = null;

            using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
            {
                usbPrinterName = key?.GetValue("bill_printer")?.ToString();
            }

            if (!string.IsNullOrEmpty(usbPrinterName))
            {
                // Print to USB using ESC/POS
                var billData = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(billDataJson);
                var escPosData = GenerateBillEscPos(billData);
                return RawPrinterHelper.SendBytesToPrinter(usbPrinterName, escPosData, "Bill");
            }

            // Check for Bluetooth printer
            ulong bluetoothDeviceId = 0;

            using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
            {
                var deviceIdValue = key?.GetValue("bluetooth_bill_device_id");
                if (deviceIdValue != null && ulong.TryParse(deviceIdValue.ToString(), out ulong deviceId) && deviceId != 0)
                {
                    bluetoothDeviceId = deviceId;
                }
            }

            if (bluetoothDeviceId != 0)
            {
                // Print to Bluetooth using ESC/POS
                return await PrintBillToBluetooth(billDataJson);
            }

            // Then check for Network printer
            string? networkPrinterPath = null;

            using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
            {
                networkPrinterPath = key?.GetValue("network_bill_printer")?.ToString();
            }

            if (!string.IsNullOrEmpty(networkPrinterPath))
            {
                return PrintBillToNetwork(billDataJson);
            }
        }
        catch (Exception)
        {
        }
        return false;
    }

    /// <summary>
    /// Print Bill to Network printer using ESC/POS commands
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    public bool PrintBillToNetwork(string billDataJson)
    {
        // Bill counterpart of PrintKOTToNetwork, keyed on network_bill_printer.
        try
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0))
            {
                return false;
            }

            string? networkPrinterPath = null;

            using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
            {
                networkPrinterPath = key?.GetValue("network_bill_printer")?.ToString();
            }

            if (string.IsNullOrEmpty(networkPrinterPath))
            {
                return false;
            }

            // Parse JSON and generate ESC/POS
            var billData = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(billDataJson);
            byte[] escPosData = GenerateBillEscPos(billData);

            // Send to network printer
            return RawPrinterHelper.SendBytesToPrinter(networkPrinterPath, escPosData, "Bill");
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Print KOT to Bluetooth printer
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    public async Task<bool> PrintKOTToBluetooth(string kotDataJson)
    {
        // Needs SetBluetoothManager to have been called and a nonzero bluetooth_kot_device_id. The
        // bytes are built before connecting, so bad JSON fails without touching the device.
        try
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0))
            {
                return false;
            }

            if (_bluetoothManager == null)
            {
                return false;
            }

            // Get Bluetooth device ID from registry
            ulong deviceId = 0;

            using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
            {
                var deviceIdValue = key?.GetValue("bluetooth_kot_device_id");
                // Zero is not rejected while parsing here; the check after this block treats 0 the
                // same as a missing or unparseable value.
                if (deviceIdValue != null && ulong.TryParse(deviceIdValue.ToString(), out ulong parsedDeviceId))
                {
                    deviceId = parsedDeviceId;
                }
            }

            if (deviceId == 0)
            {
                return false;
            }

            // Parse JSON data
            var kotData = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(kotDataJson);

            // Generate ESC/POS bytes
            byte[] escPosData = GenerateKOTEscPos(kotData);

            // Connect to Bluetooth device if not connected
            bool connected = await _bluetoothManager.Connect(deviceId);
            // Connect is awaited on every print, and a false result stops before anything is
            // written.
            if (!connected)
            {
                return false;
            }

            // Send ESC/POS data via Bluetooth
            // Convert bytes to hex string (without separators) for Bluetooth
            string hexString = BitConverter.ToString(escPosData).Replace("-", "");
            // BitConverter.ToString yields pairs such as '1B-40', and removing the dashes gives
            // '1B40', two hex digits per byte, so Write receives a string twice as long as the
            // byte array.
            return await _bluetoothManager.Write(deviceId, hexString);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Print Bill to Bluetooth printer
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    public async Task<bool> PrintBillToBluetooth(string billDataJson)
    {
        // Bill counterpart of PrintKOTToBluetooth, keyed on bluetooth_bill_device_id.
        try
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0))
            {
                return false;
            }

            if (_bluetoothManager == null)
            {
                return false;
            }

            // Get Bluetooth device ID from registry
            ulong deviceId = 0;

            using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
            {
                var deviceIdValue = key?.GetValue("bluetooth_bill_device_id");
                if (deviceIdValue != null && ulong.TryParse(deviceIdValue.ToString(), out ulong parsedDeviceId))
                {
                    deviceId = parsedDeviceId;
                }
            }

            if (deviceId == 0)
            {
                return false;
            }

            // Parse JSON data
            var billData = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(billDataJson);

            // Generate ESC/POS bytes
            byte[] escPosData = GenerateBillEscPos(billData);

            // Connect to Bluetooth device if not connected
            bool connected = await _bluetoothManager.Connect(deviceId);
            if (!connected)
            {
                return false;
            }

            // Send ESC/POS data via Bluetooth
            // Convert bytes to hex string (without separators) for Bluetooth
            string hexString = BitConverter.ToString(escPosData).Replace("-", "");
            return await _bluetoothManager.Write(deviceId, hexString);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Generate ESC/POS commands for KOT
    /// </summary>
    private byte[] GenerateKOTEscPos(System.Text.Json.JsonElement kotData)
    {
        // The ticket is built as one string that mixes control characters and text, and it is
        // encoded only once at the end. Characters above U+00FF do not survive that Latin-1
        // encoding and come out as '?'.
        var sb = new StringBuilder();

        // Initialize printer
        sb.Append("\u001B@");

        // Header - Center align, double height, double width
        sb.Append("\u001Ba\u0001");
        sb.Append("\u001D!\u0011");

        // Restaurant name - check outlet_name first, then outlet.name
        string outletNameForKOT = "RESTAURANT";
        // Top-level outlet_name wins here and outlet.name is used only when outlet_name is absent,
        // the opposite priority to both bill layouts.
        if (kotData.TryGetProperty("outlet_name", out var outletNameProp))
        {
            outletNameForKOT = outletNameProp.GetString() ?? "RESTAURANT";
        }
        else if (kotData.TryGetProperty("outlet", out var outletObjForName) &&
                 outletObjForName.TryGetProperty("name", out var nameInOutlet))
        {
            outletNameForKOT = nameInOutlet.GetString() ?? "RESTAURANT";
        }
        sb.Append(outletNameForKOT + "\n");
        // GS ! 0 returns to normal size right after the name, so only that line prints large;
        // centring stays on for the address, phone and title.
        sb.Append("\u001D!\0");

        // Outlet address, city, phone
        if (kotData.TryGetProperty("outlet", out var outletProp))
        {
            // Parts are joined only when non-empty. Address 'A', city 'B', state 'C' and pincode
            // 'D' give 'A, B, C - D', and a pincode alone gives just 'D'.
            string addressLine = "";
            if (outletProp.TryGetProperty("address", out var addrProp))
            {
                // There is no fallback on this GetString, but appending a null string adds
                // nothing.
                addressLine += addrProp.GetString();
            }
            // Combine city, state, pincode
            if (outletProp.TryGetProperty("city", out var outletCity))
            {
                var cityValue = outletCity.GetString() ?? "";
                if (!string.IsNullOrEmpty(cityValue))
                {
                    addressLine += (addressLine != "" ? ", " : "") + cityValue;
                }
            }
            if (outletProp.TryGetProperty("state", out var outletState))
            {
                var stateValue = outletState.GetString() ?? "";
                if (!string.IsNullOrEmpty(stateValue))
                {
                    addressLine += (addressLine != "" ? ", " : "") + stateValue;
                }
            }
            if (outletProp.TryGetProperty("pincode", out var outletPincode))
            {
                var pincodeValue = outletPincode.GetString() ?? "";
                if (!string.IsNullOrEmpty(pincodeValue))
                {
                    addressLine += (addressLine != "" ? " - " : "") + pincodeValue;
                }
            }
            if (!string.IsNullOrEmpty(addressLine))
            {
                sb.Append(addressLine + "\n");
            }

            if (outletProp.TryGetProperty("phone", out var outletPhone))
            {
                var phoneValue = outletPhone.GetString() ?? "";
                if (!string.IsNullOrEmpty(phoneValue))
                {
                    sb.Append("Ph: " + phoneValue + "\n");
                }
            }
        }

        sb.Append("--------------------------------\n");

        // KOT title - Center, bold
        sb.Append("\u001Ba\u0001");
        sb.Append("\u001BE\u0001");
        sb.Append("KITCHEN ORDER TICKET\n");
        sb.Append("\u001BE\0");
        // Alignment returns to left for the detail lines, after bold was cleared on the line
        // before.
        sb.Append("\u001Ba\0");

        if (kotData.TryGetProperty("kot_number", out var kotNum))
        {
            var kotNumberValue = kotNum.GetString() ?? "";
            if (!string.IsNullOrEmpty(kotNumberValue))
            {
                sb.Append("KOT : " + kotNumberValue + "\n");
            }
        }

        // Order and Type print whenever their property exists, even with an empty value, and an
        // absent property prints no line. The 'N/A' and 'TAKEAWAY' defaults therefore appear only
        // for JSON null.
        if (kotData.TryGetProperty("order_number", out var orderNum))
        {
            sb.Append("Order : " + (orderNum.GetString() ?? "N/A") + "\n");
        }

        if (kotData.TryGetProperty("order_type", out var type))
        {
            sb.Append("Type  : " + (type.GetString() ?? "TAKEAWAY") + "\n");
        }

        // Table number (if available for dine-in)
        if (kotData.TryGetProperty("table", out var table))
        {
            var tableValue = table.GetString() ?? "";
            if (!string.IsNullOrEmpty(tableValue))
            {
                sb.Append("Table : " + tableValue + "\n");
            }
        }

        // Date and time
        string kotDateStr = kotData.TryGetProperty("date", out var kotDate) ? (kotDate.GetString() ?? "") : "";
        string kotTimeStr = kotData.TryGetProperty("time", out var kotTime) ? (kotTime.GetString() ?? "") : "";
        // The Date line always prints, even with both parts missing.
        sb.Append("Date  : " + kotDateStr + " " + kotTimeStr + "\n");
        sb.Append("--------------------------------\n");

        // Column headers
        sb.Append("\u001BE\u0001");
        sb.Append("QTY  ITEM\n");
        sb.Append("\u001BE\0");
        sb.Append("--------------------------------\n");

        // Items
        if (kotData.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                // Try to get quantity as int (handles both int and double formats)
                int qty = 1;
                // Same quantity rule as the bill: whole numbers come from GetInt32, fractions such
                // as 1.5 are truncated to 1, and non-numbers stay 1.
                if (item.TryGetProperty("quantity", out var qtyProp) && qtyProp.ValueKind == JsonValueKind.Number)
                {
                    try
                    {
                        qty = qtyProp.GetInt32();
                    }
                    catch
                    {
                        qty = (int)qtyProp.GetDecimal();
                    }
                }

                // Try multiple name fields (name or item_name)
                string itemName = "";
                // A name present as null or empty falls through to 'Item' without trying
                // item_name, because the else-if runs only when name is absent.
                if (item.TryGetProperty("name", out var name))
                {
                    itemName = name.GetString() ?? "";
                }
                else if (item.TryGetProperty("item_name", out var itemNameProp))
                {
                    itemName = itemNameProp.GetString() ?? "";
                }
                
                // If still no name, use default
                if (string.IsNullOrEmpty(itemName))
                {
                    itemName = "Item";
                }

                // Truncate if too long (26 chars)
                if (itemName.Length > 26)
                {
                    // Names over 26 chars become their first 23 plus '...', 26 in total.
                    itemName = itemName.Substring(0, 23) + "...";
                }

                // Format: "  1  Item Name"
                string qtyStr = qty.ToString().PadLeft(3);
                // PadLeft(3) right-aligns quantities up to 999, for example '  5  Dal'; wider
                // numbers push the name to the right.
                sb.Append(qtyStr + "  " + itemName + "\n");
            }
        }

        sb.Append("--------------------------------\n");

        // Customer notes
        if (kotData.TryGetProperty("customer_notes", out var customerNotes))
        {
            var customerNotesValue = customerNotes.GetString() ?? "";
            if (!string.IsNullOrEmpty(customerNotesValue))
            {
                sb.Append("\u001BE\u0001");
                sb.Append("NOTES:\n");
                sb.Append("\u001BE\0");
                sb.Append(customerNotesValue + "\n");
                sb.Append("--------------------------------\n");
            }
        }

        // Cut paper
        sb.Append("\n\n");
        // Both layouts end with the same two feeds and cut sequence. The whole string is then
        // encoded as Latin-1, where each char from U+0000 to U+00FF becomes the byte of the same
        // value, so the control codes reach the printer unchanged.
        sb.Append("\u001DVA\0");

        // Convert string to ISO-8859-1 (Latin-1) byte array
        // ESC/POS printers typically use this encoding for special characters
        return Encoding.GetEncoding("ISO-8859-1").GetBytes(sb.ToString());
    }

    /// <summary>
    /// Generate ESC/POS commands for Bill
    /// </summary>
    private byte[] GenerateBillEscPos(System.Text.Json.JsonElement billData)
    {
        // Local function to format total lines with right-aligned values
        string FormatTotalLine(string label, decimal value)
        {
            // The label and colon are padded to 18 chars and the value to 13, so each line is 31
            // chars before the newline. For example, 'Tax' with 12.5 gives 'Tax:' plus 14 spaces,
            // then 5 spaces and 'Rs.12.50'. Longer values widen the line, and negative ones print
            // as 'Rs.-10.00'.
            string labelPadded = (label + ":").PadRight(18);
            string valueStr = "Rs." + value.ToString("F2");
            string valuePadded = valueStr.PadLeft(13);
            return labelPadded + valuePadded + "\n";
        }

        // Builds the bill in the same mixed-string style as the KOT: header, outlet details,
        // invoice title, item rows, totals, notes, an optional UPI QR code and a footer, then
        // encodes it as Latin-1.
        var sb = new StringBuilder();

        // Initialize printer
        sb.Append("\u001B@");

        // Header - Center align, double height, double width
        sb.Append("\u001Ba\u0001");
        sb.Append("\u001D!\u0011");
        
        // Outlet name from outlet object
        string billOutletName = "RESTAURANT";
        string billOutletAddress = "";
        string billOutletCity = "";
        string billOutletState = "";
        string billOutletPincode = "";
        string billOutletPhone = "";
        string billOutletGst = "";
        
        // When an outlet object exists, all outlet details come from it and top-level outlet_name
        // is ignored, even if outlet has no name and the header stays 'RESTAURANT'.
        if (billData.TryGetProperty("outlet", out var outletBill))
        {
            if (outletBill.TryGetProperty("name", out var bOutletName))
                billOutletName = bOutletName.GetString() ?? "RESTAURANT";
            if (outletBill.TryGetProperty("address", out var bAddr))
                billOutletAddress = bAddr.GetString() ?? "";
            if (outletBill.TryGetProperty("city", out var bCity))
                billOutletCity = bCity.GetString() ?? "";
            if (outletBill.TryGetProperty("state", out var bState))
                billOutletState = bState.GetString() ?? "";
            if (outletBill.TryGetProperty("pincode", out var bPincode))
                billOutletPincode = bPincode.GetString() ?? "";
            if (outletBill.TryGetProperty("phone", out var bPhone))
                billOutletPhone = bPhone.GetString() ?? "";
            if (outletBill.TryGetProperty("gst_number", out var bGST))
                billOutletGst = bGST.GetString() ?? "";
        }
        else if (billData.TryGetProperty("outlet_name", out var billOutletNameProp))
        {
            billOutletName = billOutletNameProp.GetString() ?? "RESTAURANT";
        }
        
        sb.Append(billOutletName + "\n");
        sb.Append("\u001D!\0");

        // Outlet address, city, pincode, phone
        string addressLine = "";
        if (!string.IsNullOrEmpty(billOutletAddress))
        {
            addressLine += billOutletAddress;
        }
        if (!string.IsNullOrEmpty(billOutletCity))
        {
            addressLine += (addressLine != "" ? ", " : "") + billOutletCity;
        }
        if (!string.IsNullOrEmpty(billOutletState))
        {
            addressLine += (addressLine != "" ? ", " : "") + billOutletState;
        }
        if (!string.IsNullOrEmpty(billOutletPincode))
        {
            addressLine += (addressLine != "" ? " - " : "") + billOutletPincode;
        }
        
        if (!string.IsNullOrEmpty(addressLine))
        {
            sb.Append(addressLine + "\n");
        }
        if (!string.IsNullOrEmpty(billOutletPhone))
        {
            sb.Append("Ph: " + billOutletPhone + "\n");
        }
        // The GSTIN line prints only for a non-empty gst_number inside outlet.
        if (!string.IsNullOrEmpty(billOutletGst))
        {
            sb.Append("GSTIN: " + billOutletGst + "\n");
        }

        sb.Append("--------------------------------\n");
        
        // Check if tax invoice or direct bill
        decimal taxAmountTotal = billData.TryGetProperty("tax_amount", out var taxProp) ? taxProp.GetDecimal() : 0;
        sb.Append("\u001BE\u0001");
        // The title depends only on tax_amount: any positive value prints TAX INVOICE, and zero,
        // negative or missing prints Cash Bill. A non-number tax_amount throws here.
        if (taxAmountTotal > 0)
        {
            sb.Append("TAX INVOICE\n");
        }
        else
        {
            sb.Append("Cash Bill\n");
        }
        sb.Append("\u001BE\0");
        // Left alignment is set after the centred title and stays through the item rows and
        // totals.
        sb.Append("\u001Ba\0");

        // Order details
        if (billData.TryGetProperty("order_number", out var orderNum))
            sb.Append("Order : " + (orderNum.GetString() ?? "N/A") + "\n");
        
        if (billData.TryGetProperty("order_type", out var orderType))
            sb.Append("Type  : " + (orderType.GetString() ?? "TAKEAWAY") + "\n");

        if (billData.TryGetProperty("table", out var table))
        {
            var tableValue = table.GetString() ?? "";
            if (!string.IsNullOrEmpty(tableValue))
            {
                sb.Append("Table : " + tableValue + "\n");
            }
        }

        // Date and time
        string dateStr = billData.TryGetProperty("date", out var date) ? (date.GetString() ?? "") : "";
        string timeStr = billData.TryGetProperty("time", out var time) ? (time.GetString() ?? "") : "";
        sb.Append("Date  : " + dateStr + " " + timeStr + "\n");
        sb.Append("--------------------------------\n");

        // Column headers
        sb.Append("\u001BE\u0001");
        sb.Append("Item            Qty  Rate   Amt\n");
        sb.Append("\u001BE\0");
        sb.Append("--------------------------------\n");

        // Items: Item(14) Qty(3) Rate(5) Amt(6)
        if (billData.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                int qty = 1;
                if (item.TryGetProperty("quantity", out var qtyProp) && qtyProp.ValueKind == JsonValueKind.Number)
                {
                    try
                    {
                        qty = qtyProp.GetInt32();
                    }
                    catch
                    {
                        qty = (int)qtyProp.GetDecimal();
                    }
                }

                // Only name is read here, not item_name as on the KOT; a missing or null name
                // prints 'Item'.
                string itemName = item.TryGetProperty("name", out var name) ? (name.GetString() ?? "Item") : "Item";
                
                // Truncate if too long
                if (itemName.Length > 14)
                {
                    // Names over 14 chars become 11 plus '...', exactly 14, and PadRight fills
                    // shorter names so the quantity column lines up.
                    itemName = itemName.Substring(0, 11) + "...";
                }
                itemName = itemName.PadRight(14);

                decimal unitPrice = 0;
                // unit_price is preferred and price is the fallback; values that are not JSON
                // numbers are skipped instead of throwing, which leaves 0.
                if (item.TryGetProperty("unit_price", out var unitPriceProp) && unitPriceProp.ValueKind == JsonValueKind.Number)
                    unitPrice = unitPriceProp.GetDecimal();
                else if (item.TryGetProperty("price", out var priceProp) && priceProp.ValueKind == JsonValueKind.Number)
                    unitPrice = priceProp.GetDecimal();

                decimal itemTotal = 0;
                // total_price as sent wins; otherwise the amount is derived, for example quantity
                // 2 at 45.50 gives 91.00.
                if (item.TryGetProperty("total_price", out var itemTotalProp) && itemTotalProp.ValueKind == JsonValueKind.Number)
                    itemTotal = itemTotalProp.GetDecimal();
                else
                    itemTotal = unitPrice * qty;

                string qtyStr = qty.ToString().PadLeft(3);
                // Rate and amount are cast to int, dropping the fraction without rounding: 45.75
                // prints as 45. The totals below keep two decimals.
                string rateStr = ((int)unitPrice).ToString().PadLeft(5);
                string amtStr = ((int)itemTotal).ToString().PadLeft(6);

                // Each row is 14 + 3 + 1 + 5 + 1 + 6 = 30 chars while the values fit their widths;
                // a rate above 99999 or an amount above 999999 widens the row.
                sb.Append($"{itemName}{qtyStr} {rateStr} {amtStr}\n");
                
                // Add item special instructions if available
                if (item.TryGetProperty("special_instructions", out var itemInstructions))
                {
                    // GetString throws if special_instructions is present but is neither a string
                    // nor null.
                    string instructions = itemInstructions.GetString() ?? "";
                    if (!string.IsNullOrEmpty(instructions))
                    {
                        sb.Append("  Note: " + instructions + "\n");
                    }
                }
            }
        }

        sb.Append("--------------------------------\n");

        // Totals - with proper right-aligned formatting
        decimal subtotal = billData.TryGetProperty("subtotal", out var subtotalProp) ? subtotalProp.GetDecimal() : 0;
        // Read again from the same tax_amount property, so it equals the value that chose the
        // title above.
        decimal taxAmount = billData.TryGetProperty("tax_amount", out var taxProp2) ? taxProp2.GetDecimal() : 0;
        decimal discountAmount = billData.TryGetProperty("discount_amount", out var discountProp) ? discountProp.GetDecimal() : 0;
        decimal platformFee = billData.TryGetProperty("platform_fee", out var platformProp) ? platformProp.GetDecimal() : 0;
        // The printed total adds platform_fee to total_amount, so a total_amount of 500 with a
        // platform_fee of 10 prints TOTAL Rs.510.00. The UPI amount below uses the same sum.
        decimal totalAmount = (billData.TryGetProperty("total_amount", out var totalProp) ? totalProp.GetDecimal() : 0) + platformFee;

        sb.Append(FormatTotalLine("Subtotal", subtotal));
        
        if (taxAmount > 0)
            sb.Append(FormatTotalLine("Tax", taxAmount));
        
        if (discountAmount > 0)
        {
            // The discount is negated before formatting, so 25 prints as Rs.-25.00. Tax, discount
            // and platform fee lines appear only when positive, while Subtotal always prints.
            sb.Append(FormatTotalLine("Discount", -discountAmount));
        }

        if (platformFee > 0)
        {
            sb.Append(FormatTotalLine("Platform Fee", platformFee));
        }

        sb.Append("--------------------------------\n");
        sb.Append("\u001BE\u0001");
        sb.Append(FormatTotalLine("TOTAL", totalAmount));
        sb.Append("\u001BE\0");

        sb.Append("--------------------------------\n");

        // Customer notes
        if (billData.TryGetProperty("customer_notes", out var customerNotes))
        {
            var customerNotesValue = customerNotes.GetString() ?? "";
            if (!string.IsNullOrEmpty(customerNotesValue))
            {
                // Notes print as given, with no truncation, unlike item names.
                sb.Append("Customer Note:\n" + customerNotesValue + "\n");
                sb.Append("--------------------------------\n");
            }
        }

        // Print UPI QR at the very bottom if conditions met
        bool billUpiQrEnabled = false;
        string billUpiId = "";
        // The flag is on for JSON true, the number 1 or the string '1', and off for anything else.
        // A fractional number makes GetInt32 throw. Any top-level value, even false, means
        // outlet.upi_qr_enabled is never consulted.
        if (billData.TryGetProperty("upi_qr_enabled", out var billUpiQrProp))
        {
            if (billUpiQrProp.ValueKind == JsonValueKind.True)
                billUpiQrEnabled = true;
            else if (billUpiQrProp.ValueKind == JsonValueKind.Number)
                billUpiQrEnabled = billUpiQrProp.GetInt32() == 1;
            else if (billUpiQrProp.ValueKind == JsonValueKind.String)
                billUpiQrEnabled = billUpiQrProp.GetString() == "1";
        }
        else if (billData.TryGetProperty("outlet", out var outletUpiProp) && outletUpiProp.TryGetProperty("upi_qr_enabled", out var oUpiQrProp))
        {
            if (oUpiQrProp.ValueKind == JsonValueKind.True)
                billUpiQrEnabled = true;
            else if (oUpiQrProp.ValueKind == JsonValueKind.Number)
                billUpiQrEnabled = oUpiQrProp.GetInt32() == 1;
            else if (oUpiQrProp.ValueKind == JsonValueKind.String)
                billUpiQrEnabled = oUpiQrProp.GetString() == "1";
        }

        // upi_id follows the same top-level-first rule and is trimmed, so an id made only of
        // spaces counts as missing.
        if (billData.TryGetProperty("upi_id", out var billUpiIdProp))
        {
            billUpiId = (billUpiIdProp.GetString() ?? "").Trim();
        }
        else if (billData.TryGetProperty("outlet", out var outletUpiProp2) && outletUpiProp2.TryGetProperty("upi_id", out var oUpiIdProp))
        {
            billUpiId = (oUpiIdProp.GetString() ?? "").Trim();
        }

        // The QR block prints only when the flag is on and the id is non-empty.
        if (billUpiQrEnabled && !string.IsNullOrEmpty(billUpiId))
        {
            sb.Append("\u001Ba\u0001");
            sb.Append("Scan to pay via UPI\n");
            // UPI deep link with URL-encoded payee address and name
            string upiUrl = $"upi://pay?pa={Uri.EscapeDataString(billUpiId)}&pn={Uri.EscapeDataString(billOutletName)}&am={totalAmount:F2}&cu=INR";
            
            // ESC/POS QR code commands
            sb.Append("\x1D(k\x04\x00\x31\x41\x32\x00"); // Model
            // Model and error level are set before the data is stored, and the print call comes
            // only after the store call.
            sb.Append("\x1D(k\x03\x00\x31\x45\x31"); // Error correction Level M
            // The store length counts the URL plus the three bytes '1', 'P' and '0' written before
            // it. EscapeDataString leaves ASCII in the id and name, so chars equal bytes. A
            // 60-char URL gives 63, sent as low byte 63 and high byte 0, and a 300-char URL gives
            // 303, sent as 47 and 1.
            int qrLen = upiUrl.Length + 3;
            byte qrPL = (byte)(qrLen % 256);
            byte qrPH = (byte)(qrLen / 256);
            // The two length bytes are appended as chars below 256, which the Latin-1 encoding
            // turns back into exactly those byte values.
            sb.Append("\x1D(k" + (char)qrPL + (char)qrPH + "\x31P0" + upiUrl);
            sb.Append("\x1D(k\x03\x00\x31Q0"); // Print command
            sb.Append("\n\n"); // Spacing
        }

        // Footer
        sb.Append("\u001Ba\u0001");
        sb.Append("Thank you for dining with us!\n");
        // The footer time is the local clock when the bytes are generated, not the order's date
        // field, so a reprint shows a different time.
        sb.Append(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "\n");
        sb.Append("\n\n");
        // Same feed-and-cut ending as the KOT.
        sb.Append("\u001DVA\0");

        // Convert string to byte array properly
        // For ESC/POS printers, we need to encode the special ESC/POS ASCII/Latin-1 codepage properly
        return Encoding.GetEncoding("ISO-8859-1").GetBytes(sb.ToString());
    }
}
