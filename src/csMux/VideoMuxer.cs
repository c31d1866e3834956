/*
 * Captures a screen area in a loop and sends each capture as a video packet: a keyframe first,
 * then one every keyFrameCount captures, with interframes between. One capture thread does all the
 * work. Stop clears the flag and joins that thread. Each send carries a 16-bit counter that wraps
 * to 0.
 */
using System;
using System.Text;
using Video;
using Network;
using System.Drawing;

using System.Threading;


namespace Mux
{
    public class VideoMuxer
    {
        private VideoCapture vCapt;
        private NetServer netServ;

        private bool keyFrameLowQ;
        private ushort keyFrameCount;
        private int refreshTime;

        private bool isRunning;
        private ushort counter;
        private Rectangle area;

        private Thread captThr;

        public VideoMuxer(Rectangle area, bool keyFrameHighQ, ushort keyFrameCount,
                                    int refreshTime, string netAddr, int netPort)
        {
            this.area = area;
            // Stored inverted, because getKeyFrame takes a low-quality flag.
            this.keyFrameLowQ = !keyFrameHighQ;
            this.keyFrameCount = keyFrameCount;
            this.refreshTime = refreshTime;

            counter = 0;
            netServ = new NetServer(netAddr, netPort);


            // Set before the thread starts, so the loop does not exit at once.
            isRunning = true; // before the thread that loops on it starts: Stop may come at once
            captThr = new Thread(new ThreadStart(CaptureAndSend));
            captThr.Start();

        }

        public void Stop()
        {
            isRunning = false;
            captThr.Join();
            vCapt = null;

        }

        public void CaptureAndSend()
        {
            // Created on the capture thread, which is the only user of vCapt.
            vCapt = new VideoCapture(area);

            int lpCount = 0;
            while (isRunning)
            {
                VIDEOPACKET VP;
                byte[] frame, packet;
                // With keyFrameCount 3, lpCount goes 3→2, then 1, then 0. The sequence is key,
                // inter, inter, key, and so on.
                if (lpCount == 0)
                {
                    frame = vCapt.getKeyFrame(keyFrameLowQ);
                    lpCount = keyFrameCount;
                    VP = new VIDEOPACKET(DateTime.UtcNow, frame.Length, frame, true);
                }
                else
                {

                    frame = vCapt.getInterFrame();
                    VP = new VIDEOPACKET(DateTime.UtcNow, frame.Length, frame, false);
                }

                packet = VP.GetBytes();
                netServ.sendByte(packet, packet.Length, counter);
                lpCount--;
                if (counter == ushort.MaxValue)
                    counter = 0;
                else
                    counter++;
                // Sleeps refreshTime minus 50 ms, floored at 0; for example, 200 gives 150 ms.
                System.Threading.Thread.Sleep(Math.Max(0, refreshTime - 50));
            }


        }

    }
}
