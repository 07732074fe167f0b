using Guardian.Clients.GuardianServerService;
using System;
using Guardian.Models.Computers;
using Guardian.Helpers;
using Guardian.Services;
using Guardian.Services.Interfaces;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Guardian.SystemTray
{
    // Balloons, and the actions the tray menu starts.
    public partial class BalloonService
    {
        // Results stay up six seconds, long enough to read a sentence.
        private const int ResultTimeout = 6_000;

        /// <summary>
        /// Shows a balloon from the tray. A page, if given, is opened by the balloon's
        /// action line. While a dialog is open the balloon is held back until it closes.
        /// </summary>
        public void AddBalloonMessage(
            string? balloonText,
            int? timeOut,
            MessageType messageType,
            PageKey? openPage = null,
            string? actionText = null)
        {
            if (_dialogs.IsOpen)
            {
                // Bounded, so a server that keeps reporting while the dialog is open
                // cannot pile them up.
                if (_heldBack.Count < HeldBackLimit)
                {
                    // Held back as they were asked for, so draining replays them with the same
                    // page and action.
                    _heldBack.Enqueue(new HeldBackBalloon(balloonText, timeOut, messageType, openPage, actionText));
                }
                return;
            }

            // With no page the balloon gets no action, whatever actionText says.
            Action? onAction = openPage is { } page
                ? () => ShowConsole(page)
                : null;
            var balloon = new TrayBalloon(balloonText, messageType, actionText, onAction);
            // The timeout may be null; it is handed through as given.
            _taskbarIcon.ShowCustomBalloon(balloon, PopupAnimation.None, timeOut);
        }

        /// <summary>
        /// Whether the tray is showing a custom balloon right now.
        /// </summary>
        public bool CustomBalloonOpen()
        {
            return _taskbarIcon.CustomBalloon is { IsOpen: true };
        }

        private void OnDialogChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName != nameof(IDialogService.IsOpen))
            {
                return;
            }
            // A balloon already up is closed when a dialog opens; the ones held back
            // are shown once it closes.
            if (_dialogs.IsOpen)
            {
                if (CustomBalloonOpen())
                {
                    _taskbarIcon.CloseBalloon();
                }
                return;
            }
            // Draining runs only on the change to closed, and each call shows at once; with
            // several held back, each new custom balloon takes the place of the one before.
            while (_heldBack.Count > 0)
            {
                var h = _heldBack.Dequeue();
                AddBalloonMessage(h.Text, h.TimeOut, h.MessageType, h.OpenPage, h.ActionText);
            }
        }

        private void ShowConsole(PageKey? page)
        {
            var window = Application.Current?.MainWindow;
            if (window is null)
            {
                return;
            }
            // Show comes before restoring the state and activating, because a hidden window cannot
            // be activated.
            window.Show();
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
            if (page is not null)
            {
                // Navigates after the window is up, so the page opens in a visible console.
                _navigator.Navigate(page.Value, null);
            }
        }

        // --- Menu gestures ---

        private async Task UpdateNowAsync()
        {
            // Disabled for the whole round trip, so a second click cannot send a second request;
            // finally re-enables it even on an error not caught here.
            _updateItem.IsEnabled = false;
            try
            {
                var started = await _tasks.StartTaskAsync(Clients.GuardianServerService.Models.Tasks.TaskEnum.EsetUpdate);
                // The server only says whether it took the request, not how the update went.
                Result(started
                    ? "The server received the update request. The status changes when the update is done."
                    : "The server did not accept the update request. Open Updates and try again.",
                    started, PageKey.Updates, "Open Updates");
            }
            catch (Exception ex) when (IsServerError(ex))
            {
                // Only the listed transport, parse and cancel errors become a balloon; any other
                // exception leaves the fire-and-forget task faulted.
                Result(NoAnswerText, false, PageKey.Tools, "Open Tools");
            }
            finally
            {
                _updateItem.IsEnabled = true;
            }
        }

        private async Task StartFullScanAsync()
        {
            _scanItem.IsEnabled = false;
            try
            {
                var result = await _actions.StartFullScanAsync();
                // An unlisted computer points to the computer list rather than Protection, as the
                // fix lies there.
                if (result == FullScanRequest.NotListed)
                {
                    Result(FullScanText.Of(result), false, PageKey.Computers, "Open Computers on board");
                    return;
                }
                Result(
                    FullScanText.Of(result),
                    result == FullScanRequest.Started,
                    PageKey.Protection,
                    "Open Protection");
            }
            catch (Exception ex) when (IsServerError(ex))
            {
                Result(NoAnswerText, false, PageKey.Tools, "Open Tools");
            }
            finally
            {
                _scanItem.IsEnabled = true;
            }
        }

        // --- Balloon gestures ---

        // Every result carries a line that opens the page it concerns.
        private void Result(string text, bool ok, PageKey page, string actionText)
        {
            AddBalloonMessage(
                text,
                ResultTimeout,
                ok ? MessageType.Info : MessageType.Warning,
                page,
                actionText);
        }

        private static bool IsServerError(Exception ex) =>
            ex is ServerUnreachableException
                or HttpRequestException
                or JsonException
                or TaskCanceledException
                or System.IO.IOException;

        private void CloseConsole()
        {
            // Disposed first so the icon leaves the tray before the process ends.
            _taskbarIcon.Dispose();
            Application.Current.Shutdown();
            // Exits even if a window or thread would otherwise keep the process alive after
            // Shutdown.
            Environment.Exit(0);
        }
    }
}
