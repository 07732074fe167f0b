/*
 * A string key-value store with get, set, existence check and delete.
 */
namespace Guardian.Core.Secrets;

public interface IConfigStore
{
    string Get(string key);
    void Set(string key, string value);
    bool Exists(string key);
    void Delete(string key);
}
