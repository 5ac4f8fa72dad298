using BrariNia.Services;
using System;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace BrariNia
{
    /// <summary>
    /// Start: the saved theme is applied before the main window asks for its brushes.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                var settings = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "usersettings.json")));
                if (Enum.TryParse(settings?.Theme, out Theme theme))
                {
                    Session.Theme = theme;
                }
            }
            catch (Exception)
            {
                // No saved settings: the default theme.
            }
            new ThemeServiceClient().SetTheme(Session.Theme);
            MainWindow = new DalvaRen.MainWindow();
            MainWindow.Show();
        }
    }
}
