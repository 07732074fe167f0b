/*
 * Maps loose status words and nullable booleans onto UiStatus. Text is trimmed and lowercased
 * first, so " Warning " gives Warn, and null or unrecognized text gives Neutral. A null bool gives
 * Neutral, true gives Ok and false gives Err.
 */
namespace Guardian.Components
{
    public static class UiStatusMap
    {
        public static UiStatus From(string? value)
        {
            return value?.Trim().ToLowerInvariant() switch
            {
                "ok" or "green" or "secure" or "good" or "running" => UiStatus.Ok,
                "yellow" or "orange" or "warn" or "warning" or "attention" => UiStatus.Warn,
                "error" or "failed" or "fail" or "err" or "red" or "critical" => UiStatus.Err,
                "accent" or "info" or "acc" => UiStatus.Acc,
                _ => UiStatus.Neutral,
            };
        }

        public static UiStatus From(bool? ok)
        {
            if (!ok.HasValue)
            {
                return UiStatus.Neutral;
            }

            return ok.GetValueOrDefault() ? UiStatus.Ok : UiStatus.Err;
        }
    }
}
