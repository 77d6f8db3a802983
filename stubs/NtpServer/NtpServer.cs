// Stand-in for the NTP time server (stubs/): answers each request on UDP
// 127.0.0.1:123 with this machine's current time in the transmit time stamp.
using System;
using System.Net;
using System.Net.Sockets;

namespace NtpServer {
    class NtpServer {
        static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        static void Main(string[] args) {
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 123))) {
                Console.WriteLine("NTP stand-in listening on 127.0.0.1:123");
                while (true) {
                    IPEndPoint client = new IPEndPoint(IPAddress.Any, 0);
                    udp.Receive(ref client);

                    // Unlike a standard NTP server, this stub ignores the request: stratum and the
                    // originate and receive time stamps stay zero.
                    byte[] reply = new byte[48];
                    reply[0] = 0x1C; // LI = 0, VN = 3, Mode = 4 (server)
                    long ticks = (DateTime.UtcNow - NtpEpoch).Ticks;
                    WriteBigEndian(reply, 40, (uint)(ticks / TimeSpan.TicksPerSecond));
                    WriteBigEndian(reply, 44, (uint)((ticks % TimeSpan.TicksPerSecond) * 0x100000000L / TimeSpan.TicksPerSecond));

                    udp.Send(reply, reply.Length, client);
                }
            }
        }

        static void WriteBigEndian(byte[] buffer, int offset, uint value) {
            for (int i = 0; i < 4; i++) {
                buffer[offset + i] = (byte)(value >> (24 - 8 * i));
            }
        }
    }
}
