// Stand-in for a network scanner: not part of the finder. A real scanner announces itself
// on the network; this program sends the same announcement to the finder's UDP port 2913,
// so that the finder has a device to find. Usage:
//   ScannerStandIn [--to=ADDRESS] MAC=00:1b:2c:3d:4e:5f Name=Office Model=S-100 IP=... NetType=Ethernet DevID=... [InUse=USER]
// It sends to 127.0.0.1 unless --to= names another address, every 5 s until stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SolvoNo.Stubs
{
    internal static class ScannerStandIn
    {
        private const int FinderPort = 2913;
        private const int AnnounceInterval = 5000;

        private static int Main(string[] args)
        {
            string target = "127.0.0.1";
            List<string> lines = new List<string>();
            foreach (string arg in args)
            {
                if (arg.StartsWith("--to="))
                    target = arg.Substring(5);
                else
                    lines.Add(arg);
            }
            if (lines.Count == 0)
            {
                Console.Error.WriteLine("usage: ScannerStandIn [--to=ADDRESS] MAC=00:1b:2c:3d:4e:5f Name=... Model=... IP=... NetType=Ethernet DevID=... [InUse=USER]");
                return 2;
            }
            byte[] packet = BuildAnnouncement(string.Join("\n", lines));
            IPEndPoint finder = new IPEndPoint(IPAddress.Parse(target), FinderPort);
            using (UdpClient udp = new UdpClient())
            {
                while (true)
                {
                    udp.Send(packet, packet.Length, finder);
                    Console.WriteLine("{0:HH:mm:ss} announced {1} lines to {2}", DateTime.Now, lines.Count, finder);
                    Thread.Sleep(AnnounceInterval);
                }
            }
        }

        // 0x33 0x0E 0x3B 0x01, then a zlib stream of the text: its 2-byte header,
        // the raw deflate data and the Adler-32 of the text, big-endian.
        private static byte[] BuildAnnouncement(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            MemoryStream packet = new MemoryStream();
            packet.Write(new byte[] { 0x33, 0x0E, 0x3B, 0x01, 0x78, 0x9C }, 0, 6);
            using (DeflateStream deflate = new DeflateStream(packet, CompressionMode.Compress, true))
            {
                deflate.Write(data, 0, data.Length);
            }
            uint adler = Adler32(data);
            for (int shift = 24; shift >= 0; shift -= 8)
                packet.WriteByte((byte)(adler >> shift));
            return packet.ToArray();
        }

        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }
    }
}
