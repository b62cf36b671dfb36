/*
 * Saves and restores a ListView's View mode and column widths, using width 0 to mean hidden.
 * SaveFromControl records each header's name (or its text when the name is empty), its width, and
 * a visibility flag derived from that width. LoadToControl sets View, then matches each stored
 * record to an existing header and sets its width. It never adds, removes or reorders columns.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Daldevel.Private.Business.Options
{
    public class ListViewInfo
    {
        #region Constructors

        public ListViewInfo()
        {
        }

        #endregion

        #region Public Methods

        public virtual void LoadToControl(ListView aControl)
        {
            if (aControl == null)
            {
                return;
            }

            aControl.View = View;
            LoadColumnsToControl(aControl);
        }

        /// <summary>
        /// Visible is derived from the width: a header saved at width 0 is stored as hidden, with
        /// Width 0.
        /// </summary>
        public virtual void SaveFromControl(ListView aControl)
        {
            if (aControl == null)
            {
                return;
            }

            List<GridColumnInfo> _Infos = new List<GridColumnInfo>();
            foreach (ColumnHeader _Header in aControl.Columns)
            {
                string _Name = _Header.Name;
                // Falling back to Text keeps unnamed headers identifiable, and
                // LoadColumnsToControl makes the same Name-then-Text lookup.
                if (String.IsNullOrEmpty(_Name))
                {
                    _Name = _Header.Text;
                }
                _Infos.Add(new GridColumnInfo(_Name, _Header.Width, _Header.Width != 0));
            }
            Infos = _Infos.ToArray();

            View = aControl.View;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The headers are copied into an array so Array.Find can search them. Each record matches
        /// a header by Name first, then by Text. Example: a record "Size" finds a header with an
        /// empty Name and Text "Size". Records that match nothing are ignored.
        /// </summary>
        private void LoadColumnsToControl(ListView aListView)
        {
            if (aListView.Columns.Count == 0)
            {
                return;
            }

            ColumnHeader[] _Headers = new ColumnHeader[aListView.Columns.Count];
            for (int i = 0; i < aListView.Columns.Count; i++)
            {
                _Headers[i] = aListView.Columns[i];
            }

            foreach (GridColumnInfo _Info in fInfos)
            {
                ColumnHeader _Current = Array.Find<ColumnHeader>(_Headers, delegate(ColumnHeader u)
                { return u.Name == _Info.Name; });
                if(_Current == null)
                {
                    _Current = Array.Find<ColumnHeader>(_Headers, delegate(ColumnHeader u)
                    { return u.Text == _Info.Name; });
                }

                if (_Current != null)
                {
                    // Tag receives the stored width whether or not the column is shown. The header
                    // keeps that value even while its Width is 0.
                    _Current.Tag = _Info.Width;
                    if (_Info.Visible)
                    {
                        _Current.Width = _Info.Width;
                    }
                    else
                    {
                        _Current.Width = 0;
                    }
                }
            }
        }


        #endregion

        #region Private Members

        private View fView;
        /// <summary>
        /// Empty by default, so loading with nothing saved only changes View.
        /// </summary>
        private GridColumnInfo[] fInfos = new GridColumnInfo[0];

        #endregion

        #region Public Properties

        public View View
        {
            get { return fView; }
            set { fView = value; }
        }

        public GridColumnInfo[] Infos
        {
            get { return fInfos; }
            set { fInfos = value; }
        }

        #endregion
    }

    #region

    public class GridColumnInfo
    {
        #region Constructors

        public GridColumnInfo()
        {
        }

        public GridColumnInfo(string aName, int aWidth, bool aVisible)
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
