namespace NikonControl.Devices.Classes
{
    /// <summary>
    /// What an MTP/PTP operation gave back: its data phase, if any, and the response code
    /// (0x2001 is OK).
    /// </summary>
    public class MTPDataResponse
    {
        public byte[] Data { get; set; }
        public uint ErrorCode { get; set; }
    }
}
