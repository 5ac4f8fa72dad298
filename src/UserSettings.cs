/*
 * Holds one user preference: the theme name as a string.
 */
namespace BrariNia
{
    public class UserSettings
    {
        public string Theme { get; set; }
    }
}
