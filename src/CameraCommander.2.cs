using System;
using System.Net;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SDCardView
{
    /// <summary>
    /// Sends "get?"/"set?" commands to a camera over plain HTTP and pulls numbers out of the text
    /// replies.
    /// </summary>
    internal static class CameraCommander
    {
        /// <summary>
        /// Basic authentication is added only when both Username and Password are non-null; if
        /// either is null, requests go out with no credentials.
        /// </summary>
        public static string Username;
        public static string Password;

        public static string SendCommandToCamera(string ipAddress, string command)
        {
            WebExceptionStatus status;
            return SendCommandToCamera(ipAddress, command, out status);
        }
        
        /// <summary>
        /// Any WebException, including an HTTP error status, yields an empty string and the failure
        /// status in place of an exception. Callers that use the two-argument overload cannot tell
        /// a failure from an empty reply.
        /// </summary>
        public static string SendCommandToCamera(string ipAddress, string command, out WebExceptionStatus status)
        {
            string commandUri = "http://" + ipAddress + "/" + command;
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(commandUri);
            // Each command opens a new connection and closes it afterwards.
            webRequest.KeepAlive = false;

            if (Username != null && Password != null)
            {
                string usernamePassword = Username + ":" + Password;
                webRequest.Headers.Add("Authorization", "Basic " + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(usernamePassword)));
                // The header is attached by hand, so the first request already carries credentials
                // and no 401 challenge is needed.
                webRequest.PreAuthenticate = true;
            }

            HttpWebResponse webResponse;
            try
            {
                webResponse = (HttpWebResponse)webRequest.GetResponse();
            }
            catch (WebException ex)
            {
                status = ex.Status;   
                return string.Empty;
            }

            Stream webStream = webResponse.GetResponseStream();
            StreamReader responseReader = new StreamReader(webStream);
            char[] buffer = new char[512];
            int count = responseReader.Read(buffer, 0, 512);
            StringBuilder sb = new StringBuilder();
            while (count > 0)
            {
                string s = new string(buffer, 0, count);
                sb.Append(s);
                count = responseReader.Read(buffer, 0, 512);
            }
            webStream.Close();
            responseReader.Close();
            webResponse.Close();
            status = WebExceptionStatus.Success;
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first run of 1 to 5 digits. A minus sign is ignored, so "-12" gives 12.
        /// int.MinValue means no digits were found or the reply was empty.
        /// </summary>
        public static int GetIntValue(string str)
        {
            if (!string.IsNullOrWhiteSpace(str))
            {
                Match m = Regex.Match(str, @"\d{1,5}");
                if (m.Success)
                {
                    return int.Parse(m.Value);
                }
            }
            return int.MinValue;
        }

        /// <summary>
        /// Each "seconds[.fraction]" number becomes one NTPTime. The digits after the dot are kept
        /// as a plain integer, so "5.25" gives fraction 25.
        /// </summary>
        public static NTPTime[] GetNtpValues(string str)
        {
            List<NTPTime> ret = new List<NTPTime>();
            string pattern = @"\d+(\.\d+)?";
            if (!string.IsNullOrWhiteSpace(str))
            {
                for (Match m = Regex.Match(str, pattern); m.Success; m = m.NextMatch())
                {
                    string[] splitstrings = Regex.Split(m.Value, @"\.");
                    NTPTime temp = new NTPTime();
                    // Convert.ToUInt32 throws OverflowException for a run of digits larger than
                    // uint.MaxValue.
                    temp.timeSeconds = Convert.ToUInt32(splitstrings[0]);
                    if (splitstrings.Length == 2)
                    {
                        temp.timeSecFractional = Convert.ToUInt32(splitstrings[1]);
                    }
                    else
                    {
                        temp.timeSecFractional = 0;
                    }
                    ret.Add(temp);
                }
            }
            return ret.ToArray();
        }
    }
}
