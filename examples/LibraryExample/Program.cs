/*
 * Reads an optional /size: switch as a download length, prints what several Utils helpers make of
 * sample input, then shows the download dialog. A Windows Forms timer ticks on the UI thread and
 * moves the dialog's Position forward by a twentieth of the length. Once Position reaches Length,
 * it prints the dialog's label and closes the dialog, which ends Application.Run.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Daldevel.Private.Business.Options;
using Daldevel.Private.Forms;
using Daldevel.Utils;
using Daldevel.Utils.CommandLine;

// Calls the two libraries as a program would: a few Utils helpers, then the progress dialog of
// Private, which counts to the end of a simulated download and closes itself.
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ValueCommandLineOption size = new ValueCommandLineOption("/size:");
        foreach (string arg in args)
        {
            if (size.IsSwitch(arg))
            {
                size.Process(arg);
            }
        }
        // Only the first value of the switch is used, and long.Parse throws if that value is not a
        // number. Without the switch the length is 3 * 1024 * 1024 = 3145728 bytes.
        long length = size.Values.Length > 0 ? long.Parse(size.Values[0]) : 3 * 1024 * 1024;

        Console.WriteLine("Download size:   " + StringUtils.FormatByteToString(length));
        Console.WriteLine("Title case:      " + StringUtils.ToPascalCase("tcp relay EXAMPLE"));
        Console.WriteLine("Joined:          " + StringUtils.Concat(ArrayUtils.AddToArray(new[] { "a", "b" }, "c"), ", "));

        string secret = EncryptionUtils.Encrypt("hello", "key");
        Console.WriteLine("Encrypted:       " + secret + " -> " + EncryptionUtils.Decrypt(secret, "key"));

        byte[] text = Encoding.UTF8.GetBytes(new string('x', 10000));
        Stream packed = StreamUtils.GetCompressedGZipStream(new MemoryStream(text));
        Console.WriteLine("GZip:            " + text.Length + " bytes -> " + packed.Length + " bytes -> " + StreamUtils.GetUncompressedGZipStream(packed).Length + " bytes");

        FormInfo info = new FormInfo();
        info.Width = 400;
        info.Height = 120;
        Console.WriteLine("Layout as XML:   " + SerializationUtils.SaveObjectToString(info).Length + " characters");

        using (FrmDownloadUpgrade dialog = new FrmDownloadUpgrade())
        {
            dialog.Length = length;
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                // Integer division drops the remainder: 3145728 / 20 is 157286, and twenty steps
                // reach only 3145720, so the end is passed on the 21st tick.
                dialog.Position += length / 20;
                if (dialog.Position >= dialog.Length)
                {
                    timer.Stop();
                    Console.WriteLine("Progress dialog: " + dialog.Controls["lblText"].Text);
                    dialog.Close();
                }
            };
            // The timer starts only once the dialog is on screen, so no tick touches it earlier.
            dialog.Shown += delegate { timer.Start(); };
            Application.Run(dialog);
        }
    }
}
