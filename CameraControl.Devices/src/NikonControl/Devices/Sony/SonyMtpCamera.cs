/*
 * Drives a Sony camera over MTP through a StillImageDevice. Init connects and registers
 * capabilities and the device event handler, then switches the camera into remote-control mode. It
 * then loads every camera property into _cameraProperties and binds the known ones to
 * PropertyValue objects. Property-changed events reload all properties, and
 * OnDevicePropertyChanged turns the merged values into battery, media, focus and live-view state,
 * raising a photo-captured event when the object-in-memory counter moves. After a movie stops, the
 * camera is switched to content transfer mode to find the newest file, and video transfers switch
 * it back. Device calls are serialised with lock on dc.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NikonControl.Devices;
using NikonControl.Devices.Classes;
using PortableDeviceLib;
using PortableDeviceLib.Model;

namespace NikonControl.Devices.Sony
{
    public class SonyMtpCamera : BaseMTPCamera
    {
        /// <summary>
        /// Every property the camera reported, keyed by property code. Entries are added once and
        /// afterwards updated in place by AddOrUpdateProperty, so the PropertyValue objects
        /// attached in InitProperties keep seeing the same property object.
        /// </summary>
        private Dictionary<uint, SonyMtpProperty> _cameraProperties = new Dictionary<uint, SonyMtpProperty>();
        /// <summary>
        /// Set by OnDevicePropertyChanged when the focus-found property reads exactly 2;
        /// WaitForFocus clears it and then polls it.
        /// </summary>
        private bool _focusFound;
        /// <summary>
        /// Toggled only by StartLiveView and StopLiveView. GetLiveViewImage returns null while it
        /// is false, even if the camera reports live view on.
        /// </summary>
        private bool _processLiveView;
        /// <summary>
        /// Last object-in-memory value seen. A repeated value is ignored, so each change produces
        /// at most one DownloadFile call.
        /// </summary>
        private uint _lastObjectInMemoryCounter;
        /// <summary>
        /// Model string without the "Sony " prefix that DeviceName may receive; it is what the
        /// model lists in DownloadLatestFileAsync are matched against.
        /// </summary>
        private string _bareDeviceName;
        private bool _liveviewEnabled;

        /// <summary>
        /// Compared with the first four characters of the event GUID string. Guid.ToString writes
        /// lowercase hex, so these codes are lowercase too.
        /// </summary>
        public const string PTP_EC_Sony_ObjectAdded = "c201";
        public const string PTP_EC_Sony_ObjectRemoved = "c202";

        public const string PTP_EC_Sony_PropertyChanged = "c203";
        public const int PTP_OC_SONY_SDIO_Connect = 0x9201;
        public const int PTP_OC_SONY_SDIO_GetExtDeviceInfo = 0x9202;
        public const int PTP_OC_SONY_SDIO_SetExtDevicePropValue = 0x9205;
        public const int PTP_OC_SONY_SDIO_ControlDevice = 0x9207;
        public const int PTP_OC_SONY_SDIO_GetAllDevicePropInfo = 0x9209;
        public const int PTP_OC_SONY_PullContentsFile = 0x9211;
        public const int PTP_OC_SONY_ContentTransferMode = 0x9212;
        public const int PTP_DPC_SONY_AutoFocus = 0xD2C1;
        public const int PTP_DPC_SONY_Capture = 0xD2C2;
        public const int PTP_DPC_SONY_Movie = 0xD2C8;
        public const int PTP_DPC_SONY_SaveDestinationPhotos = 0xD222;

        #region Property keys

        public const int PTP_DPC_ExposureProgramMode = 0x500e;
        public const int PTP_DPC_SONY_DriveMode = 0x5013;
        public const int PTP_DPC_FocusMode = 0x500a;
        public const int PTP_DPC_WhiteBalance = 0x5005;
        public const int PTP_DPC_FNumber = 0x5007;
        public const int PTP_DPC_SONY_ShutterSpeed = 0xD20D;
        public const int PTP_DPC_SONY_ISO = 0xD21E;
        public const int PTP_DPC_SONY_MovieRecordingStatus = 0xD21D;
        public const int PTP_DPC_SONY_ColorTemp = 0xD20F;
        public const ushort PTP_DPC_SONY_ObjectInMemory = 0xD215;
        public const ushort PTP_DPC_SONY_BatteryLevel = 0xD218;
        public const ushort PTP_DPC_SONY_FocusFound = 0xD213;
        public const int PTP_DPC_SONY_MediaSlot1RemainingShots = 0xD249;
        public const int PTP_DPC_SONY_MediaSlot1RemainingTime = 0xD24A;
        public const int PTP_DPC_SONY_MediaSlot2RemainingShots = 0xD257;
        public const int PTP_DPC_SONY_MediaSlot2RemainingTime = 0xD258;
        #endregion

        /// <summary>
        /// Fed from property 0xD221 in OnDevicePropertyChanged. WaitUntilLiveviewStarts and
        /// DownloadLatestFileAsync poll it. The setter logs only on a change but stores every
        /// assignment.
        /// </summary>
        private bool LiveviewEnabled
        {
            get => _liveviewEnabled;
            set
            {
                if (value != _liveviewEnabled)
                {
                    Log.Debug("Live View changed: " + value);
                }

                _liveviewEnabled = value;
            }
        }

        public int Media1RemainingShots { get; set; }

        public int Media1RemainingTimeSeconds { get; set; }

        public int Media2RemainingShots { get; set; }

        public int Media2RemainingTimeSeconds { get; set; }

        public SonyMtpCamera()
        {
        }

        /// <summary>
        /// Returns false if any step outside the inner try throws. A failed property load is only
        /// logged, and InitProperties then binds just the properties that did load, which is none
        /// if the load failed. IsBusy is set to true here and is not cleared in this method.
        /// </summary>
        public override bool Init(DeviceDescriptor deviceDescriptor)
        {
            try
            {
                IsBusy = true;
                Capabilities.Add(CapabilityEnum.CaptureInRam);
                Capabilities.Add(CapabilityEnum.CaptureNoAf);
                Capabilities.Add(CapabilityEnum.LiveView);
                _stillImageDevice = new StillImageDevice(deviceDescriptor.WpdId);
                _stillImageDevice.ConnectToDevice(AppName, 1.0f, 0.0f);

                // Models in this list do not get the RecordMovie capability; all others do.
                if (!new List<string>
                    {
                        "ZV-1",
                        "DSC-RX100M7",
                        "ZV-E10",
                        "ILCE-7RM4A"
                    }.Contains(_stillImageDevice.Model))
                {
                    Capabilities.Add(CapabilityEnum.RecordMovie);
                }
                LiveViewImageZoomRatio = new PropertyValue<long>();

                if (_stillImageDevice != null)
                {
                    _stillImageDevice.DeviceEvent += _stillImageDevice_DeviceEvent;
                }


                DeviceName = _stillImageDevice.Model;
                _bareDeviceName = _stillImageDevice.Model;
                // Adds the prefix unless the model already contains "Sony". For example, "ZV-1"
                // becomes DeviceName "Sony ZV-1", while _bareDeviceName stays "ZV-1".
                if (!DeviceName.Contains("Sony"))
                {
                    DeviceName = "Sony " + DeviceName;
                }

                Manufacturer = _stillImageDevice.Manufacturer;

                IsConnected = true;
                CaptureInSdRam = true;
                var serialNumber = _stillImageDevice.SerialNumber;
                if (serialNumber != null)
                    SerialNumber = serialNumber.TrimStart('0');

                // The live-view wait is skipped here. LiveviewEnabled is only updated from loaded
                // properties, and LoadAllPropertyData has not run yet, so waiting would likely use
                // the whole 50-second timeout unless a property event arrived first.
                ChangeModeToRemoteControl(false);
                try
                {
                    LoadAllPropertyData();

                }
                catch (Exception e)
                {
                    Log.Error("Could not fetch properties", e);

                }

                // Must follow LoadAllPropertyData, because each binding is made only when its code
                // is already a key in _cameraProperties.
                InitProperties();

                Log.Info("Sony camera init complete: " + DeviceName);
            }
            catch (Exception e)
            {
                Log.Error("Error initialize device", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the same fixed command sequence as ChangeModeToRemoteControl except for the second
        /// command. It does not wait for live view and does not write the two extended properties
        /// afterwards.
        /// </summary>
        private void ChangeModeToContentTransfer()
        {
            ExecuteReadDataEx(0x1003);
            ExecuteReadDataEx(0x9210, 1, 1);
            ExecuteReadDataEx(PTP_OC_SONY_SDIO_Connect, new List<uint> { 1, 0, 0 });
            ExecuteReadDataEx(PTP_OC_SONY_SDIO_Connect, new List<uint> { 2, 0, 0 });
            ExecuteReadDataEx(PTP_OC_SONY_SDIO_GetExtDeviceInfo, 300);
            ExecuteReadDataEx(PTP_OC_SONY_SDIO_Connect, new List<uint> { 3, 0, 0 });
        }
        /// <summary>
        /// Runs the session and connect handshake, with connect steps 1, 2 and 3 and the extended
        /// device-info request between steps 2 and 3. It then optionally blocks until live view is
        /// reported on. Finally it writes the photo save destination as 17 and property 0xD269,
        /// which is logged as PcSaveImageFormat, as 2.
        /// </summary>
        private void ChangeModeToRemoteControl(bool waitForLiveViewToEnable = true)
        {
            ExecuteReadDataEx(0x1003);
            ExecuteReadDataEx(0x1002, 1, 1);
            ExecuteReadDataEx(PTP_OC_SONY_SDIO_Connect, new List<uint> {1, 0, 0});
            ExecuteReadDataEx(PTP_OC_SONY_SDIO_Connect, new List<uint> {2, 0, 0});
            ExecuteReadDataEx(PTP_OC_SONY_SDIO_GetExtDeviceInfo, 300);
            ExecuteReadDataEx(PTP_OC_SONY_SDIO_Connect, new List<uint> {3, 0, 0});

            if (waitForLiveViewToEnable)
            {
                WaitUntilLiveviewStarts();
            }

            SetProperty(PTP_OC_SONY_SDIO_SetExtDevicePropValue, BitConverter.GetBytes((ushort)17), PTP_DPC_SONY_SaveDestinationPhotos);
            SetProperty(PTP_OC_SONY_SDIO_SetExtDevicePropValue, BitConverter.GetBytes((ushort)2), 0xD269);
        }
        /// <summary>
        /// Polls every 100 ms for at most 500 tries, about 50 seconds, and returns silently on
        /// timeout. The body runs before the first check, so it sleeps at least 100 ms even when
        /// live view is already on.
        /// </summary>
        private void WaitUntilLiveviewStarts()
        {
            int retries = 500;

            do
            {
                Log.Info("Waiting until live view is on.");
                Thread.Sleep(100);
                retries--;
            } while (!LiveviewEnabled && retries > 0);
        }

        /// <summary>
        /// Models not in the list first wait 1.5 seconds. The camera is then switched to content
        /// transfer mode, and the newest object is looked up by passing 0xB982 to
        /// GetLatestFileObject. Its handle and file name are handed to OnPhotoCapture listeners
        /// exactly as DownloadFile does for photos.
        /// </summary>
        private async Task DownloadLatestFileAsync()
        {
            if (!new List<string>
                {
                    "ILME-FX30",
                    "ILME-FX3",
                    "ZV-E1",
                    "ILME-FX3A"
                }.Contains(_bareDeviceName))
            {
                await Task.Delay(1500);
            }
            
            Log.Debug("SetConnectionToContentTransferMode");
            ChangeModeToContentTransfer();
            int retries = 100;
            // Each pass of SetConnectionToContentTransferMode reloads all properties on success,
            // which is what refreshes LiveviewEnabled for this loop's condition. The loop gives up
            // after 100 passes, roughly 10 seconds plus request time.
            do
            {
                SetConnectionToContentTransferMode();
                retries--;
                await Task.Delay(100);
                Log.Debug("Retrying content transfer mode...");
            } while (LiveviewEnabled && retries > 0);

            Log.Debug("content transfer mode retries: " + retries);
            // The failure is only logged; the lookup of the newest file still runs.
            if (LiveviewEnabled)
            {
                Log.Error("Could not change camera to content transfer mode.");
            }

            var latestObject = GetLatestFileObject(0xB982);

            if (latestObject != null)
            {
                var objectHandle = (uint)latestObject.Handle;

                Log.Debug("file to download: " + latestObject.FileName + " " + objectHandle.ToString("X"));

                PhotoCapturedEventArgs args = new PhotoCapturedEventArgs
                {
                    WiaImageItem = null,
                    EventArgs = new PortableDeviceEventArgs(new PortableDeviceEventType
                    {
                        ObjectHandle = objectHandle
                    }),
                    CameraDevice = this,
                    FileName = latestObject.FileName,
                    Handle = objectHandle
                };
                OnPhotoCapture(this, args);
            }
            else
            {
                Log.Error("No file found!");
            }
        }

        /// <summary>
        /// Video files are recognised by extension, lowered first so ".MP4" matches. They are
        /// pulled with PullContentsFile while holding dc, and the session is then returned to
        /// remote mode without the live-view wait; a failed pull is not raised here. Other files
        /// are read whole into memory and written to filename.
        /// </summary>
        public override void TransferFile(object handle, string filename)
        {
            string extension = Path.GetExtension(filename).ToLower();
            if (extension == ".mp4" || extension == ".mov" || extension == ".m4v" || extension == ".avi")
            {
                lock (dc)
                {
                    TransferProgress = 0;

                    PullContentsFile((uint)handle, filename);
                    Log.Debug("Restarting session in remote mode...");
                    ChangeModeToRemoteControl(false);
                    TransferProgress = 0;
                }

                return;
            }

            // The post-decrement check passes for values 50 down to 1, so the read is attempted up
            // to 51 times, with a 100 ms sleep after each failure.
            int retries = 50;
            MTPDataResponse data;
            do
            {
                lock (dc)
                {
                    // The lock covers only the read, so other device calls can run between
                    // retries. Progress is a percentage: 512 of 2048 bytes gives 25.
                    data = _stillImageDevice.ExecuteReadBigData(0x1009, (total, current) =>
                    {
                        double progress = (double)current / total;
                        TransferProgress = Convert.ToUInt32(progress * 100);
                    }, new[] { (uint)handle });
                } 
                
                if (data != null && data.Data != null)
                {
                    // FileMode.Create overwrites an existing file at the same path.
                    using (BinaryWriter bw = new BinaryWriter(File.Open(filename, FileMode.Create)))
                    {
                        bw.Write(data.Data);
                    }
                }
                else
                {
                    Log.Error("Transfer error code retrying " + data?.ErrorCode.ToString("X"));
                    Thread.Sleep(100);
                }

                if (data != null && data.Data != null)
                {
                    break;
                }
            } while (retries-- > 0);

            TransferProgress = 0;
            // After the last failed try it throws with the last error code, or 0 if no response
            // object came back.
            if (data?.Data == null)
            {
                throw new DeviceException("Unable to transfer file from Sony camera", data?.ErrorCode ?? 0);
            }
        }

        /// <summary>
        /// With retries starting at 0 the loop condition is false after the first pass, so the read
        /// happens once whether it succeeds, fails or throws. Success returns the raw bytes,
        /// including the leading offset that GetLiveViewImage reads. Only the failure and exception
        /// paths reach the _timer.Start and progress reset at the end.
        /// </summary>
        public byte[] TransferFileToStream(object o)
        {
            MTPDataResponse data = new MTPDataResponse();
            int retries = 0;
            do
            {
                try
                {
                    data = _stillImageDevice.ExecuteReadBigData(0x1009, (total, current) =>
                    {
                        double progress = (double)current / total;
                        TransferProgress = Convert.ToUInt32(progress * 100);
                    }, new[] { Convert.ToUInt32(o) });
                    if (data != null && data.Data != null && data.ErrorCode == 0)
                    {
                        if (data.Data.Length > 1012) //remove BL err ack (Payload header 12 bytes + 1000 bytes error ack))
                        {
                            return data.Data;
                        }
                        return null;

                    }
                    else
                    {
                        Log.Error("Transfer error code retrying " + data?.ErrorCode.ToString("X"));
                        Thread.Sleep(100);
                    }
                }
                catch (COMException comexception)
                {
                    Log.Error("Transfer error", comexception);
                    Thread.Sleep(200);
                    retries--;
                }
            } while (retries > 0);
            _timer.Start();
            TransferProgress = 0;
            return null;
        }

        /// <summary>
        /// Requests content transfer mode with parameters 2, 1, 0. A non-OK code is logged and
        /// returns false without a reload. Success reloads every property, so LiveviewEnabled
        /// reflects the new mode.
        /// </summary>
        private bool SetConnectionToContentTransferMode()
        {
            MTPDataResponse value = ExecuteReadDataEx(PTP_OC_SONY_ContentTransferMode, new List<uint>() { 2, 1, 0 }, 100, 0);
            if (value.ErrorCode != PTP_RC_OK)
            {
                Log.Error("CT Mode  0x" + value.ErrorCode.ToString("X"));
                return false;
            }
            LoadAllPropertyData();

            return true;
        }

        /// <summary>
        /// Rejects any mode whose display text contains Movie, Motion or Timelapse. It then forces
        /// drive mode to 1 if needed and sends AutoFocus 2, waits for focus, sends Capture 2, holds
        /// 200 ms, then sends Capture 1 and AutoFocus 1.
        /// </summary>
        public override void CapturePhoto()
        {
            if (Mode.Value.Contains("Movie") || Mode.Value.Contains("Motion") || Mode.Value.Contains("Timelapse"))
            {
                throw new Exception("Photo capture is only possible when camera is set to photo mode.");
            }

            // Throws only when both slots report 10 or fewer shots; slot 1 at 5 and slot 2 at 200
            // still captures. The counts keep their last positive value, because
            // OnDevicePropertyChanged ignores zero.
            if (Media1RemainingShots <= 10 && Media2RemainingShots <= 10)
            {
                throw new Exception("Unable to capture photo. Camera memory card is full.");
            }

            if (_cameraProperties.ContainsKey(PTP_DPC_SONY_DriveMode))
            {
                // Reads the cached value, so a drive-mode change not yet reported by a property
                // event is not seen here.
                var driveMode = Convert.ToInt64(_cameraProperties[PTP_DPC_SONY_DriveMode].Value);
                if (driveMode != 0x00000001)
                {
                    Log.Info("DriveMode is 0x" + driveMode.ToString("X") + ", setting to Single Shot");
                    // The log text calls value 1 single shot; any other cached value is
                    // overwritten before capturing.
                    SetProperty(PTP_OC_SONY_SDIO_SetExtDevicePropValue, BitConverter.GetBytes((uint)0x00000001), PTP_DPC_SONY_DriveMode, -1);
                }
            }

            lock (dc)
            {
                SetProperty(PTP_OC_SONY_SDIO_ControlDevice, BitConverter.GetBytes((ushort)0x0002), PTP_DPC_SONY_AutoFocus, -1);
            }

            // Runs outside the dc lock. LoadAllPropertyData and OnDevicePropertyChanged take dc on
            // another thread to set _focusFound, so holding the lock here would force the full
            // 3-second timeout.
            WaitForFocus();

            lock (dc)
            {
                SetProperty(PTP_OC_SONY_SDIO_ControlDevice, BitConverter.GetBytes((ushort)0x0002), PTP_DPC_SONY_Capture, -1);
            }

            // Keeps the capture value at 2 for 200 ms before both values are returned to 1,
            // capture first and AutoFocus second.
            Thread.Sleep(200);
            lock (dc)
            {
                SetProperty(PTP_OC_SONY_SDIO_ControlDevice, BitConverter.GetBytes((ushort)0x0001), PTP_DPC_SONY_Capture, -1);
                SetProperty(PTP_OC_SONY_SDIO_ControlDevice, BitConverter.GetBytes((ushort)0x0001), PTP_DPC_SONY_AutoFocus, -1);
            }
        }

        /// <summary>
        /// Device removal disconnects and raises OnCameraDisconnected, and the standard WPD add and
        /// remove events are only logged. Any other event is matched by the first four hex
        /// characters of its GUID against the Sony codes.
        /// </summary>
        private void _stillImageDevice_DeviceEvent(object sender, PortableDeviceEventArgs e)
        {
            if (e.EventType.EventGuid == PortableDeviceGuids.WPD_EVENT_DEVICE_REMOVED)
            {
                _stillImageDevice.Disconnect();
                _stillImageDevice.IsConnected = false;
                IsConnected = false;
                OnCameraDisconnected(this, new DisconnectCameraEventArgs
                {
                    StillImageDevice = _stillImageDevice
                });
            }
            else if (e.EventType.EventGuid == PortableDeviceGuids.WPD_EVENT_OBJECT_ADDED)
            {
                Log.Debug("Sony Event: WPD_EVENT_OBJECT_ADDED");
            }
            else if (e.EventType.EventGuid == PortableDeviceGuids.WPD_EVENT_OBJECT_REMOVED)
            {
                Log.Debug("Sony Event: WPD_EVENT_OBJECT_REMOVED");
            }
            else
            {
                switch (e.EventType.EventGuid.ToString().Substring(0, 4))
                {
                    case PTP_EC_Sony_ObjectAdded:
                        Log.Debug("Sony Event: Object Added");
                        break;
                    case PTP_EC_Sony_ObjectRemoved:
                        Log.Debug("Sony Event: Object Removed");
                        break;
                    case PTP_EC_Sony_PropertyChanged:
                        // The reload runs on a background task, so this handler returns without
                        // waiting for the dc lock or the device read. The task is not observed;
                        // LoadAllPropertyData catches its own exceptions and returns false.
                        Task.Factory.StartNew(() =>
                        {
                            return LoadAllPropertyData();
                        }); ;
                        break;
                    default:
                        Log.Debug("Sony Received unknown event " + e.EventType.EventGuid.ToString());
                        break;
                }
            }
        }

        /// <summary>
        /// Reads every property in one request, parses it with SonyPropertyParser and merges each
        /// entry through AddOrUpdateProperty. The read and the merge take dc separately, so another
        /// device call can run between them. It returns false on a missing payload or any
        /// exception.
        /// </summary>
        private bool LoadAllPropertyData()
        {
            try
            {
                MTPDataResponse data;
                lock (dc)
                {
                    data = ExecuteReadDataEx(PTP_OC_SONY_SDIO_GetAllDevicePropInfo);
                }

                if (data?.Data != null)
                {
                    SonyPropertyParser parser = new SonyPropertyParser();
                    // Reloads from several property events are applied one at a time.
                    lock (dc)
                    {
                        foreach (var prop in parser.ParsePropertyData(data.Data))
                        {
                            AddOrUpdateProperty(prop);
                        }
                    }

                    return true;

                }

                return false;
            }
            catch (Exception exception)
            {
                Log.Error("Unable to load Sony camera properties", exception);
                return false;
            }
        }

        /// <summary>
        /// For each supported code present in _cameraProperties, this creates a named
        /// PropertyValue, subscribes Prop_ValueChanged and attaches it with its SonyPropertyValues
        /// table. Codes that are absent leave the base-class property untouched. A
        /// colour-temperature property also turns on custom colour temperature support.
        /// </summary>
        private void InitProperties()
        {
            if (_cameraProperties.ContainsKey(PTP_DPC_ExposureProgramMode))
            {
                Mode = new PropertyValue<long>();
                Mode.Name = "Mode";
                Mode.ValueChanged += Prop_ValueChanged;
                _cameraProperties[PTP_DPC_ExposureProgramMode].Attach(Mode, SonyPropertyValues.ExposureProgramMode);
            }

            if (_cameraProperties.ContainsKey(PTP_DPC_FocusMode))
            {
                FocusMode = new PropertyValue<long>();
                FocusMode.Name = "Focus Mode";
                FocusMode.ValueChanged += Prop_ValueChanged;
                _cameraProperties[PTP_DPC_FocusMode].Attach(FocusMode, SonyPropertyValues.FocusMode);
            }

            if (_cameraProperties.ContainsKey(PTP_DPC_WhiteBalance))
            {
                WhiteBalance = new PropertyValue<long>();
                WhiteBalance.Name = "White Balance";
                WhiteBalance.ValueChanged += Prop_ValueChanged;
                _cameraProperties[PTP_DPC_WhiteBalance].Attach(WhiteBalance,
                    SonyPropertyValues.WhiteBalance);
            }

            if (_cameraProperties.ContainsKey(PTP_DPC_SONY_ShutterSpeed))
            {
                ShutterSpeed = new PropertyValue<long>();
                ShutterSpeed.Name = "Shutter Speed";
                ShutterSpeed.ValueChanged += Prop_ValueChanged;
                _cameraProperties[PTP_DPC_SONY_ShutterSpeed].Attach(ShutterSpeed, SonyPropertyValues.ShutterSpeed);
            }

            if (_cameraProperties.ContainsKey(PTP_DPC_SONY_ISO))
            {
                IsoNumber = new PropertyValue<long>();
                IsoNumber.Name = "Iso";
                IsoNumber.ValueChanged += Prop_ValueChanged;
                _cameraProperties[PTP_DPC_SONY_ISO].Attach(IsoNumber, SonyPropertyValues.Iso);
            }

            if (_cameraProperties.ContainsKey(PTP_DPC_FNumber))
            {
                FNumber = new PropertyValue<long>();
                FNumber.Name = "F Number";
                FNumber.ValueChanged += Prop_ValueChanged;
                _cameraProperties[PTP_DPC_FNumber].Attach(FNumber, SonyPropertyValues.FNumber);
            }

            if (_cameraProperties.ContainsKey(PTP_DPC_SONY_ColorTemp))
            {
                ColorTemperature = new PropertyValue<long>();
                ColorTemperature.Name = "Color Temperature";
                ColorTemperature.ValueChanged += Prop_ValueChanged;
                _cameraProperties[PTP_DPC_SONY_ColorTemp].Attach(ColorTemperature, SonyPropertyValues.ColorTemperature);
                IsCustomColorTemperatureEnabled = true;
                IsMovieColorTemperatureSettingRequired = false;
            }
        }

        /// <summary>
        /// Runs when a bound value changes. The property is found by p.Code, so a code missing from
        /// _cameraProperties throws KeyNotFoundException. The value is encoded with that property's
        /// GetBytesFromValue and written as an extended property.
        /// </summary>
        private void Prop_ValueChanged(object sender, string key, long val)
        {
            var p = (PropertyValue<long>)sender;
            SonyMtpProperty prop = _cameraProperties[p.Code];

            SetProperty(PTP_OC_SONY_SDIO_SetExtDevicePropValue, prop.GetBytesFromValue(val), p.Code);
        }

        /// <summary>
        /// New codes are stored as given and announced. For known codes, string properties are
        /// compared as text, with null treated as "", and only Value is updated. Other types are
        /// compared as Int64 and copy both Value and CameraPossibleValues into the existing object,
        /// so attachments survive. Possible values are therefore not refreshed when the value is
        /// unchanged.
        /// </summary>
        private void AddOrUpdateProperty(SonyMtpProperty property)
        {
            try
            {
                if (_cameraProperties.ContainsKey(property.PropertyCode))
                {
                    if (property.DataTypeCode == SonyMtpProperty.StringType)
                    {
                        //string
                        var prev = _cameraProperties[property.PropertyCode].Value?.ToString() ?? "";
                        var current = property.Value?.ToString() ?? "";

                        if (prev != current)
                        {
                            _cameraProperties[property.PropertyCode].Value = current;
                            OnDevicePropertyChanged(_cameraProperties[property.PropertyCode]);
                        }
                    } else if (Convert.ToInt64(_cameraProperties[property.PropertyCode].Value) != Convert.ToInt64(property.Value))
                    {
                        _cameraProperties[property.PropertyCode].CameraPossibleValues = property.CameraPossibleValues;
                        _cameraProperties[property.PropertyCode].Value = property.Value;
                        OnDevicePropertyChanged(_cameraProperties[property.PropertyCode]);
                    }
                }
                else
                {
                    _cameraProperties.Add(property.PropertyCode, property);
                    OnDevicePropertyChanged(property);
                }
            }
            catch (Exception e)
            {
                // A conversion failure skips only this property; the caller's loop continues with
                // the next one.
                Log.Error(e);
            }


        }

        /// <summary>
        /// Takes dc, which the same thread may already hold from LoadAllPropertyData; the Monitor
        /// lock is reentrant, so this does not block. The attached PropertyValue is refreshed
        /// first, then the code-specific state is updated.
        /// </summary>
        private void OnDevicePropertyChanged(SonyMtpProperty property)
        {
            lock (dc)
            {
                if (property.AttachedCameraProperty != null)
                {
                    property.RefreshAttachedProperty();
                }

                switch (property.PropertyCode)
                {
                    case PTP_DPC_SONY_BatteryLevel:
                        Battery = Convert.ToInt32(property.Value);
                        break;
                    case PTP_DPC_SONY_MediaSlot1RemainingShots:
                        // Zero and negative counts are ignored, so an empty slot keeps its last
                        // positive value.
                        if (Convert.ToInt32(property.Value) > 0)
                        {
                            Media1RemainingShots = Convert.ToInt32(property.Value);
                            Log.Debug("Remaining shots Slot 1: " + Media1RemainingShots);
                        }

                        break;
                    case PTP_DPC_SONY_MediaSlot1RemainingTime:
                        if (Convert.ToInt32(property.Value) > 0)
                        {
                            Media1RemainingTimeSeconds = Convert.ToInt32(property.Value);
                            Log.Debug("Remaining time Slot 1: " +
                                      Math.Floor(Media1RemainingTimeSeconds / 60.0) + " min");
                        }

                        break;
                    case PTP_DPC_SONY_FocusFound:
                        _focusFound = Convert.ToInt32(property.Value) == 0x2;
                        break;
                    case PTP_DPC_SONY_ObjectInMemory:
                        Log.Debug("PTP_DPC_SONY_ObjectInMemory");
                        // The counter is stored before DownloadFile runs, so the same value is not
                        // retried even if no object info is found.
                        uint newObjectInMemoryCounter = Convert.ToUInt32(property.Value);
                        if (newObjectInMemoryCounter == _lastObjectInMemoryCounter)
                        {
                            break;
                        }

                        _lastObjectInMemoryCounter = newObjectInMemoryCounter;
                        DownloadFile(newObjectInMemoryCounter);
                        break;
                    // Value 1 sets LiveviewEnabled to true; every other value sets it to false.
                    case 0xD221:
                        uint newLiveviewEnabled = Convert.ToUInt32(property.Value);
                        LiveviewEnabled = newLiveviewEnabled == 1;
                        break;
                    case PTP_DPC_WhiteBalance:
                        var wbValue = Convert.ToInt64(property.Value);
                        // Value 0x8012 enables the colour-temperature control. This branch never
                        // disables it for other values.
                        DoesColorTemperatureNeedToBeSet = wbValue == 0x8012;
                        if (DoesColorTemperatureNeedToBeSet && ColorTemperature != null)
                        {
                            ColorTemperature.IsEnabled = true;
                        }

                        break;
                    case 0xD269:
                        Log.Info("PcSaveImageFormat changed to: 0x" + Convert.ToUInt32(property.Value).ToString("X"));
                        break;
                    case PTP_DPC_SONY_MediaSlot2RemainingShots:
                        if (Convert.ToInt32(property.Value) > 0)
                        {
                            Media2RemainingShots = Convert.ToInt32(property.Value);
                            // Always true here, because the outer check already requires a
                            // positive value.
                            if (Media2RemainingShots > 0)
                            {
                                Log.Debug("Remaining shots Slot 2: " + Media2RemainingShots);
                            }
                        }

                        break;
                    case PTP_DPC_SONY_MediaSlot2RemainingTime:
                        if (Convert.ToInt32(property.Value) > 0)
                        {
                            Media2RemainingTimeSeconds = Convert.ToInt32(property.Value);

                            Log.Debug("Remaining time Slot 2: " +
                                      Math.Floor(Media2RemainingTimeSeconds / 60.0) + " min");
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Counters 0 and 1 are skipped. Values from 2 to 0x7FFF are used directly as the object
        /// handle, and 0x8000 or above maps to handle 0xFFFFC001. For example, counter 5 gives
        /// handle 5 and counter 0x8001 gives 0xFFFFC001. A null object info ends the call silently.
        /// </summary>
        private void DownloadFile(uint objectInMemoryCounter)
        {
            if (objectInMemoryCounter == 0 || objectInMemoryCounter == 1)
            {
                return;
            }
            uint objectHandle = objectInMemoryCounter;
            if (objectInMemoryCounter >= 0x00008000)
            {
                objectHandle = 0xFFFFC001;
            }
            var fileObject = GetObjectInfo(objectHandle);
            if (fileObject == null)
            {
                return;
            }

            PhotoCapturedEventArgs args = new PhotoCapturedEventArgs
            {
                WiaImageItem = null,
                EventArgs = new PortableDeviceEventArgs(new PortableDeviceEventType
                {
                    ObjectHandle = objectHandle
                }),
                CameraDevice = this,
                FileName = fileObject.FileName,
                Handle = objectHandle
            };
            OnPhotoCapture(this, args);
        }

        /// <summary>
        /// Needs both the camera-reported and the local live-view flags. The lock is tried for only
        /// 10 ms, so a busy transfer makes this skip the frame instead of blocking. The frame is
        /// read from the fixed handle 0xFFFFC002.
        /// </summary>
        public override LiveViewData GetLiveViewImage(bool isAlphaValueSetTo255Required)
        {
            if (!LiveviewEnabled)
            {
                return null;
            }

            if (!_processLiveView)
            {
                return null;
            }
            LiveViewData data = new LiveViewData();
            if (!Monitor.TryEnter(dc, 10))
            {
                return null;
            }
            try
            {
                data.ImageData = TransferFileToStream(0xFFFFC002);
            }
            finally
            {
                Monitor.Exit(dc);
            }

            if (data.ImageData != null)
            {
                // The first four bytes are read little-endian as the offset where the image
                // starts. For example, bytes 08 00 00 00 give an ImageDataPosition of 8.
                var startPoint = data.ImageData[0] | (data.ImageData[1] << 8) | (data.ImageData[2] << 16) | (data.ImageData[3] << 24);
                data.ImageDataPosition = startPoint;
                return data;

            }
            return null;
        }

        /// <summary>
        /// Sends AutoFocus 2, waits for focus, then sends 1. It follows the same order as
        /// CapturePhoto, but does not take dc and does not send the capture steps.
        /// </summary>
        public override void AutoFocus()
        {
            SetProperty(PTP_OC_SONY_SDIO_ControlDevice, BitConverter.GetBytes((ushort) 0x0002), PTP_DPC_SONY_AutoFocus, -1);
            WaitForFocus();
            SetProperty(PTP_OC_SONY_SDIO_ControlDevice, BitConverter.GetBytes((ushort) 0x0001), PTP_DPC_SONY_AutoFocus, -1);
        }

        /// <summary>
        /// Sets the movie control to 2 and returns without waiting for the recording status to
        /// change.
        /// </summary>
        public override void StartRecordMovie()
        {
            Log.Debug("Start RecordMovie");
            SetProperty(PTP_OC_SONY_SDIO_ControlDevice, BitConverter.GetBytes((ushort)0x0002), PTP_DPC_SONY_Movie, -1);
        }

        /// <summary>
        /// Only clears the local flag, so GetLiveViewImage stops returning frames; nothing is sent
        /// to the camera.
        /// </summary>
        public override void StopLiveView(bool forceStop = false)
        {
            _processLiveView = false;
        }

        public override void StartLiveView()
        {
            _processLiveView = true;
        }

        /// <summary>
        /// Stops frame processing and sends movie 1. When the recording-status property is known,
        /// it polls the cached status every 100 ms for up to 10 s, resending the stop command every
        /// 1000 ms. For example, status stays nonzero for 2.5 s, resends happen at 1000 and 2000
        /// ms. A timeout returns without downloading.
        /// </summary>
        public override void StopRecordMovie()
        {
            Log.Debug("Stopping RecordMovie");
            StopLiveView(false);
            SetProperty(PTP_OC_SONY_SDIO_ControlDevice, BitConverter.GetBytes((ushort)0x0001), PTP_DPC_SONY_Movie, -1);

            if (_cameraProperties.ContainsKey(PTP_DPC_SONY_MovieRecordingStatus))
            {
                const int MAX_TOTAL_WAIT_MS = 10000;
                const int POLL_INTERVAL_MS = 100;
                const int RESEND_INTERVAL_MS = 1000;

                int elapsed = 0;
                int sinceLastResend = 0;
                uint status;

                do
                {
                    // This cached value changes only when a property reload runs, such as the one
                    // started by a property-changed event.
                    status = Convert.ToUInt32(_cameraProperties[PTP_DPC_SONY_MovieRecordingStatus].Value);
                    if (status != 0)
                    {
                        Log.Debug("MovieRecordingStatus (0xD21D): 0x" + status.ToString("X") + " - waiting for stop...");
                        Thread.Sleep(POLL_INTERVAL_MS);
                        elapsed += POLL_INTERVAL_MS;
                        sinceLastResend += POLL_INTERVAL_MS;

                        if (sinceLastResend >= RESEND_INTERVAL_MS)
                        {
                            Log.Debug("Reissuing stop recording command");
                            SetProperty(PTP_OC_SONY_SDIO_ControlDevice, BitConverter.GetBytes((ushort)0x0001), PTP_DPC_SONY_Movie, -1);
                            sinceLastResend = 0;
                        }
                    }
                } while (status != 0 && elapsed < MAX_TOTAL_WAIT_MS);

                Log.Debug("MovieRecordingStatus (0xD21D): 0x" + status.ToString("X") + " after " + elapsed + "ms");
                if (status != 0)
                {
                    Log.Error("Recording did not stop after " + MAX_TOTAL_WAIT_MS + "ms, aborting video download.");
                    return;
                }
            }

            // Starts the download without awaiting it, so this method returns before the file is
            // found; only a faulted task is logged.
            DownloadLatestFileAsync().ContinueWith(task => Log.Error("Sony video download failed", task.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Returns at once when FocusMode's numeric value is 1. Otherwise it clears _focusFound and
        /// checks it every 1 ms for up to 3 seconds, returning the same way whether or not focus
        /// was found.
        /// </summary>
        private void WaitForFocus()
        {
            if (FocusMode.NumericValue == 1)
            {
                return;
            }
            _focusFound = false;
            DateTime start = DateTime.Now;
            while ((DateTime.Now - start).TotalMilliseconds < 3000)
            {
                if (_focusFound)
                {
                    break;
                }

                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Reads the object with four parameters, where the plain read passes one, and writes it to
        /// saveToPath. As in TransferFile, it makes up to 51 attempts with exceptions caught per
        /// attempt. After the last failure it returns without throwing, and no file is written.
        /// </summary>
        public void PullContentsFile(UInt32 fileHandle, string saveToPath)
        {
            Log.Debug("Save to: " + saveToPath + " Handle: " + fileHandle.ToString("X"));

            MTPDataResponse data;
            int retries = 50;
            do
            {
                try
                {
                    // Progress uses the same percentage mapping as TransferFile: 1000 of 4000
                    // bytes gives 25.
                    data = _stillImageDevice.ExecuteReadBigData(0x1009, (total, current) =>
                    {
                        double progress = (double)current / total;
                        TransferProgress = Convert.ToUInt32(progress * 100);
                    }, new uint[] { fileHandle, 0, 0, 0x8000000 });
                }
                catch (Exception e)
                {
                    Log.Error("Exception in reading file", e);
                    data = null;
                }

                if (data?.Data != null)
                {
                    using (BinaryWriter bw = new BinaryWriter(File.Open(saveToPath, FileMode.Create)))
                    {
                        bw.Write(data.Data);
                    }
                }
                else
                {
                    Log.Error("Transfer error code retrying " + data?.ErrorCode.ToString("X"));
                    Thread.Sleep(100);
                }

                if (data != null && data.Data != null)
                {
                    break;
                }
            } while (retries-- > 0);
        }

        /// <summary>
        /// Capture is never blocked here. A movie is blocked only when slot 1 has between 1 and 120
        /// seconds left: 90 returns "LabelNoFreeAreaInCard", while 0 or 121 returns "". Slot 2 is
        /// only logged. Other operations throw ArgumentOutOfRangeException.
        /// </summary>
        public override string GetProhibitionCondition(OperationEnum operationEnum)
        {
            switch (operationEnum)
            {
                case OperationEnum.Capture:

                    return "";
                case OperationEnum.RecordMovie:
                    if (Media1RemainingTimeSeconds <= 120 && Media1RemainingTimeSeconds != 0)
                    {
                        Log.Error("MediaRemainingTimeMinutes: Slot 1:" +
                                  Math.Floor(Media1RemainingTimeSeconds / 60.0) + " min. Slot 2: " +
                                  Math.Floor(Media2RemainingTimeSeconds / 60.0) + " min");
                        return "LabelNoFreeAreaInCard";
                    }

                    return "";

                default:
                    throw new ArgumentOutOfRangeException(nameof(operationEnum));
            }
        }

    }


}
