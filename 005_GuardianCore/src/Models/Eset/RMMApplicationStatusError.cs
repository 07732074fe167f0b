/*
 * Error payload holding a numeric id and its message text.
 */
namespace Guardian.Core.Models.Eset
{
    public class RMMApplicationStatusError
    {
        public int id { get; set; }
        public string text { get; set; }
    }
}
