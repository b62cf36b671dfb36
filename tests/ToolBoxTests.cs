/*
 * Checks ListViewTextSort, which compares ListView rows by the text of one sub-item column,
 * ascending or descending, through both Array.Sort and direct Compare calls.
 */
using System.Windows.Forms;
using Daldevel.ToolBox.ThirdParty;
using Xunit;

namespace Tests
{
    public class ToolBoxTests
    {
        static ListViewItem Row(params string[] texts)
        {
            return new ListViewItem(texts);
        }

        [Fact]
        public void ListViewTextSortOrdersByOneColumn()
        {
            // Column 1 holds b, c, a, so an ascending sort gives rows 3, 1, 2.
            ListViewItem[] rows = { Row("1", "b"), Row("2", "c"), Row("3", "a") };
            System.Array.Sort(rows, new ListViewTextSort(1, true));
            Assert.Equal(new[] { "3", "1", "2" }, System.Array.ConvertAll(rows, r => r.Text));
        }

        [Fact]
        public void ListViewTextSortHandlesDescendingAndEmptyValues()
        {
            ListViewTextSort descending = new ListViewTextSort(1, false);
            // Descending reverses "a" before "b" into a positive result.
            Assert.True(descending.Compare(Row("x", "a"), Row("y", "b")) > 0);
            // A missing sub-item reads as empty, which sorts before any text.
            Assert.True(new ListViewTextSort(1, true).Compare(Row("x"), Row("y", "a")) < 0);
            // Descending also flips the empty-first rule.
            Assert.True(descending.Compare(Row("x"), Row("y", "a")) > 0);
            // A non-item argument compares as equal.
            Assert.Equal(0, descending.Compare("not an item", Row("y")));
        }
    }
}
