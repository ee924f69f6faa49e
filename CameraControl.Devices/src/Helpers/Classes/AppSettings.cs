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

        private string _imagesPath;

        /// <summary>Folder where pictures and recordings are kept; by default AppDirectories.Images.</summary>
        public string ImagesPath
        {
            get { return _imagesPath ?? AppDirectories.Images; }
            set { _imagesPath = value; }
        }

        /// <summary>Id of the recording source recorded with webcam movies, or AudioInputDevice.NoAudioId.</summary>
        public string SelectedWebcamAudioInputId { get; set; } = AudioInputDevice.NoAudioId;
    }
}
