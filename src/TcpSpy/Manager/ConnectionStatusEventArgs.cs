/*
 * Carries one connection's snapshot to event handlers: the constructor sets every value once, and
 * the private setters keep them fixed afterwards.
 */
using System;

namespace Daldevel.TcpSpy.Manager
{
    /// <summary>
    /// The state of one connection: its source, its session and its byte counts so far.
    /// </summary>
    public class ConnectionStatusEventArgs : EventArgs
    {
        #region Constructors

        /// <summary>
        /// The two times are stored as given; the data event subclasses pass DateTime.MinValue for
        /// both, so those events carry no real time.
        /// </summary>
        public ConnectionStatusEventArgs(string aSource, Guid aSessionID, long aBytesReceived, long aBytesSent, DateTime aStartTime, DateTime aEndTime)
        {
            Source = aSource;
            SessionID = aSessionID;
            BytesReceived = aBytesReceived;
            BytesSent = aBytesSent;
            StartTime = aStartTime;
            EndTime = aEndTime;
        }

        #endregion

        #region Public Properties

        public long BytesReceived { get; private set; }

        public long BytesSent { get; private set; }

        public DateTime EndTime { get; private set; }

        public Guid SessionID { get; private set; }

        public string Source { get; private set; }

        public DateTime StartTime { get; private set; }

        #endregion
    }
}
