/*
 * Switches the WPF application's look at runtime by replacing its resources with a theme's colour
 * and style dictionaries, then records the chosen theme in usersettings.json beside the
 * executable. SetTheme returns SaveSettings' result: an empty string on success, or the exception
 * text on failure.
 */
using BrariNia.Models;
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace BrariNia.Services
{
    public sealed class ThemeServiceClient
    {
        public ThemeServiceClient()
        {
        }

        public string SetTheme(Theme theme)
        {
            // Clearing both collections drops every key from the previous theme before the new
            // dictionaries load.
            Application.Current.Resources.Clear();
            Application.Current.Resources.MergedDictionaries.Clear();

            // Paths come from theme.ToString(); on duplicate keys the later merged dictionary,
            // Styles, wins.
            AddResourceDictionary($"Themes/{theme}/Colors.xaml", UriKind.Relative);
            AddResourceDictionary($"Themes/{theme}/Styles.xaml", UriKind.Relative);
            return SaveSettings(theme);
        }

        private void AddResourceDictionary(string src, UriKind uriKind)
        {
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(src, uriKind) });
        }

        private string SaveSettings(Theme theme)
        {
            try
            {
                var filepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "usersettings.json");
                // A missing file throws and lands in the catch instead of being created; JSON of
                // null yields a fresh settings object.
                var settings = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(filepath));
                if (settings != null)
                {
                    // An unchanged theme skips the write.
                    if (settings.Theme == theme.ToString()) return string.Empty;
                    settings.Theme = theme.ToString();
                }
                else
                {
                    settings = new UserSettings
                    {
                        Theme = theme.ToString(),
                    };
                }
                File.WriteAllText(filepath, JsonSerializer.Serialize(settings));
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Errors are returned, not thrown, so callers must check for a non-empty string.
                return ex.ToString();
            }
        }
    }
}
