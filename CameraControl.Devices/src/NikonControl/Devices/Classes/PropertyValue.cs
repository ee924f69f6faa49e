using System.Collections.Generic;
using Helpers.Classes;

namespace NikonControl.Devices.Classes
{
    /// <summary>
    /// One camera setting: the labelled values the camera allows and the one selected. Value is
    /// the label, NumericValue the camera's code; choosing a value with notify raises ValueChanged,
    /// which the driver answers by writing the code to the camera.
    /// </summary>
    public class PropertyValue<T> : BaseFieldClass
    {
        private readonly List<KeyValuePair<string, T>> _values = new List<KeyValuePair<string, T>>();

        public event ValueChangedEventHandler<T> ValueChanged;

        public string Name { get; set; }
        public ushort Code { get; set; }
        public bool IsEnabled { get; set; } = true;
        public string Value { get; private set; }
        public T NumericValue { get; private set; }

        public List<string> Values
        {
            get { return _values.ConvertAll(v => v.Key); }
        }

        public void AddValues(string key, T value)
        {
            _values.Add(new KeyValuePair<string, T>(key, value));
        }

        public void Clear()
        {
            _values.Clear();
        }

        public void ReloadValues()
        {
            NotifyPropertyChanged("Values");
        }

        /// <summary>
        /// Selects the value by its code; a code without a label shows as the number itself.
        /// </summary>
        public void SetValue(T value, bool notify = true)
        {
            NumericValue = value;
            int index = _values.FindIndex(v => EqualityComparer<T>.Default.Equals(v.Value, value));
            Value = index < 0 ? value.ToString() : _values[index].Key;
            NotifyPropertyChanged("Value");
            if (notify)
            {
                ValueChanged?.Invoke(this, Value, value);
            }
        }
    }
}
