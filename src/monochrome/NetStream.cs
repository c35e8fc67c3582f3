/*
 * Wraps one TCP connection, optionally inside TLS, behind a single stream for reading and writing.
 * Open resolves the host and tries each address until openEndPoint connects and authenticates TLS,
 * while Accept waits for one incoming connection instead. Both leave client and stream set. Close
 * and Dispose release both, and the static helpers resolve names for display and for DCC.
 */
using System;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace monochrome
{
	/// <summary>
	/// Unified interface for normal and SSL network streams.
	/// </summary>
	class NetStream : IDisposable
	{
		/// <summary>
		/// client owns the socket, and stream is its network stream or the SslStream wrapped around
		/// it; both stay null until a connection is made.
		/// </summary>
		TcpClient client;
		System.IO.Stream stream;
		
		/// <summary>
		/// Errors on close are ignored and both fields are nulled, so calling Close again does
		/// nothing.
		/// </summary>
		public void Close()
		{
			if (client != null)
			{
				try
				{
					client.Close();
				} catch {}
				client = null;
			}
			if (stream != null)
			{
				try
				{
					stream.Close();
				} catch {}
				stream = null;
			}
		}
		
		public NetStream()
		{
		}
		
		/// <summary>
		/// Used when verifySSL is set: it accepts the certificate only when there are no policy
		/// errors, while the other callback accepts any certificate.
		/// </summary>
		private bool RemoteCertificateValidationCallbackImpl(
			object sender,
			System.Security.Cryptography.X509Certificates.X509Certificate certificate,
			System.Security.Cryptography.X509Certificates.X509Chain chain,
			System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			return (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None);
		}
		
		private bool RemoteCertificateValidationCallbackDummy(
			object sender,
			System.Security.Cryptography.X509Certificates.X509Certificate certificate,
			System.Security.Cryptography.X509Certificates.X509Chain chain,
			System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			return true;
		}
		
		/// <summary>
		/// Accept a single connection on the given address and port, that is,
		/// listen, then accept and assign resulting client (eventually stream) to 'this'.
		/// </summary>
		public async Task Accept(IPAddress address, int port, CancellationToken token)
		{
			var listener = new TcpListener(address, port);
			try
			{
				listener.Start(1);
				
				var acceptTask = listener.AcceptTcpClientAsync();
				
				// The infinite delay ends only when the token is cancelled, so this returns on
				// accept or on cancellation; the finally block stops the listener either way.
				await Task.WhenAny(new Task[]{acceptTask, Task.Delay(-1, token)});
				token.ThrowIfCancellationRequested();
				
				// Result rethrows an accept failure wrapped in AggregateException.
				client = acceptTask.Result;
				client.NoDelay = true;
				stream = client.GetStream();
			}
			finally
			{
				listener.Stop();
			}
		}
		
		/// <summary>
		/// Resolve the hostname and initiate
		/// the TCP connection (and SSL session if needed).
		/// Assigns new client (and stream) to 'this'.
		/// </summary>
		public async Task Open(NetStreamArg arg, CancellationToken token)
		{
			var hostEntry = await ResolveHostNameInner(arg.remoteHost);
			// Cancellation is checked only after DNS; the connection attempts do not observe the
			// token.
			token.ThrowIfCancellationRequested();
			
			if (hostEntry.AddressList.Length == 0)
				throw new Exception("DNS failure - empty address list");

			// Addresses are tried in DNS order and the first success returns. If all of them fail,
			// the first exception is rethrown.
			Exception rethrow_me = null;
			foreach (var i in hostEntry.AddressList)
			{
				try
				{
					await openEndPoint(new IPEndPoint(i, arg.remotePort), arg);
					return;
				}
				catch (Exception e)
				{
					if (rethrow_me == null)
						rethrow_me = e;
					continue;
				}
			}
			throw rethrow_me;
		}
		
		private async Task openEndPoint(IPEndPoint endPoint, NetStreamArg arg)
		{
			try
			{
				client = new TcpClient(endPoint.AddressFamily);
				await client.ConnectAsync(endPoint.Address, endPoint.Port);
				client.NoDelay = true;

				stream = client.GetStream();
				if (arg.useSSL)
				{
					// With TLS, the stream is replaced by an SslStream over the network stream,
					// authenticated against remoteHost as the server name.
					System.Net.Security.RemoteCertificateValidationCallback cbHandler =
						arg.verifySSL ? RemoteCertificateValidationCallbackImpl : RemoteCertificateValidationCallbackDummy;
					var ss = new System.Net.Security.SslStream(stream, false, cbHandler);
					stream = ss;
					await ss.AuthenticateAsClientAsync(arg.remoteHost);
				}
			}
			catch
			{
				// Any failure closes and clears client and stream before rethrowing, so Open can
				// try the next address from a clean state.
				Close();
				throw;
			}
		}
		
		/// <summary>
		/// Send bytes to server.
		/// </summary>
		public async Task SendAsync(byte[] buffer, int offset, int count, CancellationToken token)
		{
			await stream.WriteAsync(buffer, offset, count, token);
		}
		
		/// <summary>
		/// Receive bytes from server. Outputs 0 on connection loss.
		/// </summary>
		public async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
		{
			return await stream.ReadAsync(buffer, offset, count, token);
		}
		
		#region IDisposable Members
		void IDisposable.Dispose()
		{
			Close();
		}
		#endregion
		
		/// <summary>
		/// DNS Resolver
		/// </summary>
		public static async Task<string> ResolveHostName(string inHostName)
		{
			var hostEntry = await ResolveHostNameInner(inHostName);

			string outHostName = "";
			
			string returnHostList = ArrayHelper.MakeListString(hostEntry.AddressList, ", ", "<empty list>");
			if (returnHostList == inHostName && hostEntry.HostName != null)
			{
				outHostName += hostEntry.HostName;
			}
			else
			{
				outHostName += returnHostList;
				if (hostEntry.HostName != null && hostEntry.HostName != inHostName)
					outHostName += "; Host Name: " + hostEntry.HostName;
			}
			
			return outHostName;
		}

		private static async Task<IPHostEntry> ResolveHostNameInner(string hostName)
		{
			IPAddress addr;
			
			// IP literals skip DNS and become a one-address entry with no host name.
			if (IPAddress.TryParse(hostName, out addr))
			{
				var e = new IPHostEntry ();
				e.AddressList = new IPAddress[]{addr};
				return e;
			}

			return await Dns.GetHostEntryAsync(hostName);
		}
		
		/// <summary>
		/// Extern-addr conversion
		/// </summary>
		/// <remarks>
		/// Used by DCC.
		/// </remarks>
		public static async Task<string> ResolveHostNameForDCC(string hostName)
		{
			// Order of preference: the first IPv4 address formatted with formatDCCIP, then the
			// first IPv6 address as text, then any address. An empty list throws.
			var hostEntry = await ResolveHostNameInner(hostName);
			
			// DCC not implemented for ipv6 w/ mIRC => prioritize v4
			foreach (var i in hostEntry.AddressList)
				if (i.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
					return IRCUtils.Formatting.formatDCCIP(i.ToString());

			foreach (var i in hostEntry.AddressList)
				if (i.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
					return i.ToString();

			foreach (var i in hostEntry.AddressList)
				return i.ToString();
			
			throw new Exception("Could not resolve own address");
		}
	}
}
