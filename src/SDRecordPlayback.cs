/*
 * Wraps the camera's SD-card commands: setting its clock, choosing and reading the playback
 * window, reading the span of recorded timestamps and switching recording on or off. Times travel
 * as NTPTime values. The setters send only whole seconds, and the getters parse replies with
 * CameraCommander.GetNtpValues.
 */
namespace SDCardView
{
    class SDRecordPlayback
    {
        protected string ipAddress;

        public SDRecordPlayback(string ipAddress)
        {
            this.ipAddress = ipAddress;
        }

        public bool SetNtpTime(NTPTime currentTime)
        {
            // Only timeSeconds is sent and the fraction is dropped; like the other set methods,
            // this returns true regardless of the camera's reply.
            string command = string.Format("set?ntp_timestamp={0}", currentTime.timeSeconds.ToString());
            CameraCommander.SendCommandToCamera(ipAddress, command);
            return true;
        }

        public bool SetPlaybackInterval(NTPTime start, NTPTime end)
        {
            string command = string.Format("set?sd_playbackstamp={0},{1}", start.timeSeconds.ToString(), end.timeSeconds.ToString());
            CameraCommander.SendCommandToCamera(ipAddress, command);
            return true;
        }

        public bool GetPlaybackInterval(out NTPTime start, out NTPTime end)
        {
            string reply = CameraCommander.SendCommandToCamera(ipAddress, "get?sd_playbackstamp");
            NTPTime[] vals = CameraCommander.GetNtpValues(reply);
            // Both outputs start at zero, so a one-number reply leaves end at 0 while still
            // returning true; a reply with no numbers returns false.
            start = end = new NTPTime(0, 0);
            if (vals.Length >= 1)
            {
                start = vals[0];
                if (vals.Length >= 2)
                {
                    end = vals[1];
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        public bool GetStampSpan(out NTPTime earliest, out NTPTime latest)
        {
            string reply = CameraCommander.SendCommandToCamera(ipAddress, "get?sd_stampspan");
            NTPTime[] vals = CameraCommander.GetNtpValues(reply);
            // Whatever values were parsed are passed out, but true requires exactly two, so one or
            // three numbers still fill the outputs and return false.
            earliest = vals.Length > 0 ? vals[0] : new NTPTime(0, 0);
            latest = vals.Length > 1 ? vals[1] : new NTPTime(0, 0);
            return (vals.Length == 2);
        }

        public bool SetAutoRecording(bool bOn)
        {
            string command = string.Format("set?sd_recording={0}", bOn ? "on" : "off");
            CameraCommander.SendCommandToCamera(ipAddress, command);
            return true;
        }
    }
}
