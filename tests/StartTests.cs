/*
 * Checks the start-up and shutdown paths. It saves the device into the host's BinaryDatas and
 * reads it back into a new wrapper, checks that ProgressTask reports reach the footer, and tests
 * XmlLangDictionary lookups by UI culture with a language file written beside the assembly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using ColorPicker.Base;
using Dali.DcaApp.Localization;
using Dali.DcaApp.Scenes;
using Dali.DcaApp.Templates;
using Xunit;

namespace Dali.DcaApp.Tests
{
	public class StartTests
	{
		/// <summary>Open, change, Close (Save) and open again: the device data comes back from BinaryDatas, loaded as LoadProjectData does.</summary>
		[Fact]
		public void SaveAndOpen_RestoresEcgsGroupsScenesTemplates()
		{
			// Three ballasts, the middle one colour capable. Assigning its device ECG lets the
			// reload check that the flag survives.
			GatewayFixture fixture = new GatewayFixture(false, true, false);
			DeviceWrapper device = fixture.Device;
			fixture.Synchronize();
			device.AssignEcg(device.ECGs[3], device.DeviceECGs[1]);
			device.Groups[2].AddECG(device.ECGs[3]);
			device.Groups[5].AddECG(device.ECGs[7]);
			device.Scenes[4].Items.Add(new SceneItem { Item = device.Groups[2], Value = 200, ColorValue = new ColorValue(10, 20, 30), SettingFlag = SettingFlags.KeepValue });
			Tpl tpl = device.Templates[1];
			tpl.Mode = 1;
			tpl.SetMember(2, true);
			tpl.SetMember(5, true);
			// UpdateTplCmdCount follows each Add, so TplCmdCount is 2 after both.
			tpl.Commands.Add(new TplCmd(1, TplFunc.SetColour) { CmdTime = new TimeSpan(7, 30, 0), CmdValue = new ColorValue(1, 2, 3) });
			device.UpdateTplCmdCount(1, false);
			tpl.Commands.Add(new TplCmd(1, TplFunc.SetValue) { CmdValue = new ColorValue(75) });
			device.UpdateTplCmdCount(1, false);

			device.Save();
			// A new wrapper over the same Device reads what Save left in BinaryDatas, as reopening
			// the project does.
			DeviceWrapper reopened = new DeviceWrapper(fixture.BaseDevice);
			XmlDocument doc = new XmlDocument();
			// The stored bytes are read as UTF-16 text through Encoding.Unicode, which is how the
			// test expects Save to have written them.
			doc.InnerXml = Encoding.Unicode.GetString(fixture.BaseDevice.BinaryDatas[DeviceWrapper.BACKUP_STORE].Data);
			reopened.Initialize(doc.DocumentElement, new ProgressTask(new DaliDcaVM(reopened)));

			Assert.Equal(1, reopened.ECGs[3].DeviceEcg.Index);
			Assert.True(reopened.ECGs[3].DeviceEcg.IsColorCapable);
			// Address 1 was assigned, so only 0 and 2 remain free.
			Assert.Equal(new[] { 0, 2 }, reopened.DeviceECGs.Select(theEcg => theEcg.Index));
			Assert.Equal(new[] { reopened.ECGs[3] }, reopened.Groups[2].ECGs);
			Assert.Equal(new[] { reopened.ECGs[7] }, reopened.Groups[5].ECGs);
			SceneItem item = Assert.Single(reopened.Scenes[4].Items);
			Assert.Same(reopened.Groups[2], item.Item);
			Assert.Equal(200, item.Value);
			Assert.Equal(new ColorValue(10, 20, 30), item.ColorValue);
			Assert.Equal(SettingFlags.KeepValue, item.SettingFlag);
			Tpl copy = reopened.Templates[1];
			Assert.Equal(1, copy.Mode);
			// Members 2 and 5 set bits 2 and 5: 4 + 32 = 36.
			Assert.Equal((1 << 2) | (1 << 5), copy.Members);
			Assert.Equal(2, copy.Commands.Count);
			Assert.Equal(TplFunc.SetColour, copy.Commands[0].CmdFunc);
			Assert.Equal(new TimeSpan(7, 30, 0), copy.Commands[0].CmdTime);
			Assert.Equal(new ColorValue(1, 2, 3), copy.Commands[0].CmdValue);
			Assert.Equal(new ColorValue(75), copy.Commands[1].CmdValue);
			Assert.Equal(2, reopened.TplCmdCount);
		}

		/// <summary>A ProgressTask's log, progress and worker reports reach the footer texts.</summary>
		[Fact]
		public void ProgressTask_Reports_ReachFooter()
		{
			GatewayFixture fixture = new GatewayFixture();
			// The worker body reports 70 through its sender, which is the task itself.
			ProgressTask task = fixture.Task((theSender, theArgs) => ((ProgressTask)theSender).ReportProgress(70));

			task.LogMessage("Executing");
			task.ShowProgress(40, "Found ECGs...(3)");
			// These reports are checked at once, so they reach the view model without waiting.
			Assert.Equal("Executing", fixture.ViewModel.StatusText);
			Assert.Equal(40, fixture.ViewModel.ProgressValue);
			Assert.Equal("Found ECGs...(3)", fixture.ViewModel.ProgressText);

			task.RunWorkerAsync();
			// The worker runs in the background, so the test polls for up to 5000 ms for the 70 to
			// arrive.
			Assert.True(SpinWait.SpinUntil(() => fixture.ViewModel.ProgressValue == 70, 5000));
		}

		/// <summary>XmlLangDictionary: the culture's file entry, else the default (missing key or file).</summary>
		[Fact]
		public void XmlLangDictionary_Get_EntryOrDefault()
		{
			CultureInfo old = CultureInfo.CurrentUICulture;
			string path = Path.Combine(Path.GetDirectoryName(typeof(DeviceWrapper).Assembly.Location), "Dali.DcaApp.rm-CH.xml");
			try
			{
				CultureInfo.CurrentUICulture = new CultureInfo("rm-CH");
				// No rm-CH file exists yet, so the default comes back.
				Assert.Equal("Error", XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"));
				File.WriteAllText(path, "<Language><Text Key=\"DIALOG_CAPTION_ERROR\">Errur</Text></Language>");
				// The file written after the first lookup is still found by this call.
				Assert.Equal("Errur", XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"));
				// A key missing from the file falls back to the default.
				Assert.Equal("Sync Error", XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"));
			}
			finally
			{
				// Culture and file are reset even on failure, so other tests see neither.
				CultureInfo.CurrentUICulture = old;
				File.Delete(path);
			}
		}
	}
}
