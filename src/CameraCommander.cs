using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;

namespace SDCardView
{
    static class CameraCommander
    {
        /// <summary>
        /// Both must be non-null for the Authorization header to be sent; if either is null,
        /// requests go out without credentials.
        /// </summary>
        public static string Username;
        public static string Password;

        /// <summary>
        /// Drops the status, so callers can't tell a failed request from an empty reply: both give
        /// an empty string.
        /// </summary>
        public static string SendCommandToCamera(string ipAddress, string command)
        {
            WebExceptionStatus status;
            return SendCommandToCamera(ipAddress, command, out status);
        }

        public static string SendCommandToCamera(string ipAddress, string command, out WebExceptionStatus status)
        {
            string fullCommand = "http://" + ipAddress + "/" + command;
            HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(fullCommand);
            httpRequest.KeepAlive = false;
            if (Username != null && Password != null)
            {
                string userpassword = Username + ":" + Password;
                // The Basic header is added by hand, so the credentials travel with the first
                // request rather than after a 401 challenge.
                httpRequest.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userpassword)));
                httpRequest.PreAuthenticate = true;
            }
            HttpWebResponse httpResponse;
            try
            {
                httpResponse = (HttpWebResponse)httpRequest.GetResponse();
            }
            catch (WebException e)
            {
                // Only WebException is caught; status carries its reason (timeout, connect
                // failure, protocol error) and the empty string is returned.
                if (e.Response != null)
                {
                    e.Response.Close();
                }
                status = e.Status;
                return string.Empty;
            }

            Stream inStream = httpResponse.GetResponseStream();
            StreamReader inStreamReader = new StreamReader(inStream);
            char[] sbuf = new char[512];
            StringBuilder sb = new StringBuilder();
            try
            {
                int numread = inStreamReader.Read(sbuf, 0, 512);
                while (numread > 0)
                {
                    sb.Append(sbuf, 0, numread);

                    numread = inStreamReader.Read(sbuf, 0, 512);
                }
            }
            finally
            {
                inStream.Close();
                inStreamReader.Close();
                httpResponse.Close();
            }

            status = WebExceptionStatus.Success;
            return sb.ToString();
        }

        public static int GetIntValue(string str)
        {
            if (!string.IsNullOrWhiteSpace(str))
            {
                // Takes the first run of one to five digits and ignores any sign: "width=1280"
                // gives 1280, "-12" gives 12, "1234567" gives 12345.
                Match intMatch = Regex.Match(str, @"\d{1,5}");
                if (intMatch.Success)
                {
                    return int.Parse(intMatch.Value);
                }
            }
            // int.MinValue marks an empty reply or one with no digits, which is also what a failed
            // request yields.
            return int.MinValue;
        }

        public static NTPTime[] GetNtpValues(string str)
        {
            List<NTPTime> result = new List<NTPTime>();
            string ntpPattern = @"\d+(\.\d+)?";
            if (!string.IsNullOrWhiteSpace(str))
            {
                // Each number in the reply becomes one NTPTime, in order:
                // "3900000000.25,3900000060" gives (3900000000, 25) and (3900000060, 0), the
                // fraction digits being parsed as the integer written; a run above uint.MaxValue
                // makes uint.Parse throw OverflowException.
                for (Match intMatch = Regex.Match(str, ntpPattern); intMatch.Success; intMatch = intMatch.NextMatch())
                {
                    string[] parts = Regex.Split(intMatch.Value, @"\.");
                    NTPTime ntp;
                    ntp.timeSeconds = uint.Parse(parts[0]);
                    if (parts.Length == 2)
                    {
                        ntp.timeSecFractional = uint.Parse(parts[1]);
                    }
                    else
                    {
                        ntp.timeSecFractional = 0;
                    }
                    result.Add(ntp);
                }
            }
            return result.ToArray();
        }
    }
}
