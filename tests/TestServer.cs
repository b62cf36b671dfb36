/*
 * Runs a canned loopback HTTP server for tests and gathers the client-side helpers those tests
 * share. The constructor binds the listener and starts a background thread that accepts one
 * connection at a time, reads until the request headers end, writes the same byte response and
 * closes. Static helpers build such responses (optionally gzip-compressed), fetch URLs directly or
 * through a proxy, reset the application's options and pump the WinForms message loop while
 * waiting. Dispose stops the listener, which makes the blocked accept throw and ends the serving
 * thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Daldevel.TcpSpy;
using Daldevel.Utils;

namespace Tests
{
    /// <summary>
    /// A loopback HTTP server that answers every request with the same response, then closes.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Bound to loopback only; port 0 lets the system choose, and Port reports the real one.
        /// </summary>
        readonly TcpListener listener;
        /// <summary>
        /// Sent whole to each connection, so every request gets an identical answer.
        /// </summary>
        readonly byte[] response;

        public TestServer(int port, byte[] response)
        {
            this.response = response;
            // Starting the listener before the thread means Port is valid on return and early
            // connections queue until the first accept.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // A background thread does not keep the test process alive if Dispose is never called.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public static byte[] Gzip(string text)
        {
            // The cast requires the compression helper to hand back a MemoryStream.
            return ((MemoryStream)StreamUtils.GetCompressedGZipStream(new MemoryStream(Encoding.UTF8.GetBytes(text)))).ToArray();
        }

        public static byte[] Response(string headers, byte[] body)
        {
            // Each header in headers must end with CRLF; Content-Length comes from the body, so a
            // 5-byte body gives "Content-Length: 5", and Connection: close tells the client the
            // server closes after this answer.
            return Concat(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n" + headers + "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"), body);
        }

        public static byte[] Concat(byte[] first, byte[] second)
        {
            return ArrayUtils.AddRangeToArray(first, second);
        }

        public static int FreePort()
        {
            // Port 0 asks the system for any free port, read back before the probe is released.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// A GET that closes its connection after the response; gives the body, or the status of
        /// an error.
        /// </summary>
        public static byte[] Get(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Without keep-alive each call opens its own connection, matching the server's
            // one-answer-per-connection pattern.
            request.KeepAlive = false;
            try
            {
                using (WebResponse webResponse = request.GetResponse())
                using (MemoryStream body = new MemoryStream())
                {
                    webResponse.GetResponseStream().CopyTo(body);
                    return body.ToArray();
                }
            }
            catch (WebException exc)
            {
                // Only errors that carry a response are turned into a result; connection failures
                // rethrow.
                if (exc.Response == null)
                    throw;
                // The status enum's name becomes the body, e.g. a 404 yields the bytes of
                // "NotFound".
                return Encoding.UTF8.GetBytes(((HttpWebResponse)exc.Response).StatusCode.ToString());
            }
        }

        /// <summary>
        /// A GET sent to a proxy, as curl -x sends it; gives the whole answer, up to the close.
        /// </summary>
        public static byte[] GetThroughProxy(string url, int proxyPort)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", proxyPort))
            using (MemoryStream answer = new MemoryStream())
            {
                // The absolute URL in the request line is what marks it as a proxy request;
                // Authority adds ":port" when the port is not the scheme default.
                byte[] request = Encoding.ASCII.GetBytes("GET " + url + " HTTP/1.1\r\nHost: " + new Uri(url).Authority + "\r\nProxy-Connection: Keep-Alive\r\n\r\n");
                client.GetStream().Write(request, 0, request.Length);
                // CopyTo blocks until the proxy closes the connection, so the result holds
                // everything it sent.
                client.GetStream().CopyTo(answer);
                return answer.ToArray();
            }
        }

        /// <summary>
        /// Settings back to their defaults, as a first start without a settings file.
        /// </summary>
        public static void ResetOptions()
        {
            // A new GUID names a temp path that no settings file occupies.
            Core.LoadOptions(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"));
        }

        /// <summary>
        /// Runs the UI's message loop until the condition holds, for ten seconds at most.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked before the timeout, so one already true returns at once.
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(10))
                    return false;
                // DoEvents lets UI-thread callbacks run so the condition can become true; the 10
                // ms sleep keeps the loop from spinning.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public void Dispose()
        {
            // Stopping makes a pending AcceptTcpClient throw, which the catch in Serve absorbs.
            listener.Stop();
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        string received = "";
                        byte[] buffer = new byte[4096];
                        // Bytes are gathered until the blank line that ends HTTP headers; any
                        // request body is not read.
                        while (!received.Contains("\r\n\r\n"))
                        {
                            int read = stream.Read(buffer, 0, buffer.Length);
                            // A closed client ends the read loop early.
                            if (read <= 0)
                                break;
                            received += Encoding.ASCII.GetString(buffer, 0, read);
                        }
                        // The response is written even if the headers never completed, then
                        // disposing the client closes the connection.
                        stream.Write(response, 0, response.Length);
                    }
                }
            }
            catch (Exception)
            {
                // Stopped, even before its first accept.
            }
        }
    }
}
