using System;
using System.Drawing;
using System.Net;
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
    }
}
