/*
 * Ensures a Send To shortcut exists, then enforces a single running copy. When another process
 * with the same name is found, this copy forwards its command-line paths to that process's main
 * window as one message and shuts down. Otherwise it builds the view model and main window itself,
 * passes any paths to DropFiles and shows the window. The constructor also fills a service
 * container that holds the same kinds of objects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using IRIS.Clients;
using IRIS.Helpers;
using IRIS.Services;
using IRIS.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Marshal = System.Runtime.InteropServices.Marshal;

namespace IRIS
{
    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private readonly IServiceProvider _serviceProvider;
        private AutoMapper.IMapper _mapper;

        public App()
        {
            // MainWindowViewModel and IIrisService are registered as single shared instances,
            // while IApiClient is created anew on each resolution. The MainWindow factory binds
            // its DataContext to that shared view model.
            var services = new ServiceCollection();
            services.AddSingleton<MainWindowViewModel>();
            services.AddTransient<IApiClient, ApiClient>();
            services.AddSingleton<IIrisService, IrisService>();
            services.AddSingleton(s => new MainWindow
                {DataContext = s.GetRequiredService<MainWindowViewModel>()});
            _serviceProvider = services.BuildServiceProvider();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // This runs on every launch, including a second copy that is about to shut down, and
            // returns early once the link exists.
            CreateShortcutForContextMenu();
            base.OnStartup(e);
            ProcessCheck(e.Args);
        }

        private static void CreateShortcutForContextMenu()
        {
            // Any failure is swallowed so startup still goes on without the shortcut, for example
            // when the COM object cannot be created or the folder cannot be written.
            try
            {
                // Windows lists each link in the user's SendTo folder on Explorer's Send To menu
                // and starts its target with the chosen paths as arguments.
                var shortcutPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                  @"\Microsoft\Windows\SendTo\IRIS.lnk";
                // An existing link is kept as it is, even if it points at an old location.
                if (File.Exists(shortcutPath))
                {
                    return;
                }

                //Create a WScript.Shell object.
                var wshShellType = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
                dynamic wshShell = Activator.CreateInstance(wshShellType);
                // The result of the dynamic call is matched to IWshShortcut so its properties are
                // typed. If the match fails, nothing is saved.
                if (wshShell.CreateShortcut(shortcutPath) is IWshRuntimeLibrary.IWshShortcut w)
                {
                    // The target is IRIS.exe in the folder of the entry assembly, and that folder
                    // is also the working directory.
                    w.TargetPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\IRIS.exe";
                    w.WorkingDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                    w.Save();
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        ///     Process checking function to support single instance
        /// </summary>
        /// <param name="args"></param>
        private void ProcessCheck(string[] args)
        {
            var proc = Process.GetCurrentProcess();
            // Stripping ".vshost" turns a name such as "IRIS.vshost" into "IRIS". The search then
            // accepts the plain name, this process's own name, or that name plus ".vshost", and it
            // excludes this process's own Id.
            var processName = proc.ProcessName.Replace(".vshost", "");

            var existingProcess = System.Diagnostics.Process.GetProcesses().FirstOrDefault(x => (x.ProcessName == processName || x.ProcessName == proc.ProcessName || x.ProcessName == proc.ProcessName + ".vshost") && x.Id != proc.Id);
            if (existingProcess != null)
            {
                // Arguments are joined with '|', which no Windows path can hold, so the receiver
                // gets each path back whole.
                CommunicationHelper.SendMessage(existingProcess.MainWindowHandle, string.Join("|", args));
                Current.Shutdown();
            }
            else
            {
                var viewModel = new MainWindowViewModel(new IrisService(new ApiClient(), _mapper));
                var window = new MainWindow { DataContext = viewModel };
                // Paths from Send To are loaded before the window first appears.
                if (args.Any())
                {
                    viewModel.DropFiles(args);
                }
                window.Show();
            }
        }
    }
}
