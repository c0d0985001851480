/*
 * Pulls single video frames from a camera over TFTP. Each GetNext call asks the camera's port-69
 * server for a file whose name encodes codec, SD mode, resolution, region and stream number, then
 * blocks until the transfer finishes. The last received block carries metadata: flags, image
 * rectangle, quality and an NTP timestamp. GetNext uses it to put a generated H.264 or JPEG header
 * in front of the payload. The rebuilt stream can be appended to a MediaFileMaker and decoded into
 * a Bitmap, with the frame time drawn on it in recording and playback modes. Handled failures give
 * placeholder bitmaps.
 */
using System;
using System.Text;
using System.Net;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Tftp.Net;
using FFmpegDotNet;
using AVImageHeaderGenerator;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

namespace SDCardView
{
    internal class ImageStream
    {
        /// <summary>
        /// Picks the sd= part of each request: live adds nothing, and the other two add
        /// sd=recording or sd=playback.
        /// </summary>
        public enum Mode
        {
            live,
            liveAndSDRecording,
            playback
        }

        protected FFmpegDecoder decoder;
        protected TftpClient tftpClient;
        /// <summary>
        /// Codec and resolution choice. It is null only when the playback-only constructor built
        /// the stream; then the getters below report false and the trailer's MPEG flag picks the
        /// decoding path.
        /// </summary>
        protected CodingAndResolution candr;

        protected ushort width;
        protected ushort height;
        protected ushort streamID;
        protected Mode mode;
        /// <summary>
        /// When true, the next request asks for an I-frame. GetNext clears it while building the
        /// request, and the constructors, RequestIFrameNext and the two setters set it again.
        /// </summary>
        protected bool bJustStarted;

        /// <summary>
        /// Set by transfer_OnFinished and waited on by GetNext, so each instance can have only one
        /// transfer in flight.
        /// </summary>
        protected AutoResetEvent TransferFinishedEvent = new AutoResetEvent(false);

        public void RequestIFrameNext()
        {
            bJustStarted = true;
        }

        public bool IsMPEG4
        { get {
            if (candr == null) return false;
            return candr.IsMPEG4; 
        }
          set {
              if (candr != null)
              {
                  candr.IsMPEG4 = value;
                  bJustStarted = true;
              }
        }
        }

        public bool IsFullResolution
        { get {
            if (candr == null) return false;
            return candr.IsFullRes; 
        }
          set {
                  if (candr != null)
                  {
                      candr.IsFullRes = value;
                      bJustStarted = true;
                  }
        }
        }
        public bool IsRecording
        { get { return (mode == Mode.liveAndSDRecording); } }
        public bool IsPlaying
        { get { return (mode == Mode.playback); } }

        /// <summary>
        /// The stream number is a random value from 0 to 999, sent as ssn in every request of this
        /// instance.
        /// </summary>
        public ImageStream( IPAddress ipAddress, bool bMPEG4, bool bFullResolution, ushort width, ushort height, Mode mode )
        {
            IPEndPoint tftpServer = new IPEndPoint(ipAddress, 69);
            tftpClient = new TftpClient(tftpServer);
            candr = new CodingAndResolution(bMPEG4, bFullResolution);
            this.width = width;
            this.height = height;
            this.mode = mode;
            Random rnd = new Random();
            streamID = (ushort)rnd.Next(1000);
            decoder = new FFmpegDecoder();
            decoder.Start(true);
            bJustStarted = true;
        }

        /// <summary>
        /// Playback-only form with no stored choice, so requests go out as image? with res=half and
        /// sd=playback.
        /// </summary>
        public ImageStream( IPAddress ipAddress, ushort width, ushort height)
        {
            IPEndPoint tftpServer = new IPEndPoint(ipAddress, 69);
            tftpClient = new TftpClient(tftpServer);
            candr = null;
            this.width = width;
            this.height = height;
            this.mode = Mode.playback;
            Random rnd = new Random();
            streamID = (ushort)rnd.Next(1000);
            decoder = new FFmpegDecoder();
            decoder.Start(true);
            bJustStarted = true;
        }

        /// <summary>
        /// An H.264 I-frame request in recording mode at full resolution, with 1280x720 and stream
        /// 42, reads
        /// h264?sd=recording;res=full;x0=0;y0=0;x1=1280;y1=720;doublescan=0;iframe=1;qp=21;ssn=42;.
        /// JPEG requests carry quality=16 instead, with no iframe flag.
        /// </summary>
        protected string GenerateRequestString( bool bIsIFrame )
        {
            StringBuilder sb = new StringBuilder(100);
            sb.Append(IsMPEG4 ? "h264?" : "image?");
            switch (mode)
            {
                case Mode.liveAndSDRecording:
                    sb.Append("sd=recording;");
                    break;
                case Mode.playback:
                    sb.Append("sd=playback;");
                    break;
            }
            sb.Append(IsFullResolution ? "res=full;" : "res=half;");
            sb.Append("x0=0;y0=0;");
            sb.Append(string.Format("x1={0};y1={1};doublescan=0;", width, height));
            if (IsMPEG4)
            {
                sb.Append(bIsIFrame ? "iframe=1;" : "iframe=0;");
                sb.Append("qp=21;");
            }
            else
            {
                sb.Append("quality=16;");
            }
            sb.Append(string.Format("ssn={0};", streamID));
            return sb.ToString();
        }

        // returns false if all is ok, true if the stream has closed
        public bool GetNext(bool bProduceBitmap, out Bitmap bmp, out DateTime frameTimeStamp, MediaFileMaker mfm)
        {
            bmp = null;
            // The I-frame flag is consumed before the transfer, so a failed fetch does not repeat
            // the I-frame request.
            string sRequestString = GenerateRequestString(bJustStarted);
            bJustStarted = false;
            frameTimeStamp = DateTime.MinValue;

            ITftpTransfer transfer = tftpClient.Receive(sRequestString);

            transfer.TransferMode = TftpTransferMode.octet;
            // Asks for 1450-byte blocks. The finish handler is attached and UserContext set before
            // Start, because the static handler finds this instance only through UserContext.
            transfer.Options.Request("blksize", "1450");
            transfer.OnFinished += new TftpEventHandler(transfer_OnFinished);
            // this will be the image data we receive
            MemoryStream outputStream = new MemoryStream();

            transfer.UserContext = this;
            transfer.Start(outputStream);

            // The wait gives up after two seconds and returns a blank bitmap, but the frame is
            // still reported as not the end of the stream. The late transfer is let go, so that
            // its finish does not end the next call's wait.
            if (!TransferFinishedEvent.WaitOne(2000))
            {
                transfer.OnFinished -= new TftpEventHandler(transfer_OnFinished);
                TransferFinishedEvent.Reset();
                Bitmap noFramebitmap = new Bitmap(width, height);
                if ( Program.bShowErrors )
                {
                    WriteTextOnImage(noFramebitmap, "Error: Cannot access frame!");
                }
                bmp = noFramebitmap;
                
                return false;
            }

            bool bIsReset;
            bool bIsLastFrame;
            bool bIsMPEG;
            bool bIsHiRes;
            byte quality;
            Rectangle imageRect;
            bool bIsIFrame;
            int imgScale;
            uint ntpTimeSeconds;
            uint ntpTimeSecFractional;
            // The frame metadata travels in the last TFTP block. Anything shorter than the 94
            // bytes ParseImageTrailer reads counts as a bad frame and returns a placeholder and
            // false.
            byte[] trailer = transfer.LastBlock != null ? transfer.LastBlock.Bytes : null;
            if (trailer == null || trailer.Length < 94)
            {
                Bitmap badFrameBitmap = new Bitmap(width, height);
                if (Program.bShowErrors)
                {
                    WriteTextOnImage(badFrameBitmap, "Error: Invalid frame data!");
                }
                bmp = badFrameBitmap;
                return false;
            }
            ParseImageTrailer(trailer, out bIsReset, out bIsLastFrame, out bIsMPEG, out bIsHiRes, out quality, out imageRect, out bIsIFrame, out imgScale, out ntpTimeSeconds, out ntpTimeSecFractional);

            // The payload needs at least two bytes because the JPEG path skips the first two. A
            // shorter payload flagged as the last frame is the only case where GetNext returns
            // true, with the timestamp set to DateTime.MaxValue.
            if (outputStream.ToArray().Length < 2)
            {
                Bitmap myBitmap = new Bitmap(width, height);
                if( bIsLastFrame )
                {
                    WriteTextOnImage(myBitmap, "End of Video");                    
                    frameTimeStamp = DateTime.MaxValue;
                }
                else
                {
                    if (Program.bShowErrors)
                    {
                        WriteTextOnImage(myBitmap, "Error: No Frame data!");
                    }
                    frameTimeStamp = DateTime.MinValue;
                }
                bmp = myBitmap;
                return bIsLastFrame;
            }

            // A zero seconds field, as set for trailers without the eight timestamp bytes, leaves
            // frameTimeStamp at DateTime.MinValue.
            if (ntpTimeSeconds != 0)
            {
                NTPTime timestamp = new NTPTime(ntpTimeSeconds, ntpTimeSecFractional);
                frameTimeStamp = DateTimeUtility.GetTimeFromNTP(timestamp);
            }

            // Half-resolution frames are half the trailer rectangle, so a 1280x720 rectangle gives
            // a 640x360 header when the hi-res byte is zero.
            ushort w = (ushort)(bIsHiRes ? imageRect.Width : imageRect.Width / 2);
            ushort h = (ushort)(bIsHiRes ? imageRect.Height : imageRect.Height / 2);
            // The stored choice wins when candr exists; otherwise the trailer's MPEG flag decides.
            if ( candr != null ? candr.IsMPEG4 : bIsMPEG)
            {
                byte[] header = H264Header.GetHeader(w,h, bIsIFrame);
                byte[] delimiter = H264Header.GetDelimiter();
                MemoryStream h264Stream = new MemoryStream();
                h264Stream.Write(header, 0, header.Length);
                h264Stream.Write(outputStream.ToArray(), 0, outputStream.ToArray().Length);
                h264Stream.Write(delimiter, 0, delimiter.Length);
                h264Stream.Seek(0, SeekOrigin.Begin);
                // Copying into the media file leaves the stream at its end, so it is rewound. The
                // timestamp is recorded even when it is DateTime.MinValue.
                if (mfm != null)
                {
                    h264Stream.CopyTo(mfm.TheStream);
                    h264Stream.Seek(0, SeekOrigin.Begin);
                    mfm.AddFrameTimestamp(frameTimeStamp);
                }
                if (bProduceBitmap)
                {
                    Bitmap tempBmp;
                    // A nonzero result counts as failure. The decoder is restarted and the same
                    // bytes are tried once more. After a second failure it is restarted again, and
                    // a placeholder is returned with false.
                    if (decoder.DecodeNext(h264Stream.ToArray(), out tempBmp) != 0)
                    {
                        decoder.Start(true);
                        if (decoder.DecodeNext(h264Stream.ToArray(), out tempBmp) != 0)
                        {
                            // Could not decode this 'frame'
                            Bitmap noFramebitmap = new Bitmap(width, height);
                            if (Program.bShowErrors)
                            {
                                WriteTextOnImage(noFramebitmap, "Error: MPEG4 Decoding Error!");
                            }
                            bmp = noFramebitmap;
                            decoder.Start(true);
                            return false;
                        }
                    }
                    if (mode == Mode.liveAndSDRecording || mode == Mode.playback)
                    {
                        WriteTimeTextOnImage(tempBmp, new NTPTime(ntpTimeSeconds, ntpTimeSecFractional));
                    }
                    bmp = tempBmp;
                }
            }
            else
            {
                byte[] header = JpegHeader.GetHeader(w, h, quality);
                MemoryStream jpgStream = new MemoryStream();
                jpgStream.Write(header, 0, header.Length);
                // The generated header takes the place of the first two payload bytes.
                jpgStream.Write(outputStream.ToArray(), 2, outputStream.ToArray().Length - 2);
                jpgStream.Seek(0, SeekOrigin.Begin);
                if (mfm != null)
                {
                    jpgStream.CopyTo(mfm.TheStream);
                    jpgStream.Seek(0, SeekOrigin.Begin);
                    mfm.AddFrameTimestamp(frameTimeStamp);
                }
                if (bProduceBitmap)
                {
                    Bitmap tempBmp = new Bitmap(jpgStream);
                    if (mode == Mode.liveAndSDRecording || mode == Mode.playback)
                    {
                        WriteTimeTextOnImage(tempBmp, new NTPTime(ntpTimeSeconds, ntpTimeSecFractional));
                    }
                    bmp = tempBmp;
                }
            }
            return false;
        }

        /// <summary>
        /// Only wakes the waiting GetNext; the instance comes from UserContext.
        /// </summary>
        private static void transfer_OnFinished(ITftpTransfer transfer)
        {
            ImageStream stream = transfer.UserContext as ImageStream;
            stream.TransferFinishedEvent.Set();
        }

        /// <summary>
        /// Layout: byte 0 reset; byte 1 bits 0x10 last frame and 0x02 MPEG; byte 80 hi-res; byte 81
        /// quality; bytes 82 to 89 big-endian left, top, right, bottom; byte 92 I-frame; byte 93
        /// bit 0x02 tile. Bytes are swapped inside data itself, so a buffer must be parsed only
        /// once.
        /// </summary>
        private void ParseImageTrailer(byte[] data, out bool bIsReset, out bool bIsLastFrame, out bool bIsMPEG, out bool bIsHiRes, out byte quality, out Rectangle imageRect, out bool bIsIFrame, out int imgScale, out uint ntpTimeSeconds, out uint ntpTimeSecFractional)
        {
            bIsReset = data[0] != 0;
            bIsLastFrame = ((data[1] & 0x10) == 0x10);
            bIsMPEG = ((data[1] & 0x02) == 0x02);
            bIsHiRes = data[80] != 0;
            quality = data[81];
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data, 82, 2);
                Array.Reverse(data, 84, 2);
                Array.Reverse(data, 86, 2);
                Array.Reverse(data, 88, 2);
            }
            int l = BitConverter.ToUInt16(data, 82);
            int t = BitConverter.ToUInt16(data, 84);
            int r = BitConverter.ToUInt16(data, 86);
            int b = BitConverter.ToUInt16(data, 88);
            // Width and height are differences of the edges, so 100, 50, 740, 410 gives a 640x360
            // rectangle.
            imageRect = new Rectangle(l, t, r - l, b - t);
            bIsIFrame = data[92] == 0x01;
            bool bImageIsPartOfFull = ((data[93] & 0x02) == 0x02);
            if (!bImageIsPartOfFull)
            {
                imgScale = bIsHiRes ? 0 : 1; // full res or medium res
            }
            else
            {
                // one of the 2x2n tiles
                imgScale = bIsHiRes ? 1 : 3; // 2x more res or three levels of up-conversion respectively
            }

            // Bytes 94 to 101 hold big-endian NTP seconds and fraction. A trailer of 94 to 101
            // bytes yields zeros.
            if (data.Length >= 94 + 8) // we can assume that the timestamp follows right away after 94 bytes of trailer image meta-data
            {
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(data, 94, 4);
                    Array.Reverse(data, 94 + 4, 4);
                }
                ntpTimeSeconds = BitConverter.ToUInt32(data, 94);
                ntpTimeSecFractional = BitConverter.ToUInt32(data, 94 + 4);
            }
            else
            {
                ntpTimeSeconds = 0;
                ntpTimeSecFractional = 0;
            }
        }

        protected void WriteTimeTextOnImage(Bitmap image, NTPTime ntpTime)
        {
            // The font height scales with the image, e.g. 720 / 25 = 28.8. The time is drawn in
            // local time at the top left, to the millisecond.
            using (Graphics g = Graphics.FromImage(image))
            using (Font font = new Font("Arial", image.Height / 25f, FontStyle.Regular))
            using (SolidBrush brush = new SolidBrush(Color.LightGreen))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                DateTime dt = DateTimeUtility.GetTimeFromNTP(ntpTime);
                g.DrawString(dt.ToLocalTime().ToString("MM/dd/yy hh:mm:ss.fff tt"), font, brush, new Point(5, 5));
            }
        }

        protected void WriteTextOnImage(Bitmap image, string textToWrite)
        {
            using (Graphics g = Graphics.FromImage(image))
            using (Font font = new Font("Courier New", 40, FontStyle.Bold))
            using (SolidBrush brush = new SolidBrush(Color.Red))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                SizeF messageSize = g.MeasureString(textToWrite, font);
                // Centres the message by subtracting half its measured size from the image centre;
                // the 40-point font does not scale with the image.
                PointF messageStart = new PointF(image.Width / 2f - messageSize.Width / 2, image.Height / 2f - messageSize.Height / 2);
                g.DrawString(textToWrite, font, brush, messageStart);
            }
        }
    }

    /// <summary>
    /// Writes made through ImageStream's properties also request an I-frame; direct writes here do
    /// not.
    /// </summary>
    internal class CodingAndResolution
    {
        private bool bMPEG4;
        private bool bIsFullRes;
        public bool IsMPEG4
        {
            get { return bMPEG4; }
            set { bMPEG4 = value; }
        }
        public bool IsFullRes
        {
            get { return bIsFullRes; }
            set { bIsFullRes = value; }
        }
        public CodingAndResolution(bool bMPEG4, bool bIsFullRes)
        {
            this.bMPEG4 = bMPEG4;
            this.bIsFullRes = bIsFullRes;
        }
    }
}
