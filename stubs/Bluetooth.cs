// Stand-in for the Windows Runtime Bluetooth LE and pairing API (Windows.Devices.*), which Mono
// lacks: a plain stand-in for the radio with only the members DirectConnect calls. The readers
// nearby are the lines "<address in hex> <advertised name>" of the text file named by the
// environment variable BLE_READERS, read afresh on each use. Pairing lasts for the process; a
// reader whose name ends in " refuses" refuses it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Enumeration;

namespace Windows.Devices.Bluetooth
{
    /// <summary>
    /// The stub keeps DeviceId as the address in twelve hex digits, which FromIdAsync and
    /// ConnectionStatus match against; on Windows a DeviceId is a longer device interface path, not
    /// the bare address.
    /// </summary>
    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public class BluetoothLEDevice
    {
        private static readonly HashSet<ulong> PairedReaders = new HashSet<ulong>();

        private BluetoothLEDevice(ulong address, string name)
        {
            DeviceId = address.ToString("X12");
            DeviceInformation = new DeviceInformation(name, new DeviceInformationPairing(address));
        }

        public string DeviceId { get; }
        public DeviceInformation DeviceInformation { get; }

        /// <summary>Connected while the reader is paired and still listed.</summary>
        public BluetoothConnectionStatus ConnectionStatus =>
            DeviceInformation.Pairing.IsPaired && FindReader(r => r.Key.ToString("X12") == DeviceId) != null
                ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            Task.FromResult(FindReader(r => r.Key == bluetoothAddress));

        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId) =>
            Task.FromResult(FindReader(r => r.Key.ToString("X12") == deviceId));

        private static BluetoothLEDevice FindReader(Func<KeyValuePair<ulong, string>, bool> match) =>
            ListedReaders().Where(match).Select(reader => new BluetoothLEDevice(reader.Key, reader.Value)).FirstOrDefault();

        internal static List<KeyValuePair<ulong, string>> ListedReaders()
        {
            var readers = new List<KeyValuePair<ulong, string>>();
            string file = Environment.GetEnvironmentVariable("BLE_READERS");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return readers;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                if (parts.Length == 2 && ulong.TryParse(parts[0], NumberStyles.HexNumber, null, out ulong address))
                    readers.Add(new KeyValuePair<ulong, string>(address, parts[1].Trim()));
            }
            return readers;
        }

        internal static bool IsPaired(ulong address)
        {
            lock (PairedReaders) return PairedReaders.Contains(address);
        }

        internal static void SetPaired(ulong address, bool paired)
        {
            lock (PairedReaders)
            {
                if (paired) PairedReaders.Add(address);
                else PairedReaders.Remove(address);
            }
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Active = 1 }

    public class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; }
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; internal set; }
    }

    public class BluetoothLEAdvertisementWatcher
    {
        private volatile bool _running;

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public event Action<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        /// <summary>About once a second, on a background thread, raises Received for each listed reader.</summary>
        public void Start()
        {
            _running = true;
            // Every listed reader is reported again each second whatever ScanningMode holds, and
            // the mode is never read; on Windows the watcher reports only advertisements the radio
            // actually receives.
            new Thread(() =>
            {
                while (_running)
                {
                    foreach (var reader in BluetoothLEDevice.ListedReaders())
                    {
                        if (!_running) break;
                        Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs
                        {
                            BluetoothAddress = reader.Key,
                            Advertisement = new BluetoothLEAdvertisement { LocalName = reader.Value }
                        });
                    }
                    Thread.Sleep(1000);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _running = false;
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DevicePairingKinds { ConfirmOnly = 1 }

    public enum DevicePairingResultStatus { Paired, ConnectionRejected, RejectedByHandler }

    public class DeviceInformation
    {
        internal DeviceInformation(string name, DeviceInformationPairing pairing)
        {
            Name = name;
            Pairing = pairing;
        }

        public string Name { get; }
        public DeviceInformationPairing Pairing { get; }
    }

    public class DeviceInformationPairing
    {
        private readonly ulong _address;

        internal DeviceInformationPairing(ulong address)
        {
            _address = address;
            Custom = new DeviceInformationCustomPairing(address);
        }

        public bool IsPaired => Bluetooth.BluetoothLEDevice.IsPaired(_address);
        public DeviceInformationCustomPairing Custom { get; }

        public Task UnpairAsync()
        {
            Bluetooth.BluetoothLEDevice.SetPaired(_address, false);
            return Task.CompletedTask;
        }
    }

    public class DeviceInformationCustomPairing
    {
        private readonly ulong _address;

        internal DeviceInformationCustomPairing(ulong address)
        {
            _address = address;
        }

        public event Action<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        /// <summary>Raises PairingRequested and pairs only if a handler accepts and the reader does not refuse.</summary>
        public Task<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported)
        {
            var request = new DevicePairingRequestedEventArgs();
            PairingRequested?.Invoke(this, request);
            var status = !request.Accepted ? DevicePairingResultStatus.RejectedByHandler
                : Bluetooth.BluetoothLEDevice.ListedReaders().Any(reader => reader.Key == _address && reader.Value.EndsWith(" refuses"))
                    ? DevicePairingResultStatus.ConnectionRejected : DevicePairingResultStatus.Paired;
            if (status == DevicePairingResultStatus.Paired)
                Bluetooth.BluetoothLEDevice.SetPaired(_address, true);
            return Task.FromResult(new DevicePairingResult(status));
        }
    }

    public class DevicePairingRequestedEventArgs
    {
        internal bool Accepted { get; private set; }

        public void Accept()
        {
            Accepted = true;
        }
    }

    public class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status)
        {
            Status = status;
        }

        public DevicePairingResultStatus Status { get; }
    }
}
