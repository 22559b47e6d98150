/*
 * One test acts as a one-shot NTP server on the loopback port and checks that GetNetworkTime
 * returns its transmit time to the millisecond. The other asks with no server answering and
 * expects the given default back.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Quatetec;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// NTPServerRequest against an NTP responder on 127.0.0.1 port 123.
	/// </summary>
	public class NetworkTimeTests
	{
		[Fact]
		public void GetNetworkTimeParsesTheServersTransmitTime()
		{
			DateTime dtServer = new DateTime(2021, 3, 4, 5, 6, 7, 250, DateTimeKind.Utc);
			using (UdpClient aServer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 123)))
			{
				Task.Run(() =>
				{
					IPEndPoint aClient = null;
					byte[] aRequest = aServer.Receive(ref aClient);
					if (aRequest.Length != 48 || (aRequest[0] & 7) != 3)
						return; // not a client request
					byte[] aReply = new byte[48];
					aReply[0] = 0x1C; // LI 0, VN 3, mode 4 (server)
					// Seconds since the NTP era start, written at byte 40, the transmit timestamp
					// field.
					uint nSeconds = (uint)(dtServer - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
					// A fraction of 0x40000000 is a quarter of 2^32, so 250 ms, matching
					// dtServer's milliseconds.
					byte[] aSeconds = BitConverter.GetBytes(nSeconds), aFraction = BitConverter.GetBytes(0x40000000u);
					// BitConverter uses host byte order, so reversing gives network order on a
					// little-endian host.
					Array.Reverse(aSeconds);
					Array.Reverse(aFraction);
					aSeconds.CopyTo(aReply, 40);
					aFraction.CopyTo(aReply, 44);
					aServer.Send(aReply, aReply.Length, aClient);
				});
				Assert.Equal(dtServer, NTPServerRequest.GetNetworkTime(DateTime.MinValue, "localhost"));
			}
		}

		[Fact]
		public void GetNetworkTimeWithoutAnAnswerReturnsTheDefault()
		{
			using (TestApp aApp = new TestApp())
			{
				aApp.Launch();
				DateTime dtDefault = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				Assert.Equal(dtDefault, NTPServerRequest.GetNetworkTime(dtDefault, "localhost"));
			}
		}
	}
}
