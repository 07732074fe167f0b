/*
 * Names the server and client roles; the default zero value matches neither.
 */
namespace Guardian.Core.Enums;

public enum AppEnum
{
    Server = 1,
    Client = 2
}
