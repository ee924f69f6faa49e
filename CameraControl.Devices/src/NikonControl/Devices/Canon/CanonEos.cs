/*
 * Adapts one Canon EOS camera, reached through the EosCamera wrapper, to the BaseCameraDevice
 * model. Init hooks the camera's events and builds each exposure setting as a PropertyValue list:
 * it filters the code-to-label tables by the codes the camera reports as allowed. A user's change
 * flows back to the camera through a ValueChanged handler that calls SetProperty. A change made on
 * the camera arrives through PropertyChanged and is read back with GetProperty. Live view state
 * sits in static fields and two ManualResetEvents shared by all instances, and a static Locker
 * serializes shutter writes, frame reads, stops and captures.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Canon.Eos.Framework;
using Canon.Eos.Framework.Eventing;
using Canon.Eos.Framework.Internal;
using Canon.Eos.Framework.Internal.SDK;
using Helpers.Classes.Diagnostics;
using log4net;
using NikonControl.Devices.Classes;
using dslrBooth.Localization.Classes;
using PropertyValue = NikonControl.Devices.Classes.PropertyValue<long>;

namespace NikonControl.Devices.Canon
{
	public class CanonEos : BaseCameraDevice
	{
		/// <summary>
		/// Because these fields, both events and Locker are static, every CanonEos instance in the
		/// process reads and writes the same live view state. LiveViewOn becomes true when a start
		/// call returns or the camera reports a start. It becomes false on a stop event, Close,
		/// shutdown or Init.
		/// </summary>
		private static bool LiveViewOn = false;
		/// <summary>
		/// Set by StopLiveView and StopMovieLiveView and cleared by the start methods. While it is
		/// true, GetLiveViewImage returns null and HandleLiveViewStopped does not restart live
		/// view.
		/// </summary>
		private static bool LiveViewCancelRequested = false;
		/// <summary>
		/// Starts signaled, so WaitForLiveViewStopped returns at once if live view was never
		/// started. StartLiveViewDetail resets it; the stopped event, Close, Init and shutdown set
		/// it again.
		/// </summary>
		private static readonly ManualResetEvent LiveViewStoppedEvent = new ManualResetEvent(true);
		/// <summary>
		/// Only HandleLiveViewStarted sets it. It is reset on a stop event or by
		/// ResetLiveViewStartedEvent, so a later WaitForLiveViewStarted waits for the next started
		/// event rather than an old one.
		/// </summary>
		private static readonly ManualResetEvent LiveViewStartedEvent = new ManualResetEvent(false);
		/// <summary>
		/// Shared by all instances and held across SDK calls, so a slow shutter write or capture
		/// blocks frame reads and live view stops on every instance until it returns.
		/// </summary>
		internal static readonly object Locker = new object();

		public bool IsLiveViewOn => LiveViewOn;

		/// <summary>
		/// Label of the color temperature white balance entry, looked up by the key
		/// EdsWhiteBalanceColorTemperature.
		/// </summary>
		public override string WhiteBalanceValueForCustomColorTemperature => _wbTable[EdsWhiteBalanceColorTemperature];
		#region Data
		/// <summary>
		/// Maps SDK shutter codes to display text. Several codes share the same text, so the text
		/// alone does not identify a code. ShutterSpeed_ValueChanged indexes this table directly.
		/// ReadShutterSpeedValueFromCamera returns empty text for any code missing from it.
		/// </summary>
		protected Dictionary<uint, string> _shutterTable = new Dictionary<uint, string>
		{
			{ 0x0c, "Bulb" },
			{ 0x10, "30" },
			{ 0x13, "25" },
			{ 0x14, "20" },
			{ 0x15, "20" },
			{ 0x18, "15" },
			{ 0x1b, "13" },
			{ 0x1c, "10" },
			{ 0x1d, "10" },
			{ 0x20, "8" },
			{ 0x23, "6" },
			{ 0x24, "6" },
			{ 0x25, "5" },
			{ 0x28, "4" },
			{ 0x2b, "3.2" },
			{ 0x2c, "3" },
			{ 0x2d, "2.5" },
			{ 0x30, "2" },
			{ 0x33, "1.6" },
			{ 0x34, "1.5" },
			{ 0x35, "1.3" },
			{ 0x38, "1" },
			{ 0x3b, "0.8" },
			{ 0x3c, "0.7" },
			{ 0x3d, "0.6" },
			{ 0x40, "0.5" },
			{ 0x43, "0.4" },
			{ 0x44, "0.3" },
			{ 0x45, "0.3" },
			{ 0x48, "1/4" },
			{ 0x4b, "1/5" },
			{ 0x4c, "1/6" },
			{ 0x4d, "1/6" },
			{ 0x50, "1/8" },
			{ 0x53, "1/10" },
			{ 0x54, "1/10" },
			{ 0x55, "1/13" },
			{ 0x58, "1/15" },
			{ 0x5b, "1/20" },
			{ 0x5c, "1/20" },
			{ 0x5d, "1/25" },
			{ 0x60, "1/30" },
			{ 0x63, "1/40" },
			{ 0x64, "1/45" },
			{ 0x65, "1/50" },
			{ 0x68, "1/60" },
			{ 0x6b, "1/80" },
			{ 0x6c, "1/90" },
			{ 0x6d, "1/100" },
			{ 0x70, "1/125" },
			{ 0x73, "1/160" },
			{ 0x74, "1/180" },
			{ 0x75, "1/200" },
			{ 0x78, "1/250" },
			{ 0x7b, "1/320" },
			{ 0x7c, "1/350" },
			{ 0x7d, "1/400" },
			{ 0x80, "1/500" },
			{ 0x83, "1/640" },
			{ 0x84, "1/750" },
			{ 0x85, "1/800" },
			{ 0x88, "1/1000" },
			{ 0x8b, "1/1250" },
			{ 0x8c, "1/1500" },
			{ 0x8d, "1/1600" },
			{ 0x90, "1/2000" },
			{ 0x93, "1/2500" },
			{ 0x94, "1/3000" },
			{ 0x95, "1/3200" },
			{ 0x98, "1/4000" },
			{ 0x9b, "1/5000" },
			{ 0x9c, "1/6000" },
			{ 0x9d, "1/6400" },
			{ 0xa0, "1/8000" },
			{ 0xa3, "1/10000" },
			{ 0xa5, "1/12800" },
			{ 0xa8, "1/16000" },
			{ 0xab, "1/20000" },
			{ 0xad, "1/25600" },
			{ 0xb0, "1/32000" },
		};
		/// <summary>
		/// SetEnabledValues switches on these labels ("M", "P", "A", "Tv"), so renaming one changes
		/// which controls are enabled in that mode.
		/// </summary>
		protected Dictionary<long, string> _exposureModeTable = new Dictionary<long, string>
		{
			{ 0x00, "P" },
			{ 0x01, "Tv" },
			{ 0x02, "A" },
			{ 0x03, "M" },
			{ 0x04, "Bulb" },
			{ 0x05, "A-DEP" },
			{ 0x06, "DEP" },
			{ 0x07, "Camera settings registered" },
			{ 0x08, "Lock" },
			{ 0x09, "Auto" },
			{ 0x0a, "Night scene Portrait" },
			{ 0x0b, "Sport" },
			{ 0x0c, "Portrait" },
			{ 0x0d, "Landscape" },
			{ 0x0e, "Close-Up" },
			{ 0x0f, "Flash Off" },
			{ 0x13, "Creative Auto" },
			{ 0x15, "Photo in Movie" },
		};
		/// <summary>
		/// ReInitFNumber offers only the entries whose code the camera lists.
		/// ReadFNumberValueFromCamera returns empty text for any code missing here.
		/// </summary>
		protected Dictionary<int, string> _apertureTable = new Dictionary<int, string>
		{
			{ 0x08, "1.0" },
			{ 0x0b, "1.1" },
			{ 0x0c, "1.2" },
			{ 0x0d, "1.2" },
			{ 0x10, "1.4" },
			{ 0x13, "1.6" },
			{ 0x14, "1.8" },
			{ 0x15, "1.8" },
			{ 0x18, "2.0" },
			{ 0x1b, "2.2" },
			{ 0x1c, "2.5" },
			{ 0x1d, "2.5" },
			{ 0x20, "2.8" },
			{ 0x23, "3.2" },
			{ 0x24, "3.5" },
			{ 0x25, "3.5" },
			{ 0x28, "4.0" },
			{ 0x2b, "4.5" },
			{ 0x2c, "4.5" },
			{ 0x2d, "5.0" },
			{ 0x30, "5.6" },
			{ 0x33, "6.3" },
			{ 0x34, "6.7" },
			{ 0x35, "7.1" },
			{ 0x38, "8.0" },
			{ 0x3b, "9.0" },
			{ 0x3c, "9.5" },
			{ 0x3d, "10.0" },
			{ 0x40, "11.0" },
			{ 0x43, "13.0" },
			{ 0x44, "13.0" },
			{ 0x45, "14.0" },
			{ 0x48, "16.0" },
			{ 0x4b, "18.0" },
			{ 0x4c, "19.0" },
			{ 0x4d, "20.0" },
			{ 0x50, "22.0" },
			{ 0x53, "25.0" },
			{ 0x54, "27.0" },
			{ 0x55, "29.0" },
			{ 0x58, "32.0" },
			{ 0x5b, "36.0" },
			{ 0x5c, "38.0" },
			{ 0x5d, "40.0" },
			{ 0x60, "45.0" },
			{ 0x63, "51.0" },
			{ 0x64, "54.0" },
			{ 0x65, "57.0" },
			{ 0x68, "64.0" },
			{ 0x6b, "72.0" },
			{ 0x6c, "76.0" },
			{ 0x6d, "80.0" },
			{ 0x70, "91.0" },
		};

		/// <summary>
		/// Kelvin values keyed by themselves. Both color temperature init methods filter this table
		/// by the camera's list, or offer all of it for models in
		/// _camerasThatSupportColorTemperatureWithoutKIcon.
		/// </summary>
		protected Dictionary<uint, string> _colorTemperatureTable = new Dictionary<uint, string>
		{
			{ 2500, "2500" },
			{ 2600, "2600" },
			{ 2700, "2700" },
			{ 2800, "2800" },
			{ 2900, "2900" },
			{ 3000, "3000" },
			{ 3100, "3100" },
			{ 3200, "3200" },
			{ 3300, "3300" },
			{ 3400, "3400" },
			{ 3500, "3500" },
			{ 3600, "3600" },
			{ 3700, "3700" },
			{ 3800, "3800" },
			{ 3900, "3900" },
			{ 4000, "4000" },
			{ 4100, "4100" },
			{ 4200, "4200" },
			{ 4300, "4300" },
			{ 4400, "4400" },
			{ 4500, "4500" },
			{ 4600, "4600" },
			{ 4700, "4700" },
			{ 4800, "4800" },
			{ 4900, "4900" },
			{ 5000, "5000" },
			{ 5100, "5100" },
			{ 5200, "5200" },
			{ 5300, "5300" },
			{ 5400, "5400" },
			{ 5500, "5500" },
			{ 5600, "5600" },
			{ 5700, "5700" },
			{ 5800, "5800" },
			{ 5900, "5900" },
			{ 6000, "6000" },
			{ 6100, "6100" },
			{ 6200, "6200" },
			{ 6300, "6300" },
			{ 6400, "6400" },
			{ 6500, "6500" },
			{ 6600, "6600" },
			{ 6700, "6700" },
			{ 6800, "6800" },
			{ 6900, "6900" },
			{ 7000, "7000" },
			{ 7100, "7100" },
			{ 7200, "7200" },
			{ 7300, "7300" },
			{ 7400, "7400" },
			{ 7500, "7500" },
			{ 7600, "7600" },
			{ 7700, "7700" },
			{ 7800, "7800" },
			{ 7900, "7900" },
			{ 8000, "8000" },
			{ 8100, "8100" },
			{ 8200, "8200" },
			{ 8300, "8300" },
			{ 8400, "8400" },
			{ 8500, "8500" },
			{ 8600, "8600" },
			{ 8700, "8700" },
			{ 8800, "8800" },
			{ 8900, "8900" },
			{ 9000, "9000" },
			{ 9100, "9100" },
			{ 9200, "9200" },
			{ 9300, "9300" },
			{ 9400, "9400" },
			{ 9500, "9500" },
			{ 9600, "9600" },
			{ 9700, "9700" },
			{ 9800, "9800" },
			{ 9900, "9900" },
			{ 10000, "10000" },
		};

		/// <summary>
		/// ReInitIso builds IsoNumber from this table. ReadIsoNumberValueFromCamera returns empty
		/// text for any code missing here.
		/// </summary>
		protected Dictionary<uint, string> _isoTable = new Dictionary<uint, string>
		{
			{  0x00, "Auto" },
			{ 0x28,  "6" },
			{ 0x30,  "12" },
			{ 0x38,  "25" },
			{ 0x40,  "50" },
			{ 0x48,  "100" },
			{ 0x4b,  "125" },
			{ 0x4d,  "160" },
			{ 0x50,  "200" },
			{ 0x53,  "250" },
			{ 0x55,  "320" },
			{ 0x58,  "400" },
			{ 0x5b,  "500" },
			{ 0x5d,  "640" },
			{ 0x60,  "800" },
			{ 0x63,  "1000" },
			{ 0x65,  "1250" },
			{ 0x68,  "1600" },
			{ 0x6b,  "2000" },
			{ 0x6d,  "2500" },
			{ 0x70,  "3200" },
			{ 0x73,  "4000" },
			{ 0x75,  "5000" },
			{ 0x78,  "6400" },
			{ 0x7b,  "8000" },
			{ 0x7d,  "10000" },
			{ 0x80,  "12800" },
			{ 0x83,  "16000" },
			{ 0x85,  "20000" },
			{ 0x88,  "25600" },
			{ 0x8b,  "32000" },
			{ 0x8d,  "40000" },
			{ 0x90,  "51200" },
			{ 0x93,  "64000" },
			{ 0x95,  "80000" },
			{ 0x98,  "102400" },
			{ 0xa0,  "204800" },
			{ 0xa8,  "409600" },
			{ 0xb0,  "819200" },

		};
		

		/// <summary>
		/// Labels are read from GlobalText.Instance when each instance is built. Choosing the entry
		/// keyed EdsWhiteBalanceColorTemperature is what sets DoesColorTemperatureNeedToBeSet in
		/// the white balance handlers.
		/// </summary>
		private Dictionary<int, string> _wbTable = new Dictionary<int, string>
		{
			{ 0, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Auto },
			{ 1, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Daylight },
			{ 2, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Cloudy },
			{ 3, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Tungsten },
			{ 4, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Fluorescent },
			{ 5, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Flash },
			{ 6, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Manual },
			{ 8, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Shade },
			{ EdsWhiteBalanceColorTemperature, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Color_Temperature },
			{ 10, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Custom_white_balance_PC_1 },
			{ 11, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Custom_white_balance_PC_2 },
			{ 12, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Custom_white_balance_PC_3 },
			{ 15, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Manual_2 },
			{ 16, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Manual_3 },
			{ 18, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Manual_4 },
			{ 19, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Manual_5 },
			{ 20, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Custom_white_balance_PC_4 },
			{ 21, GlobalText.Instance.CameraSettingsWhiteBalanceLabel_Custom_white_balance_PC_5 },
		};

		private Dictionary<int, string> CSTable = new Dictionary<int, string>
		{
			{ 0x00, "JPEG (BASIC)" },
			{ 0x01, "JPEG (NORMAL)" },
			{ 0x02, "JPEG (FINE)" },
			{ 0x03, "TIFF (RGB)" },
			{ 0x04, "RAW" },
			{ 0x05, "RAW + JPEG (BASIC)" },
			{ 0x06, "RAW + JPEG (NORMAL)" },
			{ 0x07, "RAW + JPEG (FINE)" },
		};
		private Dictionary<int, string> EMMTable = new Dictionary<int, string>
		{
			{ 0x02, "Center-weighted metering" },
			{ 0x03, "Multi-pattern metering" },
			{ 0x04, "Spot metering" },
		};
		private readonly Dictionary<uint, string> _focusModeTable = new Dictionary<uint, string>
		{
			{ 0x00000001, "[M] Manual focus" },
			{ 0x00008010, "[S] Single AF servo" },
			{ 0x00008011, "[C] Continuous AF servo" },
			{ 0x00008012, "[A] AF servo mode automatic switching" },
			{ 0x00008013, "[F] Constant AF servo" }
		};
		#endregion

		/// <summary>
		/// White balance code for color temperature mode. It keys an entry of _wbTable, is added to
		/// the allowed list for models in _camerasThatSupportColorTemperatureWithoutKIcon, and is
		/// compared with the chosen value in both white balance handlers.
		/// </summary>
		public static int EdsWhiteBalanceColorTemperature = 9;

		/// <summary>
		/// Compared with EosException.EosErrorCode. Busy and disconnected keep the live view
		/// capabilities when a start fails, and busy also drives the shutter retry loop. The three
		/// take-picture codes become CaptureFailedException reasons in Capture.
		/// </summary>
		private const long EosErrorDeviceBusy = 0x81;
		private const long EosErrorCommDisconnected = 0xC1;
		private const long EosErrorTakePictureAfFailed = 0x8D01;
		private const long EosErrorTakePictureNoLens = 0x8D0B;
		private const long EosErrorTakePictureLensRetracted = 0x8D0F;

		/// <summary>
		/// Property IDs passed to GetProperty, SetProperty and GetPropertyDescription, and matched
		/// case by case in EosCamera_PropertyChanged.
		/// </summary>
		private static class ObjectProperties
		{
			public const uint PROP_IMAGE_QUALITY = 0x100;
			public const uint PROP_WHITE_BALANCE = 0x106;
			public const uint PROP_COLOR_TEMPERATURE = 0x107;
			public const uint PROP_AE_MODE = 0x400;
			public const uint PROP_ISO = 0x402;
			public const uint PROP_AV = 0x405;
			public const uint PROP_TV = 0x406;
			public const uint PROP_LIVEVIEW_WHITE_BALANCE = 0x502;
			public const uint PROP_LIVEVIEW_COLOR_TEMPERATURE = 0x503;
		}

		/// <summary>
		/// When switching to color temperature mode, the white balance selection does not have 
		/// the Kevin sign and there is no way to pick it, so we have to add it here.
		/// </summary>
		private readonly List<string> _camerasThatSupportColorTemperatureWithoutKIcon = new List<string>
		{
			"CANON EOS REBEL SL3"
		};

		/// <summary>
		/// For a reason, Canon movie param byte setting and the fps value are not match
		/// </summary>
		private readonly Dictionary<byte, double> _movieByteAndFrameRateInFps = new Dictionary<byte, double>
		{
			{2, 23.98},
			{3, 24},
			{4, 25},
			{5, 29.97},
			{6, 50},
			{7, 59.94},
			{8, 100},
			{9, 119.88}
		};

		/// <summary>
		/// In 50fps and 60fps, video is 0.5x speed. In 100 and 120, it is 0.25x speed.
		/// </summary>
		private readonly Dictionary<byte, double> _movieByteAndSpeedRatio = new Dictionary<byte, double>
		{
			{2, 1},
			{3, 1},
			{4, 1},
			{5, 1},
			{6, 0.5},
			{7, 0.5},
			{8, 0.25},
			{9, 0.25}
		};



		/// <summary>
		/// Set by Init and nulled by Close. Most members call into it directly, so Init must have
		/// succeeded first; only GetLiveViewImage, GetSettingsList and Capture check for null.
		/// </summary>
		internal EosCamera EosCamera { get; set; }
		private string _displayName;
		public override string DisplayName
		{
			get
			{
				if (string.IsNullOrEmpty(_displayName))
				{
					// With DeviceName "X" and SerialNumber "123", and no name assigned, this
					// yields "X (123)(CanonEos)".
					return DeviceName + " (" + SerialNumber + ")(" + "CanonEos" + ")";
				}
				return _displayName;
			}
			set
			{
				_displayName = value;
				NotifyPropertyChanged("DisplayName");
			}

		}
		/// <summary>
		/// Refreshed whenever live view or movie live view starts; HandleLiveViewStopped measures
		/// its one-minute restart threshold from this time.
		/// </summary>
		private DateTime LastLiveviewStart { get; set; }

		public event EventHandler VideoDownloadFailed;

		/// <summary>
		/// Creates placeholder values with their handlers so the properties are never null before
		/// Init, which replaces most of them with camera-filtered lists. FocusMode is left disabled
		/// and gets no handler.
		/// </summary>
		public CanonEos()
		{
			FNumber = new PropertyValue();
			FNumber.ValueChanged += FNumber_ValueChanged;
			IsoNumber = new PropertyValue();
			IsoNumber.ValueChanged += IsoNumber_ValueChanged;
			ShutterSpeed = new PropertyValue();
			ShutterSpeed.ValueChanged += ShutterSpeed_ValueChanged;
			WhiteBalance = new PropertyValue();
			WhiteBalance.ValueChanged += WhiteBalance_ValueChanged;
			Mode = new PropertyValue();
			Mode.ValueChanged += Mode_ValueChanged;
			CompressionSetting = new NikonControl.Devices.Classes.PropertyValue<int>();
			CompressionSetting.ValueChanged += CompressionSetting_ValueChanged;
			ExposureCompensation = new NikonControl.Devices.Classes.PropertyValue<int>();
			ExposureCompensation.ValueChanged += ExposureCompensation_ValueChanged;
			ExposureMeteringMode = new NikonControl.Devices.Classes.PropertyValue<int>();
			ExposureMeteringMode.ValueChanged += ExposureMeteringMode_ValueChanged;
			FocusMode = new PropertyValue();
			FocusMode.IsEnabled = false;
			ColorTemperature = new PropertyValue();
			ColorTemperature.ValueChanged += ColorTemperature_ValueChanged;
			LiveViewWhiteBalance = new PropertyValue();
			LiveViewWhiteBalance.ValueChanged += LiveViewWhiteBalance_ValueChanged;
			LiveViewColorTemperature = new NikonControl.Devices.Classes.PropertyValue<uint>();
			LiveViewColorTemperature.ValueChanged += LiveViewColorTemperature_ValueChanged;
		}

		/// <summary>
		/// Returns false without hooking anything when the descriptor carries no camera. Otherwise
		/// it subscribes seven camera events, fills every setting from the camera and adds the
		/// LiveView and RecordMovie capabilities; a failed live view start may later remove them.
		/// </summary>
		public override bool Init(DeviceDescriptor deviceDescriptor)
		{
			Log.Info("Init");
			Capabilities.Clear();
			// Clears the shared live view state at the start of each connection and releases
			// anyone waiting in WaitForLiveViewStopped.
			LiveViewOn = false;
			LiveViewStoppedEvent.Set();
			EosCamera = deviceDescriptor.EosCamera;
			if (EosCamera == null)
				return false;

			Log.Info("Product Name: " + EosCamera.ProductName);
			Log.Info("Product Description: " + EosCamera.DeviceDescription);
			// DeviceName must be set before the white balance and color temperature init methods
			// run, because they compare DeviceName.ToUpper() with
			// _camerasThatSupportColorTemperatureWithoutKIcon.
			if (!string.IsNullOrEmpty(EosCamera.ProductName))
				DeviceName = EosCamera.ProductName;
			else if (!string.IsNullOrEmpty(EosCamera.DeviceDescription))
				DeviceName = EosCamera.DeviceDescription;
			else
				DeviceName = "Canon Unknown";
			Manufacturer = "Canon";

			EosCamera.Shutdown += HandleCameraShutdown;
			EosCamera.PictureTaken += HandlePictureUpdate;
			EosCamera.LiveViewUpdate += HandleVideoUpdate;
			EosCamera.LiveViewStopped += HandleLiveViewStopped;
			EosCamera.LiveViewStarted += HandleLiveViewStarted;
			EosCamera.PropertyChanged += EosCamera_PropertyChanged;
			EosCamera.VideoDownloadFailed += HandleVideoDownloadFailed;
			IsConnected = true;

			// SetEnabledValues has to come after InitShutterSpeed and InitFNumber: those create
			// fresh values (FNumber enabled), which would overwrite any enabling done earlier.
			InitMode();
			InitCompression();
			InitShutterSpeed();
			InitIso();
			InitWb();
			InitFNumber();
			InitColorTemperature();
			InitLiveViewWb();
			InitLiveViewColorTemperature();
			InitMovieParam();
			SetEnabledValues(Mode.Value);

			Capabilities.Add(CapabilityEnum.LiveView);
			Capabilities.Add(CapabilityEnum.RecordMovie);
			return true;
		}

		/// <summary>
		/// Offers every exposure mode label and keeps the control disabled, so the mode is only
		/// read from the camera, never chosen here. A failure is logged and leaves Mode with
		/// whatever values were added before it.
		/// </summary>
		private void InitMode()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			Mode = new PropertyValue();
			try
			{
				foreach (var item in _exposureModeTable)
				{
					Mode.AddValues(item.Value, item.Key);
				}
				Mode.SetValue(EosCamera.GetProperty(ObjectProperties.PROP_AE_MODE), false);
				Mode.IsEnabled = false;
				Mode.ValueChanged += Mode_ValueChanged;
			}
			catch (Exception ex)
			{
				Log.Debug("Error set aperture ", ex);
			}
		}

		/// <summary>
		/// Casts the uint table key to int so it can be compared with the int entries of a property
		/// description's PropDesc; ReInitShutterSpeed uses this.
		/// </summary>
		private bool ArrayContainValue(IEnumerable<int> data, uint value)
		{
			return ArrayContainValue(data, (int) value);
		}

		private bool ArrayContainValue(IEnumerable<int> data, int value)
		{
			return data.Any(i => i == value);
		}

		/// <summary>
		/// For a known property ID, the new value is read again with GetProperty and stored on the
		/// matching PropertyValue; unknown IDs are ignored. Any failure is logged with the ID in
		/// hex, and the camera keeps sending later events.
		/// </summary>
		private void EosCamera_PropertyChanged(object sender, EosPropertyEventArgs e)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				switch (e.PropertyId)
				{
					case ObjectProperties.PROP_IMAGE_QUALITY:
						// The secondary format wins unless it is Unknown. For example, a camera
						// set to a single format reports Unknown as secondary, so the primary is
						// stored.
						CompressionSetting.SetValue((int) (EosCamera.ImageQuality.SecondaryImageFormat == EosImageFormat.Unknown
							? EosCamera.ImageQuality.PrimaryImageFormat
							: EosCamera.ImageQuality.SecondaryImageFormat));
						break;
					case ObjectProperties.PROP_AE_MODE:
						Log.Info("From Camera Mode Changed: " + Mode.Value);
						Mode.SetValue((uint) EosCamera.GetProperty(ObjectProperties.PROP_AE_MODE), true);
						break;
					case ObjectProperties.PROP_TV:
						ShutterSpeed.SetValue(EosCamera.GetProperty(ObjectProperties.PROP_TV), false);
						Log.Info("From Camera Shutter Speed Changed: " + ShutterSpeed.Value);
						break;
					case ObjectProperties.PROP_AV:
						FNumber.SetValue((int) EosCamera.GetProperty(ObjectProperties.PROP_AV), false);
						Log.Info("From Camera Aperture Changed: " + FNumber.Value);
						break;
					case ObjectProperties.PROP_ISO:
						IsoNumber.SetValue((int) EosCamera.GetProperty(ObjectProperties.PROP_ISO), false);
						Log.Info("From Camera ISO Changed: " + IsoNumber.Value);
						break;
					case ObjectProperties.PROP_WHITE_BALANCE:
						WhiteBalance.SetValue((int) EosCamera.GetProperty(ObjectProperties.PROP_WHITE_BALANCE), false);
						Log.Info("From Camera WB Changed: " + WhiteBalance.Value);
						break;
					case ObjectProperties.PROP_COLOR_TEMPERATURE:
						ColorTemperature.SetValue((uint) EosCamera.GetProperty(ObjectProperties.PROP_COLOR_TEMPERATURE), false);
						Log.Info("From Camera ColorTemperature Changed: " + ColorTemperature.Value);
						break;
					case ObjectProperties.PROP_LIVEVIEW_WHITE_BALANCE:
						LiveViewWhiteBalance.SetValue((int) EosCamera.GetProperty(ObjectProperties.PROP_LIVEVIEW_WHITE_BALANCE), false);
						Log.Info("From Camera LiveView WB Changed: " + LiveViewWhiteBalance.Value);
						break;
					case ObjectProperties.PROP_LIVEVIEW_COLOR_TEMPERATURE:
						LiveViewColorTemperature.SetValue((uint) EosCamera.GetProperty(ObjectProperties.PROP_LIVEVIEW_COLOR_TEMPERATURE), false);
						Log.Info("From Camera LiveViewColorTemperature Changed: " + LiveViewColorTemperature.Value);
						break;
				}
			}
			catch (Exception ex)
			{
				Log.Error("Error set property " + e.PropertyId.ToString("X"), ex);
			}
		}

		/// <summary>
		/// Offers three fixed entries and then stores the camera's current format, chosen by the
		/// same secondary-then-primary rule as EosCamera_PropertyChanged.
		/// </summary>
		private void InitCompression()
		{
			CompressionSetting = new NikonControl.Devices.Classes.PropertyValue<int>();
			CompressionSetting.AddValues("Jpeg", 1);
			CompressionSetting.AddValues("Crw", 2);
			CompressionSetting.AddValues("Cr2", 6);
			CompressionSetting.SetValue((int) (EosCamera.ImageQuality.SecondaryImageFormat == EosImageFormat.Unknown
				? EosCamera.ImageQuality.PrimaryImageFormat
				: EosCamera.ImageQuality.SecondaryImageFormat));
			CompressionSetting.ValueChanged += CompressionSetting_ValueChanged;
		}

		/// <summary>
		/// Records the shutdown time, marks live view off and releases WaitForLiveViewStopped
		/// before raising the disconnect event with this camera.
		/// </summary>
		private void HandleCameraShutdown(object sender, EventArgs e)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			CanonShutdownTracker.StampShutdownNow();
			LiveViewOn = false;
			LiveViewStoppedEvent.Set();
			OnCameraDisconnected(this, new DisconnectCameraEventArgs { EosCameraDevice = EosCamera });
		}

		/// <summary>
		/// Unhooks the same seven handlers Init attached before disposing the camera. After this,
		/// GetLiveViewImage returns null and GetSettingsList returns an empty list.
		/// </summary>
		public override void Close()
		{
			EosCamera?.ThrowExceptionIfIncorrectThread();
			Log.Info("EOS Camera Close.");
			LiveViewOn = false;
			LiveViewStoppedEvent.Set();
			if (EosCamera != null)
			{
				EosCamera.Shutdown -= HandleCameraShutdown;
				EosCamera.PictureTaken -= HandlePictureUpdate;
				EosCamera.LiveViewUpdate -= HandleVideoUpdate;
				EosCamera.LiveViewStopped -= HandleLiveViewStopped;
				EosCamera.LiveViewStarted -= HandleLiveViewStarted;
				EosCamera.PropertyChanged -= EosCamera_PropertyChanged;
				EosCamera.VideoDownloadFailed -= HandleVideoDownloadFailed;
				EosCamera.Dispose();
				EosCamera = null;
			}
		}

		private void HandlePictureUpdate(object sender, EosImageEventArgs e)
		{
		}

		private void HandleVideoDownloadFailed(object sender, EventArgs e)
		{
			Log.Debug("CanonEos.HandleVideoDownloadFailed");
			VideoDownloadFailed?.Invoke(this, e);
		}

		/// <summary>
		/// Forwards each decoded frame as a PhotoCapturedEventArgs; a frame that yields no image is
		/// only logged.
		/// </summary>
		private void HandleVideoUpdate(object sender, EosImageEventArgs e)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			Image image = e.GetImage();
			if (image != null)
			{
				var args = new PhotoCapturedEventArgs
				{
					Image = image,
					CameraDevice = this
				};
				OnVideoFrameCaptured(this, args);
				return;
			}
			Log.Debug("crap");
		}

		//property value = PROP_* constant
		public List<int> GetSettingsList(uint PropID)
		{
			if (EosCamera != null)
			{
				// Copies only the first NumElements entries, the count the description reports.
				// With no camera it returns an empty list, which the init methods treat as "offer
				// the whole table".
				var lstdata = EosCamera.GetPropertyDescription(PropID);
				return lstdata.PropDesc.Take(lstdata.NumElements).ToList();

			}
			return new List<int>();
		}


		#region Init part
		/// <summary>
		/// Clears the movie aperture flag, creates a fresh enabled FNumber with its handler, then
		/// fills it through ReInitFNumber.
		/// </summary>
		private void InitFNumber()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			IsMovieFNumberSettingRequired = false;
			FNumber = new PropertyValue
			{
				IsEnabled = true,
				Name = "FNumber"
			};
			FNumber.ValueChanged += FNumber_ValueChanged;
			ReInitFNumber();
		}

		/// <summary>
		/// Writes the chosen aperture code to the camera; a rejected write is logged and FNumber
		/// keeps the chosen value.
		/// </summary>
		private void FNumber_ValueChanged(object sender, string key, long val)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				EosCamera.SetProperty(ObjectProperties.PROP_AV, val);
			}
			catch (Exception ex)
			{
				Log.Error("Error set property AV", ex);
			}
		}

		/// <summary>
		/// If the camera allows codes 0x20 and 0x30, only "2.8" and "5.6" are offered; an empty
		/// list offers the whole _apertureTable. A current value of 0 is not selected.
		/// </summary>
		private void ReInitFNumber()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				List<int> lstFNumber = GetSettingsList(ObjectProperties.PROP_AV);
				FNumber.Clear();
				foreach (var item in _apertureTable)
				{
					if (lstFNumber.Count > 0)
					{
						if (lstFNumber.Contains(item.Key))
							FNumber.AddValues(item.Value, item.Key);
					}
					else
						FNumber.AddValues(item.Value, item.Key);
				}

				long value = EosCamera.GetProperty(ObjectProperties.PROP_AV);
				if (value != 0)
					FNumber.SetValue((int) value, false);
			}
			catch (Exception ex)
			{
				Log.Debug("Error set aperture ", ex);
			}
		}

		/// <summary>
		/// Creates a fresh ShutterSpeed with its handler and fills it through ReInitShutterSpeed;
		/// enabling is left to SetEnabledValues.
		/// </summary>
		private void InitShutterSpeed()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			Log.Info("InitShutterSpeed");
			IsMovieShutterSpeedSettingRequired = false;
			ShutterSpeed = new PropertyValue
			{
				Name = "ShutterSpeed"
			};
			ShutterSpeed.ValueChanged += ShutterSpeed_ValueChanged;
			ReInitShutterSpeed();
		}

		/// <summary>
		/// Holds Locker so a concurrent shutter write cannot run while the list is cleared and
		/// refilled. NumElements of 0 offers every table entry.
		/// </summary>
		private void ReInitShutterSpeed()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			Log.Info("ReInitShutterSpeed");
			lock (Locker)
			{
				try
				{
					ShutterSpeed.Clear();

					Edsdk.EdsPropertyDesc shutterspeed = EosCamera.GetPropertyDescription(ObjectProperties.PROP_TV);
					Log.Info("Shutter VALUES: " + shutterspeed.NumElements);
					foreach (var item in _shutterTable)
					{
						if (shutterspeed.NumElements > 0)
						{
							if (ArrayContainValue(shutterspeed.PropDesc, item.Key))
								ShutterSpeed.AddValues(item.Value, item.Key);
						}
						else
							ShutterSpeed.AddValues(item.Value, item.Key);
					}


					// The current code is read twice, once to test for 0 and once to store it; a
					// value of 0 leaves nothing selected.
					if (EosCamera.GetProperty(ObjectProperties.PROP_TV) != 0)
						ShutterSpeed.SetValue(EosCamera.GetProperty(ObjectProperties.PROP_TV), false);

				}
				catch (Exception ex)
				{
					Log.Debug("EOS Shutter speed init", ex);

				}
			}
		}

		/// <summary>
		/// Only enables target properties on the camera; a failure is logged and Init continues.
		/// </summary>
		private void InitMovieParam()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				EosCamera.EnableTargetProperties();
			}
			catch (Exception ex)
			{
				Log.Debug("Error enabling target properties", ex);
			}
		}

		/// <summary>
		/// We can programmatically get the number of frame rate set in the camera movie menu.
		/// </summary>
		public double GetMovieFrameRateInFps()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				const uint MovieParamForCanon = 0x01000423;

				uint movieParamValue = (uint) EosCamera.GetProperty(MovieParamForCanon);

				// Takes the sixth hex digit of the eight-digit value. For 0x00000500 the text is
				// "00000500", Substring(5, 1) gives "5", and Byte.Parse gives 5, which maps to
				// 29.97.
				string movieParamHexForCanon = movieParamValue.ToString("X8").Substring(5, 1);
				byte movieParamByteForCanon = Byte.Parse(movieParamHexForCanon);

				double movieFrameInFps = _movieByteAndFrameRateInFps[movieParamByteForCanon];
				Log.Info($"MovieParam value for Canon: {movieParamHexForCanon}. Frame rate in fps: {movieFrameInFps}");
				return movieFrameInFps;

			}
			catch (Exception ex)
			{
				Log.Error("Cannot get movie frame rate in fps from movie param value", ex);
				// Any read, parse or lookup failure falls back to the entry for 5, which is 29.97.
				return _movieByteAndFrameRateInFps[5];
			}
		}

		/// <summary>
		/// In slow motion speed (50, 60, 100, 120fps), the whole video will be changed by its speed. This function will get the speed ratio.
		/// </summary>
		public double GetSpeedRatioAppliedInVideo()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				const uint MovieParamForCanon = 0x01000423;

				uint movieParamValue = (uint)EosCamera.GetProperty(MovieParamForCanon);

				string movieParamHexForCanon = movieParamValue.ToString("X8").Substring(5, 1);
				byte movieParamByteForCanon = Byte.Parse(movieParamHexForCanon);

				double movieFrameInFps = _movieByteAndFrameRateInFps[movieParamByteForCanon];
				Log.Info($"MovieParam value for Canon: {movieParamHexForCanon}. Frame rate in fps: {movieFrameInFps}");
				// Uses the same digit as GetMovieFrameRateInFps. A digit of 6 gives 0.5, and any
				// failure falls back to the entry for 5, which is 1.
				return _movieByteAndSpeedRatio[movieParamByteForCanon];
			}
			catch (Exception ex)
			{
				Log.Error("Cannot get movie frame rate in fps from movie param value", ex);
				return _movieByteAndSpeedRatio[5];
			}
		}

		/// <summary>
		/// Subscribes the handler before filling, and stores the current value last. A camera list
		/// of 0 entries keeps any existing values and adds the whole table on top.
		/// </summary>
		private void InitColorTemperature()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();

			ColorTemperature = new PropertyValue();
			ColorTemperature.ValueChanged += ColorTemperature_ValueChanged;
			try
			{
				List<int> lstColorTemperatures = GetSettingsList(ObjectProperties.PROP_COLOR_TEMPERATURE);
				// For these models the camera's list is replaced by every table value, so all
				// Kelvin steps are offered.
				if (_camerasThatSupportColorTemperatureWithoutKIcon.Contains(DeviceName.ToUpper()))
				{
					lstColorTemperatures = _colorTemperatureTable.Select(c => (int)c.Key).ToList();
				}
				
				uint val = (uint) EosCamera.GetProperty(ObjectProperties.PROP_COLOR_TEMPERATURE);

				if (lstColorTemperatures.Count > 0)
					ColorTemperature.Clear();

				foreach (var item in _colorTemperatureTable)
				{
					if (lstColorTemperatures.Count > 0)
					{
						if (lstColorTemperatures.Contains((int) item.Key))
							ColorTemperature.AddValues(item.Value, item.Key);
					}
					else
						ColorTemperature.AddValues(item.Value, item.Key);
				}

				ColorTemperature.ReloadValues();
				ColorTemperature.IsEnabled = true;
				ColorTemperature.SetValue(val, false);
			}
			catch (Exception ex)
			{
				Log.Debug("Error getting Color Temperature values", ex);
			}
		}

		private void InitLiveViewColorTemperature()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			LiveViewColorTemperature = new NikonControl.Devices.Classes.PropertyValue<uint>();
			LiveViewColorTemperature.ValueChanged += LiveViewColorTemperature_ValueChanged;
			try
			{
				List<int> lstColorTemperatures = GetSettingsList(ObjectProperties.PROP_LIVEVIEW_COLOR_TEMPERATURE);
				if (_camerasThatSupportColorTemperatureWithoutKIcon.Contains(DeviceName.ToUpper()))
				{
					lstColorTemperatures = _colorTemperatureTable.Select(c => (int) c.Key).ToList();
				}

				uint val = (uint) EosCamera.GetProperty(ObjectProperties.PROP_LIVEVIEW_COLOR_TEMPERATURE);

				if (lstColorTemperatures.Count > 0)
					LiveViewColorTemperature.Clear();

				foreach (var item in _colorTemperatureTable)
				{
					if (lstColorTemperatures.Count > 0)
					{
						if (lstColorTemperatures.Contains((int) item.Key))
							LiveViewColorTemperature.AddValues(item.Value, item.Key);
					}
					else
						LiveViewColorTemperature.AddValues(item.Value, item.Key);
				}

				LiveViewColorTemperature.ReloadValues();
				LiveViewColorTemperature.IsEnabled = true;
				LiveViewColorTemperature.SetValue(val, false);
			}
			catch (Exception ex)
			{
				Log.Debug("Error getting LiveView Color Temperature values", ex);
			}
		}

		/// <summary>
		/// Writes the chosen Kelvin value to the camera; failures are only logged.
		/// </summary>
		private void ColorTemperature_ValueChanged(object sender, string key, long val)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				EosCamera.SetProperty(ObjectProperties.PROP_COLOR_TEMPERATURE, val);
			}
			catch (Exception ex)
			{
				Log.Debug("Error setting ColorTemperature to camera", ex);
			}
		}
		/// <summary>
		/// Same as ColorTemperature_ValueChanged but for the live view color temperature property.
		/// </summary>
		private void LiveViewColorTemperature_ValueChanged(object sender, string key, uint val)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				EosCamera.SetProperty(ObjectProperties.PROP_LIVEVIEW_COLOR_TEMPERATURE, val);
			}
			catch (Exception ex)
			{
				Log.Debug("Error setting LiveViewColorTemperature to camera", ex);
			}
		}

		/// <summary>
		/// Filters _wbTable by the camera's white balance codes. A model in the special list gets
		/// the color temperature code added even if the camera omits it.
		/// </summary>
		private void InitWb()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();

			WhiteBalance = new NikonControl.Devices.Classes.PropertyValue<long>();
			WhiteBalance.ValueChanged += WhiteBalance_ValueChanged;
			try
			{
				List<int> lstWB  = GetSettingsList(ObjectProperties.PROP_WHITE_BALANCE);
				if (_camerasThatSupportColorTemperatureWithoutKIcon.Contains(DeviceName.ToUpper()))
				{
					lstWB.Add(EdsWhiteBalanceColorTemperature);
				}

				long val = EosCamera.GetProperty(ObjectProperties.PROP_WHITE_BALANCE);

				if (lstWB.Count > 0)
					WhiteBalance.Clear();

				foreach (var item in _wbTable)
				{
					if (lstWB.Count > 0)
					{
						if (lstWB.Contains(item.Key))
							WhiteBalance.AddValues(item.Value, item.Key);
					}
					else
						WhiteBalance.AddValues(item.Value, item.Key);
				}

				WhiteBalance.ReloadValues();
				WhiteBalance.IsEnabled = true;
				WhiteBalance.SetValue(val, false);
				// True only when the allowed list holds the color temperature code. An empty
				// camera list leaves this false even though every entry was offered.
				IsCustomColorTemperatureEnabled = lstWB.Contains(EdsWhiteBalanceColorTemperature);
			}
			catch (Exception ex)
			{
				Log.Debug("Error get WB", ex);
			}
		}

		/// <summary>
		/// The flag is updated only after SetProperty returns. If the write throws, it keeps its
		/// old value.
		/// </summary>
		private void WhiteBalance_ValueChanged(object sender, string key, long val)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				EosCamera.SetProperty(ObjectProperties.PROP_WHITE_BALANCE, val);
				DoesColorTemperatureNeedToBeSet = val == EdsWhiteBalanceColorTemperature;
			}
			catch (Exception ex)
			{
				Log.Debug("Error setting WB to camera", ex);
			}
		}

		/// <summary>
		/// Marks live view white balance as a setting that must be applied, then fills the list the
		/// same way InitWb does, but without touching IsCustomColorTemperatureEnabled.
		/// </summary>
		private void InitLiveViewWb()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			IsLiveViewWhiteBalanceSettingRequired = true;
			LiveViewWhiteBalance = new PropertyValue();
			LiveViewWhiteBalance.ValueChanged += LiveViewWhiteBalance_ValueChanged;
			try
			{
				List<int> lstWB  = GetSettingsList(ObjectProperties.PROP_LIVEVIEW_WHITE_BALANCE);
				if (_camerasThatSupportColorTemperatureWithoutKIcon.Contains(DeviceName.ToUpper()))
				{
					lstWB.Add(EdsWhiteBalanceColorTemperature);
				}
				long val = EosCamera.GetProperty(ObjectProperties.PROP_LIVEVIEW_WHITE_BALANCE);
				if (lstWB.Count > 0)
					LiveViewWhiteBalance.Clear();

				foreach (var item in _wbTable)
				{
					if (lstWB.Count > 0)
					{
						if (lstWB.Contains(item.Key))
							LiveViewWhiteBalance.AddValues(item.Value, item.Key);
					}
					else
						LiveViewWhiteBalance.AddValues(item.Value, item.Key);
				}

				LiveViewWhiteBalance.ReloadValues();
				LiveViewWhiteBalance.IsEnabled = true;
				LiveViewWhiteBalance.SetValue(val, false);

			}
			catch (Exception ex)
			{
				Log.Debug("Error getting Live View WB values", ex);
			}
		}

		/// <summary>
		/// Mirrors WhiteBalance_ValueChanged for live view, setting
		/// DoesLiveViewColorTemperatureNeedToBeSet when code 9 is written successfully.
		/// </summary>
		private void LiveViewWhiteBalance_ValueChanged(object sender, string key, long val)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				EosCamera.SetProperty(ObjectProperties.PROP_LIVEVIEW_WHITE_BALANCE, val);
				DoesLiveViewColorTemperatureNeedToBeSet = val == EdsWhiteBalanceColorTemperature;
			}
			catch (Exception ex)
			{
				Log.Debug("Error setting Live View WB to camera", ex);
			}
		}

		/// <summary>
		/// Clears the movie ISO flag and builds a fresh IsoNumber before ReInitIso fills it.
		/// </summary>
		private void InitIso()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			IsMovieIsoNumberSettingRequired = false;
			IsoNumber = new PropertyValue();
			IsoNumber.ValueChanged += IsoNumber_ValueChanged;
			ReInitIso();
		}

		private void IsoNumber_ValueChanged(object sender, string key, long val)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				EosCamera.SetProperty(ObjectProperties.PROP_ISO, val);
			}
			catch (Exception ex)
			{
				Log.Debug("Error set ISO to camera", ex);
			}
		}

		/// <summary>
		/// On the first fill with no camera list, the whole table is offered but the control stays
		/// disabled, because the current value cannot be found in the empty list. With a list, only
		/// listed codes are offered.
		/// </summary>
		private void ReInitIso()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				List<int> lstIso = GetSettingsList(ObjectProperties.PROP_ISO);
				long val = EosCamera.GetProperty(ObjectProperties.PROP_ISO);

				// Captured before Clear, so an empty camera list on a later call leaves the
				// existing values in place rather than replacing them with the whole table.
				bool isIsoNumberValuesNotSet = IsoNumber.Values.Count == 0;
				if (lstIso.Count > 0)
					IsoNumber.Clear();

				if (isIsoNumberValuesNotSet && lstIso.Count == 0)
				{
					foreach (var item in _isoTable)
					{
						IsoNumber.AddValues(item.Value, (int) item.Key);
					}
				}
				else
				{
					foreach (var item in _isoTable)
					{
						if (lstIso.Contains((int) item.Key))
							IsoNumber.AddValues(item.Value, (int) item.Key);
					}
				}

				// The control is enabled only when the camera's current code is in its allowed
				// list; otherwise it is disabled and no value is stored.
				if (lstIso.IndexOf((int) val) != -1)
				{
					IsoNumber.SetValue((int) val, false);
					IsoNumber.IsEnabled = true;
				}
				else
				{
					IsoNumber.IsEnabled = false;
				}
			}
			catch (Exception ex)
			{
				Log.Debug("Error set iso ", ex);
			}
		}
		#endregion

		private void ExposureMeteringMode_ValueChanged(object sender, string key, int val)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			lock (Locker)
			{
			}
		}

		private void CompressionSetting_ValueChanged(object sender, string key, int val)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			lock (Locker)
			{
			}
		}

		private void ExposureCompensation_ValueChanged(object sender, string key, int val)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			lock (Locker)
			{
			}
		}

		/// <summary>
		/// Receives the mode label, not the code, because SetEnabledValues switches on labels.
		/// </summary>
		private void Mode_ValueChanged(object sender, string key, long val)
		{
			SetEnabledValues(key);
		}

		/// <summary>
		/// "M" enables both controls, "A" only aperture and "Tv" only shutter speed. "P" and every
		/// other label disable both.
		/// </summary>
		private void SetEnabledValues(string mode)
		{
			lock (Locker)
			{
				switch (mode)
				{
					case "M":
						ShutterSpeed.IsEnabled = true;
						FNumber.IsEnabled = true;
						break;
					case "P":
						ShutterSpeed.IsEnabled = false;
						FNumber.IsEnabled = false;
						break;
					case "A":
						ShutterSpeed.IsEnabled = false;
						FNumber.IsEnabled = true;
						break;
					case "Tv":
						ShutterSpeed.IsEnabled = true;
						FNumber.IsEnabled = false;
						break;
					default:
						ShutterSpeed.IsEnabled = false;
						FNumber.IsEnabled = false;
						break;
				}
			}
		}

		private void ShutterSpeed_ValueChanged(object sender, string key, long val)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			// val must be a key of _shutterTable, because this lookup sits outside any try.
			Log.Info("Setting Shutterspeed to: " + _shutterTable[(uint) val]);

			lock (Locker)
			{
				// Allows at most five attempts: the counter drops to 4, 3, 2, 1, 0, and the loop
				// stops at 0 or at the first attempt that needs no retry.
				int setRetryCount = 5;
				bool setRetryRequired = false;
				do
				{
					setRetryCount--;
					setRetryRequired = false;
					try
					{
						EosCamera.SetProperty(ObjectProperties.PROP_TV, val);
						Log.Info("Changed Shutterspeed to: " + _shutterTable[(uint) val]);
						// A non-zero read-back that differs from the requested code is raised as a
						// busy error, logged and retried. The exception does not leave this method.
						var propv = EosCamera.GetProperty(ObjectProperties.PROP_TV);
						if (propv != 0 && propv != val) 
							throw new EosException(EosErrorDeviceBusy, string.Format("Could not set shutter speed to {0}. Retrying...", propv));
					}
					catch (EosException eosExp)
					{
						Log.Error($"Error set property shutter speed: {eosExp} {eosExp.EosErrorCode}");
						// Only a busy error retries. Any other failure, including a non-EOS
						// exception, ends the loop after logging.
						setRetryRequired = eosExp.EosErrorCode == EosErrorDeviceBusy;
					}
					catch (Exception exp)
					{
						Log.Error("Error set property sP", exp);
					}

				} while (setRetryRequired && setRetryCount > 0);
			}
		}

		public override void StartLiveView()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			StartLiveViewDetail();
		}

		public override void StartLiveViewOnCameraAndPc()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			StartLiveViewDetail(true);
		}

		/// <summary>
		/// The flags, event and start time change only if StartLiveView returns without throwing.
		/// </summary>
		private void StartLiveViewDetail(bool OnCameraAsWell = false)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				Log.Info("StartLiveView");
				EosCamera.StartLiveView(OnCameraAsWell);

				LiveViewOn = true;
				LiveViewCancelRequested = false;
				// Makes WaitForLiveViewStopped block until a stop event, Close, Init or shutdown
				// sets the event again.
				LiveViewStoppedEvent.Reset();
				LastLiveviewStart = DateTime.Now;
			}
			catch (EosException error)
			{
				// Busy and disconnected are treated as passing conditions. Any other EOS error
				// removes both LiveView and RecordMovie, so later StopLiveView calls do nothing.
				if ((long) error.EosErrorCode != EosErrorDeviceBusy
				    && (long) error.EosErrorCode != EosErrorCommDisconnected)
				{
					Capabilities.Remove(CapabilityEnum.LiveView);
					Capabilities.Remove(CapabilityEnum.RecordMovie);
					Log.Debug("Live view not supported.");
				}

				Log.Debug(error);
			}
		}

		/// <summary>
		/// Does nothing unless live view is on and still a capability.
		/// </summary>
		public override void StopLiveView(bool forceStop = false)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			if (LiveViewOn && Capabilities.Contains(CapabilityEnum.LiveView))
			{

				lock (Locker)
				{
					// Set before the SDK calls, so the stopped event these calls trigger does not
					// restart live view and frame reads stop returning data.
					LiveViewCancelRequested = true;
					Log.Info("StopLiveView");
					if (EosCamera != null)
					{
						EosCamera.DisableAutoFocus();
						EosCamera.StopLiveView();
					}
					else
						Log.Error("EosCamera is disconnected.");
				}
			}
		}

		/// <summary>
		/// Returns false if the event is not signaled within the timeout.
		/// </summary>
		public bool WaitForLiveViewStopped(int timeoutMs = 3000)
		{
			return LiveViewStoppedEvent.WaitOne(timeoutMs);
		}

		public bool WaitForLiveViewStarted(int timeoutMs = 3000)
		{
			return LiveViewStartedEvent.WaitOne(timeoutMs);
		}

		public void ResetLiveViewStartedEvent()
		{
			LiveViewStartedEvent.Reset();
		}

		private void HandleLiveViewStarted(object sender, EventArgs e)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			LiveViewOn = true;
			LiveViewStartedEvent.Set();
			Log.Debug("Live view started event.");
		}

		/// <summary>
		/// Unless a stop was requested, a live view that ends one minute or more after its last
		/// start is restarted on both camera and PC.
		/// </summary>
		private void HandleLiveViewStopped(object sender, EventArgs e)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			LiveViewOn = false;
			LiveViewStoppedEvent.Set();
			LiveViewStartedEvent.Reset();
			Log.Debug("Live view stopped event.");

			if (LiveViewCancelRequested == false)
			{
				// Started 30 seconds ago gives 0.5, below 1, so no restart; started 90 seconds ago
				// gives 1.5, so live view restarts and LastLiveviewStart is refreshed.
				var minutesSinceLastLiveviewStart = DateTime.Now.Subtract(LastLiveviewStart).TotalMinutes;

				//Restart live view only if minimum 1 minute passed since last life view start. This is to control
				//the situation where user starts the live view and immediately hit capture button, but the capture
				//does not happen for a reason already passed the singnal to start live view, so the live view appears on the camera
				//and it will be alive until you stop.
				if (minutesSinceLastLiveviewStart >= 1)
				{
					Log.Info("Restarting live view that stopped after: " + minutesSinceLastLiveviewStart.ToString("N"));
					StartLiveViewOnCameraAndPc();
				}
			}
		}

		/// <summary>
		/// Returns null with no camera or after a stop request. Otherwise it returns an object
		/// whose image fields are filled only when the SDK call yields a length.
		/// </summary>
		public override LiveViewData GetLiveViewImage(bool isAlphaValueSetTo255Required)
		{
			if (EosCamera == null)
				return null;

			EosCamera.ThrowExceptionIfIncorrectThread();
			lock (Locker)
			{
				if (LiveViewCancelRequested)
					return null;

				var liveViewData = new LiveViewData();

				int? result = EosCamera.GetLiveViewImage();

				if (result != null)
				{
					liveViewData.ImageData = EosCamera.LastLiveViewData;
					liveViewData.ImageDataLength = result.Value;
				}

				return liveViewData;
			}
		}

		/// <summary>
		/// Clears the cancel flag and refreshes the start time, so the restart rule in
		/// HandleLiveViewStopped applies to movie live view too. LiveViewOn waits for the started
		/// event.
		/// </summary>
		public override void StartMovieLiveView()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			EosCamera.DisableAutoFocus();
			Log.Info("StartMovieLiveView");

			LiveViewCancelRequested = false;
			LastLiveviewStart = DateTime.Now;

			EosCamera.StartMovieLiveView(); // Not able to start the liveview and movie at the same time.	
		}

		/// <summary>
		/// Sets the cancel flag under Locker so no frame read runs during the stop and no automatic
		/// restart follows.
		/// </summary>
		public override void StopMovieLiveView()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			lock (Locker)
			{
				LiveViewCancelRequested = true;
				EosCamera.StopMovieLiveView();
			}
		}

		public void SavePhotosToCameraAndFolder(string path, string temporaryVideoFilePath)
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			EosCamera.SavePicturesToHostAndCamera(path, temporaryVideoFilePath);
		}

		/// <summary>
		/// Clears the ignore flag that RequestToIgnoreObjectEvent_DirItemCreated sets, before
		/// recording starts.
		/// </summary>
		public override void StartRecordMovie()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			EosCamera.IgnoreObjectEvent_DirItemCreated = false;
			EosCamera.StartRecordMovie();
		}

		public override void StopRecordMovie()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			EosCamera.StopRecordMovie();
		}

		public override void AutoFocus()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			EosCamera.EnableAutoFocus();
		}

		public void DisableAutoFocus()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			EosCamera.DisableAutoFocus();
		}

		public override void Focus(int step)
		{
		}

		public override void Focus(int x, int y)
		{
		}

		public override void CapturePhotoNoAf()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			Capture(false);
		}

		public override void CapturePhoto()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			Capture(true);
		}


		/// <summary>
		/// A capture requested while live view is on is logged but still attempted.
		/// </summary>
		private void Capture(bool focus)
		{
			if (EosCamera == null)
				throw new Exception("Camera is not connected.");

			EosCamera.ThrowExceptionIfIncorrectThread();

			if (LiveViewOn)
			{
				Log.Error("capturing while live view wasn't stopped.");
			}

			lock (Locker)
			{
				try
				{
					if (focus)
					{
						EosCamera.TakePicture();
					}
					else
					{
						EosCamera.TakePictureNoAf();
					}
				}
				catch (COMException comException)
				{
					ErrorCodes.GetException(comException);
				}
				catch (NotImplementedException)
				{
					throw;
				}
				catch (EosException ex) when ((long) ex.EosErrorCode == EosErrorTakePictureLensRetracted)
				{
					// Each when filter tests one code. An EOS error with any other code reaches
					// the last catch and is rethrown unchanged.
					throw new CaptureFailedException(CaptureFailureReason.LensRetracted, ex);
				}
				catch (EosException ex) when ((long) ex.EosErrorCode == EosErrorTakePictureNoLens)
				{
					throw new CaptureFailedException(CaptureFailureReason.NoLens, ex);
				}
				catch (EosException ex) when ((long) ex.EosErrorCode == EosErrorTakePictureAfFailed)
				{
					throw new CaptureFailedException(CaptureFailureReason.AutoFocusFailed, ex);
				}
				catch (Exception)
				{
					throw;
				}
			}
		}

		public override void ReadDeviceProperties(int o)
		{
		}

		public override void TransferFile(object o, string filename)
		{
		}

		public void RequestToIgnoreObjectEvent_DirItemCreated()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			EosCamera.IgnoreObjectEvent_DirItemCreated = true;
		}

		/// <summary>
		/// Each of the three Read methods returns the table label for the camera's current code, or
		/// empty text if the code is not in its table or the read fails.
		/// </summary>
		public string ReadFNumberValueFromCamera()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				int fnumber = (int) EosCamera.GetProperty(ObjectProperties.PROP_AV);
				if (_apertureTable.ContainsKey(fnumber)) return _apertureTable[fnumber];
				Log.Info($"FNumber value read from camera not found on _apertureTable: {fnumber}");
				return String.Empty;
			}
			catch (Exception e)
			{
				Log.Error("Cannot read FNumber from camera", e);
				return String.Empty;
			}
		}

		public string ReadIsoNumberValueFromCamera()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				uint isoNumber = (uint) EosCamera.GetProperty(ObjectProperties.PROP_ISO);
				if (_isoTable.ContainsKey(isoNumber)) return _isoTable[isoNumber];
				Log.Info($"IsoNumber value read from camera not found on _isoTable: {isoNumber}");
				return String.Empty;
			}
			catch (Exception e)
			{
				Log.Error("Cannot read IsoNumber from camera", e);
				return String.Empty;
			}
		}

		public string ReadShutterSpeedValueFromCamera()
		{
			EosCamera.ThrowExceptionIfIncorrectThread();
			try
			{
				uint shutterSpeed = (uint) EosCamera.GetProperty(ObjectProperties.PROP_TV);
				if (_shutterTable.ContainsKey(shutterSpeed)) return _shutterTable[shutterSpeed];
				Log.Info($"ShutterSpeed value read from camera not found on _shutterTable: {shutterSpeed}");
				return String.Empty;
			}
			catch (Exception e)
			{
				Log.Error("Cannot read ShutterSpeed from camera", e);
				return String.Empty;
			}
		}

		/// <summary>
		/// Re-applies the mode rules of SetEnabledValues using the current Mode label.
		/// </summary>
		public override void SetEnabledPropertiesBasedOnCurrentMode()
		{
			SetEnabledValues(Mode.Value);
		}
	}
}
