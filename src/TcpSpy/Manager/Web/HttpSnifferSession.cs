using System;

namespace Daldevel.TcpSpy.Manager.Web
{
    /// <summary>
    /// One request that passed through the HTTP sniffer, with its response. The static events
    /// are raised with the session as sender, from the sniffer's threads.
    /// </summary>
    public class HttpSnifferSession
    {
        #region Events

        public static event EventHandler OnAddSession;

        public static event EventHandler OnFinishSession;

        public static event EventHandler OnUpdateSession;

        #endregion

        #region Public Methods

        /// <summary>
        /// The request's headers are read.
        /// </summary>
        public void RaiseAddSession()
        {
            if (OnAddSession != null)
                OnAddSession(this, EventArgs.Empty);
        }

        /// <summary>
        /// The response is over: stamps EndTime and the byte counts, as header and body bytes. A
        /// body that was not read counts as 0.
        /// </summary>
        public void RaiseFinishSession()
        {
            EndTime = DateTime.Now;
            BytesReceived = Request.Headers.ToByteArray(true, true, true).Length + (RequestBodyBytes == null ? 0 : RequestBodyBytes.Length);
            BytesSent = (Response.Headers == null ? 0 : Response.Headers.ToByteArray(true, true).Length) + (ResponseBodyBytes == null ? 0 : ResponseBodyBytes.Length);
            if (OnFinishSession != null)
                OnFinishSession(this, EventArgs.Empty);
        }

        /// <summary>
        /// The response's headers are read.
        /// </summary>
        public void RaiseUpdateSession()
        {
            if (OnUpdateSession != null)
                OnUpdateSession(this, EventArgs.Empty);
        }

        #endregion

        #region Private Members

        private readonly Guid fId = Guid.NewGuid();
        private readonly HttpSnifferPart<HttpRequestHeaders> fRequest = new HttpSnifferPart<HttpRequestHeaders>();
        private readonly HttpSnifferPart<HttpResponseHeaders> fResponse = new HttpSnifferPart<HttpResponseHeaders>();

        #endregion

        #region Public Properties

        public long BytesReceived { get; set; }

        public long BytesSent { get; set; }

        public DateTime EndTime { get; set; }

        public Guid Id
        {
            get { return fId; }
        }

        public HttpSnifferPart<HttpRequestHeaders> Request
        {
            get { return fRequest; }
        }

        public byte[] RequestBodyBytes { get; set; }

        public HttpSnifferPart<HttpResponseHeaders> Response
        {
            get { return fResponse; }
        }

        public byte[] ResponseBodyBytes { get; set; }

        public DateTime StartTime { get; set; }

        public string Url { get; set; }

        #endregion
    }

    /// <summary>
    /// The request or the response of a session.
    /// </summary>
    public class HttpSnifferPart<T> where T : HttpHeaders
    {
        public T Headers { get; set; }
    }
}
