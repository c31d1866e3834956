using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Video;
using Xunit;

public class VideoTests
{
	// A window of known content at a known place of the Xvfb screen.
	public static Form Scene(Color color, out Panel panel)
	{
		var form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
			Location = new Point(0, 0), Size = new Size(160, 120), BackColor = color };
		panel = new Panel { Location = new Point(40, 30), Size = new Size(50, 40), BackColor = Color.Green };
		form.Controls.Add(panel);
		form.Show();
		Settle();
		return form;
	}

	public static void Settle()
	{
		// About 400 ms of pumped messages, in 20 ms steps.
		for (int i = 0; i < 20; i++)
		{
			Application.DoEvents();
			Thread.Sleep(20);
		}
	}

	public static bool Near(Color a, Color b, int tolerance)
	{
		// Each colour channel is compared within the tolerance; alpha is not compared.
		return Math.Abs(a.R - b.R) <= tolerance && Math.Abs(a.G - b.G) <= tolerance && Math.Abs(a.B - b.B) <= tolerance;
	}

	[Fact]
	public void PlayerShowsTheCapturedScreen()
	{
		Panel panel;
		Form scene = Scene(Color.Red, out panel);
		var capture = new VideoCapture(new Rectangle(0, 0, 160, 120));
		byte[] key = capture.getKeyFrame(false);
		panel.BackColor = Color.Blue;
		Settle();
		byte[] inter = capture.getInterFrame();
		// Nothing changed since the last inter frame, so the next one is empty.
		Assert.Empty(capture.getInterFrame());
		scene.Close();

		var player = new VideoPlayer();
		// -1 until a key frame has been applied.
		Assert.Equal(-1L, (long)player.sfDeleg(false, 0, null, 0, 0));
		player.afDeleg(1, inter, false);
		// An inter frame before any key frame is not shown.
		Assert.Equal(-1L, (long)player.sfDeleg(false, 0, null, 0, 0));
		player.afDeleg(2, key, true);
		player.afDeleg(3, inter, false);
		// After a key frame, the timestamp of the last applied frame comes back.
		Assert.Equal(3L, (long)player.sfDeleg(false, 0, null, 0, 0));
		var shown = (Bitmap)player.BackgroundImage;
		Assert.Equal(new Size(160, 120), shown.Size);
		Assert.True(Near(Color.Red, shown.GetPixel(10, 10), 16));
		// The blue comes from the inter frame and is checked exactly; the key frame's red is
		// checked only within tolerance.
		Assert.Equal(Color.Blue.ToArgb(), shown.GetPixel(60, 50).ToArgb());
		player.Close();
	}
}
