/*
 * Tests WebCamera over DirectShow Filter objects built in code, whose names, monikers and flags
 * decide the modes offered, availability and frame delivery. Live view, photo and movie tests
 * start a camera through Started and read its results. Movie files are checked by running ffprobe
 * through Probe and matching its key=value lines. Record points the shared
 * AppSettings.Instance.ImagesPath at a fresh folder, so recording tests change global settings,
 * including the selected audio input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Helpers.Classes;
using NikonControl.Devices.Classes;
using NikonControl.Devices.Others;
using WebCam.Framework;
using WebCam.Framework.DirectShow;
using Xunit;

namespace CameraControl.Tests
{
    public class WebCameraTests
    {
        /// <summary>
        /// A GUID moniker keeps each device distinct; mode 1 is 640 x 480 and mode 0 is 320 x 240,
        /// per the mode list checked below.
        /// </summary>
        private static WebCamera Started(out Filter device, int mode = 1)
        {
            device = new Filter("Simulated Webcam", "@device:sim#" + Guid.NewGuid());
            var camera = new WebCamera(device);
            camera.SelectedMode = camera.AvailableModes[mode];
            camera.StartLiveView();
            return camera;
        }

        /// <summary>ffprobe's key=value lines for the file's streams and duration.</summary>
        private static List<string> Probe(string file)
        {
            // The -v error option leaves only errors, and default=nw=1 prints bare lines such as
            // width=640 with no section wrappers.
            var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=codec_type,width,height:format=duration -of default=nw=1 \"{file}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            string output = probe.StandardOutput.ReadToEnd();
            probe.WaitForExit();
            // Lines are trimmed and blanks dropped so Contains can compare whole lines such as
            // codec_type=audio.
            return output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }

        private static double Duration(List<string> probe)
        {
            // Substring(9) drops the nine characters of duration=, and invariant culture reads the
            // dot decimal ffprobe writes.
            return double.Parse(probe.First(l => l.StartsWith("duration=")).Substring(9), CultureInfo.InvariantCulture);
        }

        private static string Record(WebCamera camera, int milliseconds)
        {
            string images = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(images);
            AppSettings.Instance.ImagesPath = images;
            camera.StartRecordMovie();
            Thread.Sleep(milliseconds);
            camera.StopRecordMovie();
            // The movie may appear only after StopRecordMovie returns, so this waits up to 20
            // seconds for exactly one .mp4.
            Assert.True(Wait.Until(() => Directory.GetFiles(images, "*.mp4").Length == 1, 20000));
            string movie = Directory.GetFiles(images, "*.mp4")[0];
            // No file of the same name may remain in the app's temp folder once the movie is in
            // place.
            Assert.False(File.Exists(Path.Combine(AppDirectories.Temp, Path.GetFileName(movie))));
            return movie;
        }

        [Fact]
        public void ModesComeFromTheStreamConfigAndDecideSupport()
        {
            var camera = new WebCamera(new Filter("Simulated Webcam", "@device:sim#1"));
            Assert.Equal("Simulated Webcam", camera.DeviceName);
            Assert.Equal(new[] { "320 x 240 (30 fps)", "640 x 480 (30 fps)", "1280 x 720 (30 fps)" }, camera.AvailableModes.Select(m => m.Name));
            Assert.True(camera.IsModeConfigurationRequired);
            Assert.True(camera.IsSupported());

            // The camera named SnapCameraName offers one fixed 1280 x 720 mode and needs no mode
            // configuration.
            var snap = new WebCamera(new Filter(WebCamera.SnapCameraName, "@device:snap"));
            Assert.False(snap.IsModeConfigurationRequired);
            Assert.Equal("1280 x 720 (30 fps)", Assert.Single(snap.AvailableModes).Name);

            // A device whose only mode is 320 x 240 is not supported.
            Assert.False(new WebCamera(new Filter("Small", "@device:small", new WebcamMode(320, 240, 30))).IsSupported());
        }

        [Fact]
        public void LiveViewGivesEachNewFrameOnceWhileFresh()
        {
            var camera = Started(out var device);
            // While the device is stalled no new frame arrives, so GetLiveViewImage returns null.
            device.Stalled = true;
            Thread.Sleep(300);
            Assert.Null(camera.GetLiveViewImage(true));

            device.Stalled = false;
            LiveViewData frame = null;
            Assert.True(Wait.Until(() => (frame = camera.GetLiveViewImage(true)) != null));
            Assert.Equal(new Size(640, 480), frame.Bitmap.Size);
            Assert.Equal(255, frame.Bitmap.GetPixel(10, 10).A);
            // Frames are opaque and show the scene's backdrop colour at (10, 10).
            Assert.Equal(Stubs.SimulatedScene.Backdrop.ToArgb(), frame.Bitmap.GetPixel(10, 10).ToArgb());
            device.Stalled = true;
            Thread.Sleep(100);
            camera.GetLiveViewImage(true); // a frame taken while stalling, if any
            // A frame already returned is not given again, so with the device stalled the next
            // call is null.
            Assert.Null(camera.GetLiveViewImage(true));

            camera.StopLiveView();
            Assert.False(camera.IsLiveViewRunning);
            Assert.Null(camera.GetLiveViewImage(true));
        }

        [Fact]
        public void HeldWebcamIsNotAvailableUntilReleased()
        {
            var device = new Filter("Simulated Webcam", "@device:held") { HeldByAnotherProgram = true };
            var camera = new WebCamera(device) { };
            camera.SelectedMode = camera.AvailableModes[0];
            // StartLiveView throws WebCameraNotAvailableException while another program holds the
            // device, and live view stays off. It succeeds once the device is released, and Close
            // stops it.
            Assert.Throws<WebCameraNotAvailableException>(() => camera.StartLiveView());
            Assert.False(camera.IsLiveViewRunning);

            device.HeldByAnotherProgram = false;
            camera.StartLiveView();
            Assert.True(camera.IsLiveViewRunning);
            camera.Close();
            Assert.False(camera.IsLiveViewRunning);
        }

        [Fact]
        public void CapturedPhotoIsTheFramesJpeg()
        {
            var camera = Started(out _);
            PhotoCapturedEventArgs captured = null;
            camera.PhotoCaptured += (sender, args) => captured = args;

            camera.CapturePhoto();

            Assert.True(Wait.Until(() => captured != null));
            Assert.Equal("file0000.jpg", captured.FileName);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
            camera.TransferFile(captured.Handle, path);
            // The photo's handle is the JPEG bytes themselves, and TransferFile writes them
            // unchanged.
            Assert.Equal((byte[])captured.Handle, File.ReadAllBytes(path));
            using (var picture = Image.FromFile(path))
                Assert.Equal(new Size(640, 480), picture.Size);
            File.Delete(path);
            camera.Close();
        }

        [Fact]
        public void RecordingWritesAnMp4WithTheMicrophoneOrWithoutAudio()
        {
            // The audio input is a shared setting read when recording starts; the microphone run
            // must produce an audio stream.
            AppSettings.Instance.SelectedWebcamAudioInputId = NAudioSource.MicrophoneId;
            var withAudio = Started(out _);
            var probe = Probe(Record(withAudio, 2000));
            withAudio.Close();
            Assert.Contains("codec_type=video", probe);
            Assert.Contains("width=640", probe);
            Assert.Contains("height=480", probe);
            Assert.Contains("codec_type=audio", probe);
            // A 2-second recording must last between 1.3 and 2.8 seconds.
            Assert.InRange(Duration(probe), 1.3, 2.8);

            AppSettings.Instance.SelectedWebcamAudioInputId = AudioInputDevice.NoAudioId;
            // Mode 0 with no audio gives a 320-wide movie with only a video stream.
            var silent = Started(out _, 0);
            probe = Probe(Record(silent, 1000));
            silent.Close();
            Assert.Contains("width=320", probe);
            Assert.DoesNotContain("codec_type=audio", probe);
        }

        [Fact]
        public void RecorderOnlyTakesItsFramesAndSizeFromTheProcessedBuffer()
        {
            // With a null device the recorder takes frames from
            // ProcessedBitmapFromDslrBufferForVideoFrame, and the movie's size comes from that
            // image.
            var recorder = new WebCamera(null, 30);
            // big enough that decoding it takes longer than a frame interval
            using (var picture = new Bitmap(2400, 1600))
            using (var stream = new MemoryStream())
            {
                using (var g = Graphics.FromImage(picture))
                    g.Clear(Color.Orange);
                picture.Save(stream, ImageFormat.Png);
                recorder.ProcessedBitmapFromDslrBufferForVideoFrame = stream.ToArray();
            }

            var probe = Probe(Record(recorder, 3000));

            Assert.Contains("width=2400", probe);
            Assert.Contains("height=1600", probe);
            Assert.DoesNotContain("codec_type=audio", probe);
            // frames missed by the capture loop are filled with repeats, so the movie lasts as long as the recording
            Assert.InRange(Duration(probe), 2.7, 3.3);
        }
    }
}
