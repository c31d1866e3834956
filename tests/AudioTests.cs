/*
 * Tests for audio capture, playback, the device list and mouse capture. WINMM_INPUT names a file
 * whose bytes capture must hand on, WINMM_OUTPUT a file that playback fills, and USER32_CURSOR a
 * file whose bytes serve as the pointer image. These variables are process-wide, so parallel test
 * runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AudioIn;
using AudioLowLevel;
using AudioOut;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AudioTests
{
	public static byte[] Noise(int size)
	{
		byte[] data = new byte[size];
		// Seeded with the size, so the same size always gives the same bytes, and tests rebuild
		// expected data by calling Noise again.
		new Random(size).NextBytes(data);
		return data;
	}

	public static string TempFile(byte[] content)
	{
		string path = Path.GetTempFileName();
		File.WriteAllBytes(path, content);
		return path;
	}

	// The driver holds on to the queued headers while a collection moves objects and new ones take their place.
	static void MoveObjects()
	{
		GC.Collect();
		for (int i = 0; i < 100000; i++)
			new byte[100].ToString();
	}

	[Fact]
	public void RecordHandsOnTheInputBlockAfterBlock()
	{
		// Exactly five 4410-byte blocks of input, so the first five blocks handed on must equal
		// it.
		byte[] input = Noise(4410 * 5);
		Environment.SetEnvironmentVariable("WINMM_INPUT", TempFile(input));
		var blocks = new List<byte[]>();
		// Copies the first size bytes of each buffer, and runs MoveObjects inside the callback so
		// a collection happens while the device holds buffers.
		var capture = new AudioCapture((buffer, size) => { lock (blocks) blocks.Add(buffer.Take(size).ToArray()); MoveObjects(); });
		Assert.True(capture.Load(-1, 22050, 16, 4410));
		Assert.True(capture.Start());
		// Waits up to 3 seconds, in 100 ms steps, for five blocks.
		for (int i = 0; i < 30 && blocks.Count < 5; i++)
			Thread.Sleep(100);
		capture.Stop();
		capture.Dispose();
		Environment.SetEnvironmentVariable("WINMM_INPUT", null);
		Assert.True(blocks.Count >= 5);
		Assert.Equal(input, blocks.Take(5).SelectMany(b => b).ToArray());
	}

	[Fact]
	public void PlayWritesBothBuffersInOrder()
	{
		string output = TempFile(new byte[0]);
		Environment.SetEnvironmentVariable("WINMM_OUTPUT", output);
		var done = new List<short>();
		var player = new AudioPlayer(-1, 44100, 16, curBuf => { lock (done) done.Add(curBuf); });
		Assert.True(player.Load());
		player.InitBuffer(0, Noise(8820), 8820);
		player.InitBuffer(1, Noise(4410), 4410);
		MoveObjects();
		Thread.Sleep(700);
		Assert.Equal(new short[] { 0, 1 }, done);
		// Both buffers reach the file whole and in order: 8820 bytes, then 4410.
		Assert.Equal(Noise(8820).Concat(Noise(4410)), File.ReadAllBytes(output));
		// disposed while buffers are queued: they are handed back unplayed and the device closes
		player.InitBuffer(0, Noise(8820), 8820);
		player.Dispose();
		Thread.Sleep(400);
		Environment.SetEnvironmentVariable("WINMM_OUTPUT", null);
		// The buffer queued before Dispose adds nothing, so the file keeps its earlier 13230
		// bytes.
		Assert.Equal(8820 + 4410, new FileInfo(output).Length);
	}

	[Fact]
	public void DeviceListHasTheOneDevice()
	{
		var devices = new Device();
		Device.aDevice first = devices.getNextDevice();
		Assert.Equal(0, first.num);
		Assert.Equal("Stand-in sound card", first.name.TrimEnd('\0'));
		Assert.Equal(-1, devices.getNextDevice().num);
	}

	[Fact]
	public void PointerPositionIsRelativeToTheArea()
	{
		var mouse = new MouseCapture(new Rectangle(100, 100, 200, 200));
		Point point = Point.Empty;
		// The area starts at (100,100), so screen point (150,170) maps to (50,70); (10,10) lies
		// outside and gives false.
		Cursor.Position = new Point(150, 170);
		Assert.True(mouse.getPosition(ref point));
		Assert.Equal(new Point(50, 70), point);
		Cursor.Position = new Point(10, 10);
		Assert.False(mouse.getPosition(ref point));
	}

	[Fact]
	public void PointerIconIsHandedOnOnlyWhenItChanges()
	{
		var mouse = new MouseCapture(new Rectangle(0, 0, 100, 100));
		byte[] icon = null;
		// After eleven calls, the next one reports a new icon and a repeat reports none; a new
		// cursor file makes it report once more.
		for (int i = 0; i < 11; i++)
			mouse.getPointer(ref icon);
		Assert.True(mouse.getPointer(ref icon));
		Assert.Equal(32, new Icon(new MemoryStream(icon)).Width);
		Assert.False(mouse.getPointer(ref icon));
		Environment.SetEnvironmentVariable("USER32_CURSOR", TempFile(Noise(32 * 32 * 4)));
		Assert.True(mouse.getPointer(ref icon));
		Assert.False(mouse.getPointer(ref icon));
		Environment.SetEnvironmentVariable("USER32_CURSOR", null);
	}
}
