// Stand-in: the picture every simulated camera body shows, a figure in front of a green backdrop
// that moves a little from one frame to the next. When the environment variable
// STUB_CAMERA_JPEG names a JPEG file, that file is served instead.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Stubs
{
    public static class SimulatedScene
    {
        public const string JpegVariable = "STUB_CAMERA_JPEG";
        public static readonly Color Backdrop = Color.FromArgb(0, 177, 64);
        public static readonly Color Figure = Color.FromArgb(200, 40, 40);

        /// <summary>Frame number n of the scene, JPEG-encoded at the given size.</summary>
        public static byte[] Jpeg(int n, int width, int height)
        {
            string file = Environment.GetEnvironmentVariable(JpegVariable);
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
                return File.ReadAllBytes(file);
            using (var bitmap = Draw(n, width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The figure is a third of the frame wide and half of it high, centred vertically; its
        /// left edge moves by width/80 per frame between width/8 and about width/4, so it stays
        /// left of the middle.
        /// </summary>
        public static Bitmap Draw(int n, int width, int height)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bitmap))
            using (var brush = new SolidBrush(Figure))
            {
                g.Clear(Backdrop);
                int figureWidth = width / 3;
                int left = width / 8 + (n % 10) * width / 80;
                g.FillRectangle(brush, left, height / 4, figureWidth, height / 2);
            }
            return bitmap;
        }
    }
}
