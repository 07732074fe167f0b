/*
 * Stores a typed object as one JSON string in a secret store under a fixed key. Value reads and
 * deserializes it once under a lock, then returns the cached instance. Empty or unparseable
 * content becomes a default T. Update edits that cached instance, serializes it and writes it
 * back.
 */
using System.Reflection;
using System.Text.Json;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.Core.Secrets;
using Microsoft.Extensions.Options;
using Serilog;

namespace Guardian.Core.Options.Writable
{
    /// <summary>
    /// Secret-store-backed writable options. The value is kept as JSON in the
    /// <see cref="ISecretStore"/> under <c>secretKey</c>.
    /// Reads cache the returned object; writes go to the secret store.
    /// </summary>
    public class SecretWritableOptions<T>: IWritableOptions<T> where T : class, new()
    {
        /// <summary>
        /// Logger context is the type whose initializer is running, which is this generic class.
        /// </summary>
        private static readonly ILogger _logger = Log.ForContext(MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly ISecretStore _secrets;
        private readonly string _secretKey;
        private readonly object _cacheLock = new();
        private T? _cache;

        public SecretWritableOptions(ISecretStore secrets, string secretKey)
        {
            _secrets = secrets;
            _secretKey = secretKey;
        }

        public T Value
        {
            get
            {
                lock (_cacheLock)
                {
                    if (_cache != null)
                    {
                        return _cache;
                    }

                    string? raw = _secrets.Get(_secretKey);
                    // A null or empty secret means nothing is stored yet; the default T is cached
                    // but not written until Update.
                    if (string.IsNullOrEmpty(raw))
                    {
                        _cache = new T();
                        return _cache;
                    }

                    try
                    {
                        // Case-insensitive so property casing differences
                        // between the secret bytes and T don't silently
                        // drop credentials on load.
                        _cache = JsonSerializer.Deserialize<T>(raw, Helpers.JsonDefaults.CaseInsensitive) ?? new T();
                    }
                    catch (JsonException ex)
                    {
                        // Bad JSON does not throw here: defaults are cached, and a later Update
                        // writes them over the stored text.
                        _logger.Error(ex, "Failed to deserialize secret '{Key}'; resetting to defaults.",
                            _secretKey);
                        _cache = new T();
                    }

                    return _cache;
                }
            }
        }

        public T Get(string? name) => Value;

        public void Update(Action<T> applyChanges)
        {
            lock (_cacheLock)
            {
                // Value takes the same lock again, which lock allows on one thread. It returns the
                // cached object itself, so applyChanges edits the cache even if Set then throws.
                T clone = Value;
                applyChanges(clone);

                // Default options keep T's property casing, which the case-insensitive read
                // accepts.
                string serialized = JsonSerializer.Serialize(clone);
                _secrets.Set(_secretKey, serialized);

                _cache = clone;
            }
        }
    }
}
