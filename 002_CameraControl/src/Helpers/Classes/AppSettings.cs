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
    }
}
