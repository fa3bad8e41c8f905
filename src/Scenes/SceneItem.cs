using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ColorPicker.Base;

namespace Dali.DcaApp.Scenes
{
	#region Class SceneItem
	/// <summary>
	/// One entry of a scene: a group with its level and colour.
	/// </summary>
	public class SceneItem : INotifyPropertyChanged
	{
		#region Attributes
		private ControllerItem mItem;
		private byte mValue;
		private ColorValue mColorValue;
		private SettingFlags mSettingFlag = SettingFlags.SetBoth;
		#endregion Attributes

		#region Properties
		/// <summary>
		/// The group the entry applies to. Setting it gives a missing colour its default: RGB white
		/// for a colour item, else 0.
		/// </summary>
		public ControllerItem Item
		{
			get { return mItem; }
			set
			{
				if (mItem == value)
				{
					return;
				}

				mItem = value;
				NotifyPropertyChanged();
				NotifyPropertyChanged("ItemIndex");
				NotifyPropertyChanged("IsColorItem");

				if (mItem != null && mColorValue == null)
				{
					ColorValue = IsColorItem ? new ColorValue(255, 255, 255) : new ColorValue(0);
				}
			}
		}

		/// <summary>
		/// Index of the item (the group number), -1 without an item.
		/// </summary>
		public int ItemIndex { get { return mItem != null ? mItem.Index : -1; } }

		/// <summary>
		/// The level the scene sets.
		/// </summary>
		public byte Value
		{
			get { return mValue; }
			set
			{
				if (mValue != value)
				{
					mValue = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// The colour the scene sets.
		/// </summary>
		public ColorValue ColorValue
		{
			get { return mColorValue; }
			set
			{
				if (!Equals(mColorValue, value))
				{
					mColorValue = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Whether value or colour are kept.
		/// </summary>
		public SettingFlags SettingFlag
		{
			get { return mSettingFlag; }
			set
			{
				if (mSettingFlag != value)
				{
					mSettingFlag = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// True when the item is a group holding an assigned, colour-capable ballast.
		/// </summary>
		public bool IsColorItem
		{
			get
			{
				Group theGroup = mItem as Group;
				return theGroup != null &&
					theGroup.ECGs.Any(theEcg => theEcg.IsAssigned && theEcg.DeviceEcg.IsColorCapable);
			}
		}
		#endregion Properties

		#region INotifyPropertyChanged
		/// <summary>
		/// Raised when a property of the item changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises PropertyChanged for thePropertyName (the caller's name by default).
		/// </summary>
		protected void NotifyPropertyChanged([CallerMemberName] string thePropertyName = "")
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null && !String.IsNullOrEmpty(thePropertyName))
			{
				handler(this, new PropertyChangedEventArgs(thePropertyName));
			}
		}
		#endregion INotifyPropertyChanged
	}
	#endregion Class SceneItem
}
