/*
 * Lets the user store, test and clear the network paths of two printers, KOT and bill, as string
 * values under one HKEY_CURRENT_USER key. Each Set, Test and Clear button handler passes its
 * registry value name to a shared helper. The save and clear helpers write the key and then call
 * LoadSavedConfiguration, so the two status labels show what is stored. The test helper reads the
 * stored path only to check that one exists. It then sends a fixed payload through the
 * PrintHandler, and the path itself is never passed to the print call.
 */
using System;
using System.Runtime.Versioning;
using System.Windows;
using Microsoft.Win32;

namespace BrinoNix
{
    [SupportedOSPlatform("windows10.0.17763.0")]
    public partial class NetworkPrinterConfigWindow : Window
    {
        private const string REGISTRY_KEY_PATH = @"Software\DorviroSyterel\PrinterSettings";
        private PrintHandler? _printHandler;

        /// <summary>
        /// The print handler is null until WebView2 is ready; the test-print buttons then send
        /// nothing, while paths can still be saved and cleared.
        /// </summary>
        public NetworkPrinterConfigWindow(PrintHandler? printHandler = null)
        {
            InitializeComponent();
            _printHandler = printHandler;
            LoadSavedConfiguration();
        }

        /// <summary>
        /// Reads both values afresh on each call. A missing key gives null through key?, so both
        /// labels show "Not configured" in gray, and a stored path shows in green. An exception can
        /// leave the labels partly or wholly as they were.
        /// </summary>
        private void LoadSavedConfiguration()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
                {
                    string? kotPrinter = key?.GetValue("network_kot_printer")?.ToString();
                    string? billPrinter = key?.GetValue("network_bill_printer")?.ToString();

                    KOTPrinterText.Text = string.IsNullOrEmpty(kotPrinter) ? "Not configured" : kotPrinter;
                    KOTPrinterText.Foreground = string.IsNullOrEmpty(kotPrinter) ?
                        System.Windows.Media.Brushes.Gray : System.Windows.Media.Brushes.Green;

                    BillPrinterText.Text = string.IsNullOrEmpty(billPrinter) ? "Not configured" : billPrinter;
                    BillPrinterText.Foreground = string.IsNullOrEmpty(billPrinter) ?
                        System.Windows.Media.Brushes.Gray : System.Windows.Media.Brushes.Green;
                }
            }
            catch (Exception)
            {
                // Ignore loading errors
            }
        }

        /// <summary>
        /// printerType is the registry value name, and label appears only in the success message.
        /// The path comes from the one shared text box, so the same entry is saved as whichever
        /// printer's button was clicked. Spaces at either end are removed, and a blank entry
        /// returns before the registry is touched.
        /// </summary>
        private void SavePrinterConfig(string printerType, string label)
        {
            var printerPath = PrinterPathTextBox.Text.Trim();
            if (string.IsNullOrEmpty(printerPath))
            {
                MessageBox.Show("Please enter the network printer path first.", "Warning",
                               MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // CreateSubKey creates the key on the first save, and SetValue replaces an earlier
                // path stored under the same name.
                using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH))
                {
                    key.SetValue(printerType, printerPath);
                }
                // The labels are reloaded from the registry instead of being copied from
                // printerPath, so they show what was actually stored.
                LoadSavedConfiguration();
                MessageBox.Show($"✅ {label} NETWORK PRINTER configured successfully!\n\nPrinter: {printerPath}",
                               "Configuration Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving configuration: {ex.Message}", "Error",
                               MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SetKOTPrinter_Click(object sender, RoutedEventArgs e)
        {
            SavePrinterConfig("network_kot_printer", "KOT");
        }

        private void SetBillPrinter_Click(object sender, RoutedEventArgs e)
        {
            SavePrinterConfig("network_bill_printer", "BILL");
        }

        private void TestKOTPrint_Click(object sender, RoutedEventArgs e)
        {
            TestPrint("network_kot_printer", "KOT", data => _printHandler?.PrintKOTToNetwork(data));
        }

        private void TestBillPrint_Click(object sender, RoutedEventArgs e)
        {
            TestPrint("network_bill_printer", "Bill", data => _printHandler?.PrintBillToNetwork(data));
        }

        /// <summary>
        /// The registry key is opened only to check that a path is configured, and it is closed
        /// before printing. print receives the payload, not the path. With no handler, the method
        /// returns after the check without any message.
        /// </summary>
        private void TestPrint(string printerType, string label, Action<string> print)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
                {
                    string? printer = key?.GetValue(printerType)?.ToString();
                    if (string.IsNullOrEmpty(printer))
                    {
                        MessageBox.Show($"Please configure {label} network printer first.", "Not Configured",
                                       MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                if (_printHandler != null)
                {
                    // The same small payload as the USB window's test bill.
                    print("{\"items\":[]}");
                    MessageBox.Show($"Test {label} sent!", "Success");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
            }
        }

        private void ClearKOTPrinter_Click(object sender, RoutedEventArgs e)
        {
            ClearPrinterConfig("network_kot_printer");
        }

        private void ClearBillPrinter_Click(object sender, RoutedEventArgs e)
        {
            ClearPrinterConfig("network_bill_printer");
        }

        private void ClearPrinterConfig(string printerType)
        {
            try
            {
                // If the key does not exist, key is null and nothing is deleted. DeleteValue with
                // false does not throw for an absent value. So clearing a printer that was never
                // configured still reports "Configuration cleared."
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, true))
                {
                    key?.DeleteValue(printerType, false);
                }
                LoadSavedConfiguration();
                MessageBox.Show("Configuration cleared.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
