// Stand-in: one simulated Sony body behind the WPD stand-in. It answers the PTP operations and
// Sony's SDIO extension operations that a remote-control host sends (sessions, SDIO connect,
// 0x9209 all-properties block, 0x9205 set value, 0x9207 buttons, 0x1007/0x1008/0x1009 objects,
// 0x9210/0x9212 content transfer) and raises the WPD events a body raises. Pictures and live
// view come from Stubs.SimulatedScene.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Stubs;

namespace PortableDeviceLib
{
    public class SimulatedSonyBody
    {
        public const uint OK = 0x2001, GeneralError = 0x2002, SessionNotOpen = 0x2003,
            InvalidObjectHandle = 0x2009, OperationNotSupported = 0x2005, InvalidDevicePropValue = 0x201C;
        public const uint CapturedImageHandle = 0xFFFFC001, LiveViewHandle = 0xFFFFC002;
        public const ushort FormatJpeg = 0x3801, FormatMp4 = 0xB982;
        public static readonly Guid PropertyChangedEvent = new Guid("c2030000-0000-0000-0000-000000000000");

        private const ushort Int8 = 1, UInt8 = 2, UInt16 = 4, UInt32 = 6;

        private class Property
        {
            public ushort Type;
            public long Value;
            public byte Form;
            public long[] Values;
        }

        private class StoredObject
        {
            public ushort Format;
            public string Name;
            public byte[] Data;
        }

        private static readonly ConcurrentDictionary<string, SimulatedSonyBody> Bodies = new ConcurrentDictionary<string, SimulatedSonyBody>();

        private readonly object _lock = new object();
        private readonly List<StillImageDevice> _devices = new List<StillImageDevice>();
        private readonly Dictionary<ushort, Property> _properties = new Dictionary<ushort, Property>();
        private readonly SortedDictionary<uint, StoredObject> _storage = new SortedDictionary<uint, StoredObject>();
        private bool _session, _contentTransfer, _sdioConnected, _readOnce, _dirty;
        private int _frame, _pictureCount;
        private StoredObject _buffered;

        public string Model { get; set; } = "ILCE-7M3";
        public string Manufacturer { get; set; } = "Sony Corporation";
        public string SerialNumber { get; set; } = "00000000003021471";
        public bool Unplugged { get; private set; }
        /// <summary>The last picture the shutter took, as its JPEG bytes.</summary>
        public byte[] LastPicture { get; private set; }

        /// <summary>The body that the WPD device id is bound to, made on first use.</summary>
        public static SimulatedSonyBody For(string deviceId)
        {
            return Bodies.GetOrAdd(deviceId ?? "", _ => new SimulatedSonyBody());
        }

        public SimulatedSonyBody()
        {
            Add(0x500E, UInt16, 0x0001, 0x0001, 0x0002, 0x0003, 0x0004, 0x8000, 0x8050);  // exposure program: M
            Add(0x5013, UInt32, 0x0001, 0x0001, 0x8012, 0x8015);                          // drive mode: single
            Add(0x500A, UInt16, 0x0002, 0x0001, 0x0002, 0x8004, 0x8006);                  // focus mode: AF-S
            Add(0x5005, UInt16, 0x0002, 0x0002, 0x0004, 0x0005, 0x0006, 0x0007, 0x8010, 0x8011, 0x8012);
            Add(0x5007, UInt16, 560, 280, 400, 560, 800, 1100);                            // f-number x100
            Add(0xD20D, UInt32, 0x000100C8, 0x000A0001, 0x00010001, 0x0001003C, 0x000100C8, 0x000107D0);
            Add(0xD21E, UInt32, 400, 0xFFFFFF, 100, 200, 400, 800, 1600, 3200);            // ISO
            _properties[0xD20F] = new Property { Type = UInt16, Value = 5500, Form = 1, Values = new long[] { 2500, 9900, 100 } };
            Add(0xD218, Int8, 80);          // battery %
            Add(0xD221, UInt8, 0);          // live view status
            Add(0xD215, UInt16, 0);         // objects in memory
            Add(0xD213, UInt8, 1);          // focus found (2 = found)
            Add(0xD21D, UInt8, 0);          // movie recording status
            Add(0xD222, UInt16, 0x11);      // save destination: host and card
            Add(0xD269, UInt16, 0x02);      // PC save image format: JPEG
            Add(0xD249, UInt32, 500);       // slot 1 remaining shots
            Add(0xD24A, UInt32, 3600);      // slot 1 remaining seconds
            Add(0xD257, UInt32, 200);       // slot 2 remaining shots
            Add(0xD258, UInt32, 1800);      // slot 2 remaining seconds
        }

        private void Add(ushort code, ushort type, long value, params long[] values)
        {
            _properties[code] = new Property { Type = type, Value = value, Form = (byte)(values.Length > 0 ? 2 : 0), Values = values };
        }

        public long GetValue(ushort code)
        {
            lock (_lock) return _properties[code].Value;
        }

        /// <summary>Changes a value as the body's own dials and state would, and reports it.</summary>
        public void SetValue(ushort code, long value)
        {
            bool raise;
            lock (_lock) raise = Change(code, value);
            if (raise) Raise(PropertyChangedEvent);
        }

        /// <summary>Pulls the cable: connected hosts get device-removed, and operations fail.</summary>
        public void Unplug()
        {
            lock (_lock)
            {
                Unplugged = true;
                _session = _sdioConnected = false;
            }
            Raise(PortableDeviceGuids.WPD_EVENT_DEVICE_REMOVED);
        }

        internal void Attach(StillImageDevice device)
        {
            lock (_lock) _devices.Add(device);
        }

        internal void Detach(StillImageDevice device)
        {
            lock (_lock) _devices.Remove(device);
        }

        /// <summary>True when the value changed while the SDIO extension is on, so an event is due.</summary>
        private bool Change(ushort code, long value)
        {
            if (_properties[code].Value == value)
                return false;
            _properties[code].Value = value;
            _dirty = true;
            return _sdioConnected;
        }

        private void Raise(Guid eventGuid)
        {
            StillImageDevice[] devices;
            lock (_lock) devices = _devices.ToArray();
            foreach (var device in devices)
                device.Raise(eventGuid, 0);
        }

        internal byte[] Execute(uint code, uint[] p, byte[] dataIn, out uint response)
        {
            bool raise = false;
            byte[] result;
            lock (_lock)
            {
                result = Run(code, p, dataIn, out response, ref raise);
            }
            if (raise) Raise(PropertyChangedEvent);
            return result;
        }

        private byte[] Run(uint code, uint[] p, byte[] dataIn, out uint response, ref bool raise)
        {
            response = OK;
            if (Unplugged)
            {
                response = GeneralError;
                return null;
            }
            // Opening a session while one is already open succeeds here, resets the SDIO and
            // content-transfer state, and ignores the session id parameter; PTP answers a second
            // OpenSession with Session Already Open (0x201E) instead.
            if (code == 0x1002 || code == 0x9210)
            {
                _session = true;
                _contentTransfer = code == 0x9210;
                _sdioConnected = false;
                Change(0xD221, _contentTransfer ? 0 : 1);
                return null;
            }
            if (!_session)
            {
                response = SessionNotOpen;
                return null;
            }
            switch (code)
            {
                case 0x1003:
                    _session = _sdioConnected = false;
                    return null;
                case 0x9201:
                    if (p.Length > 0 && p[0] == 3)
                    {
                        _sdioConnected = true;
                        raise = _dirty && _readOnce;
                    }
                    return null;
                case 0x9202:
                    return BitConverter.GetBytes((ushort)(p.Length > 0 ? p[0] : 0));
            }
            if (!_sdioConnected && (code == 0x9209 || code == 0x9205 || code == 0x9207 || code == 0x9212))
            {
                response = OperationNotSupported;
                return null;
            }
            switch (code)
            {
                case 0x9209:
                    _readOnce = true;
                    _dirty = false;
                    return PropertyBlock();
                case 0x9205:
                    return SetFromHost((ushort)p[0], dataIn, out response, ref raise);
                case 0x9207:
                    raise = Button((ushort)p[0], BitConverter.ToUInt16(dataIn, 0));
                    return null;
                case 0x9212:
                    _contentTransfer = true;
                    raise = Change(0xD221, 0);
                    return null;
                case 0x1007:
                    // Only the format code in the second parameter filters the handles. The
                    // storage id in the first parameter and the association in the third are
                    // ignored, whereas PTP GetObjectHandles restricts the list by both.
                    return Handles(p.Length > 1 ? p[1] : 0);
                case 0x1008:
                    var info = Find(p[0]);
                    if (info == null)
                        response = InvalidObjectHandle;
                    return info == null ? null : ObjectInfo(info);
                case 0x1009:
                    return GetObject(p[0], out response, ref raise);
                default:
                    response = OperationNotSupported;
                    return null;
            }
        }

        private byte[] SetFromHost(ushort code, byte[] data, out uint response, ref bool raise)
        {
            response = InvalidDevicePropValue;
            if (!_properties.TryGetValue(code, out var property) || data == null || data.Length != Width(property.Type))
                return null;
            long value = Read(data, 0, property.Type);
            if (property.Form == 2 && !property.Values.Contains(value))
                return null;
            response = OK;
            raise = Change(code, value);
            return null;
        }

        /// <summary>
        /// AF half-press finds focus a moment later; the shutter buffers a new picture and moves
        /// the object-in-memory counter to 0x8001; the movie button starts and stops recording.
        /// </summary>
        private bool Button(ushort code, ushort state)
        {
            bool down = state == 2;
            switch (code)
            {
                case 0xD2C1:
                    if (down)
                    {
                        Task.Delay(50).ContinueWith(_ => SetValue(0xD213, 2));
                        return false;
                    }
                    return Change(0xD213, 1);
                case 0xD2C2:
                    if (!down || _contentTransfer)
                        return false;
                    _pictureCount++;
                    LastPicture = SimulatedScene.Jpeg(_pictureCount, 1200, 800);
                    _buffered = new StoredObject { Format = FormatJpeg, Name = $"DSC{_pictureCount:00000}.JPG", Data = LastPicture };
                    _storage[(uint)(0x10000 + _storage.Count + 1)] = new StoredObject { Format = FormatJpeg, Name = _buffered.Name, Data = LastPicture };
                    Change(0xD249, _properties[0xD249].Value - 1);
                    return Change(0xD215, 0x8001);
                case 0xD2C8:
                    if (down)
                        return Change(0xD21D, 1);
                    if (_properties[0xD21D].Value == 0)
                        return false;
                    Task.Delay(300).ContinueWith(_ => StopRecording());
                    return false;
            }
            return false;
        }

        private void StopRecording()
        {
            bool raise;
            lock (_lock)
            {
                byte[] movie = Encoding.ASCII.GetBytes("....ftypmp42 simulated movie " + DateTime.Now.Ticks);
                _storage[(uint)(0x10000 + _storage.Count + 1)] = new StoredObject { Format = FormatMp4, Name = $"C{_storage.Count + 1:0000}.MP4", Data = movie };
                raise = Change(0xD21D, 0);
            }
            if (raise) Raise(PropertyChangedEvent);
        }

        private StoredObject Find(uint handle)
        {
            if (handle == CapturedImageHandle)
                return _buffered;
            if (handle == LiveViewHandle)
                return _contentTransfer ? null : new StoredObject { Format = FormatJpeg, Name = "LiveView.JPG" };
            return _storage.TryGetValue(handle, out var stored) ? stored : null;
        }

        private byte[] GetObject(uint handle, out uint response, ref bool raise)
        {
            response = OK;
            if (handle == LiveViewHandle && !_contentTransfer && _properties[0xD221].Value == 1)
            {
                // live view dataset: offset of the image, its size, padding, then the JPEG
                byte[] jpeg = SimulatedScene.Jpeg(_frame++, 640, 424);
                const int offset = 16;
                var data = new byte[offset + jpeg.Length];
                BitConverter.GetBytes(offset).CopyTo(data, 0);
                BitConverter.GetBytes(jpeg.Length).CopyTo(data, 4);
                jpeg.CopyTo(data, offset);
                return data;
            }
            var stored = handle == LiveViewHandle ? null : Find(handle);
            if (stored == null)
            {
                response = InvalidObjectHandle;
                return null;
            }
            if (handle == CapturedImageHandle)
            {
                _buffered = null;
                raise = Change(0xD215, 0);
            }
            return stored.Data;
        }

        private byte[] Handles(uint format)
        {
            var handles = _storage.Where(s => format == 0 || s.Value.Format == format).Select(s => s.Key).ToList();
            var data = new byte[4 + 4 * handles.Count];
            BitConverter.GetBytes(handles.Count).CopyTo(data, 0);
            for (int i = 0; i < handles.Count; i++)
                BitConverter.GetBytes(handles[i]).CopyTo(data, 4 + 4 * i);
            return data;
        }

        /// <summary>PTP ObjectInfo dataset: fixed fields up to offset 52, then the file name.</summary>
        private static byte[] ObjectInfo(StoredObject stored)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(0x00010001u);
            writer.Write(stored.Format);
            writer.Write((ushort)0);
            writer.Write((uint)(stored.Data?.Length ?? 0));
            writer.Write(new byte[52 - 12]);
            WriteString(writer, stored.Name);
            WriteString(writer, DateTime.Now.ToString("yyyyMMdd'T'HHmmss"));
            WriteString(writer, "");
            WriteString(writer, "");
            return stream.ToArray();
        }

        private static void WriteString(BinaryWriter writer, string text)
        {
            if (text.Length == 0)
            {
                writer.Write((byte)0);
                return;
            }
            writer.Write((byte)(text.Length + 1));
            writer.Write(Encoding.Unicode.GetBytes(text + "\0"));
        }

        /// <summary>
        /// 0x9209 block: 64-bit count, then per property code, type, get/set, visibility,
        /// default and current value, form flag and form data (range or counted enumeration).
        /// </summary>
        private byte[] PropertyBlock()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((long)_properties.Count);
            foreach (var entry in _properties)
            {
                var property = entry.Value;
                writer.Write(entry.Key);
                writer.Write(property.Type);
                writer.Write((byte)1);
                writer.Write((byte)1);
                Write(writer, property.Type, property.Value);
                Write(writer, property.Type, property.Value);
                writer.Write(property.Form);
                if (property.Form == 2)
                    writer.Write((ushort)property.Values.Length);
                foreach (var value in property.Values)
                    Write(writer, property.Type, value);
            }
            return stream.ToArray();
        }

        private static int Width(ushort type)
        {
            return type <= 2 ? 1 : type <= 4 ? 2 : type <= 6 ? 4 : 8;
        }

        private static void Write(BinaryWriter writer, ushort type, long value)
        {
            writer.Write(BitConverter.GetBytes(value), 0, Width(type));
        }

        private static long Read(byte[] data, int offset, ushort type)
        {
            var buffer = new byte[8];
            Array.Copy(data, offset, buffer, 0, Width(type));
            long value = BitConverter.ToInt64(buffer, 0);
            return type == Int8 ? (sbyte)value : value;
        }
    }
}
