/*
 * Bundles the outcome of a Canon connection attempt: two status flags and the CanonEos object.
 */
using NikonControl.Devices.Canon;

namespace CameraControl.Devices.Classes;
public class ConnectCannonCameraResult {
    public bool WasCameraIdentified { get; set; }
    public bool IsNewCamera { get; set; }
    public CanonEos CanonEosCamera { get; set; }
}
