/*
 * End-to-end tests over loopback UDP. An AudioMuxer reads the WINMM_INPUT file and sends; an
 * AudioDemuxer receives and plays into the WINMM_OUTPUT file. The played bytes are then checked to
 * be input blocks in order. A VideoMuxer and VideoDemuxer carry a screen area to a VideoPlayer
 * form. Each test uses its own port.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Mux;
using Video;
using Xunit;

public class MuxTests
{
	[Fact]
	public void SoundGoesFromServerToClient()
	{
		// Forty 4410-byte blocks of input, of which at least five must play within the 2.5 s
		// window.
		byte[] input = AudioTests.Noise(4410 * 40);
		string output = AudioTests.TempFile(new byte[0]);
		Environment.SetEnvironmentVariable("WINMM_INPUT", AudioTests.TempFile(input));
		Environment.SetEnvironmentVariable("WINMM_OUTPUT", output);
		var queue = Queue.Synchronized(new Queue());
		var client = new AudioDemuxer(queue, "127.0.0.1", 47021, -1, 22050, 16, 1000);
		var server = new AudioMuxer(new Rectangle(0, 0, 300, 300), "127.0.0.1", 47021, -1, 22050, 16, 4410);
		Thread.Sleep(2500);
		server.AudioInStop();
		client.Stop();
		Environment.SetEnvironmentVariable("WINMM_INPUT", null);
		Environment.SetEnvironmentVariable("WINMM_OUTPUT", null);
		byte[] played = File.ReadAllBytes(output);
		Assert.True(played.Length >= 4410 * 5, "played " + played.Length);
		PlayedInOrder(input, played, 0);
		// The client also put something on the queue it was given.
		Assert.True(queue.Count > 0);
	}

	[Fact]
	public void SoundPausesWhenPacketsRunShortAndPlaysAgain()
	{
		// Sizes of 40 and 41 blocks, so the size seed in Noise makes the two inputs differ.
		byte[] first = AudioTests.Noise(4410 * 40), second = AudioTests.Noise(4410 * 41);
		string output = AudioTests.TempFile(new byte[0]);
		Environment.SetEnvironmentVariable("WINMM_OUTPUT", output);
		Environment.SetEnvironmentVariable("WINMM_INPUT", AudioTests.TempFile(first));
		var client = new AudioDemuxer(Queue.Synchronized(new Queue()), "127.0.0.1", 47023, -1, 22050, 16, 300);
		var server = new AudioMuxer(new Rectangle(0, 0, 300, 300), "127.0.0.1", 47023, -1, 22050, 16, 4410);
		Thread.Sleep(1500);
		server.AudioInStop();
		Thread.Sleep(1000);
		// Once the server stops, the output must stop growing: 500 ms later the file length is
		// unchanged.
		long paused = new FileInfo(output).Length;
		Thread.Sleep(500);
		Assert.Equal(paused, new FileInfo(output).Length);
		Environment.SetEnvironmentVariable("WINMM_INPUT", AudioTests.TempFile(second));
		// A new server on the same port resumes sending, now from the second file.
		server = new AudioMuxer(new Rectangle(0, 0, 300, 300), "127.0.0.1", 47023, -1, 22050, 16, 4410);
		Thread.Sleep(1500);
		server.AudioInStop();
		client.Stop();
		Environment.SetEnvironmentVariable("WINMM_INPUT", null);
		Environment.SetEnvironmentVariable("WINMM_OUTPUT", null);
		// Only what played after the pause is checked.
		byte[] played = File.ReadAllBytes(output).Skip((int)paused).ToArray();
		Assert.True(played.Length >= 4410 * 3, "played again " + played.Length);
		// the one packet left when they ran short plays first, then the new ones
		PlayedInOrder(second, played, 4410);
	}

	// Each played block is a block of the input, in order. When packets run short just after
	// playing starts, the buffer still queued on the paused device is dropped, as the code is made.
	static void PlayedInOrder(byte[] input, byte[] played, int from)
	{
		// block only moves forward, so each played 4410-byte block must match an input block later
		// than the previous match. Skipped input blocks pass, while repeats and reordering fail.
		// from skips the leading bytes.
		for (int at = from, block = -1; at + 4410 <= played.Length; at += 4410)
		{
			do block++;
			while (block * 4410 < input.Length && !input.Skip(block * 4410).Take(4410).SequenceEqual(played.Skip(at).Take(4410)));
			// Running past the input's end means no later block matched.
			Assert.True(block * 4410 < input.Length, "not the input in order at " + at);
		}
	}

	[Fact]
	public void PictureGoesFromServerToClient()
	{
		Panel panel;
		Form scene = VideoTests.Scene(Color.Red, out panel);
		scene.Location = new Point(700, 500);
		VideoTests.Settle();
		// The captured 160x120 area is exactly where the scene form was moved.
		var server = new VideoMuxer(new Rectangle(700, 500, 160, 120), true, 5, 200, "127.0.0.1", 47022);
		var client = new VideoDemuxer(new Queue(), "127.0.0.1", 47022);
		VideoPlayer player = Application.OpenForms.OfType<VideoPlayer>().Single();
		// Up to 25 rounds of waiting for the first frame.
		for (int i = 0; i < 25 && player.BackgroundImage == null; i++)
			VideoTests.Settle();
		panel.BackColor = Color.Blue;
		for (int i = 0; i < 3; i++)
			VideoTests.Settle();
		// Copied now, because the player is disposed once the client stops.
		var shown = new Bitmap(player.BackgroundImage);
		Thread.Sleep(500); // without messages pumped, a worker now waits in Invoke
		client.Stop();
		server.Stop();
		scene.Close();
		Assert.Equal(new Size(160, 120), shown.Size);
		// The corner stays red while (60,50) shows the panel's new blue, so frames kept arriving
		// after the first.
		Assert.True(VideoTests.Near(Color.Red, shown.GetPixel(10, 10), 16));
		Assert.True(VideoTests.Near(Color.Blue, shown.GetPixel(60, 50), 16));
		Assert.True(player.IsDisposed);
		// Ten muxers are made and stopped at once on a worker; after 10 seconds the wait fails the
		// test instead of hanging.
		Assert.True(System.Threading.Tasks.Task.Run(() => // Stop at once, before the capture thread runs
		{
			for (int i = 0; i < 10; i++)
				new VideoMuxer(new Rectangle(700, 500, 160, 120), true, 5, 50, "127.0.0.1", 47022).Stop();
		}).Wait(10000), "Stop at once hangs");
	}
}
