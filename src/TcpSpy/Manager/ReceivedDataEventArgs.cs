using System;

namespace Daldevel.TcpSpy.Manager
{
    /// <summary>
    /// Bytes that the client sent, on their way to the destination.
    /// </summary>
    public class ReceivedDataEventArgs : ConnectionStatusEventArgs
    {
        public ReceivedDataEventArgs(string aSource, Guid aSessionID, long aBytesReceived, long aBytesSent, byte[] aData)
            : base(aSource, aSessionID, aBytesReceived, aBytesSent, DateTime.MinValue, DateTime.MinValue)
        {
            Data = aData;
        }

        public byte[] Data { get; private set; }
    }
}
