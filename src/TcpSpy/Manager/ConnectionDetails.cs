using System;
using System.Net;
using System.Net.Sockets;

namespace Daldevel.TcpSpy.Manager
{
    /// <summary>
    /// One relayed connection: the accepted client socket (ReceptionSocket), the socket to the
    /// destination (SendSocket), a buffer for each, and what has passed so far.
    /// </summary>
    public class ConnectionDetails : IDisposable
    {
        #region Private Members

        private bool fClosed;
        private EndPoint fConnectionSendAddress;
        private Socket fReceptionSocket;
        private readonly Guid fSessionID = Guid.NewGuid();

        #endregion

        #region Public Methods

        public void Dispose()
        {
            if (fReceptionSocket != null)
                fReceptionSocket.Close();
            if (SendSocket != null)
                SendSocket.Close();
        }

        /// <summary>
        /// Connects SendSocket to the destination with the buffer sizes of the client's socket.
        /// On failure the reason is logged, the client is dropped and the connection is marked for
        /// closing.
        /// </summary>
        public bool OpenInternalConnection(string aIP, int aPort)
        {
            try
            {
                SendSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                SendSocket.ReceiveBufferSize = ConnectionManager.BUFFER_SIZE;
                SendSocket.SendBufferSize = ConnectionManager.BUFFER_SIZE;
                SendSocket.Connect(aIP, aPort);
                return true;
            }
            catch (Exception exc)
            {
                ConnectionManager.OnLogMessage(string.Format("Unable to connect to {0}:{1} for {2}: {3}", aIP, aPort, this, exc.Message));
                fReceptionSocket.Close();
                CanCloseConnection = true;
                return false;
            }
        }

        /// <summary>
        /// The client's address, as read when it was accepted.
        /// </summary>
        public override string ToString()
        {
            return fConnectionSendAddress == null ? string.Empty : fConnectionSendAddress.ToString();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// An empty send is queued behind the sends already posted, and the socket is closed when
        /// it completes. A socket that can't send any more is closed at once.
        /// </summary>
        private static void CloseAfterSends(Socket aSocket)
        {
            if (aSocket == null)
                return;

            try
            {
                aSocket.BeginSend(new byte[0], 0, 0, SocketFlags.None, aResult => aSocket.Close(), null);
            }
            catch (Exception)
            {
                aSocket.Close();
            }
        }

        #endregion

        #region Public Properties

        public long BytesReceived { get; set; }

        public long BytesSent { get; set; }

        public bool CanCloseConnection { get; set; }

        /// <summary>
        /// Setting it to true closes both sockets, each once the data already posted to it is sent,
        /// so each peer gets every byte and then the close.
        /// </summary>
        public bool Closed
        {
            get { return fClosed; }
            set
            {
                fClosed = value;
                if (value)
                {
                    CloseAfterSends(fReceptionSocket);
                    CloseAfterSends(SendSocket);
                }
            }
        }

        public EndPoint ConnectionSendAddress
        {
            get { return fConnectionSendAddress; }
        }

        public DateTime EndTime { get; set; }

        public byte[] ReceptionBuffer { get; set; }

        /// <summary>
        /// Setting the accepted socket reads the client's address once, while it is connected.
        /// </summary>
        public Socket ReceptionSocket
        {
            get { return fReceptionSocket; }
            set
            {
                fReceptionSocket = value;
                fConnectionSendAddress = value.RemoteEndPoint;
            }
        }

        public byte[] SendBuffer { get; set; }

        public Socket SendSocket { get; set; }

        public Guid SessionID
        {
            get { return fSessionID; }
        }

        public DateTime StartTime { get; set; }

        #endregion
    }
}
