using System;
using System.IO;

namespace Helpers.Classes
{
    /// <summary>
    /// The program's settings, one instance for the whole program.
    /// </summary>
    public class AppSettings : BaseFieldClass
    {
        public static AppSettings Instance { get; set; } = new AppSettings();

        /// <summary>Address of a GoPro's HTTP API on its own Wi-Fi access point.</summary>
        public string GoProIpAddress { get; set; } = "10.5.5.9";

        /// <summary>Folder where pictures and recordings are kept.</summary>
        public string ImagesPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "CameraControl");

        /// <summary>Id of the recording source recorded with webcam movies, or AudioInputDevice.NoAudioId.</summary>
        public string SelectedWebcamAudioInputId { get; set; } = AudioInputDevice.NoAudioId;
    }
}
