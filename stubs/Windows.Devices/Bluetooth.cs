// Stand-in for the WinRT Bluetooth LE API (Windows.Devices.Bluetooth, .GenericAttributeProfile,
// Windows.Devices.Enumeration and the few Windows.Foundation / Storage / Security types they
// use). WinRT can't run here: every device id that a SimulatedGoPro gives out is a Bluetooth LE
// device with one GATT service whose characteristics carry that camera's Open GoPro messages.
// Asynchronous operations are plain Tasks; notifications arrive on pool threads, as in WinRT.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Stubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        private class ByteBuffer : IBuffer
        {
            public byte[] Bytes;
            public uint Length => (uint)Bytes.Length;
        }

        public static IBuffer CreateFromByteArray(byte[] value)
        {
            return new ByteBuffer { Bytes = (byte[])value.Clone() };
        }

        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = (byte[])((ByteBuffer)buffer).Bytes.Clone();
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public class DeviceInformation
    {
        public string Id { get; private set; }
        public string Name { get; private set; }

        public static Task<DeviceInformation> CreateFromIdAsync(string deviceId)
        {
            var gopro = SimulatedGoPro.Find(deviceId);
            return Task.FromResult(gopro == null ? null : new DeviceInformation { Id = deviceId, Name = "GoPro " + gopro.SerialNumber.Substring(gopro.SerialNumber.Length - 4) });
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1
    }

    public class BluetoothLEDevice : IDisposable
    {
        private readonly SimulatedGoPro _gopro;
        private readonly GattDeviceService _service;

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public string DeviceId { get; }
        public string Name { get; }
        public BluetoothConnectionStatus ConnectionStatus { get; private set; } = BluetoothConnectionStatus.Connected;

        private Task _notifications = Task.FromResult(0);

        private BluetoothLEDevice(string deviceId, SimulatedGoPro gopro)
        {
            DeviceId = deviceId;
            Name = "GoPro " + gopro.SerialNumber.Substring(gopro.SerialNumber.Length - 4);
            _gopro = gopro;
            _service = new GattDeviceService(new Guid("0000fea6-0000-1000-8000-00805f9b34fb"),
                new[] { 0x72, 0x73, 0x74, 0x75, 0x76, 0x77 }.Select(id => new GattCharacteristic(this, SimulatedGoPro.Characteristic(id))).ToList());
            // one packet after the other, in the order the camera sent them
            gopro.Notify = (uuid, packet) =>
            {
                lock (_service)
                    _notifications = _notifications.ContinueWith(_ => _service.Characteristics.First(c => c.Uuid == uuid).Raise(packet));
            };
            gopro.LinkLost = () =>
            {
                ConnectionStatus = BluetoothConnectionStatus.Disconnected;
                ConnectionStatusChanged?.Invoke(this, null);
            };
        }

        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            var gopro = SimulatedGoPro.Find(deviceId);
            return Task.FromResult(gopro == null ? null : new BluetoothLEDevice(deviceId, gopro));
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync()
        {
            return Task.FromResult(ConnectionStatus == BluetoothConnectionStatus.Connected
                ? new GattDeviceServicesResult(GattCommunicationStatus.Success, new[] { _service })
                : new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new GattDeviceService[0]));
        }

        internal GattCommunicationStatus Write(Guid characteristic, byte[] value)
        {
            if (ConnectionStatus != BluetoothConnectionStatus.Connected)
                return GattCommunicationStatus.Unreachable;
            _gopro.Write(characteristic, value);
            return GattCommunicationStatus.Success;
        }

        public void Dispose()
        {
            _gopro.Notify = null;
            _gopro.LinkLost = null;
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1
    }

    public class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }

        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }
    }

    public class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public class GattDeviceService
    {
        public Guid Uuid { get; }
        internal List<GattCharacteristic> Characteristics { get; }

        internal GattDeviceService(Guid uuid, List<GattCharacteristic> characteristics)
        {
            Uuid = uuid;
            Characteristics = characteristics;
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return Task.FromResult(new GattCharacteristicsResult { Status = GattCommunicationStatus.Success, Characteristics = Characteristics });
        }
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    public class GattCharacteristic
    {
        private readonly Bluetooth.BluetoothLEDevice _device;
        private bool _notifying;

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Guid Uuid { get; }

        internal GattCharacteristic(Bluetooth.BluetoothLEDevice device, Guid uuid)
        {
            _device = device;
            Uuid = uuid;
        }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            Security.Cryptography.CryptographicBuffer.CopyToByteArray(value, out byte[] bytes);
            return Task.FromResult(_device.Write(Uuid, bytes));
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            _notifying = value == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        internal void Raise(byte[] packet)
        {
            if (_notifying)
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs { CharacteristicValue = Security.Cryptography.CryptographicBuffer.CreateFromByteArray(packet) });
        }
    }
}
