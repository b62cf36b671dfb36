/*
 * Exercises the Daldevel.Utils helpers one area per test: arrays and strings, byte-size
 * formatting, XML and binary serialization, encryption, compression, DataSet mapping, connection
 * strings, registry, logging, images, ASP.NET, Office detection and command-line options. Tests
 * that touch shared state (temp files, the current user's registry, the static log file name) undo
 * it in finally blocks. Some expectations rely on the machine: no Excel installed and no ASP.NET
 * host.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.UI;
using System.Xml;
using Daldevel.Private.Business.Options;
using Daldevel.Utils;
using Daldevel.Utils.CommandLine;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class UtilsTests
    {
        public class Item
        {
            public string Name { get; set; }
            public int Count { get; set; }
            public DateTime When { get; set; }
        }

        class NamingControl : Control, INamingContainer
        {
        }

        [Fact]
        public void ArraysAndStrings()
        {
            Assert.Equal(new[] { "z", "a" }, ArrayUtils.AddAtBeginingToArray(new[] { "a" }, "z"));
            Assert.Equal(new[] { "a", "b", "c" }, ArrayUtils.AddRangeToArray(new[] { "a" }, new[] { "b", "c" }));
            // AddToArray accepts a null array, and removing an absent item leaves the array
            // unchanged.
            Assert.Equal(new[] { "b" }, ArrayUtils.Remove(ArrayUtils.AddToArray(null, "b"), "c"));
            // A null element contributes empty text, giving two adjacent separators.
            Assert.Equal("a,,b", StringUtils.Concat(new[] { "a", null, "b" }, ","));
            Assert.Equal("a;b", StringUtils.ToString(new[] { "a", "b" }, ";"));
            Assert.Equal("\"x\"", StringUtils.EnsureQuote("x"));
            // A lone leading quote is still stripped.
            Assert.Equal("a", StringUtils.RemoveQuotes("\"a"));
            // Each word is lowered and then capitalised, so "HELLO world" becomes "Hello World".
            Assert.Equal("Hello World", StringUtils.ToPascalCase("HELLO world"));
            // 65.5 seconds gives 1 minute and 5 whole seconds; the half second is dropped.
            Assert.Equal("1 minute 5 secondes", StringUtils.FormatTimeSpan(TimeSpan.FromSeconds(65.5)));
        }

        /// <summary>
        /// Below 1024 the plain byte count shows; 1536 / 1024 = 1.5 KB with one decimal, MB also
        /// uses one decimal, and GB uses three.
        /// </summary>
        [Theory]
        [InlineData(0, "0 Bytes")]
        [InlineData(1023, "1023 Bytes")]
        [InlineData(1536, "1.5 KB")]
        [InlineData(5 * 1024 * 1024, "5.0 MB")]
        [InlineData(1073741824, "1.000 GB")]
        public void FormatByteToStringPicksTheUnit(long size, string expected)
        {
            Assert.Equal(expected, StringUtils.FormatByteToString(size));
        }

        [Fact]
        public void XmlSerializationRoundTripsAndRefusesADtd()
        {
            string file = Path.GetTempFileName();
            try
            {
                FormInfo info = new FormInfo();
                info.Width = 640;
                SerializationUtils.SaveObjectToFile(file, info);
                Assert.Equal(640, SerializationUtils.LoadObjectFromFile<FormInfo>(file).Width);
                // A missing file gives null, but passing true asks for a new instance instead.
                Assert.Null(SerializationUtils.LoadObjectFromFile(file + ".missing", typeof(FormInfo)));
                Assert.NotNull(SerializationUtils.LoadObjectFromFile<FormInfo>(file + ".missing", true));

                // If the DTD were processed, the entity would expand to 640; the loader must
                // reject it.
                string dtd = "<!DOCTYPE FormInfo [<!ENTITY e \"640\">]><FormInfo><Width>&e;</Width></FormInfo>";
                Assert.ThrowsAny<Exception>(() => SerializationUtils.LoadObjectFromString(dtd, typeof(FormInfo), false));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void BinarySerializationRoundTrips()
        {
            byte[] bytes = BinarySerializationUtils.SaveObjectToBytes(new List<int> { 1, 2, 3 });
            // The same bytes load both directly and from their Base64 text.
            Assert.Equal(new List<int> { 1, 2, 3 }, BinarySerializationUtils.LoadObjectFromBytes<List<int>>(bytes, false));
            Assert.Equal(new List<int> { 1, 2, 3 }, BinarySerializationUtils.LoadObjectFromString(Convert.ToBase64String(bytes), typeof(List<int>), false));
            // Null input with true yields a fresh object rather than null.
            Assert.NotNull(BinarySerializationUtils.LoadObjectFromBytes<Item>(null, true));
        }

        [Fact]
        public void EncryptionRoundTripsOnlyWithTheSameKey()
        {
            string encrypted = EncryptionUtils.Encrypt("secret text", "key one");
            Assert.NotEqual("secret text", encrypted);
            Assert.Equal("secret text", EncryptionUtils.Decrypt(encrypted, "key one"));
            // A different key does not recover the plain text.
            Assert.NotEqual("secret text", EncryptionUtils.Decrypt(encrypted, "key two"));
            // Input that is not valid Base64 gives null instead of throwing.
            Assert.Null(EncryptionUtils.Decrypt("not base64!", "key one"));
        }

        [Fact]
        public void GzipAndDeflateStreamsRoundTrip()
        {
            // 5000 identical bytes compress well, so the gzip stream is certainly shorter.
            byte[] data = Encoding.ASCII.GetBytes(new string('a', 5000));
            Stream gzip = StreamUtils.GetCompressedGZipStream(new MemoryStream(data));
            Stream deflate = StreamUtils.GetCompressedDeflateGZipStream(new MemoryStream(data));
            Assert.True(gzip.Length < data.Length);
            Assert.Equal(data, ((MemoryStream)StreamUtils.GetUncompressedGZipStream(gzip)).ToArray());
            Assert.Equal(data, ((MemoryStream)StreamUtils.GetUncompressedDeflateStream(deflate)).ToArray());
        }

        [Fact]
        public void DataSetHelpersMapObjectsToRows()
        {
            // Columns are created from Item's properties, with matching data types.
            DataTable table = DataSetUtils.FillMetaDataRowFromObject(typeof(Item), new DataTable("Items"));
            DataSet dataSet = new DataSet();
            dataSet.Tables.Add(table);
            // Accepting changes now makes the later added row the only pending change.
            dataSet.AcceptChanges();

            DataRow row = table.NewRow();
            DataSetUtils.FillDataRowFromObject(typeof(Item), row, new Item { Name = "n", Count = 3, When = DateTime.MinValue });
            table.Rows.Add(row);

            Assert.Equal(typeof(int), table.Columns["Count"].DataType);
            // DateTime.MinValue is stored as DBNull rather than as a date.
            Assert.Equal(DBNull.Value, row["When"]);
            Assert.Same(row, DataSetUtils.FindDataRow(table, "Name", "n"));
            Assert.True(DataSetUtils.DataTableHasChanges(dataSet, "Items"));
            // DBNull reads back as an empty string; a missing column with true gives null.
            Assert.Equal("", DataSetUtils.ReadValueAsString(row, "When"));
            Assert.Null(DataSetUtils.ReadValueAsString(row, "Missing", true));

            // A property without a column is skipped, not the end of the fill.
            DataTable partial = new DataTable();
            partial.Columns.Add("Name", typeof(string));
            partial.Columns.Add("When", typeof(DateTime));
            DataRow partialRow = partial.NewRow();
            DataSetUtils.FillDataRowFromObject(typeof(Item), partialRow, new Item { Name = "ink", Count = 5, When = new DateTime(2024, 1, 1) });
            Assert.Equal(new DateTime(2024, 1, 1), partialRow["When"]);
        }

        [Fact]
        public void ChangeConnectionStringDatabaseReplacesBothKeys()
        {
            // "Initial Catalog" is replaced by "Database", and the result always ends with a
            // semicolon.
            Assert.Equal("Server=x;Database=master;", SqlClientUtils.ChangeConnectionStringDatabaseToMaster("Server=x;Initial Catalog=y"));
            // The key is matched regardless of case.
            Assert.Equal("Server=x;Database=z;", SqlClientUtils.ChangeConnectionStringDatabase("Server=x;database=y", "z"));
            // An empty database name leaves the string untouched.
            Assert.Equal("Server=x", SqlClientUtils.ChangeConnectionStringDatabase("Server=x", ""));
            // Spaces after the original separators are kept on the following keys.
            Assert.Equal("Data Source=srv;Database=master; Integrated Security=True;", SqlClientUtils.ChangeConnectionStringDatabaseToMaster("Data Source=srv; Initial Catalog=shop; Integrated Security=True"));
        }

        [Fact]
        public void RegistryValuesRoundTrip()
        {
            // A unique subkey per run keeps tests isolated in the current user's hive.
            string subKey = @"Software\DaldevelTests\" + Guid.NewGuid().ToString("N");
            try
            {
                RegistryUtils.SetStringValue(Registry.CurrentUser, subKey, "s", "text");
                RegistryUtils.SetIntegerValue(Registry.CurrentUser, subKey, "i", 42);
                Assert.Equal("text", RegistryUtils.GetStringValue(Registry.CurrentUser, subKey, "s"));
                Assert.Equal(42, RegistryUtils.GetIntegerValue(Registry.CurrentUser, subKey, "i"));
                // A string value read as an integer gives null.
                Assert.Null(RegistryUtils.GetIntegerValue(Registry.CurrentUser, subKey, "s"));
                // A key that does not exist gives null.
                Assert.Null(RegistryUtils.GetValue(Registry.CurrentUser, subKey + @"\none", "s"));
            }
            finally
            {
                // false means no error if the key was never created.
                Registry.CurrentUser.DeleteSubKeyTree(subKey, false);
            }
        }

        [Fact]
        public void LogWritesPrefixedLines()
        {
            string file = Path.GetTempFileName();
            // LogFileName is static, so it is restored afterwards to leave other tests unaffected.
            string previous = LogUtils.LogFileName;
            try
            {
                LogUtils.LogFileName = file;
                LogUtils.Warn("careful");
                LogUtils.Error("broken", new InvalidOperationException("why"));
                string text = File.ReadAllText(file);
                Assert.Contains("- WARNING] careful", text);
                Assert.Contains("- ERROR] broken", text);
                // The exception's message is written along with the error line.
                Assert.Contains("why", text);
            }
            finally
            {
                LogUtils.LogFileName = previous;
                File.Delete(file);
            }
        }

        [Fact]
        public void IconsAndImages()
        {
            // The two flag combinations give 16- and 32-pixel icons for the root path.
            Assert.Equal(16, ImageUtils.GetIcon("/", false, true).Width);
            Assert.Equal(32, ImageUtils.GetIcon("/", true, false).Width);
            Assert.Equal(16, ImageUtils.DesktopIcon.Width);

            // A 200x100 red image at size 32 covers rows 8 to 23 and leaves the rest transparent.
            Bitmap image = new Bitmap(200, 100);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Clear(Color.Red);
            }
            // Scaling 200x100 to width 32 gives height 16, centred with (32 - 16) / 2 = 8 empty
            // rows above.
            Bitmap square = ImageUtils.IconToBitmap(ImageUtils.ImageToIcon(image, 32, true));
            // Row 2 is above the band, so it is fully transparent; row 16 is inside it and red.
            Assert.Equal(0, square.GetPixel(16, 2).A);
            Assert.Equal(255, square.GetPixel(16, 16).R);
        }

        [Fact]
        public void AspNetHelpersOutsideAHost()
        {
            // Both containers implement INamingContainer so FindControl can follow the ID path
            // panel then text.
            Control page = new NamingControl();
            Control panel = new NamingControl { ID = "panel" };
            panel.Controls.Add(new LiteralControl { ID = "text" });
            page.Controls.Add(panel);
            Assert.IsType<LiteralControl>(AspNetUtils.FindControl<LiteralControl>(page, "panel", "text"));
            Assert.Null(AspNetUtils.FindControl<Control>(page, "panel", "none"));

            Assert.False(AspNetUtils.IsRunningInAspNet);
            Assert.False(AspNetUtils.IsAuthenticated);
            // Outside a host the restart throws exactly a base Exception, not a subclass.
            Assert.Throws<Exception>(() => AspNetUtils.RestartWebSite());
        }

        [Fact]
        public void OfficeVersionIsNullWithoutExcel()
        {
            // Depends on a machine without Excel.
            Assert.Null(OfficeUtils.OfficeVersion);
        }

        [Fact]
        public void CommandLineOptionsMatchSwitches()
        {
            BoolCommandLineOption verbose = new BoolCommandLineOption(new[] { "/v", "-verbose" });
            // Switch matching ignores case by default, and "/vv" is not taken as "/v".
            Assert.True(verbose.IsSwitch("/V"));
            Assert.False(verbose.IsSwitch("/vv"));
            verbose.CaseSensitive = true;
            Assert.False(verbose.IsSwitch("/V"));
            // A boolean switch accepts no value, sets Found and reports success.
            Assert.True(verbose.Process(null));
            Assert.True(verbose.Found);

            ValueCommandLineOption output = new ValueCommandLineOption(new[] { "/out:", "/o:" });
            // A value switch matches by prefix, the text after it becoming the value.
            Assert.True(output.IsSwitch("/OUT:a.txt"));
            Assert.True(output.Process("/OUT:a.txt"));
            // An empty value is recorded as "", while a non-matching "/x" is rejected and recorded
            // nowhere.
            Assert.True(output.Process("/o:"));
            Assert.False(output.Process("/x"));
            output.CaseSensitive = true;
            Assert.False(output.IsSwitch("/OUT:b"));
            // Values holds the text after each matched prefix, in order.
            Assert.Equal(new[] { "a.txt", "" }, output.Values);
        }
    }
}
