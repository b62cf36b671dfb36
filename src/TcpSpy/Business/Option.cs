/*
 * Holds the user's settings and their defaults as public read/write properties, so that an
 * XmlSerializer can save and reload them. The text encoding and the colors cannot be written
 * directly, so they are marked XmlIgnore and shadowed by string properties whose setters rebuild
 * the real value. That string form is what gets saved. A few getters do not hand back the stored
 * value unchanged: the connection view is forced while Core reports an evaluation version, the
 * listen port falls back when it is not positive, and the encoding falls back to UTF-8 until its
 * string is set.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Xml.Serialization;
using System.Resources;
using System.IO;
using Daldevel.Private.Business.Options;
using Daldevel.TcpSpy.Manager;

namespace Daldevel.TcpSpy.Business
{
    /// <summary>
    /// Properties of reference type, such as the grid column infos, the form, split container and
    /// list view infos, the MRU info and the site arrays, return the stored object itself. A caller
    /// that edits that object changes the settings without ever calling a setter.
    /// </summary>
    public class Option
    {
        /// <summary>
        /// Each grid view gets its own DataGridColumnInfos instance, so the column layout of one
        /// grid is stored apart from all the others.
        /// </summary>
        private DataGridColumnInfos fCompareCallsDataGridInfos = new DataGridColumnInfos();
        private DataGridColumnInfos fCompareDurationDataGridInfos = new DataGridColumnInfos();
        private DataGridColumnInfos fCompareBytesInDataGridInfos = new DataGridColumnInfos();
        private DataGridColumnInfos fCompareBytesOutDataGridInfos = new DataGridColumnInfos();
        private DataGridColumnInfos fCompareAllDataGridInfos = new DataGridColumnInfos();
        private DataGridColumnInfos fCompareSummaryDataGridInfos = new DataGridColumnInfos();
        private DataGridColumnInfos fConnectionViewDataGridInfos = new DataGridColumnInfos();
        /// <summary>
        /// Stored and saved as set, but InspectorConnectionView returns it only outside the
        /// evaluation version.
        /// </summary>
        private InspectorConnection fInspectorConnectionView = InspectorConnection.DetailledRequest;
        private bool fCheckForUpdateAtStartup = true;
        /// <summary>
        /// Stays null until CurrentEncodingString is assigned. The CurrentEncoding getter covers
        /// that gap by returning UTF-8, which matches the default string on the next line.
        /// </summary>
        private Encoding fCurrentEncoding;
        private string fCurrentEncodingString = "UTF8";
        private KeepData fCurrentKeepData = KeepData.All;
        private LogType fCurrentLogType;
        private string fDestinationIP = "127.0.0.1";
        private int fDestinationPort = 80;
        private bool fDisableWebCache;
        private int fDurationTrigger;
        private Color fDurationTriggerColor = Color.Blue;
        /// <summary>
        /// Starts as an empty array rather than null, so code that loops over it works before any
        /// settings file is loaded.
        /// </summary>
        private string[] fExcludedWebSites = new string[] { };
        private bool fExplorerBarIsVisible = true;
        private int fExplorerWidth = 120;
        private bool fEnableTriggers;
        private FormInfo fFrmMainInfo = new FormInfo();
        private SplitContainerInfo fSummaryInspectorSplitContainer = new SplitContainerInfo();
        private bool fFlattenWebMethodName = true;
        private bool fForceGCOnClear;
        private int fHexSize = 4096;
        private Color fImageBackColor = Consts.DEFAULT_TEXT_BOX_BACKCOLOR;
        private PictureBoxSizeMode fImageSizeMode;
        /// <summary>
        /// Starts with a single site entry. A loaded settings file replaces the whole array through
        /// the setter and does not add to it.
        /// </summary>
        private string[] fIncludedWebSites = new string[] { "daldevel.net" };
        private int fMaxConnection = 1;
        private MruInfo fMRU = new MruInfo();
        private string fOutputFileName;
        private ProfileType fProfileType = ProfileType.WebSite;
        private int fReceivedDataTrigger;
        private Color fReceivedDataTriggerColor = Color.Red;
        private int fRefreshInterval = 1000;
        private int fRefreshMaxCount = 100;
        private RefreshMode fRefreshMode;
        private DataGridColumnInfos fRequestDetailsDataGridInfos = new DataGridColumnInfos();
        private bool fScrollToEnd;        
        private int fSentDataTrigger;
        private Color fSentDataTriggerColor = Color.Green;
        private bool fShowMemUsage = true;
        private string fSourceIP = "127.0.0.1";
        /// <summary>
        /// Like WebListenPort's fallback, this defaults to 9999, but this value is used as stored
        /// with no fallback of its own.
        /// </summary>
        private int fSourcePort = 9999;
        private ListViewInfo fSummaryInspectorListView = new ListViewInfo();
        private bool fStartImmediatly = true;
        private DataGridColumnInfos fWebContentDataGridInfos = new DataGridColumnInfos();
        private DataGridColumnInfos fWebContentDetailsDataGridInfos = new DataGridColumnInfos();
        /// <summary>
        /// Defaults to 8080. The getter substitutes 9999 only when the stored value is zero or
        /// negative.
        /// </summary>
        private int fWebListenPort = 8080;
        private DataGridColumnInfos fWebMethodDataGridInfos = new DataGridColumnInfos();
        private DataGridColumnInfos fWebMethodDetailsDataGridInfos = new DataGridColumnInfos();
        private WebProfileType fWebProfileType;
        private DataGridColumnInfos fWebUrlDataGridInfos = new DataGridColumnInfos();
        private DataGridColumnInfos fWebUrlDetailsDataGridInfos = new DataGridColumnInfos();
        private int fXmlIndentation = 4;
        private bool fWordWrap = true;        

        /// <summary>
        /// The serializer builds the object through this parameterless constructor and then assigns
        /// each property found in the file. Field initializers and the values set here therefore
        /// act only as defaults for settings the file does not contain.
        /// </summary>
        public Option()
        {
            // Places the log file, named data.log, in the folder of the running executable. The
            // connection log reads this path through OutputFileName when it appends entries.
            fOutputFileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), "data.log");

            // Sets the mode on the default ListViewInfo. If a loaded file supplies its own object
            // through the setter, the mode becomes whatever that object holds.
            SummaryInspectorListView.View = View.Details;
        }

        public bool CheckForUpdateAtStartup
        {
            get { return fCheckForUpdateAtStartup; }
            set { fCheckForUpdateAtStartup = value; }
        }

        public DataGridColumnInfos CompareAllDataGridInfos
        {
            get { return fCompareAllDataGridInfos; }
            set { fCompareAllDataGridInfos = value; }
        }

        public DataGridColumnInfos CompareCallsDataGridInfos
        {
            get { return fCompareCallsDataGridInfos; }
            set { fCompareCallsDataGridInfos = value; }
        }

        public DataGridColumnInfos CompareDurationDataGridInfos
        {
            get { return fCompareDurationDataGridInfos; }
            set { fCompareDurationDataGridInfos = value; }
        }

        public DataGridColumnInfos CompareBytesInDataGridInfos
        {
            get { return fCompareBytesInDataGridInfos; }
            set { fCompareBytesInDataGridInfos = value; }
        }

        public DataGridColumnInfos CompareBytesOutDataGridInfos
        {
            get { return fCompareBytesOutDataGridInfos; }
            set { fCompareBytesOutDataGridInfos = value; }
        }

        public DataGridColumnInfos CompareSummaryDataGridInfos
        {
            get { return fCompareSummaryDataGridInfos; }
            set { fCompareSummaryDataGridInfos = value; }
        }

        public DataGridColumnInfos ConnectionViewDataGridInfos
        {
            get { return fConnectionViewDataGridInfos; }
            set { fConnectionViewDataGridInfos = value; }
        }

        public InspectorConnection InspectorConnectionView
        {
            get
            {
                // In the evaluation version the stored choice is ignored and AllConnection is
                // returned. The serializer reads through this getter, so saving in that version
                // writes AllConnection in place of the stored choice.
                if (Core.Version == Configurations.Version.Evaluation)
                    return InspectorConnection.AllConnection;
                return fInspectorConnectionView;
            }
            set { fInspectorConnectionView = value; }
        }

        /// <summary>
        /// Read-only and derived from CurrentEncodingString, so it is left out of the XML. The
        /// encoding is saved as its string name.
        /// </summary>
        [XmlIgnore()]
        public Encoding CurrentEncoding
        {
            get
            {
                // Covers the time before the string setter has run, including an object just built
                // by the constructor whose string field already says "UTF8".
                if (fCurrentEncoding == null)
                    return Encoding.UTF8;
                return fCurrentEncoding;
            }
        }
        
        public string CurrentEncodingString
        {
            get { return fCurrentEncodingString; }
            set
            {
                // The raw string is stored before it is mapped. An unrecognised name is therefore
                // kept and written back on save, while the encoding itself falls back to
                // Encoding.Default. The comparison is exact and case-sensitive: "utf8" or "UTF-8"
                // both take the Default branch.
                fCurrentEncodingString = value;
                if (fCurrentEncodingString == "ASCII")
                {
                    fCurrentEncoding = Encoding.ASCII;
                }
                else if (fCurrentEncodingString == "BigEndianUnicode")
                {
                    fCurrentEncoding = Encoding.BigEndianUnicode;
                }
                else if (fCurrentEncodingString == "Unicode")
                {
                    fCurrentEncoding = Encoding.Unicode;
                }
                else if (fCurrentEncodingString == "UTF8")
                {
                    fCurrentEncoding = Encoding.UTF8;
                }
                else if (fCurrentEncodingString == "UTF7")
                {
                    fCurrentEncoding = Encoding.UTF7;
                }
                else if (fCurrentEncodingString == "UTF32")
                {
                    fCurrentEncoding = Encoding.UTF32;
                }
                else
                {
                    fCurrentEncoding = Encoding.Default;
                }
            }
        }

        public KeepData CurrentKeepData
        {
            get { return fCurrentKeepData; }
            set { fCurrentKeepData = value; }
        }

        public LogType CurrentLogType
        {
            get { return fCurrentLogType; }
            set { fCurrentLogType = value; }
        }

        public string DestinationIP
        {
            get { return fDestinationIP; }
            set { fDestinationIP = value; }
        }

        public int DestinationPort
        {
            get { return fDestinationPort; }
            set { fDestinationPort = value; }
        }

        public bool DisableWebCache
        {
            get { return fDisableWebCache; }
            set { fDisableWebCache = value; }
        }

        public int DurationTrigger
        {
            get { return fDurationTrigger; }
            set { fDurationTrigger = value; }
        }

        /// <summary>
        /// Skipped by the serializer; DurationTriggerColorString carries this value into the file
        /// and back.
        /// </summary>
        [XmlIgnore()]
        public Color DurationTriggerColor
        {
            get { return fDurationTriggerColor; }
            set { fDurationTriggerColor = value; }
        }

        /// <summary>
        /// Saved in place of DurationTriggerColor. Its getter and setter agree on two text forms,
        /// so a saved string rebuilds the same color.
        /// </summary>
        public string DurationTriggerColorString
        {
            get
            {
                // Named colors are saved by name, so Color.Blue becomes "Blue". Any other color is
                // saved as its 32-bit ARGB value in decimal. For example, opaque pure red built
                // from its components becomes "-65536", because the alpha byte of 255 sets the
                // sign bit.
                if (fDurationTriggerColor.IsNamedColor)
                    return fDurationTriggerColor.Name;
                else
                    return fDurationTriggerColor.ToArgb().ToString();
            }
            set
            {
                int colorNum;
                // Text that parses as an integer is taken as an ARGB value, and anything else is
                // taken as a color name. This mirrors the two forms the getter writes.
                if (int.TryParse(value, out colorNum))
                    fDurationTriggerColor = Color.FromArgb(colorNum);
                else
                    fDurationTriggerColor = Color.FromName(value);
            }
        }

        public bool EnableTriggers
        {
            get { return fEnableTriggers; }
            set { fEnableTriggers = value; }
        }
     
        public string[] ExcludedWebSites
        {
            get { return fExcludedWebSites; }
            set { fExcludedWebSites = value; }
        }

        public bool ExplorerBarIsVisible
        {
            get { return fExplorerBarIsVisible; }
            set { fExplorerBarIsVisible = value; }
        }

        public int ExplorerWidth
        {
            get { return fExplorerWidth; }
            set { fExplorerWidth = value; }
        }

        public bool FlattenWebMethodName
        {
            get { return fFlattenWebMethodName; }
            set { fFlattenWebMethodName = value; }
        }

        public bool ForceGCOnClear
        {
            get { return fForceGCOnClear; }
            set { fForceGCOnClear = value; }
        }

        public FormInfo FrmMainInfo
        {
            get { return fFrmMainInfo; }
            set { fFrmMainInfo = value; }
        }
        
        public SplitContainerInfo SummaryInspectorSplitContainer
        {
            get { return fSummaryInspectorSplitContainer; }
            set { fSummaryInspectorSplitContainer = value; }
        }

        public int HexSize
        {
            get { return fHexSize; }
            set { fHexSize = value; }
        }

        /// <summary>
        /// Skipped by the serializer; ImageBackColorColorString carries it.
        /// </summary>
        [XmlIgnore()]
        public Color ImageBackColor
        {
            get { return fImageBackColor; }
            set { fImageBackColor = value; }
        }

        /// <summary>
        /// Uses the same two text forms as DurationTriggerColorString: a name for named colors and
        /// a decimal ARGB value otherwise.
        /// </summary>
        public string ImageBackColorColorString
        {
            get
            {
                if (fImageBackColor.IsNamedColor)
                    return fImageBackColor.Name;
                else
                    return fImageBackColor.ToArgb().ToString();
            }
            set
            {
                int colorNum;
                // A numeric string restores the exact ARGB value, and a name goes through
                // Color.FromName.
                if (int.TryParse(value, out colorNum))
                    fImageBackColor = Color.FromArgb(colorNum);
                else
                    fImageBackColor = Color.FromName(value);
            }
        }

        public PictureBoxSizeMode ImageSizeMode
        {
            get { return fImageSizeMode; }
            set { fImageSizeMode = value; }
        }
        
        public string[] IncludedWebSites
        {
            get { return fIncludedWebSites; }
            set { fIncludedWebSites = value; }
        }

        public int MaxConnection
        {
            get { return fMaxConnection; }
            set { fMaxConnection = value; }
        }

        public MruInfo MRU
        {
            get { return fMRU; }
            set { fMRU = value; }
        }

        public string OutputFileName
        {
            get { return fOutputFileName; }
            set { fOutputFileName = value; }
        }

        public ProfileType ProfileType
        {
            get { return fProfileType; }
            set { fProfileType = value; }
        }

        public int ReceivedDataTrigger
        {
            get { return fReceivedDataTrigger; }
            set { fReceivedDataTrigger = value; }
        }

        /// <summary>
        /// Skipped by the serializer; ReceivedDataTriggerColorString carries it.
        /// </summary>
        [XmlIgnore()]
        public Color ReceivedDataTriggerColor
        {
            get { return fReceivedDataTriggerColor; }
            set { fReceivedDataTriggerColor = value; }
        }

        /// <summary>
        /// Uses the same name-or-ARGB text forms as the other color strings.
        /// </summary>
        public string ReceivedDataTriggerColorString
        {
            get
            {
                if (fReceivedDataTriggerColor.IsNamedColor)
                    return fReceivedDataTriggerColor.Name;
                else
                    return fReceivedDataTriggerColor.ToArgb().ToString();
            }
            set
            {
                int colorNum;
                // The text is parsed a second time here instead of reading colorNum. Because
                // TryParse has already succeeded on the same string, the result is the same
                // number.
                if (int.TryParse(value, out colorNum))
                    fReceivedDataTriggerColor = Color.FromArgb(int.Parse(value));
                else
                    fReceivedDataTriggerColor = Color.FromName(value);
            }
        }

        public int RefreshInterval
        {
            get { return fRefreshInterval; }
            set { fRefreshInterval = value; }
        }

        public int RefreshMaxCount
        {
            get { return fRefreshMaxCount; }
            set { fRefreshMaxCount = value; }
        }

        public RefreshMode RefreshMode
        {
            get { return fRefreshMode; }
            set { fRefreshMode = value; }
        }
     
        public DataGridColumnInfos RequestDetailsDataGridInfos
        {
            get { return fRequestDetailsDataGridInfos; }
            set { fRequestDetailsDataGridInfos = value; }
        }

        public bool ScrollToEnd
        {
            get { return fScrollToEnd; }
            set { fScrollToEnd = value; }
        }

        public int SentDataTrigger
        {
            get { return fSentDataTrigger; }
            set { fSentDataTrigger = value; }
        }

        /// <summary>
        /// Skipped by the serializer; SentDataTriggerColorString carries it.
        /// </summary>
        [XmlIgnore()]
        public Color SentDataTriggerColor
        {
            get { return fSentDataTriggerColor; }
            set { fSentDataTriggerColor = value; }
        }

        /// <summary>
        /// Uses the same name-or-ARGB text forms as the other color strings, so the default
        /// Color.Green is saved as "Green".
        /// </summary>
        public string SentDataTriggerColorString
        {
            get
            {
                if (fSentDataTriggerColor.IsNamedColor)
                    return fSentDataTriggerColor.Name;
                else
                    return fSentDataTriggerColor.ToArgb().ToString();
            }
            set
            {
                int colorNum;
                // A numeric string becomes an ARGB color, and any other string is read as a color
                // name.
                if (int.TryParse(value, out colorNum))
                    fSentDataTriggerColor = Color.FromArgb(colorNum);
                else
                    fSentDataTriggerColor = Color.FromName(value);
            }
        }

        public bool ShowMemUsage
        {
            get { return fShowMemUsage; }
            set { fShowMemUsage = value; }
        }

        public string SourceIP
        {
            get { return fSourceIP; }
            set { fSourceIP = value; }
        }

        public int SourcePort
        {
            get { return fSourcePort; }
            set { fSourcePort = value; }
        }

        public ListViewInfo SummaryInspectorListView
        {
            get { return fSummaryInspectorListView; }
            set { fSummaryInspectorListView = value; }
        }

        public bool StartImmediatly
        {
            get { return fStartImmediatly; }
            set { fStartImmediatly = value; }
        }

        public int WebListenPort
        {
            get
            {
                // A value of zero or below, such as a port left at 0 in a settings file, is
                // reported as 9999. The field keeps its value, but saving reads this getter, so
                // 9999 is what gets written back.
                if (fWebListenPort <= 0)
                    return 9999;
                return fWebListenPort;
            }
            set { fWebListenPort = value; }
        }
        
        public DataGridColumnInfos WebContentDataGridInfos
        {
            get { return fWebContentDataGridInfos; }
            set { fWebContentDataGridInfos = value; }
        }

        public DataGridColumnInfos WebContentDetailsDataGridInfos
        {
            get { return fWebContentDetailsDataGridInfos; }
            set { fWebContentDetailsDataGridInfos = value; }
        }

        public DataGridColumnInfos WebMethodDataGridInfos
        {
            get { return fWebMethodDataGridInfos; }
            set { fWebMethodDataGridInfos = value; }
        }

        public DataGridColumnInfos WebMethodDetailsDataGridInfos
        {
            get { return fWebMethodDetailsDataGridInfos; }
            set { fWebMethodDetailsDataGridInfos = value; }
        }

        public WebProfileType WebProfileType
        {
            get { return fWebProfileType; }
            set { fWebProfileType = value; }
        }

        public DataGridColumnInfos WebUrlDataGridInfos
        {
            get { return fWebUrlDataGridInfos; }
            set { fWebUrlDataGridInfos = value; }
        }

        public DataGridColumnInfos WebUrlDetailsDataGridInfos
        {
            get { return fWebUrlDetailsDataGridInfos; }
            set { fWebUrlDetailsDataGridInfos = value; }
        }

        public bool WordWrap
        {
            get { return fWordWrap; }
            set { fWordWrap = value; }
        }

        public int XmlIndentation
        {
            get { return fXmlIndentation; }
            set { fXmlIndentation = value; }
        }
    }
}
