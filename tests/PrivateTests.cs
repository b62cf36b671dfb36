/*
 * Exercises the WinForms helpers on real controls: the tests build grids, lists, forms, renderers,
 * a dialog and registry entries, run a helper on each and check the visible result. Column layouts
 * are saved and restored through info objects, form bounds are checked against the screen's
 * working area, and renderers are drawn into bitmaps whose pixels are read back. The file
 * association test writes under HKEY_CLASSES_ROOT and removes its keys in a finally block, so it
 * needs write access there.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Daldevel.Private.Business.Options;
using Daldevel.Private.Controls;
using Daldevel.Private.Forms;
using Daldevel.Private.Helpers;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class PrivateTests
    {
        /// <summary>
        /// A text box column gives each layout test a plain column known only by its name and
        /// width.
        /// </summary>
        static DataGridViewColumn Column(string name, int width)
        {
            return new DataGridViewTextBoxColumn { Name = name, Width = width };
        }

        [Fact]
        public void DataGridColumnInfosRestoreSavedOrderThenUnsavedColumns()
        {
            DataGridView grid = new DataGridView();
            // The three widths differ, so a restored width can be traced back to the column it was
            // saved from.
            grid.Columns.AddRange(new[] { Column("a", 50), Column("b", 60), Column("gone", 70) });
            grid.Columns["a"].Visible = false;

            DataGridColumnInfos infos = new DataGridColumnInfos();
            infos.SaveFromGrid(grid);
            // Saving keeps the grid's order and includes the hidden column along with its
            // visibility.
            Assert.Equal(new[] { "a", "b", "gone" }, Array.ConvertAll(infos.Infos, i => i.Name));
            Assert.False(infos.Infos[0].Visible);
            // The user moved b to the front (Mono keeps no DisplayIndex set in code).
            infos.Infos = new[] { infos.Infos[1], infos.Infos[0], infos.Infos[2] };

            DataGridView restored = new DataGridView();
            // The restore gets a different column set: "gone" is absent and "new" was never saved.
            // The expected result is the saved columns in saved order (b, a), then the unsaved one
            // (new), with gone dropped: 3 columns.
            infos.LoadToGrid(restored, new[] { Column("new", 10), Column("a", 10), Column("b", 10) });
            Assert.Equal(new[] { "b", "a", "new" }, new[] { restored.Columns[0].Name, restored.Columns[1].Name, restored.Columns[2].Name });
            // 60 comes from the saved info, not from the 10 the new column was built with.
            Assert.Equal(60, restored.Columns["b"].Width);
            Assert.False(restored.Columns["a"].Visible);
            Assert.Equal(3, restored.Columns.Count);
        }

        [Fact]
        public void FormInfoRestoresBoundsWithinItsRules()
        {
            using (Form form = new Form { StartPosition = FormStartPosition.WindowsDefaultLocation, MinimumSize = new Size(200, 150) })
            {
                // LocationX -5 lies off the left edge, so the saved bounds are refused and the
                // start position stays as it was.
                FormInfo info = new FormInfo { LocationX = -5, LocationY = 10, Width = 300, Height = 300 };
                info.LoadToForm(form);
                Assert.Equal(FormStartPosition.WindowsDefaultLocation, form.StartPosition);

                // A width of 0 is refused in the same way.
                info = new FormInfo { LocationX = 10, LocationY = 10, Width = 0, Height = 300 };
                info.LoadToForm(form);
                Assert.Equal(FormStartPosition.WindowsDefaultLocation, form.StartPosition);

                // Width 100 is below MinimumSize's 200, so the form comes out at 200 and the info
                // is updated to the clamped width.
                info = new FormInfo { LocationX = 20, LocationY = 30, Width = 100, Height = 400, WindowState = (int)FormWindowState.Normal };
                info.LoadToForm(form);
                Assert.Equal(new Point(20, 30), form.Location);
                Assert.Equal(new Size(200, 400), form.Size);
                Assert.Equal(200, info.Width);

                // A form partly off the left edge is saved with x 0, while y 50 is kept.
                form.Location = new Point(-40, 50);
                info.SaveFromForm(form);
                Assert.Equal(0, info.LocationX);
                Assert.Equal(50, info.LocationY);

                // A saved position beyond a single screen's working area recentres the form.
                info.LocationX = Screen.PrimaryScreen.WorkingArea.Width + 100;
                // Example: a working area 1920 wide gives LocationX 2020, which lies past the
                // screen.
                info.LoadToForm(form);
                Assert.True(form.Left >= 0 && form.Left < Screen.PrimaryScreen.WorkingArea.Width);
            }
        }

        [Fact]
        public void ListViewInfoKeepsAHiddenColumnsWidthInTag()
        {
            ListView list = new ListView();
            list.Columns.Add(new ColumnHeader { Name = "name", Width = 80 });
            list.Columns.Add(new ColumnHeader { Text = "Size", Width = 0 });

            ListViewInfo info = new ListViewInfo();
            info.View = View.List;
            // The second column has no Name and is matched by its Text "Size".
            info.Infos = new[] { new GridColumnInfo("name", 120, true), new GridColumnInfo("Size", 90, false) };
            info.LoadToControl(list);
            Assert.Equal(View.List, list.View);
            Assert.Equal(120, list.Columns[0].Width);
            Assert.Equal(0, list.Columns[1].Width);
            // The hidden column is shown at width 0 and keeps its saved 90 in Tag, boxed as an
            // int.
            Assert.Equal(90, list.Columns[1].Tag);

            // Saving records the hidden column with width 0, not the 90 kept in Tag.
            info.SaveFromControl(list);
            Assert.Equal("Size", info.Infos[1].Name);
            Assert.False(info.Infos[1].Visible);
            Assert.Equal(0, info.Infos[1].Width);
        }

        /// <summary>
        /// Only the strip background is drawn, over a bitmap cleared to the given colour, so any
        /// pixel the renderer skips keeps that colour.
        /// </summary>
        static Bitmap Render(ToolStripRenderer renderer, Color background)
        {
            Bitmap bitmap = new Bitmap(100, 25);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (ToolStrip strip = new ToolStrip { Size = new Size(100, 25) })
            {
                g.Clear(background);
                renderer.DrawToolStripBackground(new ToolStripRenderEventArgs(g, strip, new Rectangle(0, 0, 100, 25), background));
            }
            return bitmap;
        }

        [Fact]
        public void ToolStripRenderersPaintTheirBackgrounds()
        {
            LinedToolStripRenderer lined = new LinedToolStripRenderer { StartColor = Color.Red, EndColor = Color.Red };
            Bitmap bitmap = Render(lined, Color.White);
            // 25 px and 6 lines: bands of 4 px with a 1 px gap above each, then the end line.
            Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(50, 0).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(50, 2).ToArgb());
            Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(50, 5).ToArgb());
            // Row 24 is the end line, drawn here in grey (177, 177, 177) rather than the red of
            // the bands.
            Assert.Equal(Color.FromArgb(177, 177, 177).ToArgb(), bitmap.GetPixel(50, 24).ToArgb());

            lined.DrawEndLine = false;
            lined.Lines = 0;
            // With no end line and Lines set to 0, the renderer's division throws
            // DivideByZeroException, and the test expects it to escape Render.
            Assert.Throws<DivideByZeroException>(() => Render(lined, Color.White));

            Bitmap transparent = Render(new TransparentToolStripRenderer(), Color.Green);
            // The transparent renderer leaves the green background untouched in the middle of the
            // strip.
            Assert.Equal(Color.Green.ToArgb(), transparent.GetPixel(50, 12).ToArgb());
        }

        [Fact]
        public void TreeViewXPRaisesPaintAndResize()
        {
            bool painted = false;
            bool resized = false;
            using (Form form = new Form())
            {
                TreeViewXP tree = new TreeViewXP { Dock = DockStyle.Fill };
                tree.Nodes.Add("root").Nodes.Add("child");
                tree.Paint += delegate { painted = true; };
                tree.Resize += delegate { resized = true; };
                form.Controls.Add(tree);
                // The tree needs a shown form to get a handle and paint.
                form.Show();
                tree.Refresh();
                // DoEvents processes the pending paint messages, so Paint fires before the check.
                Application.DoEvents();
                // Growing the client area resizes the docked tree, which raises Resize.
                form.ClientSize = new Size(tree.Width + 40, tree.Height + 30);
                form.Close();
            }
            Assert.True(painted);
            Assert.True(resized);
        }

        [Fact]
        public void DownloadDialogShowsProgressCappedAtTheLength()
        {
            using (FrmDownloadUpgrade dialog = new FrmDownloadUpgrade())
            {
                dialog.Length = 10 * 1024;
                dialog.Position = 1536;
                // Example: 1536 bytes, which is 1.5 kb, show as 1 kb.
                Assert.Equal("Downloading 1 kb of 10 kb", dialog.Controls["lblText"].Text);
                dialog.Position = 20 * 1024;
                // A position past the length is capped at the length, 10240.
                Assert.Equal(10 * 1024, dialog.Position);
                // A bar value of 10 for 10240 bytes matches a count in whole kilobytes.
                Assert.Equal(10, ((ProgressBar)dialog.Controls["progressBar1"]).Value);
                Assert.NotNull(dialog.Icon);
            }
        }

        [Fact]
        public void FileAssociationIsWrittenAndRemoved()
        {
            // An extension made from 8 random hex characters, such as ".t1a2b3c4d", avoids clashes
            // with real associations and with earlier runs.
            string extension = ".t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string name = "Tests" + extension;
            // Icon index 2 is expected as "app.exe,2" under DefaultIcon, and the open command
            // under Shell\open\Command.
            FileAssociationHelper.Create(extension, name, "text/plain", "Test file", "app.exe", 2,
                new[] { new FileAssociationHelper.FileAssociationCommand("open", "app.exe \"%1\"") });
            try
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(extension))
                {
                    Assert.Equal(name, key.GetValue(""));
                    Assert.Equal("text/plain", key.GetValue("Content Type"));
                }
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(name + @"\DefaultIcon"))
                {
                    Assert.Equal("app.exe,2", key.GetValue(""));
                }
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(name + @"\Shell\open\Command"))
                {
                    Assert.Equal("app.exe \"%1\"", key.GetValue(""));
                }
            }
            finally
            {
                // Removal runs in finally so that a failed assertion does not leave the keys
                // behind; it returns true when something was removed.
                Assert.True(FileAssociationHelper.Remove(extension, name));
            }
            Assert.Null(Registry.ClassesRoot.OpenSubKey(extension));
            // A second removal returns false because nothing is left to remove.
            Assert.False(FileAssociationHelper.Remove(extension, name));
            // An empty extension is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => FileAssociationHelper.Create("", name, null, null, null, 0, null));
        }

        [Fact]
        public void GuiUtilsSetUpGridsAndForms()
        {
            DataGridView grid = new DataGridView();
            GuiUtils.InitializeDataGridView(grid);
            Assert.True(grid.ReadOnly);
            Assert.Equal(DataGridViewSelectionMode.FullRowSelect, grid.SelectionMode);
            Assert.False(grid.AllowUserToAddRows);

            using (Form form = new Form { StartPosition = FormStartPosition.Manual, Size = new Size(200, 100), Location = new Point(0, 40) })
            {
                // Even placed at (0, 40), the form is expected to move to the horizontal centre of
                // its screen's working area.
                GuiUtils.FixUpOutOfScreen(form);
                Rectangle area = Screen.FromControl(form).WorkingArea;
                Assert.Equal(area.Left + (area.Width - 200) / 2, form.Left);
            }

            Bitmap bitmap = new Bitmap(2, 1);
            bitmap.SetPixel(0, 0, Color.Fuchsia);
            bitmap.SetPixel(1, 0, Color.Blue);
            // The same bitmap comes back, changed in place: the fuchsia pixel gets alpha 0 and the
            // blue one keeps 255.
            Assert.Same(bitmap, GuiUtils.GetTransparentImage(bitmap));
            Assert.Equal(0, bitmap.GetPixel(0, 0).A);
            Assert.Equal(255, bitmap.GetPixel(1, 0).A);
        }
    }
}
