/*
 * DoInitializeComponent builds the toolbar, grid, inspector and log. OnLoad restores the saved
 * layout and subscribes to ConnectionManager; OnFormClosed unsubscribes, stops both servers and
 * saves the layout. Each session's grid row is found in fRows by SessionID and carries a
 * ConnectionView in its Tag. The open event creates the view, data events add bytes to it, and the
 * close event sets its end time and analyses it. RefreshRow then copies its values to the cells.
 * Start and Stop always run ConnectionManager and HttpSnifferProxy together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Daldevel.Private.Controls;
using Daldevel.Private.Forms;
using Daldevel.Private.Helpers;
using Daldevel.TcpSpy.Business;
using Daldevel.TcpSpy.Frames.Inspectors;
using Daldevel.TcpSpy.Manager;
using Daldevel.TcpSpy.Manager.Web;

namespace Daldevel.TcpSpy.Forms
{
    /// <summary>
    /// The main window: a row per connection, relayed or sniffed, the inspector of the selected
    /// one, and the log. ConnectionManager raises its events on socket threads; each is handed to
    /// the UI thread.
    /// </summary>
    public class FrmMain : FrmBase
    {
        #region Private Members

        private ToolStripButton btnClear;
        private ToolStripButton btnLogToFile;
        private ToolStripButton btnStart;
        private ToolStripButton btnStop;
        /// <summary>
        /// Built in DoInitializeComponent and placed in the grid by LoadToGrid in OnLoad.
        /// RefreshRow addresses cells by these names.
        /// </summary>
        private DataGridViewColumn[] fColumns;
        private DataGridView dgvConnections;
        /// <summary>
        /// Events whose session has no entry here, as after Clear, are ignored.
        /// </summary>
        private readonly Dictionary<Guid, DataGridViewRow> fRows = new Dictionary<Guid, DataGridViewRow>();
        private FreDecompressedInspector freInspector;
        private SplitContainer scMain;
        private ToolStrip tsMain;
        private TextBox txtLog;

        #endregion

        #region Public Methods

        /// <summary>
        /// Callable from any thread. Off the UI thread it posts itself back with BeginInvoke and
        /// returns, so txtLog is only touched on the UI thread.
        /// </summary>
        public void LogMessage(string aMessage)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(LogMessage), aMessage);
                return;
            }

            txtLog.AppendText(DateTime.Now.ToLongTimeString() + " " + aMessage + Environment.NewLine);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Runs from the FrmBase constructor. The split container is added before the log and the
        /// toolbar because docking lays out the last added control first: the toolbar takes the
        /// top, the log the bottom, and the split container fills the rest.
        /// </summary>
        protected override void DoInitializeComponent()
        {
            base.DoInitializeComponent();

            btnStart = new ToolStripButton("Start", null, delegate { StartServer(); });
            btnStop = new ToolStripButton("Stop", null, delegate { StopServer(); });
            btnClear = new ToolStripButton("Clear", null, delegate { ClearConnections(); });
            btnLogToFile = new ToolStripButton("Log to file") { CheckOnClick = true };
            btnLogToFile.CheckedChanged += delegate { ConnectionLogManager.Enabled = btnLogToFile.Checked; };
            tsMain = new ToolStrip();
            tsMain.Items.AddRange(new ToolStripItem[] { btnStart, btnStop, btnClear, new ToolStripSeparator(), btnLogToFile });
            tsMain.Renderer = new LinedToolStripRenderer();

            fColumns = new DataGridViewColumn[]
            {
                new DataGridViewTextBoxColumn { Name = "colSource", HeaderText = "Source", Width = 200 },
                new DataGridViewTextBoxColumn { Name = "colStart", HeaderText = "Start", Width = 140 },
                new DataGridViewTextBoxColumn { Name = "colBytesIn", HeaderText = "Bytes in" },
                new DataGridViewTextBoxColumn { Name = "colBytesOut", HeaderText = "Bytes out" },
                new DataGridViewTextBoxColumn { Name = "colDuration", HeaderText = "Duration (ms)" },
                new DataGridViewTextBoxColumn { Name = "colStatus", HeaderText = "Status" }
            };
            dgvConnections = new DataGridView { Dock = DockStyle.Fill };
            GuiUtils.InitializeDataGridView(dgvConnections);
            dgvConnections.SelectionChanged += delegate { freInspector.LoadConnectionView(SelectedConnectionView); };

            freInspector = new FreDecompressedInspector { Dock = DockStyle.Fill };
            scMain = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            scMain.Panel1.Controls.Add(dgvConnections);
            scMain.Panel2.Controls.Add(freInspector);

            txtLog = new TextBox { Dock = DockStyle.Bottom, Height = 90, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

            Controls.Add(scMain);
            Controls.Add(txtLog);
            Controls.Add(tsMain);
            ClientSize = new Size(760, 520);
            Text = "TcpSpy";
        }

        /// <summary>
        /// Layout and columns are restored before anything fills the grid. The handlers are
        /// attached before StartServer so no event of an early connection is missed.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            Core.Options.FrmMainInfo.LoadToForm(this);
            Core.Options.ConnectionViewDataGridInfos.LoadToGrid(dgvConnections, fColumns);
            freInspector.SetControlStates();

            ConnectionManager.ConnectionOpened += ConnectionManager_ConnectionOpened;
            ConnectionManager.ConnectionStatusChanged += ConnectionManager_ConnectionStatusChanged;
            ConnectionManager.ConnectionClosed += ConnectionManager_ConnectionClosed;
            ConnectionManager.LogMessage += ConnectionManager_LogMessage;
            ConnectionManager.UnableToConnect += ConnectionManager_LogMessage;

            if (Core.Options.StartImmediatly)
                StartServer();
            SetControlStates();
        }

        /// <summary>
        /// Stops the relay and stores the window's bounds and columns in the options.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            ConnectionManager.ConnectionOpened -= ConnectionManager_ConnectionOpened;
            ConnectionManager.ConnectionStatusChanged -= ConnectionManager_ConnectionStatusChanged;
            ConnectionManager.ConnectionClosed -= ConnectionManager_ConnectionClosed;
            ConnectionManager.LogMessage -= ConnectionManager_LogMessage;
            ConnectionManager.UnableToConnect -= ConnectionManager_LogMessage;
            // Handlers are removed first so events raised while stopping no longer reach this
            // form.
            ConnectionManager.Stop();
            HttpSnifferProxy.Stop();

            Core.Options.FrmMainInfo.SaveFromForm(this);
            Core.Options.ConnectionViewDataGridInfos.SaveFromGrid(dgvConnections);

            base.OnFormClosed(e);
        }

        #endregion

        #region Private Methods

        private void ClearConnections()
        {
            // Clearing fRows as well makes later events of the dropped sessions miss the lookup
            // and do nothing.
            dgvConnections.Rows.Clear();
            fRows.Clear();
        }

        private void ConnectionManager_ConnectionClosed(object sender, ConnectionStatusEventArgs e)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                DataGridViewRow row;
                if (!fRows.TryGetValue(e.SessionID, out row))
                    return;

                ConnectionView view = (ConnectionView)row.Tag;
                view.EndTime = e.EndTime;
                // EndTime is set first so the row shows Closed with a fixed duration. Analyse then
                // pairs the kept requests and responses before the log and the inspector read
                // them.
                view.Analyse();
                ConnectionLogManager.LogConnectionClosed(view);
                RefreshRow(row);
                // The inspector is reloaded only when this connection is selected, so it shows the
                // requests Analyse just found.
                if (SelectedConnectionView == view)
                    freInspector.LoadConnectionView(view);
            }));
        }

        private void ConnectionManager_ConnectionOpened(object sender, ConnectionStatusEventArgs e)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                DataGridViewRow row = dgvConnections.Rows[dgvConnections.Rows.Add()];
                row.Tag = new ConnectionView(e.Source, e.StartTime);
                fRows[e.SessionID] = row;
                RefreshRow(row);
            }));
        }

        /// <summary>
        /// The bytes' arrival is timed here, on the socket thread.
        /// </summary>
        private void ConnectionManager_ConnectionStatusChanged(object sender, ConnectionStatusEventArgs e)
        {
            // Read before BeginInvoke so queue delay does not shift the chunk times that Analyse
            // later uses for StartTime and Duration.
            DateTime time = DateTime.Now;
            BeginInvoke(new MethodInvoker(delegate
            {
                DataGridViewRow row;
                if (!fRows.TryGetValue(e.SessionID, out row))
                    return;

                ConnectionView view = (ConnectionView)row.Tag;
                // Other kinds of status event only refresh the row.
                if (e is ReceivedDataEventArgs)
                    view.AddReceived(((ReceivedDataEventArgs)e).Data, time);
                else if (e is SentDataEventArgs)
                    view.AddSent(((SentDataEventArgs)e).Data, time);
                RefreshRow(row);
            }));
        }

        private void ConnectionManager_LogMessage(object sender, WriteMessageEventArgs e)
        {
            LogMessage(e.Message);
        }

        private void RefreshRow(DataGridViewRow aRow)
        {
            ConnectionView view = (ConnectionView)aRow.Tag;
            aRow.Cells["colSource"].Value = view.Source;
            aRow.Cells["colStart"].Value = view.StartTime.ToString();
            aRow.Cells["colBytesIn"].Value = view.BytesReceived;
            aRow.Cells["colBytesOut"].Value = view.BytesSent;
            aRow.Cells["colDuration"].Value = view.ConnectionDuration;
            // EndTime stays DateTime.MinValue until the close event sets it.
            aRow.Cells["colStatus"].Value = view.EndTime == DateTime.MinValue ? "Open" : "Closed";
        }

        private void SetControlStates()
        {
            // Running requires both Ready and a StaticSocket; the two buttons then take opposite
            // states.
            bool running = ConnectionManager.Ready && ConnectionManager.StaticSocket != null;
            btnStart.Enabled = !running;
            btnStop.Enabled = running;
        }

        private void StartServer()
        {
            ConnectionManager.Start();
            HttpSnifferProxy.Start(Core.Options.WebListenPort);
            SetControlStates();
        }

        private void StopServer()
        {
            ConnectionManager.Stop();
            HttpSnifferProxy.Stop();
            SetControlStates();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The connection of the selected row, or null.
        /// </summary>
        public ConnectionView SelectedConnectionView
        {
            // CurrentRow is null when the grid has no rows.
            get { return dgvConnections.CurrentRow == null ? null : (ConnectionView)dgvConnections.CurrentRow.Tag; }
        }

        #endregion
    }
}
