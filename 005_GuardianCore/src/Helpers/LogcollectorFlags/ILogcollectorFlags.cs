/*
 * Renders a long flag value as text, optionally with a header.
 */
namespace Guardian.Core.Helpers.LogcollectorFlags;

public interface ILogcollectorFlags
{
    public string FlagContent(long value, bool header = false);
}
