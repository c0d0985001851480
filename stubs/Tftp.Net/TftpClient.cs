/*
 * A small working replacement of the Tftp.Net library's client side, written from the members
 * SDCardView's ImageStreamer uses: a TFTP read (RFC 1350) with requested options (RFC 2347/2348)
 * run on a background thread. Each block of the agreed size is written to the stream; the final,
 * shorter block is kept as LastBlock, not written, and then OnFinished is raised. An error packet
 * or giving up ends the transfer without OnFinished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tftp.Net
{
    public delegate void TftpEventHandler(ITftpTransfer transfer);

    public enum TftpTransferMode
    {
        netascii,
        octet
    }

    public interface ITftpTransfer
    {
        TftpTransferMode TransferMode { get; set; }
        TransferOptions Options { get; }
        event TftpEventHandler OnFinished;
        object UserContext { get; set; }
        TftpBlock LastBlock { get; }
        void Start(Stream data);
    }

    /// <summary>
    /// The options sent with the read request, in the order they were requested.
    /// </summary>
    public class TransferOptions
    {
        internal List<KeyValuePair<string, string>> Requested = new List<KeyValuePair<string, string>>();

        public void Request(string name, string value)
        {
            Requested.Add(new KeyValuePair<string, string>(name, value));
        }
    }

    /// <summary>
    /// The data of one DATA packet, without its four-byte header.
    /// </summary>
    public class TftpBlock
    {
        public byte[] Bytes { get; private set; }

        public TftpBlock(byte[] bytes)
        {
            Bytes = bytes;
        }
    }

    public class TftpClient
    {
        private IPEndPoint server;

        public TftpClient(IPEndPoint server)
        {
            this.server = server;
        }

        public ITftpTransfer Receive(string filename)
        {
            return new TftpReadTransfer(server, filename);
        }
    }

    internal class TftpReadTransfer : ITftpTransfer
    {
        private const int Timeout = 500;
        private const int Retries = 3;

        private IPEndPoint server;
        private string filename;
        private Stream data;

        public TftpTransferMode TransferMode { get; set; }
        public TransferOptions Options { get; private set; }
        public event TftpEventHandler OnFinished;
        public object UserContext { get; set; }
        public TftpBlock LastBlock { get; private set; }

        public TftpReadTransfer(IPEndPoint server, string filename)
        {
            this.server = server;
            this.filename = filename;
            TransferMode = TftpTransferMode.octet;
            Options = new TransferOptions();
        }

        public void Start(Stream data)
        {
            this.data = data;
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Run()
        {
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                udp.Client.ReceiveTimeout = Timeout;
                if (Transfer(udp))
                {
                    TftpEventHandler handler = OnFinished;
                    if (handler != null)
                    {
                        handler(this);
                    }
                }
            }
        }

        // Returns true when the final block has come, false on an error packet or giving up.
        private bool Transfer(UdpClient udp)
        {
            byte[] lastSent = ReadRequest();
            IPEndPoint peer = server;
            bool peerKnown = false;
            int blockSize = 512;
            ushort expected = 1;
            int tries = 0;
            udp.Send(lastSent, lastSent.Length, peer);
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] packet;
                try
                {
                    packet = udp.Receive(ref from);
                }
                catch (SocketException)
                {
                    if (++tries > Retries)
                    {
                        return false;
                    }
                    udp.Send(lastSent, lastSent.Length, peer);
                    continue;
                }
                // The server answers from a port of its own (its transfer ID); other senders are
                // ignored.
                if (packet.Length < 4 || !from.Address.Equals(server.Address) || (peerKnown && from.Port != peer.Port))
                {
                    continue;
                }
                peer = from;
                peerKnown = true;
                int opcode = (packet[0] << 8) | packet[1];
                if (opcode == 5)
                {
                    return false;
                }
                if (opcode == 6 && expected == 1)
                {
                    blockSize = AgreedBlockSize(packet, blockSize);
                    lastSent = Ack(0);
                }
                else if (opcode == 3)
                {
                    ushort block = (ushort)((packet[2] << 8) | packet[3]);
                    if (block == expected)
                    {
                        int length = packet.Length - 4;
                        lastSent = Ack(block);
                        udp.Send(lastSent, lastSent.Length, peer);
                        if (length < blockSize)
                        {
                            byte[] bytes = new byte[length];
                            Array.Copy(packet, 4, bytes, 0, length);
                            LastBlock = new TftpBlock(bytes);
                            return true;
                        }
                        data.Write(packet, 4, length);
                        expected++;
                        tries = 0;
                        continue;
                    }
                    if (block != (ushort)(expected - 1))
                    {
                        continue;
                    }
                }
                else
                {
                    continue;
                }
                tries = 0;
                udp.Send(lastSent, lastSent.Length, peer);
            }
        }

        private byte[] ReadRequest()
        {
            MemoryStream request = new MemoryStream();
            request.WriteByte(0);
            request.WriteByte(1);
            WriteString(request, filename);
            WriteString(request, TransferMode.ToString());
            foreach (KeyValuePair<string, string> option in Options.Requested)
            {
                WriteString(request, option.Key);
                WriteString(request, option.Value);
            }
            return request.ToArray();
        }

        private static void WriteString(MemoryStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.WriteByte(0);
        }

        // An option acknowledgement lists name and value strings; only blksize changes the read.
        private static int AgreedBlockSize(byte[] packet, int blockSize)
        {
            string[] fields = Encoding.ASCII.GetString(packet, 2, packet.Length - 2).Split('\0');
            for (int i = 0; i + 1 < fields.Length; i += 2)
            {
                int value;
                if (fields[i].ToLowerInvariant() == "blksize" && int.TryParse(fields[i + 1], out value))
                {
                    blockSize = value;
                }
            }
            return blockSize;
        }

        private static byte[] Ack(ushort block)
        {
            return new byte[] { 0, 4, (byte)(block >> 8), (byte)block };
        }
    }
}
