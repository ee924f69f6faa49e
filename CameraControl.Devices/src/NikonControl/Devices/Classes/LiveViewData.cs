using System.Drawing;

namespace NikonControl.Devices.Classes
{
    /// <summary>
    /// One live-view frame: encoded bytes whose image starts at ImageDataPosition, or a Bitmap.
    /// </summary>
    public class LiveViewData
    {
        public byte[] ImageData { get; set; }
        public int ImageDataPosition { get; set; }
        public int ImageDataLength { get; set; }
        public Bitmap Bitmap { get; set; }
    }
}
