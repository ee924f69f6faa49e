/*
 * Holds what Windows device enumeration reports about one Bluetooth device: its DeviceInformation,
 * a display name copied from its Name when constructed, and settable flags for connection,
 * pairing, readiness and signal strength.
 */
using System.ComponentModel;
using Windows.Devices.Enumeration;

namespace CameraControl.Devices.GoPro;

public class BluetoothDeviceInfo
{
    public DeviceInformation DeviceInformation { get; set; }
    public string DisplayName { get; set; }
    public bool IsConnectable { get; set; }
    public bool IsConnected { get; set; }
    public int SignalStrength { get; set; }
    public bool CanPair { get; set; }
    public bool IsPaired { get; set; }

    /// <summary>
    /// A device counts as visible when it can be connected or already is connected; pairing plays
    /// no part.
    /// </summary>
    public bool IsVisible
    {
        get { return IsConnectable || IsConnected; }
    }

    public bool IsReady { get; set; }

    public BluetoothDeviceInfo(DeviceInformation deviceInformation, bool isConnectable,
        bool isConnected, int signalStrength, bool canPair, bool isPaired)
    {
        this.DeviceInformation = deviceInformation;
        this.DisplayName = deviceInformation.Name;
        this.IsConnectable = isConnectable;
        this.IsConnected = isConnected;
        this.SignalStrength = signalStrength;
        this.CanPair = canPair;
        this.IsPaired = isPaired;
    }
}
