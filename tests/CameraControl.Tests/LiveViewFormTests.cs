/*
 * Exercises the example program's live-view form against simulated Sony bodies. Start builds a
 * SonyMtpCamera on a fresh SimulatedSonyBody, passes it to Program.CreateForm with settings read
 * from the example's App.config, and waits until live view delivers a frame. Each test then
 * advances the form with Tick and samples the composite with Near, which compares colours channel
 * by channel within a tolerance. Frames come from the simulated scene unless ServeFrame points its
 * environment variable at a custom JPEG, and tests that do this clear the variable in finally so
 * later forms see the default scene. One test runs the built example executable under mono end to
 * end, and RefusingCamera is a device whose live view never starts.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CameraControl.Devices.Example;
using NikonControl.Devices;
using NikonControl.Devices.Classes;
using NikonControl.Devices.Sony;
using PortableDeviceLib;
using Stubs;
using Xunit;

namespace CameraControl.Tests
{
    /// <summary>
    /// The form is driven by calling its tick by hand; no window is shown, so the composite is
    /// read from myCombinedBitmap. The simulated frame is 640x424: the figure always covers
    /// columns 152..293 and rows 106..318, and columns past 370 are always backdrop.
    /// </summary>
    public class LiveViewFormTests
    {
        private static readonly string Root = FindRoot();

        /// <summary>
        /// Walks up from the test binaries to the first directory holding CameraControl.sln, so the
        /// example's App.config and build output can be found wherever the tests run.
        /// </summary>
        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "CameraControl.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>The example's shipped settings, with some replaced.</summary>
        private static NameValueCollection Settings(params string[] replaced)
        {
            var settings = new NameValueCollection();
            // Every add element in App.config becomes a key/value entry. The replaced arguments
            // are then read as key, value pairs, overwriting or adding entries.
            foreach (var add in XDocument.Load(Path.Combine(Root, "CameraControlDevicesExample", "App.config")).Descendants("add"))
                settings[(string)add.Attribute("key")] = (string)add.Attribute("value");
            for (int i = 0; i < replaced.Length; i += 2)
                settings[replaced[i]] = replaced[i + 1];
            return settings;
        }

        private static LiveViewForm Start(NameValueCollection settings, out SonyMtpCamera camera, out SimulatedSonyBody body)
        {
            // A unique WPD id gives each form its own simulated body.
            string id = "form-" + Guid.NewGuid();
            body = SimulatedSonyBody.For(id);
            camera = new SonyMtpCamera();
            camera.Init(new DeviceDescriptor { WpdId = id });
            var form = Program.CreateForm(camera, settings);
            // A lambda cannot capture an out parameter, so it is copied to a local first. Waiting
            // for GetLiveViewImage to return a frame ensures CreateForm has started live view
            // before any tick.
            var started = camera;
            Assert.True(Wait.Until(() => started.GetLiveViewImage(false) != null));
            return form;
        }

        private static void Tick(LiveViewForm form, int count)
        {
            for (int i = 0; i < count; i++)
                form._liveViewTimer_Tick(null, EventArgs.Empty);
        }

        private static void Near(int red, int green, int blue, Color actual, int tolerance = 30)
        {
            Assert.True(Math.Abs(actual.R - red) <= tolerance && Math.Abs(actual.G - green) <= tolerance && Math.Abs(actual.B - blue) <= tolerance,
                $"expected about ({red},{green},{blue}), got ({actual.R},{actual.G},{actual.B})");
        }

        private static string SavePicture(int width, int height, Action<Graphics> draw, PixelFormat format = PixelFormat.Format32bppArgb, ImageFormat fileFormat = null)
        {
            // The picture is drawn onto a new bitmap and saved under a unique temp name in the
            // given format, PNG by default; the caller is left with the file.
            fileFormat = fileFormat ?? ImageFormat.Png;
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + fileFormat);
            using (var bitmap = new Bitmap(width, height, format))
            {
                using (var g = Graphics.FromImage(bitmap))
                    draw(g);
                bitmap.Save(path, fileFormat);
            }
            return path;
        }

        /// <summary>Has the simulated bodies serve this 640x424 frame, drawn over the backdrop.</summary>
        private static void ServeFrame(Action<Graphics> draw)
        {
            string frame = SavePicture(640, 424, g =>
            {
                g.Clear(SimulatedScene.Backdrop);
                draw(g);
            }, PixelFormat.Format24bppRgb, ImageFormat.Jpeg);
            // The variable is process-wide, so it affects every simulated body until it is
            // cleared.
            Environment.SetEnvironmentVariable(SimulatedScene.JpegVariable, frame);
        }

        [Fact]
        public void ShippedSettingsRunTheCountdownAndPrintOk()
        {
            // BaseDirectory ends in the target framework folder, so its parent's name is the build
            // configuration used to find the example executable.
            string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            var start = new ProcessStartInfo("mono", Path.Combine(Root, "CameraControlDevicesExample", "bin", configuration, "net48", "CameraControlDevicesExample.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // Standard error is drained asynchronously and discarded, so the child cannot
                // block on a full pipe while standard output is read to the end. Output is read
                // before WaitForExit for the same reason.
                process.ErrorDataReceived += (sender, e) => { };
                process.BeginErrorReadLine();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("Sony camera init complete: Sony ILCE-7M3", output);
                // The last non-empty trimmed line of output must be OK.
                Assert.Equal("OK", output.Split('\n').Select(l => l.Trim()).Last(l => l.Length > 0));
            }
        }

        [Fact]
        public void LiveViewIsScaledToTheOutputAndCentredOnTheScreen()
        {
            var form = Start(Settings(), out _, out _);
            Tick(form, 15);

            // The default output is 600x400 cut from a 640x424 frame, and 424/400 gives the scale
            // 1.06. Output pixel (200,200) samples camera (212,212), inside the figure, while
            // (500,200) samples column 530, which is backdrop. The composite sits at (70,56) on
            // the screen bitmap, so its (200,200) reappears at (270,256) and the border stays
            // black.
            Assert.Equal(70, form.imageOutputX);
            Assert.Equal(56, form.imageOutputY);
            Assert.Equal(1.06, form.dForegroundScale, 3);
            Near(200, 40, 40, form.myCombinedBitmap.GetPixel(200, 200));
            Near(0, 177, 64, form.myCombinedBitmap.GetPixel(500, 200));
            Assert.Equal(form.myCombinedBitmap.GetPixel(200, 200).ToArgb(), form.pictureBoxBitmap.GetPixel(270, 256).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), form.pictureBoxBitmap.GetPixel(10, 10).ToArgb());
        }

        [Fact]
        public void CountdownStopsLiveViewOnTheSixtyThirdCountedFrame()
        {
            var form = Start(Settings(), out var camera, out _);
            // Seventy-six ticks leave live view running and the seventy-seventh sets
            // bStoppingThread. The form then disposes itself, stops live view and returns OK.
            Tick(form, 76);
            Assert.False(form.bStoppingThread);

            Tick(form, 1);
            Assert.True(form.bStoppingThread);
            Assert.True(Wait.Until(() => form.IsDisposed));
            Assert.Null(camera.GetLiveViewImage(false));
            Assert.Equal("OK", form.ReturnValue1);
        }

        [Fact]
        public void ManualFireStopsOnlyWhenFired()
        {
            // With manual firing the countdown never stops the form; only bFireCamera does, on the
            // next tick.
            var form = Start(Settings("FrameSkipCount", "1"), out var camera, out _);
            form.bFireCameraManually = 1;
            Tick(form, 40);
            Assert.False(form.bStoppingThread);

            form.bFireCamera = 1;
            Tick(form, 1);
            Assert.True(Wait.Until(() => form.IsDisposed));
            Assert.Null(camera.GetLiveViewImage(false));
        }

        [Fact]
        public void GreenScreenReplacesTheBackdropBlendsTheOverlayAndKeepsToTheClip()
        {
            string background = SavePicture(600, 400, g => g.Clear(Color.Blue), PixelFormat.Format24bppRgb);
            // The overlay is half-transparent white over its bottom 100 rows.
            string overlay = SavePicture(600, 400, g => g.FillRectangle(new SolidBrush(Color.FromArgb(128, 255, 255, 255)), 0, 300, 600, 100));

            var form = Start(Settings("GreenScreen", "1", "BackgroundFile", background, "OverlayFile", overlay), out _, out _);
            Tick(form, 15);
            // The figure is kept, the keyed backdrop shows the blue background, and under the
            // overlay blue blended half with white gives about (127,127,255).
            Near(200, 40, 40, form.myCombinedBitmap.GetPixel(200, 200));
            Near(0, 0, 255, form.myCombinedBitmap.GetPixel(500, 200), 10);
            Near(127, 127, 255, form.myCombinedBitmap.GetPixel(500, 350), 10);

            // With ClipLeft 300 the figure pixel at (200,200) shows the background exactly, at
            // tolerance 0.
            var clipped = Start(Settings("GreenScreen", "1", "BackgroundFile", background, "ClipLeft", "300"), out _, out _);
            Tick(clipped, 15);
            Near(0, 0, 255, clipped.myCombinedBitmap.GetPixel(200, 200), 0);
            Near(0, 0, 255, clipped.myCombinedBitmap.GetPixel(500, 200), 10);
        }

        [Fact]
        public void MirrorRotationAndPortraitReadTheFrameAsTheFormSays()
        {
            var mirrored = Start(Settings("Mirror", "1"), out _, out _);
            Tick(mirrored, 15);
            // Mirroring reads camera column (599 - x) * 1.06: x=400 gives 211, which is figure,
            // and x=200 gives 423, which is backdrop.
            Near(200, 40, 40, mirrored.myCombinedBitmap.GetPixel(400, 200));
            Near(0, 177, 64, mirrored.myCombinedBitmap.GetPixel(200, 200));

            // portrait 300x450: camera column = x * 424/450 + 178
            var portrait = Start(Settings("OutputWidth", "300", "OutputHeight", "450"), out _, out _);
            Tick(portrait, 15);
            // At scale 424/450, a width of 300 needs about 283 camera columns, and (640 - 283) / 2
            // leaves 178 on the left. Worked: x=50 gives column 225, figure, and x=250 gives about
            // 413, backdrop.
            Assert.Equal(178, portrait.iFromXOffset);
            Near(200, 40, 40, portrait.myCombinedBitmap.GetPixel(50, 225));
            Near(0, 177, 64, portrait.myCombinedBitmap.GetPixel(250, 225));

            // rotated: camera row = x * 424/600, camera column = (399 - y) * 424/600 + 179
            var rotated = Start(Settings("CameraRotated", "1"), out _, out _);
            Tick(rotated, 15);
            // Worked: (300,300) gives row 212 and column 249, which is figure; (300,100) gives
            // column 390, which is backdrop.
            Assert.Equal(179, rotated.iFromYOffset);
            Near(200, 40, 40, rotated.myCombinedBitmap.GetPixel(300, 300));
            Near(0, 177, 64, rotated.myCombinedBitmap.GetPixel(300, 100));

            // mirrored portrait: camera column = (299 - x) * 424/450 + 178
            var portraitMirrored = Start(Settings("OutputWidth", "300", "OutputHeight", "450", "Mirror", "1"), out _, out _);
            Tick(portraitMirrored, 15);
            // Worked: x=250 gives column 224, figure, and x=50 gives about 412, backdrop.
            Near(200, 40, 40, portraitMirrored.myCombinedBitmap.GetPixel(250, 225));
            Near(0, 177, 64, portraitMirrored.myCombinedBitmap.GetPixel(50, 225));

            // mirrored rotated: camera row = (599 - x) * 424/600, on a frame whose top 150 rows are figure
            ServeFrame(g => g.FillRectangle(new SolidBrush(SimulatedScene.Figure), 0, 0, 640, 150));
            try
            {
                var rotatedMirrored = Start(Settings("CameraRotated", "1", "Mirror", "1"), out _, out _);
                Tick(rotatedMirrored, 15);
                Near(200, 40, 40, rotatedMirrored.myCombinedBitmap.GetPixel(500, 200));
                Near(0, 177, 64, rotatedMirrored.myCombinedBitmap.GetPixel(100, 200));
            }
            finally
            {
                Environment.SetEnvironmentVariable(SimulatedScene.JpegVariable, null);
            }
        }

        [Fact]
        public void KeyingKeepsForegroundDarkAndGreyPixelsAndMeasuresTheBackdrop()
        {
            string background = SavePicture(600, 400, g => g.Clear(Color.Blue), PixelFormat.Format24bppRgb);
            // The frame holds no figure, only four patches on the backdrop: red, near-black and
            // grey on the upper row, and dark green below.
            ServeFrame(g =>
            {
                g.FillRectangle(new SolidBrush(Color.FromArgb(200, 40, 40)), 64, 106, 106, 106);
                g.FillRectangle(new SolidBrush(Color.FromArgb(20, 20, 20)), 212, 106, 106, 106);
                g.FillRectangle(new SolidBrush(Color.FromArgb(128, 134, 128)), 360, 106, 106, 106);
                g.FillRectangle(new SolidBrush(Color.FromArgb(0, 90, 32)), 64, 254, 106, 106);
            });
            try
            {
                var form = Start(Settings("GreenScreen", "1", "BackgroundFile", background), out _, out _);
                Tick(form, 15);

                var info = (SystemInfo)typeof(LiveViewForm).GetField("pMySystemInfo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                // The measured base levels sit around the backdrop colour (0,177,64) sampled in
                // the other tests.
                Assert.InRange(info.baseGreen, 167, 187);
                Assert.InRange(info.baseBlue, 54, 74);
                Assert.InRange(info.baseRed, 1, 10);
                // output pixel (x, y) shows camera pixel (1.06x, 1.06y)
                Near(200, 40, 40, form.myCombinedBitmap.GetPixel(110, 150));
                // Worked: (250,150) samples camera (265,159) in the near-black patch, and
                // (390,150) samples (413,159) in the grey patch. Both patches are kept, even
                // though their green is near or above their red.
                Near(20, 20, 20, form.myCombinedBitmap.GetPixel(250, 150), 15);
                Near(128, 134, 128, form.myCombinedBitmap.GetPixel(390, 150), 15);
                // (110,290) samples camera (117,307) in the dark-green patch, which is keyed out
                // just like the backdrop at (550,50).
                Near(0, 0, 255, form.myCombinedBitmap.GetPixel(110, 290), 10);
                Near(0, 0, 255, form.myCombinedBitmap.GetPixel(550, 50), 10);
            }
            finally
            {
                Environment.SetEnvironmentVariable(SimulatedScene.JpegVariable, null);
            }
        }

        [Fact]
        public void UnpluggedCameraClosesTheForm()
        {
            var form = Start(Settings(), out var camera, out var body);
            Tick(form, 15);

            // The checks follow without any waiting, so unplugging must close the form and
            // disconnect the camera before Unplug returns.
            body.Unplug();

            Assert.True(form.IsDisposed);
            Assert.False(camera.IsConnected);
        }

        /// <summary>
        /// Its live view never starts. The first two starts throw with the message busy and two
        /// different codes, and the third throws with refused and another code; no frame is ever
        /// returned.
        /// </summary>
        private class RefusingCamera : ICameraDevice
        {
            public int Starts;
            public event CameraDisconnectedEventHandler CameraDisconnected { add { } remove { } }
            public uint TransferProgress { get; set; }
            public void StartLiveView()
            {
                Starts++;
                throw new DeviceException(Starts < 3 ? "busy" : "refused", Starts == 1 ? 0x2019u : Starts == 2 ? 0x800700AAu : 0x2002u);
            }
            public void StopLiveView(bool forceStop = false) { }
            public LiveViewData GetLiveViewImage(bool isAlphaValueSetTo255Required = false) => null;
        }

        [Fact]
        public void StartErrorIsReportedAfterTheBusyCodesAreRetried()
        {
            var camera = new RefusingCamera();
            var form = Program.CreateForm(camera, Settings());

            Assert.True(Wait.Until(() => form.IsDisposed));
            // The form retries after each of the two busy codes, gives up on the third, and
            // reports that error's message.
            Assert.Equal(3, camera.Starts);
            Assert.Equal("Live View Error occurred :refused", form.ReturnValue1);
        }
    }
}
