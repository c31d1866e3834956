/*
 * Captures audio and sends one network packet for each captured buffer, combining the samples with
 * the current mouse position and cursor image. Capture is loaded and started on a separate thread,
 * so the constructor returns at once. The capture object then calls BuildPacket for every ready
 * buffer. A 16-bit counter goes with each send and wraps from 65535 to 0.
 */
using System;
using System.Text;
using System.Threading;
using Network;
using AudioIn;

using System.Drawing;

namespace Mux
{
    public class AudioMuxer
    {
        private AudioCapture ain;
        private MouseCapture mCapt;
        private NetServer netServ;
        private Thread audioInThr;

        private ushort counter;
        private int currentDevice;
        private short samples;
        private short bits;
        private uint audioBuf;

        AudioCapture.BufferReadyDelegate BufferReady;

        public AudioMuxer(Rectangle captureArea, string addr, int port, int nAudioDev, short nSamples, short nBits, uint nAudioBuf)
        {
            counter = 0;
            audioInThr = null;
            currentDevice = nAudioDev;
            samples = nSamples;
            bits = nBits;
            audioBuf = nAudioBuf;

            mCapt = new MouseCapture(captureArea);
            netServ = new NetServer(addr, port);
            BufferReady = new AudioCapture.BufferReadyDelegate(this.BuildPacket);
            audioInThr = new Thread(new ThreadStart(AudioInStart));
            audioInThr.Start();

        }
        private void AudioInStart()
        {

            // AudioCapture receives the delegate built in the constructor and calls it with each
            // filled buffer.
            ain = new AudioCapture(BufferReady);

            // A failed load throws on the capture thread, not in the constructor's caller.
            if (!ain.Load(currentDevice, samples, bits, audioBuf))
                throw new Exception("A problem occured loading audio system.");

            ain.Start();
        }

        public void AudioInStop()
        {
            // Clears only this field; AudioCapture received the delegate when it was constructed.
            BufferReady = null;
            if (ain != null)
            {
                ain.Stop();
                ain.Dispose();
            }
            if (audioInThr != null)
                audioInThr.Join();

        }
        public void BuildPacket(byte[] buffer, int size)
        {

            // create a packet and send it...
            ushort mSize = 0;
            byte[] mCursor = new byte[0];
            Point mPoint = Point.Empty;
            bool bDraw = false;

            // The cursor image is requested only when the position is read. Otherwise bDraw is
            // false, the point is Point.Empty and the cursor stays empty with size 0.
            if ((bDraw = mCapt.getPosition(ref mPoint)))
            {
                if (mCapt.getPointer(ref mCursor))
                {
                    mSize = (ushort)mCursor.Length;
                }
            }
            // If getPointer fails, mSize stays 0 even when bDraw is true.
            AUDIOPACKET ap = new AUDIOPACKET(DateTime.UtcNow, size, buffer, mPoint, mSize, mCursor, bDraw);
            byte[] packet = ap.GetBytes();
            netServ.sendByte(packet, packet.Length, counter);
            // Wraps explicitly, so 65535 is followed by 0.
            if (counter == ushort.MaxValue)
                counter = 0;
            else
                counter++;

        }
    }
}
