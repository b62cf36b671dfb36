/*
 * Appends a text summary of a closed connection and its requests to the output file named in the
 * options, but only while logging is enabled. Each call builds the whole block in memory and
 * writes it with a single append, so entries pile up across calls. The layout of each line depends
 * on the current profile type.
 */
using System.Linq;
using System.Text;
using Daldevel.TcpSpy.Business;
using System.IO;

namespace Daldevel.TcpSpy.Manager
{
    static class ConnectionLogManager
    {
        private static bool fEnabled;

        public static void LogConnectionClosed(ConnectionView aConnectionView)
        {
            // Off by default, because the static field starts as false. Enabled must be set before
            // any entry is written.
            if(Enabled == false)
                return;

            // Only the folder is checked, after a relative name has been resolved against the
            // current directory. If the folder is missing, the main form gets a message and
            // nothing is written.
            if(Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(Core.Options.OutputFileName))) == false)
            {
                Core.FrmMain.LogMessage(string.Format("Unable to log in file: [{0}]", Core.Options.OutputFileName));
                return;
            }

            StringBuilder fContent = new StringBuilder();

            // Custom profiles get one header line per connection; other profiles write only
            // request lines.
            if(Core.Options.ProfileType == ProfileType.Custom)
            {
                fContent.Append(aConnectionView.StartTime.ToString());
                fContent.Append("|");
                fContent.Append(aConnectionView.Source);
                fContent.Append("|");
                fContent.Append(aConnectionView.BytesReceived.ToString().PadLeft(20));
                fContent.Append("bytes in|");
                fContent.Append(aConnectionView.BytesSent.ToString().PadLeft(20));
                fContent.Append("bytes out|");
                fContent.Append(aConnectionView.ConnectionDuration.ToString().PadLeft(10));
                fContent.Append("ms|\r\n");
            }

            // Counts requests from 1 within this connection. The number is used only in the Custom
            // prefix.
            int fIndex = 1;
            foreach(RequestConnectionView crv in aConnectionView.Requests)
            {
                //Custom profile give the information of the inside packet number.
                if(Core.Options.ProfileType == ProfileType.Custom)
                {
                    fContent.Append(string.Format("       [Request #{0}]", fIndex));
                }
                if(Core.Options.ProfileType == ProfileType.WebSite)
                {
                    fContent.Append(crv.HttpCode.ToString().PadRight(5));
                    fContent.Append("|");
                }
                // PadRight widens short values but never shortens long ones, so a URL longer than
                // 50 characters pushes the later columns to the right.
                fContent.Append(crv.WebUrl.PadRight(50));
                fContent.Append("|");
                fContent.Append(crv.WebContentType.PadRight(10));
                fContent.Append("|");
                if (Core.Options.ProfileType == ProfileType.WebSite)
                {
                    fContent.Append(crv.StartTime.ToString());
                    fContent.Append("|");
                }
                // For example, 1234 bytes gives "1234 bytes in", which is 13 characters, and 7
                // spaces pad it to 20.
                fContent.Append((crv.BytesReceived + " bytes in").PadRight(20));
                fContent.Append("|");
                fContent.Append((crv.BytesSent + " bytes out").PadRight(20));
                fContent.Append("|");
                fContent.Append((crv.Duration + " ms").PadRight(10));
                if(Core.Options.ProfileType == ProfileType.Custom)
                {
                    fContent.Append("|");
                    fContent.Append(crv.WebMethodName.PadRight(30));
                }
                fContent.Append("|");
                fContent.Append("\r\n");

                fIndex++;
            }

            // Creates the file if it does not exist yet. FileName reads the same option whose
            // folder was checked above.
            File.AppendAllText(FileName, fContent.ToString());
        }

        public static bool Enabled
        {
            get { return fEnabled; }
            set { fEnabled = value; }
        }

        public static string FileName
        {
            get { return Core.Options.OutputFileName; }
        }
    }
}
