using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace SDCardView.Tests
{
    public class ExportTests
    {
        [Theory]
        [InlineData("127.0.0.16", "--seconds 5", "en-US")]
        [InlineData("127.0.0.18", "--seconds 5 --jpeg", "en-US")]
        [InlineData("127.0.0.20", "--seconds 5", "de-DE")]
        public void PlayRangeIsExportedToAVideoFileFrameForFrame(string address, string options, string culture)
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            try
            {
                using (StandInCamera camera = new StandInCamera(address, options))
                {
                    SDRecordPlayback play = new SDRecordPlayback(camera.Address);
                    NTPTime first, last;
                    play.GetStampSpan(out first, out last);
                    play.SetPlaybackInterval(new NTPTime(first.timeSeconds + 1, 0), new NTPTime(first.timeSeconds + 2, 0));
                    string fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".avi");
                    MediaFileMaker maker = new MediaFileMakerFFmpeg(fileName, new TimeSpan(0, 0, 5), true);
                    ImageStream stream = new ImageStream(IPAddress.Parse(camera.Address), 1280, 960);

                    Bitmap frame;
                    DateTime frameTime;
                    int frames = 0;
                    while (!stream.GetNext(false, out frame, out frameTime, maker))
                    {
                        Assert.True(++frames <= 30);
                    }
                    maker.GenerateIsoMP4File();

                    ProcessStartInfo info = new ProcessStartInfo("ffprobe", "-v error -count_frames -select_streams v:0 -show_entries stream=codec_type,nb_read_frames -of csv=p=0 \"" + fileName + "\"");
                    info.UseShellExecute = false;
                    info.RedirectStandardOutput = true;
                    Process probe = Process.Start(info);
                    string output = probe.StandardOutput.ReadToEnd().Trim();
                    probe.WaitForExit();
                    File.Delete(fileName);
                    Assert.InRange(frames, 10, 25);
                    Assert.Equal("video," + frames, output);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }

        /// <summary>
        /// Exposes the base class's frame rate rule.
        /// </summary>
        private class FrameRateProbe : MediaFileMaker
        {
            public FrameRateProbe() : base(Path.Combine(Path.GetTempPath(), "unused.avi"), new TimeSpan(0, 0, 5), true)
            {
            }

            public double FramesPerSecond()
            {
                try
                {
                    return ValidateTimestampsAndComputeFPS();
                }
                finally
                {
                    File.Delete(fsIntermediateVideo.Name);
                }
            }

            public override void GenerateIsoMP4File()
            {
            }
        }

        [Fact]
        public void FrameRateLeavesOutUnstampedFramesAndLongGaps()
        {
            DateTime t0 = new DateTime(2026, 12, 18, 12, 0, 0, DateTimeKind.Utc);
            FrameRateProbe maker = new FrameRateProbe();
            maker.AddFrameTimestamp(DateTime.MinValue);
            maker.AddFrameTimestamp(t0);
            maker.AddFrameTimestamp(t0.AddMilliseconds(200));
            maker.AddFrameTimestamp(DateTime.MinValue);
            maker.AddFrameTimestamp(t0.AddMilliseconds(400));
            maker.AddFrameTimestamp(t0.AddSeconds(30));
            maker.AddFrameTimestamp(t0.AddSeconds(30));
            maker.AddFrameTimestamp(t0.AddSeconds(30.2));
            Assert.Equal(5.0, maker.FramesPerSecond(), 6);

            FrameRateProbe single = new FrameRateProbe();
            single.AddFrameTimestamp(t0);
            single.AddFrameTimestamp(t0.AddSeconds(6));
            Assert.Throws<Exception>(() => single.FramesPerSecond());
        }
    }
}
