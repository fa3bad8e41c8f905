namespace Dali.DcaApp
{
	/// <summary>
	/// A planned ECG: the group it belongs to and the device ECG assigned to it.
	/// </summary>
	public class ECG : ControllerItem
	{
		#region Attributes
		private Group mGroup;
		private DevECG mDeviceEcg;
		#endregion Attributes

		public ECG(int theIndex) : base(theIndex)
		{
		}

		#region Properties
		/// <summary>
		/// The group, or null. Both the old and the new group announce a change of their ECGs.
		/// </summary>
		public Group Group
		{
			get
			{
				return mGroup;
			}

			internal set
			{
				Group oldGroup = mGroup;
				mGroup = value;
				oldGroup?.NotifyEcgsChanged();
				mGroup?.NotifyEcgsChanged();
				NotifyPropertyChanged();
				NotifyPropertyChanged(nameof(HasGroup));
			}
		}

		public bool HasGroup { get { return mGroup != null; } }

		/// <summary>
		/// The device ECG found on the DALI line that is assigned to this ECG, or null.
		/// </summary>
		public DevECG DeviceEcg
		{
			get
			{
				return mDeviceEcg;
			}

			internal set
			{
				mDeviceEcg = value;
				NotifyPropertyChanged();
				NotifyPropertyChanged(nameof(IsAssigned));
			}
		}

		public bool IsAssigned { get { return mDeviceEcg != null; } }
		#endregion Properties

		public override string ToString()
		{
			return "ECG " + (Index + 1);
		}
	}
}
