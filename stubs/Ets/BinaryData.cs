// Stand-in for the host's (ETS) binary data store: named byte arrays kept with a device in the project.
using System.Collections.Generic;


namespace Ets
{
	#region Class BinaryData
	/// <summary>
	/// A named block of bytes stored with a device.
	/// </summary>
	public class BinaryData
	{
		/// <summary>
		/// Makes a block named theName holding theData.
		/// </summary>
		public BinaryData(string theName, byte[] theData)
		{
			Name = theName;
			Data = theData;
		}

		/// <summary>
		/// The name the block is stored under.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// The stored bytes.
		/// </summary>
		public byte[] Data { get; set; }
	}
	#endregion Class BinaryData

	#region Class BinaryDataCollection
	/// <summary>
	/// The binary data blocks of a device, by name.
	/// </summary>
	public class BinaryDataCollection
	{
		#region Attributes
		private readonly Dictionary<string, BinaryData> mItems = new Dictionary<string, BinaryData>();
		#endregion Attributes

		#region Properties
		/// <summary>
		/// Number of stored blocks.
		/// </summary>
		public int Count => mItems.Count;

		/// <summary>
		/// The block named theName (null when missing); setting adds or replaces it.
		/// </summary>
		public BinaryData this[string theName]
		{
			get
			{
				BinaryData data;
				return mItems.TryGetValue(theName, out data) ? data : null;
			}
			set
			{
				mItems[theName] = value;
			}
		}
		#endregion Properties
	}
	#endregion Class BinaryDataCollection
}
