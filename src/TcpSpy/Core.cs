using System.IO;
using System.Windows.Forms;
using Daldevel.TcpSpy.Business;
using Daldevel.TcpSpy.Forms;
using Daldevel.Utils;

namespace Daldevel.TcpSpy
{
    /// <summary>
    /// What the whole program shares: its settings, its main window and its version.
    /// </summary>
    public static class Core
    {
        #region Private Members

        private static FrmMain fFrmMain;
        private static Option fOptions = new Option();

        #endregion

        #region Public Methods

        /// <summary>
        /// A missing file gives the default settings.
        /// </summary>
        public static void LoadOptions(string aFileName)
        {
            fOptions = SerializationUtils.LoadObjectFromFile<Option>(aFileName, true);
        }

        public static void SaveOptions(string aFileName)
        {
            SerializationUtils.SaveObjectToFile(aFileName, fOptions);
        }

        #endregion

        #region Public Properties

        public static FrmMain FrmMain
        {
            get { return fFrmMain; }
            set { fFrmMain = value; }
        }

        public static Option Options
        {
            get { return fOptions; }
        }

        /// <summary>
        /// The settings file, beside the executable.
        /// </summary>
        public static string OptionsFileName
        {
            get { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "TcpSpy.Options.xml"); }
        }

        public static Configurations.Version Version
        {
            get { return Configurations.Version.Evaluation; }
        }

        #endregion
    }
}
