/*
 * Exposes the running assembly's version for the About window, read once when the view model is
 * built.
 */
using IRIS.Helpers;
using System.Reflection;

namespace IRIS.ViewModels
{
    public class AboutViewModel : ObservableObjectHelpers
    {
        private string _version;
        public string Version
        {
            get => _version;
            // SetProperty lets this one assignment notify the view.
            private set => SetProperty(ref _version, value);
        }

        public AboutViewModel()
        {
            Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
