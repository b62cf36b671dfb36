/*
 * Relays TCP traffic between local clients and one destination and reports it through static
 * events. Start copies the port and destination settings from the options, and Initialize binds a
 * listener on the source port. Each accepted client gets a ConnectionDetails with its own buffers
 * and a socket to the destination. Two asynchronous receive loops then copy bytes in each
 * direction and raise ConnectionStatusChanged for every chunk. Each callback ends in
 * VerifyConnection, which closes any connection that HandleConnectionError has marked. Finished
 * HttpSnifferSession objects are turned into the same opened, data and closed events. The
 * connection list is shared between callback threads and is locked on each access.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Daldevel.TcpSpy.Manager;
using Daldevel.TcpSpy.Manager.Web;

namespace Daldevel.TcpSpy.Manager
{
	public static class ConnectionManager
	{
		/// <summary>
		/// Sets both socket buffer sizes and the two per-connection arrays, so a single receive
		/// delivers at most this many bytes.
		/// </summary>
		public const int BUFFER_SIZE = 81960;

		public static List<HttpSnifferSession> SessionList = new List<HttpSnifferSession>();

		/// <summary>
		/// Written from accept callbacks and from CloseConnection and Stop, which may run on
		/// different threads, so each access locks on the list itself.
		/// </summary>
		private static readonly List<ConnectionDetails> fConnectionDetailList;
		private static string fDestinationIP;
		private static int fDestinationPort;
		private static bool fReady;
		private static bool fSilent;
		private static int fSourcePort;
		private static Socket fStaticSocket;

		static ConnectionManager()
		{
			fConnectionDetailList = new List<ConnectionDetails>();
			fDestinationIP = string.Empty;
			// The ports stay -1 until Start copies them from the options.
			fDestinationPort = -1;
			fSourcePort = -1;

			// The static constructor runs once, so these handlers are attached a single time for
			// the life of the process.
			HttpSnifferSession.OnAddSession += HttpSnifferAddSession;
			HttpSnifferSession.OnFinishSession += HttpSnifferFinishSession;
			HttpSnifferSession.OnUpdateSession += HttpSnifferUpdateSession;
		}

		private static void HttpSnifferUpdateSession(object sender, EventArgs e)
		{
		}

		private static void HttpSnifferFinishSession(object sender, EventArgs e)
		{
			var session = sender as HttpSnifferSession;
			if (session == null)
				return;

			var requestHeaders = new byte[] {};
			if (session.Request.Headers != null)
				requestHeaders = session.Request.Headers.ToByteArray(true, true, true);

			var requestBody = session.RequestBodyBytes;
			if (requestBody == null)
				requestBody = new byte[] {};

			// Headers and body go out as two events that carry the same request total: 200 header
			// bytes and a 50-byte body give 250 in both events, with 0 for the other direction.
			OnConnectionStatusChanged(new ReceivedDataEventArgs(session.Url, session.Id, requestHeaders.Length + requestBody.Length, 0, requestHeaders));
			OnConnectionStatusChanged(new ReceivedDataEventArgs(session.Url, session.Id, requestHeaders.Length + requestBody.Length, 0, requestBody));

			var responseHeaders = new byte[] {};
			if (session.Response.Headers != null)
				responseHeaders = session.Response.Headers.ToByteArray(true, true);

			var responseBody = session.ResponseBodyBytes;
			if (responseBody == null)
				responseBody = new byte[] {};

			// The response side mirrors the request side, with its total in the sent position and
			// 0 received.
			OnConnectionStatusChanged(new SentDataEventArgs(session.Url, session.Id, 0, responseHeaders.Length + responseBody.Length, responseHeaders));
			OnConnectionStatusChanged(new SentDataEventArgs(session.Url, session.Id, 0, responseHeaders.Length + responseBody.Length, responseBody));
			OnConnectionClosed(new ConnectionStatusEventArgs(session.Url, session.Id, requestHeaders.Length + requestBody.Length, responseHeaders.Length + responseBody.Length, session.StartTime, session.EndTime));
		}

		private static void HttpSnifferAddSession(object sender, EventArgs e)
		{
			var session = sender as HttpSnifferSession;
			if (session == null)
				return;

			OnConnectionOpened(new ConnectionStatusEventArgs(session.Url, session.Id, session.BytesReceived, session.BytesSent, session.StartTime, session.EndTime));
		}

		/// <summary>
		/// Only marks the connection for closing; the caller's finally block calls
		/// VerifyConnection, which closes it. A socket error while opening is logged and marks it.
		/// A non-socket exception marks silently.
		/// </summary>
		private static void HandleConnectionError(Exception aEx, ConnectionDetails aConnectionDetails, ConnectionError aConnectionError)
		{
			// With no exception the connection is left unmarked, so VerifyConnection won't close
			// it.
			if (aEx == null)
				return;

			var socketEx = aEx as SocketException;

			if (aConnectionError == ConnectionError.OpenedError && socketEx != null)
			{
				OnError(socketEx);
				aConnectionDetails.CanCloseConnection = true;
				return;
			}

			if (socketEx != null)
			{
				//  A connection was forcibly closed by a peer. This normally results from a loss of the connection on the remote socket due to a timeout or reboot. Client applications should close the socket as it is no longer usable.

				if (socketEx.NativeErrorCode == 10053 || socketEx.NativeErrorCode == 10054)
				{
					aConnectionDetails.CanCloseConnection = true;
					return;
				}

				// A socket error outside the two codes above is logged below before the connection
				// is marked.
			}
			else
			{
				aConnectionDetails.CanCloseConnection = true;
				return;
			}

			OnError(aEx);
			aConnectionDetails.CanCloseConnection = true;
		}

		/// <summary>
		/// Accept callback. It posts the next accept on the listener passed as state as soon as the
		/// client is accepted, so one accept is pending at a time and a client whose destination
		/// can't be reached doesn't stop the relay. It then sets up the client, connects to the
		/// destination and starts both receive loops.
		/// </summary>
		private static void HandleOpenCallBack(IAsyncResult aAsyncResult)
		{
			if (aAsyncResult == null)
				return;

			var connectionDetails = new ConnectionDetails();

			try
			{
				var ns = (Socket) aAsyncResult.AsyncState;
				connectionDetails.ReceptionSocket = ns.EndAccept(aAsyncResult);

				// The next accept is posted right after this one completes, before any slow setup.
				// If Stop has set StaticSocket to null, no further accept is posted.
				if (StaticSocket != null)
					StaticSocket.BeginAccept(new AsyncCallback(HandleOpenCallBack), aAsyncResult.AsyncState);

				// Closing this socket may wait up to 10 seconds for unsent data.
				connectionDetails.ReceptionSocket.LingerState = new LingerOption(true, 10);
				connectionDetails.ReceptionSocket.ReceiveBufferSize = BUFFER_SIZE;
				connectionDetails.ReceptionSocket.SendBufferSize = BUFFER_SIZE;
				connectionDetails.ReceptionBuffer = new byte[BUFFER_SIZE];
				connectionDetails.SendBuffer = new byte[BUFFER_SIZE];
				connectionDetails.StartTime = DateTime.Now;

				lock(fConnectionDetailList)
				{
					fConnectionDetailList.Add(connectionDetails);
				}

				// Raised before the destination connect, so subscribers see the connection even
				// when that connect fails.
				OnConnectionOpened(
					new ConnectionStatusEventArgs(connectionDetails.ConnectionSendAddress.ToString(), connectionDetails.SessionID, connectionDetails.BytesReceived, connectionDetails.BytesSent, connectionDetails.StartTime, connectionDetails.EndTime));

				// When this returns false, no receive loop is posted for the connection.
				if (connectionDetails.OpenInternalConnection(fDestinationIP, fDestinationPort))
				{
					// This loop carries client to destination through HandleReceivingCallBack, and
					// the next one carries destination to client through HandleSendingCallBack.
					// Both get the same ConnectionDetails as state.
					connectionDetails.ReceptionSocket.BeginReceive(connectionDetails.ReceptionBuffer, 0, connectionDetails.ReceptionBuffer.Length, SocketFlags.None, new AsyncCallback(HandleReceivingCallBack),
					                                               connectionDetails);

					connectionDetails.SendSocket.BeginReceive(connectionDetails.SendBuffer, 0, connectionDetails.SendBuffer.Length, SocketFlags.None, new AsyncCallback(HandleSendingCallBack),
					                                          connectionDetails);
				}
			}
			catch (Exception exc)
			{
				HandleConnectionError(exc, connectionDetails, ConnectionError.OpenedError);
			}
			finally
			{
				// Runs on every exit, so a connection marked by an error above is still closed.
				VerifyConnection(connectionDetails);
			}
		}

		public static void HandleReceivingCallBack(IAsyncResult aAsyncResult)
		{
			if (aAsyncResult == null)
				return;

			var connectionDetails = (ConnectionDetails) aAsyncResult.AsyncState;

			try
			{
				int bytesRead = 0;

				try
				{
					// A failed EndReceive is swallowed and leaves bytesRead at 0, so it is handled
					// the same way as the client closing.
					bytesRead = connectionDetails.ReceptionSocket.EndReceive(aAsyncResult);
				}
				catch
				{
				}

				if (bytesRead == 0)
				{
					CloseConnection(connectionDetails);
					return;
				}

				connectionDetails.BytesReceived = connectionDetails.BytesReceived + bytesRead;

				// Copied out because the next BeginReceive below reuses ReceptionBuffer while this
				// send may still be in progress.
				var data = new byte[bytesRead];
				Array.Copy(connectionDetails.ReceptionBuffer, data, bytesRead);

				OnConnectionStatusChanged(new ReceivedDataEventArgs(connectionDetails.ConnectionSendAddress.ToString(), connectionDetails.SessionID, connectionDetails.BytesReceived, connectionDetails.BytesSent, data));

				try
				{
					// HandleSendCallback receives the socket itself as state, not the
					// ConnectionDetails.
					connectionDetails.SendSocket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(HandleSendCallback), connectionDetails.SendSocket);
				}
				catch (Exception exc)
				{
					HandleConnectionError(exc, connectionDetails, ConnectionError.SendSocketSendingError);
				}

				try
				{
					// The next receive is posted without waiting for the send above to complete.
					connectionDetails.ReceptionSocket.BeginReceive(connectionDetails.ReceptionBuffer, 0, connectionDetails.ReceptionBuffer.Length, SocketFlags.None, new AsyncCallback(HandleReceivingCallBack),
					                                               connectionDetails);
				}
				catch (Exception exc)
				{
					HandleConnectionError(exc, connectionDetails, ConnectionError.ReceptionSocketReceivingError);
				}
			}
			catch (Exception exc)
			{
				// Every path through the try, including the early return on 0 bytes, passes
				// through the finally below.
				HandleConnectionError(exc, connectionDetails, ConnectionError.Exception);
			}
			finally
			{
				VerifyConnection(connectionDetails);
			}
		}

		/// <summary>
		/// Mirror of HandleReceivingCallBack for the destination side: zero bytes, as when the
		/// destination closes, closes the connection after the data already relayed to the client.
		/// </summary>
		public static void HandleSendingCallBack(IAsyncResult aResult)
		{
			if (aResult == null)
				return;

			var connectionDetails = (ConnectionDetails) aResult.AsyncState;

			try
			{
				int bytesRead = 0;

				try
				{
					bytesRead = connectionDetails.SendSocket.EndReceive(aResult);
				}
				catch
				{
				}

				if (bytesRead == 0)
				{
					CloseConnection(connectionDetails);
					return;
				}

				// BytesSent counts bytes that arrive from the destination, while BytesReceived
				// counts bytes that arrive from the client.
				connectionDetails.BytesSent = connectionDetails.BytesSent + bytesRead;

				var data = new byte[bytesRead];
				// Copied for the same reason as in HandleReceivingCallBack: SendBuffer is reused
				// by the next receive.
				Array.Copy(connectionDetails.SendBuffer, data, bytesRead);

				OnConnectionStatusChanged(new SentDataEventArgs(connectionDetails.ConnectionSendAddress.ToString(), connectionDetails.SessionID, connectionDetails.BytesReceived, connectionDetails.BytesSent, data));

				try
				{

					connectionDetails.ReceptionSocket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(HandleSendCallback), connectionDetails.ReceptionSocket);
				}
				catch (Exception exc)
				{
					HandleConnectionError(exc, connectionDetails, ConnectionError.ReceptionSocketSendingError);
				}

				try
				{
					if (connectionDetails.SendSocket != null)
						connectionDetails.SendSocket.BeginReceive(connectionDetails.SendBuffer, 0, connectionDetails.SendBuffer.Length, SocketFlags.None, new AsyncCallback(HandleSendingCallBack), connectionDetails);
				}
				catch (Exception exc)
				{
					HandleConnectionError(exc, connectionDetails, ConnectionError.SendSocketReceivingError);
				}
			}
			catch (Exception exc)
			{
				HandleConnectionError(exc, connectionDetails, ConnectionError.Exception);
			}
			finally
			{
				VerifyConnection(connectionDetails);
			}
		}

		private static void HandleSendCallback(IAsyncResult ar)
		{
			// Errors from completing a send are swallowed here, and closing is left to the receive
			// loops.
			var socket = (Socket) ar.AsyncState;
			try
			{
				socket.EndSend(ar);
			}
			catch (Exception)
			{
			}
		}

		private static void Initialize()
		{
			// Stop runs first, so a restart releases the previous listener and its connections
			// before binding again.
			Stop();

			try
			{
				if (!fSilent) OnLogMessage("Starting server...");
				StaticSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				var endPoint = new IPEndPoint(IPAddress.Any, fSourcePort);
				StaticSocket.Bind(endPoint);
				// Up to 100 pending connections can queue before they are accepted.
				StaticSocket.Listen(100);
				if (!fSilent) OnLogMessage("Server started");
				fReady = true;
			}
			catch (SocketException exc)
			{
				// Codes 10053 and 10054 are ignored silently. The other listed codes get their own
				// message, and any remaining code goes to OnError.
				switch (exc.NativeErrorCode)
				{
					case 10053:
					case 10054:
						break;

					case 10061:
						OnLogMessage(String.Format("Unable to bound port {0} of IP Address", fSourcePort));
						break;

					case 10048:
						OnUnableToConnect(String.Format("Unable to start, an other program is using the port {0}", fSourcePort));
						break;

					default:
						OnError(exc);
						break;
				}

				// Whatever the failure, fReady stays false, so Start posts no accept.
				fReady = false;
			}
			catch (Exception exc)
			{
				OnError(exc);
				fReady = false;
			}
		}

		private static void VerifyConnection(ConnectionDetails aConnectionDetails)
		{
			if (aConnectionDetails.CanCloseConnection)
			{
				CloseConnection(aConnectionDetails);
			}
		}

		/// <summary>
		/// Marks the connection closed, which closes both sockets, drops it from the list, stamps
		/// the end time and raises ConnectionClosed. Both receive loops end here, so only the first
		/// call for a connection does it. Disposed-object and invalid-operation exceptions raised
		/// meanwhile are ignored.
		/// </summary>
		public static void CloseConnection(ConnectionDetails aConnectionDetails)
		{
			if (aConnectionDetails == null)
				return;

			try
			{
				// Locking the details makes the check and the set of Closed one atomic step, so
				// only one of the two loops, or VerifyConnection, goes past it.
				lock (aConnectionDetails)
				{
					if (aConnectionDetails.Closed)
						return;
					aConnectionDetails.Closed = true;
				}
				lock (fConnectionDetailList)
				{
					fConnectionDetailList.Remove(aConnectionDetails);
				}
				aConnectionDetails.EndTime = DateTime.Now;

				OnConnectionClosed(new ConnectionStatusEventArgs(aConnectionDetails.ToString(), aConnectionDetails.SessionID, aConnectionDetails.BytesReceived, aConnectionDetails.BytesSent, aConnectionDetails.StartTime, aConnectionDetails.EndTime));
			}
			catch (ObjectDisposedException)
			{
			}
			catch (InvalidOperationException)
			{
			}
			catch (Exception exc)
			{
				OnError(exc);
			}
		}

		public static event EventHandler<ConnectionStatusEventArgs> ConnectionClosed;

		public static void OnConnectionClosed(ConnectionStatusEventArgs e)
		{
			// Events are raised with a null sender because the class is static. They run on
			// whichever thread runs the socket callback, so UI subscribers have to marshal the
			// call themselves.
			if (ConnectionClosed != null)
				ConnectionClosed(null, e);
		}

		public static event EventHandler<ConnectionStatusEventArgs> ConnectionOpened;

		public static void OnConnectionOpened(ConnectionStatusEventArgs e)
		{
			if (ConnectionOpened != null)
				ConnectionOpened(null, e);
		}

		public static event EventHandler<ConnectionStatusEventArgs> ConnectionStatusChanged;

		public static void OnConnectionStatusChanged(ConnectionStatusEventArgs e)
		{
			if (ConnectionStatusChanged != null)
				ConnectionStatusChanged(null, e);
		}

		public static event EventHandler<WriteMessageEventArgs> LogMessage;

		/// <summary>
		/// Reported through LogMessage with an "Error: " prefix and the exception's full ToString
		/// text.
		/// </summary>
		public static void OnError(Exception aException)
		{
			if (LogMessage != null)
				LogMessage(null, new WriteMessageEventArgs("Error: " + aException));
		}

		public static void OnLogMessage(string aMessage)
		{
			if (LogMessage != null)
				LogMessage(null, new WriteMessageEventArgs(aMessage));
		}

		public static event EventHandler<WriteMessageEventArgs> UnableToConnect;

		public static void OnUnableToConnect(string aMessage)
		{
			if (UnableToConnect != null)
				UnableToConnect(null, new WriteMessageEventArgs(aMessage));
		}

		public static void Start()
		{
			// The settings are read again on every Start, so changed options take effect on a
			// restart.
			fSourcePort = Core.Options.SourcePort;
			fDestinationIP = Core.Options.DestinationIP;
			fDestinationPort = Core.Options.DestinationPort;
			fSilent = false;

			Initialize();

			// The first accept is posted only after a successful bind, and the listener goes in as
			// state for HandleOpenCallBack.
			if (fReady)
				StaticSocket.BeginAccept(new AsyncCallback(HandleOpenCallBack), StaticSocket);
		}

		public static void Stop()
		{
			try
			{
				if (StaticSocket != null)
				{
					if (!fSilent) OnLogMessage("Closing server...");

					if (StaticSocket.Connected)
						StaticSocket.Shutdown(SocketShutdown.Both);

					StaticSocket.Close();
					if (!fSilent) OnLogMessage("Server closed...");
					StaticSocket.Dispose();

					// Connections are disposed and cleared here directly, so no ConnectionClosed
					// event is raised for them.
					lock (fConnectionDetailList)
					{
						foreach (var details in fConnectionDetailList)
						{
							details.Dispose();
						}

						fConnectionDetailList.Clear();
					}
				}
			}
			catch (InvalidOperationException)
			{
			}
			catch (Exception exc)
			{
				OnError(exc);
			}

			// Set to null even after an error, so a pending accept callback posts no new accept.
			StaticSocket = null;
		}

		public static string DestinationIP
		{
			get { return fDestinationIP; }
		}

		public static int DestinationPort
		{
			get { return fDestinationPort; }
		}

		public static bool Ready
		{
			get { return fReady; }
		}

		public static Socket StaticSocket
		{
			get { return fStaticSocket; }
			set { fStaticSocket = value; }
		}
	}
}
