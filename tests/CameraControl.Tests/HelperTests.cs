/*
 * Checks three helpers on their own. The first is StaticHelper's bit, serial and file-name
 * functions. The second is the AbgefangeneFehler store of caught exceptions together with its
 * log4net output. The third is USBDeviceInfo's recognition of wired GoPro models from firmware
 * strings. The tests use literal inputs and temporary files only.
 */
using System;
using System.IO;
using System.Linq;
using CameraControl.Devices;
using CameraControl.Devices.GoPro;
using log4net.Appender;
using log4net.Config;
using NikonControl.Devices;
using Xunit;

namespace CameraControl.Tests
{
    public class HelperTests
    {
        [Fact]
        public void StaticHelperReadsBitsSerialsAndFreeFileNames()
        {
            Assert.True(StaticHelper.GetBit(0b100, 2));
            Assert.False(StaticHelper.GetBit(0b100, 1));
            // Index 33 reads bit 1 of 0b10, so the bit index wraps at 32.
            Assert.True(StaticHelper.GetBit(0b10, 33));

            // The serial is the third '#'-separated field; null, no separator, or fewer than three
            // fields all give an empty string.
            Assert.Equal("c", StaticHelper.GetSerial("a#b#c#d"));
            Assert.Equal("", StaticHelper.GetSerial(null));
            Assert.Equal("", StaticHelper.GetSerial("abc"));
            Assert.Equal("", StaticHelper.GetSerial("a#b"));

            string prefix = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // With no file present the number is appended as given. A number below 10 gets two
            // digits, and existing names push the number up until a free one is found, so starting
            // at 7 skips 07 and 08 and yields 09.
            Assert.Equal(prefix + "123.jpg", StaticHelper.GetUniqueFilename(prefix, 123, ".jpg"));
            File.WriteAllText(prefix + "07.jpg", "");
            File.WriteAllText(prefix + "08.jpg", "");
            try
            {
                Assert.Equal(prefix + "09.jpg", StaticHelper.GetUniqueFilename(prefix, 7, ".jpg"));
            }
            finally
            {
                File.Delete(prefix + "07.jpg");
                File.Delete(prefix + "08.jpg");
            }
        }

        /// <summary>
        /// An exception whose Message getter throws, so reporting must cope without reading it; its
        /// report is then only the place text.
        /// </summary>
        private class FailingMessage : Exception
        {
            public override string Message => throw new InvalidOperationException();
        }

        [Fact]
        public void AbgefangeneFehlerHandsOutTheTenNewestOnceAndLogsEach()
        {
            var appender = new MemoryAppender();
            // Captures log events from the repository of the device assembly, where
            // AbgefangeneFehler logs.
            BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(BaseCameraDevice).Assembly), appender);
            // Drains reports left by other code so only this test's twelve come back. Draining
            // does not reset Anzahl, hence the baseline.
            AbgefangeneFehler.Abholen();
            int before = AbgefangeneFehler.Anzahl;

            for (int i = 0; i < 11; i++)
            {
                AbgefangeneFehler.Melden("ort" + i, new InvalidOperationException("fehler" + i));
            }
            AbgefangeneFehler.Melden("kaputt", new FailingMessage());

            Assert.Equal(before + 12, AbgefangeneFehler.Anzahl);
            string[] reports = AbgefangeneFehler.Abholen();
            // Only the ten newest of the twelve are kept: ort0 and ort1 drop out, ort2 comes first
            // and the failing report comes last. A second Abholen returns nothing, yet every
            // report, including the failing one, was logged.
            Assert.Equal(10, reports.Length);
            Assert.StartsWith("ort2: System.InvalidOperationException: fehler2", reports[0]);
            Assert.Equal("kaputt", reports[9]);
            Assert.Empty(AbgefangeneFehler.Abholen());
            Assert.Equal(before + 12, AbgefangeneFehler.Anzahl);
            Assert.Contains(appender.GetEvents(), e => (string)e.MessageObject == "kaputt" && e.ExceptionObject is FailingMessage);
            Assert.Equal(12, appender.GetEvents().Count(e => e.MessageObject is string s && (s.StartsWith("ort") || s == "kaputt")));
        }

        [Fact]
        public void UsbDeviceInfoAcceptsHero10To13Only()
        {
            string[] ids = { "H21", "H22", "H23", "H24" };
            for (int i = 0; i < ids.Length; i++)
            {
                // Firmware prefixes H21 to H24 map in order to HERO10 to HERO13.
                var info = new USBDeviceInfo { FirmwareVersion = ids[i] + ".01.02.10.00" };
                Assert.True(info.IsWiredGoProSupported());
                Assert.Equal((10 + i).ToString(), info.GoProModelNumber);
                Assert.Equal("HERO" + (10 + i) + " Black", info.GoProModelName);
            }

            // Any other prefix is unsupported and yields empty model strings.
            var other = new USBDeviceInfo { FirmwareVersion = "HD9.01.01.72.00" };
            Assert.False(other.IsWiredGoProSupported());
            Assert.Equal(string.Empty, other.GoProModelName);
            Assert.Equal(string.Empty, other.GoProModelNumber);
        }
    }
}
