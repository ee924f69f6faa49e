// Stand-in: one simulated GoPro. It serves the camera's HTTP API on 127.0.0.1 and a free port
// (state, settings, presets, wired USB control, shutter, media list, files under /videos/DCIM/),
// and takes the same commands over the simulated Bluetooth LE link. A photo shutter adds a JPEG
// and keeps the camera busy for a moment; a video shutter records until stopped, then adds an MP4.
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
        public string SerialNumber { get; set; } = "C3501324500456";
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
                    Add("GX01{0:0000}.MP4", Encoding.ASCII.GetBytes("....ftypmp42 simulated GoPro movie " + DateTime.Now.Ticks));
                    _busyUntil = DateTime.Now.AddMilliseconds(300);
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
            _listener.Close();
        }
    }
}
