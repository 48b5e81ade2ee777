/*
 * Error entry carrying a numeric id, description text and an AutoCorrect flag.
 */
namespace VallaRel.Models
{
    public class ErrorModel
    {
        public long Id { get; set; }

        public string Description { get; set; }

        public bool AutoCorrect { get; set; }
    }
}
