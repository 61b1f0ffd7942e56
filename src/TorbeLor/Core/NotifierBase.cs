using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorbeLor.Core
{
    /// <summary>
    /// Base of the view models: SetNotify stores a value and raises PropertyChanged when it changed.
    /// </summary>
    public abstract class NotifierBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetNotify<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            NotifyPropertyChanged(propertyName);
            return true;
        }

        public void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
