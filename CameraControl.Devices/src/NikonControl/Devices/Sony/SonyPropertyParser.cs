using System;
using System.Collections.Generic;
using System.Text;

namespace NikonControl.Devices.Sony
{
    /// <summary>
    /// Reads the 0x9209 all-properties block into SonyMtpProperty objects.
    /// </summary>
    public class SonyPropertyParser
    {
        private const ushort PTP_TYPE_INT8 = 0x0001;
        private const ushort PTP_TYPE_UINT8 = 0x0002;
        private const ushort PTP_TYPE_INT16 = 0x0003;
        private const ushort PTP_TYPE_UINT16 = 0x0004;
        private const ushort PTP_TYPE_INT32 = 0x0005;
        private const ushort PTP_TYPE_UINT32 = 0x0006;
        private const ushort PTP_TYPE_INT64 = 0x0007;
        private const ushort PTP_TYPE_UINT64 = 0x0008;

        /// <summary>
        /// The block opens with a 64-bit entry count; each entry is code(2), type(2), get/set and
        /// visibility bytes, then default and current values, a form flag and the form data: 1 a
        /// range (min, max, step), 2 an enumeration prefixed by a 16-bit count. String values
        /// (type 0xFFFF) are PTP strings. An unknown type or a truncated entry stops the parse;
        /// the entries before it are returned.
        /// </summary>
        public List<SonyMtpProperty> ParsePropertyData(byte[] data)
        {
            var properties = new List<SonyMtpProperty>();
            if (data == null || data.Length < 8)
                return properties;
            long count = BitConverter.ToInt64(data, 0);
            int position = 8;
            try
            {
                for (long i = 0; i < count; i++)
                {
                    if (position + 6 > data.Length)
                        break;
                    var property = new SonyMtpProperty
                    {
                        PropertyCode = BitConverter.ToUInt16(data, position),
                        DataTypeCode = BitConverter.ToUInt16(data, position + 2)
                    };
                    position += 6;
                    if (DataTypeSize(property.DataTypeCode) <= 0 && property.DataTypeCode != SonyMtpProperty.StringType)
                        break;
                    ReadValue(data, ref position, property.DataTypeCode); // factory default value
                    property.Value = ReadValue(data, ref position, property.DataTypeCode);
                    byte formFlag = data[position];
                    position++;
                    if (formFlag == 1)
                    {
                        long min = Convert.ToInt64(ReadValue(data, ref position, property.DataTypeCode));
                        long max = Convert.ToInt64(ReadValue(data, ref position, property.DataTypeCode));
                        long step = Convert.ToInt64(ReadValue(data, ref position, property.DataTypeCode));
                        for (long value = min; value <= max; value += step > 0 ? step : Math.Max(1, max - min))
                            property.CameraPossibleValues.Add(value);
                    }
                    else if (formFlag == 2)
                    {
                        int valueCount = BitConverter.ToUInt16(data, position);
                        position += 2;
                        for (int j = 0; j < valueCount; j++)
                        {
                            object value = ReadValue(data, ref position, property.DataTypeCode);
                            if (!(value is string))
                                property.CameraPossibleValues.Add((long)value);
                        }
                    }
                    properties.Add(property);
                }
            }
            catch (ArgumentException)
            {
                // a value ran past the end of the block: keep the entries read before it
            }
            catch (IndexOutOfRangeException)
            {
            }
            return properties;
        }

        public static int DataTypeSize(ushort dataType)
        {
            switch (dataType)
            {
                case PTP_TYPE_INT8:
                case PTP_TYPE_UINT8:
                    return 1;
                case PTP_TYPE_INT16:
                case PTP_TYPE_UINT16:
                    return 2;
                case PTP_TYPE_INT32:
                case PTP_TYPE_UINT32:
                    return 4;
                case PTP_TYPE_INT64:
                case PTP_TYPE_UINT64:
                    return 8;
                default:
                    return -1;
            }
        }

        /// <summary>Reads one value at position and moves past it; throws when the block ends first.</summary>
        private static object ReadValue(byte[] data, ref int position, ushort dataType)
        {
            if (dataType == SonyMtpProperty.StringType)
            {
                // length byte in UTF-16 characters, terminator included
                int length = data[position];
                if (position + 1 + length * 2 > data.Length)
                    throw new ArgumentException("string past the end of the block");
                string text = length <= 1 ? "" : Encoding.Unicode.GetString(data, position + 1, (length - 1) * 2);
                position += 1 + length * 2;
                return text;
            }
            int size = DataTypeSize(dataType);
            if (position + size > data.Length)
                throw new ArgumentException("value past the end of the block");
            long value;
            switch (dataType)
            {
                case PTP_TYPE_INT8:
                    value = unchecked((sbyte)data[position]);
                    break;
                case PTP_TYPE_UINT8:
                    value = data[position];
                    break;
                case PTP_TYPE_INT16:
                    value = BitConverter.ToInt16(data, position);
                    break;
                case PTP_TYPE_UINT16:
                    value = BitConverter.ToUInt16(data, position);
                    break;
                case PTP_TYPE_INT32:
                    value = BitConverter.ToInt32(data, position);
                    break;
                case PTP_TYPE_UINT32:
                    value = BitConverter.ToUInt32(data, position);
                    break;
                default:
                    value = BitConverter.ToInt64(data, position);
                    break;
            }
            position += size;
            return value;
        }
    }
}
