/*
 * Persists one options object as JSON under a single key in an IConfigStore and caches the
 * deserialised instance. Value loads lazily on first read and falls back to a new T when the
 * stored text is empty, JSON null or malformed. Update changes that cached instance, writes it
 * back and keeps it cached. One lock guards both paths, so reads and updates on one instance do
 * not interleave.
 */
using System.Reflection;
using System.Text.Json;

using Guardian.Core.Helpers;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.Core.Secrets;

using Microsoft.Extensions.Options;

using Serilog;

namespace Guardian.Core.Options.Writable;

public class ConfigWritableOptions<T> : IWritableOptions<T>
    where T : class, new()
{
    private static readonly ILogger? _logger = Log.ForContext(MethodBase.GetCurrentMethod()?.DeclaringType);

    private readonly IConfigStore _config;
    private readonly string _configKey;
    private readonly object _cacheLock = new();
    private T? _cache;

    public ConfigWritableOptions(IConfigStore config, string configKey)
    {
        _config = config;
        _configKey = configKey;
    }

    public T Value
    {
        get
        {
            lock (_cacheLock)
            {
                if (_cache is not null) return _cache;

                var stored = _config.Get(_configKey);
                if (string.IsNullOrEmpty(stored))
                {
                    // The default is cached but not written to the store until Update runs.
                    _cache = new T();
                    return _cache;
                }

                try
                {
                    _cache = JsonSerializer.Deserialize<T>(stored, JsonDefaults.CaseInsensitive) ?? new T();
                }
                catch (JsonException exception)
                {
                    _logger?.Error(exception, "Failed to deserialize config '{Key}'; resetting to defaults.", _configKey);
                    _cache = new T();
                }

                return _cache;
            }
        }
    }

    /// <summary>
    /// The name is ignored; every name returns the same Value.
    /// </summary>
    public T Get(string name) => Value;

    public void Update(Action<T> applyChanges)
    {
        lock (_cacheLock)
        {
            // Value takes the same lock again; a C# lock is re-entrant for its owning thread, so
            // this does not deadlock.
            var current = Value;
            applyChanges(current);
            var json = JsonSerializer.Serialize(current);
            _config.Set(_configKey, json);
            _cache = current;
        }
    }
}
