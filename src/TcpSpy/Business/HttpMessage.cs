using System;
using System.Globalization;
using System.IO;
using System.Text;
using Daldevel.TcpSpy.Manager.Web;

namespace Daldevel.TcpSpy.Business
{
    /// <summary>
    /// One HTTP/1.x request or response read from recorded bytes: its first line, its headers and
    /// its body, which ends by Content-Length or chunked encoding (a response with neither runs to
    /// the end of the bytes).
    /// </summary>
    internal class HttpMessage
    {
        #region Public Methods

        /// <summary>
        /// Reads the message that starts at aOffset. Returns null when there is none: no bytes left,
        /// no complete header block, or a first line that is not HTTP.
        /// </summary>
        public static HttpMessage Parse(byte[] aData, int aOffset, bool aResponse)
        {
            int headerEnd = IndexOf(aData, aOffset, "\r\n\r\n");
            if (headerEnd < 0)
                return null;

            string block = Encoding.GetEncoding("ISO-8859-1").GetString(aData, aOffset, headerEnd - aOffset);
            string[] firstLine = block.Split(new[] { "\r\n" }, 2, StringSplitOptions.None)[0].Split(new[] { ' ' }, 3);
            HttpMessage message = new HttpMessage();
            bool bodyToEnd = false;

            if (aResponse)
            {
                int statusCode;
                if (firstLine.Length < 2 || !firstLine[0].StartsWith("HTTP/") || !int.TryParse(firstLine[1], out statusCode))
                    return null;
                HttpResponseHeaders headers = new HttpResponseHeaders(block);
                message.Headers = headers;
                message.StatusCode = headers.StatusCode;
                bodyToEnd = headers.CanHaveBody;
            }
            else
            {
                if (firstLine.Length != 3 || !firstLine[2].StartsWith("HTTP/") || firstLine[0].Length == 0)
                    return null;
                HttpRequestHeaders headers = new HttpRequestHeaders(block);
                message.Headers = headers;
                message.Target = headers.RequestPath;
            }

            int bodyStart = headerEnd + 4;
            MemoryStream body = new MemoryStream();
            int end;
            int contentLength;

            if (message.Headers.IsChunked)
            {
                end = ReadChunks(aData, bodyStart, body);
            }
            else
            {
                if (int.TryParse(message.Headers["Content-Length"], NumberStyles.None, CultureInfo.InvariantCulture, out contentLength))
                    end = (int)Math.Min(aData.Length, (long)bodyStart + contentLength);
                else if (bodyToEnd)
                    end = aData.Length;
                else
                    end = bodyStart;
                body.Write(aData, bodyStart, end - bodyStart);
            }

            message.Body = body.ToArray();
            message.Length = end - aOffset;
            return message;
        }

        #endregion

        #region Private Methods

        private static int IndexOf(byte[] aData, int aStart, string aText)
        {
            for (int i = aStart; i <= aData.Length - aText.Length; i++)
            {
                int j = 0;
                while (j < aText.Length && aData[i + j] == aText[j])
                    j++;
                if (j == aText.Length)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Writes the chunks' data to aBody and returns where the chunked body ends (after the
        /// trailers), or the end of the bytes when they stop before it.
        /// </summary>
        private static int ReadChunks(byte[] aData, int aStart, Stream aBody)
        {
            int position = aStart;
            while (true)
            {
                int lineEnd = IndexOf(aData, position, "\r\n");
                if (lineEnd < 0)
                    return aData.Length;

                string sizeText = Encoding.ASCII.GetString(aData, position, lineEnd - position).Split(';')[0].Trim();
                int size;
                if (!int.TryParse(sizeText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out size))
                    return aData.Length;

                position = lineEnd + 2;
                if (size == 0)
                {
                    // Trailers, if any, end with an empty line.
                    int trailersEnd = position;
                    while ((lineEnd = IndexOf(aData, trailersEnd, "\r\n")) > trailersEnd)
                        trailersEnd = lineEnd + 2;
                    return lineEnd < 0 ? aData.Length : lineEnd + 2;
                }

                int count = Math.Min(size, aData.Length - position);
                aBody.Write(aData, position, count);
                position = Math.Min(aData.Length, position + size + 2);
            }
        }

        #endregion

        #region Public Properties

        public byte[] Body { get; private set; }

        public HttpHeaders Headers { get; private set; }

        /// <summary>
        /// How many bytes the whole message takes, header block and body as they were sent.
        /// </summary>
        public int Length { get; private set; }

        public int StatusCode { get; private set; }

        public string Target { get; private set; }

        #endregion
    }
}
