/*
 * Parses a version string, returning an empty 0.0 Version instead of failing when the text is null
 * or malformed.
 */
namespace BrariNia.Tools
{
    public static class StringToVersionConverter
    {
        public static System.Version Convert(string version)
        {
            System.Version v;
            if (System.Version.TryParse(version, out v))
            {
                return v;
            }
            else
            {
                return new System.Version();
            }
        }
    }
}
