using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ColorPicker.Base;

namespace Dali.DcaApp.Templates
{
	#region Class TplFadeTime
	/// <summary>
	/// Both fade codes of a template command; ToString shows the one that applies to its function.
	/// </summary>
	public class TplFadeTime
	{
		#region Attributes
		private readonly ColourFadeIn mCFadeTime;
		private readonly ValueFadeIn mVFadeTime;
		private readonly bool mIsColour;
		#endregion Attributes

		#region Ctor
		/// <summary>
		/// Holds both fade codes; theIsColour tells which one applies.
		/// </summary>
		public TplFadeTime(ColourFadeIn theCFadeTime, ValueFadeIn theVFadeTime, bool theIsColour)
		{
			mCFadeTime = theCFadeTime;
			mVFadeTime = theVFadeTime;
			mIsColour = theIsColour;
		}
		#endregion Ctor

		#region Properties
		/// <summary>
		/// Fade time used by a colour function.
		/// </summary>
		public ColourFadeIn CFadeTime { get { return mCFadeTime; } }

		/// <summary>
		/// Fade time used by a value function.
		/// </summary>
		public ValueFadeIn VFadeTime { get { return mVFadeTime; } }
		#endregion Properties

		#region Public methods
		/// <summary>
		/// The fade time that applies: the colour fade for a colour function, else the value fade.
		/// </summary>
		public override string ToString()
		{
			return mIsColour ? mCFadeTime.ToString() : mVFadeTime.ToString();
		}
		#endregion Public methods
	}
	#endregion Class TplFadeTime

	#region Class TplCmd
	/// <summary>
	/// One command of a template: when it runs, what it does, its value or colour and fade times.
	/// </summary>
	public class TplCmd : INotifyPropertyChanged
	{
		#region Attributes
		private readonly int mTplIndex;
		private TimeSpan mCmdTime;
		private TplFunc mCmdFunc;
		private ColorValue mCmdValue;
		private ColourFadeIn mCFadeTime;
		private ValueFadeIn mVFadeTime;
		private Weekdays mCmdWeekdays;
		#endregion Attributes

		#region Ctor
		/// <summary>
		/// A command of template theTplIndex with function theFunc; its value is 0, or white for a
		/// colour function.
		/// </summary>
		public TplCmd(int theTplIndex, TplFunc theFunc)
		{
			mTplIndex = theTplIndex;
			mCmdFunc = theFunc;
			mCmdTime = TimeSpan.Zero;
			mCFadeTime = ColourFadeIn.NoFade;
			mVFadeTime = ValueFadeIn.NoFade;
			mCmdValue = IsColorFunc ? new ColorValue(255, 255, 255) : new ColorValue(0);
		}
		#endregion Ctor

		#region Properties
		/// <summary>
		/// Index of the template this command belongs to.
		/// </summary>
		public int TplIndex { get { return mTplIndex; } }

		/// <summary>
		/// Time of day at which the command runs.
		/// </summary>
		public TimeSpan CmdTime
		{
			get { return mCmdTime; }
			set
			{
				if (mCmdTime != value)
				{
					mCmdTime = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Function of the command. Switching between a colour and a value function also switches
		/// the value between RGB white and 0.
		/// </summary>
		public TplFunc CmdFunc
		{
			get { return mCmdFunc; }
			set
			{
				if (mCmdFunc == value)
				{
					return;
				}

				bool wasColour = IsColorFunc;
				mCmdFunc = value;
				NotifyPropertyChanged();

				if (wasColour != IsColorFunc)
				{
					NotifyPropertyChanged("IsColorFunc");
					NotifyPropertyChanged("CmdFadeTime");
				}

				bool isRgb = mCmdValue != null && mCmdValue.CurrentType == ColorValueType.RGB;
				if (IsColorFunc && !isRgb)
				{
					CmdValue = new ColorValue(255, 255, 255);
				}
				else if (!IsColorFunc && isRgb)
				{
					CmdValue = new ColorValue(0);
				}
			}
		}

		/// <summary>
		/// True when the function sets a colour.
		/// </summary>
		public bool IsColorFunc { get { return mCmdFunc == TplFunc.SetColour; } }

		/// <summary>
		/// The value: a percentage 0..100 (None) or an RGB colour.
		/// </summary>
		public ColorValue CmdValue
		{
			get { return mCmdValue; }
			set
			{
				if (!Equals(mCmdValue, value))
				{
					mCmdValue = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Both fade codes; set them with setFadeTime.
		/// </summary>
		public TplFadeTime CmdFadeTime
		{
			get { return new TplFadeTime(mCFadeTime, mVFadeTime, IsColorFunc); }
		}

		/// <summary>
		/// Days on which the command runs.
		/// </summary>
		public Weekdays CmdWeekdays
		{
			get { return mCmdWeekdays; }
			set
			{
				if (mCmdWeekdays != value)
				{
					mCmdWeekdays = value;
					NotifyPropertyChanged();
				}
			}
		}
		#endregion Properties

		#region Public methods
		/// <summary>
		/// Sets the colour fade time.
		/// </summary>
		public void setFadeTime(ColourFadeIn theFadeTime)
		{
			if (mCFadeTime != theFadeTime)
			{
				mCFadeTime = theFadeTime;
				NotifyPropertyChanged("CmdFadeTime");
			}
		}

		/// <summary>
		/// Sets the value fade time.
		/// </summary>
		public void setFadeTime(ValueFadeIn theFadeTime)
		{
			if (mVFadeTime != theFadeTime)
			{
				mVFadeTime = theFadeTime;
				NotifyPropertyChanged("CmdFadeTime");
			}
		}

		/// <summary>
		/// Sets the weekdays from their bit mask (127 = every day).
		/// </summary>
		public void setWeekdays(int theValue)
		{
			CmdWeekdays = (Weekdays)theValue;
		}

		/// <summary>
		/// A copy of this command (same template index, time, function, value, fades, weekdays).
		/// </summary>
		public TplCmd Clone()
		{
			TplCmd theCopy = new TplCmd(mTplIndex, mCmdFunc);
			theCopy.mCmdTime = mCmdTime;
			theCopy.mCmdValue = mCmdValue;
			theCopy.mCFadeTime = mCFadeTime;
			theCopy.mVFadeTime = mVFadeTime;
			theCopy.mCmdWeekdays = mCmdWeekdays;
			return theCopy;
		}
		#endregion Public methods

		#region INotifyPropertyChanged
		/// <summary>
		/// Raised when a property of the command changes.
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
	#endregion Class TplCmd
}
