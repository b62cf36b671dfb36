using System.IO;
using System.Windows.Forms;
using Daldevel.TcpSpy.Business;

namespace Daldevel.TcpSpy.Frames.Inspectors
{
    /// <summary>
    /// Base of the inspectors: a control that shows one connection. Its constructor builds the
    /// controls through DoInitializeComponent, which derived inspectors override.
    /// </summary>
    public class FreBaseInspector : UserControl
    {
        #region Constructors

        public FreBaseInspector()
        {
            DoInitializeComponent();
        }

        #endregion

        #region Public Methods

        public virtual void LoadConnectionView(ConnectionView aConnectionView)
        {
            fConnectionView = aConnectionView;
        }

        public virtual void SetControlStates()
        {
        }

        #endregion

        #region Protected Methods

        protected virtual void DoInitializeComponent()
        {
        }

        /// <summary>
        /// Appends the menu items that write the shown connection's bytes to a chosen file.
        /// </summary>
        protected void InitializeSaveMenus(ContextMenuStrip aMenu)
        {
            aMenu.Items.Add("Save received data...", null, delegate { SaveData(true); });
            aMenu.Items.Add("Save sent data...", null, delegate { SaveData(false); });
        }

        #endregion

        #region Private Methods

        private void SaveData(bool aReceived)
        {
            if (fConnectionView == null)
                return;

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    File.WriteAllBytes(dialog.FileName, aReceived ? fConnectionView.Received : fConnectionView.Sent);
            }
        }

        #endregion

        #region Private Members

        private ConnectionView fConnectionView;

        #endregion

        #region Public Properties

        public ConnectionView ConnectionView
        {
            get { return fConnectionView; }
        }

        #endregion
    }
}
