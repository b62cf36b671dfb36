/*
 * A small topmost dialog that shows download progress in kilobytes. Setting Length or Position
 * refreshes the label and the progress bar at once through SetControlStates. That method calls
 * Update, so the form repaints without waiting for the message loop. Length should be set before
 * Position, because Position is capped at the current Length.
 */
using System;		
using System.Windows.Forms;
using Daldevel.Utils;

namespace Daldevel.Private.Forms
{
	public class FrmDownloadUpgrade : FrmBase
	{
        private System.ComponentModel.IContainer components;
        #region Form Designer stuff       
        private ProgressBar progressBar1;
        private Label lblText;
        private long fLength;
        private long fPosition;

        #region Constructors

        public FrmDownloadUpgrade()
        {
        }

        #endregion

        #region IDisposable

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            
            base.Dispose(disposing);			
        }

        #endregion

        #region Private Methods

        private void InitializeComponent()
        {
            this.progressBar1 = new ProgressBar();
            this.lblText = new Label();
            this.SuspendLayout();

            this.progressBar1.Location = new System.Drawing.Point(12, 30);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(347, 26);
            this.progressBar1.TabIndex = 0;

            this.lblText.AutoSize = true;
            this.lblText.Location = new System.Drawing.Point(13, 11);
            this.lblText.Name = "lblText";
            this.lblText.Size = new System.Drawing.Size(35, 13);
            this.lblText.TabIndex = 1;
            this.lblText.Text = "label1";

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(371, 78);
            this.Controls.Add(this.lblText);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FrmDownloadUpgrade";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "FrmDownloadUpgrade";
            this.TopMost = true;

            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private void SetControlStates()
        {
            // Integer division truncates to whole kilobytes. Example: 1536000 bytes shows as 1500
            // kb, and 1000 bytes as 0 kb.
            lblText.Text = String.Format("Downloading {0} kb of {1} kb", fPosition / 1024, fLength / 1024);
            // Maximum is set before Value because ProgressBar rejects a Value above Maximum.
            // Capping Position at Length keeps Value in range.
            progressBar1.Maximum = (int)(Length / 1024);
            progressBar1.Value = (int)(Position / 1024);
            Update();
        }       

        #endregion
        #endregion

        #region Protected Methods

        /// <summary>
        /// Builds the controls after the base form's own setup, then applies the shared application
        /// icon.
        /// </summary>
        protected override void DoInitializeComponent()
        {
            base.DoInitializeComponent();

            InitializeComponent();
            this.Icon = WinFormsUtils.ApplicationIcon;            
        }

        #endregion

        #region Public Properties

        public long Position
        {
            get { return fPosition; }
            set
            {
                // Example: with Length 2048, setting Position to 5000 stores 2048.
                if (value > fLength)
                {
                    fPosition = fLength;
                }
                else
                {
                    fPosition = value;
                }
                SetControlStates();
            }
        }

        public long Length
        {
            get { return fLength; }
            set
            {
                fLength = value;
                SetControlStates();
            }
        }

        #endregion

    }
}
