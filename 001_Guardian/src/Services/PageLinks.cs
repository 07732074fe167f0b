/*
 * Shared links that open the Tools page on its Logs or SetUp tab, passing the tab as the
 * parameter.
 */
using Guardian.Services.Interfaces;
using Guardian.Views.Tools;

namespace Guardian.Services;

public static class PageLinks
{
    public static readonly PageLink ToolsLogs  = new(PageKey.Tools, ToolsTab.Logs);
    public static readonly PageLink ToolsSetUp = new(PageKey.Tools, ToolsTab.SetUp);
}
