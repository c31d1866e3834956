/*
 * Wraps the Windows multimedia (winmm) waveform API for the capture and playback classes, and adds
 * two helpers that poll the system. Wave holds the P/Invoke declarations and the structures they
 * pass: PCMWAVEFORMAT describes the sample format handed to waveInOpen and waveOutOpen, WAVEHDR
 * describes each buffer queued to a device, and DoneCallback is the shape of the function the
 * driver calls when a buffer finishes. Device walks the capture devices, one per call, through a
 * WAVEINCAPS byte buffer. MouseCapture reads the cursor position relative to a rectangle and, on a
 * countdown, the current cursor image as icon bytes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;

namespace AudioLowLevel
{
	public class Wave
	{// callback flag for wave in open.
		/// <summary>
		/// Passed as fdwOpen so the driver calls the DoneCallback given as dwCallback.
		/// </summary>
		public const int CALLBACK_FUNCTION = 0x00030000;

		// wave in messages
		public const int MM_WIM_DATA = 0x3C0;

		// wave out messages
		public const int MM_WOM_DONE = 0x3BD;

		#region low level API calls

		/// <summary>
		/// The DoneCallback passed here must stay referenced while the device is open, since the
		/// driver calls it after this call returns; the capture and playback classes keep it in a
		/// field for that reason.
		/// </summary>
		[ DllImport( "winmm.dll" ) ]
		public static extern int waveInOpen( ref IntPtr phwi, int uDeviceID,
			ref PCMWAVEFORMAT pwfx, DoneCallback dwCallback,
			int dwInstance, int fdwOpen );

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveInClose( IntPtr hwi );

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveInReset( IntPtr hwi );

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveInStart( IntPtr hwi );

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveInStop( IntPtr hwi );

		[ DllImport( "winmm.dll" ) ]
		public static extern int waveInGetNumDevs( );

		[ DllImport( "winmm.dll", CharSet = CharSet.Unicode ) ] // WAVEINCAPSW, as WAVEINCAPS reads it
		public static extern int waveInGetDevCaps( uint uDeviceID, Byte[] pwic,
			uint cbwic );

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveInAddBuffer( IntPtr hwi, ref WAVEHDR pwh,
			uint cbwh );

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveInPrepareHeader( IntPtr hwi, ref WAVEHDR pwh,
			uint cbwh );

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveInUnprepareHeader( IntPtr hwi, ref WAVEHDR pwh,
			uint cbwh );

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveInGetVolume( IntPtr hwi, ref int vol);

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveInSetVolume( IntPtr hwi, int vol );

		[ DllImport( "winmm.dll" ) ]
		public static extern int waveOutOpen( ref IntPtr phwi, int uDeviceID,
			ref PCMWAVEFORMAT pwfx, DoneCallback dwCallback,
			int dwInstance, int fdwOpen );

		[ DllImport( "winmm.dll" ) ]
		public static extern int waveOutWrite( IntPtr phwi, ref WAVEHDR pwh,
			uint cbwh );

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveOutClose( IntPtr hwi );

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveOutReset( IntPtr hwi );

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveOutRestart( IntPtr hwi );

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveOutPause( IntPtr hwi );

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveOutPrepareHeader( IntPtr hwi, ref WAVEHDR pwh,
			uint cbwh );

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveOutUnprepareHeader( IntPtr hwi, ref WAVEHDR pwh,
			uint cbwh );

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveOutGetVolume( IntPtr hwi, ref int vol);

		[ DllImport( "winmm.dll" ) ]
		public static extern uint waveOutSetVolume( IntPtr hwi, int vol );

		#endregion

		/// <summary>
		/// Field order must match the native format structure, since it is passed by reference to
		/// the open calls.
		/// </summary>
		public struct PCMWAVEFORMAT
		{
			public Int16 wFormatTag;
			public Int16 nChannels;
			public Int32 nSamplesPerSec;
			public Int32 nAvgBytesPerSec;
			public Int16 nBlockAlign;
			public Int16 wBitsPerSample;
			/* add 16 bits of useless padding to the end of this 
			 * structure so that interop will see the right size*/
			public Int16 cbSize;

			/// <summary>
			/// Always mono PCM. nBlockAlign is bits/8 with integer division, so 16 bits gives 2
			/// bytes per sample frame, and a rate of 44100 then gives nAvgBytesPerSec of 88200; 8
			/// bits gives 1 byte and 44100.
			/// </summary>
			public PCMWAVEFORMAT( int rate, Int16 bits )
			{
				wFormatTag = 0x0001;
				nChannels = 0x0001;
				nSamplesPerSec = rate;
				wBitsPerSample = bits;
				cbSize = 0x0000;
				nBlockAlign = (Int16) (bits/8);
				nAvgBytesPerSec = rate * nBlockAlign;
			}
		}


		/// <summary>
		/// Wraps the 80-byte buffer that waveInGetDevCaps fills and reads fields from fixed offsets
		/// with BitConverter; the implicit conversion lets an instance be passed where the import
		/// expects a byte array.
		/// </summary>
		public class WAVEINCAPS
		{
			private const UInt32 WAVEINCAPS_SIZE = 80;
			private Byte[] m_data = null;

			public UInt32 Size
			{
				get { return WAVEINCAPS_SIZE; }
			}

			public UInt16 wMid
			{
				get { return BitConverter.ToUInt16(m_data,0); }
			}

			public UInt16 wPid
			{
				get { return BitConverter.ToUInt16(m_data,2); }
			}

			public UInt32 vDriverVersion
			{
				get { return BitConverter.ToUInt32(m_data,4); }
			}

			/// <summary>
			/// Reads 32 UTF-16 characters from bytes 8 to 71 and keeps any null padding after the
			/// name, so the string length is always 32.
			/// </summary>
			public String szPname
			{
				get
				{
					char[] szPname = new char[32];
					for (int i = 0; i < 32; i++)
						szPname[i] = (char)BitConverter.ToUInt16(m_data,i*2+8);
					return new String(szPname);
				}
			}

			public UInt32 dwFormats
			{
				get { return BitConverter.ToUInt32(m_data,72); }
			}

			public UInt16 wChannels
			{
				get { return BitConverter.ToUInt16(m_data,76); }
			}

			public UInt16 wReserved1
			{
				get { return BitConverter.ToUInt16(m_data,78); }
			}

			public WAVEINCAPS( )
			{
				m_data = new byte[WAVEINCAPS_SIZE];
			}

			public static implicit operator Byte[] (WAVEINCAPS caps)
			{
				return caps.m_data;
			}

		}
		/// <summary>
		/// Signature shared by BufferIn.WaveInProc and BufferOut.WaveOutProc; the dwUser field of
		/// the header, not this parameter, carries the GCHandle back to the owning object.
		/// </summary>
		public delegate void DoneCallback( IntPtr hdrvr, int uMsg, int dwUser,
			ref WAVEHDR wavhdr, int dwParam2);


		// WAVEHDR definition
		public struct WAVEHDR {
			public IntPtr lpData;                 // pointer to locked data block
			public int   dwBufferLength;         // length of data block
			public int   dwBytesRecorded;        // used for input only
			public IntPtr dwUser;                 // for client's use
			public int   dwFlags;                // assorted flags (see defines)
			public int   dwLoops;                // loop control counter
			public IntPtr lpNext;                 // PWaveHdr, reserved for driver
			public int   reserved;               // reserved for driver
		}

		
	}

	/// <summary>
	/// Enumerates capture devices with state: curNum advances on each successful call and is never
	/// reset, so a fresh Device is needed to list them again.
	/// </summary>
	public class Device
	{
		public struct aDevice 
		{
			public int num;
			public String name;
		}

		private uint curNum = 0;

		/// <summary>
		/// Returns num -1 once every device has been returned; with two devices the calls yield 0,
		/// 1, then -1 on every later call.
		/// </summary>
		public aDevice getNextDevice()
		{
			aDevice result = new aDevice();
			result.num = -1;
			uint maxNum = (uint) Wave.waveInGetNumDevs();
			if (curNum == maxNum)
				return result;
			Wave.WAVEINCAPS caps = new Wave.WAVEINCAPS( );
			Wave.waveInGetDevCaps( curNum, caps, caps.Size );
			result.num = (int)(curNum++);
			result.name = caps.szPname;
			return result;
		}
	}

}

namespace AudioIn
{
	/// <summary>
	/// Polled helper: getPosition maps the screen cursor into the area rectangle, and getPointer
	/// returns the cursor image as icon file bytes.
	/// </summary>
	public class MouseCapture
	{
	    [ StructLayout( LayoutKind.Sequential ) ]
	    public struct POINT
	    {
		    public int x;
		    public int y;
	    }

	    [ StructLayout( LayoutKind.Sequential ) ]
	    public struct CURSORINFO
	    {
		    public Int32 cbSize;
		    public Int32 flags;
		    public IntPtr hCursor;
		    public POINT ptScreenPos;
	    }

		[ StructLayout( LayoutKind.Sequential ) ]
		public struct ICONINFO
		{
			public bool fIcon;
			public int xHotspot;
			public int yHotspot;
			public IntPtr hbmMask;
			public IntPtr hbmColor;
		}

	    public const Int32 CURSOR_SHOWING = 0x00000001;

	    [ System.Runtime.InteropServices.DllImport( "user32.dll" ) ]
	    public static extern bool GetCursorInfo(out CURSORINFO pci );

	    [ DllImport( "user32.dll" ) ]
	    public static extern IntPtr CopyIcon( IntPtr hIcon );

		[ DllImport( "user32.dll" ) ]
		public static extern bool GetIconInfo( IntPtr hIcon, 
			out ICONINFO piconinfo );

		[ DllImport( "user32.dll" ) ]
		public static extern bool DestroyIcon( IntPtr hIcon );

		[ DllImport( "gdi32.dll" ) ]
		public static extern bool DeleteObject( IntPtr hObject );

		/// <summary>
		/// Four bytes sampled from the last reported cursor image, used by getPointer to detect a
		/// change.
		/// </summary>
		private byte[] mouseRef;
		Rectangle area;
		short counter;

		public MouseCapture( Rectangle narea )
		{
			area = narea;
			mouseRef = new byte[4];

			mouseRef[0] = mouseRef[1] = mouseRef[2] = mouseRef[3] = 0x00;
			counter = 10;
		}

		/// <summary>
		/// Outside area it returns false and pnt keeps screen coordinates; inside, pnt becomes
		/// relative to the area's top-left corner.
		/// </summary>
		public bool getPosition( ref Point pnt )
		{
			pnt = Cursor.Position;
			if ( area.Contains( pnt ) )
			{
				pnt.X -= area.X;
				pnt.Y -= area.Y;
				return true;
			}
			return false;
		}

		/// <summary>
		/// counter is a countdown: starting at 10, the first eleven calls return true with an empty
		/// array, and capture begins when the post-decrement test sees a negative value.
		/// </summary>
		public bool getPointer( ref byte[] mouseCursor )
		{
			mouseCursor = new byte[0];
			if (counter-- < 0)
			{
				MemoryStream ms = new MemoryStream();
				CURSORINFO cursor = new CURSORINFO();
				cursor.cbSize = Marshal.SizeOf( cursor );
				// cbSize must be set before the call, as GetCursorInfo checks it.
				if (GetCursorInfo( out cursor ))
				{
					if (cursor.flags == CURSOR_SHOWING)
					{
						// The cursor is copied so it can be saved and destroyed here; GetIconInfo
						// creates the mask and colour bitmaps, which are deleted separately.
						IntPtr hicon = CopyIcon( cursor.hCursor);
						ICONINFO iconInfo;
						if (GetIconInfo( hicon, out iconInfo ))
						{
							System.Drawing.Icon.FromHandle(hicon).Save(ms);
							mouseCursor = ms.ToArray();
							DeleteObject( iconInfo.hbmMask );
							DeleteObject( iconInfo.hbmColor );
						}
						DestroyIcon( hicon );
					}
				}

				// Images over 700 bytes are compared by four bytes at fixed offsets: an unchanged
				// set returns false, a new set is stored and returns true. This branch leaves
				// counter negative, so the next call captures again; a smaller or empty result
				// resets the countdown to 10 and returns true.
				if (mouseCursor.Length > 700)
				{
					if ((mouseRef[0] == mouseCursor[335]) && 
						(mouseRef[1] == mouseCursor[340]) &&
						(mouseRef[2] == mouseCursor[355]) && 
						(mouseRef[3] == mouseCursor[356]))
						return false;
					mouseRef[0] = mouseCursor[335];
					mouseRef[1] = mouseCursor[340];
					mouseRef[2] = mouseCursor[355];
					mouseRef[3] = mouseCursor[356];
					return true;
				}
				counter = 10;
			}
			return true;
		}

	}

}
