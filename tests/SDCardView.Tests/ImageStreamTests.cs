using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SDCardView.Tests
{
    public class ImageStreamTests
    {
        private static void AssertFirstFrameOfCard(string address, string options)
        {
            using (StandInCamera camera = new StandInCamera(address, options))
            {
                NTPTime first, last;
                new SDRecordPlayback(camera.Address).GetStampSpan(out first, out last);
                ImageStream stream = new ImageStream(IPAddress.Parse(camera.Address), 1280, 960);

                Bitmap frame, next;
                DateTime frameTime, nextTime;
                Assert.False(stream.GetNext(true, out frame, out frameTime, null));
                Assert.Equal(new Size(640, 480), frame.Size);
                Assert.Equal(DateTimeUtility.GetTimeFromNTP(first), frameTime);

                Assert.False(stream.GetNext(true, out next, out nextTime, null));
                Assert.InRange((nextTime - frameTime).TotalMilliseconds, 99, 101);
            }
        }

        [Fact]
        public void H264CardGivesItsFirstFrameDecoded()
        {
            AssertFirstFrameOfCard("127.0.0.13", "--seconds 5");
        }

        [Fact]
        public void JpegCardGivesItsFirstFrameDecoded()
        {
            AssertFirstFrameOfCard("127.0.0.14", "--seconds 5 --jpeg");
        }

        [Fact]
        public void StreamEndsAfterThePlaybackEnd()
        {
            using (StandInCamera camera = new StandInCamera("127.0.0.15", "--seconds 5 --jpeg"))
            {
                SDRecordPlayback play = new SDRecordPlayback(camera.Address);
                NTPTime first, last;
                play.GetStampSpan(out first, out last);
                play.SetPlaybackInterval(new NTPTime(last.timeSeconds - 1, 0), new NTPTime(last.timeSeconds - 1, 0));
                DateTime end = DateTimeUtility.GetTimeFromNTP(new NTPTime(last.timeSeconds, 0));
                ImageStream stream = new ImageStream(IPAddress.Parse(camera.Address), 1280, 960);

                Bitmap frame;
                DateTime frameTime;
                int frames = 0;
                while (!stream.GetNext(true, out frame, out frameTime, null))
                {
                    Assert.True(frameTime < end);
                    Assert.True(++frames <= 10);
                }
                Assert.Equal(DateTime.MaxValue, frameTime);
                Assert.True(frames > 0);
            }
        }

        [Fact]
        public void MissingFrameGivesABlankPictureWithNoStamp()
        {
            // Nothing answers TFTP on this loopback address, so the wait for the frame runs out.
            ImageStream stream = new ImageStream(IPAddress.Parse("127.0.0.19"), 1280, 960);
            Bitmap frame;
            DateTime frameTime;
            Assert.False(stream.GetNext(true, out frame, out frameTime, null));
            Assert.Equal(new Size(1280, 960), frame.Size);
            Assert.Equal(DateTime.MinValue, frameTime);
        }

        private static byte[] DataPacket(ushort block, byte[] data)
        {
            byte[] packet = new byte[4 + data.Length];
            packet[1] = 3;
            packet[2] = (byte)(block >> 8);
            packet[3] = (byte)block;
            Array.Copy(data, 0, packet, 4, data.Length);
            return packet;
        }

        [Fact]
        public void FrameThatCameTooLateDoesNotEndTheNextWait()
        {
            // A TFTP server that sends the first read's blocks 400 ms apart, so that it ends after
            // 2.4 s, and answers the second read a second after that with an end-of-video trailer.
            byte[] trailer = new byte[102];
            trailer[1] = 0x10;
            using (UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.21"), 69)))
            {
                server.Client.ReceiveTimeout = 5000;
                Thread serving = new Thread(delegate ()
                {
                    try
                    {
                        IPEndPoint first = new IPEndPoint(IPAddress.Any, 0);
                        server.Receive(ref first);
                        for (ushort block = 1; block <= 6; block++)
                        {
                            Thread.Sleep(400);
                            byte[] packet = DataPacket(block, block < 6 ? new byte[512] : trailer);
                            server.Send(packet, packet.Length, first);
                        }
                        IPEndPoint second = new IPEndPoint(IPAddress.Any, 0);
                        do
                        {
                            server.Receive(ref second);
                        }
                        while (second.Port == first.Port);
                        Thread.Sleep(1000);
                        byte[] end = DataPacket(1, trailer);
                        server.Send(end, end.Length, second);
                    }
                    catch (SocketException)
                    {
                    }
                });
                serving.Start();
                try
                {
                    ImageStream stream = new ImageStream(IPAddress.Parse("127.0.0.21"), 1280, 960);
                    Bitmap frame;
                    DateTime frameTime;
                    Assert.False(stream.GetNext(true, out frame, out frameTime, null));
                    Assert.Equal(DateTime.MinValue, frameTime);
                    Assert.True(stream.GetNext(true, out frame, out frameTime, null));
                    Assert.Equal(DateTime.MaxValue, frameTime);
                }
                finally
                {
                    serving.Join();
                }
            }
        }
    }
}
