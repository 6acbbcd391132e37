/*
 * A supplier with a name, a phone and free-text notes.
 */
namespace Cyrera.Models
{
    public class Supplier
    {
        public int Id { get; set; }

        public string Name { get; set; } = "";

        public string Phone { get; set; } = "";

        public string Notes { get; set; } = "";
    }
}
