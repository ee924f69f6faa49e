/*
 * Controls a GoPro over Bluetooth LE by passing each command to the GoProBluetoothDeviceHelper
 * given to the constructor, and keeps an HTTP base address for the requests it sends over Wi-Fi.
 * The constructor parses the model name and firmware string to set the feature flags and
 * _useOpenGoPro, and _useOpenGoPro later decides whether short sleeps follow commands.
 * ReadAntiFlickerValue and EnableWiFiOnGoPro send a request through the helper, then poll a helper
 * flag every 100 ms for up to 2.5 seconds. ActivateVideoMode writes back the anti-flicker value
 * the helper holds, which ReadAntiFlickerValue requests. A Bluetooth disconnect raises the
 * camera-disconnected event.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using Helpers.Classes;
using static CameraControl.Devices.GoPro.GoProBluetoothDeviceHelper;

namespace CameraControl.Devices.GoPro;

public class GoProCamera : GoProBaseCamera {
    protected GoProBluetoothDeviceHelper _goProBluetoothDeviceHelper;

    /// <summary>
    /// Set after the first full enable request, which allows later calls to try the ping shortcut.
    /// </summary>
    public bool HasEnableWiFiOnGoProBeenExecutedOnce { get; set; }
    public bool HaveWiFiConnectionsBeenCached { get; set; }

    public GoProBluetoothDeviceHelper GoProBluetoothDeviceHelper => _goProBluetoothDeviceHelper;

    public GoProCamera(GoProBluetoothDeviceHelper goProBluetoothDeviceHelper) {
        // The camera address comes from app settings, not from the helper, and it also forms
        // _baseUri below.
        _cameraIPAddress = AppSettings.Instance.GoProIpAddress;
        _goProBluetoothDeviceHelper = goProBluetoothDeviceHelper;

        Log.Info("GoPro ModelName: " + goProBluetoothDeviceHelper.ModelName);
        // Example: a ModelName of "HERO11 Black" becomes "11 Black", and its first space-separated
        // word "11" parses to 11. A first word that is not a number makes int.Parse throw, and the
        // constructor fails.
        var modelName = goProBluetoothDeviceHelper.ModelName.Replace("HERO", string.Empty);
        var modelNumberStr = modelName.Split(' ').FirstOrDefault();
        ModelNumber = int.Parse(modelNumberStr ?? "0");
        // Model 11 and above gets the controls setting, and 13 and above also gets the new
        // frame-rate setting.
        if (ModelNumber >= 11) {
            HasControlsSetting = true;
            Log.Info("GoPro has control settings");
            if (ModelNumber >= 13) {
                HasNewFrameRateSetting = true;
                Log.Info("GoPro has new Frame Rate setting");
            }
        }

        DisplayName = goProBluetoothDeviceHelper.DeviceId + " " + modelName;
        _hasModelNameBeenAddedToDisplayName = true;
        _deviceNameWithoutSerial = "GoPro " + modelName;
        DeviceName = goProBluetoothDeviceHelper.AccessPointName;
        _hasCameraNameBeenRead = true;
        DeviceId = goProBluetoothDeviceHelper.DeviceId;

        FirmwareVersion = goProBluetoothDeviceHelper.FirmwareVersion;
        var modellId = FirmwareVersion[..3];
        var numbersDelimitedByPeriods = FirmwareVersion[4..];
        var firmwareNumbers = int.Parse(numbersDelimitedByPeriods.Replace(".", string.Empty));
        //“RAW” 001-007 => HD9   010-014 => H21  100-105 => H22  020-025 => H23   030-036 => H24
        switch (modellId) {
            case "HD9":
                _useOpenGoPro = true;
                //Firmware Version "HD9.01.01.72.00" was providing bugged wired connection.
                if (firmwareNumbers < 1017200) {
                    // An older firmware is only logged, and setup continues.
                    Log.Error("GoPro firmware version isn't supported");
                } 

                break;
            case "H21":
                _useOpenGoPro = true;
                //Firmware Version "H21.01.01.42.00" was providing bugged wired connection.
                if (firmwareNumbers < 1014200) {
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
                // Any other prefix counts as not Open GoPro compatible, which turns on the extra
                // sleeps after photo mode, recording and shutter commands.
                _useOpenGoPro = false;
                break;
        }

        Log.Info($"GoPro FirmwareVersion: {goProBluetoothDeviceHelper.FirmwareVersion}. Open GoPro Compatible: {_useOpenGoPro}");

        _baseUri = "http://" + _cameraIPAddress;
        Manufacturer = "GoPro";
        Capabilities.Add(NikonControl.Devices.Classes.CapabilityEnum.RecordMovie);
        // IsConnected is set here without contacting the camera.
        IsConnected = true;
        // The desired rate, which ActivateVideoMode adjusts for the anti-flicker value before
        // sending.
        VideoFps = 30;

        // Subscribed after all state is set, and the handler detaches itself on disconnect.
        _goProBluetoothDeviceHelper.BluetoothLEDevice.ConnectionStatusChanged += Device_ConnectionStatusChanged;
    }

    private void Device_ConnectionStatusChanged(Windows.Devices.Bluetooth.BluetoothLEDevice sender, object args) {
        // Only the Disconnected status matters. Unsubscribing before raising the event means later
        // status changes on this device raise nothing.
        if(sender.ConnectionStatus == Windows.Devices.Bluetooth.BluetoothConnectionStatus.Disconnected) {
            if(_goProBluetoothDeviceHelper != null && _goProBluetoothDeviceHelper.BluetoothLEDevice != null) {
                _goProBluetoothDeviceHelper.BluetoothLEDevice.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
                OnCameraDisconnected(this, new NikonControl.Devices.Classes.DisconnectCameraEventArgs());
            }
        }
    }

    public override bool SetAutoPowerDownToNever() {
        // The result is not checked, so the method always reports true.
        _goProBluetoothDeviceHelper.SetAutoPowerDownToNever();
        return true;
    }

    public override bool ReadAntiFlickerValue() {
        // Clearing the flag first keeps a value from an earlier read from ending the wait at once.
        _goProBluetoothDeviceHelper.HasAntiFlickerBeenRead = false;
        _goProBluetoothDeviceHelper.QueryAntiFlickerValue();
        var timer = Stopwatch.StartNew();
        // Polls every 100 ms, and after more than 2500 ms it logs and returns false, so the caller
        // blocks for at most about 2.6 seconds.
        while (true) {
            if(timer.ElapsedMilliseconds > 2500) {
                Log.Error("Cannot read anti-flicker value from GoPro");
                return false;
            } else if(_goProBluetoothDeviceHelper.HasAntiFlickerBeenRead) {
                return true;
            } else {
                Thread.Sleep(100);
            }
        }
    }

    public bool EnableWiFiOnGoPro(bool doesComputerHaveMoreThanOneWiFiAdapter) {
        // The shortcut applies only to a model 11 on a computer with more than one Wi-Fi adapter,
        // after one full enable has run. A ping reply within 500 ms marks the access point as
        // enabled, and no enable command is sent.
        if(HasEnableWiFiOnGoProBeenExecutedOnce && doesComputerHaveMoreThanOneWiFiAdapter && ModelNumber == 11) {
            //Calling EnableWiFiOnGoPro() when HasEnableWiFiOnGoProBeenExecutedOnce is false 
            //won't disconnect current Wi-Fi connections from the GoPro in computer with only one Wi-Fi Adapter (Like Slim laptops)

            try {
                using(var pingSender = new Ping()) {
                    var replyGoProAtIpAddress = pingSender.Send(_cameraIPAddress, 500);
                    if(replyGoProAtIpAddress.Status == IPStatus.Success) {
                        _goProBluetoothDeviceHelper.IsWiFiAccessPointEnabled = true;
                        return true;
                    }
                }
            } catch(PingException) {
            }
        }

        // A failed, skipped or throwing ping ends up here. The flag is cleared before the request,
        // so only a fresh confirmation ends the wait below.
        _goProBluetoothDeviceHelper.IsWiFiAccessPointEnabled = false;

        _goProBluetoothDeviceHelper.EnableWiFiOnGoPro();
        // Set even if the wait below times out.
        HasEnableWiFiOnGoProBeenExecutedOnce = true;

        var timer = Stopwatch.StartNew();
        // Uses the same 100 ms polling and 2500 ms limit as ReadAntiFlickerValue.
        while(true) {
            if(timer.ElapsedMilliseconds > 2500) {
                Log.Error("Cannot enable WiFi on GoPro");
                return false;
            } else if(_goProBluetoothDeviceHelper.IsWiFiAccessPointEnabled) {
                return true;
            } else {
                Thread.Sleep(100);
            }
        }
    }

    public override bool ActivatePhotoMode() {
        try {
            // Open GoPro cameras get standard photo output before the mode switch, and an
            // exception in either step yields false.
            if(_useOpenGoPro) {
                SetPhotoOutputToStandard();
            }
            _goProBluetoothDeviceHelper.ActivatePhotoMode();
            if(!_useOpenGoPro) {
                //Need to wait little bit to finish activate photo mode.
                Thread.Sleep(200);
            }
            return true;
        } catch (Exception e) {
            Log.Error("Failed to activate photo mode on GoPro", e);
            return false;
        }
    }

    public override bool ActivateVideoMode() {
        try {
            
            // The order is: controls, then the video preset on model 13 and above, then
            // resolution, anti-flicker and frame rate, with the mode activated last.
            if(HasControlsSetting) {
                _goProBluetoothDeviceHelper.SetControlsToPro();
            }

            if (ModelNumber >= 13) {
                _goProBluetoothDeviceHelper.LoadVideoPreset(); 
            }

            _goProBluetoothDeviceHelper.SetVideoResolutionTo1080p();
            _goProBluetoothDeviceHelper.SetVideoAntiFlickerToPreviouslyReadValue();
            
            // The frame rate is derived from the anti-flicker value the helper holds and the
            // desired VideoFps.
            var videoFpsValue = GetVideoFpsValueForAntiFlickerValueAndInitiallyDesiredFps(_goProBluetoothDeviceHelper.AntiFlickerValue, VideoFps);
            _goProBluetoothDeviceHelper.SetVideoFrameRate(videoFpsValue);

            // The return value comes from the final activation, and earlier steps can only fail by
            // throwing.
            return _goProBluetoothDeviceHelper.ActivateVideoMode();
        } catch(Exception e) {
            Log.Error("Failed to activate video mode on GoPro", e);
            return false;
        }
    }

    public async Task<bool> CompletePairingForNotOpenGoProCompatibleCamera() {
        // Pairing is completed over HTTP to the camera address, not over Bluetooth, and any
        // non-null JSON reply counts as success.
        var command = "/gp/gpControl/command/wireless/pair/complete?success=1&deviceName=DESKTOP";
        var jsonResult = await GetJson(command);
        var success = jsonResult != null;
        return success;
    }

    public override void StartRecordMovie() {
        // IsBusy is set even when there is no helper and nothing is sent.
        IsBusy = true;
        if(_goProBluetoothDeviceHelper != null) {
            _goProBluetoothDeviceHelper.ExecuteCommand(BLE_CMD_CAPTURE_ON);
            if(!_useOpenGoPro) {
                //Without a small delay of 0.5 seconds the main Open GoPro command to start recording won't work.
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// When set, stopping a recording blocks until this task finishes.
    /// </summary>
    public Task ConnectToCachedGoProProfileNameTask { get; set; }

    public override bool SendCommandToStopRecordingMovie() {
        if (_goProBluetoothDeviceHelper != null) {
            _goProBluetoothDeviceHelper.ExecuteCommand(BLE_CMD_CAPTURE_OFF);
            // Blocks on the pending profile task, if any, after capture off is sent. The method
            // returns true whether or not a command went out.
            ConnectToCachedGoProProfileNameTask?.Wait();
        }

        return true;
    }

    public override bool SendCommandToTriggerPhotoShutter() {
        if(_goProBluetoothDeviceHelper != null) {
            // A photo is capture on followed at once by capture off, and the method always reports
            // true.
            _goProBluetoothDeviceHelper.ExecuteCommand(BLE_CMD_CAPTURE_ON);
            _goProBluetoothDeviceHelper.ExecuteCommand(BLE_CMD_CAPTURE_OFF);
            if(!_useOpenGoPro) {
                //Without a small delay of 0.5 seconds the main Open GoPro command to start recording won't work.
                Thread.Sleep(500);
            }
        }
        return true;
    }

    public override bool SetPhotoOutputToStandard() {
        _goProBluetoothDeviceHelper.SetPhotoOutputToStandard();
        return true;
    }

    public override void Close() {
        IsConnected = false;
        // Marks the camera disconnected, cleans up the helper if there is one, then runs the base
        // close.
        GoProBluetoothDeviceHelper?.Cleanup();
        base.Close();
    }
}
