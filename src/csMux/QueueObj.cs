/*
 * Holds one played audio packet's timestamp and, only when its flags equal 1, the cursor size,
 * image and position for the video side to draw. GetInfo copies the cursor fields out only when
 * drawing is set, and it always returns the timestamp.
 */
namespace Mux
{
	internal class QueueObj
	{
        long  ts;
        int   mSize;
        byte[] mIcon;
        ushort x;
        ushort y;
        private bool draw;

		public QueueObj(long timestamp,  int nmSize, byte[] nmIcon, byte flags,
            ushort nX, ushort nY)
		{
            ts = timestamp;


            if (flags == 1)
            {
                draw = true;
                mSize = nmSize;
                mIcon = nmIcon;
                x = nX;
                y = nY;
            }
            else
                draw = false;
		}

        public long GetInfo(ref bool nDraw, ref int nCursorSize, ref byte[] nCursor, ref ushort nX, ref ushort nY)
        {
            // Assignment, not comparison. When draw is false, the caller's cursor variables keep
            // their earlier values.
            if (nDraw = draw)
            {
                nX = x;
                nY = y;
                nCursorSize = mSize;
                nCursor = mIcon;
            }
           
            return ts;
        }

      
	}
}
