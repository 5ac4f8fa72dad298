/*
 * Shows a modal message box and returns the button clicked; each button's Tag carries the
 * MessageBoxResult it stands for.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrariNia.Modules.Messagebox
{
    /// <summary>
    /// A message box in the colours of the current theme, owned by the main window.
    /// </summary>
    public partial class MessageBoxView : Window
    {
        /// <summary>
        /// Stays None when the window is closed without a button, for example by its close box.
        /// </summary>
        private MessageBoxResult _result = MessageBoxResult.None;

        private MessageBoxView(string title, string message, MessageBoxButton buttons)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = message;
            // YesNo and YesNoCancel show Yes and No instead of OK; Cancel appears only for
            // OKCancel and YesNoCancel.
            bool yesNo = buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel;
            YesButton.Visibility = NoButton.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
            OkButton.Visibility = yesNo ? Visibility.Collapsed : Visibility.Visible;
            CancelButton.Visibility = buttons == MessageBoxButton.OKCancel || buttons == MessageBoxButton.YesNoCancel ? Visibility.Visible : Visibility.Collapsed;
            var owner = Application.Current?.MainWindow;
            // Only a loaded main window becomes the owner, so a box shown before the main window
            // appears has no owner.
            if (owner != null && owner.IsLoaded)
            {
                Owner = owner;
            }
        }

        public static MessageBoxResult Show(string title, string message, MessageBoxButton buttons)
        {
            var view = new MessageBoxView(title, message, buttons);
            view.ShowDialog();
            return view._result;
        }

        public static MessageBoxResult Show(string message)
        {
            return Show(string.Empty, message, MessageBoxButton.OK);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            _result = (MessageBoxResult)((Button)sender).Tag;
            Close();
        }
    }
}
