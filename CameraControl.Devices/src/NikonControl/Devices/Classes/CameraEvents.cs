using System;
using System.Drawing;

namespace NikonControl.Devices.Classes
{
    public delegate void PhotoCapturedEventHandler(object sender, PhotoCapturedEventArgs eventArgs);

    public delegate void CameraDisconnectedEventHandler(object sender, DisconnectCameraEventArgs eventArgs);

    public delegate void ValueChangedEventHandler<T>(object sender, string key, T val);

    /// <summary>
    /// A picture or movie the camera has ready: Handle is what TransferFile takes to fetch it.
    /// </summary>
    public class PhotoCapturedEventArgs : EventArgs
    {
        public object WiaImageItem { get; set; }
        public object EventArgs { get; set; }
        public ICameraDevice CameraDevice { get; set; }
        public string FileName { get; set; }
        public object Handle { get; set; }
        public Image Image { get; set; }
    }

    /// <summary>
    /// Raised once a camera is gone; carries the device object of the driver that lost it.
    /// </summary>
    public class DisconnectCameraEventArgs : EventArgs
    {
        public PortableDeviceLib.StillImageDevice StillImageDevice { get; set; }
        public global::Canon.Eos.Framework.EosCamera EosCameraDevice { get; set; }
    }
}
