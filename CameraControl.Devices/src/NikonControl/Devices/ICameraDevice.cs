using NikonControl.Devices.Classes;

namespace NikonControl.Devices
{
    /// <summary>
    /// What a caller needs of a camera without knowing its make.
    /// </summary>
    public interface ICameraDevice
    {
        event CameraDisconnectedEventHandler CameraDisconnected;
        uint TransferProgress { get; set; }
        void StartLiveView();
        void StopLiveView(bool forceStop = false);
        LiveViewData GetLiveViewImage(bool isAlphaValueSetTo255Required = false);
    }
}
