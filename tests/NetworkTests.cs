using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using Network;
using Xunit;

public class NetworkTests
{
	[Fact]
	public void PacketsRoundTripAndCutOnesAreRefused()
	{
		DateTime now = DateTime.UtcNow;
		byte[] audio = new AUDIOPACKET(now, 3, new byte[] { 1, 2, 3 }, new Point(5, 6), 2, new byte[] { 7, 8 }, true).GetBytes();
		var ap = new AUDIOPACKET();
		Assert.True(ap.SetBytes(ref audio));
		// flags 1 comes from the draw flag set to true.
		Assert.Equal(new object[] { now.Ticks, (byte)1, (ushort)5, (ushort)6, 3, (ushort)2 },
			new object[] { ap.timeStamp, ap.flags, ap.xMouse, ap.yMouse, ap.AudioDataSize, ap.mCursorSize });
		Assert.Equal(new byte[] { 1, 2, 3, 7, 8 }, ap.AudioData.Concat(ap.mCursor));

		byte[] video = new VIDEOPACKET(now, 2, new byte[] { 9, 10 }, true).GetBytes();
		var vp = new VIDEOPACKET();
		Assert.True(vp.SetBytes(ref video));
		Assert.Equal(now.Ticks, vp.timeStamp);
		Assert.True(vp.isKeyframe());
		Assert.Equal(new byte[] { 9, 10 }, vp.frameData);

		// A packet one byte short is refused.
		byte[] cutAudio = audio.Take(audio.Length - 1).ToArray();
		byte[] cutVideo = video.Take(video.Length - 1).ToArray();
		Assert.False(new AUDIOPACKET().SetBytes(ref cutAudio));
		Assert.False(new VIDEOPACKET().SetBytes(ref cutVideo));
		// A video packet is refused as an audio one.
		Assert.False(new AUDIOPACKET().SetBytes(ref video));
	}

	[Fact]
	public void PacketLargerThanADatagramCrossesWhole()
	{
		// 300000 bytes is more than a single UDP datagram can carry, so sendByte must split and
		// the client join.
		byte[] sent = AudioTests.Noise(300000);
		var client = new NetClient("127.0.0.1", 47011);
		new NetServer("127.0.0.1", 47011).sendByte(sent, sent.Length, 7);
		byte[] data = null;
		int size = 0;
		client.recvByte(ref data, ref size);
		client.Close();
		Assert.Equal(sent.Length, size);
		Assert.Equal(sent, data);
	}

	[Fact]
	public void CloseEndsAWaitingReceive()
	{
		var client = new NetClient("127.0.0.1", 47012);
		byte[] data = null;
		int size = -1;
		var waiting = new Thread(() => client.recvByte(ref data, ref size));
		waiting.Start();
		// Gives the thread time to block in recvByte before Close.
		Thread.Sleep(200);
		client.Close();
		Assert.True(waiting.Join(2000));
		// Close leaves size 0, which the demuxer loop skips.
		Assert.Equal(0, size);
	}
}
