// Stand-in for the WPD library PortableDeviceLib: a still-image device reached over MTP/PTP.
// Windows Portable Devices can't run here; every StillImageDevice is bound to the simulated body
// that SimulatedSonyBody.For(deviceId) returns, which answers the PTP operations itself.
using System;
using System.Runtime.InteropServices;
using PortableDeviceLib.Model;

namespace PortableDeviceLib
{
    public class StillImageDevice
    {
        private readonly SimulatedSonyBody _body;

        public event EventHandler<PortableDeviceEventArgs> DeviceEvent;

        public string DeviceId { get; }
        public bool IsConnected { get; set; }
        public string Model => _body.Model;
        public string Manufacturer => _body.Manufacturer;
        public string SerialNumber => _body.SerialNumber;

        public StillImageDevice(string deviceId)
        {
            DeviceId = deviceId;
            _body = SimulatedSonyBody.For(deviceId);
        }

        public void ConnectToDevice(string appName, float majorVersionNumber, float minorVersionNumber)
        {
            if (_body.Unplugged)
                throw new COMException("The device is not connected.", unchecked((int)0x8007048F));
            _body.Attach(this);
            IsConnected = true;
        }

        public void Disconnect()
        {
            _body.Detach(this);
            IsConnected = false;
        }

        /// <summary>
        /// Runs a PTP operation with a data phase from the device; returns the data and gives the
        /// PTP response code. progress gets (total, current) bytes.
        /// </summary>
        public byte[] ExecuteReadData(uint code, uint[] parameters, Action<int, int> progress, out uint responseCode)
        {
            byte[] data = _body.Execute(code, parameters ?? new uint[0], null, out responseCode);
            if (data != null)
                progress?.Invoke(data.Length, data.Length);
            return data;
        }

        /// <summary>Runs a PTP operation with a data phase to the device; returns the response code.</summary>
        public uint ExecuteWriteData(uint code, uint[] parameters, byte[] data)
        {
            _body.Execute(code, parameters ?? new uint[0], data, out uint responseCode);
            return responseCode;
        }

        internal void Raise(Guid eventGuid, uint objectHandle)
        {
            DeviceEvent?.Invoke(this, new PortableDeviceEventArgs(new PortableDeviceEventType
            {
                EventGuid = eventGuid,
                ObjectHandle = objectHandle
            }));
        }
    }

    public class PortableDeviceEventType
    {
        public Guid EventGuid { get; set; }
        public uint ObjectHandle { get; set; }
    }

    public class PortableDeviceEventArgs : EventArgs
    {
        public PortableDeviceEventType EventType { get; set; }

        public PortableDeviceEventArgs()
        {
        }

        public PortableDeviceEventArgs(PortableDeviceEventType eventType)
        {
            EventType = eventType;
        }
    }

    public static class PortableDeviceGuids
    {
        public static readonly Guid WPD_EVENT_DEVICE_REMOVED = new Guid("e4cbca1b-6918-48b9-85ee-02be7c850af9");
        public static readonly Guid WPD_EVENT_OBJECT_ADDED = new Guid("a726da95-e207-4b02-8d44-bef2e86cbffc");
        public static readonly Guid WPD_EVENT_OBJECT_REMOVED = new Guid("be82ab88-a52c-4823-96e5-d0272671fc38");
    }
}

namespace PortableDeviceLib.Model
{
    /// <summary>An object stored on the device: its PTP handle and file name.</summary>
    public class PortableDeviceObject
    {
        public uint Handle { get; set; }
        public string FileName { get; set; }
    }
}
