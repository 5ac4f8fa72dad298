/*
 * Keeps the current Theme in one static, application-wide property.
 */
namespace BrariNia
{
    public static class Session
    {
        public static Theme Theme { get; set; }
    }
}
