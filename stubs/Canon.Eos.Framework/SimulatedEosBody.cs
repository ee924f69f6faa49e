// Stand-in: one simulated Canon EOS body behind the EOS framework stand-in: its properties and
// the values it allows, live view, and stand-in calls for what happens on the body itself (dials,
// a refused capture, a refused live view, busy property writes, its own live-view stop, the
// cable pulled).
using System.Collections.Generic;
using Canon.Eos.Framework.Internal;

namespace Canon.Eos.Framework
{
    public class SimulatedEosBody
    {
        public const uint AeMode = 0x400, Iso = 0x402, Av = 0x405, Tv = 0x406, WhiteBalance = 0x106,
            ColorTemperature = 0x107, LiveViewWhiteBalance = 0x502, LiveViewColorTemperature = 0x503,
            MovieParam = 0x01000423;

        private int _frame, _picture;

        internal EosCamera Camera { get; set; }
        public string ProductName { get; set; } = "Canon EOS 90D";
        public EosImageQuality ImageQuality { get; set; } = new EosImageQuality { PrimaryImageFormat = EosImageFormat.Jpeg };
        public Dictionary<uint, long> Properties { get; } = new Dictionary<uint, long>
        {
            { AeMode, 0x03 },                   // M
            { Iso, 0x58 },                      // 400
            { Av, 0x30 },                       // 5.6
            { Tv, 0x68 },                       // 1/60
            { WhiteBalance, 0 },                // auto
            { ColorTemperature, 5200 },
            { LiveViewWhiteBalance, 0 },
            { LiveViewColorTemperature, 5200 },
            { MovieParam, 0x00000500 }          // 29.97 fps
        };
        /// <summary>The values the body allows for a property; none listed means any.</summary>
        public Dictionary<uint, int[]> Allowed { get; } = new Dictionary<uint, int[]>
        {
            { AeMode, new[] { 0x00, 0x01, 0x02, 0x03, 0x09 } },
            { Iso, new[] { 0x00, 0x48, 0x50, 0x58, 0x60, 0x68 } },
            { Av, new[] { 0x20, 0x28, 0x30, 0x38, 0x40 } },
            { Tv, new[] { 0x38, 0x48, 0x60, 0x68, 0x70, 0x78, 0x80 } },
            { WhiteBalance, new[] { 0, 1, 2, 3, 4, 5, 6, 8, 9 } },
            { ColorTemperature, new int[0] },
            { LiveViewWhiteBalance, new[] { 0, 1, 2, 3, 4, 5, 6, 8, 9 } },
            { LiveViewColorTemperature, new int[0] }
        };
        public bool LiveViewOn { get; internal set; }
        /// <summary>EDSDK error the body answers a capture with; 0 takes the picture.</summary>
        public long CaptureError { get; set; }
        /// <summary>EDSDK error the body answers a live-view start with; 0 starts it.</summary>
        public long LiveViewError { get; set; }
        /// <summary>How many property writes the body answers busy before it takes one.</summary>
        public int BusyWrites { get; set; }
        public bool Unplugged { get; private set; }

        /// <summary>Changes a value as the body's dials would, and reports it.</summary>
        public void SetValue(uint propertyId, long value)
        {
            Properties[propertyId] = value;
            Camera?.RaisePropertyChanged(propertyId);
        }

        /// <summary>The body ends live view by itself, as on a timeout.</summary>
        public void StopLiveViewOnBody()
        {
            LiveViewOn = false;
            Camera?.RaiseLiveViewStopped();
        }

        public void Unplug()
        {
            Unplugged = true;
            LiveViewOn = false;
            Camera?.RaiseShutdown();
        }

        internal int NextFrame()
        {
            return _frame++;
        }

        internal int NextPicture()
        {
            return ++_picture;
        }
    }
}
