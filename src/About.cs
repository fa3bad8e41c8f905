/*
 * Builds a fixed-size About window that shows the plug-in assembly's name and version under
 * localized captions. It centres on the window holding the plug-in's active UI when there is one,
 * and on the screen otherwise.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Melvaria.Dali.DcaApp;

namespace Dali.DcaApp
{
	#region Class About
	/// <summary>
	/// A small window with the plug-in's name and version.
	/// </summary>
	public class About : Window
	{
		#region Constructor
		/// <summary>
		/// Builds the window: name and version from the assembly, and an OK button.
		/// </summary>
		public About()
		{
			AssemblyName assembly = typeof(About).Assembly.GetName();
			Title = Localization.XmlLangDictionary.Get("ABOUT_TITLE", "About");
			SizeToContent = SizeToContent.WidthAndHeight;
			ResizeMode = ResizeMode.NoResize;
			ShowInTaskbar = false;

			// Without an active UI, or while the dialog sits in no window, the owner stays null
			// and the box centres on the screen.
			Window owner = DcaAppMain.Instance.ActiveUI == null ? null : GetWindow(DcaAppMain.Instance.ActiveUI);
			if (owner != null)
			{
				Owner = owner;
				WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}
			else
			{
				WindowStartupLocation = WindowStartupLocation.CenterScreen;
			}

			// As both default and cancel button, OK is pressed by Enter and by Escape, so either
			// key closes the window.
			var okButton = new Button { Content = "OK", IsDefault = true, IsCancel = true, Width = 80, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
			okButton.Click += (theSender, theArgs) => Close();

			var panel = new StackPanel { Margin = new Thickness(16) };
			panel.Children.Add(new TextBlock { Text = assembly.Name, FontWeight = FontWeights.Bold });
			panel.Children.Add(new TextBlock { Text = Localization.XmlLangDictionary.Get("ABOUT_TEXT", "Configuration plug-in for a KNX-DALI gateway") });
			panel.Children.Add(new TextBlock { Text = Localization.XmlLangDictionary.Get("ABOUT_VERSION", "Version") + " " + assembly.Version });
			panel.Children.Add(okButton);
			Content = panel;
		}
		#endregion Constructor
	}
	#endregion Class About
}
