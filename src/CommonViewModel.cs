using System;
using System.ComponentModel;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Base of the plug-in's view models: property change notification and disposal
    /// </summary>
    public abstract class CommonViewModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the named property
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void Dispose()
        {
        }
    }
}
