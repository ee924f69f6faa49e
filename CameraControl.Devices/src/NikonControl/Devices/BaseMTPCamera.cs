using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using NikonControl.Devices.Classes;
using PortableDeviceLib;
using PortableDeviceLib.Model;
using Timer = System.Timers.Timer;

namespace NikonControl.Devices
{
    /// <summary>
    /// Base for cameras driven over MTP/PTP through a WPD still-image device. Callers serialise
    /// their device traffic with the dc lock.
    /// </summary>
    public class BaseMTPCamera : BaseCameraDevice
    {
        protected internal const uint PTP_RC_OK = 0x2001;
        protected const uint PTP_RC_DeviceBusy = 0x2019;
        protected const uint PTP_OC_GetObjectHandles = 0x1007;
        protected const uint PTP_OC_GetObjectInfo = 0x1008;

        protected readonly object dc = new object();
        protected StillImageDevice _stillImageDevice;
        protected Timer _timer = new Timer();

        public string AppName { get; set; } = "CameraControl";

        protected MTPDataResponse ExecuteReadDataEx(uint code)
        {
            return ExecuteReadDataEx(code, new List<uint>());
        }

        protected MTPDataResponse ExecuteReadDataEx(uint code, uint param1)
        {
            return ExecuteReadDataEx(code, new List<uint> { param1 });
        }

        protected MTPDataResponse ExecuteReadDataEx(uint code, uint param1, uint param2)
        {
            return ExecuteReadDataEx(code, new List<uint> { param1, param2 });
        }

        protected MTPDataResponse ExecuteReadDataEx(uint code, List<uint> parameters)
        {
            return ExecuteReadDataEx(code, parameters, 0, 0);
        }

        /// <summary>
        /// Runs the operation again, 100 ms apart, while the body answers busy and counter is
        /// below retryCount.
        /// </summary>
        protected MTPDataResponse ExecuteReadDataEx(uint code, List<uint> parameters, int retryCount, int counter)
        {
            MTPDataResponse response;
            while (true)
            {
                lock (dc)
                {
                    byte[] data = _stillImageDevice.ExecuteReadData(code, parameters.ToArray(), null, out uint responseCode);
                    response = new MTPDataResponse { Data = data, ErrorCode = responseCode };
                }
                if (response.ErrorCode != PTP_RC_DeviceBusy || counter >= retryCount)
                    return response;
                counter++;
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Sends value bytes for property to the operation code (0x9205 set, 0x9207 control);
        /// param, when not negative, follows the property as a second parameter.
        /// </summary>
        protected uint SetProperty(uint code, byte[] value, uint property, int param = -1)
        {
            var parameters = new List<uint> { property };
            if (param >= 0)
                parameters.Add((uint)param);
            lock (dc)
            {
                uint response = _stillImageDevice.ExecuteWriteData(code, parameters.ToArray(), value);
                if (response != PTP_RC_OK)
                    Log.Error("Set property 0x" + property.ToString("X") + " answered 0x" + response.ToString("X"));
                return response;
            }
        }

        /// <summary>
        /// The object's file name from its PTP ObjectInfo dataset, or null when the body has no
        /// such object.
        /// </summary>
        protected PortableDeviceObject GetObjectInfo(uint handle)
        {
            var response = ExecuteReadDataEx(PTP_OC_GetObjectInfo, handle);
            string fileName = response.ErrorCode == PTP_RC_OK ? ParseObjectInfoFileName(response.Data) : null;
            return fileName == null ? null : new PortableDeviceObject { Handle = handle, FileName = fileName };
        }

        /// <summary>
        /// The newest object of the format, the last handle the body lists, or null.
        /// </summary>
        protected PortableDeviceObject GetLatestFileObject(uint format)
        {
            var response = ExecuteReadDataEx(PTP_OC_GetObjectHandles, new List<uint> { 0xFFFFFFFF, format, 0 });
            byte[] data = response.Data;
            if (response.ErrorCode != PTP_RC_OK || data == null || data.Length < 4)
                return null;
            int count = BitConverter.ToInt32(data, 0);
            if (count <= 0 || data.Length < 4 + count * 4)
                return null;
            return GetObjectInfo(BitConverter.ToUInt32(data, count * 4));
        }

        private static string ParseObjectInfoFileName(byte[] data)
        {
            // The fixed ObjectInfo fields take 52 bytes; the file name follows as a PTP string:
            // a length byte counting UTF-16 characters with the terminator, then the characters.
            if (data == null || data.Length < 53)
                return null;
            int filenameLength = data[52];
            if (filenameLength <= 1 || 53 + filenameLength * 2 > data.Length)
                return null;
            string fileName = Encoding.Unicode.GetString(data, 53, (filenameLength - 1) * 2);
            return fileName.Length == 0 ? null : fileName;
        }
    }

    public static class StillImageDeviceExtensions
    {
        /// <summary>
        /// Reads an object's data; progress gets (total, current) bytes. ErrorCode is 0 on success,
        /// else the PTP response code, and Data is null then.
        /// </summary>
        public static MTPDataResponse ExecuteReadBigData(this StillImageDevice device, uint code, Action<int, int> progress, uint[] parameters)
        {
            byte[] data = device.ExecuteReadData(code, parameters, progress, out uint responseCode);
            return responseCode == BaseMTPCamera.PTP_RC_OK
                ? new MTPDataResponse { Data = data }
                : new MTPDataResponse { ErrorCode = responseCode };
        }
    }
}
