using System;
using System.Collections.Generic;
using NikonControl.Devices.Classes;

namespace NikonControl.Devices.Sony
{
    /// <summary>
    /// One entry of the body's all-properties block: code, PTP data type, current value (a long,
    /// or a string for type 0xFFFF) and the values the body allows. A PropertyValue attached to it
    /// shows those values with their labels.
    /// </summary>
    public class SonyMtpProperty
    {
        public const ushort StringType = 0xFFFF;

        private Func<long, string> _label;

        public uint PropertyCode { get; set; }
        public ushort DataTypeCode { get; set; }
        public object Value { get; set; }
        public List<long> CameraPossibleValues { get; set; } = new List<long>();
        public PropertyValue<long> AttachedCameraProperty { get; private set; }

        /// <summary>
        /// Fills property with the allowed values, labelled, and selects the current one without
        /// raising ValueChanged.
        /// </summary>
        public void Attach(PropertyValue<long> property, Func<long, string> label)
        {
            property.Code = (ushort)PropertyCode;
            AttachedCameraProperty = property;
            _label = label;
            RefreshAttachedProperty();
        }

        public void RefreshAttachedProperty()
        {
            AttachedCameraProperty.Clear();
            foreach (long value in CameraPossibleValues)
            {
                AttachedCameraProperty.AddValues(_label(value), value);
            }
            AttachedCameraProperty.ReloadValues();
            AttachedCameraProperty.SetValue(Convert.ToInt64(Value), false);
        }

        /// <summary>The value as little-endian bytes of this property's data type width.</summary>
        public byte[] GetBytesFromValue(long value)
        {
            byte[] bytes = new byte[SonyPropertyParser.DataTypeSize(DataTypeCode)];
            Array.Copy(BitConverter.GetBytes(value), bytes, bytes.Length);
            return bytes;
        }
    }
}
