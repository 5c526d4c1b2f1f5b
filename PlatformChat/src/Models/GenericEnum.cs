/*
 * Pairs a stored value, Meaning, with its shown text, Display; the constructor takes Meaning
 * first.
 */
namespace PlatformChat.Models
{
    public class GenericEnum
    {
        public GenericEnum(string meaning, string display)
        {
            Meaning = meaning;
            Display = display;
        }

        public string Display { get; set; }

        public string Meaning { get; set; }
    }
}
