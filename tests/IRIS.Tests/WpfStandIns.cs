// Stands in for the WPF types MainWindowViewModel touches, which do not exist on net10.0 here.
namespace System.Windows
{
    using System.Collections.Generic;

    public static class DataFormats
    {
        public const string FileDrop = "FileDrop";
    }

    /// <summary>A drop of files, read back as WPF's DataFormats.FileDrop.</summary>
    public class DragEventArgs(string[] files)
    {
        public DragEventArgs Data => this;

        public object GetData(string format) => format == DataFormats.FileDrop ? files : null;
    }

    public class Window
    {
        public string Name { get; set; } = "";

        public object DataContext { get; set; }

        public bool Topmost { get; set; }

        public void Show() => Application.Current.Windows.Add(this);
    }

    public class Application
    {
        public static Application Current { get; } = new();

        public List<Window> Windows { get; } = new();
    }
}

namespace IRIS.Views
{
    public class ScanReport : System.Windows.Window
    {
        public ScanReport() => Name = nameof(ScanReport);
    }
}
