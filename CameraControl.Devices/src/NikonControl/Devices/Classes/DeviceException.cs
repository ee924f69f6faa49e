using System;
using System.Runtime.InteropServices;

namespace NikonControl.Devices.Classes
{
    /// <summary>
    /// A device refused an operation; ErrorCode is the device's own response or error code.
    /// </summary>
    public class DeviceException : Exception
    {
        public uint ErrorCode { get; set; }

        public DeviceException(string message, uint errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public DeviceException(string message, Exception innerException, uint errorCode) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }
    }

    public static class ErrorCodes
    {
        /// <summary>
        /// Throws the COM error as a DeviceException carrying its HRESULT.
        /// </summary>
        public static void GetException(COMException exception)
        {
            throw new DeviceException(exception.Message, exception, unchecked((uint)exception.ErrorCode));
        }
    }

    public enum CaptureFailureReason
    {
        AutoFocusFailed,
        NoLens,
        LensRetracted
    }

    public class CaptureFailedException : Exception
    {
        public CaptureFailureReason Reason { get; }

        public CaptureFailedException(CaptureFailureReason reason, Exception innerException)
            : base("Capture failed: " + reason, innerException)
        {
            Reason = reason;
        }
    }
}
