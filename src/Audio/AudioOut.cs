using System;
using System.Runtime.InteropServices;
using AudioLowLevel;

namespace AudioOut
{
	/// <summary>
	/// One playback block. The constructor copies the data in and queues it at once.
	/// </summary>
	internal class BufferOut : IDisposable
	{
		private Wave.WAVEHDR[] myHdr = new Wave.WAVEHDR[1]; // one header, pinned: the driver keeps its address
		private GCHandle myHdrHandle;
		private byte[] myData;
		private GCHandle myDataHandle;
		private IntPtr myaif;
		#region construction/destruction
		public BufferOut(IntPtr aif, AudioPlayer aout, byte[] aData, int aDataSize)
		{
			myaif = aif;
			myHdrHandle = GCHandle.Alloc( myHdr, GCHandleType.Pinned );
			myHdr[0].dwUser = (IntPtr)GCHandle.Alloc(aout);
			myData = new byte[aDataSize];
			myDataHandle = GCHandle.Alloc(myData, GCHandleType.Pinned );
			myHdr[0].lpData = myDataHandle.AddrOfPinnedObject();
			myHdr[0].dwBufferLength = aDataSize;
			Wave.waveOutPrepareHeader(myaif, ref myHdr[0], (uint)Marshal.SizeOf(myHdr[0]) );
			// The data must be in place before waveOutWrite hands the buffer to the device.
			Marshal.Copy(aData, 0, myHdr[0].lpData, aDataSize);
			Wave.waveOutWrite( myaif, ref myHdr[0], (uint)Marshal.SizeOf(myHdr[0]) );
		}

		public void Dispose()
		{
			Wave.waveOutUnprepareHeader(myaif, ref myHdr[0], (uint)Marshal.SizeOf(myHdr[0]) );
			if (myHdrHandle.IsAllocated)
			{// a buffer may be disposed twice: when done and when all are freed
				((GCHandle)myHdr[0].dwUser).Free();
				myHdrHandle.Free();
				myDataHandle.Free();
			}
		}
		#endregion
		#region callback function
		/// <summary>
		/// hdrvr is forwarded so BlockDone can ignore buffers from a device it no longer holds.
		/// </summary>
		internal static void WaveOutProc(IntPtr hdrvr, int uMsg, int dwUser, 
			ref Wave.WAVEHDR wavhdr, int dwParam2)
		{//need to know when buffer is done playing, so wait for WOM_DONE
			if (uMsg == Wave.MM_WOM_DONE)
			{
				try
				{//get back reference to client AudioIO class
					GCHandle gch = (GCHandle)wavhdr.dwUser;
					AudioPlayer aout = (AudioPlayer)gch.Target;
					//tell client this buffer is done, away from the driver's thread
					System.Threading.ThreadPool.QueueUserWorkItem( delegate
					{
						try { lock (aout) aout.BlockDone(hdrvr); } catch { }
					});
				}
				catch
				{
				}
			}
		}
		#endregion
	}
	#region AudioOut class
	public class AudioPlayer : IDisposable
	{
		private IntPtr aif = IntPtr.Zero; // handle to waveform audio device

		private Wave.PCMWAVEFORMAT PcmFormat;

		private BufferOut[] BuffersOut = null;

		private short curBuf = 0;

		private bool isPlaying = false;

		private int curDevice;

		private Wave.DoneCallback myBufferProc;

		public delegate void BufferDoneDelegate(short curBuf);

		private BufferDoneDelegate myBufferDone;

		public AudioPlayer( int curDevice, int nSamples, 
			short nBits, BufferDoneDelegate nBufferDone )
		{
			this.curDevice = curDevice;
			myBufferDone = nBufferDone;
			isPlaying = false;
			myBufferProc = new Wave.DoneCallback( BufferOut.WaveOutProc );
			PcmFormat = new Wave.PCMWAVEFORMAT( nSamples, nBits);
			// Two slots, with curBuf alternating 0, 1, 0. The client fills a slot through
			// InitBuffer after being told it is done.
			BuffersOut = new BufferOut[2];
			curBuf = 0;
		}

		public bool Load( )
		{//open wave audio system
			if (isPlaying)
				return false;
			if (Wave.waveOutOpen(ref aif, curDevice, ref PcmFormat,
				myBufferProc, 0, Wave.CALLBACK_FUNCTION ) != 0)
				return false;
			// Load marks the player as playing. Play only resumes after Pause.
			curBuf = 0;
			isPlaying = true;
			return true;
		}

		public void InitBuffer( short bufNum, byte[] aData, int aDataSize )
		{
			BuffersOut[bufNum] = new BufferOut(aif, this, aData, aDataSize);
		}

		public bool BlockDone( IntPtr device )
		{
			if (device != aif) // the last buffer of a device that Pause and Load left behind
				return true;
			// Toggles between the two slots: 0 becomes 1 and 1 becomes 0.
			short newBuf = (short)(curBuf == 0 ? 1 : 0);
			BuffersOut[curBuf].Dispose();
			// Runs under lock(aout), so Dispose also waits out these 100 ms.
			System.Threading.Thread.Sleep(100);
			short doneBuf = curBuf;
			curBuf = newBuf; // before myBufferDone: it may Load the player again, which starts at 0
			myBufferDone( doneBuf);
			return true;
		}

		public bool Play( )
		{//restart paused waveform playback
			if (isPlaying)
				return true;
			if (Wave.waveOutRestart( aif ) != 0)
				return false;
			isPlaying = true;
			return true;
		}

		public void Pause( )
		{
			Wave.waveOutPause( aif );
			isPlaying = false;
		}

		public void Dispose()
		{
			myBufferProc = null;
//when AudioPlayer disposed (by doc close, app close) make sure clean up
			lock (this) FreeBuffers(); // not while BlockDone handles a buffer
		}

		private void FreeBuffers()
		{
			// Buffers returned by the reset still reach BlockDone, which disposes the current
			// slot. The loop's Dispose calls then meet handles that are already freed.
			Wave.waveOutReset(aif); // hand back the queued buffers, else the device will not close
			if (BuffersOut != null)
			{
				for (int i = 0; i < BuffersOut.Length; i++)
				{
					if (BuffersOut[i] != null)
					{
						BuffersOut[i].Dispose();
						BuffersOut[i] = null;
					}
				}
				BuffersOut = null;
			}
			Wave.waveOutClose(aif);
			aif = IntPtr.Zero;
		}
	}
	#endregion
}
