using System;

namespace Daldevel.TcpSpy.Manager
{
    /// <summary>
    /// Bytes that the destination answered, on their way to the client.
    /// </summary>
    public class SentDataEventArgs : ConnectionStatusEventArgs
    {
        public SentDataEventArgs(string aSource, Guid aSessionID, long aBytesReceived, long aBytesSent, byte[] aData)
            : base(aSource, aSessionID, aBytesReceived, aBytesSent, DateTime.MinValue, DateTime.MinValue)
        {
            Data = aData;
        }

        public byte[] Data { get; private set; }
    }
}
