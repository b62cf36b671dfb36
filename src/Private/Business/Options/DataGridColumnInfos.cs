/*
 * Saves and restores a DataGridView's column layout (order, width and visibility) as an array of
 * DataGridColumnInfo records. SaveFromGrid reads the grid's columns in on-screen order and
 * replaces Infos with one record per column. LoadToGrid walks Infos in stored order, matches each
 * record to a supplied column by Name, applies its width and visibility, and rebuilds the grid's
 * column collection from the result. The Infos array is the only state the two methods share, and
 * callers can also replace it through the property.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Daldevel.Private.Business.Options
{
    public class DataGridColumnInfos
    {
        #region Constructors

        public DataGridColumnInfos()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Column order comes from position in the new list, not from DisplayIndex. Matched columns
        /// come first, in stored order, and unmatched supplied columns follow in array order.
        /// Example: Infos [B, A] with columns [A, B, C] gives the grid B, A, C. Records whose name
        /// matches no column are skipped.
        /// </summary>
        public void LoadToGrid(DataGridView aDataGridView, DataGridViewColumn[] aColumns)
        {
            List<DataGridViewColumn> newCols = new List<DataGridViewColumn>();
            List<DataGridViewColumn> aCols = new List<DataGridViewColumn>(aColumns);

            foreach (DataGridColumnInfo _CurrentInfo in fInfos)
            {
                DataGridViewColumn col = Array.Find<DataGridViewColumn>(aColumns, delegate(DataGridViewColumn u)
                { return u.Name == _CurrentInfo.Name; });
                if (col != null)
                {
                    col.Width = _CurrentInfo.Width;
                    col.Visible = _CurrentInfo.Visible;
                    aCols.Remove(col);
                    newCols.Add(col);
                }
            }

            foreach (DataGridViewColumn col in aCols)
            {
                newCols.Add(col);
            }

            // Clearing and re-adding makes the list order the grid's column order. Grid columns
            // not passed in aColumns are dropped.
            aDataGridView.Columns.Clear();
            aDataGridView.Columns.AddRange(newCols.ToArray());
        }

        /// <summary>
        /// Only Name, Width and Visible are captured, and the previous Infos array is replaced as a
        /// whole.
        /// </summary>
        public void SaveFromGrid(DataGridView aDataGridView)
        {
            List<DataGridColumnInfo> aCols = new List<DataGridColumnInfo>();
            List<DataGridViewColumn> viewCols = new List<DataGridViewColumn>();
            foreach (DataGridViewColumn col in aDataGridView.Columns)
            {
                viewCols.Add(col);
            }

            // After the user drags columns, DisplayIndex can differ from collection order. Sorting
            // by it stores what the user sees, and LoadToGrid rebuilds in exactly this order.
            viewCols.Sort(new Comparison<DataGridViewColumn>(DoSort));

            foreach (DataGridViewColumn col in viewCols)
            {
                aCols.Add(new DataGridColumnInfo(col.Name, col.Width, col.Visible));
            }

            Infos = aCols.ToArray();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Compares two columns by DisplayIndex in ascending order, returning -1, 0 or 1.
        /// </summary>
        static int DoSort(DataGridViewColumn a, DataGridViewColumn b)
        {
            if (a.DisplayIndex == b.DisplayIndex)
            {
                return 0;
            }

            if (a.DisplayIndex > b.DisplayIndex)
            {
                return 1;
            }

            return -1;
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Empty by default, so LoadToGrid with nothing saved keeps the supplied columns in their
        /// given order.
        /// </summary>
        private DataGridColumnInfo[] fInfos = new DataGridColumnInfo[0];

        #endregion

        #region Public Properties

        public DataGridColumnInfo[] Infos
        {
            get { return fInfos; }
            set { fInfos = value; }
        }

        #endregion
    }

    #region

    public class DataGridColumnInfo
    {
        #region Constructors

        public DataGridColumnInfo()
        {
        }

        public DataGridColumnInfo(string aName, int aWidth, bool aVisible)
        {
            fName = aName;
            fVisible = aVisible;
            fWidth = aWidth;
        }

        #endregion

        #region Private Members

        private string fName;
        private bool fVisible;
        private int fWidth;

        #endregion

        #region Public Properties

        public string Name
        {
            get { return fName; }
            set { fName = value; }
        }

        public bool Visible
        {
            get { return fVisible; }
            set { fVisible = value; }
        }

        public int Width
        {
            get { return fWidth; }
            set { fWidth = value; }
        }

        #endregion
    }

    #endregion
}
