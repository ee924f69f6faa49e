/*
 * Drives GoProCamera and GoProBluetoothDeviceHelper against SimulatedGoPro instances, then checks
 * what the camera object reports and what traffic the simulator recorded. Each test first calls
 * Pair, which points the shared HTTP address setting at the simulator and connects over Bluetooth;
 * a GoProCamera is then built on that helper. The simulator logs each request as a string, such as
 * "BLE command ...", "BLE setting id=value", "BLE query ..." or an HTTP path. Sent filters that
 * log by prefix, optionally starting from an index taken just before the step under test. The last
 * test checks the byte layout of Bluetooth messages with no simulator at all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CameraControl.Devices.GoPro;
using Helpers.Classes;
using NikonControl.Devices.Classes;
using Stubs;
using Windows.Devices.Enumeration;
using Xunit;

namespace CameraControl.Tests
{
    public class GoProCameraTests
    {
        /// <summary>
        /// Connects a helper to the simulator the way the application would. GoProIpAddress must be
        /// set before connecting because the camera's HTTP calls (state polling, downloads, legacy
        /// pairing) go to that address. AppSettings.Instance is shared, so each call repoints it at
        /// the latest simulator. Blocking on Result keeps the tests synchronous, and a failed
        /// connection stops the test here.
        /// </summary>
        private static GoProBluetoothDeviceHelper Pair(SimulatedGoPro gopro)
        {
            AppSettings.Instance.GoProIpAddress = gopro.Address;
            var found = DeviceInformation.CreateFromIdAsync(gopro.BluetoothId).Result;
            var helper = new GoProBluetoothDeviceHelper(new BluetoothDeviceInfo(found, true, false, -60, true, true));
            Assert.True(helper.ConnectAsync().Result);
            return helper;
        }

        /// <summary>
        /// Copies, under the list's lock, the requests from index from onward that start with
        /// prefix, in the order the simulator recorded them.
        /// </summary>
        private static List<string> Sent(SimulatedGoPro gopro, string prefix, int from = 0)
        {
            lock (gopro.Requests)
                return gopro.Requests.Skip(from).Where(r => r.StartsWith(prefix)).ToList();
        }

        [Fact]
        public void ConnectReadsTheHardwareInfoAndNamesTheCamera()
        {
            using (var gopro = new SimulatedGoPro())
            using (var hero13 = new SimulatedGoPro("HERO13 Black", "H24.01.01.10.00"))
            {
                var camera = new GoProCamera(Pair(gopro));

                // The default simulator answers as model 11 with H22 firmware. That model has the
                // controls setting but not the newer frame-rate setting, which the HERO13 body
                // with H24 firmware does report.
                Assert.Equal(11, camera.ModelNumber);
                Assert.True(camera.HasControlsSetting);
                Assert.False(camera.HasNewFrameRateSetting);
                // DisplayName joins the serial to the short model name, while
                // DeviceNameWithoutSerial puts the brand in front instead.
                Assert.Equal(gopro.SerialNumber + " 11 Black", camera.DisplayName);
                Assert.Equal("GoPro 11 Black", camera.DeviceNameWithoutSerial);
                Assert.Equal("GP24500456", camera.DeviceName);
                Assert.Equal(gopro.SerialNumber, camera.DeviceId);
                Assert.Equal("H22.01.02.10.00", camera.FirmwareVersion);
                Assert.True(camera.IsOpenGoProCompatible);
                Assert.Contains(CapabilityEnum.RecordMovie, camera.Capabilities);

                Assert.True(new GoProCamera(Pair(hero13)).HasNewFrameRateSetting);
            }
        }

        [Fact]
        public void WiFiIsEnabledOnceTheCameraConfirms()
        {
            using (var gopro = new SimulatedGoPro())
            {
                var camera = new GoProCamera(Pair(gopro));
                Assert.True(camera.EnableWiFiOnGoPro(false));
                Assert.True(gopro.IsAccessPointEnabled);
                // When the camera confirms at once, exactly one access-point request is sent.
                Assert.Equal(new[] { "BLE command 0x17 01" }, Sent(gopro, "BLE command 0x17"));

                // With the simulator ignoring the request, EnableWiFiOnGoPro must return false
                // rather than hang, and only after waiting at least 2.5 seconds for a
                // confirmation.
                gopro.IgnoreAccessPointControl = true;
                var watch = Stopwatch.StartNew();
                Assert.False(camera.EnableWiFiOnGoPro(false));
                Assert.True(watch.ElapsedMilliseconds >= 2500);
            }
        }

        [Fact]
        public void SettingsReachTheCamera()
        {
            using (var gopro = new SimulatedGoPro())
            {
                // Seeds setting 134 so that ReadAntiFlickerValue has a known value to read back
                // with a single query.
                gopro.Settings[134] = 1;
                var camera = new GoProCamera(Pair(gopro));

                Assert.True(camera.SetAutoPowerDownToNever());
                Assert.Equal(0, gopro.Settings[59]);
                Assert.True(camera.ReadAntiFlickerValue());
                Assert.Equal(1, camera.GoProBluetoothDeviceHelper.AntiFlickerValue);
                Assert.Equal(new[] { "BLE query 0x12 134" }, Sent(gopro, "BLE query"));
                Assert.True(camera.ActivatePhotoMode());
                Assert.Equal(0, gopro.Settings[125]);
                Assert.Equal(SimulatedGoPro.PhotoPresetGroup, gopro.PresetGroup);

                // Only requests after this index belong to ActivateVideoMode. The expected list
                // fixes their exact order, and the anti-flicker value read earlier is written back
                // as 134=1.
                int before = gopro.Requests.Count;
                Assert.True(camera.ActivateVideoMode());
                Assert.Equal(new[] { "BLE setting 175=1", "BLE setting 2=9", "BLE setting 134=1", "BLE setting 3=9", "BLE command 0x3E 03-E8" }, Sent(gopro, "BLE", before));
                Assert.Equal(SimulatedGoPro.VideoPresetGroup, gopro.PresetGroup);
            }
            using (var hero13 = new SimulatedGoPro("HERO13 Black", "H24.01.01.10.00"))
            {
                // With value 2 and HERO13 firmware the video sequence changes: an extra 0x40
                // command is sent, setting 234 replaces setting 3, and 134 carries the 2 just
                // read.
                hero13.Settings[134] = 2;
                var camera = new GoProCamera(Pair(hero13));
                camera.ReadAntiFlickerValue();
                int before = hero13.Requests.Count;
                Assert.True(camera.ActivateVideoMode());
                Assert.Equal(new[] { "BLE setting 175=1", "BLE command 0x40 00-00-00-00", "BLE setting 2=9", "BLE setting 134=2", "BLE setting 234=8", "BLE command 0x3E 03-E8" }, Sent(hero13, "BLE", before));
            }
        }

        [Fact]
        public void PhotoIsTakenOverBluetoothAndDownloadedOverHttp()
        {
            using (var gopro = new SimulatedGoPro())
            {
                var camera = new GoProCamera(Pair(gopro));
                var captured = new List<PhotoCapturedEventArgs>();
                camera.PhotoCaptured += (sender, args) => captured.Add(args);
                camera.ActivatePhotoMode();
                // The index is taken after ActivatePhotoMode, so only the capture traffic is
                // compared.
                int before = gopro.Requests.Count;

                camera.CapturePhoto();

                // A capture is a shutter-on command followed by shutter-off, and at least one HTTP
                // state request follows it.
                Assert.Equal(new[] { "BLE command 0x01 01", "BLE command 0x01 00" }, Sent(gopro, "BLE", before));
                Assert.NotEmpty(Sent(gopro, "/gopro/camera/state", before));
                // The event's Handle is the download URL, built from the simulator address and the
                // media path; TransferFile takes that URL back to fetch the file.
                string url = (string)Assert.Single(captured).Handle;
                Assert.Equal($"http://{gopro.Address}/videos/DCIM/100GOPRO/GOPR0001.JPG", url);
                string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
                camera.TransferFile(url, path);
                // JPEG data starts with a 0xFF byte, so this checks that JPEG data was written to
                // the target path.
                Assert.Equal(0xFF, File.ReadAllBytes(path)[0]);
                File.Delete(path);
            }
        }

        [Fact]
        public void MovieIsRecordedOverBluetoothAndDownloadedOverHttp()
        {
            using (var gopro = new SimulatedGoPro())
            {
                var camera = new GoProCamera(Pair(gopro));
                var captured = new List<PhotoCapturedEventArgs>();
                camera.PhotoCaptured += (sender, args) => captured.Add(args);

                // Recording is started and stopped over Bluetooth; once it stops, exactly one
                // PhotoCaptured event has carried the MP4 URL.
                camera.StartRecordMovie();
                Assert.True(gopro.IsRecording);
                camera.StopRecordMovie();

                string url = (string)Assert.Single(captured).Handle;
                Assert.EndsWith("/GX010001.MP4", url);
                string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
                camera.TransferFile(url, path);
                // The downloaded file is read as text and compared literally with the start of the
                // simulator's video content.
                Assert.StartsWith("....ftypmp42", File.ReadAllText(path));
                File.Delete(path);
            }
        }

        [Fact]
        public void LostLinkDisconnectsOnceAndCloseCleansUp()
        {
            using (var gopro = new SimulatedGoPro())
            {
                var helper = Pair(gopro);
                var camera = new GoProCamera(helper);
                int disconnects = 0;
                camera.CameraDisconnected += (sender, args) => disconnects++;

                // Dropping the link twice must raise CameraDisconnected only once.
                gopro.DropBluetoothLink();
                gopro.DropBluetoothLink();
                Assert.Equal(1, disconnects);

                // Close must leave the camera disconnected and clear the helper's
                // BluetoothLEDevice.
                camera.Close();
                Assert.False(camera.IsConnected);
                Assert.Null(helper.BluetoothLEDevice);
            }
        }

        [Fact]
        public async Task LegacyPairingAndVisibility()
        {
            using (var gopro = new SimulatedGoPro())
            {
                var camera = new GoProCamera(Pair(gopro));
                // For cameras without Open GoPro support, pairing is finished by a single HTTP
                // call to the legacy /gp/ endpoint, and no other /gp/ request is made.
                Assert.True(await camera.CompletePairingForNotOpenGoProCompatibleCamera());
                Assert.Equal(new[] { "/gp/gpControl/command/wireless/pair/complete?success=1&deviceName=DESKTOP" }, Sent(gopro, "/gp/"));

                var found = await DeviceInformation.CreateFromIdAsync(gopro.BluetoothId);
                // IsVisible holds when either the second or the third constructor flag is set and
                // is false when both are clear; DisplayName equals the enumerated Name.
                Assert.True(new BluetoothDeviceInfo(found, true, false, -60, true, false).IsVisible);
                Assert.True(new BluetoothDeviceInfo(found, false, true, -60, true, false).IsVisible);
                Assert.False(new BluetoothDeviceInfo(found, false, false, -60, true, true).IsVisible);
                Assert.Equal(found.Name, new BluetoothDeviceInfo(found, false, false, -60, true, true).DisplayName);
            }
        }

        [Fact]
        public void MessagesAreLengthIdThenLengthPrefixedParameters()
        {
            // Each message is a length byte that counts the bytes after it, then the id, then each
            // parameter as its own length byte followed by its bytes.
            Assert.Equal(new byte[] { 3, 0x01, 1, 1 }, GoProBluetoothDeviceHelper.BLE_CMD_CAPTURE_ON);
            Assert.Equal(new byte[] { 3, 0x01, 1, 0 }, GoProBluetoothDeviceHelper.BLE_CMD_CAPTURE_OFF);
            Assert.Equal(new byte[] { 4, 0x3E, 2, 0x03, 0xE9 }, GoProBluetoothDeviceHelper.Message(0x3E, new byte[] { 0x03, 0xE9 }));
            // With no parameters only the id follows, so the length is 1.
            Assert.Equal(new byte[] { 1, 0x3C }, GoProBluetoothDeviceHelper.Message(0x3C));
            // Worked case: id 59, then parameter {0} adds 1,0 and {1,2} adds 2,1,2. That gives six
            // bytes after the length byte.
            Assert.Equal(new byte[] { 6, 59, 1, 0, 2, 1, 2 }, GoProBluetoothDeviceHelper.Message(59, new byte[] { 0 }, new byte[] { 1, 2 }));
        }
    }
}
