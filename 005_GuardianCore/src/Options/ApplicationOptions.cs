/*
 * Optional app-wide settings; nullable, so an absent value differs from zero or false.
 */
namespace Guardian.Core.Options;

public class ApplicationOptions
{
    public int? ClearApplicationLogsDays { get; set; }
    public bool? EnableIgnoreProxy { get; set; }
}
