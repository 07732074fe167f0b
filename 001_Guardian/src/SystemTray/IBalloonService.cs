/*
 * Adds a tray balloon with a MessageType icon, an optional page to open and optional action text.
 */
using Guardian.Services;

namespace Guardian.SystemTray
{
    public interface IBalloonService
    {
        void AddBalloonMessage(string balloonText, int? timeOut, MessageType messageType, PageKey? openPage = null, string actionText = null);

        bool CustomBalloonOpen();
    }
}
