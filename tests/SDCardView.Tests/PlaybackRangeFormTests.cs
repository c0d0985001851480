using System;
using System.Reflection;
using System.Windows.Forms;
using BC.Controls;
using Xunit;

namespace SDCardView.Tests
{
    public class PlaybackRangeFormTests
    {
        private static object Field(ArchiveViewForm form, string name)
        {
            return typeof(ArchiveViewForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        private static void Call(ArchiveViewForm form, string name, params object[] args)
        {
            typeof(ArchiveViewForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
        }

        [Fact]
        public void SetPlaybackRangeCycleSendsTheSliderTimesToTheCamera()
        {
            using (StandInCamera camera = new StandInCamera("127.0.0.17", "--seconds 30"))
            using (ArchiveViewForm form = new ArchiveViewForm(camera.Address, false))
            {
                SDRecordPlayback play = new SDRecordPlayback(camera.Address);
                NTPTime first, last;
                play.GetStampSpan(out first, out last);
                TimeSlider slider = (TimeSlider)Field(form, "timeSliderPlayback");
                Call(form, "RefreshTimeSlider");
                Assert.Equal(DateTimeUtility.GetTimeFromNTP(first).ToLocalTime(), slider.Minimum);
                Assert.Equal(DateTimeUtility.GetTimeFromNTP(last).ToLocalTime(), slider.Maximum);

                DateTime start = DateTimeUtility.GetTimeFromNTP(new NTPTime(first.timeSeconds + 5, 0)).ToLocalTime();
                DateTime end = DateTimeUtility.GetTimeFromNTP(new NTPTime(first.timeSeconds + 15, 0)).ToLocalTime();
                Call(form, "buttonResetPlaybackSpan_Click", null, EventArgs.Empty);
                slider.Value = start;
                Call(form, "buttonResetPlaybackSpan_Click", null, EventArgs.Empty);
                slider.Value = end;
                Assert.Equal(end.ToString("MM/dd/yy hh:mm:ss tt"), ((Label)Field(form, "lblCurrentTime")).Text);
                Call(form, "buttonResetPlaybackSpan_Click", null, EventArgs.Empty);

                NTPTime playStart, playEnd;
                play.GetPlaybackInterval(out playStart, out playEnd);
                Assert.Equal(first.timeSeconds + 5, playStart.timeSeconds);
                Assert.Equal(first.timeSeconds + 15, playEnd.timeSeconds);
                Assert.Equal(start, slider.SegmentStart);
                Assert.Equal(end, slider.SegmentEnd);
                Assert.Equal(start, slider.Value);
                Assert.False(((TextBox)Field(form, "textBoxStatus")).Visible);

                Call(form, "buttonResetFullRange_Click", null, EventArgs.Empty);
                play.GetPlaybackInterval(out playStart, out playEnd);
                Assert.Equal(first.timeSeconds, playStart.timeSeconds);
                Assert.Equal(last.timeSeconds, playEnd.timeSeconds);
            }
        }
    }
}
