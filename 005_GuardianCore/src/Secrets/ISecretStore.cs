/*
 * Declares the same string key-value members as IConfigStore, as a separate type.
 */
namespace Guardian.Core.Secrets;

public interface ISecretStore
{
    string Get(string key);
    void Set(string key, string value);
    bool Exists(string key);
    void Delete(string key);
}
