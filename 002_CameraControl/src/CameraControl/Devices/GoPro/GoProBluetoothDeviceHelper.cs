namespace CameraControl.Devices.GoPro
{
    /// <summary>
    /// Talks to a GoPro over Bluetooth LE with the Open GoPro protocol.
    /// </summary>
    public class GoProBluetoothDeviceHelper
    {
        public const byte SETTING_ID_VIDEO_RESOLUTION = 2;
        public const byte SETTING_ID_VIDEO_FPS = 3;
        public const byte SETTING_ID_AUTO_POWER_DOWN = 59;
        public const byte SETTING_ID_PHOTO_OUTPUT = 125;
        public const byte SETTING_ID_ANTI_FLICKER = 134;
        public const byte SETTING_ID_CONTROLS = 175;
        public const byte SETTING_ID_FRAME_RATE = 234;
    }
}
