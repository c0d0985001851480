/*
 * A plain stand-in for the network camera whose SD card SDCardView reads, written from the
 * program's callers. It serves the camera's HTTP commands on ADDRESS:80 and one TFTP read per
 * frame on ADDRESS:69, from a recording made at start: N seconds ending now, 10 frames a second,
 * 640x480 (half of a 1280x960 sensor), H.264 slices by ffmpeg or JPEG frames by System.Drawing.
 *
 *   mono CameraStandIn.exe ADDRESS [--user NAME --password PASS] [--jpeg] [--seconds N]
 *
 * It prints one line when it is listening and one line for each HTTP command, and runs until it
 * is ended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CameraStandIn
{
    internal class Frame
    {
        public byte[] Data;
        public bool IsIFrame;
        // NTP time: seconds since 1900 in the high 32 bits, the 1/2^32 fraction in the low ones.
        public ulong Stamp;
    }

    internal static class Program
    {
        private const int TrailerLength = 102;

        private static readonly object sync = new object();
        private static List<Frame> frames = new List<Frame>();
        private static bool isH264 = true;
        private static ulong playStart;
        private static ulong playEnd;
        // The index of the next frame of each stream, by its ssn.
        private static Dictionary<int, int> streams = new Dictionary<int, int>();
        private static Dictionary<string, string> values = new Dictionary<string, string>();
        private static string[] settable = { "ntp_timestamp", "gateway", "subnetmask", "sd_recording" };
        // The expected Basic credentials, or null when none are wanted.
        private static string credentials;

        private static int Main(string[] args)
        {
            IPAddress address;
            if (args.Length < 1 || !IPAddress.TryParse(args[0], out address))
            {
                Console.Error.WriteLine("usage: CameraStandIn ADDRESS [--user NAME --password PASS] [--jpeg] [--seconds N]");
                return 2;
            }
            string user = null;
            string password = null;
            int seconds = 60;
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--user":
                        user = args[++i];
                        break;
                    case "--password":
                        password = args[++i];
                        break;
                    case "--jpeg":
                        isH264 = false;
                        break;
                    case "--seconds":
                        seconds = int.Parse(args[++i]);
                        break;
                }
            }
            if (user != null && password != null)
            {
                credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            }
            values["model"] = "CameraStandIn";
            values["sensorleft"] = "0";
            values["sensortop"] = "0";
            values["sensorwidth"] = "1280";
            values["sensorheight"] = "960";

            Record(seconds);
            if (frames.Count > 0)
            {
                playStart = frames[0].Stamp;
                playEnd = frames[frames.Count - 1].Stamp;
            }

            TcpListener http = new TcpListener(address, 80);
            http.Start();
            UdpClient tftp = new UdpClient(new IPEndPoint(address, 69));
            Thread tftpThread = new Thread(() => ServeTftp(tftp, address));
            tftpThread.IsBackground = true;
            tftpThread.Start();
            Console.WriteLine("Listening on {0}: HTTP port 80, TFTP port 69, {1} {2} frames", address, frames.Count, isH264 ? "H.264" : "JPEG");
            while (true)
            {
                TcpClient client = http.AcceptTcpClient();
                Thread thread = new Thread(() => ServeHttp(client));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private static void Record(int seconds)
        {
            if (seconds <= 0)
            {
                return;
            }
            if (isH264)
            {
                RecordH264(seconds);
            }
            else
            {
                RecordJpeg(seconds * 10);
            }
            TimeSpan now = DateTime.UtcNow - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            ulong first = (ulong)(now.Ticks / TimeSpan.TicksPerSecond - seconds) << 32;
            for (int i = 0; i < frames.Count; i++)
            {
                frames[i].Stamp = first + ((ulong)i << 32) / 10;
            }
        }

        // Keeps each frame's one slice NAL unit, without start code; SPS, PPS and SEI are dropped.
        private static void RecordH264(int seconds)
        {
            ProcessStartInfo info = new ProcessStartInfo("ffmpeg",
                "-v error -f lavfi -i testsrc=duration=" + seconds + ":size=640x480:rate=10 " +
                "-pix_fmt yuv420p -c:v libx264 -profile:v baseline -qp 26 " +
                "-x264-params keyint=10:min-keyint=10:scenecut=0:ref=1:bframes=0:psy=0:threads=1:sliced-threads=0 -f h264 -");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            MemoryStream output = new MemoryStream();
            using (Process ffmpeg = Process.Start(info))
            {
                ffmpeg.StandardOutput.BaseStream.CopyTo(output);
                ffmpeg.WaitForExit();
            }
            byte[] stream = output.ToArray();
            List<int> starts = new List<int>();
            for (int i = 0; i + 2 < stream.Length; i++)
            {
                if (stream[i] == 0 && stream[i + 1] == 0 && stream[i + 2] == 1)
                {
                    starts.Add(i + 3);
                    i += 2;
                }
            }
            for (int k = 0; k < starts.Count; k++)
            {
                int begin = starts[k];
                int end = k + 1 < starts.Count ? starts[k + 1] - 3 : stream.Length;
                while (end > begin && stream[end - 1] == 0)
                {
                    end--;
                }
                int type = stream[begin] & 0x1F;
                if (type == 1 || type == 5)
                {
                    Frame frame = new Frame();
                    frame.Data = new byte[end - begin];
                    Array.Copy(stream, begin, frame.Data, 0, end - begin);
                    frame.IsIFrame = (type == 5);
                    frames.Add(frame);
                }
            }
        }

        // Keeps FF D8 and everything after the SOS segment: the scan data and EOI.
        private static void RecordJpeg(int count)
        {
            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            EncoderParameters parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 75L);
            using (Bitmap bitmap = new Bitmap(640, 480))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 48))
            {
                for (int i = 0; i < count; i++)
                {
                    g.Clear(Color.FromArgb(40, (i * 3) % 256, 120));
                    g.FillEllipse(Brushes.Yellow, (i * 8) % 560, 300, 80, 80);
                    g.DrawString("frame " + i, font, Brushes.White, 40, 60);
                    MemoryStream jpeg = new MemoryStream();
                    bitmap.Save(jpeg, codec, parameters);
                    byte[] bytes = jpeg.ToArray();
                    int pos = 2;
                    while (true)
                    {
                        byte marker = bytes[pos + 1];
                        pos += 2 + ((bytes[pos + 2] << 8) | bytes[pos + 3]);
                        if (marker == 0xDA)
                        {
                            break;
                        }
                    }
                    Frame frame = new Frame();
                    frame.Data = new byte[2 + bytes.Length - pos];
                    frame.Data[0] = 0xFF;
                    frame.Data[1] = 0xD8;
                    Array.Copy(bytes, pos, frame.Data, 2, bytes.Length - pos);
                    frame.IsIFrame = true;
                    frames.Add(frame);
                }
            }
        }

        private static void ServeHttp(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    StringBuilder head = new StringBuilder();
                    int b;
                    while (!head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0)
                    {
                        head.Append((char)b);
                    }
                    string[] lines = head.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    string[] requestLine = lines[0].Split(' ');
                    string command = requestLine.Length > 1 ? Uri.UnescapeDataString(requestLine[1].TrimStart('/')) : string.Empty;
                    bool authorized = credentials == null;
                    foreach (string line in lines)
                    {
                        int colon = line.IndexOf(':');
                        // The scheme word must match "Basic" exactly, including its case, in this
                        // stub, while HTTP treats the names of authentication schemes as
                        // case-insensitive.
                        if (colon > 0 && line.Substring(0, colon).Trim().ToLowerInvariant() == "authorization" &&
                            line.Substring(colon + 1).Trim() == "Basic " + credentials)
                        {
                            authorized = true;
                        }
                    }
                    string reply;
                    if (!authorized)
                    {
                        Console.WriteLine(command + " (401 Unauthorized)");
                        // The WWW-Authenticate line has no colon: HttpWebRequest reports that as
                        // ServerProtocolViolation, which the program takes to mean credentials are wanted.
                        reply = "HTTP/1.0 401 Unauthorized\r\nWWW-Authenticate Basic realm=\"camera\"\r\nConnection: close\r\n\r\n";
                    }
                    else
                    {
                        Console.WriteLine(command);
                        string body = Execute(command);
                        string status = body != null ? "200 OK" : "404 Not Found";
                        body = body ?? string.Empty;
                        reply = "HTTP/1.0 " + status + "\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length +
                            "\r\nConnection: close\r\n\r\n" + body;
                    }
                    byte[] bytes = Encoding.ASCII.GetBytes(reply);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (IOException)
            {
                // The client went away before its reply was written.
            }
        }

        // Runs get?NAME or set?NAME=VALUE and gives NAME=VALUE, or null for an unknown command.
        private static string Execute(string command)
        {
            Match m = Regex.Match(command, @"^(get|set)\?([^=]+)(=(.*))?$");
            if (!m.Success)
            {
                return null;
            }
            string name = m.Groups[2].Value;
            string value = m.Groups[4].Value;
            lock (sync)
            {
                if (m.Groups[1].Value == "get")
                {
                    if (name == "sd_stampspan")
                    {
                        return frames.Count == 0 ? "sd_stampspan=0,0" :
                            name + "=" + NtpText(frames[0].Stamp) + "," + NtpText(frames[frames.Count - 1].Stamp);
                    }
                    if (name == "sd_playbackstamp")
                    {
                        return name + "=" + NtpText(playStart) + "," + NtpText(playEnd);
                    }
                    return values.ContainsKey(name) ? name + "=" + values[name] : null;
                }
                if (name == "sd_playbackstamp")
                {
                    string[] parts = value.Split(',');
                    ulong start;
                    ulong end;
                    if (parts.Length != 2 || !ParseNtp(parts[0], out start) || !ParseNtp(parts[1], out end))
                    {
                        return null;
                    }
                    playStart = start;
                    playEnd = end;
                    // Every stream goes back to the new start.
                    streams.Clear();
                    return name + "=" + value;
                }
                if (!settable.Contains(name))
                {
                    return null;
                }
                values[name] = value;
                return name + "=" + value;
            }
        }

        // Seconds, then "." and the raw fraction when it is not zero.
        private static string NtpText(ulong stamp)
        {
            uint fraction = (uint)stamp;
            return (stamp >> 32).ToString() + (fraction != 0 ? "." + fraction : string.Empty);
        }

        private static bool ParseNtp(string text, out ulong stamp)
        {
            string[] parts = text.Split('.');
            uint seconds;
            uint fraction = 0;
            stamp = 0;
            if (!uint.TryParse(parts[0], out seconds) || (parts.Length > 1 && !uint.TryParse(parts[1], out fraction)))
            {
                return false;
            }
            stamp = ((ulong)seconds << 32) | fraction;
            return true;
        }

        private static void ServeTftp(UdpClient tftp, IPAddress address)
        {
            while (true)
            {
                IPEndPoint client = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = tftp.Receive(ref client);
                Thread thread = new Thread(() => SendFile(request, client, address));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        // Answers one read request from a port of its own, as TFTP does.
        private static void SendFile(byte[] request, IPEndPoint client, IPAddress address)
        {
            using (UdpClient udp = new UdpClient(new IPEndPoint(address, 0)))
            {
                udp.Client.ReceiveTimeout = 1000;
                bool isRead = request.Length >= 4 && request[0] == 0 && request[1] == 1;
                string[] fields = isRead ? Encoding.ASCII.GetString(request, 2, request.Length - 2).Split('\0') : new string[0];
                if (fields.Length < 2)
                {
                    byte[] error = Encoding.ASCII.GetBytes("\0\u0005\0\u0004Only reads are served\0");
                    udp.Send(error, error.Length, client);
                    return;
                }
                int blockSize = 512;
                bool hasOptions = false;
                for (int i = 2; i + 1 < fields.Length; i += 2)
                {
                    int value;
                    if (fields[i].ToLowerInvariant() == "blksize" && int.TryParse(fields[i + 1], out value))
                    {
                        blockSize = Math.Max(8, Math.Min(value, 65464));
                        hasOptions = true;
                    }
                }
                // Only the file name is used here, and the mode in fields[1] is never read. A
                // netascii request therefore gets the same raw bytes as an octet one in this stub,
                // unlike TFTP, where netascii converts line ends.
                byte[] file = NextFrame(fields[0], blockSize);
                if (hasOptions)
                {
                    byte[] oack = Encoding.ASCII.GetBytes("\0\u0006blksize\0" + blockSize + "\0");
                    if (!Exchange(udp, client, oack, 0))
                    {
                        return;
                    }
                }
                for (int block = 1; ; block++)
                {
                    int offset = (block - 1) * blockSize;
                    int length = Math.Min(blockSize, file.Length - offset);
                    byte[] packet = new byte[4 + length];
                    packet[1] = 3;
                    packet[2] = (byte)(block >> 8);
                    packet[3] = (byte)block;
                    Array.Copy(file, offset, packet, 4, length);
                    if (!Exchange(udp, client, packet, (ushort)block) || length < blockSize)
                    {
                        return;
                    }
                }
            }
        }

        // Sends a packet until its acknowledgement comes; false on an error packet or giving up.
        private static bool Exchange(UdpClient udp, IPEndPoint client, byte[] packet, ushort block)
        {
            for (int tries = 0; tries < 5; tries++)
            {
                udp.Send(packet, packet.Length, client);
                try
                {
                    while (true)
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] reply = udp.Receive(ref from);
                        // This stub drops a packet from any other endpoint without a word, while a
                        // TFTP server answers such a packet with an error packet of code 5,
                        // unknown transfer ID.
                        if (!from.Equals(client) || reply.Length < 4)
                        {
                            continue;
                        }
                        if (reply[1] == 5)
                        {
                            return false;
                        }
                        if (reply[1] == 4 && ((reply[2] << 8) | reply[3]) == block)
                        {
                            return true;
                        }
                    }
                }
                catch (SocketException)
                {
                }
            }
            return false;
        }

        // The next frame of the stream named by ssn=, in full blocks padded with zeros, then the
        // trailer; past the playback end or on an empty card, the trailer alone.
        private static byte[] NextFrame(string name, int blockSize)
        {
            Match m = Regex.Match(name, @"ssn=(\d+)");
            int ssn = m.Success ? int.Parse(m.Groups[1].Value) : 0;
            Frame frame = null;
            lock (sync)
            {
                int index;
                if (!streams.TryGetValue(ssn, out index))
                {
                    // A new stream starts at the I-frame at or before the playback start.
                    index = 0;
                    for (int i = 0; i < frames.Count && frames[i].Stamp <= playStart; i++)
                    {
                        if (frames[i].IsIFrame)
                        {
                            index = i;
                        }
                    }
                }
                if (index < frames.Count && frames[index].Stamp <= playEnd)
                {
                    frame = frames[index++];
                }
                streams[ssn] = index;
            }
            int payload = frame == null ? 0 : (frame.Data.Length + blockSize - 1) / blockSize * blockSize;
            byte[] file = new byte[payload + TrailerLength];
            byte[] trailer = new byte[TrailerLength];
            trailer[1] = (byte)((isH264 ? 0x02 : 0) | (frame == null ? 0x10 : 0));
            trailer[81] = 75;
            PutBigEndian(trailer, 86, 1280, 2);
            PutBigEndian(trailer, 88, 960, 2);
            if (frame != null)
            {
                Array.Copy(frame.Data, file, frame.Data.Length);
                trailer[92] = (byte)(frame.IsIFrame ? 1 : 0);
                PutBigEndian(trailer, 94, frame.Stamp, 8);
            }
            Array.Copy(trailer, 0, file, payload, TrailerLength);
            return file;
        }

        private static void PutBigEndian(byte[] data, int offset, ulong value, int length)
        {
            for (int i = length - 1; i >= 0; i--)
            {
                data[offset + i] = (byte)value;
                value >>= 8;
            }
        }
    }
}
