/*
 * Drives a GoPro's Bluetooth link from connection to teardown. ConnectAsync gathers every
 * characteristic by UUID, subscribes to the three answer characteristics and asks for the hardware
 * info, then waits until HandleResponse has read it. Each public operation builds its bytes with
 * Message, or by hand for the query, and sends them through Write, which waits for the GATT write
 * and reports whether it succeeded. Answers arrive as notifications in
 * Characteristic_ValueChanged, which puts packets back together per characteristic and passes each
 * whole message to HandleResponse; that in turn fills the state properties. The model-dependent
 * settings read _modelNumber, which is only set once ConnectAsync has read the hardware info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using NikonControl.Devices;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;

namespace CameraControl.Devices.GoPro
{
    /// <summary>
    /// Talks to a GoPro over Bluetooth LE with the Open GoPro protocol. Messages are
    /// [length, id, (parameter length, parameter)...]: commands go to characteristic 0072,
    /// settings to 0074 and queries to 0076; the camera answers [length, id, status, ...] on the
    /// characteristic after each, in packets that are put together again here.
    /// </summary>
    public class GoProBluetoothDeviceHelper
    {
        /// <summary>
        /// Setting ids go in the id byte of a settings message, and the chosen option follows them
        /// as a one-byte parameter.
        /// </summary>
        public const byte SETTING_ID_VIDEO_RESOLUTION = 2;
        public const byte SETTING_ID_VIDEO_FPS = 3;
        public const byte SETTING_ID_AUTO_POWER_DOWN = 59;
        public const byte SETTING_ID_PHOTO_OUTPUT = 125;
        public const byte SETTING_ID_ANTI_FLICKER = 134;
        public const byte SETTING_ID_CONTROLS = 175;
        public const byte SETTING_ID_FRAME_RATE = 234;

        /// <summary>
        /// Command ids are sent to the command characteristic, and the answer repeats them as its
        /// first byte; HandleResponse matches on that byte.
        /// </summary>
        public const byte BLE_CMD_SET_SHUTTER = 0x01;
        public const byte BLE_CMD_AP_CONTROL = 0x17;
        public const byte BLE_CMD_GET_HARDWARE_INFO = 0x3C;
        public const byte BLE_CMD_LOAD_PRESET_GROUP = 0x3E;
        public const byte BLE_CMD_LOAD_PRESET = 0x40;
        public const byte BLE_QUERY_GET_SETTING_VALUES = 0x12;

        /// <summary>
        /// Message gives [3, 0x01, 1, 1] to start capture and [3, 0x01, 1, 0] to stop it.
        /// </summary>
        public static readonly byte[] BLE_CMD_CAPTURE_ON = Message(BLE_CMD_SET_SHUTTER, new byte[] { 1 });
        public static readonly byte[] BLE_CMD_CAPTURE_OFF = Message(BLE_CMD_SET_SHUTTER, new byte[] { 0 });

        /// <summary>
        /// Each write characteristic's answers come on the characteristic with the next short id.
        /// </summary>
        private static readonly Guid CommandUuid = Uuid(0x72);
        private static readonly Guid CommandResponseUuid = Uuid(0x73);
        private static readonly Guid SettingsUuid = Uuid(0x74);
        private static readonly Guid SettingsResponseUuid = Uuid(0x75);
        private static readonly Guid QueryUuid = Uuid(0x76);
        private static readonly Guid QueryResponseUuid = Uuid(0x77);
        /// <summary>
        /// ConnectAsync fails unless all three are found, and Cleanup unsubscribes from each.
        /// </summary>
        private static readonly Guid[] ResponseUuids = { CommandResponseUuid, SettingsResponseUuid, QueryResponseUuid };

        /// <summary>
        /// Write looks characteristics up here, so a Write before ConnectAsync, or after Cleanup,
        /// throws inside its try and returns false.
        /// </summary>
        private readonly Dictionary<Guid, GattCharacteristic> _characteristics = new Dictionary<Guid, GattCharacteristic>();
        /// <summary>
        /// There is one buffer per answer characteristic, so the three streams are put together
        /// separately; an entry exists only while a message is incomplete.
        /// </summary>
        private readonly Dictionary<Guid, List<byte>> _incoming = new Dictionary<Guid, List<byte>>();
        private readonly Dictionary<Guid, int> _incomingLength = new Dictionary<Guid, int>();
        /// <summary>
        /// HandleResponse completes this with TrySetResult, so a second hardware-info answer does
        /// not throw.
        /// </summary>
        private readonly TaskCompletionSource<bool> _hardwareInfoRead = new TaskCompletionSource<bool>();
        /// <summary>
        /// This stays 0 until the hardware info is read, or when the model name does not parse.
        /// </summary>
        private int _modelNumber;

        public BluetoothDeviceInfo BluetoothDeviceInfo { get; }
        public BluetoothLEDevice BluetoothLEDevice { get; private set; }
        public string ModelName { get; private set; }
        public string FirmwareVersion { get; private set; }
        public string DeviceId { get; private set; }
        public string AccessPointName { get; private set; }
        public bool IsWiFiAccessPointEnabled { get; set; }
        public bool HasAntiFlickerBeenRead { get; set; }
        public byte AntiFlickerValue { get; set; }

        public GoProBluetoothDeviceHelper(BluetoothDeviceInfo bluetoothDeviceInfo)
        {
            BluetoothDeviceInfo = bluetoothDeviceInfo;
        }

        private static Guid Uuid(int shortId)
        {
            // For example, 0x72 is formatted as "0072", which gives
            // b5f90072-aa8d-11e3-9046-0002a5d5c51b.
            return new Guid($"b5f9{shortId:x4}-aa8d-11e3-9046-0002a5d5c51b");
        }

        /// <summary>
        /// Opens the device, subscribes to the three response characteristics and reads the
        /// hardware info; false when any step fails or the camera does not answer in 5 s.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            BluetoothLEDevice = await BluetoothLEDevice.FromIdAsync(BluetoothDeviceInfo.DeviceInformation.Id);
            if (BluetoothLEDevice == null)
                return false;
            var services = await BluetoothLEDevice.GetGattServicesAsync();
            if (services.Status != GattCommunicationStatus.Success)
                return false;
            foreach (var service in services.Services)
            {
                var characteristics = await service.GetCharacteristicsAsync();
                foreach (var characteristic in characteristics.Characteristics)
                    _characteristics[characteristic.Uuid] = characteristic;
            }
            // The handler is attached before notifications are switched on, so no early answer is
            // missed.
            foreach (var uuid in ResponseUuids)
            {
                if (!_characteristics.TryGetValue(uuid, out var characteristic))
                    return false;
                characteristic.ValueChanged += Characteristic_ValueChanged;
                if (await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify) != GattCommunicationStatus.Success)
                    return false;
            }
            if (!Write(CommandUuid, Message(BLE_CMD_GET_HARDWARE_INFO)))
                return false;
            // The hardware-info answer completes _hardwareInfoRead; if the 5000 ms delay finishes
            // first, the result is false.
            return await Task.WhenAny(_hardwareInfoRead.Task, Task.Delay(5000)) == _hardwareInfoRead.Task;
        }

        /// <summary>[length, id, (parameter length, parameter)...]</summary>
        public static byte[] Message(byte id, params byte[][] parameters)
        {
            // The first byte is a placeholder and is filled in once the size is known.
            var message = new List<byte> { 0, id };
            foreach (var parameter in parameters)
            {
                message.Add((byte)parameter.Length);
                message.AddRange(parameter);
            }
            // The length counts every byte after itself. For example, Message(0x01, {1}) builds
            // {0, 1, 1, 1} and then sets the first byte to 3.
            message[0] = (byte)(message.Count - 1);
            return message.ToArray();
        }

        public bool ExecuteCommand(byte[] command)
        {
            return Write(CommandUuid, command);
        }

        public void EnableWiFiOnGoPro()
        {
            ExecuteCommand(Message(BLE_CMD_AP_CONTROL, new byte[] { 1 }));
        }

        public void ActivatePhotoMode()
        {
            // Preset group 1001 is sent big-endian in two bytes: 1001 >> 8 = 3 and 1001 & 0xFF =
            // 233.
            ExecuteCommand(Message(BLE_CMD_LOAD_PRESET_GROUP, new byte[] { 1001 >> 8, 1001 & 0xFF }));
        }

        public bool ActivateVideoMode()
        {
            return ExecuteCommand(Message(BLE_CMD_LOAD_PRESET_GROUP, new byte[] { 1000 >> 8, 1000 & 0xFF }));
        }

        public void LoadVideoPreset()
        {
            // Four zero bytes go as one parameter, giving [6, 0x40, 4, 0, 0, 0, 0].
            ExecuteCommand(Message(BLE_CMD_LOAD_PRESET, new byte[] { 0, 0, 0, 0 }));
        }

        public void SetAutoPowerDownToNever()
        {
            SetSetting(SETTING_ID_AUTO_POWER_DOWN, 0);
        }

        public void SetPhotoOutputToStandard()
        {
            SetSetting(SETTING_ID_PHOTO_OUTPUT, 0);
        }

        public void SetControlsToPro()
        {
            SetSetting(SETTING_ID_CONTROLS, 1);
        }

        /// <summary>1080p is option 106 on the HERO12, which dropped 1080p Wide, and 9 on the others.</summary>
        public void SetVideoResolutionTo1080p()
        {
            // Before the hardware info is read, _modelNumber is 0, so option 9 is sent.
            SetSetting(SETTING_ID_VIDEO_RESOLUTION, (byte)(_modelNumber == 12 ? 106 : 9));
        }

        public void SetVideoAntiFlickerToPreviouslyReadValue()
        {
            SetSetting(SETTING_ID_ANTI_FLICKER, AntiFlickerValue);
        }

        /// <summary>From the HERO13 on, the frame rate has its own setting.</summary>
        public void SetVideoFrameRate(byte videoFpsValue)
        {
            // With _modelNumber 0 this picks SETTING_ID_VIDEO_FPS.
            SetSetting(_modelNumber >= 13 ? SETTING_ID_FRAME_RATE : SETTING_ID_VIDEO_FPS, videoFpsValue);
        }

        /// <summary>The answer sets AntiFlickerValue and HasAntiFlickerBeenRead.</summary>
        public void QueryAntiFlickerValue()
        {
            // The message is built by hand because the setting id goes without a parameter-length
            // byte: length 2, query id, setting id.
            Write(QueryUuid, new byte[] { 2, BLE_QUERY_GET_SETTING_VALUES, SETTING_ID_ANTI_FLICKER });
        }

        private void SetSetting(byte setting, byte option)
        {
            Write(SettingsUuid, Message(setting, new[] { option }));
        }

        private bool Write(Guid uuid, byte[] message)
        {
            try
            {
                // The GATT write is waited on synchronously, so the caller blocks until the camera
                // acknowledges it or the write fails.
                var status = _characteristics[uuid].WriteValueAsync(CryptographicBuffer.CreateFromByteArray(message)).GetAwaiter().GetResult();
                // message[1] is the command, setting or query id.
                if (status != GattCommunicationStatus.Success)
                    BaseCameraDevice.Log.Error("GoPro BLE write 0x" + message[1].ToString("X2") + " failed: " + status);
                return status == GattCommunicationStatus.Success;
            }
            catch (Exception e)
            {
                BaseCameraDevice.Log.Error("GoPro BLE write failed", e);
                return false;
            }
        }

        /// <summary>
        /// A first packet starts with its message length: 5 bits below 0x20, 13 bits after 001,
        /// or 16 bits in the next two bytes after 010; a continuation packet starts with bit 7.
        /// </summary>
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out byte[] packet);
            byte[] message = null;
            lock (_incoming)
            {
                // Bit 7 marks a continuation packet. Its first byte is dropped and the rest is
                // appended to the open buffer; when no message is open, the packet is ignored.
                if ((packet[0] & 0x80) != 0)
                {
                    if (!_incoming.ContainsKey(sender.Uuid))
                        return;
                    _incoming[sender.Uuid].AddRange(packet.Skip(1));
                }
                else
                {
                    // For example, a first byte of 0x08 gives type 0, length 8 and data from index
                    // 1. A first byte of 0x25 gives type 1, length (5 << 8) | packet[1] and data
                    // from index 2.
                    int headerType = packet[0] >> 5 & 0x03;
                    int start = headerType == 0 ? 1 : headerType == 1 ? 2 : 3;
                    _incomingLength[sender.Uuid] = headerType == 0 ? packet[0] & 0x1F
                        : headerType == 1 ? (packet[0] & 0x1F) << 8 | packet[1]
                        : packet[1] << 8 | packet[2];
                    _incoming[sender.Uuid] = packet.Skip(start).ToList();
                }
                // Bytes past the announced length are cut off. Removing the buffer ends the
                // message, so stray continuations are ignored until a new first packet arrives.
                if (_incoming[sender.Uuid].Count >= _incomingLength[sender.Uuid])
                {
                    message = _incoming[sender.Uuid].Take(_incomingLength[sender.Uuid]).ToArray();
                    _incoming.Remove(sender.Uuid);
                }
            }
            // HandleResponse is called outside the lock and needs at least the id and status
            // bytes.
            if (message != null && message.Length >= 2)
                HandleResponse(sender.Uuid, message);
        }

        /// <summary>message is [id, status, ...]; status 0 is success.</summary>
        private void HandleResponse(Guid uuid, byte[] message)
        {
            byte id = message[0];
            // Any answer with a non-zero status is logged and changes no state.
            if (message[1] != 0)
            {
                BaseCameraDevice.Log.Error($"GoPro answered 0x{id:X2} with status {message[1]}");
                return;
            }
            // The answer's id only counts together with its characteristic, because command,
            // setting and query ids are separate numbering schemes.
            if (uuid == CommandResponseUuid && id == BLE_CMD_AP_CONTROL)
            {
                IsWiFiAccessPointEnabled = true;
            }
            else if (uuid == CommandResponseUuid && id == BLE_CMD_GET_HARDWARE_INFO)
            {
                ReadHardwareInfo(message);
                _hardwareInfoRead.TrySetResult(true);
            }
            else if (uuid == QueryResponseUuid && id == BLE_QUERY_GET_SETTING_VALUES)
            {
                // (setting id, value length, value)...
                for (int i = 2; i + 2 < message.Length; i += 2 + message[i + 1])
                {
                    // For example, [0x12, 0, 134, 1, 2] gives i = 2, reads value 2, then moves i
                    // to 5 and stops.
                    if (message[i] == SETTING_ID_ANTI_FLICKER)
                    {
                        AntiFlickerValue = message[i + 2];
                        HasAntiFlickerBeenRead = true;
                    }
                }
            }
        }

        /// <summary>
        /// Length-prefixed fields: model number, model name, board type, firmware version,
        /// serial number, access-point name, access-point MAC address.
        /// </summary>
        private void ReadHardwareInfo(byte[] message)
        {
            var fields = new List<string>();
            // Fields begin after the id and status bytes. The loop stops at the first field whose
            // length runs past the message.
            for (int i = 2; i < message.Length && i + 1 + message[i] <= message.Length; i += 1 + message[i])
                fields.Add(Encoding.ASCII.GetString(message, i + 1, message[i]));
            ModelName = fields[1];
            FirmwareVersion = fields[3];
            DeviceId = fields[4];
            AccessPointName = fields[5];
            // For example, "HERO12 Black" becomes "12 Black", then "12", then 12; when parsing
            // fails, _modelNumber becomes 0.
            int.TryParse(ModelName.Replace("HERO", string.Empty).Split(' ').FirstOrDefault(), out _modelNumber);
        }

        /// <summary>Stops listening and lets the device go.</summary>
        public void Cleanup()
        {
            foreach (var uuid in ResponseUuids)
            {
                if (_characteristics.TryGetValue(uuid, out var characteristic))
                    characteristic.ValueChanged -= Characteristic_ValueChanged;
            }
            // Once this is cleared, later Write calls return false.
            _characteristics.Clear();
            BluetoothLEDevice?.Dispose();
            BluetoothLEDevice = null;
        }
    }
}
