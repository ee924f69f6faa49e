using System.ComponentModel;

namespace Helpers.Classes
{
    /// <summary>
    /// Base for classes whose properties are bound to a view: raises PropertyChanged by name.
    /// </summary>
    public class BaseFieldClass : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
