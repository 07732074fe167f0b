using Guardian.Components;

namespace Guardian.Modals.GuardianLogs.ViewModel;

/// <summary>One log entry: one or more lines sharing a time and level.</summary>
public sealed record LogEntry(string Time, string Level, string Message)
{
    /// <summary>The longest line block shown before Display clamps it.</summary>
    private const int MaxLineChars = 2_000;

    /// <summary>The most characters one entry keeps on screen, across all lines.</summary>
    private const int MaxEntryChars = 8_000;

    /// <summary>The mark added to a clamped piece of text.</summary>
    private const char Cut = '…';

    /// <summary>How the dot beside the entry is coloured.</summary>
    public UiStatus Status => Level switch
    {
        "ERR" or "FTL" => UiStatus.Err,
        "WRN" => UiStatus.Warn,
        _ => UiStatus.Neutral,
    };

    /// <summary>The entry's text clamped to a character ceiling for display.</summary>
    public string Display => Clamp(Message);

    /// <summary>
    /// Messages of up to MaxLineChars come back unchanged. A longer one is clamped line by line,
    /// and no line keeps more than MaxLineChars.
    /// </summary>
    private static string Clamp(string message)
    {
        if (message.Length <= MaxLineChars)
        {
            return message;
        }

        // Capacity is the 8,000-character budget plus room for the final newline and mark.
        var text = new System.Text.StringBuilder(Math.Min(message.Length, MaxEntryChars) + 2);

        foreach (var line in message.Split('\n'))
        {
            // Once the budget is spent, the remaining lines are dropped and one mark ends the
            // text.
            if (text.Length >= MaxEntryChars)
            {
                // the last thing appended was already the mark, say nothing more
                return (text[^1] == Cut ? text : text.Append(Cut)).ToString();
            }

            if (text.Length > 0)
            {
                text.Append('\n');
            }

            // Room is the smaller of the per-line limit and what is left of the budget. With 7,500
            // characters already kept, a 3,000-character line gets 500.
            var room = Math.Min(MaxLineChars, MaxEntryChars - text.Length);

            if (line.Length <= room)
            {
                text.Append(line);
            }
            else
            {
                // step back off a surrogate's high half, '…' would merge with it
                text.Append(line, 0, room > 0 && char.IsHighSurrogate(line[room - 1])
                    ? room - 1
                    : room).Append(Cut);
            }
        }

        return text.ToString();
    }
}
