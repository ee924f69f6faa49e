/*
 * This example entry point opens a Sony camera by the WPD id from app.config, builds a
 * LiveViewForm from further settings and shows it modally. Settings are read by key from
 * AppSettings. Required keys go through int.Parse or bool.Parse, which throw when a key is absent
 * or malformed. The clip edges and the overlay may be left out. Everything the form draws with is
 * assigned in CreateForm before ShowDialog starts it.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using log4net.Config;
using NikonControl.Devices;
using NikonControl.Devices.Sony;

namespace CameraControl.Devices.Example
{
    public static class Program
    {
        /// <summary>
        /// Connects the Sony camera named in the settings, runs the live view form until it
        /// closes, prints its result and closes the camera.
        /// </summary>
        [STAThread]
        public static int Main()
        {
            // Sends log4net output to the console before the camera starts logging.
            BasicConfigurator.Configure();
            NameValueCollection settings = ConfigurationManager.AppSettings;
            var camera = new SonyMtpCamera();
            // Only WpdId is filled in; EosCamera stays null for a Sony camera.
            camera.Init(new DeviceDescriptor { WpdId = settings["WpdId"] });
            var form = CreateForm(camera, settings);
            // Blocks until the form closes; the camera is closed only after that.
            form.ShowDialog();
            Console.WriteLine(form.ReturnValue1);
            camera.Close();
            return 0;
        }

        /// <summary>
        /// Creates the form on the camera and sets, before its first frame, what it draws with.
        /// </summary>
        public static LiveViewForm CreateForm(ICameraDevice camera, NameValueCollection settings)
        {
            var form = new LiveViewForm(camera);
            // Parse throws when the key is missing, so an incomplete config stops before any
            // window opens.
            form.iframeSkipCount = int.Parse(settings["FrameSkipCount"]);
            form.imageOutputWidth = int.Parse(settings["OutputWidth"]);
            form.imageOutputHeight = int.Parse(settings["OutputHeight"]);
            // The combined image is built at output size with an alpha channel.
            form.myCombinedBitmap = new Bitmap(form.imageOutputWidth, form.imageOutputHeight, PixelFormat.Format32bppArgb);
            form.xScreenWidth = int.Parse(settings["ScreenWidth"]);
            form.yScreenHeight = int.Parse(settings["ScreenHeight"]);
            form.pictureBoxBitmap = new Bitmap(form.xScreenWidth, form.yScreenHeight);
            form.iSliderClipLeft = Number(settings["ClipLeft"], 0);
            form.iSliderClipTop = Number(settings["ClipTop"], 0);
            // Missing right and bottom edges default to the last pixel index, so an absent clip
            // setting keeps the whole image.
            form.iSliderClipRight = Number(settings["ClipRight"], form.imageOutputWidth - 1);
            form.iSliderClipBottom = Number(settings["ClipBottom"], form.imageOutputHeight - 1);
            form.bMirror = int.Parse(settings["Mirror"]);
            form.bCameraRotated = int.Parse(settings["CameraRotated"]);
            form.bGreenScreen = int.Parse(settings["GreenScreen"]);
            // The background file is opened only when green screen is 1.
            if (form.bGreenScreen == 1)
                form.myBackgroudBitmap = new Bitmap(settings["BackgroundFile"]);
            form.bRubberSheetBackground = bool.Parse(settings["RubberSheetBackground"]);
            if (!string.IsNullOrEmpty(settings["OverlayFile"]))
            {
                // Copying into a new Bitmap and disposing the loaded image releases the file,
                // which GDI+ otherwise keeps locked while the image lives.
                using (var overlay = Image.FromFile(settings["OverlayFile"]))
                    form.myOverlayBitmap = new Bitmap(overlay);
            }
            // no countdown art ships: 21 blank placeholders of the size the form draws from
            form.CountdownImages = new Bitmap[21];
            for (int i = 0; i < form.CountdownImages.Length; i++)
                form.CountdownImages[i] = new Bitmap(363, 297);
            return form;
        }

        private static int Number(string value, int whenEmpty)
        {
            // A null or empty setting gives the default; anything else must parse as an integer.
            return string.IsNullOrEmpty(value) ? whenEmpty : int.Parse(value);
        }
    }
}
