/*
 * Drives the settings dialogs the way a user would. Each dialog is shown and given time through
 * VideoTests.Settle. Controls are found by the Name that Row and Buttons give them, text is set
 * and buttons are clicked, then currentConfig is checked. The bandwidth classes that SetVQuality
 * returns are tested too.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Ermes;
using Xunit;

public class ErmesTests
{
	static configStr Start()
	{
		// Audio port 1234 and video port 1235, as the later assertion on aPort shows.
		return new configStr(true, new Rectangle(0, 0, 1024, 768), "224.1.1.1", 1234, 1235);
	}

	static Form Open(Form dialog)
	{
		dialog.Show();
		VideoTests.Settle();
		return dialog;
	}

	static void Set(Form dialog, string entry, string text)
	{
		// Single throws unless exactly one control has that name.
		dialog.Controls.Find(entry, true).Single().Text = text;
	}

	static void Click(Form dialog, string button)
	{
		((Button)dialog.Controls.Find(button, true).Single()).PerformClick();
	}

	[Fact]
	public void ServerDialogKeepsOnOkAndDropsOnCancel()
	{
		configStr config = Start();
		var dialog = (ServConfig)Open(new ServConfig(ref config));
		Set(dialog, "Area X0", "10");
		Set(dialog, "Area Y1", "300");
		Set(dialog, "Address", "127.0.0.1");
		Set(dialog, "Video port", "47001");
		((ComboBox)dialog.Controls.Find("Audio device", true).Single()).SelectedIndex = 1;
		Set(dialog, "Key frame count", "40");
		((CheckBox)dialog.Controls.Find("High quality key frames", true).Single()).Checked = false;
		// With key frame count 40, high quality off and the other entries as Start leaves them,
		// the class is 0.
		Assert.Equal("Bandwidth: low", dialog.Controls.Find("Bandwidth", true).Single().Text);
		Click(dialog, "OK");
		Assert.True(dialog.IsDisposed);
		configStr kept = dialog.currentConfig;
		// Only X0 and Y1 changed: left 10 and bottom 300, while right and top stay those of the
		// 1024x768 area at the origin.
		Assert.Equal(Rectangle.FromLTRB(10, 0, 1024, 300), kept.area);
		// Combo index 1 is the first listed device, numbered 0.
		Assert.Equal(new object[] { "127.0.0.1", 1234, 47001, 0, (ushort)40, false },
			new object[] { kept.ipAddress, kept.aPort, kept.vPort, kept.devNum, kept.kfcnt, kept.kfqual });

		dialog = (ServConfig)Open(new ServConfig(ref kept));
		Set(dialog, "Area X0", "20");
		Click(dialog, "Cancel");
		Assert.Equal(kept.area, dialog.currentConfig.area);
	}

	[Fact]
	public void ClientDialogRefusesWhatIsNotANumber()
	{
		configStr config = Start();
		var dialog = (ClientConfig)Open(new ClientConfig(ref config));
		Set(dialog, "Address", "127.0.0.1");
		Set(dialog, "Playout buffer (ms)", "soon");
		int messages = 0;
		Form[] before = Application.OpenForms.Cast<Form>().ToArray();
		// A Windows Forms timer ticks inside the message box's own loop, so it can close the
		// warning that PerformClick waits on; any form not open before counts as a message.
		var closer = new Timer { Interval = 300 };
		closer.Tick += delegate
		{
			foreach (Form message in Application.OpenForms.Cast<Form>().Except(before).ToArray())
			{
				messages++;
				message.Close();
			}
		};
		closer.Start();
		Click(dialog, "OK");
		closer.Stop();
		// Exactly one warning, because Numbers stops at the first bad entry.
		Assert.Equal(1, messages);
		Assert.False(dialog.IsDisposed);
		// The address is unchanged because OK returned before setNetwork.
		Assert.Equal(config.ipAddress, dialog.currentConfig.ipAddress);

		Set(dialog, "Playout buffer (ms)", "1000");
		Click(dialog, "OK");
		Assert.True(dialog.IsDisposed);
		Assert.Equal(new object[] { "127.0.0.1", 1000 }, new object[] { dialog.currentConfig.ipAddress, dialog.currentConfig.playoutBuffer });

		dialog = (ClientConfig)Open(new ClientConfig(ref config));
		Set(dialog, "Audio port", "1");
		Click(dialog, "Cancel");
		Assert.Equal(config.aPort, dialog.currentConfig.aPort);
	}

	[Fact]
	public void BandwidthClassFollowsKeyFramesAndRefresh()
	{
		configStr config = Start();
		// fps stays 6 in every case; each class from 0 to 3 indexes ServConfig's bandwidth names.
		var cases = new[] {
			new { high = true, count = 5, period = 100, band = 3 }, new { high = true, count = 5, period = 166, band = 2 },
			new { high = true, count = 20, period = 100, band = 2 }, new { high = true, count = 20, period = 166, band = 1 },
			new { high = true, count = 40, period = 166, band = 2 }, new { high = true, count = 40, period = 250, band = 0 },
			new { high = false, count = 10, period = 100, band = 2 }, new { high = false, count = 10, period = 166, band = 1 },
			new { high = false, count = 30, period = 100, band = 1 }, new { high = false, count = 30, period = 166, band = 0 } };
		foreach (var c in cases)
			Assert.Equal(c.band, config.SetVQuality((ushort)c.count, c.high, c.period, 6));
	}
}
