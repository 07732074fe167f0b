/*
 * Four outcomes for an error: show, suppress, final dialog then exit, exiting.
 */
namespace Guardian.Helpers
{
    public enum ErrorDialogAction
    {
        ShowDialog,
        Suppress,
        ShowFinalDialogAndExit,
        Exiting
    }
}
