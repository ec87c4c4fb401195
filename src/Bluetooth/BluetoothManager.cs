/*
 * Connects to Bluetooth printers and sends them raw bytes, and exposes this to COM through async
 * methods. The methods exchange JSON strings and ulong device addresses. RequestDevice turns a
 * printer type into a device, either from an address saved in the registry or from a Windows
 * device picker, and saves the choice. Connect then opens either a GATT service with a writable
 * characteristic or an RFCOMM serial socket and caches it per address. Write sends hex-encoded
 * data over whichever link is cached, trying RFCOMM first. DiscoverBluetoothDevicesAsync lists
 * known devices as JSON, and Dispose releases every cached device, service and socket.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Advertisement;

namespace BrinoNix.Bluetooth
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240.0")]
    public class BluetoothManager : IDisposable
    {
        private BluetoothLEAdvertisementWatcher _watcher;
        /// <summary>
        /// Every map is keyed by the device's Bluetooth address packed into the low 48 bits of a
        /// ulong, where the first byte of "AA:BB:CC:DD:EE:FF" sits in bits 40 to 47.
        /// </summary>
        private Dictionary<ulong, BluetoothLEDevice> _connectedDevices;
        /// <summary>
        /// A device has an entry here only after TryConnectLE has found a service with a writable
        /// characteristic, so Connect and Write treat an entry as a usable GATT link.
        /// </summary>
        private Dictionary<ulong, GattDeviceService> _gattServices;
        /// <summary>
        /// A socket is added only after its ConnectAsync has finished. Write removes and disposes
        /// it when a write fails.
        /// </summary>
        private Dictionary<ulong, StreamSocket> _rfcommSockets;
        /// <summary>
        /// Lets Dispose run its cleanup once, so repeated calls do nothing.
        /// </summary>
        private bool _disposed = false;
        
        // Registry keys for device persistence
        private const string REGISTRY_KEY_PATH = @"Software\DorviroSyterel\PrinterSettings";

        public BluetoothManager()
        {
            _connectedDevices = new Dictionary<ulong, BluetoothLEDevice>();
            _gattServices = new Dictionary<ulong, GattDeviceService>();
            _rfcommSockets = new Dictionary<ulong, StreamSocket>();
        }

        /// <summary>
        /// Reads the saved address for a printer type from the current user's registry key. The
        /// value name is built from the type in lower case, so "KOT" reads
        /// "bluetooth_kot_device_id". The stored value is a decimal string. A missing key or value,
        /// text that won't parse, or zero gives null. Any exception, including one from a null
        /// printerType, also gives null, which sends RequestDevice to the picker.
        /// </summary>
        private ulong? GetConfiguredBluetoothDeviceId(string printerType)
        {
            try
            {
                string registryKeyName = "bluetooth_" + printerType.ToLower() + "_device_id";
                
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH))
                {
                    if (key != null && key.GetValue(registryKeyName) != null)
                    {
                        string deviceIdStr = key.GetValue(registryKeyName).ToString();
                        // Zero is rejected as well as unparsable text, because the rest of the
                        // class uses 0 to mean no address.
                        if (ulong.TryParse(deviceIdStr, out ulong deviceId) && deviceId != 0ul)
                        {
                            return deviceId;
                        }
                    }
                }
                
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Writes the address as a decimal string under the same value name that
        /// GetConfiguredBluetoothDeviceId reads. CreateSubKey opens the key or creates it if
        /// absent. Registry errors are swallowed, so a failed save only means the picker appears
        /// again next time.
        /// </summary>
        private void SaveBluetoothDeviceId(string printerType, ulong deviceId)
        {
            try
            {
                string registryKeyName = "bluetooth_" + printerType.ToLower() + "_device_id";
                
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH))
                {
                    if (key != null)
                    {
                        key.SetValue(registryKeyName, deviceId.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resolves a device for a printer type and returns JSON such as
        /// {"address":187723572702975,"name":"Printer"}, where the address is the decimal ulong. A
        /// saved address that still yields a device is returned without any UI. Otherwise the
        /// picker runs on the WPF dispatcher, and the result is passed back through captured locals
        /// and a TaskCompletionSource. Every failure, cancellation included, is rethrown as a new
        /// Exception whose message starts "Error requesting device: ".
        /// </summary>
        public async Task<string> RequestDevice(string optionsJson)
        {
            try
            {
                // A null options string is treated as "{}", which gives the default type. Values
                // come back as JsonElement, and ToString on a JSON string element yields the bare
                // text.
                var options = JsonSerializer.Deserialize<Dictionary<string, object>>(optionsJson ?? "{}");
                string printerType = "KOT"; // Default
                
                if (options.ContainsKey("printerType"))
                {
                    printerType = options["printerType"]?.ToString() ?? "KOT";
                }
                
                // Check if a device is already configured for this printer type
                ulong? configuredDeviceId = GetConfiguredBluetoothDeviceId(printerType);
                // The HasValue check is the one that matters, because
                // GetConfiguredBluetoothDeviceId already maps zero to null.
                if (configuredDeviceId.HasValue && configuredDeviceId.Value != 0ul)
                {
                    try
                    {
                        // Try to get the existing device
                        var existingDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(configuredDeviceId.Value);
                        // A device obtained this way is cached in _connectedDevices, so a later
                        // TryConnectLE for the same address reuses it instead of opening another
                        // one.
                        if (existingDevice != null && existingDevice.BluetoothAddress != 0ul)
                        {
                            _connectedDevices[existingDevice.BluetoothAddress] = existingDevice;
                            var deviceData = new {
                                address = existingDevice.BluetoothAddress,
                                name = existingDevice.Name ?? "Unknown Device"
                            };
                            return JsonSerializer.Serialize(deviceData);
                        }
                    }
                    catch (Exception)
                    {
                        // Continue to device picker if existing device fails
                    }
                }
                
                // Reset state
                BluetoothLEDevice? selectedDevice = null;
                // These locals are captured by ShowDevicePicker and written on the dispatcher
                // thread. They are read here only after devicePickerTcs completes.
                Exception? pickerException = null;
                bool pickerCancelled = false;
                ulong bluetoothAddress = 0ul;
                string deviceNameFromPicker = "";
                
                // Application.Current is needed both for its Dispatcher and for the MainWindow
                // used to place the picker, so without it no picker can be shown.
                if (Application.Current == null)
                {
                    throw new Exception("Application.Current is null - cannot show device picker");
                }
                
                // Completed by each exit path of ShowDevicePicker: an address that can't be
                // parsed, a selection, a cancellation or an exception. The outer method waits on
                // it.
                TaskCompletionSource<bool> devicePickerTcs = new TaskCompletionSource<bool>();

                // Runs on the dispatcher thread, because reading MainWindow's position and size
                // needs the thread that owns the window.
                async Task ShowDevicePicker()
                {
                    try
                    {
                        var picker = new Windows.Devices.Enumeration.DevicePicker();
                        
                        // Filter to show BLE devices, both unpaired and paired
                        picker.Filter.SupportedDeviceSelectors.Add(Windows.Devices.Bluetooth.BluetoothLEDevice.GetDeviceSelectorFromPairingState(false));
                        // Adding both pairing-state selectors lets the picker list unpaired and
                        // paired LE devices together.
                        picker.Filter.SupportedDeviceSelectors.Add(Windows.Devices.Bluetooth.BluetoothLEDevice.GetDeviceSelectorFromPairingState(true));

                        // Calculate position relative to main window
                        double left = 100;
                        // These defaults place a 600 by 400 picker at (100, 100) when there is no
                        // main window.
                        double top = 100;
                        double width = 600;
                        double height = 400;

                        if (Application.Current.MainWindow != null)
                        {
                            // Centres the picker on the main window. For Left 200 and Width 1000,
                            // left = 200 + 500 - 300 = 400. For Top 100 and Height 800, top = 100
                            // + 400 - 200 = 300.
                            left = Application.Current.MainWindow.Left + (Application.Current.MainWindow.Width / 2) - (width / 2);
                            top = Application.Current.MainWindow.Top + (Application.Current.MainWindow.Height / 2) - (height / 2);
                        }

                        // Resolves to null when the user dismisses the picker without choosing,
                        // which is the cancelled branch below.
                        var deviceInfo = await picker.PickSingleDeviceAsync(new Windows.Foundation.Rect(left, top, width, height));

                        if (deviceInfo != null)
                        {
                            deviceNameFromPicker = deviceInfo.Name ?? "Unknown Device";
                            string? deviceIdString = deviceInfo.Id;
                            
                            // Extract Bluetooth address
                            bluetoothAddress = 0ul;
                            
                            // Look for Bluetooth address in the device info properties
                            if (deviceInfo.Properties.ContainsKey("System.Devices.Aep.DeviceAddress"))
                            {
                                // The property text is read as six colon-separated hex bytes.
                                // "AA:BB:CC:DD:EE:FF" packs to 0xAABBCCDDEEFF, and the first byte
                                // is shifted left by 40 bits.
                                var addressValue = deviceInfo.Properties["System.Devices.Aep.DeviceAddress"];
                                if (addressValue != null)
                                {
                                    string addrStr = addressValue.ToString() ?? "";
                                    // Parse format like "00:11:22:33:44:55"
                                    string[] addrParts = addrStr.Split(':');
                                    if (addrParts.Length == 6)
                                    {
                                        try
                                        {
                                            // Reset before parsing, so a part that fails
                                            // Convert.ToByte leaves a partial value only until the
                                            // catch. The fallback below then runs only when the
                                            // value is still 0.
                                            bluetoothAddress = 0;
                                            for (int i = 0; i < 6; i++)
                                            {
                                                byte b = Convert.ToByte(addrParts[i], 16);
                                                // Byte i is shifted by (5 - i) * 8 bits, so index 0
                                                // lands in bits 40 to 47 and index 5 in bits 0 to 7.
                                                bluetoothAddress |= (ulong)b << ((5 - i) * 8);
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                            }
                            
                            // Fallback looking for MAC address in device ID string
                            if (bluetoothAddress == 0ul && deviceIdString.Contains("#"))
                            {
                                // The Contains check above guarantees a second element after
                                // splitting on '#'.
                                string[] parts = deviceIdString.Split('#');
                                string macPortion = parts[1];
                                
                                if (macPortion.Contains("-"))
                                {
                                    string[] macAndSerial = macPortion.Split('-');
                                    // The id reads "BluetoothLE<adapter address>-<device address>":
                                    // the device's own address is the part after the dash.
                                    string potentialMac = macAndSerial[1];
                                    
                                    // Try to parse as MAC address
                                    string[] macParts = potentialMac.Split(':');
                                    if (macParts.Length == 6)
                                    {
                                        try
                                        {
                                            // If this parse fails part way, the partially packed
                                            // value is kept. Only a value that stays 0 counts as a
                                            // failure at the check below.
                                            bluetoothAddress = 0;
                                            for (int i = 0; i < 6; i++)
                                            {
                                                byte b = Convert.ToByte(macParts[i], 16);
                                                bluetoothAddress |= (ulong)b << ((5 - i) * 8);
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                            }
                            
                            // Without an address the device can't be opened or saved, so an error
                            // is recorded and the wait is released.
                            if (bluetoothAddress == 0ul)
                            {
                                pickerException = new Exception($"Could not extract Bluetooth address from selected device: {deviceIdString}");
                                devicePickerTcs.SetResult(true);
                                return;
                            }
                            
                            BluetoothLEDevice? connectedDevice = null;
                            try
                            {
                                // Opening the device here is optional. On null or an exception,
                                // selectedDevice stays null and the caller returns the parsed
                                // address with the picker name.
                                connectedDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress);
                                if (connectedDevice != null)
                                {
                                    // Store the properly connected device
                                    selectedDevice = connectedDevice;
                                }
                            }
                            catch (Exception)
                            {
                                // Connection failed, but device was found in picker
                            }

                            // Use the connected device name instead of the picker name
                            if (connectedDevice != null && !string.IsNullOrEmpty(connectedDevice.Name))
                            {
                                deviceNameFromPicker = connectedDevice.Name;
                            }

                            // Save the device selection so we can retrieve it later
                            SaveBluetoothDeviceId(printerType, bluetoothAddress);
                            
                            // The address has already been saved by this point, even when the
                            // device could not be opened.
                            devicePickerTcs.SetResult(true);
                        }
                        else
                        {
                            // User cancelled or no device found
                            pickerCancelled = true;
                            // pickerCancelled is the flag the outer method tests. The exception
                            // recorded alongside it is never reached, because the flag is checked
                            // first.
                            pickerException = new Exception("Device selection was cancelled by user");
                            devicePickerTcs.SetResult(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from any step above is handed to the waiting method here
                        // rather than escaping on the dispatcher.
                        pickerException = ex;
                        devicePickerTcs.SetResult(true);
                    }
                }
                
                // Show device picker dialog
                _ = Application.Current.Dispatcher.InvokeAsync<Task>(ShowDevicePicker);
                
                // Wait for the device to be resolved with connection completion
                await devicePickerTcs.Task;

                // Cancellation is checked before pickerException, so it surfaces with its own
                // message.
                if (pickerCancelled)
                {
                    throw new Exception("Device selection was cancelled by user");
                }

                if (pickerException != null)
                {
                    throw pickerException;
                }

                // This is a last guard, since the paths above that leave the address at 0 also set
                // pickerException.
                if (bluetoothAddress == 0ul)
                {
                    throw new Exception("No device was selected or invalid Bluetooth address.");
                }

                // Prefer the connected device's address and name if available
                string deviceName = deviceNameFromPicker;
                ulong actualDeviceId = bluetoothAddress;
                
                // When the device was opened, its own address and non-empty name replace the
                // parsed values, and it is cached for TryConnectLE.
                if (selectedDevice != null)
                {
                    actualDeviceId = selectedDevice.BluetoothAddress;
                    if (!string.IsNullOrEmpty(selectedDevice.Name))
                    {
                        deviceName = selectedDevice.Name;
                    }
                    _connectedDevices[actualDeviceId] = selectedDevice;
                }
                
                // Return device info
                var deviceInfo = new {
                    address = actualDeviceId,
                    name = deviceName
                };

                return JsonSerializer.Serialize(deviceInfo);
            }
            catch (Exception ex)
            {
                // Only the message is kept. The original exception and its stack are not attached
                // to the new one.
                throw new Exception($"Error requesting device: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true when a link to the address exists or could be opened, and false for address
        /// 0 or any failure. A cached socket or GATT service counts as connected without checking
        /// that it still works. Otherwise up to three attempts each try GATT and then RFCOMM,
        /// waiting 500 ms after the first failed attempt and 1000 ms after the second, with no wait
        /// after the last.
        /// </summary>
        public async Task<bool> Connect(ulong deviceId)
        {
            try
            {
                // No specific device ID provided
                if (deviceId == 0ul)
                {
                    return false;
                }
                
                // Check for active Bluetooth connection
                if (_rfcommSockets.ContainsKey(deviceId) && _rfcommSockets[deviceId] != null)
                {
                    return true;
                }
                
                if (_gattServices.ContainsKey(deviceId) && _gattServices[deviceId] != null)
                {
                    return true;
                }

                // Try to reconnect using all available methods with retries
                int maxRetries = 3;
                // With maxRetries at 3, the worst case is three GATT and three RFCOMM tries plus
                // 1.5 s of delay.
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    // Method 1: GATT
                    if (await TryConnectLE(deviceId))
                    {
                        return true;
                    }

                    // Method 2: RFCOMM (Serial)
                    if (await TryConnectRFCOMM(deviceId))
                    {
                        return true;
                    }

                    // Wait before retry if connection failed
                    if (attempt < maxRetries)
                    {
                        await Task.Delay(attempt * 500); // Progressive delay
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens or reuses the LE device for the address, then picks the first service with a
        /// writable characteristic and caches it in _gattServices. Returns false below Windows 10
        /// build 15063, on any unsuccessful GATT status, when no such service exists, or on any
        /// exception. A device opened here stays in _connectedDevices even when false is returned.
        /// </summary>
        private async Task<bool> TryConnectLE(ulong deviceId)
        {
            try
            {
                // OS Version Check to avoid NotSupportedException on old Windows
                if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 15063, 0))
                {
                    return false;
                }

                BluetoothLEDevice? device = null;
                
                // Check if device is already connected and mapped in our dictionary
                if (_connectedDevices.ContainsKey(deviceId))
                {
                    // A cached device comes either from RequestDevice or from an earlier call to
                    // this method.
                    device = _connectedDevices[deviceId];
                }
                else
                {
                    // Connect to new device
                    try
                    {
                        // Resolves to null when Windows knows no LE device at that address. Both
                        // null and an exception give false, and nothing is cached.
                        device = await BluetoothLEDevice.FromBluetoothAddressAsync(deviceId);
                        if (device == null)
                        {
                            return false;
                        }
                        
                        // Add to connection dictionary
                        _connectedDevices[deviceId] = device;
                    }
                    catch
                    {
                        return false;
                    }
                }

                // Test if device is actually connectible by attempting to get services
                var servicesResult = await device.GetGattServicesAsync();
                // A failure to list services is taken as the device being unreachable, so Connect
                // moves on to RFCOMM.
                if (servicesResult.Status != GattCommunicationStatus.Success)
                {
                    return false;
                }

                if (servicesResult.Services != null && servicesResult.Services.Count > 0)
                {
                    // Store the service for use in write operations: the first with a writable
                    // characteristic, past the generic access and attribute services of every device
                    foreach (var service in servicesResult.Services)
                    {
                        // Services are checked in the order returned, and the first that has a
                        // characteristic with Write or WriteWithoutResponse wins. Write then
                        // searches only that service.
                        if (service.Uuid == GattServiceUuids.GenericAccess || service.Uuid == GattServiceUuids.GenericAttribute)
                            continue;
                        var charResult = await service.GetCharacteristicsAsync();
                        if (charResult.Status == GattCommunicationStatus.Success && charResult.Characteristics.Any(c =>
                                c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write) ||
                                c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse)))
                        {
                            _gattServices[deviceId] = service;
                            return true;
                        }
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds an RFCOMM serial-port service whose device address equals deviceId, connects a
        /// StreamSocket to it and caches the socket. Enumeration is given 5 s and the connection 10
        /// s. On timeout, no match, no service or an exception it returns false and disposes any
        /// socket it created.
        /// </summary>
        private async Task<bool> TryConnectRFCOMM(ulong deviceId)
        {
            Windows.Networking.Sockets.StreamSocket? socket = null;
            try
            {
                if (_rfcommSockets.ContainsKey(deviceId) && _rfcommSockets[deviceId] != null)
                {
                    return true;
                }

                // Query for RFCOMM serial devices
                string aqsFilter = Windows.Devices.Bluetooth.Rfcomm.RfcommDeviceService.GetDeviceSelector(Windows.Devices.Bluetooth.Rfcomm.RfcommServiceId.SerialPort);
                var devicesTask = Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(aqsFilter).AsTask();
                var timeoutTask = Task.Delay(5000); // 5 second timeout to find device
                
                // Task.WhenAny returns whichever task ends first, so reaching this branch means
                // enumeration took longer than 5 s.
                if (await Task.WhenAny(devicesTask, timeoutTask) == timeoutTask)
                {
                    return false;
                }

                var devices = await devicesTask;
                
                Windows.Devices.Enumeration.DeviceInformation? targetDevice = null;
                foreach (var info in devices)
                {
                    // The address is read with ExtractBluetoothAddress, which returns 0 when it
                    // can't parse one. Since Connect never passes 0, such devices never match.
                    ulong extractedAddress = ExtractBluetoothAddress(info);
                    if (extractedAddress == deviceId)
                    {
                        targetDevice = info;
                        break;
                    }
                }

                if (targetDevice == null)
                {
                    return false;
                }

                // Try to connect to the RFCOMM service
                var service = await Windows.Devices.Bluetooth.Rfcomm.RfcommDeviceService.FromIdAsync(targetDevice.Id);
                if (service == null)
                {
                    return false;
                }
                
                socket = new Windows.Networking.Sockets.StreamSocket();
                // This protection level asks for encryption but accepts a link without
                // authentication.
                var connectTask = socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName, Windows.Networking.Sockets.SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication).AsTask();
                var connectTimeoutTask = Task.Delay(10000); // 10 second timeout for connection
                
                if (await Task.WhenAny(connectTask, connectTimeoutTask) == connectTimeoutTask)
                {
                    socket?.Dispose();
                    return false;
                }

                // Awaiting the finished task rethrows any connection error into the catch below,
                // so a failed connect is not cached.
                await connectTask; // Ensure connection is complete
                _rfcommSockets[deviceId] = socket;
                
                return true;
            }
            catch (Exception)
            {
                socket?.Dispose();
                return false;
            }
        }

        /// <summary>
        /// Decodes hexData and sends it to the device, preferring a cached RFCOMM socket over a
        /// cached GATT service. Returns false for address 0, for no cached link, for a hex string
        /// that won't decode, or for a failed write. It doesn't connect on its own, so Connect must
        /// have succeeded first.
        /// </summary>
        public async Task<bool> Write(ulong deviceId, string hexData)
        {
            try
            {
                if (deviceId == 0ul)
                {
                    return false;
                }
                
                // A hex string that won't decode throws FormatException here, which the outer
                // catch turns into false.
                byte[] data = HexStringToBytes(hexData);
                
                // Try RFCOMM (serial) writing first
                if (_rfcommSockets.ContainsKey(deviceId) && _rfcommSockets[deviceId] != null)
                {
                    var socket = _rfcommSockets[deviceId];
                    try
                    {
                        // Write data to RFCOMM serial port
                        var streamWriter = new DataWriter(socket.OutputStream);
                        streamWriter.WriteBytes(data);
                        await streamWriter.StoreAsync();
                        await streamWriter.FlushAsync();
                        // Detaching before Dispose keeps the socket's output stream open, because
                        // disposing a DataWriter that still holds its stream closes that stream
                        // too.
                        streamWriter.DetachStream();
                        streamWriter.Dispose();

                        return true;
                    }
                    catch (Exception)
                    {
                        // The link is gone: drop the socket so that the next Connect opens a new one
                        _rfcommSockets.Remove(deviceId);
                        socket.Dispose();
                        return false;
                    }
                }
                
                // Try GATT writing as fallback
                if (_gattServices.ContainsKey(deviceId) && _gattServices[deviceId] != null)
                {
                    if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 15063, 0))
                    {
                        return false;
                    }
                    
                    // Characteristics are fetched again on every write. Only the service is
                    // cached, and no characteristic is.
                    var service = _gattServices[deviceId];
                    var charResult = await service.GetCharacteristicsAsync();
                    
                    if (charResult.Status != GattCommunicationStatus.Success)
                    {
                        return false;
                    }

                    // Find a writable characteristic
                    GattCharacteristic? writableChar = null;
                    if (charResult.Characteristics != null)
                    {
                        // The first characteristic with Write or WriteWithoutResponse is chosen.
                        // The write asks for a response only where the characteristic offers one.
                        foreach (var characteristic in charResult.Characteristics)
                        {
                            if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write) ||
                                characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                            {
                                writableChar = characteristic;
                                break;
                            }
                        }
                    }

                    if (writableChar != null)
                    {
                        var buffer = data.AsBuffer();
                        // The whole payload goes out in one WriteValueAsync call. With both flags
                        // set, Write takes precedence and a response is awaited.
                        var writeResult = await writableChar.WriteValueAsync(buffer,
                            writableChar.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write) ? GattWriteOption.WriteWithResponse : GattWriteOption.WriteWithoutResponse);
                        
                        if (writeResult == GattCommunicationStatus.Success)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns text such as "1B-40" or "1B 40" into bytes by removing spaces and dashes and
        /// reading pairs of hex digits. Odd-length text gets a leading '0', so "A1F" becomes "0A1F"
        /// and yields {0x0A, 0x1F}. Null or empty input gives an empty array, and a character that
        /// isn't hex makes Convert.ToByte throw.
        /// </summary>
        private byte[] HexStringToBytes(string hex)
        {
            if (string.IsNullOrEmpty(hex)) 
                return Array.Empty<byte>();
            
            // Remove any spaces or dashes from hex
            hex = hex.Replace(" ", "").Replace("-", "");
            
            // The padding goes on the front, so the first digit alone becomes the first byte and
            // every later pair keeps its place.
            if (hex.Length % 2 != 0)
                hex = "0" + hex; // Pad with 0 if odd length
            
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Returns a JSON array of {"id", "name", "address"} objects for LE devices that Windows
        /// knows, then for devices matched by the protocol query below. Here id is the decimal
        /// ulong and address is 12 uppercase hex digits, so 0xAABBCCDDEEFF gives "AABBCCDDEEFF".
        /// Addresses are de-duplicated across both passes, so an address found in the LE pass keeps
        /// that entry. A failure on one device skips it, and a failure of the whole scan returns
        /// "[]".
        /// </summary>
        public async Task<string> DiscoverBluetoothDevicesAsync()
        {
            try
            {
                var devices = new List<Dictionary<string, object>>();
                // Shared by both passes, so a device listed under both queries appears once.
                var discoveredIds = new HashSet<ulong>();

                // Get paired and connected BLE devices from Windows
                var deviceInfoCollection = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelector());

                foreach (var deviceInfo in deviceInfoCollection)
                {
                    try
                    {
                        // Extract Bluetooth address from the device ID
                        ulong address = ExtractBluetoothAddress(deviceInfo);
                        
                        // 0 is what ExtractBluetoothAddress returns when it can't parse an
                        // address, so such devices are left out.
                        if (address == 0 || discoveredIds.Contains(address))
                            continue; // Skip invalid or duplicate addresses
                        
                        discoveredIds.Add(address);

                        // Use the name from device info, or try to get it from the BLE device
                        string deviceName = deviceInfo.Name ?? "";
                        
                        // The name falls back in order to System.ItemNameDisplay,
                        // System.Devices.FriendlyName, the opened LE device's Name, and finally
                        // the formatted address.
                        if (string.IsNullOrWhiteSpace(deviceName))
                        {
                            // Try to get friendly name from properties
                            if (deviceInfo.Properties.ContainsKey("System.ItemNameDisplay"))
                            {
                                deviceName = deviceInfo.Properties["System.ItemNameDisplay"]?.ToString() ?? "";
                            }
                            
                            if (string.IsNullOrWhiteSpace(deviceName) && deviceInfo.Properties.ContainsKey("System.Devices.FriendlyName"))
                            {
                                deviceName = deviceInfo.Properties["System.Devices.FriendlyName"]?.ToString() ?? "";
                            }
                        }

                        // If still no name, try to get it from the BLE device directly
                        if (string.IsNullOrWhiteSpace(deviceName))
                        {
                            try
                            {
                                // This instance is only asked for its name, then disposed.
                                var bleDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
                                if (bleDevice != null && !string.IsNullOrWhiteSpace(bleDevice.Name))
                                {
                                    deviceName = bleDevice.Name;
                                }
                                bleDevice?.Dispose();
                            }
                            catch
                            {
                                // Ignore errors when trying to get name from device
                            }
                        }

                        // Use formatted address if still no name
                        if (string.IsNullOrWhiteSpace(deviceName))
                        {
                            // For 0xAABBCCDDEEFF this gives "Bluetooth Device
                            // (AA:BB:CC:DD:EE:FF)".
                            deviceName = $"Bluetooth Device ({FormatBluetoothAddress(address)})";
                        }

                        // Create device entry
                        var deviceEntry = new Dictionary<string, object>
                        {
                            { "id", address },
                            { "name", deviceName },
                            { "address", address.ToString("X12") }
                        };

                        devices.Add(deviceEntry);
                    }
                    catch (Exception)
                    {
                        // Continue with next device
                    }
                }

                // Also check for devices paired via classic Bluetooth (RFCOMM)
                try
                {
                    // The AQS string keeps only association endpoints whose protocol id equals
                    // this GUID, and any failure of this pass leaves the LE results as they are.
                    var rfcommDevices = await DeviceInformation.FindAllAsync("System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\"");
                    foreach (var deviceInfo in rfcommDevices)
                    {
                        try
                        {
                            ulong address = ExtractBluetoothAddress(deviceInfo);
                            
                            if (address == 0 || discoveredIds.Contains(address))
                                continue; // Skip invalid or duplicate addresses
                            
                            discoveredIds.Add(address);

                            // This pass uses the same name fallbacks as the LE pass, except that
                            // it never opens the device to ask for its name.
                            string deviceName = deviceInfo.Name ?? "";
                            
                            if (string.IsNullOrWhiteSpace(deviceName))
                            {
                                if (deviceInfo.Properties.ContainsKey("System.ItemNameDisplay"))
                                {
                                    deviceName = deviceInfo.Properties["System.ItemNameDisplay"]?.ToString() ?? "";
                                }
                                
                                if (string.IsNullOrWhiteSpace(deviceName) && deviceInfo.Properties.ContainsKey("System.Devices.FriendlyName"))
                                {
                                    deviceName = deviceInfo.Properties["System.Devices.FriendlyName"]?.ToString() ?? "";
                                }
                            }

                            if (string.IsNullOrWhiteSpace(deviceName))
                            {
                                deviceName = $"Bluetooth Device ({FormatBluetoothAddress(address)})";
                            }

                            var deviceEntry = new Dictionary<string, object>
                            {
                                { "id", address },
                                { "name", deviceName },
                                { "address", address.ToString("X12") }
                            };

                            devices.Add(deviceEntry);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }

                return JsonSerializer.Serialize(devices);
            }
            catch (Exception)
            {
                // Return empty array instead of throwing
                return JsonSerializer.Serialize(new List<Dictionary<string, object>>());
            }
        }

        /// <summary>
        /// Gets a packed 48-bit address, first from the System.Devices.Aep.DeviceAddress property
        /// and otherwise from the text of the device id. Returns 0 when neither gives six hex
        /// parts. Callers treat 0 as no address.
        /// </summary>
        private ulong ExtractBluetoothAddress(DeviceInformation deviceInfo)
        {
            ulong address = 0;

            // Try to get address from properties first
            if (deviceInfo.Properties.ContainsKey("System.Devices.Aep.DeviceAddress"))
            {
                var addrValue = deviceInfo.Properties["System.Devices.Aep.DeviceAddress"];
                if (addrValue != null)
                {
                    string addrStr = addrValue.ToString() ?? "";
                    // Parse format like "00:11:22:33:44:55"
                    string[] parts = addrStr.Split(':');
                    if (parts.Length == 6)
                    {
                        try
                        {
                            address = 0;
                            for (int i = 0; i < 6; i++)
                            {
                                byte b = Convert.ToByte(parts[i], 16);
                                address |= ((ulong)b << ((5 - i) * 8));
                            }
                            // Returning here means the id is read only when the property is
                            // missing or fails to parse.
                            return address;
                        }
                        catch
                        {
                            // Continue to next method
                        }
                    }
                }
            }

            // Try to extract from device ID
            if (deviceInfo.Id.Contains("#"))
            {
                // The id text after the first '#' reads "<prefix><adapter address>-<device
                // address>", so the device's MAC is the part after the '-'.
                string macPart = deviceInfo.Id.Split('#')[1];
                // The Contains checks guarantee that index 1 exists after each split.
                if (macPart.Contains("-"))
                {
                    string potentialMac = macPart.Split('-')[1];
                    string[] parts = potentialMac.Split(':');
                    if (parts.Length == 6)
                    {
                        try
                        {
                            address = 0;
                            for (int i = 0; i < 6; i++)
                            {
                                byte b = Convert.ToByte(parts[i], 16);
                                address |= ((ulong)b << ((5 - i) * 8));
                            }
                            // A parse that fails in this loop falls through to return 0, so a
                            // partially packed value never leaves this method.
                            return address;
                        }
                        catch
                        {
                            // Continue
                        }
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Gets the six bytes low byte first, then prints them high byte first with colons, which
        /// reverses the packing done in ExtractBluetoothAddress. For 0xAABBCCDDEEFF, bytes[5] is
        /// 0xAA, and the result is "AA:BB:CC:DD:EE:FF".
        /// </summary>
        private string FormatBluetoothAddress(ulong address)
        {
            byte[] bytes = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                bytes[i] = (byte)((address >> (i * 8)) & 0xFF);
            }
            return $"{bytes[5]:X2}:{bytes[4]:X2}:{bytes[3]:X2}:{bytes[2]:X2}:{bytes[1]:X2}:{bytes[0]:X2}";
        }

        /// <summary>
        /// Releases every cached LE device, GATT service and RFCOMM socket and empties the maps.
        /// After Dispose, Connect and Write find no cached links, and the _disposed flag makes
        /// later calls to Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _watcher?.Stop();
                _watcher = null;
                
                foreach (var device in _connectedDevices.Values)
                {
                    // Devices that RequestDevice cached are released here too, because they share
                    // _connectedDevices with TryConnectLE.
                    device?.Dispose();
                }
                _connectedDevices.Clear();
                
                foreach (var service in _gattServices.Values)
                {
                    service?.Dispose();
                }
                _gattServices.Clear();
                
                foreach (var socket in _rfcommSockets.Values)
                {
                    // This disposes each socket with no write in progress checked, so Dispose
                    // should not run while a Write is still awaiting.
                    socket?.Dispose();
                }
                _rfcommSockets.Clear();
                
                _disposed = true;
            }
        }
    }
}
