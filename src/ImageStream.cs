/*
 * Fetches one video frame per GetNext call from a camera over TFTP and turns it into a Bitmap,
 * optionally copying the encoded frame to H.264 or JPEG media writers. GenerateRequestString
 * encodes codec, SD mode, resolution, window, I-frame request and a stream id into the TFTP file
 * name. GetNext blocks until a static finish or error handler sets TransferFinishedEvent.
 * ParseImageTrailer then reads flags, the rectangle and an NTP time from the last block, and the
 * payload gets a generated header before it is decoded and stamped. bJustStarted makes the next
 * request ask for an I-frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Tftp.Net;
using System.Threading;
using System.Net;
using AVImageHeaderGenerator;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using FFmpegDotNet;
using System.Drawing.Drawing2D;

namespace SDCardView
{
    class ImageStream
    {
        /// <summary>
        /// live adds nothing to the request; liveAndSDRecording and playback add an sd= field and
        /// get the time overlay.
        /// </summary>
        public enum Mode { live = 0, liveAndSDRecording = 1, playback = 2 };

        protected FFmpegDecoder decoder;
        /// <summary>
        /// Each Set by a transfer handler releases exactly one wait in GetNext, then the event
        /// resets itself.
        /// </summary>
        protected AutoResetEvent TransferFinishedEvent = new AutoResetEvent(false);
        protected TftpClient tftpClient;
        /// <summary>
        /// Null for a stream built with the playback constructor; then the codec and resolution
        /// getters read false, their setters do nothing, and decoding follows the MPEG flag in the
        /// trailer.
        /// </summary>
        protected CodingAndResolution candr;
        protected ushort width;
        protected ushort height;
        /// <summary>
        /// Random value from 0 to 999, sent as ssn= on every request of this stream.
        /// </summary>
        protected ushort streamID;
        protected Mode mode;
        /// <summary>
        /// True after construction, RequestIFrameNext or a codec or resolution change; GetNext
        /// reads and clears it, so only the next request carries iframe=1.
        /// </summary>
        protected bool bJustStarted;

        public void RequestIFrameNext()
        {
            bJustStarted = true;
        }

        public bool IsMPEG4
        {
            get
            {
                if (candr == null)
                {
                    return false;
                }
                else
                {
                    return candr.IsMPEG4;
                }
            }
            set 
            {
                if (candr != null)
                {
                    candr.IsMPEG4 = value;
                    bJustStarted = true;
                }
            }
        }
        public bool IsFullResolution
        {
            get
            {
                if (candr == null)
                {
                    return false;
                }
                else
                {
                    return candr.IsFullRes;
                }
            }
            set 
            {
                if (candr != null)
                {
                    candr.IsFullRes = value;
                    bJustStarted = true;
                }
            }
        }
        public bool IsRecording { get { return mode == Mode.liveAndSDRecording; } }
        public bool IsPlaying { get { return mode == Mode.playback; } }


        public ImageStream(IPAddress ipAddress, bool bMPEG4, bool bFullResolution, ushort width, ushort height, Mode mode)
        {
            // TFTP requests go to the standard TFTP port 69 on the camera.
            IPEndPoint tftpServer = new IPEndPoint(ipAddress, 69);
            this.tftpClient = new TftpClient(tftpServer);
            candr = new CodingAndResolution(bMPEG4, bFullResolution);
            this.width = width;
            this.height = height;
            this.mode = mode;
            Random rnd = new Random();
            this.streamID = (ushort)rnd.Next(1000);

            decoder = new FFmpegDecoder();
            decoder.Start(true);

            bJustStarted = true;
        }

        /// <summary>
        /// Playback stream without a CodingAndResolution: requests go out as image? with res=half
        /// and quality=16, while each frame is decoded as H.264 or JPEG according to its trailer
        /// flag.
        /// </summary>
        public ImageStream(IPAddress ipAddress, ushort width, ushort height)
        {
            IPEndPoint tftpServer = new IPEndPoint(ipAddress, 69);
            this.tftpClient = new TftpClient(tftpServer);
            candr = null;
            this.width = width;
            this.height = height;
            this.mode = Mode.playback;
            Random rnd = new Random();
            this.streamID = (ushort)rnd.Next(1000);

            decoder = new FFmpegDecoder();
            decoder.Start(true);

            bJustStarted = true;
        }

        public bool GetNext(bool bProduceBitmap, out Bitmap bmp, out DateTime frameTimeStamp,
                            MediaFileMaker mfmH264,
                            MediaFileMaker mfmJPEG)
        {
            bmp = null;
            string requestString = GenerateRequestString(bJustStarted);
            // Cleared right after building the name, so only this request asks for an I-frame,
            // even if the transfer fails.
            bJustStarted = false;
            frameTimeStamp = DateTime.MinValue;

            ITftpTransfer transfer = tftpClient.Receive(requestString);
            transfer.TransferMode = TftpTransferMode.octet;
            // Asks for 1450-byte blocks instead of the TFTP default of 512, provided the server
            // accepts the option.
            transfer.Options.Request("blksize", "1450");
            transfer.OnFinished += new TftpEventHandler(transfer_OnFinished);
            transfer.OnError += new TftpErrorHandler(transfer_OnError);
            MemoryStream destinationStream = new MemoryStream();
            
            // The handlers are static, so UserContext is how they find this instance's event.
            transfer.UserContext = this;
            transfer.Start(destinationStream);
            
            // Two-second limit: on timeout a blank width-by-height bitmap is returned, with an
            // error message drawn only when Program.bShowErrors is set. The late transfer is let
            // go, so that its end does not end the next call's wait.
            if (!TransferFinishedEvent.WaitOne(2000))
            {
                transfer.OnFinished -= new TftpEventHandler(transfer_OnFinished);
                transfer.OnError -= new TftpErrorHandler(transfer_OnError);
                TransferFinishedEvent.Reset();
                Bitmap videoBmp = new Bitmap(width, height);
                if (Program.bShowErrors) // Show errors
                {
                    WriteTextOnImage(videoBmp, "Error: Cannot access frame!");
                }
                bmp = videoBmp;
                return false;
            }
            
            bool bIsReset, bIsLastFrame, bIsMPEG, bIsHiRes, bIsIFrame;
            byte quality;
            int imgScale;
            Rectangle imageRect;
            uint ntpTimeSeconds, ntpTimeFractionalSeconds;

            byte[] trailer = transfer.LastBlock != null ? transfer.LastBlock.Bytes : null;
            // The trailer parser reads bytes up to index 93, so a last block shorter than 94 bytes
            // is treated as an unreadable frame.
            if (trailer == null || trailer.Length < 94)
            {
                Bitmap trailerErrorBmp = new Bitmap(width, height);
                if (Program.bShowErrors) // Show errors
                {
                    WriteTextOnImage(trailerErrorBmp, "Error: Cannot access frame!");
                }
                bmp = trailerErrorBmp;
                return false;
            }

            ParseImageTrailer(trailer, 
                                out bIsReset, out bIsLastFrame, out bIsMPEG, out bIsHiRes, out quality, 
                                out imageRect, out bIsIFrame, out imgScale, out ntpTimeSeconds, out ntpTimeFractionalSeconds);

            Bitmap outBmp = null;
            // A payload under 2 bytes carries no image: with the last-frame flag it means end of
            // video, a MaxValue timestamp and a true result, the only way GetNext returns true.
            if (destinationStream.ToArray().Length < 2)
            {                
                outBmp = new Bitmap(width, height);
                if (bIsLastFrame)
                {
                    WriteTextOnImage(outBmp, "End of Video");
                    frameTimeStamp = DateTime.MaxValue;
                }
                else
                {
                    if (Program.bShowErrors) // Show errors
                    {
                        WriteTextOnImage(outBmp, "Error: No Frame data!");
                    }
                    frameTimeStamp = DateTime.MinValue;
                }
                bmp = outBmp;
                return bIsLastFrame;
            }

            // A zero seconds field, including any trailer shorter than 102 bytes, leaves the
            // timestamp at DateTime.MinValue.
            if (ntpTimeSeconds != 0)
            {
                NTPTime ntp = new NTPTime(ntpTimeSeconds, ntpTimeFractionalSeconds);
                frameTimeStamp = DateTimeUtility.GetTimeFromNTP(ntp);
            }


            // Without the hi-res flag the frame is half the rectangle: a rectangle from 0..1280 by
            // 0..1024 gives 640 by 512.
            ushort imgWidth = (ushort)(bIsHiRes ? imageRect.Width : (imageRect.Width / 2));
            ushort imgHeight = (ushort)(bIsHiRes ? imageRect.Height : (imageRect.Height / 2));

            // The stream's own codec setting wins; the MPEG bit from the trailer is used only when
            // there is no CodingAndResolution.
            if( (this.candr != null)  ? this.candr.IsMPEG4 : bIsMPEG ) // Is MPEG4
            {
                // Convert to Bitmap
                byte[] dataToDecode = H264Header.GetHeader(imgWidth, imgHeight, bIsIFrame);
                byte[] decodeDelimiter = H264Header.GetDelimiter();
                MemoryStream headerDataStream = new MemoryStream();

                // The payload is framed by a generated header, built for the frame size and
                // I-frame flag, and by a trailing delimiter.
                headerDataStream.Write(dataToDecode, 0, dataToDecode.Length);
                headerDataStream.Write(destinationStream.ToArray(), 0, destinationStream.ToArray().Length);
                headerDataStream.Write(decodeDelimiter, 0, decodeDelimiter.Length);

                // Move it to the beginning
                headerDataStream.Seek(0, SeekOrigin.Begin);

                if (mfmH264 != null)
                {
                    // CopyTo starts at the current position, hence the rewind before it; the frame
                    // timestamp is logged with the frame, and is DateTime.MinValue when none was
                    // sent.
                    headerDataStream.CopyTo(mfmH264.TheStream);
                    headerDataStream.Seek(0, SeekOrigin.Begin);
                    mfmH264.AddFrameTimestamp(frameTimeStamp);
                }

                if (bProduceBitmap)
                {
                    // A nonzero result counts as failure: the decoder is restarted and the same
                    // data tried once more; a second failure yields a blank error bitmap, restarts
                    // the decoder again and returns false.
                    if (decoder.DecodeNext(headerDataStream.ToArray(), ref outBmp) != 0)
                    {
                        decoder.Start(true);
                        if (decoder.DecodeNext(headerDataStream.ToArray(), ref outBmp) != 0)
                        {
                            Bitmap theBmp = new Bitmap(width, height);
                            if (Program.bShowErrors) // Show errors
                            {
                                WriteTextOnImage(theBmp, "Error: MPEG4 Decoding Error!");
                            }
                            bmp = theBmp;
                            decoder.Start(true);
                            return false;
                        }
                    }

                    // The time overlay is drawn only for SD recording and playback, using the raw
                    // NTP values from the trailer.
                    if(mode == Mode.liveAndSDRecording || mode == Mode.playback)
                    {
                        WriteTimeTextOnImage(outBmp, new NTPTime(ntpTimeSeconds, ntpTimeFractionalSeconds));
                    }

                    bmp = outBmp;
                }
            }
            else // Is Jpeg
            {
                byte[] dataToDecode = JpegHeader.GetHeader(imgWidth, imgHeight, quality);
                MemoryStream jpegDataStream = new MemoryStream();
                jpegDataStream.Write(dataToDecode, 0, dataToDecode.Length);
                // The first two payload bytes are skipped and replaced by a generated JPEG header
                // built from the frame size and the quality byte of the trailer.
                jpegDataStream.Write(destinationStream.ToArray(), 2, destinationStream.ToArray().Length - 2);
                jpegDataStream.Seek(0, SeekOrigin.Begin);

                if (mfmJPEG != null)
                {
                    jpegDataStream.CopyTo(mfmJPEG.TheStream);
                    jpegDataStream.Seek(0, SeekOrigin.Begin);
                    mfmJPEG.AddFrameTimestamp(frameTimeStamp);
                }

                if (bProduceBitmap)
                {
                    // jpegDataStream is left open, because a Bitmap built from a stream needs that
                    // stream for its lifetime.
                    outBmp = new Bitmap(jpegDataStream);

                    if (mode == Mode.liveAndSDRecording || mode == Mode.playback)
                    {
                        WriteTimeTextOnImage(outBmp, new NTPTime(ntpTimeSeconds, ntpTimeFractionalSeconds));
                    }
                    bmp = outBmp;
                }
            }
            // Reached after any decoded or skipped frame: false here means not end of video, not
            // failure.
            return false;
        }

        static void transfer_OnFinished(ITftpTransfer transfer)
        {
            ImageStream iStream = transfer.UserContext as ImageStream;
            // Finish and error both set the event, so GetNext stops waiting either way and judges
            // the result from the last block.
            iStream.TransferFinishedEvent.Set();
        }

        static void transfer_OnError(ITftpTransfer transfer, TftpTransferError error)
        {
            ImageStream iStream = transfer.UserContext as ImageStream;
            iStream.TransferFinishedEvent.Set();
            Trace.Write(error);
        }

        private void ParseImageTrailer(byte[] data, 
                                        out bool bIsReset, out bool bIsLastFrame, out bool bIsMPEG, out bool bIsHiRes, out byte quality,
                                        out Rectangle imageRect, out bool bIsIFrame, 
                                        out int imgScale, out uint ntpTimeSeconds, out uint ntpTimeSecFractional)
        {
            // Byte layout read here: 0 is the reset flag; 1 holds flags with 0x10 for last frame
            // and 0x02 for MPEG; 80 is hi-res; 81 is the JPEG quality; 82-89 are four big-endian
            // 16-bit corners; 92 is the I-frame flag; 93 holds flags with 0x02 for double scan;
            // 94-101, when present, are the big-endian NTP seconds and fraction.
            bIsReset = (data[0] > 0);
            bIsLastFrame = ((data[1] & 0x10) == 0x10);
            bIsMPEG = ((data[1] & 0x02) == 0x02);
            bIsHiRes = (data[80] > 0);
            quality = data[81];
            if (BitConverter.IsLittleEndian)
            {
                // Reversing in place turns big-endian bytes into host order for BitConverter, so
                // the caller's array is changed and must not be parsed a second time.
                Array.Reverse(data, 82, 2);
                Array.Reverse(data, 84, 2);
                Array.Reverse(data, 86, 2);
                Array.Reverse(data, 88, 2);
            }
            int x1;
            int y1;
            int x2;
            int y2;
            x1 = BitConverter.ToUInt16(data, 82);
            y1 = BitConverter.ToUInt16(data, 84);
            x2 = BitConverter.ToUInt16(data, 86);
            y2 = BitConverter.ToUInt16(data, 88);
            // The corners are x1,y1,x2,y2, so width is x2 - x1: bytes 05 00 at 86 with x1 of 0
            // give a width of 1280.
            imageRect = new Rectangle(x1, y1, x2 - x1, y2 - y1);
            bIsIFrame = (data[92] == 1);
            bool bDoubleScan = (data[93] & 0x02) == 0x02;
            // The scale is 0 for hi-res, 1 for half resolution or double-scanned hi-res, and 3 for
            // double-scanned half resolution.
            imgScale = bDoubleScan ? (bIsHiRes ? 1 : 3) : (bIsHiRes ? 0 : 1);

            // Trailers of 94 to 101 bytes carry no time, which is reported as zero seconds and
            // zero fraction.
            if (data.Length >= 102)
            {
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(data, 94, 4);
                    Array.Reverse(data, 98, 4);
                }
                ntpTimeSeconds = BitConverter.ToUInt32(data, 94);
                ntpTimeSecFractional = BitConverter.ToUInt32(data, 98);
            }
            else
            {
                ntpTimeSeconds = 0;
                ntpTimeSecFractional = 0;
            }
        }
     
        /// <summary>
        /// Example for a live H.264 full-resolution 640x480 stream that wants an I-frame, with id
        /// 42: h264?res=full;x0=0;y0=0;x1=640;y1=480;doublescan=0;iframe=1;qp=21;ssn=42;
        /// </summary>
        protected string GenerateRequestString(bool bIsIFrame)
        {
            StringBuilder str = new StringBuilder(100);
            str.Append(IsMPEG4 ? "h264?": "image?");
            
            switch(mode)
            {
                case Mode.liveAndSDRecording:
                    str.Append("sd=recording;");
                    break;
                case Mode.playback:
                    str.Append("sd=playback;");
                    break;
            }

            str.Append(IsFullResolution ? "res=full;" : "res=half;");
            // The window always starts at 0,0 and ends at the stream's width and height.
            str.Append("x0=0;y0=0;");
            str.Append(string.Format("x1={0};y1={1};doublescan=0;", width, height));

            if (IsMPEG4)
            {
                str.Append(bIsIFrame ? "iframe=1;" : "iframe=0;");
                str.Append("qp=21;");
            }
            else
            {
                str.Append("quality=16;");
            }

            str.Append(string.Format("ssn={0};", streamID));
            return str.ToString();
        }

        protected void WriteTimeTextOnImage(Bitmap image, NTPTime ntpTime)
        {
            using (Graphics g = Graphics.FromImage(image))
            using (Font stringFont = new Font("Arial", image.Height / 25.0f, FontStyle.Regular))
            using (SolidBrush brush = new SolidBrush(Color.LightGreen))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;

                DateTime ts = DateTimeUtility.GetTimeFromNTP(ntpTime);

                // Shown in local time on a 12-hour clock with milliseconds; the font size is a 25th of
                // the image height, 19.2 for a 480-pixel frame.
                g.DrawString(ts.ToLocalTime().ToString("MM/dd/yy hh:mm:ss.fff tt"), 
                            stringFont,
                            brush,
                            new Point(5, 5));
            }
        }

        protected void WriteTextOnImage(Bitmap image, string textToWrite)
        {
            using (Graphics g = Graphics.FromImage(image))
            using (Font stringFont = new Font("Courier New", 40, FontStyle.Bold))
            using (SolidBrush brush = new SolidBrush(Color.Red))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                SizeF measureSize = g.MeasureString(textToWrite, stringFont);

                // Centres the text by subtracting half its measured size from the centre of the image.
                PointF writePoint = new PointF(image.Width / 2.0f - measureSize.Width / 2.0f, image.Height / 2.0f - measureSize.Height / 2.0f);

                g.DrawString(textToWrite, stringFont, brush, writePoint);
            }
        }
    }
}
