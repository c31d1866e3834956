using System;
using System.Runtime.InteropServices;
using AudioLowLevel;

namespace AudioIn
{
	#region BufferIn class
	/// <summary>
	/// One capture block: a pinned header and pinned data array handed to the waveIn driver. The
	/// header's dwUser holds a GCHandle to the owning AudioCapture so the static callback can find
	/// it.
	/// </summary>
	internal class BufferIn : IDisposable
	{
		private Wave.WAVEHDR[] myHdr = new Wave.WAVEHDR[1]; // one header, pinned: the driver keeps its address
		private GCHandle myHdrHandle;
		private byte[] myData;
		private GCHandle myDataHandle;
		private IntPtr myaif;
		private AudioCapture myain;
		#region construction/destruction
		public BufferIn(IntPtr aif, AudioCapture ain)
		{
			myaif = aif;
			myain = ain;
		}

		public bool Init( int size )
		{// allocate memory, send to driver
			// Init runs again on a reused slot, so each call pins a fresh header and data array
			// rather than reusing the ones Dispose unpinned.
			myHdr = new Wave.WAVEHDR[1];

			myHdrHandle = GCHandle.Alloc( myHdr, GCHandleType.Pinned );
			myData = new byte[size];
			myDataHandle = GCHandle.Alloc( myData, GCHandleType.Pinned);
			// This handle is freed in Dispose. Until then it keeps the AudioCapture reachable from
			// the header.
			myHdr[0].dwUser = (IntPtr)GCHandle.Alloc(myain);
			myHdr[0].lpData = myDataHandle.AddrOfPinnedObject();
			myHdr[0].dwBufferLength = size;
			// The header must be prepared before it is queued. The result of the prepare call is
			// not checked.
			Wave.waveInPrepareHeader( myaif, ref myHdr[0], 
				(uint)Marshal.SizeOf(myHdr[0]) );
			if (Wave.waveInAddBuffer( myaif, ref myHdr[0], 
				(uint)Marshal.SizeOf(myHdr[0]) ) != 0)
				return false;
			return true;
		}

		public void Dispose()
		{
			Wave.waveInUnprepareHeader( myaif, ref myHdr[0], 
				(uint)Marshal.SizeOf(myHdr[0]) );
			if (myHdrHandle.IsAllocated)
			{// a buffer may be disposed twice: when done and when all are freed
				((GCHandle)myHdr[0].dwUser).Free();
				myHdrHandle.Free();
				myDataHandle.Free();
			}
		}
		#endregion
		#region callback functions
		/// <summary>
		/// Runs on the driver's thread for every wave-in message, but only MM_WIM_DATA is acted on.
		/// Exceptions are swallowed so none propagate back into the driver's call.
		/// </summary>
		internal static void WaveInProc(IntPtr hdrvr, int uMsg, int dwUser, 
			ref Wave.WAVEHDR wavhdr, int dwParam2)
		{//need to know when buffer is done recording, so wait for MM_WIM_DATA
			if (uMsg == Wave.MM_WIM_DATA)
			{
				try
				{//get back reference to client AudioIO class
					GCHandle gch = (GCHandle)wavhdr.dwUser;
					AudioCapture ain = (AudioCapture)gch.Target;
					//tell client this buffer is done, away from the driver's thread
					System.Threading.ThreadPool.QueueUserWorkItem( delegate
					{
						// Takes the same lock as Stop and Dispose, so a buffer is never handled
						// while the buffers are being freed.
						try { lock (ain) ain.BlockDone(); } catch { }
					});
				}
				catch
				{
				}
			}
		}
		#endregion

		/// <summary>
		/// Returns the full buffer length; dwBytesRecorded is not read.
		/// </summary>
		public int GetData( ref IntPtr data)
		{
			data = myHdr[0].lpData;
			return myHdr[0].dwBufferLength;
		}
	}
	#endregion
	#region AudioCapture class
	// receives blocks of audio, places them on buffer to be saved to file
	public class AudioCapture : IDisposable
	{
		public delegate void BufferReadyDelegate( byte[] buffer, int size );

		BufferReadyDelegate myBufferReady;

		Wave.DoneCallback myBufferProc;

		private IntPtr aif = IntPtr.Zero; // handle to waveform audio device

		private Wave.PCMWAVEFORMAT PcmFormat;

		private BufferIn[] BuffersIn = null;

		private int curBlock;

		private int nBlocks;

		private uint	bufferSize;

		private bool inited = false;

		private bool isRecording = false;

		public AudioCapture(BufferReadyDelegate nBufferReady )
		{
			myBufferReady = nBufferReady;
			// With 10, the slot array has 11 entries (0..10), and block indices wrap from 10 back
			// to 0.
			nBlocks = 10;
		}

		public bool Load( int curDevice, int nSamples, 
			Int16 nBits, uint nBufferSize )
		{//just open wave audio system
			if (isRecording)
				return false;
			if (inited)
				return true;
			bufferSize = nBufferSize;
			// Kept in a field so the delegate stays alive while the driver holds its function
			// pointer.
			myBufferProc = new Wave.DoneCallback( BufferIn.WaveInProc );
			PcmFormat = new Wave.PCMWAVEFORMAT( nSamples, nBits );
			if (Wave.waveInOpen(ref aif, curDevice, ref PcmFormat, myBufferProc, 
				0, Wave.CALLBACK_FUNCTION ) != 0)
				return false;
			// Two buffers are queued up front, so the driver always has one in reserve while
			// another is handled.
			BuffersIn = new BufferIn[nBlocks+1];
			BuffersIn[0] = new BufferIn( aif, this );
			BuffersIn[1] = new BufferIn( aif, this );
			if (!InitBuffer( 0 ) || !InitBuffer(1) )
				return false;
			curBlock = 0;
			inited = true;
			return true;
		}
		public bool InitBuffer( int bufIndex )
		{
			if (BuffersIn[bufIndex] == null)
				BuffersIn[bufIndex] = new BufferIn( aif, this );
			if (!BuffersIn[bufIndex].Init((int)bufferSize))
				return false;
			return true;
		}

		public void BlockDone( )
		{
			if (!inited) // buffers handed back by the reset in FreeBuffers
				return;
			// The next block is already queued, so the one after it is queued here. For example,
			// curBlock 3 gives nextBlock 4 and queues 5; curBlock 9 gives nextBlock 10 and queues
			// 0.
			short nextBlock = (short)((curBlock == nBlocks) ? 0 : 
				curBlock+1); 
			// Queued before the finished block is copied, so the driver keeps two buffers.
			InitBuffer((nextBlock == nBlocks) ? 0 : nextBlock+1);
			IntPtr data = IntPtr.Zero;
			int dataSize = BuffersIn[curBlock].GetData(ref data);
			byte[] buffer = new byte[dataSize];
			Marshal.Copy (data, buffer, 0, dataSize);
			// The slot keeps its BufferIn object. A later InitBuffer calls Init on it again.
			BuffersIn[curBlock].Dispose();
			myBufferReady( buffer, dataSize);
			curBlock = nextBlock;
		}

		public bool Start( )
		{// start waveform recording
			if (!inited || isRecording)
				return false;
			if (Wave.waveInStart( aif ) != 0)
				return false;
			isRecording = true;
			return true;
		}

		public void Stop( )
		{
			Wave.waveInStop( aif );
			lock (this) FreeBuffers(); // not while BlockDone handles a buffer
			isRecording = false;
		}

		public void Dispose()
		{
			myBufferProc = null;
			//when AudioCapture disposed 
			//(by doc close, app close) make sure clean up
			lock (this) FreeBuffers(); // not while BlockDone handles a buffer
		}

		private void FreeBuffers()
		{
			// Cleared first, so the BlockDone calls triggered by the reset below return at once.
			inited = false;
			Wave.waveInReset(aif); // hand back the queued buffers, else the device will not close
			if (BuffersIn != null)
			{
				for (int i = 0; i < BuffersIn.Length; i++)
				{
					if (BuffersIn[i] != null)
					{
						BuffersIn[i].Dispose();
						BuffersIn[i] = null;
					}
				}
				BuffersIn = null;
			}
			Wave.waveInClose(aif);
			aif = IntPtr.Zero;
		}

	}
	#endregion
}
