/*
 * Wraps the camera's text command interface for sensor geometry, network settings and SD-card
 * recording and playback. It also converts NTP-style timestamps to and from DateTime. Each class
 * keeps only the camera address and turns every call into command strings sent through
 * CameraCommander.SendCommandToCamera. CameraCommander's helpers parse the replies into integers
 * or NTPTime values. An NTPTime holds seconds since 1900-01-01 UTC plus a 32-bit fraction of a
 * second.
 */
using System;
using System.Text;
using System.Net;
using System.Drawing.Imaging;
using Tftp.Net;
using FFmpegDotNet;
using AVImageHeaderGenerator;
using System.Linq;

namespace SDCardView
{
    internal class CameraSensorDimensions
    {
        protected int left;
        protected int top;
        protected int width;
        protected int height;
        public int Left
        {
            get { return left; }
        }
        public int Top
        {
            get { return top; }
        }
        public int Width
        {
            get { return width; }
        }
        public int Height
        {
            get { return height; }
        }
        /// <summary>
        /// Reads the four values with four separate command round trips, in the order left, top,
        /// width, height. Nothing here refreshes them later.
        /// </summary>
        public CameraSensorDimensions(string ipAddress)
        {
            left = CameraCommander.GetIntValue(CameraCommander.SendCommandToCamera(ipAddress, "get?sensorleft"));
            top = CameraCommander.GetIntValue(CameraCommander.SendCommandToCamera(ipAddress, "get?sensortop"));
            width = CameraCommander.GetIntValue(CameraCommander.SendCommandToCamera(ipAddress, "get?sensorwidth"));
            height = CameraCommander.GetIntValue(CameraCommander.SendCommandToCamera(ipAddress, "get?sensorheight"));
        }
    }
    internal class CameraGatewaySubnetMask
    {
        protected string ipAddress;
        public CameraGatewaySubnetMask(string ipAddress)
        {
            this.ipAddress = ipAddress;
        }
        public bool Set()
        {
            IPAddress cameraIP = IPAddress.Parse(ipAddress);
            Byte[] addressBytes = cameraIP.GetAddressBytes();
            addressBytes[3] = 1;
            IPAddress newGatewayAddress = new IPAddress(addressBytes);

            string gatewayCommand = string.Format("set?gateway={0}", newGatewayAddress.ToString());
            string subnetCommand = "set?subnetmask=255.255.255.0";

            CameraCommander.SendCommandToCamera(ipAddress, gatewayCommand);
            CameraCommander.SendCommandToCamera(ipAddress, subnetCommand);

            return true;
        }
    }

    internal class SDRecordPlayback
    {
        protected string ipAddress;
        public SDRecordPlayback(string ipAddress)
        {
            this.ipAddress = ipAddress;
        }
        /// <summary>
        /// Only the whole seconds are sent; the fractional part of currentTime is not part of the
        /// command.
        /// </summary>
        public bool SetNtpTime(NTPTime currentTime)
        {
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
        /// <summary>
        /// Both outputs start at zero. The result is false only when the reply holds no values. A
        /// single value fills start, leaves end at zero and still returns true; values past the
        /// second are ignored.
        /// </summary>
        public bool GetPlaybackInterval(out NTPTime start, out NTPTime end)
        {
            string reply = CameraCommander.SendCommandToCamera(ipAddress, "get?sd_playbackstamp");
            NTPTime[] vals = CameraCommander.GetNtpValues(reply);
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
        /// <summary>
        /// Unlike GetPlaybackInterval, success needs exactly two values. Missing entries come back
        /// as zero, and a longer reply fills both outputs but returns false.
        /// </summary>
        public bool GetStampSpan(out NTPTime earliest, out NTPTime latest)
        {
            string reply = CameraCommander.SendCommandToCamera(ipAddress, "get?sd_stampspan");
            NTPTime[] vals = CameraCommander.GetNtpValues(reply);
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

    internal struct NTPTime
    {
        public uint timeSeconds;
        public uint timeSecFractional;

        public NTPTime(uint timeSeconds, uint timeSecFractional)
        {
            this.timeSeconds = timeSeconds;
            this.timeSecFractional = timeSecFractional;
        }

        /// <summary>
        /// Prints the seconds, then a dot and the raw fraction count only when it is nonzero, so
        /// (5, 3) becomes "5.3" and (5, 0) becomes "5".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(timeSeconds.ToString());
            if( timeSecFractional != 0 )
            {
                sb.Append(".");
                sb.Append( timeSecFractional.ToString() );
            }
            return sb.ToString();
        }

    }

    internal static class DateTimeUtility
    {
        public static DateTime GetTimeFromNTP(NTPTime ntp)
        {
            DateTime dateTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // One tick is 100 ns, so 2^32 / 10,000,000 truncates to 429 fraction units per tick. A
            // fraction of 0x80000000 (half a second) becomes 2147483648 / 429 = 5005788 ticks,
            // added to seconds times 10,000,000.
            long fractionalResolution = 0x100000000L / TimeSpan.TicksPerSecond;
            long ticks = ntp.timeSeconds * TimeSpan.TicksPerSecond + ntp.timeSecFractional / fractionalResolution;
            TimeSpan time = new TimeSpan(ticks);
            return dateTime + time;
        }
        public static NTPTime GetNTPFromTime(DateTime time)
        {
            DateTime dateTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            TimeSpan span = time - dateTime;
            long fractionalResolution = 0x100000000L/TimeSpan.TicksPerSecond;
            // The span since 1900 is split into whole seconds and leftover ticks, and the leftover
            // is scaled up by 429. For example, 5,000,000 leftover ticks give a fraction of
            // 2,145,000,000.
            uint timeSeconds = (uint)(span.Ticks/TimeSpan.TicksPerSecond);
            uint timeSecFractional = (uint)((span.Ticks % TimeSpan.TicksPerSecond) * fractionalResolution);
            return new NTPTime(timeSeconds, timeSecFractional);
        }
    }
}
