using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Daldevel.TcpSpy.Business
{
    /// <summary>
    /// One HTTP/1.x request or response read from recorded bytes: its first line, its headers and
    /// its body, which ends by Content-Length or chunked encoding (a response with neither runs to
    /// the end of the bytes).
    /// </summary>
    internal class HttpMessage
    {
        #region Private Members

        private readonly Dictionary<string, string> fHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Public Methods

        public string GetHeader(string aName)
        {
            string value;
            return fHeaders.TryGetValue(aName, out value) ? value : string.Empty;
        }

        /// <summary>
        /// Reads the message that starts at aOffset. Returns null when there is none: no bytes left,
        /// no complete header block, or a first line that is not HTTP.
        /// </summary>
        public static HttpMessage Parse(byte[] aData, int aOffset, bool aResponse)
        {
            int headerEnd = IndexOf(aData, aOffset, "\r\n\r\n");
            if (headerEnd < 0)
                return null;

            string[] lines = Encoding.GetEncoding("ISO-8859-1").GetString(aData, aOffset, headerEnd - aOffset).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] firstLine = lines[0].Split(new[] { ' ' }, 3);
            HttpMessage message = new HttpMessage();

            if (aResponse)
            {
                int statusCode;
                if (firstLine.Length < 2 || !firstLine[0].StartsWith("HTTP/") || !int.TryParse(firstLine[1], out statusCode))
                    return null;
                message.StatusCode = statusCode;
            }
            else
            {
                if (firstLine.Length != 3 || !firstLine[2].StartsWith("HTTP/") || firstLine[0].Length == 0)
                    return null;
                message.Target = firstLine[1];
            }

            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                    message.fHeaders[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }

            int bodyStart = headerEnd + 4;
            MemoryStream body = new MemoryStream();
            int end;
            int contentLength;

            if (message.GetHeader("Transfer-Encoding").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                end = ReadChunks(aData, bodyStart, body);
            }
            else
            {
                if (int.TryParse(message.GetHeader("Content-Length"), NumberStyles.None, CultureInfo.InvariantCulture, out contentLength))
                    end = (int)Math.Min(aData.Length, (long)bodyStart + contentLength);
                else if (aResponse && message.StatusCode >= 200 && message.StatusCode != 204 && message.StatusCode != 304)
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

        /// <summary>
        /// How many bytes the whole message takes, header block and body as they were sent.
        /// </summary>
        public int Length { get; private set; }

        public int StatusCode { get; private set; }

        public string Target { get; private set; }

        #endregion
    }
}
