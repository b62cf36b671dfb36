/*
 * Shows the decompressed form of a connection view's Sent bytes in a read-only text box. A status
 * label gives the compression ratio, and a context menu toggles word wrap. LoadConnectionView does
 * the decoding: it needs the view to keep all data, calls Analyse, then picks GZip or Deflate from
 * the view's DataHttpCompression and reports any failure as text in the box. The menu's check mark
 * is refreshed from the text box each time the menu opens, because SetControlStates may reset
 * wrapping from the options.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Daldevel.Private.Controls;
using Daldevel.TcpSpy.Business;
using Daldevel.TcpSpy.Helpers;
using Daldevel.TcpSpy.Manager;
using Structures;

namespace Daldevel.TcpSpy.Frames.Inspectors
{
	public class FreDecompressedInspector : FreBaseInspector
	{
		private IContainer components;
		private CustomRichTextBox txtSent;
		private StatusStrip statusStrip1;
		private ToolStripStatusLabel lblRatio;
		private ContextMenuStrip cmInspector;
		private ToolStripMenuItem mnuWordWrap;
		private ToolStripSeparator toolStripSeparator1;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.txtSent = new Daldevel.Private.Controls.CustomRichTextBox();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.lblRatio = new System.Windows.Forms.ToolStripStatusLabel();
			this.cmInspector = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.mnuWordWrap = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.statusStrip1.SuspendLayout();
			this.cmInspector.SuspendLayout();
			this.SuspendLayout();
			//
			// txtSent
			//
			this.txtSent.ContextMenuStrip = this.cmInspector;
			this.txtSent.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtSent.Location = new System.Drawing.Point(0, 0);
			this.txtSent.Name = "txtSent";
			this.txtSent.ReadOnly = true;
			this.txtSent.Size = new System.Drawing.Size(423, 329);
			this.txtSent.TabIndex = 1;
			this.txtSent.Text = "";
			this.txtSent.WordWrap = false;
			//
			// statusStrip1
			//
			this.statusStrip1.ContextMenuStrip = this.cmInspector;
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {this.lblRatio});
			this.statusStrip1.Location = new System.Drawing.Point(0, 307);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size(423, 22);
			this.statusStrip1.TabIndex = 2;
			this.statusStrip1.Text = "statusStrip1";
			//
			// lblRatio
			//
			this.lblRatio.AutoSize = false;
			this.lblRatio.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
			this.lblRatio.Name = "lblRatio";
			this.lblRatio.Size = new System.Drawing.Size(408, 17);
			this.lblRatio.Spring = true;
			this.lblRatio.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			// cmInspector
			//
			this.cmInspector.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {this.mnuWordWrap, this.toolStripSeparator1});
			this.cmInspector.Name = "cmInspector";
			this.cmInspector.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this.cmInspector.Size = new System.Drawing.Size(139, 32);
			this.cmInspector.Opening += new System.ComponentModel.CancelEventHandler(this.cmInspector_Opening);
			//
			// mnuWordWrap
			//
			this.mnuWordWrap.Name = "mnuWordWrap";
			this.mnuWordWrap.Size = new System.Drawing.Size(138, 22);
			this.mnuWordWrap.Text = "Word wrap";
			this.mnuWordWrap.Click += new System.EventHandler(this.mnuWordWrap_Click);
			//
			// toolStripSeparator1
			//
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(135, 6);
			//
			// FreDecompressedInspector
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ContextMenuStrip = this.cmInspector;
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.txtSent);
			this.Name = "FreDecompressedInspector";
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.cmInspector.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		public FreDecompressedInspector()
		{
		}

		private void cmInspector_Opening(object sender, CancelEventArgs e)
		{
			mnuWordWrap.Checked = txtSent.WordWrap;
		}

		private void mnuWordWrap_Click(object sender, EventArgs e)
		{
			txtSent.WordWrap = !txtSent.WordWrap;
		}

		/// <summary>
		/// The save menus are added to cmInspector, so this step must come after
		/// InitializeComponent creates that menu.
		/// </summary>
		protected override void DoInitializeComponent()
		{
			base.DoInitializeComponent();
			InitializeComponent();

			txtSent.BackColor = Consts.DEFAULT_TEXT_BOX_BACKCOLOR;

			InitializeSaveMenus(cmInspector);
		}

		/// <summary>
		/// A null view clears both the text and the ratio. Data is decoded only when the view keeps
		/// all data, and the ratio shows only for a body that was decoded.
		/// </summary>
		public override void LoadConnectionView(ConnectionView aConnectionView)
		{
			base.LoadConnectionView(aConnectionView);
			// Cleared first so a view that isn't decoded never shows the ratio left over from the
			// previous view.
			lblRatio.Text = "";

			if (aConnectionView == null)
			{
				txtSent.Text = "";
				lblRatio.Text = "";
				return;
			}

			if (aConnectionView.KeepData != KeepData.All)
			{
				txtSent.Text = "Data not available, check your options";
				return;
			}

			aConnectionView.Analyse();

			try
			{
				if (aConnectionView.DataHttpCompression == HttpCompressionMode.GZip)
				{
					txtSent.Text = BusinessHelper.GzipDecompressAsString(aConnectionView.Sent);
					CalculateRatio(txtSent.Text.Length, aConnectionView.Sent.Length);
				}
				else if (aConnectionView.DataHttpCompression == HttpCompressionMode.Deflate)
				{
					txtSent.Text = BusinessHelper.DeflateDecompressAsString(aConnectionView.Sent);
					CalculateRatio(txtSent.Text.Length, aConnectionView.Sent.Length);
				}
				else
				{
					txtSent.Text = "Data is not compressed, or it's not compressed with GZip or Deflate";
				}
			}
			catch (Exception)
			{
				// Any exception thrown while decoding lands here, and the ratio stays empty
				// because CalculateRatio runs only after a successful decode.
				txtSent.Text = "Unable to decompressed data";
			}
		}

		private void CalculateRatio(double aDecompressedLength, double aCompressedLength)
		{
			// The ratio is the share saved, taken against the decoded length, which is counted in
			// characters: 1000 decoded characters from 250 sent bytes give (1000 - 250) / 1000 *
			// 100 = 75.00.
			lblRatio.Text = string.Format("Ratio: {0} % - {1} bytes - {2} bytes", ((aDecompressedLength - aCompressedLength)/aDecompressedLength*100).ToString("f2"), aCompressedLength, aDecompressedLength);
		}

		public override void SetControlStates()
		{
			txtSent.WordWrap = Core.Options.WordWrap;
		}
	}
}
