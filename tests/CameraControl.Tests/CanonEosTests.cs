using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Canon.Eos.Framework;
using Helpers.Classes.Diagnostics;
using NikonControl.Devices;
using NikonControl.Devices.Canon;
using NikonControl.Devices.Classes;
using Xunit;

namespace CameraControl.Tests
{
    public class CanonEosTests
    {
        private static CanonEos Connect(out SimulatedEosBody body, out EosCamera eos)
        {
            body = new SimulatedEosBody();
            eos = new EosCamera(body);
            var camera = new CanonEos();
            Assert.True(camera.Init(new DeviceDescriptor { EosCamera = eos }));
            return camera;
        }

        private static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void InitFillsTheSettingsFromTheTablesLimitedToTheBody()
        {
            var camera = Connect(out _, out _);

            Assert.Equal("Canon EOS 90D", camera.DeviceName);
            Assert.Equal("Canon", camera.Manufacturer);
            Assert.Equal(new[] { "2.8", "4.0", "5.6", "8.0", "11.0" }, camera.FNumber.Values);
            Assert.Equal("5.6", camera.FNumber.Value);
            Assert.Equal(new[] { "1", "1/4", "1/30", "1/60", "1/125", "1/250", "1/500" }, camera.ShutterSpeed.Values);
            Assert.Equal("1/60", camera.ShutterSpeed.Value);
            Assert.Equal(new[] { "Auto", "100", "200", "400", "800", "1600" }, camera.IsoNumber.Values);
            Assert.Equal("400", camera.IsoNumber.Value);
            Assert.True(camera.IsoNumber.IsEnabled);
            Assert.Equal(9, camera.WhiteBalance.Values.Count);
            Assert.Equal("Auto", camera.WhiteBalance.Value);
            Assert.Equal("Auto", camera.LiveViewWhiteBalance.Value);
            Assert.True(camera.IsCustomColorTemperatureEnabled);
            Assert.Equal(76, camera.ColorTemperature.Values.Count);
            Assert.Equal("5200", camera.ColorTemperature.Value);
            Assert.Equal("5200", camera.LiveViewColorTemperature.Value);
            Assert.Equal("Jpeg", camera.CompressionSetting.Value);
            Assert.Equal("M", camera.Mode.Value);
            Assert.True(camera.FNumber.IsEnabled && camera.ShutterSpeed.IsEnabled);
            Assert.Contains(CapabilityEnum.LiveView, camera.Capabilities);
            Assert.Contains(CapabilityEnum.RecordMovie, camera.Capabilities);
        }

        [Fact]
        public void SettingsAreWrittenToTheBodyAndBodyChangesShow()
        {
            var camera = Connect(out var body, out _);

            camera.IsoNumber.SetValue(0x60);
            camera.FNumber.SetValue(0x38);
            camera.ShutterSpeed.SetValue(0x80);
            camera.WhiteBalance.SetValue(CanonEos.EdsWhiteBalanceColorTemperature);
            Assert.Equal(0x60, body.Properties[SimulatedEosBody.Iso]);
            Assert.Equal(0x38, body.Properties[SimulatedEosBody.Av]);
            Assert.Equal(0x80, body.Properties[SimulatedEosBody.Tv]);
            Assert.Equal(9, body.Properties[SimulatedEosBody.WhiteBalance]);
            Assert.True(camera.DoesColorTemperatureNeedToBeSet);
            body.BusyWrites = 2;
            camera.ShutterSpeed.SetValue(0x70);
            Assert.Equal(0x70, body.Properties[SimulatedEosBody.Tv]);

            body.SetValue(SimulatedEosBody.AeMode, 0x02);
            body.SetValue(SimulatedEosBody.Iso, 0x68);
            Assert.Equal("A", camera.Mode.Value);
            Assert.True(camera.FNumber.IsEnabled);
            Assert.False(camera.ShutterSpeed.IsEnabled);
            Assert.Equal("1600", camera.IsoNumber.Value);
        }

        [Fact]
        public void ModeDecidesWhichOfApertureAndShutterAreEnabled()
        {
            var camera = Connect(out var body, out _);
            var expected = new[] { (0x03, true, true), (0x00, false, false), (0x02, true, false), (0x01, false, true), (0x09, false, false) };
            foreach (var (mode, aperture, shutter) in expected)
            {
                body.SetValue(SimulatedEosBody.AeMode, mode);
                Assert.Equal((aperture, shutter), (camera.FNumber.IsEnabled, camera.ShutterSpeed.IsEnabled));
            }
        }

        [Fact]
        public void LiveViewGivesTheBodysJpegUntilStopped()
        {
            var camera = Connect(out _, out _);
            camera.StartLiveView();

            var frame = camera.GetLiveViewImage(false);
            Assert.Equal(frame.ImageData.Length, frame.ImageDataLength);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, frame.ImageData.Take(2).ToArray());

            camera.StopLiveView();
            Assert.Null(camera.GetLiveViewImage(false));
            Assert.False(camera.IsLiveViewOn);
        }

        [Fact]
        public void RefusedLiveViewDropsItsCapabilitiesUnlessBusy()
        {
            var busy = Connect(out var busyBody, out _);
            busyBody.LiveViewError = 0x81;
            busy.StartLiveView();
            Assert.Contains(CapabilityEnum.LiveView, busy.Capabilities);

            var refused = Connect(out var refusedBody, out _);
            refusedBody.LiveViewError = 0x60;
            refused.StartLiveView();
            Assert.DoesNotContain(CapabilityEnum.LiveView, refused.Capabilities);
            Assert.DoesNotContain(CapabilityEnum.RecordMovie, refused.Capabilities);
        }

        [Fact]
        public void UnrequestedLiveViewStopRestartsOnlyAfterAMinute()
        {
            var camera = Connect(out var body, out _);
            camera.StartLiveView();
            body.StopLiveViewOnBody();
            Assert.False(body.LiveViewOn);

            camera.StartLiveView();
            typeof(CanonEos).GetProperty("LastLiveviewStart", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(camera, DateTime.Now.AddMinutes(-2));
            body.StopLiveViewOnBody();
            Assert.True(body.LiveViewOn);
        }

        [Fact]
        public void CapturedPicturesLandInTheFolder()
        {
            var camera = Connect(out _, out _);
            string folder = TempFolder();
            camera.SavePhotosToCameraAndFolder(folder, Path.Combine(folder, "movie.mp4"));

            camera.CapturePhoto();
            camera.CapturePhotoNoAf();

            Assert.Equal(new[] { "IMG_0001.JPG", "IMG_0002.JPG" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToArray());
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CaptureErrorsMapToTheirReasons()
        {
            var camera = Connect(out var body, out _);
            string folder = TempFolder();
            camera.SavePhotosToCameraAndFolder(folder, Path.Combine(folder, "movie.mp4"));

            body.CaptureError = 0x8D0F;
            Assert.Equal(CaptureFailureReason.LensRetracted, Assert.Throws<CaptureFailedException>(() => camera.CapturePhoto()).Reason);
            body.CaptureError = 0x8D0B;
            Assert.Equal(CaptureFailureReason.NoLens, Assert.Throws<CaptureFailedException>(() => camera.CapturePhotoNoAf()).Reason);
            body.CaptureError = 0x8D01;
            Assert.Equal(CaptureFailureReason.AutoFocusFailed, Assert.Throws<CaptureFailedException>(() => camera.CapturePhoto()).Reason);
            body.CaptureError = 0x81;
            Assert.Equal(0x81, Assert.Throws<EosException>(() => camera.CapturePhoto()).EosErrorCode);
            Assert.Empty(Directory.GetFiles(folder));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RecordedMovieIsWrittenAndFrameRateFollowsTheMovieParameter()
        {
            var camera = Connect(out var body, out _);
            string folder = TempFolder();
            string movie = Path.Combine(folder, "movie.mp4");
            camera.SavePhotosToCameraAndFolder(folder, movie);

            camera.StartMovieLiveView();
            camera.StartRecordMovie();
            camera.StopRecordMovie();
            Assert.True(File.Exists(movie));
            Directory.Delete(folder, true);

            Assert.Equal(29.97, camera.GetMovieFrameRateInFps());
            Assert.Equal(1, camera.GetSpeedRatioAppliedInVideo());
            body.Properties[SimulatedEosBody.MovieParam] = 0x00000700;
            Assert.Equal(59.94, camera.GetMovieFrameRateInFps());
            Assert.Equal(0.5, camera.GetSpeedRatioAppliedInVideo());
            body.Properties[SimulatedEosBody.MovieParam] = 0x00000A00;
            Assert.Equal(29.97, camera.GetMovieFrameRateInFps());
            Assert.Equal(1, camera.GetSpeedRatioAppliedInVideo());
        }

        [Fact]
        public void UnplugRaisesCameraDisconnectedAndCloseReleasesTheCamera()
        {
            var camera = Connect(out var body, out var eos);
            DisconnectCameraEventArgs disconnected = null;
            camera.CameraDisconnected += (sender, args) => disconnected = args;

            body.Unplug();
            Assert.Same(eos, disconnected.EosCameraDevice);
            Assert.True(DateTime.Now - CanonShutdownTracker.LastShutdown < TimeSpan.FromSeconds(5));

            camera.Close();
            Assert.Throws<ObjectDisposedException>(() => eos.GetProperty(SimulatedEosBody.Iso));
            Assert.Null(camera.GetLiveViewImage(false));
        }

        [Fact]
        public void ReadValuesFromCameraGiveTableLabelsOrEmpty()
        {
            var camera = Connect(out var body, out _);
            Assert.Equal("5.6", camera.ReadFNumberValueFromCamera());
            Assert.Equal("400", camera.ReadIsoNumberValueFromCamera());
            Assert.Equal("1/60", camera.ReadShutterSpeedValueFromCamera());

            body.Properties[SimulatedEosBody.Av] = 0x99;
            body.Properties[SimulatedEosBody.Iso] = 0x99;
            body.Properties[SimulatedEosBody.Tv] = 0x99;
            Assert.Equal("", camera.ReadFNumberValueFromCamera());
            Assert.Equal("", camera.ReadIsoNumberValueFromCamera());
            Assert.Equal("", camera.ReadShutterSpeedValueFromCamera());
        }

        [Fact]
        public void CallsFromAnotherThreadAreRefused()
        {
            var camera = Connect(out _, out _);
            var call = Task.Run(() => camera.GetLiveViewImage(false));
            Assert.Throws<InvalidOperationException>(() => call.GetAwaiter().GetResult());
        }
    }
}
