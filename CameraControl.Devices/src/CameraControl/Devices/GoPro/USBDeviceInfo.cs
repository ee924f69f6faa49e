/*
 * Describes a GoPro found over USB and decides whether wired control is supported for it.
 * IsWiredGoProSupported reads the first three characters of FirmwareVersion and fills
 * GoProModelNumber and GoProModelName for four known prefixes. Any other prefix leaves both empty
 * and returns false.
 */
namespace CameraControl.Devices.GoPro;

public class USBDeviceInfo {
    public string USBDeviceId { get; set; }
    public string WiaDeviceId { get; set; }
    public string FirmwareVersion { get; set; }
    public string Manufacturer { get; set; }
    public string Model { get; set; }
    public string SerialNumber { get; set; }
    public string GoProModelName { get; set; }
    public string GoProModelNumber { get; set; }

    public bool IsWiredGoProSupported() {
        // FirmwareVersion must be non-null and have at least three characters.
        var modellId = FirmwareVersion[..3];
        // Both are reset first, so values from an earlier call cannot survive an unknown prefix.
        // Example: a firmware starting with "H22" yields "11", "HERO11 Black" and true, while an
        // "HD9" prefix yields false.
        GoProModelName = string.Empty;
        GoProModelNumber = string.Empty;
        switch(modellId) {
            case "H21":
                GoProModelNumber = "10";
                GoProModelName = "HERO10 Black";
                break;
            case "H22":
                GoProModelNumber = "11";
                GoProModelName = "HERO11 Black";
                break;
            case "H23":
                GoProModelNumber = "12";
                GoProModelName = "HERO12 Black";
                break;
            case "H24":
                GoProModelNumber = "13";
                GoProModelName = "HERO13 Black";
                break;
            default:
                break;
        }
        if(string.IsNullOrEmpty(GoProModelName)) {
            return false;
        } else {
            return true;
        }
    }
}
