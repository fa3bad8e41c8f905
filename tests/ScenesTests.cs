/*
 * Covers scene editing and transfer as the scene view drives them. Commissioned builds a fixture
 * whose ECGs are grouped, assigned and written to the gateway. Download, TestScene and
 * ApplySettings repeat the view's command bodies, each on its own connection. The tests then check
 * the dirty flag, the footer text, and the levels and colours the simulated ballasts end up with.
 */
using System.Collections.Generic;
using System.Linq;
using ColorPicker.Base;
using Dali.DcaApp.Localization;
using Dali.DcaApp.Scenes;
using Dali.DcaApp.Templates;
using Xunit;

namespace Dali.DcaApp.Tests
{
	public class ScenesTests
	{
		/// <summary>Ballast i becomes ECG i in group theGroups[i], commissioned on the gateway.</summary>
		internal static GatewayFixture Commissioned(int[] theGroups, params bool[] theColorCapable)
		{
			// Adds one ballast per bool. theGroups must not be longer than that, since found is
			// indexed by the same counter.
			GatewayFixture fixture = new GatewayFixture(theColorCapable);
			fixture.Synchronize();
			DeviceWrapper device = fixture.Device;
			// Copied first because AssignEcg takes a device ECG out of DeviceECGs, which would
			// shift the indexes during the loop.
			List<DevECG> found = device.DeviceECGs.ToList();
			for (int i = 0; i < theGroups.Length; i++)
			{
				device.Groups[theGroups[i]].AddECG(device.ECGs[i]);
				device.AssignEcg(device.ECGs[i], found[i]);
			}
			using (DeviceConnection connection = device.Connection)
			{
				device.Commissioning(connection, fixture.ViewModel);
			}
			return fixture;
		}

		private static void Download(GatewayFixture theFixture)
		{
			DeviceWrapper dev = theFixture.Device;
			using (DeviceConnection conn = dev.Connection)
			{
				// Scene data is written first; the SceneSync command then has the gateway program
				// it. The scene is marked clean only when that command is accepted and
				// WaitForAnswer succeeds within 3 * 60.
				dev.WriteScenes(conn, theFixture.ViewModel, true);
			}
			using (DeviceConnection conn = dev.LConnection)
			{
				if (dev.SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.SceneSync, Param1 = 0, Param2 = 0 }, conn) &&
					dev.WaitForAnswer(conn, 3 * 60, theFixture.ViewModel, XmlLangDictionary.Get("PROGRESS_PROGSCENE", "Programming scene...{0}")))
				{
					dev.HasDirtyScene = false;
				}
			}
		}

		private static bool TestScene(DeviceWrapper dev)
		{
			using (DeviceConnection conn = dev.LConnection)
			{
				return dev.SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.TestScene, Param1 = (byte)dev.ActiveScene.Index, Param2 = 0 }, conn);
			}
		}

		private static void ApplySettings(DeviceWrapper dev, SceneItem theItem)
		{
			using (DeviceConnection conn = dev.LConnection)
			{
				// KeepValue skips the level, so the ballast keeps what it had.
				if (theItem.SettingFlag != SettingFlags.KeepValue)
				{
					dev.SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.SetGroupValue, Param1 = (byte)theItem.ItemIndex, Param2 = theItem.Value }, conn);
				}
				// Colour is sent only when it is not kept, the item is a colour item, and its
				// colour type is RGB or later in ColorValueType.
				if (theItem.SettingFlag != SettingFlags.KeepColor && theItem.IsColorItem && theItem.ColorValue.CurrentType >= ColorValueType.RGB)
				{
					dev.SendCommand(new ETSParameters.CommandExtProp { CmdFunc = Utils.ToDeviceExtCommand(theItem.ColorValue.CurrentType), Target = 2, ColorVal = Utils.ColorToProperty(theItem.ColorValue), Index = (byte)theItem.ItemIndex, MembersHi = 0 }, conn);
				}
			}
		}

		/// <summary>Dropping a group into the scene (DataGrid_Drop).</summary>
		[Fact]
		public void DropGroup_AddsItem_MarksSceneDirty()
		{
			DeviceWrapper dev = new GatewayFixture(false).Device;
			Assert.False(dev.HasDirtyScene);

			// Adding to Items alone marks the scene dirty; ItemIndex comes from the group.
			dev.ActiveScene.Items.Add(new SceneItem { Item = dev.Groups[2] });

			Assert.Equal(2, Assert.Single(dev.ActiveScene.Items).ItemIndex);
			Assert.True(dev.ActiveScene.CanExecute);
			Assert.True(dev.HasDirtyScene);
		}

		/// <summary>Download (TransmitSceneData) then Test (ExecuteSceneTest), which keeps a KeepValue item's level; Test before any download is refused.</summary>
		[Fact]
		public void DownloadThenTest_PutsStoredLevelOnGroupBallasts()
		{
			// Ballast 0 is in group 0, and ballast 1, which is colour capable, is in group 1.
			GatewayFixture fixture = Commissioned(new[] { 0, 1 }, false, true);
			DeviceWrapper dev = fixture.Device;
			dev.ActiveScene = dev.Scenes[3];
			dev.ActiveScene.Items.Add(new SceneItem { Item = dev.Groups[0], Value = 200 });
			dev.ActiveScene.Items.Add(new SceneItem { Item = dev.Groups[1], Value = 80, ColorValue = new ColorValue(0, 0, 255), SettingFlag = SettingFlags.KeepValue });

			// Nothing has been downloaded yet, so the test scene is refused and the level stays 0.
			Assert.False(TestScene(dev));
			Assert.Equal(0, fixture.Gateway.Ballasts[0].Level);

			Download(fixture);
			Assert.False(dev.HasDirtyScene);
			Assert.Equal("Programming scene...16", fixture.ViewModel.ProgressText);

			Assert.True(TestScene(dev));
			Assert.Equal(200, fixture.Gateway.Ballasts[0].Level);
			// The KeepValue item leaves ballast 1 at 0 despite Value 80, yet its colour 0,0,255
			// arrives packed as 0x0000FF.
			Assert.Equal(0, fixture.Gateway.Ballasts[1].Level);
			Assert.Equal(0x0000FFu, fixture.Gateway.Ballasts[1].Colour);
		}

		/// <summary>Apply settings (ApplySceneSettings) with SetBoth, KeepValue and KeepColor on a colour item.</summary>
		[Fact]
		public void ApplySettings_ColourItem_HonoursKeepValueAndKeepColor()
		{
			GatewayFixture fixture = Commissioned(new[] { 0 }, true);
			DeviceWrapper dev = fixture.Device;
			Ets.Ballast ballast = fixture.Gateway.Ballasts[0];
			SceneItem item = new SceneItem { Item = dev.Groups[0] };
			dev.ActiveScene.Items.Add(item);
			Assert.True(item.IsColorItem);
			// A new item on a colour capable group starts out white.
			Assert.Equal(new ColorValue(255, 255, 255), item.ColorValue);

			item.Value = 100;
			ApplySettings(dev, item);
			Assert.Equal(100, ballast.Level);
			Assert.Equal(0xFFFFFFu, ballast.Colour);

			item.SettingFlag = SettingFlags.KeepValue;
			item.Value = 50;
			item.ColorValue = new ColorValue(0, 255, 0);
			ApplySettings(dev, item);
			// With KeepValue, the level stays 100 while the colour moves to green, 0x00FF00.
			Assert.Equal(100, ballast.Level);
			Assert.Equal(0x00FF00u, ballast.Colour);

			item.SettingFlag = SettingFlags.KeepColor;
			item.Value = 30;
			item.ColorValue = new ColorValue(0, 0, 255);
			ApplySettings(dev, item);
			Assert.Equal(30, ballast.Level);
			// With KeepColor, the level becomes 30 and the colour stays green.
			Assert.Equal(0x00FF00u, ballast.Colour);
		}

		/// <summary>Delete item (CmdDeleteItem_Execute) after a download makes the scene dirty again.</summary>
		[Fact]
		public void DeleteItem_RemovesSelected_MarksSceneDirty()
		{
			DeviceWrapper dev = new GatewayFixture(false).Device;
			SceneItem kept = new SceneItem { Item = dev.Groups[0] };
			SceneItem selected = new SceneItem { Item = dev.Groups[1] };
			dev.ActiveScene.Items.Add(kept);
			dev.ActiveScene.Items.Add(selected);
			// Cleared so that the next assertion shows Remove itself sets the flag again.
			dev.HasDirtyScene = false;

			dev.ActiveScene.Items.Remove(selected);

			Assert.Same(kept, Assert.Single(dev.ActiveScene.Items));
			Assert.True(dev.HasDirtyScene);
		}
	}
}
