using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Threading;
using CameraControl.Devices;
using CameraControl.Devices.Classes;
using PortableDeviceLib;

namespace CameraControl.Devices.Sony
{
    /// <summary>
    /// Sony camera driver speaking the MTP/PTP extension: SDIO handshake, shutter/AF release
    /// through the control-device command, capture read back through the captured-image object
    /// handle, and host-polled property state and live-view feed.
    /// </summary>
    public class SonyMtpCamera : BaseMTPCamera
    {
        // generic PTP operations that start the Sony MTP session
        private const uint PTP_OP_OpenSession = 0x1002;
        private const uint PTP_OP_CloseSession = 0x1003;

        // Sony SDIO / device-property operations
        private const uint SONY_OP_SDIOConnect = 0x9201;
        private const uint SONY_OP_SDIOGetExtDeviceInfo = 0x9202;
        private const uint SONY_OP_SetExtDevicePropValue = 0x9205;
        private const uint SONY_OP_ControlDevice = 0x9207;
        private const uint SONY_OP_GetAllExtDevicePropInfo = 0x9209;
        private const uint SONY_SDIO_VERSION = 300;

        // Sony device property codes
        private const ushort SONY_DPC_Autofocus = 0xD2C1;
        private const ushort SONY_DPC_Capture = 0xD2C2;
        private const ushort SONY_DPC_FocusFound = 0xD213;
        private const ushort SONY_DPC_ObjectInMemory = 0xD215;
        private const ushort SONY_DPC_BatteryLevel = 0xD218;
        private const ushort SONY_DPC_LiveViewStatus = 0xD221;
        private const ushort SONY_DPC_StoreDestination = 0xD222;
        private const ushort SONY_DPC_Media1RemainingShots = 0xD249;
        private const ushort SONY_DPC_Media2RemainingShots = 0xD257;
        private const ushort SONY_DPC_PcSaveImageFormat = 0xD269;

        // exposure and mode device properties
        private const ushort PTP_DPC_FNumber = 0x5007;        // stored /100
        private const ushort PTP_DPC_FocusMode = 0x500A;
        private const ushort PTP_DPC_ExposureProgramMode = 0x500E;
        private const ushort PTP_DPC_StillCaptureMode = 0x5013;
        private const ushort SONY_DPC_ShutterSpeed = 0xD20D;  // UInt32: hi16/lo16 = numerator/denominator seconds
        private const ushort SONY_DPC_IsoSpeed = 0xD21E;      // UInt32 sensitivity; 0xFFFFFF = AUTO

        private const uint SONY_ISO_AUTO = 0xFFFFFF;

        // Sony enumerations
        private const ushort SONY_VAL_StoreDestination_HostAndCard = 0x0011;
        private const ushort SONY_VAL_PcSaveImageFormat_Jpeg = 0x02;
        private const long SONY_VAL_FocusFound_Locked = 2;

        // special object handles (Sony 0xFFFFC... range)
        private const uint SONY_HANDLE_CapturedImage = 0xFFFFC001;
        private const uint SONY_HANDLE_LiveView = 0xFFFFC002;

        // Sony control-device states
        private const ushort SONY_CTRL_Down = 0x0002;
        private const ushort SONY_CTRL_Up = 0x0001;

        // shutter press length; long enough for the body to actually expose the frame
        private const int SHUTTER_HOLD_MS = 200;

        // PTP data type codes
        private const ushort PTP_TYPE_INT8 = 0x0001;
        private const ushort PTP_TYPE_UINT8 = 0x0002;
        private const ushort PTP_TYPE_INT16 = 0x0003;
        private const ushort PTP_TYPE_UINT16 = 0x0004;
        private const ushort PTP_TYPE_INT32 = 0x0005;
        private const ushort PTP_TYPE_UINT32 = 0x0006;
        private const ushort PTP_TYPE_INT64 = 0x0007;
        private const ushort PTP_TYPE_UINT64 = 0x0008;

        private bool _liveViewOn;
        private bool _liveViewStatusKnown;
        private bool _liveViewEnabled;

        private bool _objectCounterPrimed;
        private uint _lastObjectInMemory;
        private bool _pendingCapturedImage;
        private bool _captureWaiterActive;

        private bool _mediaStateReported;
        private long _media1RemainingShots;
        private long _media2RemainingShots;

        // current value of every property the device has reported, keyed by property code
        private readonly Dictionary<ushort, long> _properties = new Dictionary<ushort, long>();
        // MTP data type code of every property the device has reported
        private readonly Dictionary<ushort, ushort> _propertyTypes = new Dictionary<ushort, ushort>();
        // enumerated value set of every property the device has reported
        private readonly Dictionary<ushort, List<long>> _propertyEnumValues = new Dictionary<ushort, List<long>>();
        // raw enumerated sets already mapped onto the exposure property lists
        private readonly Dictionary<ushort, string> _exposureValueSignatures = new Dictionary<ushort, string>();

        public SonyMtpCamera()
        {
            FNumber = new PropertyValue<long>
            {
                Name = "FNumber",
                IsEnabled = false
            };
            FNumber.ValueChanged += delegate(object sender, string key, long val)
            {
                lock (cu)
                    SetSonyProperty(PTP_DPC_FNumber, val);
            };
            ShutterSpeed = new PropertyValue<long>
            {
                Name = "ShutterSpeed",
                IsEnabled = false
            };
            ShutterSpeed.ValueChanged += delegate(object sender, string key, long val)
            {
                lock (cu)
                    SetSonyProperty(SONY_DPC_ShutterSpeed, val);
            };
            IsoNumber = new PropertyValue<long>
            {
                Name = "IsoNumber",
                IsEnabled = false
            };
            IsoNumber.ValueChanged += delegate(object sender, string key, long val)
            {
                lock (cu)
                    SetSonyProperty(SONY_DPC_IsoSpeed, val);
            };
            Mode = new PropertyValue<long>
            {
                Name = "Mode",
                IsEnabled = false
            };
        }

        public override bool Init(DeviceDescriptor deviceDescriptor)
        {
            var result = base.Init(deviceDescriptor);
            Capabilities.Add(CapabilityEnum.LiveView);
            Capabilities.Add(CapabilityEnum.CaptureNoAf);
            Capabilities.Add(CapabilityEnum.CaptureInRam);
            try
            {
                SonyConnect();
                lock (cu)
                {
                    RefreshPropertiesLocked();
                    ProcessPropertyStateLocked(false);
                }
                ConfigureCaptureTarget();
                WaitForLiveViewReady(5000);
                _timer.Interval = 200;
                _timer.Elapsed += OnStatePollTimerElapsed;
                _timer.Start();
            }
            catch (Exception ex)
            {
                Log.Error("Sony: initialisation failed", ex);
            }
            return result;
        }

        /// <summary>
        /// Opens a PTP session and registers the host for the Sony shooting extensions.
        /// </summary>
        private void SonyConnect()
        {
            lock (cu)
            {
                // close any session left over from an earlier connection (the body may still
                // consider it open, in which case it would not answer OpenSession)
                ExecuteReadDataEx(PTP_OP_CloseSession);
                ExecuteReadDataEx(PTP_OP_OpenSession, 1);
                // The three SDIOConnect phases run in order 1, 2, then 3 after the extension info
                // request at protocol version 300; the body enables the shooting extensions only
                // after the full sequence.
                ExecuteReadDataEx(SONY_OP_SDIOConnect, 1, 0, 0, 100, 0);
                ExecuteReadDataEx(SONY_OP_SDIOConnect, 2, 0, 0, 100, 0);
                ExecuteReadDataEx(SONY_OP_SDIOGetExtDeviceInfo, SONY_SDIO_VERSION);
                ExecuteReadDataEx(SONY_OP_SDIOConnect, 3, 0, 0, 100, 0);
            }
        }

        /// <summary>
        /// Routes every captured frame to the host as well as the card, saved as JPEG.
        /// </summary>
        private void ConfigureCaptureTarget()
        {
            try
            {
                SetSonyProperty(SONY_DPC_StoreDestination, SONY_VAL_StoreDestination_HostAndCard);
            }
            catch (Exception ex)
            {
                Log.Debug("Sony: store destination could not be set", ex);
            }
            try
            {
                SetSonyProperty(SONY_DPC_PcSaveImageFormat, SONY_VAL_PcSaveImageFormat_Jpeg);
            }
            catch (Exception ex)
            {
                Log.Debug("Sony: PC save image format could not be set", ex);
            }
        }

        /// <summary>
        /// Reads the full extended-property state (values plus enumerated sets) from the body.
        /// Must run while the caller holds cu.
        /// </summary>
        private bool RefreshPropertiesLocked()
        {
            MTPDataResponse response = ExecuteReadDataEx(SONY_OP_GetAllExtDevicePropInfo);
            byte[] data = response.Data;
            if (data == null || data.Length < 8)
                return false;
            try
            {
                // The block opens with a 64-bit entry count; each entry is code(2), type(2),
                // get/set and visibility bytes, then default and current values of the type's
                // size, a form flag and the form data.
                long count = BitConverter.ToInt64(data, 0);
                int position = 8;
                for (long i = 0; i < count; i++)
                {
                    if (position + 6 > data.Length)
                        break;
                    ushort propertyCode = BitConverter.ToUInt16(data, position);
                    ushort dataType = BitConverter.ToUInt16(data, position + 2);
                    position += 6; // code + type + get/set and visibility bytes
                    int valueSize = DataTypeSize(dataType);
                    // An unknown data type has no size, so the rest of the block cannot be walked;
                    // parsing stops and keeps what was read so far.
                    if (valueSize <= 0 || position + 2 * valueSize + 1 > data.Length)
                        break;
                    position += valueSize; // factory default value
                    long currentValue = ReadValueAt(data, position, dataType);
                    position += valueSize;
                    byte getSetFlag = data[position];
                    position++;
                    // Form flag 1 is a range (min, max, step), 2 is an enumeration prefixed by a
                    // 16-bit count; any other value carries no form data.
                    if (getSetFlag == 1)
                    {
                        if (position + 3 * valueSize > data.Length)
                            break;
                        position += 3 * valueSize; // range min/max/step, not needed
                    }
                    else if (getSetFlag == 2)
                    {
                        if (position + 2 > data.Length)
                            break;
                        int valueCount = BitConverter.ToUInt16(data, position);
                        position += 2;
                        // A truncated enumeration stops the parse instead of reading past the
                        // buffer; entries before it stay cached.
                        if (position + valueCount * valueSize > data.Length)
                            break;
                        List<long> enumeration = new List<long>(valueCount);
                        for (int j = 0; j < valueCount; j++)
                            enumeration.Add(ReadValueAt(data, position + j * valueSize, dataType));
                        position += valueCount * valueSize;
                        _propertyEnumValues[propertyCode] = enumeration;
                    }
                    // Properties without an enumeration keep any earlier enumerated set, since
                    // only a new set overwrites the dictionary entry.
                    _properties[propertyCode] = currentValue;
                    _propertyTypes[propertyCode] = dataType;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("Sony: property block parse failed", ex);
                return false;
            }
        }

        private static int DataTypeSize(ushort dataType)
        {
            switch (dataType)
            {
                case PTP_TYPE_INT8:
                case PTP_TYPE_UINT8:
                    return 1;
                case PTP_TYPE_INT16:
                case PTP_TYPE_UINT16:
                    return 2;
                case PTP_TYPE_INT32:
                case PTP_TYPE_UINT32:
                    return 4;
                case PTP_TYPE_INT64:
                case PTP_TYPE_UINT64:
                    return 8;
                default:
                    return -1;
            }
        }

        private static long ReadValueAt(byte[] data, int offset, ushort dataType)
        {
            switch (dataType)
            {
                case PTP_TYPE_INT8:
                    return unchecked((sbyte)data[offset]);
                case PTP_TYPE_UINT8:
                    return data[offset];
                case PTP_TYPE_INT16:
                    return BitConverter.ToInt16(data, offset);
                case PTP_TYPE_UINT16:
                    return BitConverter.ToUInt16(data, offset);
                case PTP_TYPE_INT32:
                    return BitConverter.ToInt32(data, offset);
                case PTP_TYPE_UINT32:
                    return BitConverter.ToUInt32(data, offset);
                case PTP_TYPE_INT64:
                    return BitConverter.ToInt64(data, offset);
                case PTP_TYPE_UINT64:
                    return unchecked((long)BitConverter.ToUInt64(data, offset));
                default:
                    return 0;
            }
        }

        private bool TryGetProperty(ushort code, out long value)
        {
            return _properties.TryGetValue(code, out value);
        }

        /// <summary>
        /// Applies the status part of the cached property table: battery, live view, card
        /// readiness and finished exposures (signalled through the object-in-memory property).
        /// Must run while the caller holds cu.
        /// </summary>
        private void ProcessPropertyStateLocked(bool fireCaptureEvents)
        {
            long value;
            if (TryGetProperty(SONY_DPC_BatteryLevel, out value))
            {
                if (value >= 0 && value <= 100)
                    Battery = (int)value;
            }
            if (TryGetProperty(SONY_DPC_LiveViewStatus, out value))
            {
                _liveViewStatusKnown = true;
                _liveViewEnabled = value == 1;
            }
            if (TryGetProperty(SONY_DPC_Media1RemainingShots, out value))
            {
                _media1RemainingShots = value;
                if (value > 0)
                    _mediaStateReported = true;
            }
            if (TryGetProperty(SONY_DPC_Media2RemainingShots, out value))
            {
                _media2RemainingShots = value;
                if (value > 0)
                    _mediaStateReported = true;
            }
            if (TryGetProperty(SONY_DPC_ObjectInMemory, out value))
            {
                // The counter is compared as a 32-bit value; the first reading only primes the
                // baseline so an existing buffered frame does not fire a capture event at startup.
                uint objectCount = (uint)value;
                if (!_objectCounterPrimed)
                {
                    _objectCounterPrimed = true;
                    _lastObjectInMemory = objectCount;
                }
                else if (objectCount != _lastObjectInMemory)
                {
                    _lastObjectInMemory = objectCount;
                    // a changed counter above 0x8000 means a buffered frame is ready: fire the
                    // capture event now if requested, otherwise park it for the capture wait.
                    // 0x8000 itself is the emptied buffer, and it and lower values are ignored.
                    if (objectCount > 0x8000)
                    {
                        _pendingCapturedImage = true;
                        // While a capture is waiting, the flag stays set so the waiting capture
                        // claims the frame and no duplicate event fires from the poll.
                        if (fireCaptureEvents && !_captureWaiterActive)
                        {
                            _pendingCapturedImage = false;
                            FireCapturedPhotoEvent();
                        }
                    }
                }
            }
            SyncExposurePropertiesLocked();
        }

        /// <summary>
        /// Keeps the exposure and mode properties in line with the cached camera state: the
        /// enumerated value lists become the selectable values and the current body value is
        /// shown as the matching entry. Must run while the caller holds cu.
        /// </summary>
        private void SyncExposurePropertiesLocked()
        {
            SyncExposurePropertyLocked(FNumber, PTP_DPC_FNumber, v => FormatFNumber(v), null, null);
            SyncExposurePropertyLocked(ShutterSpeed, SONY_DPC_ShutterSpeed, v => FormatShutterSpeed(v), null, null);
            SyncExposurePropertyLocked(
                IsoNumber,
                SONY_DPC_IsoSpeed,
                v => FormatIso(v),
                raw => ((uint)raw >> 24) == 0,
                raw =>
                {
                    uint iso = (uint)raw;
                    // The current value is masked to the low 24 bits so it matches a list entry,
                    // except AUTO which is kept whole; e.g. 0x01000190 becomes 0x190 (400).
                    return iso == SONY_ISO_AUTO ? iso : iso & 0x00FFFFFF;
                });
            SyncModePropertyLocked();
        }

        /// <summary>
        /// Mirrors one exposure property: the camera-reported enumerated set is the selectable
        /// value table, and a changed set replaces the old entries rather than merging into them.
        /// cu is already held by the caller.
        /// </summary>
        private void SyncExposurePropertyLocked(PropertyValue<long> property, ushort code, Func<long, string> format,
                                                Func<long, bool> include, Func<long, long> normalizeCurrent)
        {
            if (property == null)
                return;
            try
            {
                if (_propertyEnumValues.TryGetValue(code, out List<long> enumeration) && enumeration.Count > 0)
                {
                    List<long> selectable = new List<long>(enumeration.Count);
                    foreach (long raw in enumeration)
                    {
                        if (include == null || include(raw))
                            selectable.Add(raw);
                    }
                    // The joined raw values act as a change signature, so the UI list is only
                    // rebuilt when the camera's set actually changes, not on every 200 ms poll.
                    string signature = string.Join(",", selectable);
                    if (!_exposureValueSignatures.TryGetValue(code, out string previousSignature) || previousSignature != signature)
                    {
                        _exposureValueSignatures[code] = signature;
                        property.Clear(false);
                        foreach (long raw in selectable)
                            property.AddValues(format(raw), raw);
                        property.ReloadValues();
                        // An empty filtered set leaves the property disabled so the user cannot
                        // pick a value the body does not offer.
                        property.IsEnabled = selectable.Count > 0;
                    }
                }
                // current value
                if (TryGetProperty(code, out long current))
                {
                    if (normalizeCurrent != null)
                        current = normalizeCurrent(current);
                    // The false argument is assumed to suppress ValueChanged; otherwise mirroring
                    // the body value would write it straight back through SetSonyProperty.
                    property.SetValue(current, false);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Sony: exposure property 0x" + code.ToString("X4") + " sync failed", ex);
            }
        }

        private void SyncModePropertyLocked()
        {
            if (Mode == null || !TryGetProperty(PTP_DPC_ExposureProgramMode, out long raw))
                return;
            try
            {
                string name = FormatExposureProgramMode(raw);
                // Mode is rebuilt with a single entry only when the displayed name differs,
                // keeping it a read-only indicator of the body's program mode.
                if (Mode.Value != name)
                {
                    Mode.Clear(false);
                    Mode.AddValues(name, raw);
                    Mode.ReloadValues();
                    Mode.SetValue(raw, false);
                    Mode.IsEnabled = false; // read-only bind on Sony bodies
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Sony: exposure program sync failed", ex);
            }
        }

        // stored number is 100x the aperture value
        private static string FormatFNumber(long raw)
        {
            if (raw <= 0)
                return raw.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Example: raw 560 shows as "f/5.6", raw 1100 as "f/11".
            return "f/" + (raw / 100.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        // stored number packs the numerator in the high 16 bits and the denominator in the low 16 bits
        private static string FormatShutterSpeed(long raw)
        {
            uint packed = (uint)raw;
            // Zero packs no fraction and is shown as Bulb.
            if (packed == 0)
                return "Bulb";
            int numerator = (int)(packed >> 16);
            int denominator = (int)(packed & 0xFFFF);
            if (denominator == 0)
                return raw.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Example: 0x000A0001 (10/1) shows as 10", 0x00010FA0 (1/4000) shows as 1/4000.
            if (numerator >= denominator)
                return ((double)numerator / (double)denominator).ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture) + "\"";
            return numerator.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + denominator.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // low 24 bits hold the sensitivity; 0xFFFFFF denotes AUTO
        private static string FormatIso(long raw)
        {
            uint iso = (uint)raw;
            if (iso == SONY_ISO_AUTO)
                return "Auto";
            return (iso & 0x00FFFFFF).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // exposure-program enumeration
        private static string FormatExposureProgramMode(long raw)
        {
            switch ((ushort)raw)
            {
                case 0x0001: return "M";
                case 0x0002: return "P";
                case 0x0003: return "A";
                case 0x0004: return "S";
                case 0x8000: return "Auto";
                case 0x8001: return "Auto+";
                default: return "0x" + raw.ToString("X4");
            }
        }

        private void OnStatePollTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The busy flag drops overlapping ticks; the short TryEnter keeps a tick from stalling
            // behind a capture or property write holding cu.
            if (_eventIsbusy || !IsConnected)
                return;
            _eventIsbusy = true;
            try
            {
                if (!Monitor.TryEnter(cu, 10))
                    return;
                try
                {
                    RefreshPropertiesLocked();
                    ProcessPropertyStateLocked(true);
                }
                finally
                {
                    Monitor.Exit(cu);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Sony: state poll failed", ex);
            }
            finally
            {
                _eventIsbusy = false;
            }
        }

        private void SetSonyProperty(ushort propertyCode, long value)
        {
            if (!_propertyTypes.TryGetValue(propertyCode, out ushort dataType))
                dataType = PTP_TYPE_UINT16;
            byte[] payload;
            // Widths 1, 4 and 8 get exact payloads; 2 and any unknown size fall to the 16-bit
            // default.
            switch (DataTypeSize(dataType))
            {
                case 1:
                    payload = new[] { (byte)value };
                    break;
                case 4:
                    payload = BitConverter.GetBytes((uint)value);
                    break;
                case 8:
                    payload = BitConverter.GetBytes((ulong)value);
                    break;
                default:
                    payload = BitConverter.GetBytes((ushort)value);
                    break;
            }
            SetProperty(SONY_OP_SetExtDevicePropValue, payload, (uint)propertyCode);
        }

        private void ControlDevice(ushort propertyCode, ushort value)
        {
            byte[] payload = BitConverter.GetBytes(value);
            SetProperty(SONY_OP_ControlDevice, payload, (uint)propertyCode);
        }

        public override void CapturePhoto()
        {
            CaptureInternal(true);
        }

        public override void CapturePhotoNoAf()
        {
            CaptureInternal(false);
        }

        private void CaptureInternal(bool useAutofocus)
        {
            // cu is held for the whole sequence so no poll, live-view fetch or property write
            // interleaves with the button presses.
            Monitor.Enter(cu);
            bool timerWasRunning = _timer.Enabled;
            // The poll timer is paused so its ticks do not contend for cu or claim the new frame;
            // it restarts only if it was running before.
            _timer.Stop();
            _captureWaiterActive = true;
            try
            {
                IsBusy = true;
                // fresh snapshot so the AF gating works off current state, not the periodic one
                RefreshPropertiesLocked();
                ProcessPropertyStateLocked(false);
                // Clearing the flag after the fresh snapshot discards any frame seen before this
                // press, so the wait below only reacts to this exposure.
                _pendingCapturedImage = false;

                // gate on current body state before touching anything (bodies that do not
                // report a value stay ungated)
                GuardMemoryCardLocked();
                EnsureSingleShotDriveModeLocked();

                if (useAutofocus)
                {
                    // half-press to AF and wait for the lock
                    ControlDevice(SONY_DPC_Autofocus, SONY_CTRL_Down);
                    WaitForFocusLocked(2500);
                }
                // full-press
                ControlDevice(SONY_DPC_Capture, SONY_CTRL_Down);
                // The shutter must stay down long enough for the body to register the exposure
                // before the release.
                Thread.Sleep(SHUTTER_HOLD_MS);
                // release the full-press
                ControlDevice(SONY_DPC_Capture, SONY_CTRL_Up);
                // The AF button is released after the shutter so focus stays locked through the
                // exposure.
                if (useAutofocus)
                    ControlDevice(SONY_DPC_Autofocus, SONY_CTRL_Up);

                if (WaitForCapturedImageLocked(10000, out string fileName))
                {
                    FireCapturedPhotoEvent(fileName);
                }
                else
                {
                    Log.Error("Sony: no image appeared in the camera buffer after capture");
                }
            }
            catch
            {
                IsBusy = false;
                throw;
            }
            finally
            {
                IsBusy = false;
                _captureWaiterActive = false;
                if (timerWasRunning)
                    _timer.Start();
                Monitor.Exit(cu);
            }
        }

        /// <summary>
        /// Switches the drive mode to StillCaptureMode_SingleShoot(1) when the body reports
        /// any other value.
        /// </summary>
        private void EnsureSingleShotDriveModeLocked()
        {
            if (!TryGetProperty(PTP_DPC_StillCaptureMode, out long mode) || mode == 0x0001)
                return;
            Log.Info("Sony: drive mode is 0x" + mode.ToString("X") + ", switching to single shot");
            try
            {
                SetSonyProperty(PTP_DPC_StillCaptureMode, 0x0001);
                // Short settle so the body applies the drive mode before the shutter is pressed.
                Thread.Sleep(150);
            }
            catch (Exception ex)
            {
                Log.Debug("Sony: drive mode could not be changed", ex);
            }
        }

        /// <summary>
        /// A full memory card would leave the capture waiting for an image that never arrives.
        /// Throws when the body reports zero remaining shots.
        /// </summary>
        private void GuardMemoryCardLocked()
        {
            if (!_mediaStateReported)
                return;
            if (_media1RemainingShots > 0 || _media2RemainingShots > 0)
                return;
            throw new DeviceException("Sony: memory card is full - no remaining shots reported.");
        }

        /// <summary>
        /// Waits for the AF confirmation that gates the shutter. Manual focus skips the wait;
        /// bodies without the FocusFound property get a fixed settle instead.
        /// </summary>
        private void WaitForFocusLocked(int timeoutMs)
        {
            // manual focus: nothing to wait for
            if (TryGetProperty(PTP_DPC_FocusMode, out long focusMode) && focusMode == 0x0001)
                return;
            if (!TryGetProperty(SONY_DPC_FocusFound, out long focusState))
            {
                // Without a FocusFound report there is no lock to poll, so a fixed delay stands in
                // for it.
                Thread.Sleep(350);
                return;
            }
            DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < deadline)
            {
                RefreshPropertiesLocked();
                if (TryGetProperty(SONY_DPC_FocusFound, out focusState) && focusState == SONY_VAL_FocusFound_Locked)
                    return;
                Thread.Sleep(40);
            }
            // A timeout does not abort; the shutter fires unfocused rather than failing the
            // capture.
            Log.Info("Sony: focus was not confirmed within " + timeoutMs + " ms - capturing anyway");
        }

        /// <summary>
        /// Waits for the body to report the captured frame in its buffer by polling the
        /// object-in-memory property. After a short delay a direct buffer probe is tried too.
        /// </summary>
        private bool WaitForCapturedImageLocked(int timeoutMs, out string fileName)
        {
            fileName = null;
            DateTime start = DateTime.Now;
            DateTime deadline = start.AddMilliseconds(timeoutMs);
            while (DateTime.Now < deadline)
            {
                RefreshPropertiesLocked();
                ProcessPropertyStateLocked(false);
                if (_pendingCapturedImage)
                {
                    _pendingCapturedImage = false;
                    fileName = ReadCapturedImageFileName();
                    return true;
                }
                // The direct probe only starts after 800 ms, giving the counter path a chance
                // first; it also catches bodies whose counter never crosses 0x8000.
                if ((DateTime.Now - start).TotalMilliseconds > 800 &&
                    TryGetBufferedImageInfo(out string bufferedFileName))
                {
                    fileName = bufferedFileName;
                    return true;
                }
                Thread.Sleep(80);
            }
            return false;
        }

        /// <summary>
        /// Probes the special captured-image handle; the body answers with the object info
        /// (including the file name) once an image is buffered, an error or an empty object
        /// means nothing is buffered yet.
        /// </summary>
        private bool TryGetBufferedImageInfo(out string fileName)
        {
            fileName = null;
            try
            {
                MTPDataResponse response = ExecuteReadDataEx(CONST_CMD_GetObjectInfo, SONY_HANDLE_CapturedImage);
                // 53 bytes is the minimum to reach the filename length byte at offset 52 and its
                // first character.
                if (response.ErrorCode != CONST_CR_Ok || response.Data == null || response.Data.Length < 53)
                    return false;
                uint objectSize = BitConverter.ToUInt32(response.Data, 8);
                // A zero compressed size at offset 8 means the handle answered but nothing is
                // buffered.
                if (objectSize == 0)
                    return false;
                fileName = ParseObjectInfoFileName(response.Data);
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("Sony: buffered image probe failed", ex);
                return false;
            }
        }

        private string ReadCapturedImageFileName()
        {
            string fileName;
            TryGetBufferedImageInfo(out fileName);
            return fileName;
        }

        private static string ParseObjectInfoFileName(byte[] data)
        {
            // PTP ObjectInfo dataset: storage id 4, format 2, protection 2, compressed size 4,
            // thumb format 2, thumb compressed size 4, thumb width/height 8, image width/height/
            // bit depth 12, parent 4, association type 2, association description 4, sequence
            // number 4 - the filename length byte starts at offset 52.
            try
            {
                int filenameLength = data[52];
                // The length counts UTF-16 characters including the terminator; a length of 0 or 1
                // means no name, and the check keeps the read inside the buffer.
                if (filenameLength <= 1 || 53 + filenameLength * 2 > data.Length)
                    return null;
                var fileName = System.Text.Encoding.Unicode.GetString(data, 53, (filenameLength - 1) * 2);
                int nulChar = fileName.IndexOf('\0');
                if (nulChar >= 0)
                    fileName = fileName.Substring(0, nulChar);
                return string.IsNullOrEmpty(fileName) ? null : fileName;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void FireCapturedPhotoEvent()
        {
            FireCapturedPhotoEvent(ReadCapturedImageFileName());
        }

        private void FireCapturedPhotoEvent(string fileName)
        {
            PhotoCapturedEventArgs args = new PhotoCapturedEventArgs
            {
                WiaImageItem = null,
                EventArgs = new DeviceEventArgs { Code = CONST_Event_ObjectAddedInSdram },
                CameraDevice = this,
                FileName = string.IsNullOrEmpty(fileName) ? "capture.jpg" : fileName,
                Handle = SONY_HANDLE_CapturedImage
            };
            OnPhotoCapture(this, args);
        }

        public override void StartLiveView()
        {
            lock (cu)
            {
                RefreshPropertiesLocked();
                ProcessPropertyStateLocked(false);
            }
            // live view is accepted even if the body never reports it ready
            WaitForLiveViewReady(3000);
            _liveViewOn = true;
        }

        public override void StopLiveView()
        {
            _liveViewOn = false;
        }

        /// <summary>
        /// Waits for the body to report live view as enabled, when it reports that status at all.
        /// </summary>
        private void WaitForLiveViewReady(int timeoutMs)
        {
            if (!_liveViewStatusKnown)
                return;
            DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < deadline && !_liveViewEnabled)
            {
                Thread.Sleep(100);
                lock (cu)
                {
                    RefreshPropertiesLocked();
                    ProcessPropertyStateLocked(false);
                }
            }
            if (!_liveViewEnabled)
                Log.Info("Sony: live view did not report ready within " + timeoutMs + " ms");
        }

        public override LiveViewData GetLiveViewImage()
        {
            LiveViewData viewData = new LiveViewData { IsLiveViewRunning = _liveViewOn };
            if (!_liveViewOn)
                return viewData;
            // the body reports live view as disabled: no frame to fetch
            if (_liveViewStatusKnown && !_liveViewEnabled)
                return null;
            // Short wait only; a capture holding cu makes this frame be skipped instead of
            // blocking the preview loop.
            if (!Monitor.TryEnter(cu, 50))
                return null;
            try
            {
                MTPDataResponse response = ExecuteReadDataEx(CONST_CMD_GetObject, SONY_HANDLE_LiveView);
                if (response.ErrorCode != CONST_CR_Ok || response.Data == null || response.Data.Length == 0)
                    return null;
                viewData.ImageData = response.Data;
                // The response carries a header before the JPEG; the preview starts at the first
                // FF D8 start-of-image marker.
                viewData.ImageDataPosition = FindJpegStart(response.Data);
                if (viewData.ImageDataPosition < 0)
                    return null;
            }
            finally
            {
                Monitor.Exit(cu);
            }
            return viewData;
        }

        private static int FindJpegStart(byte[] data)
        {
            for (int i = 0; i < data.Length - 1; i++)
            {
                if (data[i] == 0xFF && data[i + 1] == 0xD8)
                    return i;
            }
            return -1;
        }

        public override void ReadDeviceProperties(uint prop)
        {
            bool fireCaptured = false;
            try
            {
                lock (cu)
                {
                    if (RefreshPropertiesLocked())
                        ProcessPropertyStateLocked(false);
                    // A frame parked by the refresh fires here only when no capture is waiting,
                    // and the event is raised outside cu.
                    if (_pendingCapturedImage && !_captureWaiterActive)
                    {
                        _pendingCapturedImage = false;
                        fireCaptured = true;
                    }
                }
                if (fireCaptured)
                    FireCapturedPhotoEvent();
            }
            catch (Exception ex)
            {
                Log.Debug("Sony: ReadDeviceProperties(0x" + prop.ToString("X4") + ") failed", ex);
            }
        }

        public override void Close()
        {
            _liveViewOn = false;
            try
            {
                _timer.Stop();
                // Unhooking the handler keeps a tick already queued on the timer from polling a
                // closed session.
                _timer.Elapsed -= OnStatePollTimerElapsed;
            }
            catch (Exception ex)
            {
                Log.Debug("Sony: state poll timer could not be stopped", ex);
            }
            base.Close();
        }
    }
}
