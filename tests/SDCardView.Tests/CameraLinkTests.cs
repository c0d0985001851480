using System;
using System.Net;
using Xunit;

namespace SDCardView.Tests
{
    public class CameraLinkTests
    {
        [Fact]
        public void PlaybackIntervalThatIsSetIsReadBackWithinTheCardSpan()
        {
            using (StandInCamera camera = new StandInCamera("127.0.0.11", "--seconds 10"))
            {
                SDRecordPlayback play = new SDRecordPlayback(camera.Address);
                NTPTime first, last;
                Assert.True(play.GetStampSpan(out first, out last));
                TimeSpan span = DateTimeUtility.GetTimeFromNTP(last) - DateTimeUtility.GetTimeFromNTP(first);
                Assert.InRange(span.TotalSeconds, 9.5, 10.5);
                Assert.InRange(DateTime.UtcNow - DateTimeUtility.GetTimeFromNTP(last), TimeSpan.Zero, TimeSpan.FromMinutes(1));

                play.SetPlaybackInterval(new NTPTime(first.timeSeconds + 2, 0), new NTPTime(first.timeSeconds + 5, 0));
                NTPTime start, end;
                Assert.True(play.GetPlaybackInterval(out start, out end));
                Assert.Equal(first.timeSeconds + 2, start.timeSeconds);
                Assert.Equal(first.timeSeconds + 5, end.timeSeconds);

                CameraSensorDimensions sensor = new CameraSensorDimensions(camera.Address);
                Assert.Equal(new[] { 0, 0, 1280, 960 }, new[] { sensor.Left, sensor.Top, sensor.Width, sensor.Height });
            }
        }

        [Fact]
        public void CameraThatWantsCredentialsReportsAProtocolViolationWithoutThem()
        {
            using (StandInCamera camera = new StandInCamera("127.0.0.12", "--seconds 1 --user admin --password secret"))
            {
                try
                {
                    WebExceptionStatus status;
                    Assert.Equal(string.Empty, CameraCommander.SendCommandToCamera(camera.Address, "get?model=releasename", out status));
                    Assert.Equal(WebExceptionStatus.ServerProtocolViolation, status);

                    CameraCommander.Username = "admin";
                    CameraCommander.Password = "wrong";
                    CameraCommander.SendCommandToCamera(camera.Address, "get?model=releasename", out status);
                    Assert.NotEqual(WebExceptionStatus.Success, status);

                    CameraCommander.Password = "secret";
                    string reply = CameraCommander.SendCommandToCamera(camera.Address, "get?model=releasename", out status);
                    Assert.Equal(WebExceptionStatus.Success, status);
                    Assert.StartsWith("model=", reply);
                }
                finally
                {
                    CameraCommander.Username = null;
                    CameraCommander.Password = null;
                }
            }
        }

        [Fact]
        public void NoAnswerFromTheCameraGivesEmptyRepliesAndNoValues()
        {
            // Nothing listens on this loopback address.
            Assert.Equal(string.Empty, CameraCommander.SendCommandToCamera("127.0.0.19", "get?sensorwidth"));
            Assert.Equal(int.MinValue, new CameraSensorDimensions("127.0.0.19").Width);
            NTPTime first, last;
            Assert.False(new SDRecordPlayback("127.0.0.19").GetStampSpan(out first, out last));
            Assert.Equal(0u, first.timeSeconds);
        }

        [Fact]
        public void RepliesAreParsedIntoNumbersAndStamps()
        {
            Assert.Equal(1280, CameraCommander.GetIntValue("sensorwidth=1280"));
            Assert.Equal(12345, CameraCommander.GetIntValue("value=-1234567"));
            Assert.Equal(int.MinValue, CameraCommander.GetIntValue("model=none"));

            NTPTime[] stamps = CameraCommander.GetNtpValues("sd_stampspan=3900000000.25,3900000060");
            Assert.Equal(2, stamps.Length);
            Assert.Equal(new NTPTime(3900000000, 25), stamps[0]);
            Assert.Equal(new NTPTime(3900000060, 0), stamps[1]);
        }

        [Fact]
        public void NtpStampsAndTimesConvertBothWays()
        {
            Assert.Equal(new DateTime(1900, 1, 1, 0, 0, 1, DateTimeKind.Utc), DateTimeUtility.GetTimeFromNTP(new NTPTime(1, 0)));
            DateTime time = new DateTime(2026, 12, 18, 11, 30, 15, 500, DateTimeKind.Utc);
            NTPTime ntp = DateTimeUtility.GetNTPFromTime(time);
            Assert.Equal(2145000000u, ntp.timeSecFractional);
            Assert.Equal(time, DateTimeUtility.GetTimeFromNTP(ntp));
        }
    }
}
