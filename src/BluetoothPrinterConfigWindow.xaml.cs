/*
 * Lets the user pick Bluetooth devices to act as the KOT and BILL printers, and keeps each choice
 * as a decimal device ID in a value under a current-user registry key. LoadPrinters fills
 * PrintersListBox from the JSON that the Bluetooth manager's discovery returns.
 * ScanForNewDevices_Click merges a single device, obtained through RequestDevice, into that same
 * list. The list's ItemsSource is the shared state that LoadDeviceName and the set handlers read.
 * Assigning a printer writes the registry value first, then tries to connect, then rereads the
 * registry through LoadSavedConfiguration to refresh the two status text blocks; clearing deletes
 * the value and rereads the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using BrinoNix.Bluetooth;
using Microsoft.Win32;

namespace BrinoNix
{
    [SupportedOSPlatform("windows10.0.10240.0")]
    public partial class BluetoothPrinterConfigWindow : Window
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds both assignments; the save, load and clear
        /// paths all use it, so changing it means values already stored under the old path are no
        /// longer found.
        /// </summary>
        private const string REGISTRY_KEY_PATH = @"Software\DorviroSyterel\PrinterSettings";
        /// <summary>
        /// Optional; when null, listing and scanning stop with a warning, connecting reports false,
        /// and LoadDeviceName skips its direct device lookup.
        /// </summary>
        private BluetoothManager? _bluetoothManager;

        /// <summary>
        /// Row shown in PrintersListBox. It raises no change notifications, so after a name edit
        /// the code resets ItemsSource to make the list redraw.
        /// </summary>
        public class BluetoothPrinterInfo
        {
            public string Name { get; set; } = string.Empty;
            public string Status { get; set; } = string.Empty;
            /// <summary>
            /// Numeric key used to match rows, to build the stored registry value and to call
            /// BluetoothLEDevice lookups, which treat it as a 48-bit Bluetooth address.
            /// </summary>
            public ulong DeviceId { get; set; }
            /// <summary>
            /// Text from the discovery JSON "address" field, or twelve hex digits when the row
            /// comes from a scan; nothing in this window matches on it.
            /// </summary>
            public string Address { get; set; } = string.Empty;
        }

        /// <summary>
        /// Both loaders are async void and start without being awaited. LoadPrinters yields at its
        /// discovery await, so LoadSavedConfiguration may find the list still empty and fall back
        /// to the direct device lookup.
        /// </summary>
        public BluetoothPrinterConfigWindow(BluetoothManager? bluetoothManager = null)
        {
            InitializeComponent();
            _bluetoothManager = bluetoothManager;
            LoadPrinters();
            LoadSavedConfiguration();
        }

        /// <summary>
        /// Expects a JSON array whose items carry a numeric "id" and an optional string "name" and
        /// "address". Any other top-level shape yields an empty list.
        /// </summary>
        private async void LoadPrinters()
        {
            try
            {
                var printers = new List<BluetoothPrinterInfo>();
                
                // Only use Bluetooth printer detection
                if (_bluetoothManager == null)
                {
                    MessageBox.Show("Bluetooth manager is not available. Please ensure Bluetooth is enabled on your system.", 
                        "Bluetooth Not Available", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returning here leaves ItemsSource unchanged, so any earlier rows stay
                    // visible.
                    return;
                }

                // Use Bluetooth discovery only
                try
                {
                    var btDevicesJson = await _bluetoothManager.DiscoverBluetoothDevicesAsync();
                    // Deserializing to JsonElement accepts any valid JSON; a malformed string
                    // throws into the catch below, which reports it and keeps the previous list.
                    var btDevices = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(btDevicesJson);
                    
                    if (btDevices.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var device in btDevices.EnumerateArray())
                        {
                            try
                            {
                                // GetProperty throws on a missing "id" and GetUInt64 on a
                                // non-integer or negative value; either one drops only this device
                                // through the catch at the end of the loop.
                                var deviceIdElement = device.GetProperty("id");
                                ulong deviceId = deviceIdElement.GetUInt64();
                                
                                string deviceName = device.TryGetProperty("name", out var nameProp) 
                                    ? nameProp.GetString() ?? "" 
                                    : "";
                                
                                // If name is empty, try to get it from BluetoothLEDevice directly
                                if (string.IsNullOrWhiteSpace(deviceName))
                                {
                                    try
                                    {
                                        // The id is passed as the Bluetooth address. Each nameless
                                        // device adds one awaited lookup before the next device is
                                        // read, and a null result or an exception leaves the name
                                        // empty.
                                        var bleDevice = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync(deviceId);
                                        if (bleDevice != null && !string.IsNullOrWhiteSpace(bleDevice.Name))
                                        {
                                            deviceName = bleDevice.Name;
                                        }
                                        bleDevice?.Dispose();
                                    }
                                    catch
                                    {
                                        // Keep empty name if we can't get it
                                    }
                                }
                                
                                // If still no name, create a device identifier from address
                                if (string.IsNullOrWhiteSpace(deviceName))
                                {
                                    // Convert device ID to MAC address format for display
                                    var addressBytes = new byte[6];
                                    // Takes the low six bytes, least significant first, and prints
                                    // them from high to low: id 0x001122334455 gives "Device
                                    // 00:11:22:33:44:55". Bits above the 48th are dropped.
                                    for (int i = 0; i < 6; i++)
                                    {
                                        addressBytes[i] = (byte)((deviceId >> (i * 8)) & 0xFF);
                                    }
                                    deviceName = $"Device {addressBytes[5]:X2}:{addressBytes[4]:X2}:{addressBytes[3]:X2}:{addressBytes[2]:X2}:{addressBytes[1]:X2}:{addressBytes[0]:X2}";
                                }
                                
                                var deviceAddress = device.TryGetProperty("address", out var addrProp) 
                                    ? addrProp.GetString() ?? "" 
                                    : "";
                                
                                // No filtering happens here: every device that parses gets Status
                                // "Available", whatever kind of device it is.
                                printers.Add(new BluetoothPrinterInfo
                                {
                                    Name = deviceName,
                                    Status = "Available",
                                    DeviceId = deviceId,
                                    Address = deviceAddress
                                });
                            }
                            catch (Exception)
                            {
                                // Skip invalid devices
                                continue;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error loading Bluetooth printers: {ex.Message}", 
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The list is assigned even when it is empty, so an empty discovery clears earlier
                // rows before the notice below appears.
                PrintersListBox.ItemsSource = printers;
                
                if (printers.Count == 0)
                {
                    MessageBox.Show("No Bluetooth printers detected.\n\n" +
                        "Please ensure:\n" +
                        "1. Bluetooth is enabled on your computer\n" +
                        "2. Your printer is powered on\n" +
                        "3. Your printer is in range\n" +
                        "4. Your printer is paired in Windows Settings\n\n" +
                        "Then click Refresh.", 
                        "No Bluetooth Printers Found", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Reached by failures outside the discovery block, such as the ItemsSource
                // assignment.
                MessageBox.Show($"Error loading Bluetooth printers: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// async void, so callers cannot wait for it, and its exceptions end in the catch at the
        /// bottom. When the subkey is absent nothing is changed, and both text blocks keep whatever
        /// they showed before.
        /// </summary>
        private async void LoadSavedConfiguration()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
                {
                    if (key != null)
                    {
                        // Load Bluetooth device IDs
                        var kotDeviceId = key.GetValue("bluetooth_kot_device_id")?.ToString();
                        // Values are written by SaveBluetoothDeviceId as decimal strings; a value
                        // that fails to parse as ulong is shown the same way as a missing one.
                        if (!string.IsNullOrEmpty(kotDeviceId) && ulong.TryParse(kotDeviceId, out var kotId))
                        {
                            // The two lookups run one after the other, so the BILL text updates
                            // only after the KOT lookup finishes.
                            await LoadDeviceName("KOT", kotId, KOTPrinterText);
                        }
                        else
                        {
                            KOTPrinterText.Text = "Not configured";
                            KOTPrinterText.Foreground = System.Windows.Media.Brushes.Gray;
                        }

                        var billDeviceId = key.GetValue("bluetooth_bill_device_id")?.ToString();
                        if (!string.IsNullOrEmpty(billDeviceId) && ulong.TryParse(billDeviceId, out var billId))
                        {
                            await LoadDeviceName("BILL", billId, BillPrinterText);
                        }
                        else
                        {
                            BillPrinterText.Text = "Not configured";
                            BillPrinterText.Foreground = System.Windows.Media.Brushes.Gray;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors
            }
        }

        /// <summary>
        /// Picks a display name in three steps: a matching row in PrintersListBox, then a direct
        /// BluetoothLEDevice lookup, then the formatted address. The printerType argument does not
        /// affect the result, and every outcome paints the text green, the fallback included.
        /// </summary>
        private async Task LoadDeviceName(string printerType, ulong deviceId, System.Windows.Controls.TextBlock textBlock)
        {
            try
            {
                // First, try to find the device in the list (from LoadPrinters) which might have a better name
                if (PrintersListBox.ItemsSource != null)
                {
                    // The foreach casts each item to BluetoothPrinterInfo; an item of any other
                    // type throws and jumps to the address fallback.
                    foreach (BluetoothPrinterInfo printer in PrintersListBox.ItemsSource)
                    {
                        // Rows whose names begin with "Bluetooth Device" are passed over so the
                        // direct lookup can supply a name. Rows named by the LoadPrinters fallback
                        // begin with "Device " and are accepted.
                        if (printer.DeviceId == deviceId && !string.IsNullOrWhiteSpace(printer.Name) && !printer.Name.StartsWith("Bluetooth Device"))
                        {
                            textBlock.Text = printer.Name;
                            textBlock.Foreground = System.Windows.Media.Brushes.Green;
                            return;
                        }
                    }
                }

                // Try to get device name from Bluetooth
                if (_bluetoothManager != null)
                {
                    // Tried only when a manager was supplied, even though the lookup itself does
                    // not use it. The device object is disposed when the block ends.
                    using var device = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync(deviceId);
                    if (device != null && !string.IsNullOrWhiteSpace(device.Name))
                    {
                        textBlock.Text = device.Name;
                        textBlock.Foreground = System.Windows.Media.Brushes.Green;
                        return;
                    }
                }
            }
            catch
            {
                // If we can't get the name, show the device address instead
            }

            // Fallback: show device ID in a readable format
            var addressBytes = new byte[6];
            // Same formatting as in LoadPrinters: id 73588229205 (0x001122334455) shows as "Device
            // 00:11:22:33:44:55".
            for (int i = 0; i < 6; i++)
            {
                addressBytes[i] = (byte)((deviceId >> (i * 8)) & 0xFF);
            }
            textBlock.Text = $"Device {addressBytes[5]:X2}:{addressBytes[4]:X2}:{addressBytes[3]:X2}:{addressBytes[2]:X2}:{addressBytes[1]:X2}:{addressBytes[0]:X2}";
            textBlock.Foreground = System.Windows.Media.Brushes.Green;
        }

        /// <summary>
        /// Rebuilds the list from a fresh discovery, so rows added by a scan disappear unless
        /// discovery reports them too.
        /// </summary>
        private void RefreshPrinters_Click(object sender, RoutedEventArgs e)
        {
            LoadPrinters();
        }

        /// <summary>
        /// Asks the manager for one device and merges it into the current list instead of
        /// rediscovering. A new device is appended and selected; a device already listed under the
        /// same id has its name replaced and is selected.
        /// </summary>
        private async void ScanForNewDevices_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_bluetoothManager == null)
                {
                    MessageBox.Show("Bluetooth manager is not available. Please ensure Bluetooth is enabled on your system.", 
                        "Bluetooth Not Available", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Request Bluetooth device (this will open the system Bluetooth picker)
                var requestParams = new Dictionary<string, object>
                {
                    { "printerType", "SCAN" }
                };
                // The manager receives the request as JSON, here {"printerType":"SCAN"}.
                var requestParamsJson = System.Text.Json.JsonSerializer.Serialize(requestParams);
                
                try
                {
                    var deviceJson = await _bluetoothManager.RequestDevice(requestParamsJson);
                    // A response that is not a JSON object ends the handler without any message.
                    var device = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(deviceJson);
                    
                    if (device.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        var deviceIdElement = device.GetProperty("address");
                        // A missing or non-numeric "address" throws here and is reported by the
                        // catch below.
                        ulong deviceId = deviceIdElement.GetUInt64();
                        
                        // Try to get device name from the response
                        string deviceName = device.TryGetProperty("name", out var nameProp) 
                            ? nameProp.GetString() ?? "" 
                            : "";
                        
                        // If no name available, use a default
                        if (string.IsNullOrWhiteSpace(deviceName))
                        {
                            // This default keeps deviceName non-blank from here on, so the blank
                            // checks below always pass.
                            deviceName = "Unknown Device";
                        }

                        // Check if device is already in the list
                        var printers = new List<BluetoothPrinterInfo>();
                        // Copies the current rows into a new list. The same row objects are kept,
                        // so edits below change the existing entries.
                        if (PrintersListBox.ItemsSource != null)
                        {
                            foreach (BluetoothPrinterInfo printer in PrintersListBox.ItemsSource)
                            {
                                printers.Add(printer);
                            }
                        }

                        // Matching uses the numeric id only; names and addresses are not compared.
                        var existingPrinter = printers.FirstOrDefault(p => p.DeviceId == deviceId);
                        
                        if (existingPrinter == null)
                        {
                            // Add new device to the list
                            var newPrinter = new BluetoothPrinterInfo
                            {
                                Name = deviceName,
                                Status = "Available",
                                DeviceId = deviceId,
                                Address = deviceId.ToString("X12") // Use device ID as address
                            };
                            
                            // The Address of a scanned row is the id as twelve upper-case hex
                            // digits: 0x001122334455 gives "001122334455".
                            printers.Add(newPrinter);
                            // Clearing ItemsSource first forces the ListBox to rebuild, since a
                            // plain List raises no change events when an item is added.
                            PrintersListBox.ItemsSource = null;
                            PrintersListBox.ItemsSource = printers;
                            
                            // Select and scroll to the newly added device
                            PrintersListBox.SelectedItem = newPrinter;
                            // Selecting the new row makes it the target of the KOT and Bill set
                            // buttons.
                            PrintersListBox.ScrollIntoView(newPrinter);
                            
                            MessageBox.Show($"✅ Found new device: {deviceName}\n\n" +
                                "Device has been added to the list. You can now select it and assign it as KOT or Bill printer.", 
                                "Device Found", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            // Update the existing printer's name if we got a better one
                            bool nameUpdated = false;
                            if (!string.IsNullOrWhiteSpace(deviceName))
                            {
                                // Because deviceName is never blank here, any differing name, the
                                // "Unknown Device" default included, overwrites the row's name.
                                if (deviceName != existingPrinter.Name || existingPrinter.Name.StartsWith("Bluetooth Device"))
                                {
                                    existingPrinter.Name = deviceName;
                                    nameUpdated = true;
                                }
                            }
                            
                            // Refresh the list to show updated name (force update in UI)
                            var printersList = new List<BluetoothPrinterInfo>(printers);
                            // The row was edited in place, so the list is reassigned through null
                            // to make the ListBox redraw the changed name.
                            PrintersListBox.ItemsSource = null;
                            PrintersListBox.ItemsSource = printersList;
                            
                            // Find and select the device in the refreshed list
                            var refreshedPrinter = printersList.FirstOrDefault(p => p.DeviceId == deviceId);
                            if (refreshedPrinter != null)
                            {
                                PrintersListBox.SelectedItem = refreshedPrinter;
                                PrintersListBox.ScrollIntoView(refreshedPrinter);
                            }
                            
                            MessageBox.Show(nameUpdated 
                                ? $"Device '{deviceName}' has been updated in the list and selected for you."
                                : $"Device '{deviceName}' is already in the list. It has been selected for you.", 
                                "Device Already Listed", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // User cancelled or error occurred
                    var errorMsg = ex.Message;
                    // Any message containing "cancelled" counts as a cancellation and is dropped
                    // without a dialog. Other failures, including a missing or non-numeric
                    // "address", are reported.
                    if (!errorMsg.Contains("cancelled") && !errorMsg.Contains("cancelled by user"))
                    {
                        MessageBox.Show($"Error scanning for devices: {errorMsg}", 
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the inner try, such as serializing the request.
                MessageBox.Show($"Error: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The order is save, connect, reload. The registry value is written even if the connection
        /// fails, and a success dialog appears in both cases.
        /// </summary>
        private async void SetKOTPrinter_Click(object sender, RoutedEventArgs e)
        {
            var selectedPrinter = PrintersListBox.SelectedItem as BluetoothPrinterInfo;
            if (selectedPrinter != null)
            {
                // Save Bluetooth device ID
                SaveBluetoothDeviceId("KOT", selectedPrinter.DeviceId);
                
                // Try to connect immediately
                var connected = await ConnectToBluetoothDevice("KOT", selectedPrinter.DeviceId, selectedPrinter.Name);
                
                // Not awaited, so the dialog below can open before the text block shows the new
                // name.
                LoadSavedConfiguration();
                MessageBox.Show(connected
                    ? $"✅ KOT Bluetooth printer configured and connected successfully!\n\n" +
                      $"Device: {selectedPrinter.Name}\n" +
                      $"Device ID: {selectedPrinter.DeviceId}\n\n" +
                      $"Connection Status: Connected ✓"
                    : $"✅ KOT Bluetooth printer configured successfully!\n\n" +
                      $"Device: {selectedPrinter.Name}\n" +
                      $"Device ID: {selectedPrinter.DeviceId}\n\n" +
                      $"Note: Connection will be established automatically when printing.", 
                    "Configuration Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Please select a Bluetooth printer from the list first.", 
                    "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Same flow as the KOT handler, except that the value is stored as
        /// "bluetooth_bill_device_id".
        /// </summary>
        private async void SetBillPrinter_Click(object sender, RoutedEventArgs e)
        {
            var selectedPrinter = PrintersListBox.SelectedItem as BluetoothPrinterInfo;
            if (selectedPrinter != null)
            {
                // Save Bluetooth device ID
                SaveBluetoothDeviceId("BILL", selectedPrinter.DeviceId);
                
                // Try to connect immediately
                var connected = await ConnectToBluetoothDevice("BILL", selectedPrinter.DeviceId, selectedPrinter.Name);
                
                LoadSavedConfiguration();
                MessageBox.Show(connected
                    ? $"✅ Bill Bluetooth printer configured and connected successfully!\n\n" +
                      $"Device: {selectedPrinter.Name}\n" +
                      $"Device ID: {selectedPrinter.DeviceId}\n\n" +
                      $"Connection Status: Connected ✓"
                    : $"✅ Bill Bluetooth printer configured successfully!\n\n" +
                      $"Device: {selectedPrinter.Name}\n" +
                      $"Device ID: {selectedPrinter.DeviceId}\n\n" +
                      $"Note: Connection will be established automatically when printing.", 
                    "Configuration Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Please select a Bluetooth printer from the list first.", 
                    "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Returns true only when the manager reports a successful connection; a missing manager, a
        /// false result and an exception all give false. printerType and deviceName do not affect
        /// the outcome.
        /// </summary>
        private async Task<bool> ConnectToBluetoothDevice(string printerType, ulong deviceId, string deviceName)
        {
            try
            {
                if (_bluetoothManager == null)
                {
                    return false;
                }

                // Connect to the Bluetooth device
                var connected = await _bluetoothManager.Connect(deviceId);
                
                if (connected)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Connection failed, but configuration is already saved
                return false;
            }
            
            return false;
        }

        /// <summary>
        /// Lowercasing the type builds the value name, so "KOT" writes "bluetooth_kot_device_id"
        /// and "BILL" writes "bluetooth_bill_device_id", the names LoadSavedConfiguration reads.
        /// The id is stored as a decimal string: 0x001122334455 becomes "73588229205".
        /// </summary>
        private void SaveBluetoothDeviceId(string printerType, ulong deviceId)
        {
            try
            {
                var registryKey = $"bluetooth_{printerType.ToLower()}_device_id";
                // Ensure the registry key exists
                using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH))
                {
                    // CreateSubKey opens the key for writing and creates it when absent. Any
                    // registry failure is swallowed, so callers cannot tell whether the save
                    // happened.
                    key?.SetValue(registryKey, deviceId.ToString());
                }
            }
            catch (Exception)
            {
                // Ignore errors
            }
        }

        private void ClearKOTPrinter_Click(object sender, RoutedEventArgs e)
        {
            ClearPrinterConfig("KOT");
        }

        private void ClearBillPrinter_Click(object sender, RoutedEventArgs e)
        {
            ClearPrinterConfig("BILL");
        }

        /// <summary>
        /// Removes only this type's value and leaves the other assignment and the subkey in place.
        /// </summary>
        private void ClearPrinterConfig(string printerType)
        {
            try
            {
                // Opened writable because DeleteValue needs write access. A missing subkey skips
                // the delete but still shows the cleared message.
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, true))
                {
                    if (key != null)
                    {
                        var registryKey = $"bluetooth_{printerType.ToLower()}_device_id";
                        // The false argument makes a missing value a no-op instead of an
                        // exception, so clearing twice does not raise an error.
                        key.DeleteValue(registryKey, false);
                    }
                }
                // Rereads the registry so the cleared text block shows "Not configured"; this
                // refresh only happens while the subkey exists.
                LoadSavedConfiguration();
                MessageBox.Show($"{printerType} Bluetooth printer configuration cleared.", 
                    "Configuration Cleared", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error clearing configuration: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Each assignment is saved when its button is pressed, so closing writes nothing.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
