/*
 * Holds the display labels for white balance choices. Each is a string property with an English
 * default, reached through one shared instance.
 */
namespace dslrBooth.Localization.Classes
{
    /// <summary>
    /// The program's display texts, in English.
    /// </summary>
    public class GlobalText
    {
        /// <summary>
        /// There is a single instance, created when the class is first used. Callers read the
        /// labels from it rather than creating their own.
        /// </summary>
        public static GlobalText Instance { get; } = new GlobalText();

        /// <summary>
        /// Each label has a public setter, so its default text can be replaced at run time. These
        /// property setters raise no change notification.
        /// </summary>
        public string CameraSettingsWhiteBalanceLabel_Auto { get; set; } = "Auto";
        public string CameraSettingsWhiteBalanceLabel_Daylight { get; set; } = "Daylight";
        public string CameraSettingsWhiteBalanceLabel_Cloudy { get; set; } = "Cloudy";
        public string CameraSettingsWhiteBalanceLabel_Tungsten { get; set; } = "Tungsten";
        public string CameraSettingsWhiteBalanceLabel_Fluorescent { get; set; } = "Fluorescent";
        public string CameraSettingsWhiteBalanceLabel_Flash { get; set; } = "Flash";
        public string CameraSettingsWhiteBalanceLabel_Manual { get; set; } = "Manual";
        public string CameraSettingsWhiteBalanceLabel_Shade { get; set; } = "Shade";
        public string CameraSettingsWhiteBalanceLabel_Color_Temperature { get; set; } = "Color temperature";
        public string CameraSettingsWhiteBalanceLabel_Custom_white_balance_PC_1 { get; set; } = "Custom white balance PC-1";
        public string CameraSettingsWhiteBalanceLabel_Custom_white_balance_PC_2 { get; set; } = "Custom white balance PC-2";
        public string CameraSettingsWhiteBalanceLabel_Custom_white_balance_PC_3 { get; set; } = "Custom white balance PC-3";
        public string CameraSettingsWhiteBalanceLabel_Custom_white_balance_PC_4 { get; set; } = "Custom white balance PC-4";
        public string CameraSettingsWhiteBalanceLabel_Custom_white_balance_PC_5 { get; set; } = "Custom white balance PC-5";
        public string CameraSettingsWhiteBalanceLabel_Manual_2 { get; set; } = "Manual 2";
        public string CameraSettingsWhiteBalanceLabel_Manual_3 { get; set; } = "Manual 3";
        public string CameraSettingsWhiteBalanceLabel_Manual_4 { get; set; } = "Manual 4";
        public string CameraSettingsWhiteBalanceLabel_Manual_5 { get; set; } = "Manual 5";
    }
}
