using System;

namespace NikonControl.Devices.Others
{
    /// <summary>
    /// The webcam gives no frames, as when another program holds it.
    /// </summary>
    public class WebCameraNotAvailableException : Exception
    {
        public WebCameraNotAvailableException(string message) : base(message)
        {
        }
    }
}
