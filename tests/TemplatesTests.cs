/*
 * Exercises the template editing, testing, download and XML import/export paths of DeviceWrapper
 * against a GatewayFixture. The private helpers repeat the steps named in each test's summary:
 * they edit ActiveTemplate's command list and then adjust the device-wide TplCmdCount by hand.
 * Tests that send commands read the result back from the fixture's gateway ballasts or stored
 * template bytes, so the order of setup calls matters.
 */
using System;
using System.Linq;
using System.Xml;
using ColorPicker.Base;
using Dali.DcaApp.Localization;
using Dali.DcaApp.Templates;
using Xunit;

namespace Dali.DcaApp.Tests
{
	public class TemplatesTests
	{
		private static bool CanAdd(DeviceWrapper dev)
		{
			// Same as TplCmdCount < MAX_TPL_COMMANDS: one below the limit still allows an add, and
			// at the limit it returns false.
			return dev.TplCmdCount <= DeviceWrapper.MAX_TPL_COMMANDS - 1;
		}

		private static TplCmd Add(DeviceWrapper dev)
		{
			TplCmd tplCmd = new TplCmd(dev.ActiveTemplate.Index, TplFunc.SetValue);
			// 127 sets all seven low bits of the weekday mask.
			tplCmd.setWeekdays(127);
			dev.ActiveTemplate.Commands.Add(tplCmd);
			// TplCmdCount is a device-wide total over all templates and is kept in step only by
			// these calls, so each list change must be paired with one or CanAdd and the count
			// assertions drift.
			dev.UpdateTplCmdCount(1, false);
			return tplCmd;
		}

		private static TplCmd Insert(DeviceWrapper dev, TplCmd theSelected)
		{
			// The new command takes the selected command's position and pushes it down one, which
			// is why the first test expects inserted before first.
			int nIndex = dev.ActiveTemplate.Commands.IndexOf(theSelected);
			TplCmd tplCmd = new TplCmd(dev.ActiveTemplate.Index, TplFunc.SetValue);
			tplCmd.setWeekdays(127);
			dev.ActiveTemplate.Commands.Insert(nIndex, tplCmd);
			dev.UpdateTplCmdCount(1, false);
			return tplCmd;
		}

		private static TplCmd Copy(DeviceWrapper dev, TplCmd theSelected)
		{
			// The clone is appended at the end of the active template, which may differ from the
			// template holding theSelected, as in the limit test.
			TplCmd tplCmd = theSelected.Clone();
			dev.ActiveTemplate.Commands.Add(tplCmd);
			dev.UpdateTplCmdCount(1, false);
			return tplCmd;
		}

		private static void Delete(DeviceWrapper dev, TplCmd theSelected)
		{
			// The count drops only when Remove actually found the command, so deleting the same
			// command twice lowers it once.
			if (dev.ActiveTemplate.Commands.Remove(theSelected))
			{
				dev.UpdateTplCmdCount(-1, false);
			}
		}

		private static bool TestOnMembers(DeviceWrapper dev, TplCmd theCmd)
		{
			// SyncColour is never sent as a test, and a null group makes validation check the
			// active template's member groups; either case returns false without sending anything.
			if (theCmd.CmdFunc == TplFunc.SyncColour || !dev.ValidateTplFunc4Group(theCmd, null))
			{
				return false;
			}
			using (DeviceConnection connection = dev.LConnection)
			{
				// Two bytes of member bits: groups 1 and 9 give {2, 2}, bit 1 of the first byte
				// for group 1 and bit 1 of the second for group 9. Target 0 addresses these
				// members, and CmdFunc is cast straight to DeviceExtCommand, so the two enums must
				// share numeric values.
				byte[] nibbles = dev.ActiveTemplate.getMemberBytes();
				return dev.SendCommand(new ETSParameters.CommandExtProp { CmdFunc = (ETSParameters.DeviceExtCommand)theCmd.CmdFunc, Target = 0, ColorVal = Utils.ColorToProperty(theCmd.CmdValue), Index = nibbles[0], MembersHi = nibbles[1] }, connection);
			}
		}

		private static bool TestOnGroup(DeviceWrapper dev, TplCmd theCmd, int theGroup)
		{
			if (theCmd.CmdFunc == TplFunc.SyncColour || !dev.ValidateTplFunc4Group(theCmd, dev.Groups[theGroup]))
			{
				return false;
			}
			using (DeviceConnection connection = dev.LConnection)
			{
				// Target 2 addresses a single group whose number travels in Index, so MembersHi is
				// unused and zero.
				return dev.SendCommand(new ETSParameters.CommandExtProp { CmdFunc = (ETSParameters.DeviceExtCommand)theCmd.CmdFunc, Target = 2, ColorVal = Utils.ColorToProperty(theCmd.CmdValue), Index = (byte)theGroup, MembersHi = 0 }, connection);
			}
		}

		/// <summary>Add, Insert, Copy and Delete keep the device-wide TplCmdCount.</summary>
		[Fact]
		public void AddInsertCopyDelete_KeepTplCmdCount()
		{
			DeviceWrapper dev = new GatewayFixture().Device;
			TplCmd first = Add(dev);
			TplCmd inserted = Insert(dev, first);
			TplCmd copy = Copy(dev, first);
			// Switching templates before the fourth Add shows the count spans templates: three in
			// template 0 plus one in template 1 gives 4.
			dev.ActiveTemplate = dev.Templates[1];
			Add(dev);
			Assert.Equal(new[] { inserted, first, copy }, dev.Templates[0].Commands);
			Assert.Equal(4, dev.TplCmdCount);

			dev.ActiveTemplate = dev.Templates[0];
			Delete(dev, first);

			Assert.Equal(new[] { inserted, copy }, dev.Templates[0].Commands);
			Assert.Equal(3, dev.TplCmdCount);
		}

		/// <summary>Adding stops at MAX_TPL_COMMANDS over all templates, and a delete allows one more.</summary>
		[Fact]
		public void Add_AtMaxTplCommands_IsStopped()
		{
			DeviceWrapper dev = new GatewayFixture().Device;
			// Fills template 0 with 100 commands, and then template 1 takes copies until the
			// device-wide limit, so it ends with MAX_TPL_COMMANDS - 100.
			for (int i = 0; i < 100; i++)
			{
				Add(dev);
			}
			dev.ActiveTemplate = dev.Templates[1];
			while (CanAdd(dev))
			{
				Copy(dev, dev.Templates[0].Commands[0]);
			}

			Assert.Equal(DeviceWrapper.MAX_TPL_COMMANDS, dev.TplCmdCount);
			Assert.Equal(DeviceWrapper.MAX_TPL_COMMANDS - 100, dev.Templates[1].Commands.Count);
			Delete(dev, dev.Templates[1].Commands[0]);
			Assert.True(CanAdd(dev));
		}

		/// <summary>Sort by time and Sort by function.</summary>
		[Fact]
		public void Sort_ByTimeThenByFunction_OrdersCommands()
		{
			DeviceWrapper dev = new GatewayFixture().Device;
			TplCmd colour = Add(dev);
			colour.CmdFunc = TplFunc.SetColour;
			colour.CmdTime = new TimeSpan(8, 0, 0);
			TplCmd evening = Add(dev);
			evening.CmdTime = new TimeSpan(18, 0, 0);
			TplCmd morning = Add(dev);
			morning.CmdTime = new TimeSpan(6, 0, 0);

			// Times 6:00, 8:00 and 18:00 give morning, colour, evening.
			dev.ActiveTemplate.SortByTime();
			Assert.Equal(new[] { morning, colour, evening }, dev.ActiveTemplate.Commands);

			// The two SetValue commands come before SetColour and keep their time order, so
			// sorting by function leaves equal functions in their existing order.
			dev.ActiveTemplate.SortByFunc();
			Assert.Equal(new[] { morning, evening, colour }, dev.ActiveTemplate.Commands);
		}

		/// <summary>Members set with SetMember (TplMember_Click) give the member bytes.</summary>
		[Fact]
		public void SetMember_Groups1And9_GiveMemberBytes()
		{
			Tpl tpl = new GatewayFixture().Device.ActiveTemplate;
			tpl.SetMember(1, true);
			tpl.SetMember(9, true);
			Assert.Equal(new byte[] { 2, 2 }, tpl.getMemberBytes());
			Assert.True(tpl.HasMembers);

			tpl.SetMember(1, false);
			tpl.SetMember(9, false);
			Assert.Equal(new byte[] { 0, 0 }, tpl.getMemberBytes());
			Assert.False(tpl.HasMembers);
		}

		/// <summary>Test on the template's members (CmdTest_Execute, target 0).</summary>
		[Fact]
		public void TestOnMembers_SetValue50_ReachesMemberBallastsOnly()
		{
			// Commissions three ballasts tied to groups 1, 9 and 3; only groups 1 and 9 become
			// members, so the third ballast must stay at 0.
			GatewayFixture fixture = ScenesTests.Commissioned(new[] { 1, 9, 3 }, true, true, true);
			DeviceWrapper dev = fixture.Device;
			dev.ActiveTemplate.SetMember(1, true);
			dev.ActiveTemplate.SetMember(9, true);
			TplCmd cmd = Add(dev);
			cmd.CmdValue = new ColorValue(50);

			Assert.True(TestOnMembers(dev, cmd));

			Assert.Equal(new byte[] { 127, 127, 0 }, fixture.Gateway.Ballasts.Select(b => b.Level));
		}

		/// <summary>Test on one group (CmdGroupTest_Execute, target 2).</summary>
		[Fact]
		public void TestOnGroup_SetColour_ReachesThatGroupOnly()
		{
			GatewayFixture fixture = ScenesTests.Commissioned(new[] { 1, 9, 3 }, true, true, true);
			DeviceWrapper dev = fixture.Device;
			TplCmd cmd = Add(dev);
			cmd.CmdFunc = TplFunc.SetColour;
			cmd.CmdValue = new ColorValue(0x12, 0x34, 0x56);

			Assert.True(TestOnGroup(dev, cmd, 9));

			// Only the second ballast, in group 9, takes the colour.
			Assert.Equal(new uint[] { 0, 0x123456, 0 }, fixture.Gateway.Ballasts.Select(b => b.Colour));
		}

		/// <summary>Download (Download_Click) programs the templates and clears the dirty flag.</summary>
		[Fact]
		public void Download_ProgramsTemplates_ClearsDirty()
		{
			GatewayFixture fixture = new GatewayFixture();
			DeviceWrapper dev = fixture.Device;
			dev.ActiveTemplate = dev.Templates[2];
			dev.ActiveTemplate.Mode = 1;
			dev.ActiveTemplate.SetMember(1, true);
			dev.ActiveTemplate.SetMember(9, true);
			TplCmd cmd = Add(dev);
			cmd.CmdFunc = TplFunc.SetColour;
			cmd.CmdTime = new TimeSpan(7, 30, 0);
			cmd.CmdValue = new ColorValue(1, 2, 3);
			cmd.setWeekdays(17);
			cmd.setFadeTime(ValueFadeIn.Fade2_0s);
			cmd.setFadeTime(ColourFadeIn.Fade5s);
			Assert.True(dev.HasDirtyTemplate);

			// Templates are written over Connection, then ColorSync goes over LConnection.
			// HasDirtyTemplate is cleared only when the send succeeds and WaitForAnswer returns
			// true within its 180 limit, reporting progress through the view model.
			using (DeviceConnection theConnection = dev.Connection)
			{
				dev.WriteTemplates(theConnection, fixture.ViewModel);
			}
			using (DeviceConnection connection3 = dev.LConnection)
			{
				if (dev.SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.ColorSync, Param1 = 0, Param2 = 0 }, connection3) &&
					dev.WaitForAnswer(connection3, 180, fixture.ViewModel, XmlLangDictionary.Get("PROGRESS_PROGTPL", "Programming template...{0}")))
				{
					dev.HasDirtyTemplate = false;
				}
			}

			Assert.False(dev.HasDirtyTemplate);
			Assert.Equal("Programming template...16", fixture.ViewModel.ProgressText);
			// The bytes the gateway stored for template 2 after the write.
			Assert.Equal(new byte[] { 1, 2, 2, 1, 7, 30, 17, 0, 1, 2, 3, 4, 5 }, fixture.Gateway.Templates[2]);
		}

		/// <summary>Export (CmdExport_Execute) then Import into another template (CmdImport_Execute).</summary>
		[Fact]
		public void ExportImport_OtherTemplate_SameCommandsAndCount()
		{
			DeviceWrapper dev = new GatewayFixture().Device;
			TplCmd morning = Add(dev);
			morning.CmdTime = new TimeSpan(6, 5, 0);
			morning.CmdValue = new ColorValue(75);
			morning.setFadeTime(ValueFadeIn.Fade90_5s);
			TplCmd night = Add(dev);
			night.CmdFunc = TplFunc.SetColour;
			night.CmdTime = new TimeSpan(21, 15, 0);
			night.CmdValue = new ColorValue(9, 8, 7);
			night.setFadeTime(ColourFadeIn.Fade30s);
			night.setWeekdays(96);
			XmlDocument export = new XmlDocument();
			export.AppendChild(dev.ActiveTemplate.ToXml(dev, export));
			dev.ActiveTemplate = dev.Templates[1];
			Add(dev);

			// A null XmlResolver stops external resources from being resolved while the exported
			// text is reloaded.
			XmlDocument doc = new XmlDocument { XmlResolver = null };
			doc.LoadXml(export.OuterXml);
			// The root element name must equal the runtime type name of the template.
			Assert.Equal(dev.ActiveTemplate.GetType().Name, doc.DocumentElement.Name);
			// Template 1 held one command before the import, and a total of 4 afterwards shows the
			// import replaced it with the two imported commands and adjusted TplCmdCount: 2 + 2.
			dev.ActiveTemplate.InitWithXml(dev, doc.DocumentElement);
			dev.ActiveTemplate.IsDirty = true;

			Assert.Equal(Describe(dev.Templates[0]), Describe(dev.Templates[1]));
			Assert.Equal(4, dev.TplCmdCount);
		}

		private static string Describe(Tpl theTpl)
		{
			// Commands are compared by their fields, because imported commands are new objects and
			// not the originals.
			return string.Join("|", theTpl.Commands.Select(c => $"{c.CmdTime} {c.CmdFunc} {c.CmdValue} {c.CmdFadeTime.VFadeTime} {c.CmdFadeTime.CFadeTime} {c.CmdWeekdays}"));
		}

		/// <summary>The fade-time combos select by position in Enum.GetValues order.</summary>
		[Fact]
		public void EnumToIndex_FadeTimes_GiveComboPositions()
		{
			// Indices follow each value's position in Enum.GetValues order, so Fade5s sits fourth
			// among the colour fade values.
			Assert.Equal(0, TplUtils.CEnum2Index(ColourFadeIn.NoFade));
			Assert.Equal(3, TplUtils.CEnum2Index(ColourFadeIn.Fade5s));
			Assert.Equal(6, TplUtils.CEnum2Index(ColourFadeIn.Fade60s));
			Assert.Equal(1, TplUtils.VEnum2Index(ValueFadeIn.Fade0_7s));
			Assert.Equal(15, TplUtils.VEnum2Index(ValueFadeIn.Fade90_5s));
		}

		/// <summary>A colour function needs a colour ECG in the group, or in a member group of the active template.</summary>
		[Fact]
		public void ValidateTplFunc4Group_ColourFunction_NeedsColourEcg()
		{
			// Group 1 gets a colour ECG and group 2 does not, as the assertions below show. A
			// value function passes in either group.
			DeviceWrapper dev = ScenesTests.Commissioned(new[] { 1, 2 }, true, false).Device;
			TplCmd colour = new TplCmd(0, TplFunc.SetColour);
			TplCmd value = new TplCmd(0, TplFunc.SetValue);

			Assert.False(dev.ValidateTplFunc4Group(colour, dev.Groups[2]));
			Assert.True(dev.ValidateTplFunc4Group(colour, dev.Groups[1]));
			Assert.True(dev.ValidateTplFunc4Group(value, dev.Groups[2]));

			dev.ActiveTemplate.SetMember(2, true);
			// With only group 2 as a member the colour function fails; adding group 1 is enough,
			// so one colour-capable member group suffices.
			Assert.False(dev.ValidateTplFunc4Group(colour, null));
			dev.ActiveTemplate.SetMember(1, true);
			Assert.True(dev.ValidateTplFunc4Group(colour, null));
		}
	}
}
