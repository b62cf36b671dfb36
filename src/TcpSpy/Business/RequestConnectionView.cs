using System;

namespace Daldevel.TcpSpy.Business
{
    /// <summary>
    /// One HTTP request of a connection, with what its response said.
    /// </summary>
    public class RequestConnectionView
    {
        #region Public Properties

        public long BytesReceived { get; set; }

        public long BytesSent { get; set; }

        /// <summary>
        /// Milliseconds from the request's arrival to the end of its response.
        /// </summary>
        public long Duration { get; set; }

        /// <summary>
        /// The response's status, or 0 without a response.
        /// </summary>
        public int HttpCode { get; set; }

        public DateTime StartTime { get; set; }

        public string WebContentType { get; set; }

        public string WebMethodName { get; set; }

        public string WebUrl { get; set; }

        #endregion
    }
}
