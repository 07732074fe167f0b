using Microsoft.Extensions.Options;

namespace Guardian.Core.Options.Writable.Interfaces;

/// <summary>
/// Overview: Describes writable options available to the application.
/// </summary>
/// <typeparam name="T">Type of the application options.</typeparam>
public interface IWritableOptions<out T> : IOptionsSnapshot<T> where T : class, new()
{
    /// <summary>
    /// Overview: Updates application settings and persists the updated settings to <em>appsettings.json</em>.
    /// </summary>
    /// <param name="applyChanges">Function to apply updates to the application settings.</param>
    void Update(Action<T> applyChanges);
}
