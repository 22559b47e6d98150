/*
 * Each run starts a TLS listener on a free loopback port, trusts its self-signed certificate for
 * the current user and checks that DownloadString returns BODY unchanged. Serve answers one
 * request and honours only the header named by sHonoured, so one case needs the client to inflate
 * a deflated body and the other to read a reply over a connection the server keeps open.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Quatetec.Helper;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// WebHelper.DownloadString against an HTTPS server on 127.0.0.1 that honours one of the request's
	/// headers. Its self-signed certificate is in the user's root store while a test runs.
	/// </summary>
	public class WebHelperTests
	{
		/// <summary>
		/// The non-ASCII letters check that the body is decoded as UTF-8.
		/// </summary>
		const string BODY = "{\"name\":\"Grüße\"}";

		[Theory]
		[InlineData("deflate")]    // compresses the body when the request accepts deflate
		[InlineData("keep-alive")] // keeps the connection open when the request asks for it
		public void DownloadStringReturnsTheBody(string sHonoured)
		{
			using (RSA aKey = RSA.Create(2048))
			using (X509Store aRoot = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
			using (TestApp aApp = new TestApp())
			{
				CertificateRequest aRequest = new CertificateRequest("CN=127.0.0.1", aKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				SubjectAlternativeNameBuilder aNames = new SubjectAlternativeNameBuilder();
				aNames.AddIpAddress(IPAddress.Loopback);
				// The IP address in the subject alternative name lets the certificate match a URL
				// that uses 127.0.0.1.
				aRequest.CertificateExtensions.Add(aNames.Build());
				X509Certificate2 aCert = aRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
				// A copy made from RawData holds no private key, so only the public certificate
				// goes into the root store while aCert serves.
				X509Certificate2 aPublic = X509CertificateLoader.LoadCertificate(aCert.RawData);
				// Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
				TcpListener aListener = new TcpListener(IPAddress.Loopback, 0);
				aListener.Start();
				aRoot.Open(OpenFlags.ReadWrite);
				aRoot.Add(aPublic);
				try
				{
					aApp.Launch();
					Task.Run(() => Serve(aListener, aCert, sHonoured));
					int nPort = ((IPEndPoint)aListener.LocalEndpoint).Port;
					Assert.Equal(BODY, WebHelper.DownloadString("https://127.0.0.1:" + nPort + "/file?id=1"));
				}
				finally
				{
					// Removed in finally so a failed assertion does not leave the certificate in
					// the root store.
					aRoot.Remove(aPublic);
					aListener.Stop();
				}
			}
		}

		static void Serve(TcpListener aListener, X509Certificate2 aCert, string sHonoured)
		{
			using (TcpClient aClient = aListener.AcceptTcpClient())
			using (SslStream aStream = new SslStream(aClient.GetStream()))
			{
				aStream.AuthenticateAsServer(aCert);
				byte[] aBuffer = new byte[4096];
				string sRequest = "";
				// Reads until the blank line that ends the headers.
				while (!sRequest.Contains("\r\n\r\n"))
					sRequest += Encoding.ASCII.GetString(aBuffer, 0, aStream.Read(aBuffer, 0, aBuffer.Length));
				bool fDeflate = sHonoured == "deflate" && sRequest.Contains("Accept-Encoding: deflate\r\n");
				bool fKeepAlive = sHonoured == "keep-alive" && sRequest.Contains("Connection: keep-alive\r\n");
				byte[] aBody = Encoding.UTF8.GetBytes(BODY);
				if (fDeflate)
				{
					MemoryStream aCompressed = new MemoryStream();
					// Disposing the DeflateStream flushes the last compressed block; leaveOpen
					// keeps aCompressed usable for ToArray.
					using (DeflateStream aDeflate = new DeflateStream(aCompressed, CompressionMode.Compress, true))
						aDeflate.Write(aBody, 0, aBody.Length);
					aBody = aCompressed.ToArray();
				}
				// Content-Length counts the bytes actually sent, the compressed size when
				// deflated, so the client can find the end of the body on a kept-open connection.
				aStream.Write(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + aBody.Length
					+ (fDeflate ? "\r\nContent-Encoding: deflate" : "") + (fKeepAlive ? "\r\nConnection: keep-alive" : "") + "\r\n\r\n"));
				aStream.Write(aBody);
				if (fKeepAlive)
					aStream.ReadByte(); // until the client closes
			}
		}
	}
}
