/*
 * Estimates the current UTC time from NTP servers and caches it as an offset from the device
 * clock. GetNetworkTime tries the server list in order and takes the first answer; Update turns
 * that answer into m_diffToDevice, and Get adds the offset to DateTime.UtcNow so later calls need
 * no network. A zero offset means unknown, so Get queries again whenever the stored offset is
 * zero. CheckAllServers queries every server to build a readable report.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Galvira.AppBase;

namespace Quatetec
{

    class NTPServerRequest
    {
        /// <summary>
        /// Servers are tried in this order until one answers; an entry listed twice is simply
        /// queried twice.
        /// </summary>
        static string[] m_vServers =
        {
                "time2.google.com",
                "time3.google.com",
                "time1.google.com",
                "time4.google.com",
                "ntps1-0.cs.tu-berlin.de",
                "ntps1-0.cs.tu-berlin.de",
                "ntps1-1.cs.tu-berlin.de",
                "ntp0.fau.de",
                "ntp1.fau.de",
                "ntp2.fau.de",
                "ntp3.fau.de",
                "ntp0.freenet.de",
                "ntp1.freenet.de",
                "ntp.fujitsu.com"
            };


        /// <summary>
        /// Shared by all callers; holds NTP time minus device time, and stays zero until a query
        /// succeeds.
        /// </summary>
        static TimeSpan m_diffToDevice = TimeSpan.Zero;

        static string m_sLastServer = "";

        static void Update()
        {
            DateTime ntpTime = GetNetworkTime();

            DateTime deviceTime = DateTime.UtcNow;

            // A failed lookup returns DateTime.MinValue, which is stored as a zero offset rather
            // than as a huge negative one.
            m_diffToDevice = ntpTime == DateTime.MinValue ? TimeSpan.Zero : ntpTime - deviceTime;
        }

        // Get Cached Time
        public static DateTime Get()
        {
            if (m_diffToDevice == TimeSpan.Zero)
            {
                Update();
            }

            // With a device clock of 10:00:00 and a server time of 10:00:05 the offset is +5 s, so
            // a later device reading of 11:00:00 returns 11:00:05.
            return DateTime.UtcNow + m_diffToDevice;
        }

        public static long GetTimestampSeconds()
        {
            // Seconds since the Unix epoch, with the fractional part truncated.
            return (int)(Get().Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
        }

        /// <summary>
        /// Each server adds one line of the form host: time or host: failed, and the same text is
        /// logged.
        /// </summary>
        public static string CheckAllServers()
        {
            string sResult = "";
            DateTime lastTime = DateTime.MinValue;

            for (int n = 0; n < m_vServers.Length; n++)
            {
                string sServer = m_vServers[n];
                DateTime tempTime = GetNetworkTime(DateTime.MinValue, sServer);

                App.Singleton.Logging.Message(sServer + ": " + (tempTime == DateTime.MinValue ? "failed" : tempTime.ToString()));

                sResult += sServer + ": " + (tempTime == DateTime.MinValue ? "failed" : tempTime.ToString()) + "\n";

                if (tempTime != DateTime.MinValue)
                {
                    lastTime = tempTime;
                }
            }

            return sResult;
        }

        /// <summary>
        /// Records the answering server in m_sLastServer; if no server answers, returns
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime GetNetworkTime()
        {
            App.Singleton.Logging.Message("GetNetworkTime:");

            DateTime lastTime = DateTime.MinValue;

            for (int n = 0; n < m_vServers.Length; n++)
            {
                string sServer = m_vServers[n];
                DateTime tempTime = GetNetworkTime(DateTime.MinValue, sServer);

                App.Singleton.Logging.Message(sServer + " " + (tempTime == DateTime.MinValue ? "failed" : tempTime.ToString()));

                if (tempTime != DateTime.MinValue)
                {
                    m_sLastServer = sServer;
                    return tempTime;
                }
            }

            return lastTime;
        }

        /// <summary>
        /// Any failure, such as a DNS error, a host with no IPv4 address or the 3-second receive
        /// timeout, returns dtDefault instead of throwing.
        /// </summary>
        public static DateTime GetNetworkTime(DateTime dtDefault, string sServer)
        {
            // NTP message size - 16 bytes of the digest (RFC 2030)
            var ntpData = new byte[48];

            //Setting the Leap Indicator, Version Number and Mode values
            ntpData[0] = 0x1B; //LI = 0 (no warning), VN = 3 (IPv4 only), Mode = 3 (Client Mode)

            try
            {
                var addresses = Dns.GetHostEntry(sServer).AddressList;

                //The UDP port number assigned to NTP is 123
                var ipEndPoint = new IPEndPoint(Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork), 123);
                //NTP uses UDP

                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram,
                    ProtocolType.Udp))
                {
                    // Connect on a UDP socket only fixes the default peer for Send and Receive; no
                    // packet is exchanged yet.
                    socket.Connect(ipEndPoint);

                    //The time out set in milliseconds
                    socket.ReceiveTimeout = 3000;

                    //Send the Data
                    //NOTE: The client should record the precise computer time at which the
                    //request departed, t1.
                    socket.Send(ntpData);

                    //Receive the Data
                    //NOTE: The client records the precise computer time at which the response
                    //returned, t4.
                    socket.Receive(ntpData);

                    socket.Close();
                }

                //The list of field descriptions (RFC 2030) 
                //              1                   2                   3
                //  0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
                // |LI | VN  |Mode |    Stratum    |     Poll      |   Precision    |
                // |                          Root  Delay                          |
                // |                       Root  Dispersion                        |
                // |                     Reference Clock Identifier                |
                // |                                                               |
                // |                   Reference Timestamp (64)                    |
                // |                                                               |
                // |                   Originate Timestamp (64)                    |
                // |                                                               |
                // |                    Receive Timestamp (64)                     |
                // |                                                               |
                // |                    Transmit Timestamp (64)                    |

                //Offset   Timestamp (int seconds)    3808329471 -> 7. Nov. 2020 15:57:51
                const byte serverReplyOffset = 40;

                //Offset of fractionial part seconds
                const byte fractionOffset = 44;

                //Reading the intSeconds and fractionSeconds
                //UInt32 is Big Endian, .NET uses Little Endian, SwapEndianness does the job


                ulong serverReplytimestamp = BitConverter.ToUInt32(ntpData, serverReplyOffset);
                // Offsets 40 and 44 hold the integer and fractional seconds of the server's
                // transmit timestamp, both in big-endian order.
                ulong fractionSeconds = BitConverter.ToUInt32(ntpData, fractionOffset);

                serverReplytimestamp = SwapEndianness(serverReplytimestamp);
                fractionSeconds = SwapEndianness(fractionSeconds);

                // The fraction counts units of 1/2^32 s, so seconds 100 and fraction 0x80000000
                // give 100000 + 2147483648*1000/4294967296 = 100500 ms. Multiplying before
                // dividing keeps millisecond precision.
                ulong milliseconds = serverReplytimestamp * 1000 + (fractionSeconds * 1000) / 0x100000000L;


                // NTP timestamps count from the NTP epoch in UTC, so adding the milliseconds to it
                // gives the server time.
                var startTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                var networkDateTime = startTime.AddMilliseconds(milliseconds);

                // The value already has UTC kind, so this conversion leaves it unchanged.
                return networkDateTime.ToUniversalTime();
            }
            catch (Exception ex)
            {
                App.Singleton.Logging.Exception(ex, "GetNetworkTime");
                return dtDefault;
            }
        }

        /// <summary>
        /// Reverses the four low bytes, e.g. 0x11223344 becomes 0x44332211; any higher bits of the
        /// input are masked off.
        /// </summary>
        private static uint SwapEndianness(ulong x)
        {
#pragma warning disable CS0675 // Bitweises OR mit Operanden mit weitem Vorzeichenerweiterungstyp für den ersten vorzeichenlosen Operanden verwendet
            return (uint)(((x & 0x000000ff) << 24) +
                   ((x & 0x0000ff00) << 8) +
                   ((x & 0x00ff0000) >> 8) +
                   ((x & 0xff000000) >> 24));
#pragma warning restore CS0675 // Bitweises OR mit Operanden mit weitem Vorzeichenerweiterungstyp für den ersten vorzeichenlosen Operanden verwendet
        }
    }

}
