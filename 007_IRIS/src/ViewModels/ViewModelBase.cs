/*
 * Gives view models property-change notification and an overridable Dispose that does nothing
 * here.
 */
namespace IRIS.ViewModels
{
    using System;

    public class ViewModelBase : System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        #region Public Events

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        #endregion Public Events

        #region Methods

        /// <summary>
        /// A null name, the default, tells listeners that all properties changed. With no
        /// subscribers nothing is raised.
        /// </summary>
        protected void OnPropertyChanged(string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #endregion Methods

        #region Destructors
        public virtual void Dispose() { }

        #endregion Destructors
    }
}
