using System.Windows.Forms;

namespace Daldevel.Private.Forms
{
    /// <summary>
    /// Base form whose constructor builds the controls through DoInitializeComponent, which
    /// derived forms override.
    /// </summary>
    public class FrmBase : Form
    {
        #region Constructors

        public FrmBase()
        {
            DoInitializeComponent();
        }

        #endregion

        #region Protected Methods

        protected virtual void DoInitializeComponent()
        {
        }

        #endregion
    }
}
