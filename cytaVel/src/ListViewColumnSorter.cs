/*
 * Compares two ListViewItems by the text in column SortColumn, ignoring case in the current
 * culture, and negates the result for descending order. A list view uses it as its item sorter.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace cytaVel
{
    /// <summary>
    /// Sorts list view items by the text of one column (sub-item), ascending or descending.
    /// </summary>
    public class ListViewColumnSorter : IComparer
    {
        private int _SortColumn = 0;
        private SortOrder _Order = SortOrder.None;

        public int SortColumn
        {
            get { return this._SortColumn; }
            set { this._SortColumn = value; }
        }

        public SortOrder Order
        {
            get { return this._Order; }
            set { this._Order = value; }
        }

        public int Compare(object x, object y)
        {
            ListViewItem itemX = x as ListViewItem;
            ListViewItem itemY = y as ListViewItem;
            // When either object is not a ListViewItem, or when the order is None, the items
            // compare as equal and the list is left unsorted.
            if ((itemX == null) || (itemY == null) || (this._Order == SortOrder.None))
            {
                return 0;
            }

            int result = string.Compare(this._GetText(itemX), this._GetText(itemY), StringComparison.CurrentCultureIgnoreCase);
            return this._Order == SortOrder.Ascending ? result : -result;
        }

        private string _GetText(ListViewItem item)
        {
            // An item with fewer sub-items than the column index sorts as empty text, so ascending
            // order puts it ahead of every item with text.
            if (this._SortColumn < item.SubItems.Count)
            {
                return item.SubItems[this._SortColumn].Text;
            }
            return "";
        }
    }
}
