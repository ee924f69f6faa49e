/*
 * Tests WiredGoProCamera against a SimulatedGoPro that serves HTTP at its Address and records
 * request paths in Requests and settings in Settings. Connect builds the camera from the
 * simulator's firmware and serial. Captured collects PhotoCaptured events, and Sent returns the
 * commands issued since a given request count. Most tests note gopro.Requests.Count before an
 * action, then compare the exact ordered paths sent afterwards. They then check the simulator's
 * state or download the announced file by its URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CameraControl.Devices.GoPro;
using NikonControl.Devices.Classes;
using Stubs;
using Xunit;

namespace CameraControl.Tests
{
    public class WiredGoProCameraTests
    {
        private static WiredGoProCamera Connect(SimulatedGoPro gopro)
        {
            // The simulator's firmware and serial must pass IsWiredGoProSupported before a camera
            // is built; the 1234 passed here shows up in the display name.
            var info = new USBDeviceInfo { FirmwareVersion = gopro.FirmwareVersion, SerialNumber = gopro.SerialNumber };
            Assert.True(info.IsWiredGoProSupported());
            return new WiredGoProCamera(gopro.Address, "1234", info);
        }

        private static List<PhotoCapturedEventArgs> Captured(WiredGoProCamera camera)
        {
            var captured = new List<PhotoCapturedEventArgs>();
            camera.PhotoCaptured += (sender, args) => captured.Add(args);
            return captured;
        }

        private static List<string> Sent(SimulatedGoPro gopro, int from = 0)
        {
            // The list is copied under a lock on itself. State queries are dropped so expected
            // lists hold only commands, and from skips requests made before the action.
            lock (gopro.Requests)
                return gopro.Requests.Skip(from).Where(r => !r.StartsWith("/gopro/camera/state")).ToList();
        }

        [Fact]
        public async Task ConnectNamesTheCameraAndEnablesUsbControl()
        {
            using (var gopro = new SimulatedGoPro())
            {
                var camera = Connect(gopro);

                // Names and model number come from the firmware and serial given at construction,
                // before any request is sent.
                Assert.Equal("GoPro 1234 11 USB", camera.DisplayName);
                Assert.Equal("GoPro 11", camera.DeviceNameWithoutSerial);
                Assert.Equal(11, camera.ModelNumber);
                Assert.True(camera.HasControlsSetting);
                Assert.True(camera.IsOpenGoProCompatible);
                Assert.Equal(gopro.SerialNumber, camera.SerialNumber);

                Assert.True(await camera.EnableUSBControl());
                // Wired USB control is first turned off with p=0, then on with p=1.
                Assert.Equal(new[] { "/gopro/camera/control/wired_usb?p=0", "/gopro/camera/control/wired_usb?p=1" }, Sent(gopro));
                Assert.True(gopro.IsWiredUsbControlEnabled);
            }
        }

        [Fact]
        public void CapturedPhotoIsAnnouncedAndDownloaded()
        {
            using (var gopro = new SimulatedGoPro())
            {
                var camera = Connect(gopro);
                var captured = Captured(camera);

                Assert.True(camera.ActivatePhotoMode());
                // Photo mode sets setting 125 to 0 and switches to the photo preset group.
                Assert.Equal(0, gopro.Settings[125]);
                Assert.Equal(SimulatedGoPro.PhotoPresetGroup, gopro.PresetGroup);
                int before = gopro.Requests.Count;
                camera.CapturePhoto();

                // A capture presses and releases the shutter, then reads the media list to find
                // the new file.
                Assert.Equal(new[] { "/gopro/camera/shutter/start", "/gopro/camera/shutter/stop", "/gopro/media/list" }, Sent(gopro, before));
                string url = $"http://{gopro.Address}/videos/DCIM/100GOPRO/GOPR0001.JPG";
                // The handle is the file's download URL on the camera.
                Assert.Equal(url, Assert.Single(captured).Handle);
                string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
                camera.TransferFile(url, path);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(path).Take(2).ToArray());
                // TransferProgress reads 100 once the download is complete.
                Assert.Equal(100u, camera.TransferProgress);
                File.Delete(path);
            }
        }

        [Fact]
        public void RecordingAppliesTheVideoSetupInOrderAndDownloadsTheMovie()
        {
            using (var gopro = new SimulatedGoPro())
            {
                gopro.Settings[134] = 1;
                var camera = Connect(gopro);
                var captured = Captured(camera);

                // ReadAntiFlickerValue picks up the 1 preset in setting 134 before Connect.
                Assert.True(camera.ReadAntiFlickerValue());
                Assert.Equal(1, camera.AntiFlickerValue);
                int before = gopro.Requests.Count;
                camera.StartRecordMovie();
                // The order matters: setting 175, the video preset group, setting 2, then
                // anti-flicker 134 written back as read, then setting 3, all before the shutter.
                // Option 9 for setting 3 is what the last test expects for anti-flicker 1 at 30
                // fps.
                Assert.Equal(new[]
                {
                    "/gopro/camera/setting?setting=175&option=1",
                    "/gopro/camera/presets/set_group?id=1000",
                    "/gopro/camera/setting?setting=2&option=9",
                    "/gopro/camera/setting?setting=134&option=1",
                    "/gopro/camera/setting?setting=3&option=9",
                    "/gopro/camera/shutter/start"
                }, Sent(gopro, before));
                Assert.True(gopro.IsRecording);

                camera.StopRecordMovie();
                // The movie's event is raised before StopRecordMovie returns, so it can be read at
                // once.
                string url = (string)Assert.Single(captured).Handle;
                Assert.EndsWith("/videos/DCIM/100GOPRO/GX010001.MP4", url);
                string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
                camera.TransferFile(url, path);
                // The downloaded movie starts with the MP4 ftyp header text.
                Assert.StartsWith("....ftypmp42", File.ReadAllText(path));
                File.Delete(path);

                gopro.Shutter(true); // recorded from the camera's own button, then stopped here
                // A recording started on the camera itself is still stopped and announced, as the
                // next file number.
                camera.StopRecordMovie();
                Assert.EndsWith("/videos/DCIM/100GOPRO/GX010002.MP4", (string)captured[1].Handle);
            }
        }

        [Fact]
        public void VideoSetupFollowsTheModel()
        {
            using (var hero13 = new SimulatedGoPro("HERO13 Black", "H24.01.01.10.00"))
            using (var hero12 = new SimulatedGoPro("HERO12 Black", "H23.01.01.10.00"))
            {
                // The HERO13 loads preset 0 and gets setting 2 at 9, while the HERO12 skips the
                // preset load and gets 106.
                Assert.True(Connect(hero13).ActivateVideoMode());
                Assert.Contains("/gopro/camera/presets/load?id=0", Sent(hero13));
                Assert.Equal(9, hero13.Settings[2]);

                Assert.True(Connect(hero12).ActivateVideoMode());
                Assert.DoesNotContain("/gopro/camera/presets/load?id=0", Sent(hero12));
                Assert.Equal(106, hero12.Settings[2]);
            }
        }

        [Fact]
        public void AutoPowerDownIsSetToNever()
        {
            using (var gopro = new SimulatedGoPro())
            {
                // Setting 59 at 0 is the never choice for auto power-down.
                Assert.True(Connect(gopro).SetAutoPowerDownToNever());
                Assert.Equal(0, gopro.Settings[59]);
            }
        }

        [Fact]
        public void BusyCameraAndMissingFileFail()
        {
            using (var gopro = new SimulatedGoPro())
            {
                var camera = Connect(gopro);
                var captured = Captured(camera);
                string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
                // Asking for a file the camera lacks throws GoProFailureException and leaves no
                // file at the target path.
                Assert.Throws<GoProFailureException>(() => camera.TransferFile($"http://{gopro.Address}/videos/DCIM/100GOPRO/GOPR0042.JPG", path));
                Assert.False(File.Exists(path));

                camera.StartRecordMovie();
                // While the camera stays busy, StopRecordMovie throws, and a photo capture
                // announces nothing without throwing.
                gopro.StayBusy = true;
                Assert.Throws<GoProFailureException>(() => camera.StopRecordMovie());
                camera.ActivatePhotoMode();
                camera.CapturePhoto();
                Assert.Empty(captured);
            }
        }

        [Fact]
        public async Task StatusReadsBusyBatteryAndTheNameOnce()
        {
            using (var gopro = new SimulatedGoPro())
            {
                var camera = Connect(gopro);
                gopro.StayBusy = true;
                // Status reports busy and the battery level. The name is taken from the camera the
                // first time only, so a later rename leaves DeviceName as it was.
                Assert.True(await camera.GetCameraStatus());
                Assert.True(camera.IsBusy);
                Assert.Equal(87, camera.Battery);
                Assert.Equal("GoPro HERO11 Black USB", camera.DeviceName);

                gopro.Name = "Renamed";
                gopro.StayBusy = false;
                Assert.True(await camera.GetCameraStatus());
                Assert.False(camera.IsBusy);
                Assert.Equal("GoPro HERO11 Black USB", camera.DeviceName);
            }
            // With this camera name, DeviceName takes the same form as DisplayName instead.
            using (var gopro = new SimulatedGoPro { Name = "GP24500456" })
            {
                var camera = Connect(gopro);
                Assert.True(await camera.GetCameraStatus());
                Assert.Equal("GoPro 1234 11 USB", camera.DeviceName);
            }
        }

        [Fact]
        public void FrameRateValueFollowsAntiFlickerAndDesiredFps()
        {
            using (var gopro = new SimulatedGoPro())
            {
                var camera = Connect(gopro);
                // Rows are anti-flicker, desired fps and expected value. With anti-flicker 0, 90
                // and 300 give 9, the same as 24. Anti-flicker 1 at 30 and 60 gives 9 and 6
                // instead of 8 and 5. Anti-flicker 3 at 120 and 240 gives the values 0 gives for
                // 100 and 200.
                var expected = new[] { (0, 30, 8), (0, 60, 5), (0, 120, 1), (0, 240, 0), (0, 24, 9), (0, 100, 2), (0, 90, 9), (0, 200, 13), (0, 300, 9),
                                       (1, 30, 9), (1, 60, 6), (3, 120, 2), (3, 240, 13), (1, 24, 9), (2, 60, 5) };
                foreach (var (antiFlicker, fps, value) in expected)
                    Assert.Equal(value, camera.GetVideoFpsValueForAntiFlickerValueAndInitiallyDesiredFps((byte)antiFlicker, fps));
            }
        }
    }
}
