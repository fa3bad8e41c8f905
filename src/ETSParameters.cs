namespace Dali.DcaApp
{
	/// <summary>
	/// The gateway's interface object: property ids, commands and their data. The gateway keeps
	/// the same numbers.
	/// </summary>
	public static class ETSParameters
	{
		#region Property ids
		/// <summary>Write [DeviceCommand, Param1, Param2]; the write answers whether it was accepted.</summary>
		public const int PID_COMMAND = 101;
		/// <summary>Write [DeviceExtCommand, Target, ColorVal (4 bytes, MSB first), Index, MembersHi].</summary>
		public const int PID_COMMAND_EXT = 102;
		/// <summary>Read [state, a0, a1] of the last long command.</summary>
		public const int PID_ANSWER = 103;
		/// <summary>Read, index = short address: [present, colour capable, status bits].</summary>
		public const int PID_ECG_INFO = 104;
		/// <summary>Write, index = planned ECG: [short address or 0xFF, group or 0xFF].</summary>
		public const int PID_ECG_CONFIG = 105;
		/// <summary>Write, index = scene: fade time, then per item group, value, R, G, B, setting flag.</summary>
		public const int PID_SCENE = 106;
		/// <summary>Write, index = template: mode, member mask, then per command its fields.</summary>
		public const int PID_TEMPLATE = 107;
		#endregion Property ids

		#region Answer states
		public const byte ANSWER_DONE = 0;
		public const byte ANSWER_BUSY = 1;
		public const byte ANSWER_FAILED = 2;
		#endregion Answer states

		#region Status bits of ECG_INFO
		public const byte STATUS_LAMP_FAILURE = 0x01;
		public const byte STATUS_ECG_FAILURE = 0x02;
		#endregion Status bits of ECG_INFO

		/// <summary>
		/// Value of a short address or group that is not set.
		/// </summary>
		public const byte NONE = 0xFF;

		#region Commands
		/// <summary>
		/// Commands of the COMMAND property.
		/// </summary>
		public enum DeviceCommand : byte
		{
			SetEcgValue = 1,
			SetGroupValue = 2,
			SetAllEcg = 3,
			Blink = 4,
			NewInstallation = 5,
			PostInstallation = 6,
			RemoveShortAdr = 7,
			EasyReplace = 8,
			ConverterInhibit = 9,
			SceneSync = 10,
			ColorSync = 11,
			TestScene = 12
		}

		/// <summary>
		/// Functions of the COMMAND_EXT property; the template functions use the same numbers.
		/// </summary>
		public enum DeviceExtCommand : byte
		{
			SetValue = 0,
			SetColour = 1,
			SyncColour = 2
		}

		/// <summary>
		/// Data of the COMMAND property.
		/// </summary>
		public class CommandProp
		{
			public DeviceCommand Cmd { get; set; }
			public byte Param1 { get; set; }
			public byte Param2 { get; set; }
		}

		/// <summary>
		/// Data of the COMMAND_EXT property. Target 0 addresses the groups of the member mask
		/// (Index low byte, MembersHi high byte), target 2 the group Index.
		/// </summary>
		public class CommandExtProp
		{
			public DeviceExtCommand CmdFunc { get; set; }
			public byte Target { get; set; }
			public uint ColorVal { get; set; }
			public byte Index { get; set; }
			public byte MembersHi { get; set; }
		}
		#endregion Commands
	}
}
