/*
 * Base for view models: change notification plus an overridable, empty Dispose.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace Guardian.ViewModels
{
    public class ViewModelBase : ObservableObject, IDisposable
    {
        public virtual void Dispose() { }
    }
}
