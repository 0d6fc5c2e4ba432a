/*
 * Orders list view items by one column's text with a case- and culture-sensitive string compare;
 * the constructor without arguments sorts by column 0.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace HostDotNETManager
{
	public class ListViewItemComparer : IComparer
	{
		private int col;
		public ListViewItemComparer(int column)
		{
			col = column;
		}
		public ListViewItemComparer()
		{
			col = 0;
		}
		public virtual int Compare(object x_, object y_)
		{
			ListViewItem x = (ListViewItem)x_;
			ListViewItem y = (ListViewItem)y_;
			return String.Compare(x.SubItems[col].Text, y.SubItems[col].Text);
		}
	}
}
