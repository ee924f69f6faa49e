/*
 * Gives every camera driver a common base: identity and state properties, exposure settings as
 * PropertyValue fields, and the capture and disconnect events. The virtual operations do nothing,
 * or return neutral results: true, null or an empty string. A driver overrides only what its
 * camera supports. Drivers raise events through the On methods, which forward the caller's sender
 * and arguments to the subscribers.
 */
using System.Collections.Generic;
using Helpers.Classes;
using log4net;
using NikonControl.Devices.Classes;

namespace NikonControl.Devices
{
    /// <summary>
    /// What every camera driver shares: its identity and state, the settings it offers, the events
    /// it raises and the operations a driver overrides. An operation a driver does not override
    /// does nothing.
    /// </summary>
    public class BaseCameraDevice : BaseFieldClass, ICameraDevice
    {
        /// <summary>
        /// One static logger is shared by every driver and helper; the GoPro Bluetooth helper logs
        /// through it too.
        /// </summary>
        public static ILog Log = LogManager.GetLogger(typeof(BaseCameraDevice));

        public event PhotoCapturedEventHandler PhotoCaptured;
        public event PhotoCapturedEventHandler VideoFrameCaptured;
        public event CameraDisconnectedEventHandler CameraDisconnected;

        public string DeviceName { get; set; }
        public string Manufacturer { get; set; }
        public string SerialNumber { get; set; }
        public bool IsConnected { get; set; }
        public bool IsBusy { get; set; }
        public bool CaptureInSdRam { get; set; }
        public int Battery { get; set; }
        public uint TransferProgress { get; set; }
        /// <summary>
        /// The list starts empty and cannot be replaced, so drivers add their capabilities to it.
        /// </summary>
        public List<CapabilityEnum> Capabilities { get; } = new List<CapabilityEnum>();

        public PropertyValue<long> Mode { get; set; }
        public PropertyValue<long> FocusMode { get; set; }
        public PropertyValue<long> FNumber { get; set; }
        public PropertyValue<long> ShutterSpeed { get; set; }
        public PropertyValue<long> IsoNumber { get; set; }
        public PropertyValue<long> WhiteBalance { get; set; }
        public PropertyValue<long> ColorTemperature { get; set; }
        public PropertyValue<long> LiveViewWhiteBalance { get; set; }
        public PropertyValue<uint> LiveViewColorTemperature { get; set; }
        public PropertyValue<long> LiveViewImageZoomRatio { get; set; }
        public PropertyValue<int> CompressionSetting { get; set; }
        public PropertyValue<int> ExposureCompensation { get; set; }
        public PropertyValue<int> ExposureMeteringMode { get; set; }

        /// <summary>
        /// These flags are plain properties and raise no PropertyChanged.
        /// </summary>
        public bool DoesColorTemperatureNeedToBeSet { get; set; }
        public bool DoesLiveViewColorTemperatureNeedToBeSet { get; set; }
        public bool IsCustomColorTemperatureEnabled { get; set; }
        public bool IsMovieColorTemperatureSettingRequired { get; set; }
        public bool IsMovieFNumberSettingRequired { get; set; }
        public bool IsMovieShutterSpeedSettingRequired { get; set; }
        public bool IsMovieIsoNumberSettingRequired { get; set; }
        public bool IsLiveViewWhiteBalanceSettingRequired { get; set; }

        private string _displayName;
        /// <summary>
        /// Of these properties, only DisplayName raises PropertyChanged when set.
        /// </summary>
        public virtual string DisplayName
        {
            // A null or empty name falls back to DeviceName, so setting it to "" restores the
            // default.
            get { return string.IsNullOrEmpty(_displayName) ? DeviceName : _displayName; }
            set
            {
                _displayName = value;
                NotifyPropertyChanged("DisplayName");
            }
        }

        /// <summary>
        /// By default this is DeviceName unchanged.
        /// </summary>
        public virtual string DeviceNameWithoutSerial
        {
            get { return DeviceName; }
        }

        public virtual string WhiteBalanceValueForCustomColorTemperature
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// A driver that does not override this reports success without doing anything.
        /// </summary>
        public virtual bool Init(DeviceDescriptor deviceDescriptor)
        {
            return true;
        }

        public virtual void Close()
        {
        }

        public virtual void CapturePhoto()
        {
        }

        public virtual void CapturePhotoNoAf()
        {
        }

        public virtual void TransferFile(object o, string filename)
        {
        }

        public virtual void AutoFocus()
        {
        }

        public virtual void Focus(int step)
        {
        }

        public virtual void Focus(int x, int y)
        {
        }

        public virtual void StartLiveView()
        {
        }

        public virtual void StartLiveViewOnCameraAndPc()
        {
        }

        public virtual void StopLiveView(bool forceStop = false)
        {
        }

        /// <summary>
        /// Callers get null from a driver without live view.
        /// </summary>
        public virtual LiveViewData GetLiveViewImage(bool isAlphaValueSetTo255Required)
        {
            return null;
        }

        public virtual void StartMovieLiveView()
        {
        }

        public virtual void StopMovieLiveView()
        {
        }

        public virtual void StartRecordMovie()
        {
        }

        public virtual void StopRecordMovie()
        {
        }

        public virtual void ReadDeviceProperties(int o)
        {
        }

        public virtual void SetEnabledPropertiesBasedOnCurrentMode()
        {
        }

        /// <summary>
        /// Why the operation can't be done now, or an empty string when it can.
        /// </summary>
        public virtual string GetProhibitionCondition(OperationEnum operationEnum)
        {
            return string.Empty;
        }

        /// <summary>
        /// With no subscribers nothing happens, because the event is invoked with ?.
        /// </summary>
        public void OnPhotoCapture(object sender, PhotoCapturedEventArgs args)
        {
            PhotoCaptured?.Invoke(sender, args);
        }

        public void OnVideoFrameCaptured(object sender, PhotoCapturedEventArgs args)
        {
            VideoFrameCaptured?.Invoke(sender, args);
        }

        public void OnCameraDisconnected(object sender, DisconnectCameraEventArgs args)
        {
            CameraDisconnected?.Invoke(sender, args);
        }
    }
}
