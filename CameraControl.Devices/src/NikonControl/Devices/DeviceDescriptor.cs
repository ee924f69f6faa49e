namespace NikonControl.Devices
{
    /// <summary>
    /// Identifies the physical device a camera class is initialised with.
    /// </summary>
    public class DeviceDescriptor
    {
        public string WpdId { get; set; }
        public global::Canon.Eos.Framework.EosCamera EosCamera { get; set; }
    }
}
