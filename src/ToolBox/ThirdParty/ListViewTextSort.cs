/*
 * Sorts ListView items by the text of one subitem column, with the column and direction fixed when
 * the sorter is built. Compare handles blank texts itself and hands non-empty pairs to the
 * overridable OnCompare. For descending order it flips the sign of the result.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace Daldevel.ToolBox.ThirdParty
{
    class ListViewTextSort : IComparer
    {
        int m_column;
        bool m_ascending;

        public ListViewTextSort(int sortColumn, bool ascending)
        {
            m_column = sortColumn;
            m_ascending = ascending;
        }

        public int Compare(object lhs, object rhs)
        {
            ListViewItem left = lhs as ListViewItem;
            ListViewItem right = rhs as ListViewItem;

            if (left == null || right == null)
            {
                return 0;
            }

            ListViewItem.ListViewSubItemCollection leftItem = left.SubItems;
            ListViewItem.ListViewSubItemCollection rightItem = right.SubItems;
            // An item with too few subitems counts as blank. For example, column 2 on an item with
            // only two subitems gives an empty string.
            string leftValue = (leftItem.Count > m_column) ? leftItem[m_column].Text : String.Empty;
            string rightValue = (rightItem.Count > m_column) ? rightItem[m_column].Text : String.Empty;
            int res;

            // Blank texts never reach OnCompare, so an override that parses numbers never sees an
            // empty string. An empty value sorts before any non-empty one.
            if (leftValue.Length == 0 || rightValue.Length == 0)
            {
                res = leftValue.CompareTo(rightValue);
            }
            else
            {
                res = OnCompare(leftValue, rightValue);
            }

            if (!m_ascending)
            {
                res = -res;
            }

            return res;
        }

        /// <summary>
        /// This is the override point for custom orderings; by default it uses a case-sensitive
        /// culture comparison.
        /// </summary>
        protected virtual int OnCompare(string lhs, string rhs)
        {
            return string.Compare(lhs, rhs, false);
        }
    }
}
