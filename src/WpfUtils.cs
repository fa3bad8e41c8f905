using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Dali.DcaApp
{
	#region Class WpfUtils
	/// <summary>
	/// Helpers for the views: visual tree searches and data grid mouse handling.
	/// </summary>
	public static class WpfUtils
	{
		#region Public methods
		/// <summary>
		/// The object itself or its nearest ancestor of type T, walking the visual tree upward; null when none.
		/// </summary>
		public static T FindAncestor<T>(DependencyObject theCurrent) where T : DependencyObject
		{
			while (theCurrent != null && !(theCurrent is T))
			{
				// Text elements (a Run, say) are not visuals: they go up through the logical tree.
				theCurrent = theCurrent is Visual || theCurrent is Visual3D
					? VisualTreeHelper.GetParent(theCurrent)
					: LogicalTreeHelper.GetParent(theCurrent);
			}

			return theCurrent as T;
		}

		/// <summary>
		/// The first descendant of type T (depth first); null when none.
		/// </summary>
		public static T GetFirstVisualChild<T>(DependencyObject theParent) where T : DependencyObject
		{
			if (theParent == null)
			{
				return null;
			}

			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(theParent); i++)
			{
				DependencyObject child = VisualTreeHelper.GetChild(theParent, i);
				T result = child as T ?? GetFirstVisualChild<T>(child);
				if (result != null)
				{
					return result;
				}
			}

			return null;
		}

		/// <summary>
		/// The index of the grid row under the pointer, -1 for none. The position comes from the delegate
		/// (an event's GetPosition), else from Mouse.GetPosition.
		/// </summary>
		public static int GetDataGridRowIndex(DataGrid theGrid, Func<IInputElement, Point> theGetPosition = null)
		{
			Point position = theGetPosition != null ? theGetPosition(theGrid) : Mouse.GetPosition(theGrid);
			var row = FindAncestor<DataGridRow>(theGrid.InputHitTest(position) as DependencyObject);

			return row == null ? -1 : theGrid.ItemContainerGenerator.IndexFromContainer(row);
		}

		/// <summary>
		/// Edit on first click: focuses the cell and selects it (or its row); the DataGrid then
		/// begins editing on the same press unless a button or check box in the cell takes it.
		/// </summary>
		public static void DataCell1ClickEdit(DataGrid theGrid, DataGridCell theCell, MouseButtonEventArgs theArgs)
		{
			if (theCell == null || theCell.IsEditing)
			{
				return;
			}

			if (!theCell.IsFocused)
			{
				theCell.Focus();
			}

			if (theGrid.SelectionUnit != DataGridSelectionUnit.FullRow)
			{
				theCell.IsSelected = true;
			}
			else
			{
				DataGridRow row = FindAncestor<DataGridRow>(theCell);
				if (row != null && !row.IsSelected)
				{
					row.IsSelected = true;
				}
			}
		}
		#endregion Public methods
	}
	#endregion Class WpfUtils
}
