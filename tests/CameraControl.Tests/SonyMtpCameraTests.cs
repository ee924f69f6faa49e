/*
 * Exercises SonyMtpCamera against a SimulatedSonyBody registered under a fresh id, which Init
 * finds through the DeviceDescriptor's WpdId. Each test drives the camera through its public API
 * and then checks the body's raw property values. Other checks change values on the body and wait
 * for the camera's typed properties to follow. Body-side changes reach the camera without any call
 * from the test, so those checks poll with Wait.Until instead of asserting at once. The assertions
 * tie each property code to a camera member; for example, ISO writes land on 0xD21E.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NikonControl.Devices;
using NikonControl.Devices.Classes;
using NikonControl.Devices.Sony;
using PortableDeviceLib;
using Xunit;

namespace CameraControl.Tests
{
    public class SonyMtpCameraTests
    {
        /// <summary>
        /// A GUID suffix gives every call its own body, so tests share no state. A nonzero code is
        /// set on the body before Init so the camera reads it while connecting; code 0 means
        /// nothing is preset.
        /// </summary>
        private static SonyMtpCamera Connect(out SimulatedSonyBody body, ushort code = 0, long value = 0)
        {
            string id = "sony-" + Guid.NewGuid();
            body = SimulatedSonyBody.For(id);
            if (code != 0)
                body.SetValue(code, value);
            var camera = new SonyMtpCamera();
            Assert.True(camera.Init(new DeviceDescriptor { WpdId = id }));
            return camera;
        }

        [Fact]
        public void InitReadsIdentityCapabilitiesAndSettings()
        {
            var camera = Connect(out _);

            Assert.Equal("Sony ILCE-7M3", camera.DeviceName);
            Assert.Equal("3021471", camera.SerialNumber);
            Assert.True(camera.IsConnected);
            // Capabilities are compared as an ordered array, so the camera must report them in
            // exactly this sequence.
            Assert.Equal(new[] { CapabilityEnum.CaptureInRam, CapabilityEnum.CaptureNoAf, CapabilityEnum.LiveView, CapabilityEnum.RecordMovie }, camera.Capabilities.ToArray());
            Assert.Equal("M", camera.Mode.Value);
            Assert.Equal("AF-S", camera.FocusMode.Value);
            Assert.Equal("Auto", camera.WhiteBalance.Value);
            Assert.Equal("1/200", camera.ShutterSpeed.Value);
            Assert.Equal(new[] { "10\"", "1\"", "1/60", "1/200", "1/2000" }, camera.ShutterSpeed.Values);
            Assert.Equal("400", camera.IsoNumber.Value);
            // Only the first ISO choice is checked: the list starts with AUTO ahead of the numeric
            // values.
            Assert.Equal("AUTO", camera.IsoNumber.Values[0]);
            Assert.Equal("f/5.6", camera.FNumber.Value);
            Assert.Equal("5500K", camera.ColorTemperature.Value);
            Assert.Equal(75, camera.ColorTemperature.Values.Count);
            Assert.Equal(80, camera.Battery);
            Assert.Equal(500, camera.Media1RemainingShots);
            Assert.Equal(200, camera.Media2RemainingShots);
            Assert.Equal(1800, camera.Media2RemainingTimeSeconds);
        }

        [Fact]
        public void SettingsAreWrittenToTheBodyAndChangesOnTheBodyShow()
        {
            var camera = Connect(out var body);

            // These writes reach the body before SetValue returns, so the next asserts read it
            // without waiting; 1100 is the f-number in hundredths, f/11.
            camera.IsoNumber.SetValue(800);
            camera.FNumber.SetValue(1100);
            Assert.Equal(800, body.GetValue(0xD21E));
            Assert.Equal(1100, body.GetValue(0x5007));

            // Body-side changes arrive asynchronously, hence the polling. White balance 0x8012
            // must both relabel the mode and raise DoesColorTemperatureNeedToBeSet.
            body.SetValue(0xD21E, 1600);
            body.SetValue(0x5005, 0x8012);
            Assert.True(Wait.Until(() => camera.IsoNumber.Value == "1600" && camera.DoesColorTemperatureNeedToBeSet));
            Assert.Equal(1600, camera.IsoNumber.NumericValue);
            Assert.Equal("Color Temperature", camera.WhiteBalance.Value);
        }

        [Fact]
        public void CapturePhotoRaisesPhotoCapturedAndTransfersTheBodysJpeg()
        {
            // 0x5013 is preset to 0x8012 before Init; after the capture the body holds 1 there.
            var camera = Connect(out var body, 0x5013, 0x8012);
            var captured = new List<PhotoCapturedEventArgs>();
            camera.PhotoCaptured += (sender, args) => captured.Add(args);

            camera.CapturePhoto();

            Assert.True(Wait.Until(() => captured.Count == 1));
            Assert.Equal(1, body.GetValue(0x5013));
            Assert.Equal("DSC00001.JPG", captured[0].FileName);
            // The handle names the new image on the body and is what TransferFile takes.
            Assert.Equal(0xFFFFC001u, captured[0].Handle);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
            camera.TransferFile(captured[0].Handle, path);
            Assert.Equal(body.LastPicture, File.ReadAllBytes(path));
            File.Delete(path);
            // After the transfer the body's 0xD215 value falls back to 0. Assert.Single then shows
            // the capture raised no second event in the meantime.
            Assert.True(Wait.Until(() => body.GetValue(0xD215) == 0));
            Assert.Single(captured);
        }

        [Fact]
        public void CapturePhotoIsRefusedInMovieModeAndWithFullCards()
        {
            var camera = Connect(out var body);
            // 0x8050 on 0x500E is the mode the camera labels Movie P, in which CapturePhoto
            // throws.
            body.SetValue(0x500E, 0x8050);
            Assert.True(Wait.Until(() => camera.Mode.Value == "Movie P"));
            Assert.ThrowsAny<Exception>(() => camera.CapturePhoto());

            body.SetValue(0x500E, 0x0001);
            // Back in M, slot one reporting 10 shots and slot two 3 still makes CapturePhoto
            // throw. LastPicture stays null, so no image reached the body.
            body.SetValue(0xD249, 10);
            body.SetValue(0xD257, 3);
            Assert.True(Wait.Until(() => camera.Mode.Value == "M" && camera.Media1RemainingShots == 10 && camera.Media2RemainingShots == 3));
            Assert.ThrowsAny<Exception>(() => camera.CapturePhoto());
            Assert.Null(body.LastPicture);
        }

        [Fact]
        public void LiveViewGivesTheJpegOnlyWhileStartedAndOn()
        {
            var camera = Connect(out var body);
            // Before StartLiveView no frame is given.
            Assert.Null(camera.GetLiveViewImage(false));

            camera.StartLiveView();
            var frame = camera.GetLiveViewImage(false);
            // The JPEG inside the frame buffer starts at byte 16 with the FF D8 start-of-image
            // marker.
            Assert.Equal(16, frame.ImageDataPosition);
            Assert.Equal(0xFF, frame.ImageData[frame.ImageDataPosition]);
            Assert.Equal(0xD8, frame.ImageData[frame.ImageDataPosition + 1]);

            // Clearing 0xD221 on the body stops frames until it is set back to 1, even though live
            // view was never stopped.
            body.SetValue(0xD221, 0);
            Assert.True(Wait.Until(() => camera.GetLiveViewImage(false) == null));
            body.SetValue(0xD221, 1);
            Assert.True(Wait.Until(() => camera.GetLiveViewImage(false) != null));
            camera.StopLiveView();
            Assert.Null(camera.GetLiveViewImage(false));
        }

        [Fact]
        public void RecordedMovieIsTransferredAndRemoteModeComesBack()
        {
            var camera = Connect(out var body);
            var captured = new List<PhotoCapturedEventArgs>();
            camera.PhotoCaptured += (sender, args) => captured.Add(args);

            camera.StartRecordMovie();
            Assert.True(Wait.Until(() => body.GetValue(0xD21D) == 1));
            System.Threading.Thread.Sleep(500); // records for a moment, while the driver sees the status
            camera.StopRecordMovie();

            // StopRecordMovie clears the recording status before returning, but the movie's event
            // may take up to 10 seconds.
            Assert.Equal(0, body.GetValue(0xD21D));
            Assert.True(Wait.Until(() => captured.Count == 1, 10000));
            Assert.EndsWith(".MP4", captured[0].FileName);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
            camera.TransferFile(captured[0].Handle, path);
            Assert.Contains("simulated movie", Encoding.ASCII.GetString(File.ReadAllBytes(path)));
            File.Delete(path);

            // Live view giving frames again shows the camera left recording and returned to remote
            // control.
            camera.StartLiveView();
            Assert.True(Wait.Until(() => camera.GetLiveViewImage(false) != null));
        }

        [Fact]
        public void UnplugRaisesCameraDisconnected()
        {
            var camera = Connect(out var body);
            DisconnectCameraEventArgs disconnected = null;
            camera.CameraDisconnected += (sender, args) => disconnected = args;

            // No wait here: Unplug raises CameraDisconnected before it returns.
            body.Unplug();

            Assert.NotNull(disconnected?.StillImageDevice);
            Assert.False(camera.IsConnected);
        }

        [Fact]
        public void ProhibitionConditionRefusesRecordingOnAlmostFullSlotOne()
        {
            var camera = Connect(out var body);
            // An empty string means the operation is allowed.
            Assert.Equal("", camera.GetProhibitionCondition(OperationEnum.Capture));
            Assert.Equal("", camera.GetProhibitionCondition(OperationEnum.RecordMovie));

            // With 90 seconds left on slot one, recording is refused with that label while photos
            // are still allowed. An OperationEnum value outside the handled ones throws.
            body.SetValue(0xD24A, 90);
            Assert.True(Wait.Until(() => camera.Media1RemainingTimeSeconds == 90));
            Assert.Equal("LabelNoFreeAreaInCard", camera.GetProhibitionCondition(OperationEnum.RecordMovie));
            Assert.Equal("", camera.GetProhibitionCondition(OperationEnum.Capture));
            Assert.Throws<ArgumentOutOfRangeException>(() => camera.GetProhibitionCondition((OperationEnum)7));
        }
    }
}
