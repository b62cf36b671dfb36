/*
 * Runs an HTTP relay on background threads that handles one request per client connection: Start
 * opens a listener, AcceptClients starts a thread for each accepted client, and Relay reads the
 * request's header block and body. Relay then either answers by itself with 501 for CONNECT, a
 * relative target or a non-http scheme, or passes the request to RelayToServer, which forwards it
 * and copies the response back. Each request is recorded in an HttpSnifferSession whose add,
 * update and finish events bracket the exchange; finish is raised even when reading throws. The
 * listener field is the only shared state, and errors inside a client thread end up as log
 * messages.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Daldevel.TcpSpy.Manager.Web
{
    /// <summary>
    /// A plain HTTP/1.x proxy: each request that a client sends with an absolute URL becomes an
    /// HttpSnifferSession, is forwarded to the URL's host and its response relayed back, one
    /// request per client connection. Its messages go to ConnectionManager's log events.
    /// </summary>
    public static class HttpSnifferProxy
    {
        #region Private Members

        /// <summary>
        /// Latin-1 maps each byte to one char and back, so a header block becomes a string and
        /// returns to the same bytes.
        /// </summary>
        private static readonly Encoding fLatin1 = Encoding.GetEncoding("ISO-8859-1");
        /// <summary>
        /// The accept thread gets its own reference to the listener, so replacing this field does
        /// not redirect a loop that is already running.
        /// </summary>
        private static TcpListener fListener;

        #endregion

        #region Public Methods

        public static void Start(int aPort)
        {
            // Stopping first means a second Start closes the old listener, whose accept thread
            // then ends through its exception handlers.
            Stop();

            try
            {
                fListener = new TcpListener(IPAddress.Any, aPort);
                // Up to 100 pending connections wait in the queue until AcceptTcpClient takes
                // them.
                fListener.Start(100);
                ConnectionManager.OnLogMessage(string.Format("HTTP sniffer listening on port {0}", aPort));
                // The listener is passed as the thread argument rather than read from the field,
                // so the loop keeps the instance it started with.
                new Thread(AcceptClients) { IsBackground = true }.Start(fListener);
            }
            catch (SocketException exc)
            {
                // Either the constructor or Start(100) can throw here; clearing the field leaves
                // the proxy stopped, as Stop left it.
                fListener = null;
                // A port that is already taken is reported as a connection problem with a readable
                // message; any other socket error goes to the general error event.
                if (exc.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    ConnectionManager.OnUnableToConnect(string.Format("Unable to start the HTTP sniffer, an other program is using the port {0}", aPort));
                else
                    ConnectionManager.OnError(exc);
            }
        }

        public static void Stop()
        {
            if (fListener == null)
                return;

            // Stopping makes the blocked AcceptTcpClient throw, and that ends AcceptClients.
            fListener.Stop();
            fListener = null;
        }

        #endregion

        #region Private Methods

        private static void AcceptClients(object aListener)
        {
            TcpListener listener = (TcpListener)aListener;
            try
            {
                // Each client gets its own background thread, so a slow exchange does not hold up
                // later accepts, and these threads do not keep the process alive.
                while (true)
                    new Thread(HandleClient) { IsBackground = true }.Start(listener.AcceptTcpClient());
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
                // The listener was stopped before its first accept.
            }
        }

        /// <summary>
        /// Writes an answer of the proxy's own to the client, as the session's response.
        /// </summary>
        private static void Answer(HttpSnifferSession aSession, Stream aClient, int aStatusCode, string aStatusText, string aMessage)
        {
            // Example: the 501 message "Only plain HTTP requests with an absolute URL are
            // relayed." is 58 ASCII bytes, so the header says Content-Length: 58. The headers are
            // built as text and parsed back so that the session's byte counts treat them like a
            // relayed response.
            byte[] body = Encoding.UTF8.GetBytes(aMessage);
            aSession.Response.Headers = new HttpResponseHeaders(string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {2}\r\nConnection: close", aStatusCode, aStatusText, body.Length));
            aSession.ResponseBodyBytes = body;
            // The answer declares Connection: close, and Relay returns after it, so HandleClient
            // then closes the connection.
            Write(aClient, aSession.Response.Headers.ToByteArray(true, true), body);
        }

        /// <summary>
        /// Copies aCount bytes; a stream that ends before them throws.
        /// </summary>
        private static void Copy(Stream aInput, Stream aOutput, long aCount)
        {
            byte[] buffer = new byte[8192];
            while (aCount > 0)
            {
                // Math.Min keeps each read within aCount, so bytes after the body stay in the
                // stream; the int cast cannot overflow, because the minimum is at most 8192.
                int read = aInput.Read(buffer, 0, (int)Math.Min(buffer.Length, aCount));
                // A read of 0 means the peer closed, and throwing keeps a short body from passing
                // as complete.
                if (read <= 0)
                    throw new IOException("The connection closed before the end of the body.");
                aOutput.Write(buffer, 0, read);
                aCount -= read;
            }
        }

        private static void HandleClient(object aClient)
        {
            using (TcpClient client = (TcpClient)aClient)
            {
                try
                {
                    // The using disposes the TcpClient after Relay, and that closes the client's
                    // stream and connection.
                    Relay(client.GetStream());
                }
                catch (Exception exc)
                {
                    // Any failure in one exchange, parse errors included, is logged and ends only
                    // this client's thread.
                    ConnectionManager.OnLogMessage("HTTP sniffer: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Reads the body that follows a header block, as it was sent: by chunked encoding, by
        /// Content-Length, or until the connection closes when aToClose.
        /// </summary>
        private static byte[] ReadBody(Stream aInput, HttpHeaders aHeaders, bool aToClose)
        {
            // The body is kept as it appeared on the wire: for chunked bodies the size lines,
            // chunk CRLFs and trailers are copied too, so writing it after the unchanged headers
            // reproduces the message.
            MemoryStream body = new MemoryStream();
            long length;

            if (aHeaders.IsChunked)
            {
                int size;
                // Chunk extensions after ';' are dropped before the hex size is parsed. Example:
                // "1a;x=y" gives 26, and 28 bytes are copied, the chunk plus its CRLF. A size of 0
                // ends the loop, and a malformed size throws FormatException.
                while ((size = int.Parse(ReadLine(aInput, body).Split(';')[0].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture)) > 0)
                    Copy(aInput, body, size + 2);
                // After the last chunk, trailer lines are read and copied up to and including the
                // empty line.
                while (ReadLine(aInput, body).Length > 0)
                {
                    // Trailers, up to the empty line.
                }
            }
            else if (long.TryParse(aHeaders["Content-Length"], NumberStyles.None, CultureInfo.InvariantCulture, out length))
            {
                // This branch is reached only when Content-Length is plain digits, since
                // NumberStyles.None allows no sign or space; a missing field reads as "" and falls
                // through.
                Copy(aInput, body, length);
            }
            else if (aToClose)
            {
                // With neither kind of framing, the body runs to the end of the stream. Requests
                // pass false, so a request without framing gets an empty body.
                aInput.CopyTo(body);
            }

            // ToArray copies only the written length, not the whole internal buffer.
            return body.ToArray();
        }

        /// <summary>
        /// Reads the header block up to its empty line, which is left out; null when the stream
        /// ends first.
        /// </summary>
        private static string ReadHeaderBlock(Stream aInput)
        {
            MemoryStream block = new MemoryStream();
            int value;
            while ((value = aInput.ReadByte()) >= 0)
            {
                block.WriteByte((byte)value);
                // GetBuffer avoids a copy for every byte; its array can be longer than the data,
                // so only Length bytes count.
                byte[] bytes = block.GetBuffer();
                int length = (int)block.Length;
                // Example: "GET / HTTP/1.1\r\nHost: a\r\n\r\n" stops at its last byte and returns
                // the text without the four closing bytes.
                if (length >= 4 && bytes[length - 4] == '\r' && bytes[length - 3] == '\n' && bytes[length - 2] == '\r' && bytes[length - 1] == '\n')
                    return fLatin1.GetString(bytes, 0, length - 4);
            }
            return null;
        }

        /// <summary>
        /// Reads one line, copies it with its end to aCopy, and returns it without its end.
        /// </summary>
        private static string ReadLine(Stream aInput, Stream aCopy)
        {
            StringBuilder line = new StringBuilder();
            int value;
            // Bytes are read one at a time so that nothing past the line is consumed; each byte
            // becomes one char, as in Latin-1.
            while ((value = aInput.ReadByte()) != '\n')
            {
                if (value < 0)
                    throw new IOException("The connection closed in the middle of a line.");
                aCopy.WriteByte((byte)value);
                line.Append((char)value);
            }
            aCopy.WriteByte((byte)'\n');
            // Only a trailing CR is removed, so both CRLF and bare LF endings give the same line.
            return line.ToString().TrimEnd('\r');
        }

        private static void Relay(Stream aClient)
        {
            // All reads of the client's headers and body must go through this one buffer, because
            // it can already hold bytes past the header block; writes go straight to aClient.
            Stream clientInput = new BufferedStream(aClient);
            string requestBlock = ReadHeaderBlock(clientInput);
            // A client that closes before sending a full header block gets no session.
            if (requestBlock == null)
                return;

            HttpSnifferSession session = new HttpSnifferSession();
            session.Request.Headers = new HttpRequestHeaders(requestBlock);
            // RequestPath is the raw request target, so Url keeps an absolute URL exactly as the
            // client gave it.
            session.Url = session.Request.Headers.RequestPath;
            session.StartTime = DateTime.Now;
            // The add event is raised before any body is read, so handlers first see a session
            // with no bodies and no response.
            session.RaiseAddSession();

            // A relay that throws still finishes the session, with what was read so far.
            try
            {
                // The body is read before the target is checked, so even a refused request is
                // recorded with its body.
                session.RequestBodyBytes = ReadBody(clientInput, session.Request.Headers, false);

                Uri uri;
                // CONNECT, a relative target such as "/index.html", and https URLs all get the 501
                // answer; only the http scheme goes on to the server.
                if (session.Request.Headers.Method == "CONNECT" || !Uri.TryCreate(session.Url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttp)
                {
                    Answer(session, aClient, 501, "Not Implemented", "Only plain HTTP requests with an absolute URL are relayed.");
                }
                else
                {
                    RelayToServer(session, uri, requestBlock, aClient);
                }
            }
            finally
            {
                session.RaiseFinishSession();
            }
        }

        private static void RelayToServer(HttpSnifferSession aSession, Uri aUri, string aRequestBlock, Stream aClient)
        {
            TcpClient server;
            try
            {
                // Resolves the host and connects synchronously; an http URL without a port gives
                // 80 from Uri.Port.
                server = new TcpClient(aUri.Host, aUri.Port);
            }
            catch (SocketException exc)
            {
                // A failed connect becomes a 502 for the client rather than an exception, so the
                // session still ends with a response.
                Answer(aSession, aClient, 502, "Bad Gateway", string.Format("Unable to reach {0}: {1}", aUri.Authority, exc.Message));
                return;
            }

            using (server)
            {
                // The server gets the request in origin form, and closes once it has answered.
                HttpRequestHeaders forward = new HttpRequestHeaders(aRequestBlock);
                // The headers are parsed again from the raw block, so these edits leave the
                // session's recorded request as the client sent it.
                forward.Remove("Proxy-Connection");
                // The indexer removes any existing Connection field and appends this one; with
                // close, the server ends the stream, which a response read to close depends on.
                forward["Connection"] = "close";
                Stream serverStream = server.GetStream();
                Write(serverStream, forward.ToByteArray(true, true, false), aSession.RequestBodyBytes);

                // The server's header block and body are both read through this one buffer.
                Stream serverInput = new BufferedStream(serverStream);
                string responseBlock = ReadHeaderBlock(serverInput);
                if (responseBlock == null)
                {
                    Answer(aSession, aClient, 502, "Bad Gateway", string.Format("{0} closed without answering.", aUri.Authority));
                    return;
                }

                aSession.Response.Headers = new HttpResponseHeaders(responseBlock);
                aSession.RaiseUpdateSession();

                // A HEAD response, or a 1xx, 204 or 304 status, has no body even without framing,
                // so reading to close is allowed only in other cases; e.g. a 200 without
                // Content-Length or chunking is read until the server closes.
                bool toClose = aSession.Request.Headers.Method != "HEAD" && aSession.Response.Headers.CanHaveBody;
                aSession.ResponseBodyBytes = ReadBody(serverInput, aSession.Response.Headers, toClose);
                // The server's own header text is written back, not the parsed headers, so field
                // order and spelling reach the client unchanged; the empty line is added back. The
                // client receives nothing until the whole body has been read.
                Write(aClient, fLatin1.GetBytes(responseBlock + "\r\n\r\n"), aSession.ResponseBodyBytes);
            }
        }

        private static void Write(Stream aOutput, byte[] aHeaders, byte[] aBody)
        {
            aOutput.Write(aHeaders, 0, aHeaders.Length);
            aOutput.Write(aBody, 0, aBody.Length);
            // Flush sends out anything still buffered before the caller moves on or disposes the
            // connection.
            aOutput.Flush();
        }

        #endregion
    }
}
