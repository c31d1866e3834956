using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Video
{
    // Encodes an area of the screen: a key frame is a JPEG of it, an inter frame the bounds
    // of what changed since the last frame (x, y as int) followed by a PNG of that part.
    public class VideoCapture
    {
        private Rectangle area;
        /// <summary>
        /// Pixels of the last frame taken, key or inter; getKeyFrame must run before getInterFrame,
        /// which compares against them.
        /// </summary>
        private int[] lastPixels;

        public VideoCapture(Rectangle area)
        {
            this.area = area;
        }

        /// <summary>
        /// Copies the screen area into a bitmap and its pixels row by row. At 32 bits per pixel the
        /// stride is Width * 4, so one block copy fills the array.
        /// </summary>
        private Bitmap Grab(out int[] pixels)
        {
            Bitmap bmp = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppRgb);
            using (Graphics g = Graphics.FromImage(bmp))
                g.CopyFromScreen(area.Location, Point.Empty, area.Size);
            BitmapData bits = bmp.LockBits(new Rectangle(Point.Empty, area.Size), ImageLockMode.ReadOnly,
                PixelFormat.Format32bppRgb);
            pixels = new int[area.Width * area.Height];
            Marshal.Copy(bits.Scan0, pixels, 0, pixels.Length);
            bmp.UnlockBits(bits);
            return bmp;
        }

        public byte[] getKeyFrame(bool lowQuality)
        {
            MemoryStream ms = new MemoryStream();
            EncoderParameters quality = new EncoderParameters(1);
            // On JPEG's 0 to 100 scale.
            quality.Param[0] = new EncoderParameter(Encoder.Quality, lowQuality ? 40L : 85L);
            using (Bitmap bmp = Grab(out lastPixels))
                bmp.Save(ms, Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid), quality);
            return ms.ToArray();
        }

        public byte[] getInterFrame()
        {
            int[] pixels;
            using (Bitmap bmp = Grab(out pixels))
            {
                // The bounds start out empty; x1 staying -1 means no pixel changed.
                int x0 = area.Width, y0 = area.Height, x1 = -1, y1 = -1;
                for (int i = 0; i < pixels.Length; i++)
                    if (pixels[i] != lastPixels[i])
                    {
                        x0 = Math.Min(x0, i % area.Width);
                        x1 = Math.Max(x1, i % area.Width);
                        y0 = Math.Min(y0, i / area.Width);
                        // Pixels are scanned in row order, so the last change found has the
                        // largest row. With width 100, index 250 is x 50, y 2.
                        y1 = i / area.Width;
                    }
                // The new pixels become the reference even when nothing changed.
                lastPixels = pixels;
                if (x1 < 0)
                    return new byte[0];
                MemoryStream ms = new MemoryStream();
                // The part's offset in the area, read back from bytes 0 and 4 by
                // VideoPlayer.AddFrame.
                ms.Write(BitConverter.GetBytes(x0), 0, 4);
                ms.Write(BitConverter.GetBytes(y0), 0, 4);
                // Right and bottom are exclusive, hence the +1; a single changed pixel gives a 1
                // by 1 part.
                using (Bitmap part = bmp.Clone(Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1), bmp.PixelFormat))
                    part.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }

    // The client's window: holds the picture that the frames build and shows it with the pointer.
    public class VideoPlayer : Form
    {
        public delegate void AddFrameDelegate(long timeStamp, byte[] frameData, bool isKeyframe);
        public delegate long ShowFrameDelegate(bool draw, int cursorSize, byte[] cursor, ushort x, ushort y);

        public bool isRunning;
        public AddFrameDelegate afDeleg;
        public ShowFrameDelegate sfDeleg;

        /// <summary>
        /// Null until the first key frame; inter frames before it are dropped.
        /// </summary>
        private Bitmap frame;
        /// <summary>
        /// Stays -1 until a frame has been applied, which ShowFrame also returns while there is no
        /// picture.
        /// </summary>
        private long frameTime = -1;
        private Icon pointer;

        public VideoPlayer()
        {
            afDeleg = new AddFrameDelegate(AddFrame);
            sfDeleg = new ShowFrameDelegate(ShowFrame);
            this.Text = "Ermes";
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.BackgroundImageLayout = ImageLayout.None;
        }

        private void AddFrame(long timeStamp, byte[] frameData, bool isKeyframe)
        {
            MemoryStream ms = new MemoryStream(frameData);
            if (isKeyframe)
            {
                // A copy, so the picture no longer rests on the stream it was decoded from.
                using (Image key = Image.FromStream(ms))
                    frame = new Bitmap(key);
                // The window takes the size of each key frame.
                this.ClientSize = frame.Size;
            }
            else if (frame != null)
            {
                // The PNG part starts after the 8-byte offset and is drawn unscaled at that
                // offset.
                using (Image part = Image.FromStream(new MemoryStream(frameData, 8, frameData.Length - 8)))
                using (Graphics g = Graphics.FromImage(frame))
                    g.DrawImageUnscaled(part, BitConverter.ToInt32(frameData, 0), BitConverter.ToInt32(frameData, 4));
            }
            else
                return; // no key frame yet
            frameTime = timeStamp;
        }

        private long ShowFrame(bool draw, int cursorSize, byte[] cursor, ushort x, ushort y)
        {
            if (frame == null)
                return -1;
            if (cursorSize > 0)
                pointer = new Icon(new MemoryStream(cursor, 0, cursorSize));
            // The pointer is drawn on a copy, so it never gets into the picture later frames build
            // on.
            Bitmap shown = new Bitmap(frame);
            if (draw && pointer != null)
                using (Graphics g = Graphics.FromImage(shown))
                    g.DrawIcon(pointer, x, y);
            // The old image is disposed only after the form holds the new one.
            Image old = this.BackgroundImage;
            this.BackgroundImage = shown;
            if (old != null)
                old.Dispose();
            return frameTime;
        }

        protected override void OnClosed(EventArgs e)
        {
            isRunning = false;
            base.OnClosed(e);
        }
    }
}
