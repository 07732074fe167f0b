/*
 * Turns command-line flags into Windows service actions through WindowsServiceMaintainer, with
 * console output through ConsoleHelper. Execute walks the arguments in order and matches each
 * against short and long aliases, so "-u -t" uninstalls, then installs and starts. After the flags
 * it may print the service status. It then scans the Application event log and echoes messages
 * whose source names the service's custom-command or arguments entries. An empty argument array
 * does nothing.
 */
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;

using Guardian.Core.Enums;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.WindowsServiceHelper;

namespace Guardian.Core.Processors;

public class ServiceCommandProcessor
{
    private static readonly string _dbPath = Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)! + "/db/";

    private readonly string[] _commands;
    private readonly string _serviceName;
    private readonly string _serviceDescription;
    private readonly string _serviceExecutable;
    private readonly AppEnum _app;
    /// <summary>
    /// When false, the status line printed after all flags are handled is never shown.
    /// </summary>
    private readonly bool _statusDisplay;

    /// <summary>
    /// Only stores its arguments; nothing touches the service until Execute runs.
    /// </summary>
    public ServiceCommandProcessor(string[] commands, string serviceName, string serviceDescription, string serviceExecutable, AppEnum app, bool statusDisplay = true)
    {
        _commands = commands;
        _serviceName = serviceName;
        _serviceDescription = serviceDescription;
        _serviceExecutable = serviceExecutable;
        _app = app;
        _statusDisplay = statusDisplay;
    }

    public void Execute()
    {
        // With the default flags, ArgumentParser returns the sole argument when there is exactly
        // one and an empty string otherwise. For example, ["--status"] gives "--status" and ["-i",
        // "-b"] gives "". Only the status-display check below reads this value.
        var argumentsLowerLetters = ArgumentParser(_commands).ToLower();

        // No arguments means no action, no status line and no event-log scan.
        if (_commands.Length > 0)
        {
            // Arguments run in the given order and each is handled on its own. A repeated flag
            // repeats its action, and unmatched text falls to the empty default case.
            foreach (var staticServiceParam in _commands)
            {
                // ToLower makes matching case-insensitive, so "--STATUS" behaves like "--status".
                switch (staticServiceParam.ToLower())
                {
                    case "-i" or "--install" or "--add":
                        // A running or starting service is stopped first, with a pause, before
                        // installing over it. Install then runs even if the service already
                        // exists, unlike the -t branch.
                        if (WindowsServiceMaintainer.Status(_serviceName) == ServiceState.Run || WindowsServiceMaintainer.Status(_serviceName) == ServiceState.Starting)
                        {
                            Console.WriteLine($"{ConsoleHelper.layoutHeading}Stopping active service");
                            WindowsServiceMaintainer.Stop(_serviceName);
                            _ = ConsoleHelper.ConsoleOutputPauser(250);
                        }
                        Console.WriteLine($"{ConsoleHelper.layoutHeading}Installing service");
                        WindowsServiceMaintainer.Install(_serviceName, _serviceDescription, _serviceExecutable);
                        _ = ConsoleHelper.ConsoleOutputPauser(500);
                        break;

                    case "-t" or "--install-start" or "--start-install" or "--install-autostart":
                        if (WindowsServiceMaintainer.Status(_serviceName) == ServiceState.Run || WindowsServiceMaintainer.Status(_serviceName) == ServiceState.Starting)
                        {
                            Console.WriteLine($"{ConsoleHelper.layoutHeading}Stopping active service");
                            WindowsServiceMaintainer.Stop(_serviceName);
                            _ = ConsoleHelper.ConsoleOutputPauser(250);
                        }
                        Console.WriteLine($"{ConsoleHelper.layoutHeading}Installing and starting service");
                        // Status is read again after any stop. Install runs only when no service
                        // is registered, and Start is issued whether the service was just
                        // installed or already existed.
                        if (WindowsServiceMaintainer.Status(_serviceName) == ServiceState.None)
                        {
                            WindowsServiceMaintainer.Install(_serviceName, _serviceDescription, _serviceExecutable);
                            _ = ConsoleHelper.ConsoleOutputPauser(500);
                        }
                        WindowsServiceMaintainer.Start(_serviceName);
                        _ = ConsoleHelper.ConsoleOutputPauser(250);
                        break;

                    case "-u" or "--uninstall" or "--remove":
                        if (WindowsServiceMaintainer.Status(_serviceName) == ServiceState.Run || WindowsServiceMaintainer.Status(_serviceName) == ServiceState.Starting)
                        {
                            Console.WriteLine($"{ConsoleHelper.layoutHeading}Stopping active service");
                            WindowsServiceMaintainer.Stop(_serviceName);
                            _ = ConsoleHelper.ConsoleOutputPauser(250);
                        }
                        Console.WriteLine($"{ConsoleHelper.layoutHeading}Uninstalling service");
                        // Uninstall is skipped when the service is not registered, so -u on a
                        // missing service only prints the heading.
                        if (WindowsServiceMaintainer.Status(_serviceName) != ServiceState.None)
                        {
                            WindowsServiceMaintainer.Uninstall(_serviceName);
                        }
                        break;

                    case "-c" or "--clean-install" or "--reinstall":
                        Console.WriteLine($"{ConsoleHelper.layoutHeading}Reinstalling service");
                        if (WindowsServiceMaintainer.Status(_serviceName) == ServiceState.Run || WindowsServiceMaintainer.Status(_serviceName) == ServiceState.Starting)
                        {
                            WindowsServiceMaintainer.Stop(_serviceName);
                            _ = ConsoleHelper.ConsoleOutputPauser(250);
                        }
                        Console.WriteLine($"{ConsoleHelper.layoutHeading}Reinstalling service");
                        // Reinstall needs an existing service; with ServiceState.None this branch
                        // installs nothing, so -i or -t is needed for a first install.
                        if (WindowsServiceMaintainer.Status(_serviceName) != ServiceState.None)
                        {
                            WindowsServiceMaintainer.Reinstall(_serviceName, _serviceDescription, _serviceExecutable);
                            _ = ConsoleHelper.ConsoleOutputPauser(500);
                        }
                        break;

                    case "-w" or "--reinstall-start" or "--clean-install-start":
                        Console.WriteLine($"{ConsoleHelper.layoutHeading}Reinstalling service");
                        if (WindowsServiceMaintainer.Status(_serviceName) == ServiceState.Run || WindowsServiceMaintainer.Status(_serviceName) == ServiceState.Starting)
                        {
                            WindowsServiceMaintainer.Stop(_serviceName);
                            _ = ConsoleHelper.ConsoleOutputPauser(250);
                        }
                        // As in -c, Reinstall runs only for a registered service, but Start is
                        // always called afterwards, even when nothing was installed.
                        if (WindowsServiceMaintainer.Status(_serviceName) != ServiceState.None)
                        {
                            WindowsServiceMaintainer.Reinstall(_serviceName, _serviceDescription, _serviceExecutable);
                            _ = ConsoleHelper.ConsoleOutputPauser(500);
                        }
                        WindowsServiceMaintainer.Start(_serviceName);
                        _ = ConsoleHelper.ConsoleOutputPauser(250);
                        break;

                    case "-s" or "--insight" or "--status":
                        // The status is printed here and again after the loop, unless the
                        // status-display check below suppresses the second line.
                        Console.WriteLine($"Service status: {WindowsServiceMaintainer.StatusChecker(_serviceName)}");
                        WindowsServiceMaintainer.StatusCheckSummary(_serviceName);
                        _ = ConsoleHelper.ConsoleOutputPauser(125);
                        break;

                    case "-b" or "--start" or "--begin":
                        // A running or starting service is stopped before the start, so on a live
                        // service -b acts as stop-then-start.
                        if (WindowsServiceMaintainer.Status(_serviceName) == ServiceState.Run || WindowsServiceMaintainer.Status(_serviceName) == ServiceState.Starting)
                        {
                            Console.WriteLine($"{ConsoleHelper.layoutHeading}Stopping active service");
                            WindowsServiceMaintainer.Stop(_serviceName);
                            _ = ConsoleHelper.ConsoleOutputPauser(250);
                        }
                        Console.WriteLine($"{ConsoleHelper.layoutHeading}Starting service");
                        WindowsServiceMaintainer.Start(_serviceName);
                        _ = ConsoleHelper.ConsoleOutputPauser(125);
                        break;

                    case "-e" or "--end" or "--stop":
                        Console.WriteLine($"{ConsoleHelper.layoutHeading}Stopping service");
                        WindowsServiceMaintainer.Stop(_serviceName);
                        _ = ConsoleHelper.ConsoleOutputPauser(250);
                        WindowsServiceMaintainer.Stop(_serviceName);
                        _ = ConsoleHelper.ConsoleOutputPauser(125);
                        break;

                    case "-r" or "--restart":
                        Console.WriteLine($"{ConsoleHelper.layoutHeading}Restarting service");
                        // Restart is left entirely to WindowsServiceMaintainer; no state check
                        // happens here.
                        WindowsServiceMaintainer.Restart(_serviceName);
                        _ = ConsoleHelper.ConsoleOutputPauser(125);
                        break;

                    case "-h" or "--help":
                        Console.WriteLine($"{ConsoleHelper.layoutHeading}Help");
                        Console.WriteLine($"{ConsoleHelper.layoutBody}[To be added...]");
                        _ = ConsoleHelper.ConsoleOutputPauser(3333, true);
                        break;

                    case "-v" or "--version":
                        Console.WriteLine($"{ConsoleHelper.layoutBody}");
                        Console.WriteLine($"{ConsoleHelper.layoutBody}");
                        // The bracketed pattern in this note expands to the eight spellings
                        // matched by the next case, such as "--version-company" or
                        // "--corporate-information".
                        Console.WriteLine($"{ConsoleHelper.layoutNote}(For corporate information, rerun the command with one of the following flags: ");
                        Console.WriteLine($"{ConsoleHelper.layoutBody}");
                        Console.WriteLine($"{ConsoleHelper.TextIndenter(4, "   ")}\"--[version-]corporate[-information]\" or \"--[version-]company[-information]\")");
                        _ = ConsoleHelper.ConsoleOutputPauser(2500);
                        break;

                    case "--company"
                       or "--version-corporate"
                       or "--corporate"
                       or "--version-company"
                       or "--company-information"
                       or "--corporate-information"
                       or "--version-company-information"
                       or "--version-corporate-information":
                        Console.WriteLine($"{ConsoleHelper.layoutBody}");
                        Console.WriteLine($"{ConsoleHelper.layoutBody}");
                        Console.WriteLine($"{ConsoleHelper.layoutHeading}");
                        _ = ConsoleHelper.ConsoleOutputPauser(2500);
                        break;

                    case "-d" or "--debug":
                        Console.WriteLine($"{ConsoleHelper.layoutHeading}Debug mode");
                        Console.WriteLine($"{ConsoleHelper.layoutBody}Undocumented functionality, intended for developers and maintainers.  Use at own risk.");
                        Console.WriteLine($"{ConsoleHelper.layoutBody}[To be added...]");
                        _ = ConsoleHelper.ConsoleOutputPauser(2500, true);
                        break;

                    default:
                        break;
                }
            }

            if (_statusDisplay)
            {
                // debugKeyWords is true when the single argument contains "status";
                // debugKeyWordsMatch is true when it contains none of install, start, stop or
                // remove.
                var debugKeyWords = argumentsLowerLetters.Contains("status");
                var debugKeyWordsMatch = !argumentsLowerLetters.Contains("install") & !argumentsLowerLetters.Contains("start") & !argumentsLowerLetters.Contains("stop") & !argumentsLowerLetters.Contains("remove");
                // The trailing status line is skipped only when both hold. "--status" is skipped,
                // since its case already printed the status. "-s" and "--insight" lack "status",
                // so they print it twice. Any multi-argument call yields "" and always prints.
                if (!(debugKeyWords & debugKeyWordsMatch))
                {
                    Console.WriteLine();
                    Console.WriteLine($"{ConsoleHelper.layoutNote}Service status: {WindowsServiceMaintainer.StatusChecker(_serviceName)}");
                }
            }

            // Every entry of the Application event log is enumerated on each run with arguments,
            // not only recent ones.
            var appEventLog = new EventLog("Application");
            var appEventLogEntryCollection = appEventLog.Entries;
            var serviceController = WindowsServiceMaintainer.ServiceControllerSetup(_serviceName);
            foreach (EventLogEntry eventLogEntry in appEventLogEntryCollection)
            {
                // Matches by substring on the entry's Source, built from the string form of the
                // value ServiceControllerSetup returns plus ".OnCustomCommand" or ".Arguments".
                // The single | evaluates both IndexOf calls.
                if ((eventLogEntry.Source.IndexOf(serviceController + ".OnCustomCommand") >= 0) |
                    (eventLogEntry.Source.IndexOf(serviceController + ".Arguments") >= 0))
                {
                    Console.WriteLine($"{eventLogEntry.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Builds a text form of the argument array. An empty array gives ""; one argument gives
    /// itself, or "argument: x" when mark is set. Two or more give text only when concatenate and
    /// mark are both set: ["a","b"] becomes arguments: [1: "a"], [2: "b"] with a trailing space.
    /// With either flag off they give "".
    /// </summary>
    private string ArgumentParser(string[] argument, bool concatenate = false, bool mark = false)
    {
        var result = string.Empty;

        if (argument.Length > 0)
        {
            if (argument.Length == 1)
            {
                result = mark ? $"argument: {argument[0]}" : argument[0];
            }
            else if ((argument.Length >= 1) & concatenate)
            {
                for (short i = 0; i < argument.Length; i++)
                {
                    if (mark)
                    {
                        if (i == 0)
                        {
                            result = "arguments: ";
                        }
                        // Entries before the last get a comma and space; the last gets only a
                        // space.
                        if (i <= argument.Length - 2)
                        {
                            result += $"[{i + 1}: \"{argument[i]}\"], ";
                        }
                        else if (i >= argument.Length - 1)
                        {
                            result += $"[{i + 1}: \"{argument[i]}\"] ";
                        }
                    }
                }
            }
        }
        return result;
    }
}
