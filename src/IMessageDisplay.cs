using System.Windows;

namespace Dali.DcaApp
{
	/// <summary>
	/// Shows a message to the user and returns the button chosen.
	/// </summary>
	public interface IMessageDisplay
	{
		MessageBoxResult ShowMessageBox(string theMessage,
			string theCaption = null,
			MessageBoxButton theButtons = MessageBoxButton.OK,
			MessageBoxImage theIcon = MessageBoxImage.None);
	}
}
