/*
 * Username/password pair with an optional flag, reused for several credential sections.
 */
namespace Guardian.Core.Options;

public class Credentials
{
    public string Username { get; set; } = null!;
    public string Password { get; set; } = null!;
    public bool? EnableIgnoreProxy { get; set; }
}
