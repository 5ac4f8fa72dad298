using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BrariNia
{
    /// <summary>
    /// Custom button that picks up its own default style keyed on its type instead of the plain
    /// Button style.
    /// </summary>
    public class CopyButton : Button
    {
        /// <summary> Constructor </summary>
        static CopyButton()
        {
            //This OverrideMetadata call tells the system that this element wants to provide a style that is different than its base class.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CopyButton), new FrameworkPropertyMetadata(typeof(CopyButton)));
        }

        public CopyButton() : base()
        {
        }
    }
}
