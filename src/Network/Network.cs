/*
 * UDP transport and the packet formats for the stream. NetServer cuts each packet into datagrams
 * of at most CHUNK bytes behind a ten-byte header. NetClient binds a port, joining the group when
 * the address is multicast, and reassembles one packet per call. When a datagram of the next
 * packet arrives before the current one finishes, NetClient keeps it in pending for the following
 * call. AUDIOPACKET and VIDEOPACKET turn audio with mouse state, and video frames, into tagged
 * byte arrays that SetBytes checks on the way back.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Network
{
    // A packet travels in datagrams of at most CHUNK bytes, each behind a header:
    // counter (ushort), datagram index (ushort), datagram count (ushort), packet size (int).
    internal class Datagram
    {
        /// <summary>
        /// Three ushorts and one int: 2 + 2 + 2 + 4 bytes.
        /// </summary>
        public const int HEADER = 10;
        /// <summary>
        /// Keeps each datagram, up to 60010 bytes with its header, under the 65507-byte UDP payload
        /// limit.
        /// </summary>
        public const int CHUNK = 60000;
        public const int LIMIT = 64 << 20; // the largest packet taken, above a 4K screen's whole frame
    }

    public class NetServer
    {
        private UdpClient client;
        private IPEndPoint target;

        public NetServer(string addr, int port)
        {
            target = new IPEndPoint(IPAddress.Parse(addr), port);
            client = new UdpClient();
        }

        public void sendByte(byte[] data, int size, ushort counter)
        {
            // Ceiling division with a floor of one, so an empty packet still sends a header.
            // Example: size 130000 gives 189999 / 60000 = 3 datagrams, of 60000, 60000 and 10000
            // bytes.
            ushort count = (ushort)Math.Max(1, (size + Datagram.CHUNK - 1) / Datagram.CHUNK);
            for (ushort index = 0; index < count; index++)
            {
                int offset = index * Datagram.CHUNK;
                int length = Math.Min(Datagram.CHUNK, size - offset);
                byte[] dgram = new byte[Datagram.HEADER + length];
                // BitConverter uses the machine's byte order, so both ends must share it.
                BitConverter.GetBytes(counter).CopyTo(dgram, 0);
                BitConverter.GetBytes(index).CopyTo(dgram, 2);
                BitConverter.GetBytes(count).CopyTo(dgram, 4);
                BitConverter.GetBytes(size).CopyTo(dgram, 6);
                Buffer.BlockCopy(data, offset, dgram, Datagram.HEADER, length);
                client.Send(dgram, dgram.Length, target);
            }
        }
    }

    public class NetClient
    {
        private UdpClient client;
        private byte[] pending;

        public NetClient(string addr, int port)
        {
            IPAddress ip = IPAddress.Parse(addr);
            client = new UdpClient();
            // Lets another socket bind the same port on this host.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.ReceiveBufferSize = 4 << 20; // a whole key frame waits here
            client.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            // A first octet from 224 to 239 is the IPv4 multicast range; other addresses only
            // receive on the bound port.
            if (ip.GetAddressBytes()[0] >= 224 && ip.GetAddressBytes()[0] <= 239)
                client.JoinMulticastGroup(ip);
        }

        // Blocks until a packet comes: size is its whole length, data what arrived of it.
        public void recvByte(ref byte[] data, ref int size)
        {
            IPEndPoint from = null;
            byte[] whole = null;
            // whole being null and counter being -1 mark that no datagram of a packet has been
            // taken yet.
            int got = 0, counter = -1;
            data = new byte[0];
            size = 0;
            try
            {
                while (true)
                {
                    // A datagram of the next packet that the previous call held back is used
                    // before the socket is read again.
                    byte[] dgram = pending ?? client.Receive(ref from);
                    pending = null;
                    if (dgram.Length < Datagram.HEADER)
                        continue;
                    int c = BitConverter.ToUInt16(dgram, 0);
                    int index = BitConverter.ToUInt16(dgram, 2);
                    int count = BitConverter.ToUInt16(dgram, 4);
                    int total = BitConverter.ToInt32(dgram, 6);
                    // An oversized size is dropped before any allocation; a negative size becomes
                    // an empty buffer through Math.Max.
                    if (total > Datagram.LIMIT)
                        continue;
                    if (whole != null && c != counter)
                    {   // a datagram of this packet was lost: hand on what came
                        pending = dgram;
                        break;
                    }
                    if (whole == null)
                    {
                        whole = new byte[Math.Max(0, total)];
                        counter = c;
                    }
                    // Copies only what fits in the buffer, so a datagram whose offset lies past
                    // the end copies nothing. Example: with total 130000, index 2 copies
                    // min(payload, 130000 - 120000) = 10000 bytes.
                    int length = Math.Min(dgram.Length - Datagram.HEADER, whole.Length - index * Datagram.CHUNK);
                    if (length > 0)
                    {
                        Buffer.BlockCopy(dgram, Datagram.HEADER, whole, index * Datagram.CHUNK, length);
                        got += length;
                    }
                    // The last index ends the packet even when earlier datagrams never came; got
                    // then stays below size.
                    if (index >= count - 1)
                        break;
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                return; // closed
            }
            // A complete packet hands back the filled buffer. Otherwise data is a new array of
            // length got, so a data.Length below size marks the loss. After a socket error both
            // stay empty and 0.
            size = whole.Length;
            data = got == size ? whole : new byte[got];
        }

        public void Close()
        {
            client.Close();
        }
    }

    public struct AUDIOPACKET
    {
        public long timeStamp;
        public byte flags;
        public ushort xMouse;
        public ushort yMouse;
        public int AudioDataSize;
        public byte[] AudioData;
        public ushort mCursorSize;
        public byte[] mCursor;

        public AUDIOPACKET(DateTime time, int size, byte[] audio, Point mouse, ushort cursorSize,
            byte[] cursor, bool draw)
        {
            timeStamp = time.Ticks;
            AudioDataSize = size;
            AudioData = audio;
            xMouse = (ushort)mouse.X;
            yMouse = (ushort)mouse.Y;
            mCursorSize = cursorSize;
            mCursor = cursor;
            flags = (byte)(draw ? 1 : 0);
        }

        public byte[] GetBytes()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // Layout: 'A', ticks (8), flags (1), x and y (2 each), audio size (4), audio bytes,
            // cursor size (2), cursor bytes, written little-endian by BinaryWriter.
            w.Write((byte)'A');
            w.Write(timeStamp);
            w.Write(flags);
            w.Write(xMouse);
            w.Write(yMouse);
            w.Write(AudioDataSize);
            // Only the first AudioDataSize bytes are written, so the array may be longer than the
            // data.
            w.Write(AudioData, 0, AudioDataSize);
            w.Write(mCursorSize);
            w.Write(mCursor, 0, mCursorSize);
            return ms.ToArray();
        }

        public bool SetBytes(ref byte[] bytes)
        {
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(bytes));
                if (r.ReadByte() != 'A')
                    return false;
                timeStamp = r.ReadInt64();
                flags = r.ReadByte();
                xMouse = r.ReadUInt16();
                yMouse = r.ReadUInt16();
                AudioDataSize = r.ReadInt32();
                AudioData = r.ReadBytes(AudioDataSize);
                mCursorSize = r.ReadUInt16();
                mCursor = r.ReadBytes(mCursorSize);
                // ReadBytes returns fewer bytes at the stream's end instead of throwing, so each
                // declared length is checked here, and trailing bytes are refused.
                return AudioData.Length == AudioDataSize && mCursor.Length == mCursorSize
                    && r.BaseStream.Position == bytes.Length;
            }
            catch (Exception ex) when (ex is EndOfStreamException || ex is ArgumentOutOfRangeException)
            {
                // Reached when a fixed field is cut short or a size is negative.
                return false;
            }
        }
    }

    public struct VIDEOPACKET
    {
        public long timeStamp;
        private bool keyFrame;
        public int frameDataSize;
        public byte[] frameData;

        public VIDEOPACKET(DateTime time, int size, byte[] frame, bool keyFrame)
        {
            timeStamp = time.Ticks;
            frameDataSize = size;
            frameData = frame;
            this.keyFrame = keyFrame;
        }

        public bool isKeyframe()
        {
            return keyFrame;
        }

        public byte[] GetBytes()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // Layout: 'V', ticks (8), key frame flag (1), frame size (4), frame bytes.
            w.Write((byte)'V');
            w.Write(timeStamp);
            w.Write(keyFrame);
            w.Write(frameDataSize);
            w.Write(frameData, 0, frameDataSize);
            return ms.ToArray();
        }

        public bool SetBytes(ref byte[] bytes)
        {
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(bytes));
                if (r.ReadByte() != 'V')
                    return false;
                timeStamp = r.ReadInt64();
                keyFrame = r.ReadBoolean();
                frameDataSize = r.ReadInt32();
                frameData = r.ReadBytes(frameDataSize);
                return frameData.Length == frameDataSize && r.BaseStream.Position == bytes.Length;
            }
            catch (Exception ex) when (ex is EndOfStreamException || ex is ArgumentOutOfRangeException)
            {
                return false;
            }
        }
    }
}
