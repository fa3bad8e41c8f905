using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using ColorPicker.Base;
using Dali.DcaApp.Localization;

namespace Dali.DcaApp.Templates
{
	#region Class Tpl
	/// <summary>
	/// A template (time program): its commands and the groups it applies to.
	/// </summary>
	public class Tpl : INotifyPropertyChanged
	{
		#region Constants
		private const string XML_COMMAND = "Command";
		#endregion Constants

		#region Attributes
		private readonly int mIndex;
		private string mDescription;
		private int mMode;
		private ushort mMembers;
		private bool mIsDirty;
		private readonly ObservableCollection<TplCmd> mCommands = new ObservableCollection<TplCmd>();
		private readonly List<TplCmd> mObservedCommands = new List<TplCmd>();
		#endregion Attributes

		#region Ctor
		/// <summary>
		/// Template number theIndex (0..15), inactive, without commands or members.
		/// </summary>
		public Tpl(int theIndex)
		{
			mIndex = theIndex;
			mDescription = string.Format(XmlLangDictionary.Get("TEXT_TEMPLATE", "Template {0}"), theIndex + 1);
			mCommands.CollectionChanged += Commands_CollectionChanged;
		}
		#endregion Ctor

		#region Properties
		/// <summary>
		/// Template number (0..15).
		/// </summary>
		public int Index { get { return mIndex; } }

		/// <summary>
		/// Text shown for the template.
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
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// 0 inactive, 1 active.
		/// </summary>
		public int Mode
		{
			get { return mMode; }
			set
			{
				if (mMode != value)
				{
					mMode = value;
					NotifyPropertyChanged();
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// The member groups as a mask (bit g = group g).
		/// </summary>
		public ushort Members
		{
			get { return mMembers; }
			set
			{
				if (mMembers != value)
				{
					mMembers = value;
					NotifyPropertyChanged();
					NotifyPropertyChanged("HasMembers");
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// True when at least one group is a member.
		/// </summary>
		public bool HasMembers { get { return mMembers != 0; } }

		/// <summary>
		/// The commands of the template.
		/// </summary>
		public ObservableCollection<TplCmd> Commands { get { return mCommands; } }

		/// <summary>
		/// True when the template changed since it was last cleared.
		/// </summary>
		public bool IsDirty
		{
			get { return mIsDirty; }
			set
			{
				if (mIsDirty != value)
				{
					mIsDirty = value;
					NotifyPropertyChanged();
				}
			}
		}
		#endregion Properties

		#region Public methods
		/// <summary>
		/// Makes group theIndex a member when theValue is true, else removes it.
		/// </summary>
		public void SetMember(int theIndex, bool? theValue)
		{
			ushort newMembers = theValue == true
				? (ushort)(mMembers | (1 << theIndex))
				: (ushort)(mMembers & ~(1 << theIndex));

			if (newMembers != mMembers)
			{
				mMembers = newMembers;
				MarkDirty();
			}
			NotifyPropertyChanged("Members");
			NotifyPropertyChanged("HasMembers");
		}

		/// <summary>
		/// The member mask as [low byte, high byte].
		/// </summary>
		public byte[] getMemberBytes()
		{
			return new byte[] { (byte)(mMembers & 0xFF), (byte)(mMembers >> 8) };
		}

		/// <summary>
		/// Orders the commands by time (stable, in place).
		/// </summary>
		public void SortByTime()
		{
			Reorder(mCommands.OrderBy(theCmd => theCmd.CmdTime).ToList());
		}

		/// <summary>
		/// Orders the commands by function, then by time (stable, in place).
		/// </summary>
		public void SortByFunc()
		{
			Reorder(mCommands.OrderBy(theCmd => theCmd.CmdFunc).ThenBy(theCmd => theCmd.CmdTime).ToList());
		}

		/// <summary>
		/// The template as an element named like the class ("Tpl").
		/// </summary>
		public XmlElement ToXml(DeviceWrapper theDevice, XmlDocument theDoc)
		{
			XmlElement tplElem = theDoc.CreateElement(GetType().Name);
			tplElem.SetAttribute("Index", mIndex.ToString(CultureInfo.InvariantCulture));
			tplElem.SetAttribute("Description", mDescription ?? string.Empty);
			tplElem.SetAttribute("Mode", mMode.ToString(CultureInfo.InvariantCulture));
			tplElem.SetAttribute("Members", mMembers.ToString(CultureInfo.InvariantCulture));

			foreach (TplCmd theCmd in mCommands)
			{
				XmlElement cmdElem = theDoc.CreateElement(XML_COMMAND);
				cmdElem.SetAttribute("Time", theCmd.CmdTime.ToString("c", CultureInfo.InvariantCulture));
				cmdElem.SetAttribute("Func", ((byte)theCmd.CmdFunc).ToString(CultureInfo.InvariantCulture));
				cmdElem.SetAttribute("Value", theCmd.CmdValue.ToString());
				cmdElem.SetAttribute("ValueFade", ((byte)theCmd.CmdFadeTime.VFadeTime).ToString(CultureInfo.InvariantCulture));
				cmdElem.SetAttribute("ColourFade", ((byte)theCmd.CmdFadeTime.CFadeTime).ToString(CultureInfo.InvariantCulture));
				cmdElem.SetAttribute("Weekdays", ((byte)theCmd.CmdWeekdays).ToString(CultureInfo.InvariantCulture));
				tplElem.AppendChild(cmdElem);
			}

			return tplElem;
		}

		/// <summary>
		/// Reads description, mode, members and commands from theElement into this template (the
		/// index is kept) and brings the device's command count up to date.
		/// </summary>
		public void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
		{
			int oldCount = mCommands.Count;

			if (theElement.HasAttribute("Description"))
			{
				Description = theElement.GetAttribute("Description");
			}
			Mode = Utils.ReadIntAttribute(theElement, "Mode", 0);
			Members = (ushort)Utils.ReadIntAttribute(theElement, "Members", 0);

			mCommands.Clear();
			foreach (XmlNode theNode in theElement.ChildNodes)
			{
				XmlElement cmdElem = theNode as XmlElement;
				if (cmdElem == null || cmdElem.Name != XML_COMMAND)
				{
					continue;
				}

				TplCmd theCmd = new TplCmd(mIndex, (TplFunc)Utils.ReadIntAttribute(cmdElem, "Func", 0));
				TimeSpan theTime;
				if (TimeSpan.TryParse(cmdElem.GetAttribute("Time"), CultureInfo.InvariantCulture, out theTime))
				{
					theCmd.CmdTime = theTime;
				}
				theCmd.CmdValue = (ColorValue)TypeDescriptor.GetConverter(typeof(ColorValue)).ConvertFromInvariantString(cmdElem.GetAttribute("Value"));
				theCmd.setFadeTime((ValueFadeIn)Utils.ReadIntAttribute(cmdElem, "ValueFade", 0));
				theCmd.setFadeTime((ColourFadeIn)Utils.ReadIntAttribute(cmdElem, "ColourFade", 0));
				theCmd.setWeekdays(Utils.ReadIntAttribute(cmdElem, "Weekdays", 0));
				mCommands.Add(theCmd);
			}

			theDevice.UpdateTplCmdCount(mCommands.Count - oldCount, false);
		}
		#endregion Public methods

		#region Private methods
		/// <summary>
		/// Moves the commands into theOrder without replacing the collection.
		/// </summary>
		private void Reorder(List<TplCmd> theOrder)
		{
			for (int i = 0; i < theOrder.Count; i++)
			{
				int current = mCommands.IndexOf(theOrder[i]);
				if (current != i)
				{
					mCommands.Move(current, i);
				}
			}
		}

		/// <summary>
		/// Marks the template dirty and tells listeners.
		/// </summary>
		private void MarkDirty()
		{
			mIsDirty = true;
			NotifyPropertyChanged("IsDirty");
		}

		/// <summary>
		/// Follows the commands as they come and go, so that their changes mark the template dirty.
		/// </summary>
		private void Commands_CollectionChanged(object theSender, NotifyCollectionChangedEventArgs theArgs)
		{
			foreach (TplCmd theCmd in mObservedCommands)
			{
				theCmd.PropertyChanged -= Command_PropertyChanged;
			}
			mObservedCommands.Clear();

			foreach (TplCmd theCmd in mCommands)
			{
				theCmd.PropertyChanged += Command_PropertyChanged;
				mObservedCommands.Add(theCmd);
			}

			NotifyPropertyChanged("Commands");
			MarkDirty();
		}

		private void Command_PropertyChanged(object theSender, PropertyChangedEventArgs theArgs)
		{
			NotifyPropertyChanged("Commands");
			MarkDirty();
		}
		#endregion Private methods

		#region INotifyPropertyChanged
		/// <summary>
		/// Raised when a property of the template changes.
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
	#endregion Class Tpl
}
