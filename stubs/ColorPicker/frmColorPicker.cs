// Stand-in for the colour picker library's dialog: the Windows Forms colour dialog, read and set
// through a ColorValue (RGB).
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ColorPicker.Base;


namespace Melvaria.ColorPicker
{
	#region Class frmColorPicker
	/// <summary>
	/// A colour dialog (OK/Cancel) whose colour is a ColorValue of type RGB.
	/// </summary>
	public class frmColorPicker : ColorDialog
	{
		/// <summary>
		/// Opens with the full colour editor shown.
		/// </summary>
		public frmColorPicker()
		{
			AnyColor = true;
			FullOpen = true;
		}

		/// <summary>
		/// The chosen colour as RGB; setting a plain number (or null) shows black.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ColorValue ColorValue
		{
			get
			{
				return new ColorValue(Color.R, Color.G, Color.B);
			}
			set
			{
				Color = value != null && value.CurrentType == ColorValueType.RGB ? Color.FromArgb(value.R, value.G, value.B) : Color.Black;
			}
		}
	}
	#endregion Class frmColorPicker
}
