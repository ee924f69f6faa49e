/*
 * Exception for GoPro operations that cannot complete. WiredGoProCamera.StartRecordMovie throws it
 * when video mode cannot be activated.
 */
namespace CameraControl.Devices.GoPro;

[Serializable]
public class GoProFailureException : Exception {
    public GoProFailureException() { }
    public GoProFailureException(string message) : base(message) { }
    public GoProFailureException(string message, Exception inner) : base(message, inner) { }
    protected GoProFailureException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
}
