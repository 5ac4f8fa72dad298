/*
 * Declares message box kinds and icons; values follow declaration order from zero, so
 * MessageBoxImage.None is 4.
 */
namespace BrariNia.Modules.Messagebox
{
	public enum MessageBoxType
	{
		ConfirmationWithYesNo,
		ConfirmationWithYesNoCancel,
		Information,
		Error,
		Warning
	}

	public enum MessageBoxImage
	{
		Warning,
		Question,
		Information,
		Error,
		None
	}
}
