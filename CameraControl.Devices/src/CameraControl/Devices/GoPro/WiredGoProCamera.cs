/*
 * Controls a GoPro over USB through HTTP requests to /gopro/camera/ paths at the given IP address.
 * Each synchronous override runs its async work through Task.Run(...).Wait(), so callers block
 * until the camera answers or all retries fail. Every higher-level step, such as presets,
 * resolution, anti-flicker, frame rate and shutter, goes through SendCommandToCamera or
 * SetSettingToOption, which share one retry loop. SaveAntiFlickerValue stores the anti-flicker
 * value, and ActivateVideoMode writes it back.
 */
using NikonControl.Devices;
using NikonControl.Devices.Classes;
using Newtonsoft.Json.Linq;
using static CameraControl.Devices.GoPro.GoProBluetoothDeviceHelper;

namespace CameraControl.Devices.GoPro;

public class WiredGoProCamera : GoProBaseCamera {
    public USBDeviceInfo USBDeviceInfo { get; protected set; }
    public override string DeviceNameSuffix {
        get {
            return "USB";
        }
    }

    /// <summary>
    /// Requires a GoProModelNumber that parses as an integer and a non-null GoProModelName, as
    /// IsWiredGoProSupported sets them.
    /// </summary>
    public WiredGoProCamera(string ipAddress, string deviceId, USBDeviceInfo usbDeviceInfo) {
        USBDeviceInfo = usbDeviceInfo;
        _cameraIPAddress = ipAddress;
        Log.Info("Wired GoPro Hero: " + USBDeviceInfo.GoProModelNumber);
        // Example: "HERO11 Black" becomes "11 Black", then "11".
        var modelName = USBDeviceInfo.GoProModelName.Replace("HERO", string.Empty);
        modelName = modelName.Replace(" Black", string.Empty); //Some GoPro camera model numbers (Like GoPro Hero10 Black or Hero11 Black) have "Black" as part of model number
        ModelNumber = int.Parse(USBDeviceInfo.GoProModelNumber);
        if (ModelNumber >= 11) {
            HasControlsSetting = true;
            Log.Info("Wired GoPro has control settings");
        }

        // DisplayName and DeviceName end up as the same string, for example "GoPro <deviceId> 11
        // USB".
        DisplayName = $"GoPro {deviceId} {modelName} {DeviceNameSuffix}";
        _hasModelNameBeenAddedToDisplayName = true;
        _deviceNameWithoutSerial = "GoPro " + modelName;
        DeviceName = DisplayName;
        DeviceId = deviceId;

        FirmwareVersion = USBDeviceInfo.FirmwareVersion;
        SerialNumber = USBDeviceInfo.SerialNumber;
        var modellId = FirmwareVersion[..3];
        var numbersDelimitedByPeriods = FirmwareVersion[4..];
        // The same parse as on the Bluetooth camera: "H21.01.01.42.00" gives 1014200.
        var firmwareNumbers = int.Parse(numbersDelimitedByPeriods.Replace(".", string.Empty));
        //“RAW” 001-007 => HD9   010-014 => H21  100-105 => H22  020-025 => H23   030-036 => H24
        switch (modellId) {
            case "HD9":
                _useOpenGoPro = true;
                //Firmware Version "HD9.01.01.72.00" was providing bugged wired connection.
                if (firmwareNumbers < 1017200) {
                    Log.Error("GoPro firmware version isn't supported");
                }

                break;
            case "H21":
                _useOpenGoPro = true;
                //Firmware Version "H21.01.01.42.00" was providing bugged wired connection.
                if(firmwareNumbers < 1014200) {
                    // Only logged, and setup continues.
                    Log.Error("GoPro firmware version isn't supported");
                }
                
                break;
            case "H22":
                _useOpenGoPro = true;
                break;
            case "H23":
                _useOpenGoPro = true;
                break;
            case "H24":
                _useOpenGoPro = true;
                break;
            default:
                _useOpenGoPro = false;
                break;
        }

        Log.Info($"GoPro FirmwareVersion: {FirmwareVersion}. Open GoPro Compatible: {_useOpenGoPro}");

        _baseUri = "http://" + _cameraIPAddress;
        Manufacturer = "GoPro";
        Capabilities.Add(NikonControl.Devices.Classes.CapabilityEnum.RecordMovie);
        IsConnected = true;
        VideoFps = 30;
    }

    public override bool ActivatePhotoMode() {
        var success = false;
        // The photo-output result is not used, so success reflects only the photo presets group
        // request.
        SetPhotoOutputToStandard();
        // Task.Run keeps the awaited continuations on pool threads while Wait blocks the caller
        // until the chain ends.
        Task.Run(async () => {
            try {
                success = await LoadPhotoPresetsGroup();
            } catch(Exception e) {
                Log.Error("Failed to activate video mode on wired GoPro", e);
            }
        }).Wait();
        return success;
    }

    public override bool ActivateVideoMode() {
        var success = false;
        Task.Run(async () => {
            try {
                // The steps run in order and stop at the first false: controls on model 11 and
                // above, video presets group, video preset on model 13 and above, resolution,
                // anti-flicker, then frame rate.
                if(HasControlsSetting) {
                    success = await SetControlsToPro();
                } else {
                    success = true;
                }

                if(!success) {
                    return;
                }

                success = await LoadVideoPresetsGroup();

                if(!success) {
                    return;
                }

                if (ModelNumber >= 13) {
                    success = await LoadVideoPreset();

                    if (!success) {
                        return;
                    } 
                }

                success = await SetVideoResolutionTo1080p();

                if(!success) {
                    return;
                }

                success = await SetVideoAntiFlickerToPreviouslyReadValue();

                if(!success) {
                    return;
                }

                // The frame rate depends on the stored anti-flicker value and the desired
                // VideoFps, which the constructor sets to 30.
                var videoFpsValue = GetVideoFpsValueForAntiFlickerValueAndInitiallyDesiredFps(AntiFlickerValue, VideoFps);
                success = await SetVideoFrameRate(videoFpsValue);

            } catch(Exception e) {
                Log.Error("Failed to activate video mode on wired GoPro", e);
            }

        }).Wait();
        return success;
    }

    /// <summary>
    /// Stays 0 until SaveAntiFlickerValue runs, and ActivateVideoMode writes whatever value is
    /// held.
    /// </summary>
    public byte AntiFlickerValue { get; set; }
    public bool HasAntiFlickerBeenRead { get; set; }

    public override void SaveAntiFlickerValue(byte value) {
        AntiFlickerValue = value;
        HasAntiFlickerBeenRead = true;
    }

    public override bool ReadAntiFlickerValue() {
        var success = false;
        Task.Run(async () => {
            // Returns the status request's result, and HasAntiFlickerBeenRead is not checked here.
            success = await GetCameraStatus(true);

        }).Wait();
        return success;
    }

    public override bool SetAutoPowerDownToNever() {
        var success = false;
        Task.Run(async () => {
            // Goes through the same retry loop as every setting, so the call can block for all 17
            // tries.
            success = await SetSettingToOption(SETTING_ID_AUTO_POWER_DOWN, 0);

        }).Wait();
        return success;
    }
    public override bool SetPhotoOutputToStandard() {
        var success = false;
        Task.Run(async () => {
            success = await SetSettingToOption(SETTING_ID_PHOTO_OUTPUT, 0);

        }).Wait();
        return success;
    }

    public override void Close() {
        //Need to do nothing. 
        //Keep session alive to keep camera awake in pairing.
    }

    public async Task<bool> EnableUSBControl() {
        // The enable is sent only if the disable succeeded, and the result is true only when both
        // succeed.
        if(await SendCommandToCamera("control/wired_usb?p=0", descriptionForLogs: "Disable USB control")) {
            if(await SendCommandToCamera("control/wired_usb?p=1", descriptionForLogs: "Enable USB control")) {
                return true;
            }
        }
        return false;
    }

    public async Task<bool> SetControlsToPro() {
        var success = await SetSettingToOption(SETTING_ID_CONTROLS, 1);
        return success;
    }

    public async Task<bool> LoadPhotoPresetsGroup() {
        var success = await SendCommandToCamera("presets/set_group?id=1001", descriptionForLogs: "Load photo preset");
        return success;
    }
    public async Task<bool> LoadVideoPresetsGroup() {
        var success = await SendCommandToCamera("presets/set_group?id=1000", descriptionForLogs: "Load video presets group");
        return success;
    }
    public async Task<bool> LoadVideoPreset() {
        var success = await SendCommandToCamera("presets/load?id=0", descriptionForLogs: "Load FLAT_MODE_VIDEO preset");
        return success;
    }

    public async Task<bool> SetVideoResolutionTo1080p() {
        byte option;
        // Model 12 gets option 106, and every other model gets option 9.
        if (ModelNumber == 12) {
            //1080p Wide option is no longer available starting with GoPro 12.
            option = 106;
        } else {
            option = 9;
        }

        var success = await SetSettingToOption(SETTING_ID_VIDEO_RESOLUTION, option);
        return success;
    }
    public async Task<bool> SetVideoAntiFlickerToPreviouslyReadValue() {
        var success = await SetSettingToOption(SETTING_ID_ANTI_FLICKER, AntiFlickerValue);
        return success;
    }
    public async Task<bool> SetVideoFrameRate(byte videoFpsValue) {
        // HasNewFrameRateSetting decides which setting id receives the value.
        var setting = HasNewFrameRateSetting ? SETTING_ID_FRAME_RATE : SETTING_ID_VIDEO_FPS;
        var success = await SetSettingToOption(setting, videoFpsValue);
        return success;
    }

    /// <summary>
    /// Makes up to 17 tries, and each GetJson call gets a 400 ms timeout. The counter is
    /// decremented before each try, so logging is enabled only on the seventeenth try, when the
    /// counter reaches 0. Status OK or InternalServerError ends the loop with true. Any other
    /// status or an exception leads to another try, and false comes back once the tries run out.
    /// </summary>
    public async Task<bool> SendCommandToCamera(string command, string descriptionForLogs) {
        var maxNumberOfTries = 17;
        var timeoutMs = 400;
        try {
            var uri = "/gopro/camera/" + command;
            var jsonSuccess = false;
            JObject json = new();
            do {
                maxNumberOfTries--;
                var logErrors = maxNumberOfTries == 0;
                try {
                    var result = await GetJson(uri, timeoutMs, logErrors);
                    if(result.StatusCode == System.Net.HttpStatusCode.OK || result.StatusCode == System.Net.HttpStatusCode.InternalServerError) {
                        jsonSuccess = true;
                    } else {
                        if(logErrors) {
                            NikonControl.Devices.BaseCameraDevice.Log.Info($"Retrying {descriptionForLogs} wired GoPro camera. Tries left: {maxNumberOfTries}");
                        }
                    }

                } catch(Exception e) {
                    if(logErrors) {
                        NikonControl.Devices.BaseCameraDevice.Log.Error(descriptionForLogs + " for wired GoPro camera failed.", e);
                    }
                }
            } while(!jsonSuccess && maxNumberOfTries > 0);

            return jsonSuccess;
        } catch(Exception e) {
            // The outer catch turns any exception raised outside the per-try handler into false.
            NikonControl.Devices.BaseCameraDevice.Log.Error(descriptionForLogs + " for wired GoPro camera failed", e);
            return false;
        }
    }

    public async Task<bool> SendCommandToStartShutter() {
        var success = await SendCommandToCamera("shutter/start", descriptionForLogs: "Start shutter");
        return success;
    }
    public async Task<bool> SendCommandToStopShutter() {
        var success = await SendCommandToCamera("shutter/stop", descriptionForLogs: "Stop shutter");
        return success;
    }

    /// <summary>
    /// Uses the same retry count, timeout, success rule and log-on-last-try behaviour as
    /// SendCommandToCamera, with both bytes sent as decimal query values.
    /// </summary>
    public async Task<bool> SetSettingToOption(byte setting, byte option) {
        var maxNumberOfTries = 17;
        var timeoutMs = 400;
        try {
            var uri = $"/gopro/camera/setting?setting={setting}&option={option}";
            var jsonSuccess = false;
            JObject json = new();
            do {
                maxNumberOfTries--;
                var logErrors = maxNumberOfTries == 0;
                try {
                    var result = await GetJson(uri, timeoutMs, logErrors);
                    if(result.StatusCode == System.Net.HttpStatusCode.OK || result.StatusCode == System.Net.HttpStatusCode.InternalServerError) {
                        jsonSuccess = true;
                    } else {
                        if(logErrors) {
                            NikonControl.Devices.BaseCameraDevice.Log.Info($"Retrying change of setting {setting} for wired GoPro camera. Tries left: {maxNumberOfTries}");
                        }
                    }

                } catch(Exception e) {
                    if(logErrors) {
                        NikonControl.Devices.BaseCameraDevice.Log.Error($"Change of setting {setting} for wired GoPro camera failed.", e);
                    }
                }
            } while(!jsonSuccess && maxNumberOfTries > 0);

            return jsonSuccess;
        } catch(Exception e) {
            NikonControl.Devices.BaseCameraDevice.Log.Error($"Change of setting {setting} for wired GoPro camera failed", e);
            return false;
        }
    }

    public override void StartRecordMovie() {
        // IsBusy is set before video mode is set up, so it stays true if GoProFailureException is
        // thrown. The start shutter result is not checked.
        IsBusy = true;
        if(!ActivateVideoMode()) {
            throw new GoProFailureException("Cannot activate video mode on GoPro.");
        }
        Task.Run(async () => {
            await SendCommandToStartShutter();
        }).Wait();
    }

    public override bool SendCommandToStopRecordingMovie() {
        var success = false;
        Task.Run(async () => {
            // Blocks until the stop shutter request succeeds or its retries run out.
            success = await SendCommandToStopShutter();
        }).Wait();
        return success;
    }

    public override bool SendCommandToTriggerPhotoShutter() {
        var success = false;
        Task.Run(async () => {
            // Stop is sent only when start succeeded, and the result is true only if both succeed.
            success = await SendCommandToStartShutter();
            if(success) {
                success = await SendCommandToStopShutter();
            }
        }).Wait();
        return success;
    }
}
