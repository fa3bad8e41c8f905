using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml;
using ColorPicker.Base;
using Dali.DcaApp.Localization;
using Dali.DcaApp.Templates;

namespace Dali.DcaApp.Scenes
{
	#region Class Scene
	/// <summary>
	/// A DALI scene: a fade time and the groups with their levels and colours.
	/// </summary>
	public class Scene : INotifyPropertyChanged
	{
		#region Constants
		private const string XML_SCENE = "Scene";
		private const string XML_ITEM = "Item";
		#endregion Constants

		#region Attributes
		private readonly int mIndex;
		private string mDescription;
		private ValueFadeIn mFadeTime = ValueFadeIn.NoFade;
		private readonly ObservableCollection<SceneItem> mItems = new ObservableCollection<SceneItem>();
		private readonly List<SceneItem> mObservedItems = new List<SceneItem>();
		#endregion Attributes

		#region Ctor
		/// <summary>
		/// Scene number theIndex (0..15), without items.
		/// </summary>
		public Scene(int theIndex)
		{
			mIndex = theIndex;
			mDescription = string.Format(XmlLangDictionary.Get("TEXT_SCENE", "Scene {0}"), theIndex + 1);
			mItems.CollectionChanged += Items_CollectionChanged;
		}
		#endregion Ctor

		#region Properties
		/// <summary>
		/// Scene number (0..15).
		/// </summary>
		public int Index { get { return mIndex; } }

		/// <summary>
		/// Text shown for the scene.
		/// </summary>
		public string Description
		{
			get { return mDescription; }
			set
			{
				if (mDescription != value)
				{
					mDescription = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// DALI fade time of the scene.
		/// </summary>
		public ValueFadeIn FadeTime
		{
			get { return mFadeTime; }
			set
			{
				if (mFadeTime != value)
				{
					mFadeTime = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// The entries of the scene.
		/// </summary>
		public ObservableCollection<SceneItem> Items { get { return mItems; } }

		/// <summary>
		/// True when the scene has entries, so it can be tested.
		/// </summary>
		public bool CanExecute { get { return mItems.Count > 0; } }
		#endregion Properties

		#region Public methods
		/// <summary>
		/// The scene as an element "Scene" with one child element per entry.
		/// </summary>
		public XmlElement ToXml(XmlDocument theDoc)
		{
			XmlElement sceneElem = theDoc.CreateElement(XML_SCENE);
			sceneElem.SetAttribute("Index", mIndex.ToString(CultureInfo.InvariantCulture));
			sceneElem.SetAttribute("Description", mDescription ?? string.Empty);
			sceneElem.SetAttribute("FadeTime", ((byte)mFadeTime).ToString(CultureInfo.InvariantCulture));

			foreach (SceneItem theItem in mItems)
			{
				XmlElement itemElem = theDoc.CreateElement(XML_ITEM);
				itemElem.SetAttribute("Group", theItem.ItemIndex.ToString(CultureInfo.InvariantCulture));
				itemElem.SetAttribute("Value", theItem.Value.ToString(CultureInfo.InvariantCulture));
				itemElem.SetAttribute("Color", theItem.ColorValue.ToString());
				itemElem.SetAttribute("SettingFlag", ((int)theItem.SettingFlag).ToString(CultureInfo.InvariantCulture));
				sceneElem.AppendChild(itemElem);
			}

			return sceneElem;
		}

		/// <summary>
		/// Reads description, fade time and entries from theElement (the index is kept); the
		/// groups are taken from theDevice.
		/// </summary>
		public void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
		{
			if (theElement.HasAttribute("Description"))
			{
				Description = theElement.GetAttribute("Description");
			}
			FadeTime = (ValueFadeIn)Utils.ReadIntAttribute(theElement, "FadeTime", 0);

			mItems.Clear();
			foreach (XmlNode theNode in theElement.ChildNodes)
			{
				XmlElement itemElem = theNode as XmlElement;
				if (itemElem == null || itemElem.Name != XML_ITEM)
				{
					continue;
				}

				int groupIndex = Utils.ReadIntAttribute(itemElem, "Group", -1);
				if (groupIndex < 0 || groupIndex >= theDevice.Groups.Count)
				{
					continue;
				}

				SceneItem theItem = new SceneItem();
				theItem.Item = theDevice.Groups[groupIndex];
				theItem.Value = (byte)Utils.ReadIntAttribute(itemElem, "Value", 0);
				theItem.ColorValue = (ColorValue)TypeDescriptor.GetConverter(typeof(ColorValue)).ConvertFromInvariantString(itemElem.GetAttribute("Color"));
				theItem.SettingFlag = (SettingFlags)Utils.ReadIntAttribute(itemElem, "SettingFlag", 0);
				mItems.Add(theItem);
			}
		}
		#endregion Public methods

		#region Private methods
		/// <summary>
		/// Follows the entries as they come and go and reports every change as "Items".
		/// </summary>
		private void Items_CollectionChanged(object theSender, NotifyCollectionChangedEventArgs theArgs)
		{
			foreach (SceneItem theItem in mObservedItems)
			{
				theItem.PropertyChanged -= Item_PropertyChanged;
			}
			mObservedItems.Clear();

			foreach (SceneItem theItem in mItems)
			{
				theItem.PropertyChanged += Item_PropertyChanged;
				mObservedItems.Add(theItem);
			}

			NotifyPropertyChanged("Items");
		}

		private void Item_PropertyChanged(object theSender, PropertyChangedEventArgs theArgs)
		{
			NotifyPropertyChanged("Items");
		}
		#endregion Private methods

		#region INotifyPropertyChanged
		/// <summary>
		/// Raised when a property of the scene, its item list or one of its items changes.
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
	#endregion Class Scene
}
