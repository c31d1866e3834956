/*
 * Receives video packets and shows each frame in a window, while a second thread paces display
 * against audio timestamps taken from the queue AudioDemuxer fills. Both worker threads reach the
 * window only through Invoke, so that work runs on the window's thread. The sync thread asks the
 * window for the current frame time, passing the latest cursor data. It then sleeps for the gap
 * since the previous frame plus a correction that moves by 4000 ticks whenever the frame time lies
 * past the audio timestamp or at least one frame gap before it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Threading;
using System.Windows.Forms;

using Network;
using Video;

namespace Mux
{
    public class VideoDemuxer
    {

        private VideoPlayer vPlayer;
        private NetClient netClient;

        private Queue syncQueue;


        private Thread gpThr;
        private Thread syncThr;

        private bool isRunning;

        public VideoDemuxer(Queue tsqueue, string addr, int port) 
        {
            vPlayer = new VideoPlayer();
            netClient = new NetClient(addr, port);

            syncQueue = tsqueue;

            isRunning = true; // before the thread that loops on it starts

            gpThr = new Thread(new ThreadStart(GetPacketThread));
            gpThr.Start();

            syncThr = new Thread(new ThreadStart(SyncThread));
            syncThr.Start();

            vPlayer.Show();
            vPlayer.isRunning = true;
            
        }


        public void Stop()
        {
            vPlayer.isRunning = false;
            isRunning = false;

            if (vPlayer != null)
            {
                netClient.Close();
                // Loops until both workers have exited.
                while (gpThr.IsAlive || syncThr.IsAlive)
                {   // Mono pumps no messages in Join, and a worker may wait in Invoke
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                // Closed only after both workers have exited, so no Invoke targets a closed
                // window.
                vPlayer.Close();
                gpThr.Join();
                syncThr.Join();
            }
            
        }

        private void GetPacketThread()
        {

            byte[] packet = null;
            int packetSize = 0;
           
            // wait until the first packet arrives
            while (isRunning)
            {
                netClient.recvByte(ref packet, ref packetSize);

                // wait until the first frame of the video arrives
                if (packetSize == 0)
                    continue;

                VIDEOPACKET VP = new VIDEOPACKET();

                // convert it to a proper packet
                if (!VP.SetBytes(ref packet))
                {
                    continue;
                }

                // Frames with no data, and frames that arrive after the window stopped, are
                // dropped.
                if (VP.frameDataSize != 0)
                    if (vPlayer.isRunning)
                        vPlayer.Invoke(vPlayer.afDeleg, new object[] { VP.timeStamp, VP.frameData, VP.isKeyframe() });

            }
        }



        private void SyncThread()
        {
            long lastframeTime = 0;
            long curframeTime = -1;
            uint inc;
            int delayModifier=0;
            QueueObj qob;
            long nt = 0;
            bool bDraw = false;
            byte[] mIcon = new byte[0];
            int cursize = 0;
            ushort x = 0;
            ushort y = 0;


            while (isRunning)
            {
                if( vPlayer.isRunning )
                    curframeTime = (long)vPlayer.Invoke(vPlayer.sfDeleg, new object[]{bDraw, cursize, mIcon, x, y} );
                // -1 is the starting value, so no frame time has been read yet. The thread waits 3
                // s and discards queued audio entries.
                if (curframeTime == -1)
                {
                    System.Threading.Thread.Sleep(3000); // wait until the connection is made.
                    syncQueue.Clear();
                    continue;
                }
                if (syncQueue.Count > 0)
                {
                    qob = (QueueObj)syncQueue.Dequeue();
                    nt = qob.GetInfo(ref bDraw, ref cursize, ref mIcon, ref x, ref y);

                    // More than 10 entries left after a dequeue are cleared, so later comparisons
                    // use fresh timestamps.
                    if (syncQueue.Count > 10)
                        syncQueue.Clear();

                }


                if (lastframeTime == 0)
                    inc = 0;
                else
                {

                    // The gap between consecutive frame times, reused as the base sleep.
                    inc = (uint)(curframeTime - lastframeTime);

                    if (nt != 0)
                    {
                        if (curframeTime > nt)
                            delayModifier -= 4000;
                        // The audio timestamp is at least one frame gap ahead.
                        if (curframeTime + inc <= nt)
                            delayModifier += 4000;
                        nt = 0;
                    }
                }

                // Dividing by 10000 turns 100-ns ticks into ms. For example, inc 400000 with
                // delayModifier -8000 gives 39 ms. The uint+int sum is a long, so a negative
                // result is clamped to 0.
                System.Threading.Thread.Sleep((int)Math.Max(0L, (inc + delayModifier) / 10000));
                lastframeTime = curframeTime;

            }
        }

       

    }
}
