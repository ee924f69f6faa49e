/*
 * Builds Sony property-descriptor byte streams by hand and checks that SonyPropertyParser decodes
 * them. It then checks how a parsed SonyMtpProperty labels and encodes values. Entry writes the
 * common head of each descriptor and PtpString writes a PTP string, so each case only adds its
 * type-specific payload.
 */
using System.IO;
using System.Linq;
using System.Text;
using NikonControl.Devices.Classes;
using NikonControl.Devices.Sony;
using Xunit;

namespace CameraControl.Tests
{
    public class SonyPropertyParserTests
    {
        /// <summary>
        /// Head of one descriptor: the property code, the PTP data type code, then two one-byte
        /// flags, both set to 1.
        /// </summary>
        private static void Entry(BinaryWriter w, ushort code, ushort type)
        {
            w.Write(code);
            w.Write(type);
            w.Write((byte)1);
            w.Write((byte)1);
        }

        private static void PtpString(BinaryWriter w, string text)
        {
            // A PTP string is a count of UTF-16 characters including the terminator, then
            // little-endian UTF-16; "old" gives a count of 4 and 8 bytes.
            w.Write((byte)(text.Length + 1));
            w.Write(Encoding.Unicode.GetBytes(text + "\0"));
        }

        [Fact]
        public void ParsesEnumerationRangeAndStringEntriesAndStopsAtATruncatedOne()
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // An eight-byte entry count of four, though only three entries are complete.
            w.Write(4L);
            Entry(w, 0x5005, 4);                     // enumeration of UINT16
            // Default 2, current 0x8012, form byte 2 for an enumeration, then a count of 2 and the
            // two allowed values.
            w.Write((ushort)2); w.Write((ushort)0x8012); w.Write((byte)2);
            w.Write((ushort)2); w.Write((ushort)2); w.Write((ushort)0x8012);
            Entry(w, 0xD20F, 6);                     // range of UINT32
            // Minimum 5000, maximum 5600 and step 300 expand to 5000, 5300, 5600.
            w.Write(5000u); w.Write(5600u); w.Write((byte)1);
            w.Write(5000u); w.Write(5600u); w.Write(300u);
            Entry(w, 0xD2FF, 0xFFFF);                // string
            // Default old, current Lens 24-70, then form byte 0 for no choice list; Value takes
            // the current string.
            PtpString(w, "old"); PtpString(w, "Lens 24-70"); w.Write((byte)0);
            Entry(w, 0xD218, 1);                     // INT8 cut short: only its default value
            w.Write((sbyte)-1);

            var properties = new SonyPropertyParser().ParsePropertyData(stream.ToArray());

            // The cut-short INT8 entry is dropped rather than failing the whole parse.
            Assert.Equal(3, properties.Count);
            Assert.Equal(0x8012L, properties[0].Value);
            Assert.Equal(new long[] { 2, 0x8012 }, properties[0].CameraPossibleValues.ToArray());
            Assert.Equal(new long[] { 5000, 5300, 5600 }, properties[1].CameraPossibleValues.ToArray());
            Assert.Equal("Lens 24-70", properties[2].Value);
            Assert.Equal(0xFFFF, properties[2].DataTypeCode);
        }

        [Fact]
        public void AttachedPropertyIsLabelledWithoutNotifyingAndWritesItsOwnWidth()
        {
            var sony = new SonyMtpProperty { PropertyCode = 0xD20D, DataTypeCode = 6, Value = 0x000A0001L };
            sony.CameraPossibleValues.AddRange(new long[] { 0x000A0001, 0x00010FA0, 0 });
            var shutter = new PropertyValue<long>();
            bool notified = false;
            shutter.ValueChanged += (sender, key, value) => notified = true;

            // Attach copies code, labels and current value into the PropertyValue without raising
            // ValueChanged.
            sony.Attach(shutter, SonyPropertyValues.ShutterSpeed);

            Assert.False(notified);
            Assert.Equal(0xD20D, shutter.Code);
            // The labels match reading the upper 16 bits over the lower: 0x000A/0x0001 gives 10
            // seconds, 0x0001/0x0FA0 gives 1/4000, and 0 is Bulb.
            Assert.Equal(new[] { "10\"", "1/4000", "Bulb" }, shutter.Values);
            Assert.Equal("10\"", shutter.Value);
            // Bytes follow the data type, little-endian: UINT32 0x00010FA0 takes four bytes,
            // UINT16 560 (0x0230) takes two.
            Assert.Equal(new byte[] { 0xA0, 0x0F, 0x01, 0x00 }, sony.GetBytesFromValue(0x00010FA0));
            Assert.Equal(new byte[] { 0x30, 0x02 }, new SonyMtpProperty { DataTypeCode = 4 }.GetBytesFromValue(560));
            Assert.Equal("AUTO", SonyPropertyValues.Iso(0xFFFFFF));
            Assert.Equal("f/11", SonyPropertyValues.FNumber(1100));
            Assert.Contains("Movie", SonyPropertyValues.ExposureProgramMode(0x8053));
        }
    }
}
