/*
 * Values for BaseCameraDevice.Capabilities and the operations passed to GetProhibitionCondition.
 */
namespace NikonControl.Devices.Classes
{
    public enum CapabilityEnum
    {
        LiveView,
        RecordMovie,
        CaptureInRam,
        CaptureNoAf
    }

    public enum OperationEnum
    {
        Capture,
        RecordMovie
    }
}
