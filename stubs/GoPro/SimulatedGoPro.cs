// Stand-in: one simulated GoPro. It serves the camera's HTTP API on 127.0.0.1 and a free port
// (state, settings, presets, wired USB control, shutter, media list, files under /videos/DCIM/),
// and takes the same commands over the simulated Bluetooth LE link. A photo shutter adds a JPEG
// and keeps the camera busy for a moment; a video shutter records until stopped, then stays busy
// for a second while it writes the MP4, which is listed once written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public class SimulatedGoPro : IDisposable
    {
        public const int PhotoPresetGroup = 1001, VideoPresetGroup = 1000;

        private readonly object _lock = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<(string Folder, string Name, byte[] Data)> _media = new List<(string, string, byte[])>();
        private DateTime _busyUntil;
        private bool _recording;

        public int Port { get; }
        /// <summary>host:port of the HTTP API.</summary>
        public string Address => "127.0.0.1:" + Port;
        public string ModelName { get; set; }
        public string FirmwareVersion { get; set; }
        private static int _made;

        public string SerialNumber { get; } = "C35013245" + Interlocked.Increment(ref _made).ToString("00000");
        public string AccessPointName { get; set; } = "GP24500456";
        public string Name { get; set; } = "HERO11 Black";
        public int Battery { get; set; } = 87;
        /// <summary>Stand-in call: the camera reports busy whatever it does.</summary>
        public bool StayBusy { get; set; }
        public int PresetGroup { get; private set; } = VideoPresetGroup;
        public Dictionary<int, int> Settings { get; } = new Dictionary<int, int>
        {
            { 2, 1 }, { 3, 5 }, { 59, 4 }, { 125, 1 }, { 134, 3 }, { 175, 0 }, { 234, 0 }
        };
        /// <summary>Every HTTP request and BLE command the camera took, in order.</summary>
        public List<string> Requests { get; } = new List<string>();
        public bool IsWiredUsbControlEnabled { get; private set; }
        public bool IsAccessPointEnabled { get; set; }
        public bool IsRecording => _recording;
        public bool IsBusy => StayBusy || _recording || DateTime.Now < _busyUntil;
        /// <summary>Stand-in call: the camera takes access-point control without answering it.</summary>
        public bool IgnoreAccessPointControl { get; set; }
        /// <summary>The id its Bluetooth LE device is found under.</summary>
        public string BluetoothId => "BluetoothLE#BluetoothLE00:00:00:00:00:00-" + SerialNumber;
        /// <summary>Set by the Bluetooth stand-in: called with the characteristic and a packet to notify.</summary>
        internal Action<Guid, byte[]> Notify { get; set; }
        /// <summary>Set by the Bluetooth stand-in: drops the Bluetooth LE link.</summary>
        internal Action LinkLost { get; set; }

        private static readonly Dictionary<string, SimulatedGoPro> Advertised = new Dictionary<string, SimulatedGoPro>();

        /// <summary>The camera advertising the Bluetooth id, or null.</summary>
        public static SimulatedGoPro Find(string bluetoothId)
        {
            lock (Advertised)
                return Advertised.TryGetValue(bluetoothId, out var gopro) ? gopro : null;
        }

        public static Guid Characteristic(int shortId)
        {
            return new Guid($"b5f9{shortId:x4}-aa8d-11e3-9046-0002a5d5c51b");
        }

        /// <summary>Stand-in call: the Bluetooth LE link is lost.</summary>
        public void DropBluetoothLink()
        {
            LinkLost?.Invoke();
        }

        /// <summary>
        /// One Open GoPro message written over Bluetooth LE, [length, id, (length, value)...]:
        /// commands on 0072, settings on 0074, queries on 0076. The answer, [length, id, status,
        /// ...], goes back on the characteristic after it, split into packets of 20 bytes.
        /// </summary>
        internal void Write(Guid characteristic, byte[] message)
        {
            byte id = message[1];
            var parameters = new List<byte[]>();
            for (int i = 2; i < message.Length; i += 1 + message[i])
                parameters.Add(message.Skip(i + 1).Take(message[i]).ToArray());
            if (characteristic == Characteristic(0x72))
            {
                Record($"BLE command 0x{id:X2} " + string.Join(" ", parameters.Select(p => BitConverter.ToString(p))));
                byte[] answer = { id, 0 };
                switch (id)
                {
                    case 0x01:
                        Shutter(parameters[0][0] == 1);
                        break;
                    case 0x17:
                        IsAccessPointEnabled = parameters[0][0] == 1;
                        if (IgnoreAccessPointControl)
                            return;
                        break;
                    case 0x3C:
                        answer = HardwareInfo();
                        break;
                    case 0x3E:
                        LoadPresetGroup(parameters[0][0] << 8 | parameters[0][1]);
                        break;
                }
                Send(Characteristic(0x73), answer);
            }
            else if (characteristic == Characteristic(0x74))
            {
                Record($"BLE setting {id}={parameters[0][0]}");
                SetSetting(id, parameters[0][0]);
                Send(Characteristic(0x75), new byte[] { id, 0 });
            }
            else if (characteristic == Characteristic(0x76))
            {
                var settings = message.Skip(2).ToArray();
                Record($"BLE query 0x{id:X2} " + string.Join(" ", settings));
                var answer = new List<byte> { id, 0 };
                lock (_lock)
                    foreach (byte setting in settings.Where(setting => Settings.ContainsKey(setting)))
                        answer.AddRange(new[] { setting, (byte)1, (byte)Settings[setting] });
                Send(Characteristic(0x77), answer.ToArray());
            }
        }

        /// <summary>Model number, model name, board type, firmware, serial number, AP name, AP MAC, each length-prefixed.</summary>
        private byte[] HardwareInfo()
        {
            var answer = new List<byte> { 0x3C, 0, 4, 0, 0, 0, (byte)int.Parse(new string(ModelName.Where(char.IsDigit).ToArray())) };
            foreach (string field in new[] { ModelName, "0x05", FirmwareVersion, SerialNumber, AccessPointName, "2674f7f65f78" })
            {
                answer.Add((byte)field.Length);
                answer.AddRange(Encoding.ASCII.GetBytes(field));
            }
            return answer.ToArray();
        }

        /// <summary>
        /// The first packet has a 5-bit length header below 32 bytes, else a 13-bit one;
        /// continuation packets start with 0x80 and a 4-bit counter.
        /// </summary>
        private void Send(Guid characteristic, byte[] message)
        {
            var first = message.Length < 32
                ? new List<byte> { (byte)message.Length }
                : new List<byte> { (byte)(0x20 | message.Length >> 8), (byte)message.Length };
            int taken = Math.Min(20 - first.Count, message.Length);
            first.AddRange(message.Take(taken));
            Notify?.Invoke(characteristic, first.ToArray());
            for (int counter = 0; taken < message.Length; counter++)
            {
                var packet = new List<byte> { (byte)(0x80 | counter & 0x0F) };
                packet.AddRange(message.Skip(taken).Take(19));
                taken += 19;
                Notify?.Invoke(characteristic, packet.ToArray());
            }
        }

        public SimulatedGoPro(string modelName = "HERO11 Black", string firmwareVersion = "H22.01.02.10.00")
        {
            ModelName = modelName;
            FirmwareVersion = firmwareVersion;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            Task.Run(Serve);
            lock (Advertised)
                Advertised[BluetoothId] = this;
        }

        public void Record(string what)
        {
            lock (_lock) Requests.Add(what);
        }

        public void SetSetting(int setting, int option)
        {
            lock (_lock) Settings[setting] = option;
        }

        public void LoadPresetGroup(int id)
        {
            lock (_lock) PresetGroup = id;
        }

        /// <summary>Shutter on takes a photo or starts recording by the preset group; off ends a recording.</summary>
        public void Shutter(bool on)
        {
            lock (_lock)
            {
                if (on && PresetGroup == PhotoPresetGroup)
                {
                    Add("GOPR{0:0000}.JPG", SimulatedScene.Jpeg(_media.Count, 1200, 900));
                    _busyUntil = DateTime.Now.AddMilliseconds(300);
                }
                else if (on)
                {
                    _recording = true;
                }
                else if (_recording)
                {
                    _recording = false;
                    _busyUntil = DateTime.MaxValue;
                    // writing the movie takes a second; it is listed once written
                    Task.Delay(1000).ContinueWith(_ =>
                    {
                        lock (_lock)
                        {
                            Add("GX01{0:0000}.MP4", Encoding.ASCII.GetBytes("....ftypmp42 simulated GoPro movie " + DateTime.Now.Ticks));
                            _busyUntil = DateTime.Now;
                        }
                    });
                }
            }
        }

        private void Add(string pattern, byte[] data)
        {
            _media.Add(("100GOPRO", string.Format(pattern, _media.Count + 1), data));
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            var query = context.Request.QueryString;
            Record(context.Request.Url.PathAndQuery);
            byte[] body = null;
            switch (path)
            {
                case "/gopro/camera/state":
                case "/gp/gpControl/status":
                    body = Json(State());
                    break;
                case "/gopro/camera/setting":
                    SetSetting(int.Parse(query["setting"]), int.Parse(query["option"]));
                    break;
                case "/gopro/camera/presets/set_group":
                    LoadPresetGroup(int.Parse(query["id"]));
                    break;
                case "/gopro/camera/presets/load":
                    break;
                case "/gopro/camera/control/wired_usb":
                    IsWiredUsbControlEnabled = query["p"] == "1";
                    break;
                case "/gopro/camera/shutter/start":
                case "/gopro/camera/shutter/stop":
                    Shutter(path.EndsWith("start"));
                    break;
                case "/gopro/media/list":
                case "/gp/gpMediaList":
                    body = Json(MediaList());
                    break;
                case "/gp/gpControl/command/wireless/pair/complete":
                    break;
                default:
                    if (path.StartsWith("/videos/DCIM/"))
                    {
                        string[] parts = path.Substring("/videos/DCIM/".Length).Split('/');
                        lock (_lock)
                            body = _media.Where(m => parts.Length == 2 && m.Folder == parts[0] && m.Name == parts[1]).Select(m => m.Data).FirstOrDefault();
                        if (body == null)
                        {
                            context.Response.StatusCode = 404;
                            return;
                        }
                        context.Response.ContentType = "application/octet-stream";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        return;
                    }
                    context.Response.StatusCode = 404;
                    return;
            }
            body = body ?? Json("{}");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        private string State()
        {
            lock (_lock)
            {
                string settings = string.Join(",", Settings.Select(s => $"\"{s.Key}\":{s.Value}"));
                return $"{{\"status\":{{\"8\":{(IsBusy ? 1 : 0)},\"10\":{(_recording ? 1 : 0)},\"70\":{Battery},\"30\":\"{Name}\"}},\"settings\":{{{settings}}}}}";
            }
        }

        private string MediaList()
        {
            lock (_lock)
            {
                var folders = _media.GroupBy(m => m.Folder).Select(g =>
                    $"{{\"d\":\"{g.Key}\",\"fs\":[{string.Join(",", g.Select(m => $"{{\"n\":\"{m.Name}\",\"s\":\"{m.Data.Length}\"}}"))}]}}");
                return $"{{\"id\":\"1\",\"media\":[{string.Join(",", folders)}]}}";
            }
        }

        private static byte[] Json(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        public void Dispose()
        {
            lock (Advertised)
                Advertised.Remove(BluetoothId);
            _listener.Close();
        }
    }
}
