using System;
using System.Collections.Generic;
using System.IO;
using Structures;

namespace Daldevel.TcpSpy.Business
{
    /// <summary>
    /// What the window shows of one connection: its counts and times, and, when the options keep
    /// all data, the bytes each way with the time each chunk arrived.
    /// </summary>
    public class ConnectionView
    {
        #region Constructors

        public ConnectionView(string aSource, DateTime aStartTime)
        {
            fSource = aSource;
            fStartTime = aStartTime;
            fKeepData = Core.Options.CurrentKeepData;
        }

        #endregion

        #region Public Methods

        public void AddReceived(byte[] aData, DateTime aTime)
        {
            fBytesReceived += aData.Length;
            Keep(fReceived, fReceivedTimes, aData, aTime);
        }

        public void AddSent(byte[] aData, DateTime aTime)
        {
            fBytesSent += aData.Length;
            Keep(fSent, fSentTimes, aData, aTime);
        }

        /// <summary>
        /// Reads the kept bytes as HTTP: each request received is paired, in order, with the next
        /// response sent. Bytes that are not HTTP give no requests.
        /// </summary>
        public void Analyse()
        {
            List<RequestConnectionView> requests = new List<RequestConnectionView>();
            byte[] received = Received;
            byte[] sent = Sent;
            int requestOffset = 0;
            int responseOffset = 0;
            HttpMessage request;

            fDataHttpCompression = HttpCompressionMode.None;

            while ((request = HttpMessage.Parse(received, requestOffset, false)) != null)
            {
                RequestConnectionView view = new RequestConnectionView();
                view.WebUrl = request.Target;
                view.StartTime = TimeAt(fReceivedTimes, requestOffset);
                view.BytesReceived = request.Length;
                view.WebContentType = string.Empty;
                view.WebMethodName = request.Headers["SOAPAction"].Trim('"');
                if (Core.Options.FlattenWebMethodName)
                    view.WebMethodName = view.WebMethodName.Substring(view.WebMethodName.LastIndexOf('/') + 1);

                HttpMessage response = HttpMessage.Parse(sent, responseOffset, true);
                if (response != null)
                {
                    if (requests.Count == 0)
                        fDataHttpCompression = GetCompression(response.Headers["Content-Encoding"]);

                    view.HttpCode = response.StatusCode;
                    view.WebContentType = response.Headers["Content-Type"];
                    view.BytesSent = response.Length;
                    responseOffset += response.Length;
                    view.Duration = (long)(TimeAt(fSentTimes, responseOffset - 1) - view.StartTime).TotalMilliseconds;
                }

                requests.Add(view);
                requestOffset += request.Length;
            }

            fRequests = requests.ToArray();
        }

        #endregion

        #region Private Methods

        private static HttpCompressionMode GetCompression(string aContentEncoding)
        {
            if (string.Equals(aContentEncoding, "gzip", StringComparison.OrdinalIgnoreCase))
                return HttpCompressionMode.GZip;
            if (string.Equals(aContentEncoding, "deflate", StringComparison.OrdinalIgnoreCase))
                return HttpCompressionMode.Deflate;
            return HttpCompressionMode.None;
        }

        private void Keep(MemoryStream aStream, List<KeyValuePair<long, DateTime>> aTimes, byte[] aData, DateTime aTime)
        {
            if (fKeepData != KeepData.All)
                return;

            aTimes.Add(new KeyValuePair<long, DateTime>(aStream.Length, aTime));
            aStream.Write(aData, 0, aData.Length);
        }

        /// <summary>
        /// When the byte at aOffset arrived: the time of the chunk that holds it.
        /// </summary>
        private static DateTime TimeAt(List<KeyValuePair<long, DateTime>> aTimes, long aOffset)
        {
            DateTime time = DateTime.MinValue;
            foreach (KeyValuePair<long, DateTime> chunk in aTimes)
            {
                if (chunk.Key > aOffset)
                    break;
                time = chunk.Value;
            }
            return time;
        }

        #endregion

        #region Private Members

        private long fBytesReceived;
        private long fBytesSent;
        private HttpCompressionMode fDataHttpCompression;
        private readonly KeepData fKeepData;
        private readonly MemoryStream fReceived = new MemoryStream();
        private readonly List<KeyValuePair<long, DateTime>> fReceivedTimes = new List<KeyValuePair<long, DateTime>>();
        private RequestConnectionView[] fRequests = new RequestConnectionView[0];
        private readonly MemoryStream fSent = new MemoryStream();
        private readonly List<KeyValuePair<long, DateTime>> fSentTimes = new List<KeyValuePair<long, DateTime>>();
        private readonly string fSource;
        private readonly DateTime fStartTime;

        #endregion

        #region Public Properties

        public long BytesReceived
        {
            get { return fBytesReceived; }
        }

        public long BytesSent
        {
            get { return fBytesSent; }
        }

        /// <summary>
        /// Milliseconds from the start to the end, or to now while the connection is open.
        /// </summary>
        public long ConnectionDuration
        {
            get { return (long)((EndTime == DateTime.MinValue ? DateTime.Now : EndTime) - fStartTime).TotalMilliseconds; }
        }

        /// <summary>
        /// How the first response's body is compressed, as found by Analyse.
        /// </summary>
        public HttpCompressionMode DataHttpCompression
        {
            get { return fDataHttpCompression; }
        }

        /// <summary>
        /// DateTime.MinValue while the connection is open.
        /// </summary>
        public DateTime EndTime { get; set; }

        public KeepData KeepData
        {
            get { return fKeepData; }
        }

        /// <summary>
        /// The bytes that the client sent.
        /// </summary>
        public byte[] Received
        {
            get { return fReceived.ToArray(); }
        }

        /// <summary>
        /// The requests found by the last Analyse.
        /// </summary>
        public RequestConnectionView[] Requests
        {
            get { return fRequests; }
        }

        /// <summary>
        /// The bytes that the destination answered.
        /// </summary>
        public byte[] Sent
        {
            get { return fSent.ToArray(); }
        }

        public string Source
        {
            get { return fSource; }
        }

        public DateTime StartTime
        {
            get { return fStartTime; }
        }

        #endregion
    }
}
