using System;
using System.Collections.Generic;
using System.Text;

namespace Daldevel.TcpSpy.Manager.Web
{
    /// <summary>
    /// The header fields of an HTTP message, in the order they came.
    /// </summary>
    public abstract class HttpHeaders
    {
        #region Private Members

        private readonly List<KeyValuePair<string, string>> fFields = new List<KeyValuePair<string, string>>();

        #endregion

        #region Public Methods

        public void Remove(string aName)
        {
            fFields.RemoveAll(field => string.Equals(field.Key, aName, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Reads the fields that follow the first line of a header block, and returns that line.
        /// </summary>
        protected string ParseFields(string aHeaderBlock)
        {
            string[] lines = aHeaderBlock.Split(new[] { "\r\n" }, StringSplitOptions.None);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                    fFields.Add(new KeyValuePair<string, string>(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim()));
            }
            return lines[0];
        }

        protected byte[] ToByteArray(string aFirstLine, bool aAppendEmptyLine)
        {
            StringBuilder text = new StringBuilder();
            if (aFirstLine != null)
                text.Append(aFirstLine).Append("\r\n");
            foreach (KeyValuePair<string, string> field in fFields)
                text.Append(field.Key).Append(": ").Append(field.Value).Append("\r\n");
            if (aAppendEmptyLine)
                text.Append("\r\n");
            return Encoding.GetEncoding("ISO-8859-1").GetBytes(text.ToString());
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// True when the body is sent in chunks.
        /// </summary>
        public bool IsChunked
        {
            get { return this["Transfer-Encoding"].IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0; }
        }

        /// <summary>
        /// The first field of that name, or "" when there is none. Setting replaces every field of
        /// that name by one at the end.
        /// </summary>
        public string this[string aName]
        {
            get
            {
                KeyValuePair<string, string> found = fFields.Find(field => string.Equals(field.Key, aName, StringComparison.OrdinalIgnoreCase));
                return found.Value ?? string.Empty;
            }
            set
            {
                Remove(aName);
                fFields.Add(new KeyValuePair<string, string>(aName, value));
            }
        }

        #endregion
    }

    public class HttpRequestHeaders : HttpHeaders
    {
        #region Constructors

        /// <summary>
        /// Reads a request's header block (without its final empty line).
        /// </summary>
        public HttpRequestHeaders(string aHeaderBlock)
        {
            string[] requestLine = ParseFields(aHeaderBlock).Split(new[] { ' ' }, 3);
            Method = requestLine[0];
            RequestPath = requestLine.Length > 1 ? requestLine[1] : string.Empty;
            HttpVersion = requestLine.Length > 2 ? requestLine[2] : "HTTP/1.0";
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The header block as text bytes; without aAbsoluteUrl an absolute URL in the request
        /// line is cut to its path and query, as a server expects it.
        /// </summary>
        public byte[] ToByteArray(bool aPrependRequestLine, bool aAppendEmptyLine, bool aAbsoluteUrl)
        {
            Uri uri;
            string target = RequestPath;
            if (!aAbsoluteUrl && Uri.TryCreate(RequestPath, UriKind.Absolute, out uri))
                target = uri.PathAndQuery;
            return ToByteArray(aPrependRequestLine ? Method + " " + target + " " + HttpVersion : null, aAppendEmptyLine);
        }

        #endregion

        #region Public Properties

        public string HttpVersion { get; private set; }

        public string Method { get; private set; }

        public string RequestPath { get; private set; }

        #endregion
    }

    public class HttpResponseHeaders : HttpHeaders
    {
        #region Constructors

        /// <summary>
        /// Reads a response's header block (without its final empty line).
        /// </summary>
        public HttpResponseHeaders(string aHeaderBlock)
        {
            string[] statusLine = ParseFields(aHeaderBlock).Split(new[] { ' ' }, 3);
            int statusCode;
            HttpVersion = statusLine[0];
            StatusCode = statusLine.Length > 1 && int.TryParse(statusLine[1], out statusCode) ? statusCode : 0;
            StatusText = statusLine.Length > 2 ? statusLine[2] : string.Empty;
        }

        #endregion

        #region Public Methods

        public byte[] ToByteArray(bool aPrependStatusLine, bool aAppendEmptyLine)
        {
            return ToByteArray(aPrependStatusLine ? HttpVersion + " " + StatusCode + " " + StatusText : null, aAppendEmptyLine);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// False for the statuses that never have a body: 1xx, 204 and 304.
        /// </summary>
        public bool CanHaveBody
        {
            get { return StatusCode >= 200 && StatusCode != 204 && StatusCode != 304; }
        }

        public string HttpVersion { get; private set; }

        public int StatusCode { get; private set; }

        public string StatusText { get; private set; }

        #endregion
    }
}
