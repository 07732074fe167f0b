namespace Guardian.Tests;

public static class Poll
{
    /// <summary>Reads until <paramref name="done"/> holds (the work runs in the background), at most 30 s.</summary>
    public static async Task<T> Eventually<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        T value = await read();
        for (int i = 0; i < 300 && !done(value); i++)
        {
            await Task.Delay(100);
            value = await read();
        }
        Assert.True(done(value), "the work did not show within 30 s");
        return value;
    }
}
