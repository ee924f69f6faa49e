/*
 * Drives a GoPro camera over HTTP at _baseUri, picking Open GoPro or legacy endpoint paths by
 * _useOpenGoPro, and leaves the concrete commands to subclasses. CapturePhoto and StopRecordMovie
 * follow the same path: send the subclass command, poll GetCameraStatus until the camera stops
 * reporting busy, read the media list through GetLastMedia, and raise OnPhotoCapture with the
 * file's URL. TransferFile then downloads that URL to a local file with DownLoadFileFromGoPro.
 * GetJson underlies every request, and GetCameraStatus copies busy state, battery level and, once
 * per instance, the camera name into the device. A separate helper turns an anti-flicker value and
 * a wanted frame rate into a byte value.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CameraControl.Devices.Classes;
using dslrBooth.Core.Classes;
using NikonControl.Devices;
using Newtonsoft.Json.Linq;
using NikonControl.Devices.Classes;

namespace CameraControl.Devices.GoPro
{
    public abstract class GoProBaseCamera : BaseCameraDevice
    {
        public bool IsOpenGoProCompatible
        {
            get { return _useOpenGoPro; }
        }

        public virtual string DeviceNameSuffix
        {
            get { return string.Empty; }
        }
        
        public bool HasControlsSetting { get; protected set; }
        public bool HasNewFrameRateSetting { get; protected set; }
        public Task HideGoProConnectionInProgressAnimationTask { get; set; }
        public string DeviceId { get; set; }
        public string FirmwareVersion { get; set; }
        public int VideoFps { get; set; }
        public int ModelNumber { get; set; }

        /// <summary>
        /// Selects between the Open GoPro and the legacy endpoint paths in GetLastMedia and
        /// GetCameraStatus.
        /// </summary>
        protected bool _useOpenGoPro;
        protected string _deviceNameWithoutSerial;
        protected string _cameraIPAddress;
        protected bool _hasModelNameBeenAddedToDisplayName;
        /// <summary>
        /// Prefix for every GetJson request and for the media URL built by GetLastMedia.
        /// </summary>
        protected string _baseUri;

        protected const int OpenGoProPhotoModeId = 1001;
        protected const int LegacyGoProPhotoModeId = 1;
        protected const int OpenGoProVideoModeId = 1000;
        protected const int LegacyGoProVideoModeId = 0;

        public override string DeviceNameWithoutSerial
        {
            get { return _deviceNameWithoutSerial; }
        }

        /// <summary>
        /// Set on the first status reply that carries a name, so later polls never rename the
        /// device.
        /// </summary>
        protected bool _hasCameraNameBeenRead;

        /// <summary>
        /// Returns the URL of the last file in the camera's media list, or an empty string when the
        /// list has no files or any step throws.
        /// </summary>
        protected async Task<string> GetLastMedia()
        {
            try
            {
                var folder = "";
                var file = "";

                var uri = _useOpenGoPro ? "gopro/media/list" : "gp/gpMediaList";
                var result = await GetJson(uri, 5000);
                // Walks every folder and every file in it, so the values left behind come from the
                // final entries; this relies on the camera listing its newest media last.
                foreach (var media in result.Json["media"])
                {
                    folder = (string)media["d"];
                    foreach (var fileInFolder in media["fs"])
                    {
                        file = (string)fileInFolder["n"];
                    }
                }

                // An empty media list gives no file, and so the empty string callers check for.
                if (string.IsNullOrEmpty(file))
                {
                    return string.Empty;
                }

                Log.Info($"Downloading {folder}/{file} from Gopro...");
                // The URL points into /videos/DCIM on the camera and is what TransferFile later
                // downloads.
                return $"{_baseUri}/videos/DCIM/{folder}/{file}";
            }
            catch (Exception exception)
            {
                Log.Error("Error to get last media", exception);
            }

            // Reached only after an exception has been logged.
            return string.Empty;
        }

        /// <summary>
        /// Sends a GET to _baseUri plus the endpoint and wraps the outcome. A 200 reply gives a
        /// successful result with the parsed body. Any other status gives a result carrying that
        /// status and an empty object. An exception, including a timeout, gives the failed result.
        /// With logErrors false, failures stay silent.
        /// </summary>
        public async Task<OpenGoProJsonResult> GetJson(string endpoint, int timeoutMs = 5000, bool logErrors = true)
        {
            try
            {
                // Adds a leading slash when it is missing, so "gopro/media/list" and
                // "/gopro/media/list" both reach the same URL.
                if (!endpoint.StartsWith("/", StringComparison.Ordinal))
                {
                    endpoint = "/" + endpoint;
                }

                // A new client for each call, so the timeout set on it covers only this request.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
                client.DefaultRequestHeaders.Add("Accept", "application/json, */*");

                // The token enforces the same limit as client.Timeout, cancelling the pending
                // GetAsync once timeoutMs has passed.
                using var cancelTokenSource = new CancellationTokenSource();
                cancelTokenSource.CancelAfter(TimeSpan.FromMilliseconds(timeoutMs));

                var endpointUri = $"{_baseUri}{endpoint}";
                using var response = await client.GetAsync(endpointUri, cancelTokenSource.Token);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // A body that is not a JSON object makes JObject.Parse throw, which the catch
                    // below turns into the failed result.
                    return OpenGoProJsonResult.GetSucessfulResult(JObject.Parse(await response.Content.ReadAsStringAsync()));
                }

                if (logErrors)
                {
                    Log.Error("Failed to get result from GoPro: " + endpoint);
                }

                return new OpenGoProJsonResult(response.StatusCode, new JObject());
            }
            catch (Exception e)
            {
                if (logErrors)
                {
                    Log.Error("Failed to get result from GoPro: " + endpoint, e);
                }

                return OpenGoProJsonResult.GetFailedResult();
            }
        }

        /// <summary>
        /// Polls the status endpoint until a reply contains "status", then updates IsBusy, Battery
        /// and possibly DeviceName, and can also pass the anti-flicker setting to
        /// SaveAntiFlickerValue. It returns false only when an exception escapes the parsing.
        /// Running out of tries still returns true, with nothing updated.
        /// </summary>
        public async Task<bool> GetCameraStatus(bool readAntiFlickerValue = false)
        {
            // Trying to fetch data every 400ms for a total of 7 seconds (17 tries)
            var triesLeft = 17;
            // Each try uses a short timeout, so a slow first reply is cut off and requested again
            // instead of blocking once for a long time.
            var timeoutMs = 400;
            var settingIDAntiFlicker = GoProBluetoothDeviceHelper.SETTING_ID_ANTI_FLICKER.ToString(CultureInfo.InvariantCulture);

            try
            {
                var uri = _useOpenGoPro ? "gopro/camera/state" : "gp/gpControl/status";

                var jsonSuccess = false;
                var json = new JObject();
                do
                {
                    // Decrementing before the request makes triesLeft reach 0 on the 17th try, so
                    // only that last try logs its errors.
                    triesLeft--;

                    var logErrors = triesLeft == 0;
                    try
                    {
                        // After having successfully connected via BLE, the first HTTP call to get the camera status sometimes
                        // takes ~ 6 seconds. Hence, allowing to retry multiple times in the beginning.
                        var result = await GetJson(uri, timeoutMs, logErrors: logErrors);
                        json = result.Json;
                    }
                    catch (Exception e)
                    {
                        if (logErrors)
                        {
                            Log.Error("Getting GoPro camera status failed.", e);
                        }
                    }

                    // A failed or non-200 result has no "status" key, so the loop tries again.
                    if (json.ContainsKey("status"))
                    {
                        jsonSuccess = true;
                    }
                    else
                    {
                        if (logErrors)
                        {
                            Log.Info($"Retrying getting GoPro camera status. Tries left: {triesLeft}");
                        }
                    }
                } while (!jsonSuccess && triesLeft > 0);

                if (jsonSuccess)
                {
                    foreach (var item in json["status"])
                    {
                        var status = (JProperty)item;

                        switch (status.Name)
                        {
                            case "8": // IsBusy
                                IsBusy = (int)status.Value != 0;
                                break;
                            case "70": // Battery level
                                Battery = (int)status.Value;
                                break;
                            case "30": // Name of camera
                                if (!_hasCameraNameBeenRead)
                                {
                                    _hasCameraNameBeenRead = true;
                                    string deviceName = status.Value.ToString();
                                    // Names beginning with "GP" are ignored and DeviceName keeps
                                    // its value. Otherwise "HERO" becomes "GoPro HERO " followed
                                    // by DeviceNameSuffix, which leaves a trailing space when the
                                    // suffix is empty.
                                    if (!string.IsNullOrEmpty(deviceName) && (!deviceName.StartsWith("GP", StringComparison.Ordinal)))
                                    {
                                        DeviceName = "GoPro " + deviceName + " " + DeviceNameSuffix;
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }

                // Status is read first, so a reply is accepted here only after the retry loop
                // ends. The setting key is compared as an invariant-culture string of the helper's
                // setting id.
                if (readAntiFlickerValue && json.ContainsKey("settings"))
                {
                    foreach (var item in json["settings"])
                    {
                        var setting = (JProperty)item;
                        if (setting.Name == settingIDAntiFlicker)
                        {
                            SaveAntiFlickerValue((byte)setting.Value);
                            break;
                        }
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                Log.Error("Error while retrieving GoPro camera status", exception);
                return false;
            }
        }

        /// <summary>
        /// Replaces any existing file at the local path with the body of a GET on the given URL. It
        /// returns true and sets the device's TransferProgress to 100 only after the whole body has
        /// been written. A non-200 reply logs the status with the Cf-Ray header value and returns
        /// false. Any exception is logged and also returns false.
        /// </summary>
        public async Task<bool> DownLoadFileFromGoPro(string fileToDownloadUri, string localFileFullPath, ICameraDevice device)
        {
            try
            {
                // Deleting first is needed because FileMode.CreateNew below throws when the file
                // already exists.
                if (File.Exists(localFileFullPath))
                {
                    File.Delete(localFileFullPath);
                }

                var target = new Uri(fileToDownloadUri);
                using var client = new HttpClient();

                using var response = await client.GetAsync(target);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (var fileStream = new FileStream(localFileFullPath, FileMode.CreateNew))
                    {
                        await response.Content.CopyToAsync(fileStream);
                    }
                }
                else
                {
                    var ray = Registration.GetCfRayValueFromHeaders(response.Headers);
                    Log.Error($"Cannot download file from GoPro camera. Cf-Ray: {ray}. Response.StatusCode: {(int)response.StatusCode} - {response.StatusCode}");
                    return false;
                }

                device.TransferProgress = 100;
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Cannot download file from GoPro camera.", e);
                return false;
            }
        }

        /// <summary>
        /// Treats o as the URL string that the capture methods placed in the event's FileName and
        /// Handle. It resets TransferProgress, then blocks until the download finishes.
        /// </summary>
        public override void TransferFile(object o, string filename)
        {
            TransferProgress = 0;
            var success = false;

            // Runs the async download on the thread pool and waits, so its continuations do not
            // need the calling thread's synchronization context.
            Task.Run(async () => { success = await DownLoadFileFromGoPro((string)o, filename, this); }).Wait();

            if (!success)
            {
                throw new GoProFailureException("Failed to download file from GoPro.");
            }
        }

        /// <summary>
        /// Does nothing here; GetCameraStatus calls it with the anti-flicker byte, and subclasses
        /// can override it to keep the value.
        /// </summary>
        public virtual void SaveAntiFlickerValue(byte value)
        {
        }

        public override void StopRecordMovie()
        {
            // Set before the stop so the polling loop runs at least once and waits while the camera
            // finishes writing the video, whatever busy state was stored during recording.
            IsBusy = true;

            try
            {
                SendCommandToStopRecordingMovie();
                // Gives the camera time to act on the stop command before status polling starts.
                Thread.Sleep(500);

                if (HideGoProConnectionInProgressAnimationTask != null)
                {
                    // Start throws if the task was already started. That exception lands in the
                    // catch below and becomes a GoProFailureException.
                    HideGoProConnectionInProgressAnimationTask.Start();
                    HideGoProConnectionInProgressAnimationTask.Wait();
                }

                // Polls about every 100 ms for up to 20 seconds, each poll itself retrying as
                // GetCameraStatus does, until a status reply clears IsBusy.
                Task.Run(async () =>
                {
                    var stopWatch = Stopwatch.StartNew();
                    while (IsBusy && stopWatch.ElapsedMilliseconds <= 20000)
                    {
                        await GetCameraStatus();
                        Thread.Sleep(100);
                    }
                }).Wait();

                if (IsBusy)
                {
                    Log.Error("GoPro has been busy for more than 10 seconds.");
                    throw new GoProFailureException("GoPro has been busy for more than 10 seconds.");
                }

                var fileName = string.Empty;
                Task.Run(async () => { fileName = await GetLastMedia(); }).Wait();

                if (string.IsNullOrEmpty(fileName))
                {
                    Log.Error("GoPro GetLastMedia failed");
                    throw new GoProFailureException("GoPro GetLastMedia failed");
                }
                
                PhotoCapturedEventArgs eventArgs = new PhotoCapturedEventArgs
                {
                    WiaImageItem = null,
                    EventArgs = new PortableDeviceLib.PortableDeviceEventArgs(),
                    CameraDevice = this,
                    FileName = fileName,
                    Handle = fileName
                };

                OnPhotoCapture(this, eventArgs);
            }
            catch (Exception e)
            {
                Log.Error("Failed to stop recording on GoPro", e);
                throw new GoProFailureException("Failed to stop recording on GoPro");
            }
        }

        /// <summary>
        /// Works like StopRecordMovie but never throws for a busy camera or an empty media list: it
        /// returns without raising OnPhotoCapture. IsBusy is set before the shutter command so the
        /// polling loop runs at least once.
        /// </summary>
        public override void CapturePhoto()
        {
            IsBusy = true;

            SendCommandToTriggerPhotoShutter();
            Thread.Sleep(500);

            Task.Run(async () =>
            {
                var stopWatch = Stopwatch.StartNew();
                while (IsBusy && stopWatch.ElapsedMilliseconds <= 20000)
                {
                    await GetCameraStatus();
                    Thread.Sleep(100);
                }
            }).Wait();

            if (IsBusy)
            {
                Log.Error("GoPro has been busy for more than 10 seconds.");
                return;
            }
            
            var fileName = string.Empty;
            Task.Run(async () => { fileName = await GetLastMedia(); }).Wait();

            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }
            
            PhotoCapturedEventArgs eventArgs = new PhotoCapturedEventArgs
            {
                WiaImageItem = null,
                EventArgs = new PortableDeviceLib.PortableDeviceEventArgs(),
                CameraDevice = this,
                FileName = fileName,
                Handle = fileName
            };

            OnPhotoCapture(this, eventArgs); // NOTE: Do not move this line into the Task.Run() method. It will throw a random exception on GUI thread.
        }

        public abstract bool SetAutoPowerDownToNever();
        public abstract bool ReadAntiFlickerValue();
        public abstract bool ActivatePhotoMode();
        public abstract bool ActivateVideoMode();
        public abstract bool SendCommandToStopRecordingMovie();
        public abstract bool SendCommandToTriggerPhotoShutter();
        public abstract bool SetPhotoOutputToStandard();

        /// <summary>
        /// Works in two steps. First, anti-flicker values 1 and 3 swap the wanted rate: 30→25,
        /// 60→50, 120→100, 240→200, and any other rate →25. Every other anti-flicker value keeps
        /// the wanted rate. Second, the chosen rate maps to a byte value. For example, anti-flicker
        /// 1 with 60 fps picks 50 and returns 6, while anti-flicker 0 with 60 fps returns 5.
        /// </summary>
        public byte GetVideoFpsValueForAntiFlickerValueAndInitiallyDesiredFps(byte antiFlickerValue, int initiallyDesiredFps)
        {
            int fpsToUse;
            switch (antiFlickerValue)
            {
                case 1:
                case 3:
                {
                    switch (initiallyDesiredFps)
                    {
                        case 30:
                            fpsToUse = 25;
                            break;
                        case 60:
                            fpsToUse = 50;
                            break;
                        case 120:
                            fpsToUse = 100;
                            break;
                        case 240:
                            fpsToUse = 200;
                            break;
                        default:
                            fpsToUse = 25;
                            break;
                    }

                    break;
                }
                default:
                {
                    fpsToUse = initiallyDesiredFps;
                    break;
                }
            }
            
            byte fpsValue;
            // Each range handles only its listed rates, and every unlisted rate returns 9, the
            // same value as 25. For example, 48 fps with anti-flicker 0 returns 9.
            if (fpsToUse <= 60)
            {
                switch (fpsToUse)
                {
                    // Default shares the 25 branch, so any rate up to 60 that is not listed
                    // returns 9.
                    default:
                    case 25:
                        fpsValue = 9;
                        break;
                    case 30:
                        fpsValue = 8;
                        break;
                    case 50:
                        fpsValue = 6;
                        break;
                    case 60:
                        fpsValue = 5;
                        break;
                }
            }
            else if (fpsToUse <= 120)
            {
                switch (fpsToUse)
                {
                    case 100:
                        fpsValue = 2;
                        break;
                    case 120:
                        fpsValue = 1;
                        break;
                    default:
                        fpsValue = 9;
                        break;
                }
            }
            else
            {
                // Rates above 120 other than 200 and 240, such as 300, also return 9.
                switch (fpsToUse)
                {
                    case 200:
                        fpsValue = 13;
                        break;
                    case 240:
                        fpsValue = 0;
                        break;
                    default:
                        fpsValue = 9;
                        break;
                }
            }

            return fpsValue;
        }
    }
}
