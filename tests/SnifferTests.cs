/*
 * Sends HTTP requests through HttpSnifferProxy and checks both the session events from
 * HttpSnifferSession and the connection events that ConnectionManager raises for the proxy. The
 * constructor subscribes handlers to these static events and starts the proxy on a free port;
 * xUnit builds a new instance for each fact and calls Dispose afterwards, which stops the proxy
 * and removes every handler. Connection handlers append through Record under a lock on events.
 * Events waits until a session has finished and a close has been recorded before returning a
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Daldevel.TcpSpy.Manager;
using Daldevel.TcpSpy.Manager.Web;
using Xunit;

namespace Tests
{
    public class SnifferTests : IDisposable
    {
        readonly List<string> events = new List<string>();
        readonly List<string> sessionEvents = new List<string>();
        readonly List<HttpSnifferSession> finished = new List<HttpSnifferSession>();
        /// <summary>
        /// Each test instance takes its own free port for the proxy.
        /// </summary>
        readonly int proxyPort = TestServer.FreePort();

        public SnifferTests()
        {
            HttpSnifferSession.OnAddSession += Added;
            HttpSnifferSession.OnUpdateSession += Updated;
            HttpSnifferSession.OnFinishSession += Finished;
            ConnectionManager.ConnectionOpened += Opened;
            ConnectionManager.ConnectionStatusChanged += Changed;
            ConnectionManager.ConnectionClosed += Closed;
            ConnectionManager.UnableToConnect += Logged;
            HttpSnifferProxy.Start(proxyPort);
        }

        public void Dispose()
        {
            HttpSnifferProxy.Stop();
            HttpSnifferSession.OnAddSession -= Added;
            HttpSnifferSession.OnUpdateSession -= Updated;
            HttpSnifferSession.OnFinishSession -= Finished;
            ConnectionManager.ConnectionOpened -= Opened;
            ConnectionManager.ConnectionStatusChanged -= Changed;
            ConnectionManager.ConnectionClosed -= Closed;
            ConnectionManager.UnableToConnect -= Logged;
        }

        void Record(string text)
        {
            lock (events)
                events.Add(text);
        }

        /// <summary>
        /// Session handlers record the URL when a session is added and the response status code
        /// when it is updated; finished sessions are also kept for inspection.
        /// </summary>
        void Added(object sender, EventArgs e) { sessionEvents.Add("add " + ((HttpSnifferSession)sender).Url); }
        void Updated(object sender, EventArgs e) { sessionEvents.Add("update " + ((HttpSnifferSession)sender).Response.Headers.StatusCode); }
        void Finished(object sender, EventArgs e) { sessionEvents.Add("finish"); lock (events) finished.Add((HttpSnifferSession)sender); }
        void Opened(object sender, ConnectionStatusEventArgs e) { Record("opened " + e.Source); }
        void Closed(object sender, ConnectionStatusEventArgs e) { Record("closed " + e.BytesReceived + " " + e.BytesSent); }
        void Logged(object sender, WriteMessageEventArgs e) { Record(e.Message); }

        /// <summary>
        /// Status change arguments are either received or sent data, and the record keeps only the
        /// direction and byte count.
        /// </summary>
        void Changed(object sender, ConnectionStatusEventArgs e)
        {
            ReceivedDataEventArgs received = e as ReceivedDataEventArgs;
            Record(received != null ? "received " + received.Data.Length : "sent " + ((SentDataEventArgs)e).Data.Length);
        }

        string[] Events()
        {
            // Waits until a session has finished and a close has been recorded, then returns a
            // copy taken under the lock.
            Assert.True(TestServer.WaitFor(() => { lock (events) return finished.Count > 0 && events.Exists(x => x.StartsWith("closed")); }));
            lock (events)
                return events.ToArray();
        }

        [Fact]
        public void RequestThroughTheProxyIsAnsweredAndReported()
        {
            byte[] body = TestServer.Gzip("through the sniffer");
            byte[] response = TestServer.Response("Content-Encoding: gzip\r\n", body);
            using (TestServer server = new TestServer(0, response))
            {
                string url = "http://127.0.0.1:" + server.Port + "/file.txt";
                // The client must get the server's response bytes unchanged.
                Assert.Equal(response, TestServer.GetThroughProxy(url, proxyPort));
                string[] seen = Events();

                HttpSnifferSession session = finished[0];
                byte[] requestHeaders = session.Request.Headers.ToByteArray(true, true, true);
                // The rebuilt request line carries the absolute URL, as a request to a proxy does.
                Assert.StartsWith("GET " + url + " HTTP/1.1\r\n", Encoding.ASCII.GetString(requestHeaders));
                Assert.Equal(body, session.ResponseBodyBytes);
                Assert.Equal(response.Length, session.BytesSent);
                Assert.True(session.EndTime >= session.StartTime);

                Assert.Equal(new[] { "add " + url, "update 200", "finish" }, sessionEvents);
                // Expected order: open, request headers received, a zero-length receive, headers
                // sent, body sent, then a close whose totals are the request header and full
                // response sizes.
                Assert.Equal(new[]
                {
                    "opened " + url, "received " + requestHeaders.Length, "received 0",
                    "sent " + (response.Length - body.Length), "sent " + body.Length,
                    "closed " + requestHeaders.Length + " " + response.Length
                }, seen);
            }
        }

        [Fact]
        public void FailedRelaysStillFinishTheirSessions()
        {
            // Nothing listens on this port, so the relay fails.
            string url = "http://127.0.0.1:" + TestServer.FreePort() + "/";
            Assert.StartsWith("HTTP/1.1 502 Bad Gateway\r\n", Encoding.UTF8.GetString(TestServer.GetThroughProxy(url, proxyPort)));
            string[] seen = Events();
            // A failed relay raises no update event but still finishes its session, which holds a
            // 502 response.
            Assert.Equal(new[] { "add " + url, "finish" }, sessionEvents);
            Assert.Equal("opened " + url, seen[0]);
            Assert.Equal(502, finished[0].Response.Headers.StatusCode);

            // A server that closes before the end of its body.
            lock (events)
            {
                events.Clear();
                finished.Clear();
            }
            sessionEvents.Clear();
            // The server promises 10 body bytes but sends 5 before closing.
            using (TestServer server = new TestServer(0, Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 10\r\n\r\nshort")))
            {
                url = "http://127.0.0.1:" + server.Port + "/cut";
                // The client receives nothing for the cut response, yet the session is updated and
                // finished.
                Assert.Empty(TestServer.GetThroughProxy(url, proxyPort));
                seen = Events();
                Assert.Equal(new[] { "add " + url, "update 200", "finish" }, sessionEvents);
                // The last connection event's totals must match the finished session's counters.
                Assert.Equal("closed " + finished[0].BytesReceived + " " + finished[0].BytesSent, seen[seen.Length - 1]);
            }
        }

        [Fact]
        public void ConnectAndABusyPortAreRefused()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", proxyPort))
            {
                byte[] request = Encoding.ASCII.GetBytes("CONNECT example.test:443 HTTP/1.1\r\nHost: example.test:443\r\n\r\n");
                client.GetStream().Write(request, 0, request.Length);
                string answer = new StreamReader(client.GetStream()).ReadLine();
                // CONNECT tunnelling is answered with 501 Not Implemented.
                Assert.Equal("HTTP/1.1 501 Not Implemented", answer);
            }

            HttpSnifferProxy.Start(proxyPort);
            using (TestServer busy = new TestServer(0, new byte[0]))
            {
                HttpSnifferProxy.Start(busy.Port);
                // Starting the proxy on a port already held by the test server must log this
                // message.
                Assert.Contains("Unable to start the HTTP sniffer, an other program is using the port " + busy.Port, Events());
            }
        }
    }
}
