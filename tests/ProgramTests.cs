/*
 * Exercises the TcpSpy application through xUnit facts: option persistence and option setter
 * rules, a relay that carries an HTTP request from a local client to a TestServer and shows it in
 * the main window's grid, inspector and log, port conflicts, connection close reporting, request
 * and response pairing in ConnectionView.Analyse, body decompression and the connection log
 * layout. The helpers View, ShowMainWindow and Find build connection views, open FrmMain through
 * Core.FrmMain and search control trees. The facts share static state in Core.Options,
 * ConnectionManager and ConnectionLogManager. Tests that change Core.Options call
 * TestServer.ResetOptions before or after doing so, and tests that enable logging or subscribe to
 * events undo that in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Daldevel.TcpSpy;
using Daldevel.TcpSpy.Business;
using Daldevel.TcpSpy.Forms;
using Daldevel.TcpSpy.Frames.Inspectors;
using Daldevel.TcpSpy.Helpers;
using Daldevel.TcpSpy.Manager;
using Structures;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Builds a one-client ConnectionView from ASCII text; as the tests use it, the received
        /// text plays the client's requests and the sent text plays the server's responses.
        /// </summary>
        static ConnectionView View(string received, string sent)
        {
            ConnectionView view = new ConnectionView("client", DateTime.Now);
            view.AddReceived(Encoding.ASCII.GetBytes(received), DateTime.Now);
            view.AddSent(Encoding.ASCII.GetBytes(sent), DateTime.Now);
            return view;
        }

        /// <summary>
        /// Stores the form in Core.FrmMain before showing it, and runs DoEvents so pending window
        /// messages are processed before the caller reads bounds or controls.
        /// </summary>
        static FrmMain ShowMainWindow()
        {
            Core.FrmMain = new FrmMain();
            Core.FrmMain.Show();
            Application.DoEvents();
            return Core.FrmMain;
        }

        /// <summary>
        /// Does a depth-first search that checks each child before descending into it, returns the
        /// first control of type T, and returns null when the subtree holds none.
        /// </summary>
        static T Find<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                T found = child as T ?? Find<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        [Fact]
        public void SettingsAreLoadedAndSavedWithTheWindowsLayout()
        {
            // GetTempFileName creates an empty file, and deleting it leaves a path with no file,
            // so LoadOptions starts from defaults, as the 9999 SourcePort check shows.
            string file = Path.GetTempFileName();
            try
            {
                File.Delete(file);
                Core.LoadOptions(file);
                Assert.Equal(9999, Core.Options.SourcePort);

                Core.Options.StartImmediatly = false;
                Core.Options.FrmMainInfo = new Daldevel.Private.Business.Options.FormInfo { LocationX = 10, LocationY = 20, Width = 500, Height = 400 };
                Core.Options.DurationTriggerColor = Color.FromArgb(1, 2, 3);
                // The form takes its bounds from FrmMainInfo when shown, and closing it writes the
                // six grid column layouts back into Core.Options, which the assertion after the
                // using block relies on.
                using (FrmMain form = ShowMainWindow())
                {
                    Assert.Equal(new Rectangle(10, 20, 500, 400), form.Bounds);
                    Assert.Equal(6, Find<DataGridView>(form).Columns.Count);
                    form.Close();
                }
                Assert.Equal(6, Core.Options.ConnectionViewDataGridInfos.Infos.Length);
                Core.SaveOptions(file);

                // Reloading the saved file must give back the width, the first column name, the
                // trigger colour and the StartImmediatly flag; colours are compared by ToArgb
                // because Color equality also compares naming state.
                Core.LoadOptions(file);
                Assert.Equal(500, Core.Options.FrmMainInfo.Width);
                Assert.Equal("colSource", Core.Options.ConnectionViewDataGridInfos.Infos[0].Name);
                Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), Core.Options.DurationTriggerColor.ToArgb());
                Assert.False(Core.Options.StartImmediatly);
            }
            finally
            {
                File.Delete(file);
                TestServer.ResetOptions();
            }
        }

        [Fact]
        public void OptionRules()
        {
            Option option = new Option();
            // A colour name is kept as given, a numeric string is read as a signed ARGB integer,
            // and setting a Color yields its ToArgb value in decimal.
            option.SentDataTriggerColorString = "Blue";
            Assert.Equal("Blue", option.SentDataTriggerColorString);
            option.ReceivedDataTriggerColorString = "-16777088";
            Assert.Equal(Color.FromArgb(unchecked((int)0xFF000080)).ToArgb(), option.ReceivedDataTriggerColor.ToArgb());
            Assert.Equal("-16777088", option.ReceivedDataTriggerColorString);
            option.ImageBackColor = Color.FromArgb(10, 20, 30);
            Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb().ToString(), option.ImageBackColorColorString);

            // A new Option starts with UTF8; "ASCII" selects ASCII, and the test expects the
            // string "utf8" to give Encoding.Default rather than UTF8.
            Assert.Equal(Encoding.UTF8, option.CurrentEncoding);
            option.CurrentEncodingString = "ASCII";
            Assert.Equal(Encoding.ASCII, option.CurrentEncoding);
            option.CurrentEncodingString = "utf8";
            Assert.Equal(Encoding.Default, option.CurrentEncoding);

            // The test expects a port of 0 to read back as 9999 and a nonzero port to be kept.
            option.WebListenPort = 0;
            Assert.Equal(9999, option.WebListenPort);
            option.WebListenPort = 81;
            Assert.Equal(81, option.WebListenPort);

            // The test expects DetailledRequest to be stored as AllConnection.
            option.InspectorConnectionView = InspectorConnection.DetailledRequest;
            Assert.Equal(InspectorConnection.AllConnection, option.InspectorConnectionView);
        }

        [Fact]
        public void RelayedConnectionIsShownInspectedAndLogged()
        {
            string log = Path.GetTempFileName();
            // The body is "relayed text " repeated 50 times, 650 characters, and the server sends
            // it gzip-compressed.
            string text = string.Concat(Enumerable.Repeat("relayed text ", 50));
            using (TestServer server = new TestServer(0, TestServer.Response("Content-Type: text/plain\r\nContent-Encoding: gzip\r\n", TestServer.Gzip(text))))
            {
                TestServer.ResetOptions();
                // The relay listens on a free SourcePort and forwards to the test server;
                // WebListenPort also gets a free port so it does not collide with the 9999
                // default.
                Core.Options.SourcePort = TestServer.FreePort();
                Core.Options.DestinationPort = server.Port;
                Core.Options.OutputFileName = log;
                Core.Options.WebListenPort = TestServer.FreePort();
                ConnectionLogManager.Enabled = true;
                try
                {
                    using (FrmMain form = ShowMainWindow())
                    {
                        byte[] answer = null;
                        // The request runs on a task so the test thread can poll the grid while
                        // the relay works.
                        System.Threading.Tasks.Task<byte[]> client = System.Threading.Tasks.Task.Run(() => TestServer.Get("http://127.0.0.1:" + Core.Options.SourcePort + "/page?x=1"));
                        DataGridView grid = Find<DataGridView>(form);
                        // Waits until the grid holds exactly one row whose status cell reads
                        // "Closed".
                        Assert.True(TestServer.WaitFor(() => grid.Rows.Count == 1 && (string)grid.Rows[0].Cells["colStatus"].Value == "Closed"));
                        answer = client.Result;
                        // The client must receive the gzip bytes exactly as the server sent them.
                        Assert.Equal(TestServer.Gzip(text), answer);

                        DataGridViewRow row = grid.Rows[0];
                        Assert.StartsWith("127.0.0.1:", (string)row.Cells["colSource"].Value);
                        // colBytesOut must match the bytes kept as sent to the client, and
                        // colBytesIn only has to be positive.
                        Assert.Equal(form.SelectedConnectionView.Sent.Length, Convert.ToInt32(row.Cells["colBytesOut"].Value));
                        Assert.True(Convert.ToInt64(row.Cells["colBytesIn"].Value) > 0);

                        // The inspector shows the decompressed text, and the first status strip
                        // item reports a compression ratio.
                        Assert.Equal(text, Find<RichTextBox>(form).Text);
                        Assert.Contains("Ratio: ", Find<StatusStrip>(form).Items[0].Text);

                        string[] lines = File.ReadAllLines(log);
                        Assert.Single(lines);
                        // The single log line starts with the status code, padding and the URL,
                        // with the content type between pipes.
                        Assert.StartsWith("200  |/page?x=1 ", lines[0]);
                        Assert.Contains("|text/plain|", lines[0]);
                        form.Close();
                    }
                }
                finally
                {
                    ConnectionLogManager.Enabled = false;
                    File.Delete(log);
                    TestServer.ResetOptions();
                }
            }
        }

        [Fact]
        public void PortInUseGivesUnableToConnect()
        {
            List<string> messages = new List<string>();
            EventHandler<WriteMessageEventArgs> handler = (sender, e) => messages.Add(e.Message);
            using (TestServer busy = new TestServer(0, new byte[0]))
            {
                TestServer.ResetOptions();
                Core.Options.SourcePort = busy.Port;
                ConnectionManager.UnableToConnect += handler;
                try
                {
                    // The listener on busy.Port holds SourcePort, so Start must leave Ready false
                    // and report exactly one message.
                    ConnectionManager.Start();
                    Assert.False(ConnectionManager.Ready);
                    Assert.Equal(new[] { "Unable to start, an other program is using the port " + busy.Port }, messages);
                }
                finally
                {
                    ConnectionManager.UnableToConnect -= handler;
                    // Stop runs even when an assertion fails so later tests can bind the port.
                    ConnectionManager.Stop();
                }
            }
        }

        [Fact]
        public void EndedConnectionsAreClosedOnBothSidesOnce()
        {
            List<string> events = new List<string>();
            // Handlers fire on relay threads, so both append under a lock on the list the
            // assertions read.
            EventHandler<ConnectionStatusEventArgs> closed = (sender, e) => { lock (events) events.Add("closed " + e.BytesReceived + " " + e.BytesSent); };
            EventHandler<WriteMessageEventArgs> logged = (sender, e) => { lock (events) events.Add(e.Message); };
            TestServer.ResetOptions();
            Core.Options.SourcePort = TestServer.FreePort();
            Core.Options.DestinationPort = TestServer.FreePort();
            ConnectionManager.ConnectionClosed += closed;
            ConnectionManager.LogMessage += logged;
            try
            {
                ConnectionManager.Start();
                // An unreachable destination drops the client but not the relay.
                Assert.ThrowsAny<Exception>(() => TestServer.Get("http://127.0.0.1:" + Core.Options.SourcePort + "/"));
                // With nothing listening on the destination, the relay reports the connection
                // closed with zero bytes each way.
                Assert.True(TestServer.WaitFor(() => { lock (events) return events.Contains("closed 0 0"); }));
                Assert.Contains(events, m => m.StartsWith("Unable to connect to 127.0.0.1:" + Core.Options.DestinationPort));

                // A destination that answers and closes first: the client reads the answer, then 0.
                byte[] answer = TestServer.Response("", Encoding.ASCII.GetBytes("second"));
                // A server now listens on the destination port for the next exchange.
                using (new TestServer(Core.Options.DestinationPort, answer))
                using (TcpClient client = new TcpClient("127.0.0.1", Core.Options.SourcePort) { ReceiveTimeout = 5000 })
                using (MemoryStream received = new MemoryStream())
                {
                    // The request is exactly 18 ASCII bytes: "GET / HTTP/1.1" is 14 plus two CRLF
                    // pairs.
                    client.GetStream().Write(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n\r\n"), 0, 18);
                    // CopyTo returns only when the relay closes the client side; otherwise it
                    // fails once the 5 second ReceiveTimeout expires.
                    client.GetStream().CopyTo(received);
                    Assert.Equal(answer, received.ToArray());
                }

                // A client that closes first: the destination reads 0, and the close is reported once.
                TcpListener destination = new TcpListener(IPAddress.Loopback, Core.Options.DestinationPort);
                // A bare TcpListener on the destination port lets the test decide when each side
                // closes.
                destination.Start();
                try
                {
                    TcpClient client = new TcpClient("127.0.0.1", Core.Options.SourcePort);
                    // Five zero bytes must reach the destination before the client closes.
                    client.GetStream().Write(new byte[5], 0, 5);
                    using (TcpClient server = destination.AcceptTcpClient())
                    {
                        server.ReceiveTimeout = 5000;
                        Assert.Equal(5, server.GetStream().Read(new byte[10], 0, 10));
                        client.Close();
                        // A read of 0 shows the relay closed its destination side after the client
                        // closed.
                        Assert.Equal(0, server.GetStream().Read(new byte[10], 0, 10));
                        // The pause lets any second close event arrive, so Assert.Single would
                        // catch a duplicate.
                        Thread.Sleep(500);
                        lock (events)
                            Assert.Single(events, "closed 5 0");
                        // Closed connections leave the manager's list, buffers and all.
                        Assert.Empty((List<ConnectionDetails>)typeof(ConnectionManager).GetField("fConnectionDetailList", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
                    }
                }
                finally
                {
                    destination.Stop();
                }
            }
            finally
            {
                ConnectionManager.ConnectionClosed -= closed;
                ConnectionManager.LogMessage -= logged;
                ConnectionManager.Stop();
            }
        }

        [Fact]
        public void AnalysePairsRequestsWithResponses()
        {
            TestServer.ResetOptions();
            ConnectionView view = View(
                "POST /svc HTTP/1.1\r\nSOAPAction: \"urn:x/Service/GetItems\"\r\nContent-Length: 3\r\n\r\nabc" +
                "GET /second HTTP/1.1\r\nHost: h\r\n\r\n" +
                "GET /third HTTP/1.1\r\n\r\n",
                "HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Encoding: deflate\r\nContent-Length: 2\r\n\r\nok" +
                "HTTP/1.1 404 Not Found\r\nTransfer-Encoding: chunked\r\n\r\n3;x=y\r\nabc\r\n2\r\nde\r\n0\r\nTrailer: t\r\n\r\n");
            // Analyse splits the received stream into three requests and the sent stream into two
            // responses, pairing them in order.
            view.Analyse();

            Assert.Equal(3, view.Requests.Length);
            // The compression mode comes from the first response's Content-Encoding: deflate
            // header.
            Assert.Equal(HttpCompressionMode.Deflate, view.DataHttpCompression);
            RequestConnectionView first = view.Requests[0];
            Assert.Equal("/svc", first.WebUrl);
            Assert.Equal(200, first.HttpCode);
            Assert.Equal("text/xml", first.WebContentType);
            Assert.Equal("GetItems", first.WebMethodName);
            // First request bytes: 20 for the request line, 38 for the SOAPAction line, 19 for
            // Content-Length, 2 for the blank line and 3 for the body, 82 in all.
            Assert.Equal(82, first.BytesReceived);
            // First response bytes: 17 + 24 + 27 + 19 for the status and header lines, 2 for the
            // blank line and 2 for the body, 91 in all.
            Assert.Equal(91, first.BytesSent);

            RequestConnectionView second = view.Requests[1];
            Assert.Equal(404, second.HttpCode);
            // Without a SOAPAction header, the method name is empty.
            Assert.Equal("", second.WebMethodName);
            // The second request owns every sent byte after the first 91, i.e. the whole chunked
            // response including its trailer.
            Assert.Equal(view.Sent.Length - 91, second.BytesSent);

            // The third request has no response left, so it gets code 0 and an empty content type.
            Assert.Equal(0, view.Requests[2].HttpCode);
            Assert.Equal("", view.Requests[2].WebContentType);

            // With flattening off, the whole SOAPAction value is kept instead of its last segment,
            // "GetItems".
            Core.Options.FlattenWebMethodName = false;
            view.Analyse();
            Assert.Equal("urn:x/Service/GetItems", view.Requests[0].WebMethodName);
            TestServer.ResetOptions();
        }

        [Fact]
        public void TrafficThatIsNotHttpGivesNoRequests()
        {
            // Neither direction starts with an HTTP request line, so no requests or compression
            // are found.
            ConnectionView view = View("\u0016\u0003\u0001 binary hello\r\n\r\n", "SSH-2.0-server\r\n\r\n");
            view.Analyse();
            Assert.Empty(view.Requests);
            Assert.Equal(HttpCompressionMode.None, view.DataHttpCompression);
        }

        [Fact]
        public void InspectorDecodesGzipAndChunkedDeflateBodies()
        {
            TestServer.ResetOptions();
            // The deflate bytes are framed as one chunk, with its size in lowercase hex, followed
            // by the zero-length terminating chunk.
            byte[] deflate = ((MemoryStream)Daldevel.Utils.StreamUtils.GetCompressedDeflateGZipStream(new MemoryStream(Encoding.UTF8.GetBytes("déflaté")))).ToArray();
            byte[] chunked = TestServer.Concat(TestServer.Concat(
                Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Encoding: deflate\r\nTransfer-Encoding: chunked\r\n\r\n" + deflate.Length.ToString("x") + "\r\n"),
                deflate), Encoding.ASCII.GetBytes("\r\n0\r\n\r\n"));
            // The helpers must strip the headers and chunk framing, then decompress.
            Assert.Equal("déflaté", BusinessHelper.DeflateDecompressAsString(chunked));
            Assert.Equal("gzipped", BusinessHelper.GzipDecompressAsString(TestServer.Response("Content-Encoding: gzip\r\n", TestServer.Gzip("gzipped"))));

            FreDecompressedInspector inspector = new FreDecompressedInspector();
            RichTextBox text = Find<RichTextBox>(inspector);
            ConnectionView view = new ConnectionView("client", DateTime.Now);
            view.AddReceived(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n\r\n"), DateTime.Now);
            view.AddSent(chunked, DateTime.Now);
            // The inspector decodes the response held in the view's sent data.
            inspector.LoadConnectionView(view);
            Assert.Equal("déflaté", text.Text);

            inspector.LoadConnectionView(View("GET / HTTP/1.1\r\n\r\n", "HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok"));
            // A response without Content-Encoding gives the not-compressed message.
            Assert.Equal("Data is not compressed, or it's not compressed with GZip or Deflate", text.Text);

            // The gzip header is present, but "ok" is not gzip data, so decompression fails with
            // this message.
            inspector.LoadConnectionView(View("GET / HTTP/1.1\r\n\r\n", "HTTP/1.1 200 OK\r\nContent-Encoding: gzip\r\nContent-Length: 2\r\n\r\nok"));
            Assert.Equal("Unable to decompressed data", text.Text);

            // With KeepData.None, bytes are counted but not stored: 18 received bytes are counted,
            // while Sent stays empty.
            Core.Options.CurrentKeepData = KeepData.None;
            ConnectionView counted = View("GET / HTTP/1.1\r\n\r\n", "HTTP/1.1 200 OK\r\n\r\n");
            Assert.Equal(18, counted.BytesReceived);
            Assert.Empty(counted.Sent);
            inspector.LoadConnectionView(counted);
            // With no stored data, the inspector asks the user to check the options.
            Assert.Equal("Data not available, check your options", text.Text);
            TestServer.ResetOptions();
        }

        [Fact]
        public void InspectorWordWrapFollowsOptionsAndMenu()
        {
            TestServer.ResetOptions();
            FreDecompressedInspector inspector = new FreDecompressedInspector();
            RichTextBox text = Find<RichTextBox>(inspector);
            // A new inspector starts without word wrap; SetControlStates applies the option, which
            // is on after ResetOptions.
            Assert.False(text.WordWrap);
            inspector.SetControlStates();
            Assert.True(text.WordWrap);

            ContextMenuStrip menu = inspector.ContextMenuStrip;
            // Clicking the menu item toggles word wrap off again.
            menu.Items.Cast<ToolStripItem>().First(item => item.Text == "Word wrap").PerformClick();
            Assert.False(text.WordWrap);
            // The empty string is the entry between "Word wrap" and the save items.
            Assert.Equal(new[] { "Word wrap", "", "Save received data...", "Save sent data..." }, menu.Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray());
        }

        [Fact]
        public void LogWritesTheCustomLayoutAndReportsAMissingFolder()
        {
            string log = Path.GetTempFileName();
            TestServer.ResetOptions();
            Core.Options.StartImmediatly = false;
            // The Custom profile selects the padded, pipe-separated layout checked below.
            Core.Options.ProfileType = ProfileType.Custom;
            Core.Options.OutputFileName = log;
            ConnectionLogManager.Enabled = true;
            try
            {
                ConnectionView view = View("POST /a HTTP/1.1\r\nSOAPAction: \"urn:Do\"\r\n\r\n", "HTTP/1.1 500 Error\r\nContent-Length: 0\r\n\r\n");
                // The end time is 25 ms after the start, which the log shows as a right-aligned
                // "25ms".
                view.EndTime = view.StartTime.AddMilliseconds(25);
                view.Analyse();
                ConnectionLogManager.LogConnectionClosed(view);
                string[] lines = File.ReadAllLines(log);
                // One line describes the connection and one line follows for its only request.
                Assert.Equal(2, lines.Length);
                Assert.StartsWith(view.StartTime + "|client|", lines[0]);
                Assert.EndsWith("bytes out|        25ms|", lines[0]);
                Assert.StartsWith("       [Request #1]/a ", lines[1]);
                Assert.EndsWith("|urn:Do                        |", lines[1]);

                using (FrmMain form = ShowMainWindow())
                {
                    // The folder does not exist, so writing fails and the error is shown in the
                    // main form's text box instead.
                    Core.Options.OutputFileName = Path.Combine(log + ".missing", "data.log");
                    ConnectionLogManager.LogConnectionClosed(view);
                    Assert.Contains("Unable to log in file: [" + Core.Options.OutputFileName + "]", Find<TextBox>(form).Text);
                    form.Close();
                }
            }
            finally
            {
                ConnectionLogManager.Enabled = false;
                File.Delete(log);
                TestServer.ResetOptions();
            }
        }
    }
}
