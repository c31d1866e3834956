/*
 * Receives audio packets over the network, keeps them ordered by timestamp, and plays them through
 * a double-buffered audio player. As each buffer is handed on, it pushes that packet's timestamp
 * and cursor data onto a queue shared with the video side. The constructor starts a receive thread
 * that fills a PacketList, and a start-up thread that waits for two packets, loads the player and
 * primes buffers 0 and 1. After that, the player's buffer-done callback (RequestData) takes the
 * next packet and refills the finished buffer. When fewer than two packets remain, the callback
 * pauses playback and reruns the start-up wait on its own thread.
 */
using System;
using System.Threading;
using System.Collections;
using Network;
using AudioOut;

namespace Mux
{
	public class AudioDemuxer
	{
        private int currentDevice;
        private int playoutDelay;
        private Queue syncQueue;

        private PacketList pList;

        private NetClient netClient;
        private AudioPlayer aout;

        private Thread netThr;
        private Thread decodeThr;

        private bool isRunning = false;

        AudioPlayer.BufferDoneDelegate   bufferDone;

        public AudioDemuxer(Queue tsqueue, string addr, int port, int nAudioDev, short nSamples,
            short nBits, int playoutDelay)
        {
            currentDevice = nAudioDev;
            this.playoutDelay = playoutDelay;
            pList = new PacketList();
            syncQueue = tsqueue;

            // RequestData is passed to the player as its callback for each finished buffer.
            bufferDone = new AudioPlayer.BufferDoneDelegate(RequestData);

            aout = new AudioPlayer(nAudioDev, nSamples, nBits, bufferDone);

            netClient = new NetClient(addr, port);

            isRunning = true; // before the thread that loops on it starts

          

            netThr = new Thread(new ThreadStart(NetThread));
            netThr.Start();

            decodeThr = new Thread(new ThreadStart(DecodePacket));
            decodeThr.Start();
        }

        public void Stop()
        {
            isRunning = false;
            // The client is closed before the joins; NetThread rechecks isRunning only after
            // recvByte returns.
            netClient.Close();
            netThr.Join();
            decodeThr.Join();
        }

        public void NetThread()
        {


            
            byte[] packet = null;
            int packetSize = 0;

           // wait until the first packet arrives
            while (isRunning)
            {
                netClient.recvByte(ref packet, ref packetSize);

                // Skips empty reads and reads whose reported size differs from the buffer length.
                if (packetSize != packet.Length || packetSize == 0)
                    continue;

                AUDIOPACKET AP = new AUDIOPACKET();

                // convert it to a proper packet
                if (AP.SetBytes(ref packet))
                {
                    pList.Add(AP);

                }
              
            }
        }

        public void DecodePacket()
        {
            // wait until enough bytes are received
            while (pList.Size() < 2 && isRunning)
                Thread.Sleep(playoutDelay);
            if (isRunning)
            {
                   if (!aout.Load())
                       throw new Exception("Loading audio player failed.");

                   AUDIOPACKET AP;
                   AP = pList.Get();

                   // start the playing loop...
                   aout.InitBuffer(0, AP.AudioData, AP.AudioDataSize);
                   AP = pList.Get();
                   aout.InitBuffer(1, AP.AudioData, AP.AudioDataSize);
            }
        }

        public void RequestData(short curBuf)
        { 
            if (!isRunning)
                return;
            // This serializes RequestData callbacks with one another. PacketList's own methods
            // lock its internal table instead.
            lock (pList)
            {
                // Keeps at least one packet in reserve. With one or zero left, the else branch
                // pauses and rebuffers.
                if(pList.Size() > 1)
                {
                    AUDIOPACKET AP = pList.Get();
                    aout.InitBuffer(curBuf, AP.AudioData, AP.AudioDataSize);
                    aout.Play();

                    // Carries the timestamp of the packet just queued for playback, which
                    // SyncThread in VideoDemuxer compares with the shown frame's time.
                    QueueObj q = new QueueObj(AP.timeStamp, AP.mCursorSize, AP.mCursor,
                        AP.flags, AP.xMouse, AP.yMouse);
                    syncQueue.Enqueue(q);
                    Thread.Sleep(0);

                }
                else
                {
                    aout.Pause();
                    // Blocks this callback's thread until two packets arrive, then primes both
                    // buffers again.
                    DecodePacket();
                }
            }
        }
	}

    /// <summary>
    /// Stores received packets keyed by timestamp in a synchronized Hashtable, and Get returns the
    /// earliest.
    /// </summary>
    public class PacketList
    {
        private Hashtable ht;

        public PacketList()
        {
            ht = Hashtable.Synchronized(new System.Collections.Hashtable());
        }

        public void Add(Network.AUDIOPACKET value)
        {
            lock(ht)
            {
                try
                {
                    // Hashtable.Add throws on an existing key, so a second packet with the same
                    // timestamp is dropped.
                    ht.Add(value.timeStamp, value);
                }
                catch
                {
                    // ignore packets with a duplicate timestamp
                }
            }
        }

        public Network.AUDIOPACKET Get()
        {
            long soonest = long.MaxValue;


            Network.AUDIOPACKET rPacket;
           
            lock(ht)
            {
                // Linear scan for the smallest key; for example, keys {300, 100, 200} give 100.
                // Callers check Size() first.
                foreach (long tStamp in ht.Keys)
                {
                    if (soonest > tStamp)
                        soonest = tStamp;
                }

                rPacket = (Network.AUDIOPACKET)ht[soonest];
                ht.Remove(soonest);
            }
            return rPacket;
        }

        public int Size()
        {
            // Reads the count through the synchronized wrapper without taking the ht lock.
            return ht.Count;
        }
    }
}
