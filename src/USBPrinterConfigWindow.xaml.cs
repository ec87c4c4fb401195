/*
 * A WPF window that lists the local print queues, lets the user assign one queue as the KOT
 * printer and one as the bill printer with a 58 or 80 mm paper width, and stores those choices as
 * string values under a per-user registry key. The constructor fills the list and then reads the
 * stored settings into the status texts and radio buttons. A successful save or clear writes the
 * key and then rereads it, so the labels show what was actually stored. The test buttons read the
 * key again and pass a fixed JSON payload to the optional print handler.
 */
using System;
using System.Collections.Generic;
using System.Printing;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BrinoNix
{
    [SupportedOSPlatform("windows")]
    public partial class USBPrinterConfigWindow : Window
    {
        /// <summary>
        /// Subkey of HKEY_CURRENT_USER shared by load, save, test and clear; it holds the values
        /// kot_printer, bill_printer, paper_width_kot and paper_width_bill.
        /// </summary>
        private const string REGISTRY_KEY_PATH = @"Software\DorviroSyterel\PrinterSettings";
        /// <summary>
        /// May be null because the constructor parameter defaults to null; the test handlers then
        /// check the configuration but print nothing and show no success message.
        /// </summary>
        private PrintHandler _printHandler;

        /// <summary>
        /// InitializeComponent must run first because both loaders write to named controls that it
        /// creates.
        /// </summary>
        public USBPrinterConfigWindow(PrintHandler printHandler = null)
        {
            InitializeComponent();
            _printHandler = printHandler;
            LoadPrinters();
            LoadSavedConfiguration();
        }

        /// <summary>
        /// Builds a new list on each call and replaces ItemsSource, so a refresh drops the current
        /// selection; if enumeration throws, an error box is shown and the previous list stays
        /// bound.
        /// </summary>
        private void LoadPrinters()
        {
            try
            {
                var printers = new List<PrinterInfo>();

                using (var server = new LocalPrintServer())
                {
                    foreach (var queue in server.GetPrintQueues())
                    {
                        string status = "Unknown";
                        // Reading QueueStatus can throw for a single queue; the inner catch keeps
                        // that queue listed as "Unknown" instead of aborting the whole list.
                        try
                        {
                            if (queue.QueueStatus == PrintQueueStatus.None)
                            {
                                status = "Ready";
                            }
                            else
                            {
                                // PrintQueueStatus is a flags enum, so a combined state prints as
                                // comma-separated names such as "Paused, Error".
                                status = queue.QueueStatus.ToString();
                            }
                        }
                        catch
                        {
                            status = "Unknown";
                        }

                        // Name is for display, while FullName is what gets stored; it falls back
                        // to Name when the queue reports no full name.
                        printers.Add(new PrinterInfo
                        {
                            Name = queue.Name,
                            FullName = queue.FullName ?? queue.Name,
                            Status = status
                        });
                    }
                }

                PrintersListBox.ItemsSource = printers;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading printers: {ex.Message}", "Error", 
                               MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// If the key does not exist, the controls keep their XAML defaults; any read error is
        /// swallowed, so the window still opens.
        /// </summary>
        private void LoadSavedConfiguration()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
                {
                    if (key != null)
                    {
                        string kotPrinter = key.GetValue("kot_printer")?.ToString();
                        string billPrinter = key.GetValue("bill_printer")?.ToString();
                        // A missing width defaults to "80".
                        string kotWidth = key.GetValue("paper_width_kot")?.ToString() ?? "80";
                        string billWidth = key.GetValue("paper_width_bill")?.ToString() ?? "80";

                        KOTPrinterText.Text = string.IsNullOrEmpty(kotPrinter) ? 
                            "Not configured" : kotPrinter;
                        KOTPrinterText.Foreground = string.IsNullOrEmpty(kotPrinter) ? 
                            System.Windows.Media.Brushes.Gray : System.Windows.Media.Brushes.Green;

                        BillPrinterText.Text = string.IsNullOrEmpty(billPrinter) ? 
                            "Not configured" : billPrinter;
                        BillPrinterText.Foreground = string.IsNullOrEmpty(billPrinter) ? 
                            System.Windows.Media.Brushes.Gray : System.Windows.Media.Brushes.Green;

                        // Only the exact string "58" selects 58 mm; any other stored value, for
                        // example "60", selects 80 mm.
                        KOTRadioButton58mm.IsChecked = kotWidth == "58";
                        KOTRadioButton80mm.IsChecked = kotWidth != "58";
                        BillRadioButton58mm.IsChecked = billWidth == "58";
                        BillRadioButton80mm.IsChecked = billWidth != "58";
                    }
                }
            }
            catch (Exception)
            {
                // Ignore loading errors
            }
        }

        /// <summary>
        /// printerType is both the registry value name and the branch selector; only "kot_printer"
        /// and "bill_printer" also store a width and show the success message.
        /// </summary>
        private void SavePrinterConfig(string printerType, string printerName)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH))
                {
                    key.SetValue(printerType, printerName);
                    
                    if (printerType == "kot_printer")
                    {
                        // The width is read from the radio buttons at the moment of saving, so the
                        // user must pick it before clicking Set. IsChecked is a nullable bool,
                        // which is why it is compared to true.
                        int width = KOTRadioButton58mm.IsChecked == true ? 58 : 80;
                        key.SetValue("paper_width_kot", width.ToString());
                        ShowSuccessMessage("KOT", printerName, width);
                    }
                    else if (printerType == "bill_printer")
                    {
                        int width = BillRadioButton58mm.IsChecked == true ? 58 : 80;
                        key.SetValue("paper_width_bill", width.ToString());
                        ShowSuccessMessage("BILL", printerName, width);
                    }
                }
                // Rereads the registry so the status labels and radio buttons reflect the stored
                // values rather than the clicked ones.
                LoadSavedConfiguration();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving configuration: {ex.Message}", "Error", 
                               MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShowSuccessMessage(string type, string name, int width)
        {
            MessageBox.Show($"✅ {type} PRINTER configured successfully!\n\nPrinter: {name}\nPaper Width: {width}mm", 
                           "Configuration Saved", 
                           MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void RefreshPrinters_Click(object sender, RoutedEventArgs e)
        {
            LoadPrinters();
        }

        private void SetKOTPrinter_Click(object sender, RoutedEventArgs e)
        {
            // The pattern match guards against no selection and stores the queue's full name,
            // which is the value the test handlers later check for.
            if (PrintersListBox.SelectedItem is PrinterInfo printer)
            {
                SavePrinterConfig("kot_printer", printer.FullName);
            }
            else
            {
                MessageBox.Show("Please select a printer first.", "Warning", 
                               MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void SetBillPrinter_Click(object sender, RoutedEventArgs e)
        {
            if (PrintersListBox.SelectedItem is PrinterInfo printer)
            {
                SavePrinterConfig("bill_printer", printer.FullName);
            }
            else
            {
                MessageBox.Show("Please select a printer first.", "Warning", 
                               MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void TestKOTPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The check reads the registry rather than the label, so it reflects what is
                // stored; the null-conditional calls cover a missing key as well as a missing
                // value.
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
                {
                    string kotPrinter = key?.GetValue("kot_printer")?.ToString();
                    if (string.IsNullOrEmpty(kotPrinter))
                    {
                        MessageBox.Show("Please configure KOT printer first.", "Not Configured", 
                                       MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    if (_printHandler != null)
                    {
                        // The test sends a fixed JSON document with an empty items array.
                        _printHandler.PrintKOTToUSB("{\"items\":[]}");
                        MessageBox.Show("Test KOT sent to printer!", "Success", 
                                       MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
            }
        }

        private void TestBillPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
                {
                    string billPrinter = key?.GetValue("bill_printer")?.ToString();
                    if (string.IsNullOrEmpty(billPrinter))
                    {
                        MessageBox.Show("Please configure Bill printer first.", "Not Configured", 
                                       MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Same fixed empty-items payload as the KOT test.
                    string testData = "{\"items\":[]}";
                    if (_printHandler != null)
                    {
                        _printHandler.PrintBillToUSB(testData);
                        MessageBox.Show("Test Bill sent!", "Success");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
            }
        }

        private void ClearKOTPrinter_Click(object sender, RoutedEventArgs e)
        {
            ClearPrinterConfig("kot_printer");
        }

        private void ClearBillPrinter_Click(object sender, RoutedEventArgs e)
        {
            ClearPrinterConfig("bill_printer");
        }

        /// <summary>
        /// Removes only the printer name value; the stored paper width stays and is reapplied to
        /// the radio buttons on the reload.
        /// </summary>
        private void ClearPrinterConfig(string printerType)
        {
            try
            {
                // Opened writable because DeleteValue needs write access; key is null when the
                // subkey does not exist.
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, true))
                {
                    // Passing false makes a missing value a no-op instead of an exception, so
                    // "Configuration cleared." appears even when nothing was stored.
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

        /// <summary>
        /// Item type bound to the printer list; its properties default to empty strings rather than
        /// null.
        /// </summary>
        public class PrinterInfo
        {
            public string Name { get; set; } = "";
            public string Status { get; set; } = "";
            public string FullName { get; set; } = "";
        }
    }
}
