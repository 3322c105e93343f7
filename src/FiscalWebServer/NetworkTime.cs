/*
 * Asks an NTP server for the current time over UDP port 123 and returns it as local time, or null
 * on any failure, a timeout included.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace FiscalPrinters
{
    public static class NetworkTime
    {
        public static string Server { get; set; } = "pool.ntp.org";

        // A plain SNTP query; null when the server does not answer.
        public static DateTime? GetNetworkTime()
        {
            try
            {
                using (UdpClient client = new UdpClient())
                {
                    byte[] request = new byte[48];
                    // 0x1B sets leap indicator 0, version 3 and mode 3 (client); the rest of the
                    // 48-byte request stays zero.
                    request[0] = 0x1B;
                    // Receive throws after 3 seconds with no answer, and the catch turns that into
                    // null.
                    client.Client.ReceiveTimeout = 3000;
                    client.Connect(Server, 123);
                    client.Send(request, request.Length);
                    System.Net.IPEndPoint? remote = null;
                    byte[] answer = client.Receive(ref remote);
                    // Bytes 40 to 47 hold the transmit timestamp: whole seconds since 1900, then a
                    // 32-bit binary fraction.
                    uint seconds = BinaryPrimitives.ReadUInt32BigEndian(answer.AsSpan(40));
                    uint fraction = BinaryPrimitives.ReadUInt32BigEndian(answer.AsSpan(44));
                    // Done in double so seconds times 1000 cannot overflow; a fraction of
                    // 0x80000000 adds 500 ms.
                    double milliseconds = seconds * 1000.0 + fraction * 1000.0 / 0x100000000L;
                    return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds).ToLocalTime();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
