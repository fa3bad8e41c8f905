using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Dali.DcaApp
{
	#region Class HwndArg
	/// <summary>
	/// The window of a WPF visual as a Windows Forms owner (for frmColorPicker.ShowDialog).
	/// </summary>
	public class HwndArg : System.Windows.Forms.IWin32Window
	{
		#region Attributes
		private readonly Visual mVisual;
		#endregion Attributes

		#region Constructor
		/// <summary>
		/// Wraps the window of the given visual.
		/// </summary>
		public HwndArg(Visual theVisual)
		{
			mVisual = theVisual;
		}
		#endregion Constructor

		#region Properties
		/// <summary>
		/// The handle of the visual's window; zero when it is not shown.
		/// </summary>
		public IntPtr Handle
		{
			get
			{
				var source = PresentationSource.FromVisual(mVisual) as HwndSource;
				return source == null ? IntPtr.Zero : source.Handle;
			}
		}
		#endregion Properties
	}
	#endregion Class HwndArg
}
