/*
 * Backs a commissioning screen where the user maps grid ECG rows to device ECGs and groups by drag
 * and drop, switches or blinks lights, and runs long device operations. Preview mouse handlers on
 * the grid and both tree views record a press point and start a blocking drag once the pointer
 * travels far enough. The payload is a DragInfo naming its source control, and each target's
 * DragEnter, DragOver and Drop handlers use that source and the item type to choose between
 * assign, unassign, link or unlink. Restore, replace, import, export, commissioning, install, sync
 * and status run on a ProgressTask with the DeviceWrapper as argument; the view is disabled until
 * BackgroundWork_Completed. Switch commands build an ETSParameters.CommandProp and send it through
 * the DeviceWrapper, gated by CanExecute checks on busy state and connection.
 */
namespace Dali.DcaApp
{
   using System;
   using System.Collections;
   using System.ComponentModel;
   using System.Windows;
   using System.Windows.Controls;
   using System.Windows.Controls.Primitives;
   using System.Windows.Input;
   using System.Windows.Media;
   using Melvaria.Dali.DcaApp;
   using Microsoft.Win32;

   public partial class CommissioningView : System.Windows.Controls.UserControl
   {
      /// <summary>
      /// Routed commands for the markup to bind; each is created with no modifier and no key, so
      /// none has a keyboard shortcut and they fire only from controls or menus. The matching
      /// _Execute and _CanExecute methods below hold their behaviour.
      /// </summary>
      public static readonly Command CmdExport = Command.Create("CmdExport", ModifierKeys.None, Key.None);
      public static readonly Command CmdImport = Command.Create("CmdImport", ModifierKeys.None, Key.None);
      public static readonly Command CmdBroadcast = Command.Create("CmdBroadcast", ModifierKeys.None, Key.None);
      public static readonly Command CmdSwitchEcg = Command.Create("CmdSwitchEcg", ModifierKeys.None, Key.None);
      public static readonly Command CmdSwitchGroup = Command.Create("CmdSwitchGroup", ModifierKeys.None, Key.None);
      public static readonly Command CmdUnlinkEcg = Command.Create("CmdUnlinkEcg", ModifierKeys.None, Key.None);
      public static readonly Command CmdDeleteEcg = Command.Create("CmdDeleteEcg", ModifierKeys.None, Key.None);
      public static readonly Command CmdConverterInhibit = Command.Create("CmdConverterInhibit", ModifierKeys.None, Key.None);

      /// <summary>
      /// Screen position where the last left or right press happened; a drag starts only once the
      /// pointer moves beyond the system drag distance from here.
      /// </summary>
      private Point mStartPoint;
      /// <summary>
      /// True only while a DoDragDrop call started here is running. DoDragDrop blocks until the
      /// drop ends, so the flag covers the whole drag, keeps Ctrl_PreviewMouseMove from starting a
      /// nested drag, and makes DataGrid_BeginEdit cancel cell edits.
      /// </summary>
      private bool mIsDragging = false;
      /// <summary>
      /// The grid row whose details pane is open, or null. At most one row is kept open because
      /// each double-click and each grid drag start collapses this row first.
      /// </summary>
      private DataGridRow mVisibleDetailRow = null;

      public CommissioningView()
      {
         this.InitializeComponent();

         // Setup is deferred to Loaded because Parent is still null in the constructor.
         this.Loaded += new RoutedEventHandler(CommissioningView_Loaded);
      }

      private void CommissioningView_Loaded(Object sender, RoutedEventArgs e)
      {
         // Sizing the view to the ScrollViewer viewport makes it fill the visible area instead of
         // growing to its content; the size is taken at load time.
         if (this.Parent != null && this.Parent is ScrollViewer)
         {
            this.Width = (this.Parent as ScrollViewer).ViewportWidth;
            this.Height = (this.Parent as ScrollViewer).ViewportHeight;
         }
         // Without a context the view falls back to the active device of the owning dialog's view
         // model; the handlers below read DataContext as a DeviceWrapper.
         if (DataContext == null)
         {
            DataContext = ((Parent as MainDialog).DataContext as DaliDcaVM).ActiveDevice;
         }

         // Both buttons record the press point so either can start a drag; a right-button drag
         // later allows Move as well as Copy.
         dataGrid1.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseButtonDown;
         dataGrid1.PreviewMouseRightButtonDown += Ctrl_PreviewMouseButtonDown;
         dataGrid1.PreviewMouseMove += Ctrl_PreviewMouseMove;
         dataGrid1.DragOver += DataGrid_DragOver;
         dataGrid1.Drop += DataGrid_Drop;
         dataGrid1.ContextMenuOpening += DataGrid1_ContextMenuOpening;

         treeViewGroups.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseButtonDown;
         treeViewGroups.PreviewMouseRightButtonDown += Ctrl_PreviewMouseButtonDown;
         treeViewGroups.PreviewMouseMove += Ctrl_PreviewMouseMove;
         treeViewGroups.DragEnter += TreeViewGroups_DragEnter;
         treeViewGroups.DragOver += TreeViewGroups_DragOver;
         treeViewGroups.Drop += TreeViewGroups_Drop;

         treeViewDeviceItems.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseButtonDown;
         treeViewDeviceItems.PreviewMouseRightButtonDown += Ctrl_PreviewMouseButtonDown;
         // A second right-button handler on the device tree selects the item under the pointer, so
         // the context menu and Treeview_StartDrag act on the clicked item rather than an earlier
         // selection.
         treeViewDeviceItems.PreviewMouseRightButtonDown += TreeViewDeviceItems_PreviewMouseRightButtonDown;
         treeViewDeviceItems.PreviewMouseMove += Ctrl_PreviewMouseMove;
         treeViewDeviceItems.DragEnter += TreeViewDeviceItems_DragEnter;
         treeViewDeviceItems.DragOver += TreeViewDeviceItems_DragOver;
         treeViewDeviceItems.Drop += TreeViewDeviceItems_Drop;
         treeViewDeviceItems.ContextMenuOpening += TreeViewDeviceItems_ContextMenuOpening;

         
         // The index is set before subscribing, so this initial selection does not send a blink
         // command to the device.
         cbAutoBlink.SelectedIndex = 0;
         cbAutoBlink.SelectionChanged += CbAutoBlink_SelectionChanged;

         Command.RegisterBindings(this);
      }

      /// <summary>
      /// A TreeView does not select on right click by itself; this walks up from the clicked visual
      /// to its TreeViewItem, then focuses and selects it. Clicks outside any item change nothing.
      /// </summary>
      private void TreeViewDeviceItems_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
      {
         var item = WpfUtils.FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);

         if (item != null)
         {
            item.Focus();
            item.IsSelected = true;
         }
      }

      /// <summary>
      /// The grid accepts only drags from either tree view, shown as Move; every other drag,
      /// including rows dragged within the grid, shows None. Handled is set only when the data
      /// carries a DragInfo.
      /// </summary>
      private void DataGrid_DragOver(object sender, DragEventArgs e)
      {
         e.Effects = DragDropEffects.None;
         if (e.Data.GetDataPresent(typeof(DragInfo)))
         {
            DragInfo infos = e.Data.GetData(typeof(DragInfo)) as DragInfo;
            if (infos.Src == treeViewDeviceItems || infos.Src == treeViewGroups)
            {
               e.Effects = DragDropEffects.Move;
            }
            e.Handled = true;
         }
      }

      /// <summary>
      /// Builds the drag payload from the grid's selection and runs the blocking drag; with no row
      /// selected nothing happens and the event is not marked handled.
      /// </summary>
      private void DataGrid_StartDrag(DataGrid theSender, MouseEventArgs e)
      {
         mIsDragging = true;
         try
         {
            if (theSender.SelectedItems.Count > 0)
            {
               // With several rows selected the payload carries the SelectedItems list and its
               // count, so drop targets receive an IEnumerable; with one row it carries the single
               // item and the default count. Example: three selected rows give DraggedItem = the
               // list and Count = 3.
               DataObject dragData = theSender.SelectedItems.Count > 1 ? new DataObject(new DragInfo(theSender.SelectedItems, theSender, theSender.SelectedItems.Count)) : new DataObject(new DragInfo(theSender.SelectedItem, theSender));

               if (dragData != null)
               {
                  // An open details pane is closed first so it does not stay expanded while rows
                  // are being dragged.
                  if(mVisibleDetailRow != null)
                  {
                     mVisibleDetailRow.DetailsVisibility = Visibility.Collapsed;
                     mVisibleDetailRow = null;
                  }
                  // Right-button drags allow Move or Copy; left-button drags allow Copy only.
                  DragDrop.DoDragDrop(theSender, dragData, (e.RightButton == MouseButtonState.Pressed) ? DragDropEffects.Move | DragDropEffects.Copy : DragDropEffects.Copy);
               }
               e.Handled = true;
            }

         }
         finally
         {
            mIsDragging = false;
         }
      }

      /// <summary>
      /// Dropping on the grid: a drag from the groups tree unlinks ECGs from their group, while a
      /// drag from elsewhere onto a row assigns the dragged device ECG to that row's ECG.
      /// </summary>
      private void DataGrid_Drop(object sender, DragEventArgs e)
      {
         if (e.Data.GetDataPresent(typeof(DragInfo)))
         {
            DragInfo infos = e.Data.GetData(typeof(DragInfo)) as DragInfo;
            if (infos != null)
            {
               DeviceWrapper device = DataContext as DeviceWrapper;
               // A single ECG is unlinked directly; a dragged Group unlinks every ECG listed in
               // its ECGs collection.
               if (infos.Src == treeViewGroups)
               {
                  if (infos.DraggedItem is ECG)
                  {
                     device.UnlinkGroup(infos.DraggedItem as ECG);
                  }
                  else if (infos.DraggedItem is Group)
                  {
                     foreach (ECG ecg in (infos.DraggedItem as Group).ECGs)
                     {
                        device.UnlinkGroup(ecg);
                     }
                  }
               }
               else
               {
                  // The drop point is hit-tested against the grid to find the row under the
                  // pointer; a drop outside any row changes nothing apart from marking the event
                  // handled.
                  Point hitPoint = e.GetPosition(sender as DataGrid);
                  HitTestResult result = VisualTreeHelper.HitTest(sender as DataGrid, hitPoint);

                  DataGridRow item = WpfUtils.FindAncestor<DataGridRow>(result.VisualHit);
                  if (item != null)
                  {
                     ECG ecg = item.DataContext as ECG;

                     if (ecg != null)
                     {
                        // Drags from outside the grid always continue; a drag that began in the
                        // grid continues only when dropped on its own row. Assignment then also
                        // requires the dragged item to be a DevECG.
                        if (infos.Src != dataGrid1 || ecg == infos.DraggedItem)
                        {
                           DevECG light = infos.DraggedItem as DevECG;
                           if (light != null)
                           {
                              device.AssignEcg(ecg, light);
                              // After assigning from the device tree, with auto-blink at index 1
                              // and no items left in the device tree, mode 4 is sent to the light
                              // just assigned.
                              if (infos.Src == treeViewDeviceItems && cbAutoBlink.SelectedIndex == 1 && treeViewDeviceItems.Items.Count == 0)
                              {
                                 SwitchLight(4, light);
                              }
                           }
                        }
                        // The target row becomes selected even when nothing was assigned.
                        dataGrid1.SelectedItem = ecg;
                     }
                  }
               }
            }
            e.Handled = true;
         }
      }

      /// <summary>
      /// The grid and the device tree share one ContextMenu resource, so each opening must set its
      /// last two items again. Here the second-to-last item shows only when the selected ECG has a
      /// group, and the last is always hidden. With no selection, Handled keeps the menu from
      /// opening.
      /// </summary>
      private void DataGrid1_ContextMenuOpening(object sender, ContextMenuEventArgs e)
      {
         if (dataGrid1.SelectedItem != null)
         {
            ECG ecg = dataGrid1.SelectedItem as ECG;
            var ecgContextMenu = Resources["ecgContextMenu"] as ContextMenu;
            (ecgContextMenu.Items[ecgContextMenu.Items.Count - 2] as MenuItem).Visibility = ecg.HasGroup ? Visibility.Visible : Visibility.Collapsed;
            (ecgContextMenu.Items[ecgContextMenu.Items.Count - 1] as MenuItem).Visibility = Visibility.Collapsed;
         }
         else
         {
            e.Handled = true;
         }
      }

      /// <summary>
      /// Toggles a row's details pane. Trace: a first double-click on assigned row A collapses any
      /// open row, opens A and stores it. A second double-click on A collapses it and clears the
      /// field. Unassigned ECGs never open details, but a double-click on one still closes the open
      /// pane.
      /// </summary>
      private void DataGridRow_DblClicked(object sender, MouseButtonEventArgs e)
      {
         var item = dataGrid1.SelectedItem as ECG;
         if (item != null)
         {
            if (mVisibleDetailRow != null)
            {
               mVisibleDetailRow.DetailsVisibility = Visibility.Collapsed;
            }

            if (item.IsAssigned)
            {
               var clickedRow = sender as DataGridRow;
               if (mVisibleDetailRow != clickedRow)
               {
                  clickedRow.DetailsVisibility = Visibility.Visible;
                  mVisibleDetailRow = clickedRow;
               }
               else
               {
                  mVisibleDetailRow = null;
               }
            }
            else
            {
               mVisibleDetailRow = null;
            }
         }
      }

      /// <summary>
      /// When a cell gains focus and holds a Control, the grid enters edit mode and focus moves
      /// into that control, so a single click is enough to start editing.
      /// </summary>
      private void DataGrid_CellGotFocus(object sender, RoutedEventArgs e)
      {
         if (e.OriginalSource is DataGridCell)
         {
            var control = WpfUtils.GetFirstVisualChild<Control>(e.OriginalSource as DataGridCell);
            if (control != null)
            {
               (sender as DataGrid).BeginEdit(e);
               control.Focus();
            }
         }
      }

      /// <summary>
      /// Both this position and the one in Ctrl_PreviewMouseMove come from GetPosition(null), so
      /// they share one reference and their difference is the pointer's travel.
      /// </summary>
      private void Ctrl_PreviewMouseButtonDown(object sender, MouseButtonEventArgs e)
      {
         mStartPoint = e.GetPosition(null);
      }

      /// <summary>
      /// Starts a drag from the grid or either tree view once a held button moves past the system
      /// minimum drag distance. Nothing starts while a cell is being edited or a drag is already
      /// running.
      /// </summary>
      private void Ctrl_PreviewMouseMove(object sender, MouseEventArgs e)
      {
         if (!IsEditing && !mIsDragging)
         {
            if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
            {
               // Presses on scrollbar parts or on the scroll viewer itself are ignored, so
               // scrolling never turns into a drag.
               if (e.OriginalSource is Thumb || e.OriginalSource is ScrollViewer || e.OriginalSource is Track || e.OriginalSource is RepeatButton)
               {
                  return;
               }

               // Travel beyond MinimumHorizontalDragDistance on X or MinimumVerticalDragDistance
               // on Y is enough on its own; both axes need not exceed their limits.
               Point position = e.GetPosition(null);
               if (Math.Abs(position.X - mStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(position.Y - mStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
               {
                  // The pointer is hit-tested inside the sender, so a drag starts only over an
                  // actual tree item or grid row and not over empty space.
                  Point hitPoint = e.GetPosition(sender as IInputElement);
                  HitTestResult result = VisualTreeHelper.HitTest(sender as Visual, hitPoint);
                  if (result != null && result.VisualHit != null)
                  {
                     if (sender is TreeView)
                     {
                        var item = WpfUtils.FindAncestor<TreeViewItem>(result.VisualHit);
                        if (item != null)
                        {
                           Treeview_StartDrag(sender as TreeView, e);
                           e.Handled = true;
                        }
                     }
                     else if (sender is DataGrid)
                     {
                        var row = WpfUtils.FindAncestor<DataGridRow>(result.VisualHit);
                        if (row != null)
                        {
                           DataGrid_StartDrag(sender as DataGrid, e);
                           e.Handled = true;
                        }
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// Drags the tree's currently selected item, not necessarily the item under the pointer. On
      /// the device tree a right press selects the clicked item first; otherwise the selection
      /// comes from normal click selection.
      /// </summary>
      private void Treeview_StartDrag(TreeView theSender, MouseEventArgs e)
      {
         mIsDragging = true;
         try
         {
            object selectedItem = theSender.SelectedItem;
            if (selectedItem != null)
            {
               DataObject dragData = new DataObject(new DragInfo(selectedItem, theSender));

               if (dragData != null)
               {
                  // Uses the same allowed effects as the grid drag. The call blocks until the drop
                  // finishes, after which finally clears mIsDragging.
                  DragDrop.DoDragDrop(theSender, dragData, (e.RightButton == MouseButtonState.Pressed) ? DragDropEffects.Move | DragDropEffects.Copy : DragDropEffects.Copy);
               }
               e.Handled = true;
            }
         }
         finally
         {
            mIsDragging = false;
         }
      }

      /// <summary>
      /// The groups tree accepts drags from the grid or from itself as Move and refuses all others.
      /// </summary>
      private void TreeViewGroups_DragEnter(object sender, DragEventArgs e)
      {
         if (e.Data.GetDataPresent(typeof(DragInfo)))
         {
            DragInfo infos = e.Data.GetData(typeof(DragInfo)) as DragInfo;
            if (infos.Src == dataGrid1 || infos.Src == sender)
            {
               e.Effects = DragDropEffects.Move;
            }
            else
            {
               e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
         }
      }

      /// <summary>
      /// As the pointer moves, device-tree items and whole groups dragged within the groups tree
      /// are refused; other drags keep the effect already in e.Effects. Exceptions while reading
      /// the payload are swallowed so the drag goes on.
      /// </summary>
      private void TreeViewGroups_DragOver(object sender, DragEventArgs e)
      {
         try
         {
            if (e.Data.GetDataPresent(typeof(DragInfo)))
            {
               DragInfo infos = e.Data.GetData(typeof(DragInfo)) as DragInfo;
               if (infos.Src == treeViewDeviceItems || (infos.Src == treeViewGroups && infos.DraggedItem is Group))
               {
                  e.Effects = DragDropEffects.None;
               }
               e.Handled = true;
            }
         }
         catch (Exception)
         { }
      }

      /// <summary>
      /// A drop on a group node adds the dragged ECG, or each ECG in a dragged list, to that group.
      /// A drop on an ECG node adds them to that ECG's group. Non-ECG entries in a list are
      /// skipped, and a drop off any node does nothing.
      /// </summary>
      private void TreeViewGroups_Drop(object sender, DragEventArgs e)
      {
         if (e.Data.GetDataPresent(typeof(DragInfo)))
         {
            DragInfo infos = e.Data.GetData(typeof(DragInfo)) as DragInfo;
            Point hitPoint = e.GetPosition(sender as TreeView);
            HitTestResult result = VisualTreeHelper.HitTest(sender as TreeView, hitPoint);

            TreeViewItem item = WpfUtils.FindAncestor<TreeViewItem>(result.VisualHit);
            if (item != null)
            {
               ControllerItem ctrlItem = item.DataContext as ControllerItem;
               if (ctrlItem != null)
               {
                  if (ctrlItem is Group)
                  {
                     // A multi-row drag from the grid arrives here as the SelectedItems list, so
                     // each entry is checked on its own.
                     if (infos.DraggedItem is IEnumerable)
                     {
                        foreach (var dragItem in (infos.DraggedItem as IEnumerable))
                        {
                           if (dragItem is ECG)
                           {
                              (ctrlItem as Group).AddECG(dragItem as ECG);
                           }
                        }
                     }
                     else if (infos.DraggedItem is ECG)
                     {
                        (ctrlItem as Group).AddECG(infos.DraggedItem as ECG);
                     }
                  }
                  else if (ctrlItem is ECG)
                  {
                     // A drop on an ECG node is handled like a drop on that ECG's Group.
                     if (infos.DraggedItem is IEnumerable)
                     {
                        foreach (var dragItem in (infos.DraggedItem as IEnumerable))
                        {
                           if (dragItem is ECG)
                           {
                              (ctrlItem as ECG).Group.AddECG(dragItem as ECG);
                           }
                        }
                     }
                     else if (infos.DraggedItem is ECG)
                     {
                        (ctrlItem as ECG).Group.AddECG(infos.DraggedItem as ECG);
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// Mirrors the grid's handler for the shared menu: the second-to-last item is always hidden
      /// and the last always shown. With nothing selected the menu is suppressed.
      /// </summary>
      private void TreeViewDeviceItems_ContextMenuOpening(object sender, ContextMenuEventArgs e)
      {
         if (treeViewDeviceItems.SelectedItem != null)
         {
            var ecgContextMenu = Resources["ecgContextMenu"] as ContextMenu;
            (ecgContextMenu.Items[ecgContextMenu.Items.Count - 2] as MenuItem).Visibility = Visibility.Collapsed;
            (ecgContextMenu.Items[ecgContextMenu.Items.Count - 1] as MenuItem).Visibility = Visibility.Visible;
         }
         else
         {
            e.Handled = true;
         }
      }

      /// <summary>
      /// The device tree accepts only an ECG that is already assigned, shown as Move, so dropping
      /// it here undoes the assignment.
      /// </summary>
      private void TreeViewDeviceItems_DragEnter(object sender, DragEventArgs e)
      {
         e.Effects = DragDropEffects.None;
         if (e.Data.GetDataPresent(typeof(DragInfo)))
         {
            DragInfo infos = e.Data.GetData(typeof(DragInfo)) as DragInfo;
            if (infos.DraggedItem is ECG)
            {
               ECG ecg = infos.DraggedItem as ECG;

               if (ecg != null && ecg.IsAssigned)
               {
                  e.Effects = DragDropEffects.Move;
               }
            }
            e.Handled = true;
         }
      }

      /// <summary>
      /// As the pointer moves, drags from either tree and drags of unassigned ECGs are refused;
      /// exceptions are swallowed as in the groups tree.
      /// </summary>
      private void TreeViewDeviceItems_DragOver(object sender, DragEventArgs e)
      {
         try
         {
            if (e.Data.GetDataPresent(typeof(DragInfo)))
            {
               DragInfo infos = e.Data.GetData(typeof(DragInfo)) as DragInfo;
               if (infos.Src == treeViewDeviceItems || infos.Src == treeViewGroups || (infos.DraggedItem is ECG && !(infos.DraggedItem as ECG).IsAssigned))
               {
                  e.Effects = DragDropEffects.None;
               }
               e.Handled = true;
            }
         }
         catch (Exception)
         { }
      }

      /// <summary>
      /// Any ECG dropped here is passed to UnassignEcg; other payloads are ignored and the event is
      /// left unhandled.
      /// </summary>
      private void TreeViewDeviceItems_Drop(object sender, DragEventArgs e)
      {
         if (e.Data.GetDataPresent(typeof(DragInfo)))
         {
            DragInfo infos = e.Data.GetData(typeof(DragInfo)) as DragInfo;
            if (infos.DraggedItem is ECG)
            {
               ECG ecg = infos.DraggedItem as ECG;
               if (ecg != null)
               {
                  (DataContext as DeviceWrapper).UnassignEcg(ecg);
               }
            }
         }
      }

      /// <summary>
      /// When auto-blink is on (index above 0), selecting a device ECG in this tree sends mode 2
      /// for it; selecting a non-DevECG item sends nothing.
      /// </summary>
      private void TreeViewDeviceItems_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
      {
         if (sender == treeViewDeviceItems && treeViewDeviceItems.SelectedItem != null)
         {
            DevECG selectedEcg = treeViewDeviceItems.SelectedItem as DevECG;
            if (selectedEcg != null && cbAutoBlink.SelectedIndex > 0)
            {
               SwitchLight(2, selectedEcg);
            }
         }
      }

      /// <summary>
      /// Changing the auto-blink choice re-sends for the selected device ECG: index 0 sends mode 4
      /// and any other index sends mode 2 (see SwitchLight for what each builds). Handled stops
      /// SelectionChanged from bubbling on to parent elements.
      /// </summary>
      private void CbAutoBlink_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         if (treeViewDeviceItems.SelectedItem != null)
         {
            DevECG selectedEcg = treeViewDeviceItems.SelectedItem as DevECG;
            if (selectedEcg != null)
            {
               if (cbAutoBlink.SelectedIndex == 0)
                  SwitchLight(4, selectedEcg);
               else
                  SwitchLight(2, selectedEcg);
            }
         }
         e.Handled = true;
      }

      /// <summary>
      /// After OK on the warning, restore runs on a ProgressTask that reports to the active UI's
      /// view model. The device goes in as the worker argument because DataContext is a dependency
      /// property and may only be read on the UI thread.
      /// </summary>
      private void RestoreMenuItem_Click(object sender, RoutedEventArgs e)
      {
         if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), Localization.XmlLangDictionary.Get("MSGBOX_TEXT_CONFIRM", "All device data will be overwritten! \nAre you sure?"), Localization.XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
         {
            ProgressTask currentTask = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
            // The worker's sender is cast to IProgressIndicator, so log lines and progress go
            // through the task itself.
            currentTask.DoWork += (object worker, DoWorkEventArgs param) =>
            {
               DeviceWrapper device = param.Argument as DeviceWrapper;
               (worker as IProgressIndicator).LogMessage(Localization.XmlLangDictionary.Get("LOG_EXEC_RESTORE", "Restoring device data"));
               device.Restore(worker as IProgressIndicator);
            };
            // The completed handler is attached before RunWorkerAsync so it is in place when the
            // work ends; it shows any error and re-enables the view.
            currentTask.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
            currentTask.RunWorkerAsync(DataContext);
            // The whole view stays disabled while the task runs, so no second operation can start;
            // only BackgroundWork_Completed turns it back on.
            IsEnabled = false;
         }
      }

      /// <summary>
      /// Same flow as restore, running EasyReplace on the device instead.
      /// </summary>
      private void ReplaceMenuItem_Click(object sender, RoutedEventArgs e)
      {
         if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), Localization.XmlLangDictionary.Get("MSGBOX_REPLACE_CONFIRM", "Easy Replace will search for replaceable DALI devices! \nAre you sure?"), Localization.XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
         {
            ProgressTask currentTask = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
            currentTask.DoWork += (object worker, DoWorkEventArgs param) =>
            {
               DeviceWrapper device = param.Argument as DeviceWrapper;
               (worker as IProgressIndicator).LogMessage(Localization.XmlLangDictionary.Get("LOG_EXEC_RESTORE", "Replacing device data"));
               device.EasyReplace(worker as IProgressIndicator);
            };
            currentTask.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
            currentTask.RunWorkerAsync(DataContext);
            IsEnabled = false;
         }
      }

      /// <summary>
      /// Asks for confirmation first, then for a file; cancelling either dialog, or getting an
      /// empty file name, leaves the device data unchanged.
      /// </summary>
      private void ImportMenuItem_Click(object sender, RoutedEventArgs e)
      {
         if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), Localization.XmlLangDictionary.Get("MSGBOX_TEXT_CONFIRM", "All data will be overridden! \nAre you sure?"), Localization.XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
         {
            // Configure open file dialog box
            var openDialog = new Microsoft.Win32.OpenFileDialog();
            openDialog.Title = Localization.XmlLangDictionary.Get("DIALOG_IMPORT_TITLE", "Import");
            openDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*"; // Filter files by extension
            openDialog.FilterIndex = 1;

            var result = openDialog.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit true counts as a chosen file.
            if (result.HasValue && result.Value == true && !String.IsNullOrEmpty(openDialog.FileName))
            {
               ProgressTask currentTask = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
               currentTask.DoWork += (object worker, DoWorkEventArgs param) =>
               {
                  DeviceWrapper device = param.Argument as DeviceWrapper;

                  // Load xml into document
                  var xDoc = new System.Xml.XmlDocument();
                  // A null resolver stops XmlDocument from fetching external DTDs or entities
                  // while loading the file.
                  xDoc.XmlResolver = null;
                  xDoc.Load(openDialog.FileName);
                  // Load or parse errors thrown here are not caught in the worker and reach
                  // BackgroundWork_Completed as e.Error.
                  device.Initialize(xDoc.DocumentElement, worker as IProgressIndicator);
               };
               currentTask.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
               currentTask.RunWorkerAsync(DataContext);
               IsEnabled = false;
            }
         }
      }

      /// <summary>
      /// Follows the import flow with a save dialog; Serialize builds the document on the worker
      /// thread, and the result is written straight to the chosen file.
      /// </summary>
      private void ExportMenuItem_Click(object sender, RoutedEventArgs e)
      {
         if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), Localization.XmlLangDictionary.Get("MSGBOX_TEXT_CONFIRM", "All data will be overridden! \nAre you sure?"), Localization.XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
         {
            // Configure save file dialog
            var saveDialog = new Microsoft.Win32.SaveFileDialog();
            saveDialog.Title = Localization.XmlLangDictionary.Get("DIALOG_EXPORT_TITLE", "Export");
            saveDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*"; // Filter files by extension
            saveDialog.FilterIndex = 1;

            var result = saveDialog.ShowDialog();
            if (result.HasValue && result.Value == true && !String.IsNullOrEmpty(saveDialog.FileName))
            {
               ProgressTask currentTask = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
               currentTask.DoWork += (object worker, DoWorkEventArgs param) =>
               {
                  DeviceWrapper device = param.Argument as DeviceWrapper;
                  device.Serialize().Save(saveDialog.FileName);
               };
               currentTask.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
               currentTask.RunWorkerAsync(DataContext);
               IsEnabled = false;
            }
         }
      }

      /// <summary>
      /// Runs StartCommissioning in the background; when the context is not a DeviceWrapper the
      /// click is only marked handled.
      /// </summary>
      private void Commissioning_Click(Object sender, RoutedEventArgs e)
      {
         if (DataContext is DeviceWrapper)
         {
            ProgressTask currentTask = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
            currentTask.DoWork += new DoWorkEventHandler(StartCommissioning);
            currentTask.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
            currentTask.RunWorkerAsync(DataContext);
            IsEnabled = false;
         }
         e.Handled = true;
      }

      /// <summary>
      /// A Yes/No prompt comes before NewInstallation; answering No sends nothing and leaves the
      /// view enabled.
      /// </summary>
      private void NewInstallation_Click(Object sender, RoutedEventArgs e)
      {
         if (DataContext is DeviceWrapper)
         {
            if (MessageBox.Show(Localization.XmlLangDictionary.Get("MSGBOX_TEXT_NEWINSTALLATION", "Do you really want to start a New Installation?"), Localization.XmlLangDictionary.Get("MSGBOX_TITLE_NEWINSTALLATION", "New Installation"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
               ProgressTask currentTask = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
               currentTask.DoWork += new DoWorkEventHandler(StartNewInstall);
               currentTask.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
               currentTask.RunWorkerAsync(DataContext);
               IsEnabled = false;
            }
         }
         e.Handled = true;
      }

      /// <summary>
      /// New install, post install and sync require only a device that is not busy; unlike the
      /// switch commands, they do not check IsConnectionAvailable.
      /// </summary>
      private void CmdNewInstall_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
      {
         var device = DataContext as DeviceWrapper;
         e.CanExecute = device != null && !device.IsBusy;
         e.Handled = true;
      }

      /// <summary>
      /// Same flow as NewInstallation_Click with StartPostInstall; this handler does not set
      /// e.Handled.
      /// </summary>
      private void PostInstallation_Click(Object sender, RoutedEventArgs e)
      {
         if (DataContext is DeviceWrapper)
         {
            if (MessageBox.Show(Localization.XmlLangDictionary.Get("MSGBOX_TEXT_POSTINSTALLATION", "Do you really want to start a Post Installation?\nPlease, verify that all ECGs are connected and powered!"), Localization.XmlLangDictionary.Get("MSGBOX_TITLE_POSTINSTALLATION", "Post Installation"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
               ProgressTask currentTask = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
               currentTask.DoWork += new DoWorkEventHandler(StartPostInstall);
               currentTask.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
               currentTask.RunWorkerAsync(DataContext);
               IsEnabled = false;
            }
         }
      }

      private void CmdPostInstall_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
      {
         var device = DataContext as DeviceWrapper;
         e.CanExecute = device != null && !device.IsBusy;
         e.Handled = true;
      }

      /// <summary>
      /// Sync starts without a confirmation prompt.
      /// </summary>
      void Sync_Click(Object sender, RoutedEventArgs e)
      {
         if (DataContext is DeviceWrapper)
         {
            ProgressTask currentTask = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
            currentTask.DoWork += new DoWorkEventHandler(StartSynchronizing);
            currentTask.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
            currentTask.RunWorkerAsync(DataContext);
            IsEnabled = false;
         }
      }

      private void CmdSync_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
      {
         var device = DataContext as DeviceWrapper;
         e.CanExecute = device != null && !device.IsBusy;
         e.Handled = true;
      }

      /// <summary>
      /// Starts GetDeviceStatus without checking DataContext; GetDeviceStatus returns quietly when
      /// its argument is not a DeviceWrapper.
      /// </summary>
      private void StatusMenuItem_Click(object sender, RoutedEventArgs e)
      {
         ProgressTask currentTask = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
         currentTask.DoWork += new DoWorkEventHandler(GetDeviceStatus);
         currentTask.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
         currentTask.RunWorkerAsync(DataContext);
         IsEnabled = false;
      }

      /// <summary>
      /// Reads status over a connection that the using block disposes. Failures are shown through
      /// the progress indicator rather than raised, so BackgroundWork_Completed sees no error.
      /// </summary>
      private void GetDeviceStatus(object sender, DoWorkEventArgs e)
      {
         var device = e.Argument as DeviceWrapper;

         if (device != null)
         {
            try
            {
               using (var connection = device.LConnection)
               {
                  device.UpdateStatusData(connection, sender as IProgressIndicator);
               }
            }
            catch (Exception ex)
            {
               (sender as IProgressIndicator).ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
         }
      }

      /// <summary>
      /// Decides which light a switch command targets: a source bound to the DeviceWrapper itself
      /// uses the grid's selected row, and any other source uses its own bound item.
      /// </summary>
      private void CmdSwitchEcg_Execute(object sender, ExecutedRoutedEventArgs e)
      {
         ControllerItem item = null;

         if ((e.OriginalSource as FrameworkElement).DataContext is DeviceWrapper)
         {
            item = dataGrid1.SelectedItem as ControllerItem;
         }
         else
         {
            item = (e.OriginalSource as FrameworkElement).DataContext as ControllerItem;
         }

         if (item != null)
         {
            // A DevECG is switched directly. An ECG is switched through its DeviceEcg, and only
            // when assigned; anything else ends the handler without setting Handled.
            DevECG light = item as DevECG;
            if (light == null)
            {
               if (item is ECG && (item as ECG).IsAssigned)
               {
                  light = (item as ECG).DeviceEcg;
               }
               else
               {
                  return;
               }
            }

            // The parameter goes through Convert.ToInt32, so a null parameter gives mode 0 and a
            // non-numeric string throws.
            SwitchLight(Convert.ToInt32(e.Parameter), light);
         }
         e.Handled = true;
      }

      /// <summary>
      /// Switching needs a device that is not busy and has an available connection. From the grid
      /// it also needs an assigned selected ECG; from the device tree it needs a selection. Other
      /// sources pass on the device checks alone.
      /// </summary>
      private void CmdSwitchEcg_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         var device = DataContext as DeviceWrapper;
         bool enableCtrl = device != null && !device.IsBusy && device.IsConnectionAvailable;
         if (enableCtrl)
         {
            if (e.OriginalSource == dataGrid1)
            {
               var ecg = dataGrid1.SelectedItem as ECG;
               enableCtrl = ecg != null && ecg.IsAssigned;
            }
            else if (e.OriginalSource == treeViewDeviceItems)
            {
               enableCtrl = treeViewDeviceItems.SelectedItem != null;
            }
         }
         e.CanExecute = enableCtrl;
         e.Handled = true;
      }

      /// <summary>
      /// The group is the command source's bound item; a source bound to anything but a Group
      /// yields null, and SwitchGroup then does nothing.
      /// </summary>
      private void CmdSwitchGroup_Execute(object sender, ExecutedRoutedEventArgs e)
      {
         SwitchGroup(Convert.ToInt32(e.Parameter), (e.OriginalSource as FrameworkElement).DataContext as Group);
         e.Handled = true;
      }

      private void CmdSwitchGroup_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         var device = DataContext as DeviceWrapper;
         e.CanExecute = device != null && !device.IsBusy && device.IsConnectionAvailable;
         e.Handled = true;
      }

      /// <summary>
      /// Addresses all ECGs at once, with the mode taken from the command parameter as in
      /// CmdSwitchEcg_Execute.
      /// </summary>
      private void CmdBroadcast_Execute(object sender, ExecutedRoutedEventArgs e)
      {
         SwitchBroadcast(Convert.ToInt32(e.Parameter));
         e.Handled = true;
      }

      private void CmdBroadcast_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         var device = DataContext as DeviceWrapper;
         e.CanExecute = device != null && !device.IsBusy && device.IsConnectionAvailable; 
         e.Handled = true;
      }

      /// <summary>
      /// Removes the grid's selected ECG from its group; rows without a group are left alone, and
      /// CanExecute below enables the command on the same condition.
      /// </summary>
      private void CmdUnlinkEcg_Execute(object sender, ExecutedRoutedEventArgs e)
      {
         var device = DataContext as DeviceWrapper;
         var ecg = dataGrid1.SelectedItem as ECG;
         if (ecg != null && ecg.HasGroup)
         {
            device.UnlinkGroup(ecg);
         }
         e.Handled = true;
      }

      private void CmdUnlinkEcg_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         var device = DataContext as DeviceWrapper;
         var enableCtrl = device != null && !device.IsBusy;
         if (enableCtrl)
         {
            var ecg = dataGrid1.SelectedItem as ECG;
            enableCtrl = ecg != null && ecg.HasGroup;
         }
         e.CanExecute = enableCtrl;
         e.Handled = true;
      }

      /// <summary>
      /// Deletion first sends RemoveShortAdr with the device ECG's index and removes the ECG from
      /// the model only when SendCommand reports success, so a failed send leaves the tree
      /// unchanged. Exceptions from opening the connection or sending are shown in a message box.
      /// </summary>
      private void CmdDeleteEcg_Execute(object sender, ExecutedRoutedEventArgs e)
      {
         var device = DataContext as DeviceWrapper;
         var deviceEcg = treeViewDeviceItems.SelectedItem as DevECG;
         if (device != null && deviceEcg != null &&
            MessageBox.Show(Localization.XmlLangDictionary.Get("MSGBOX_TEXT_INITIALIZEECG", "Do you really want to delete this ECG?\nAfter initialization the ECG can be found via a new postinstalation only!"), Localization.XmlLangDictionary.Get("MSGBOX_TITLE_INITIALIZEECG", "Initialize ECG"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
         {
            try
            {
               using (var connection = device.LConnection)
               {
                  if (device.SendCommand(new ETSParameters.CommandProp() { Cmd = ETSParameters.DeviceCommand.RemoveShortAdr, Param1 = (byte)deviceEcg.Index, Param2 = 0 }, connection))
                  {
                     device.DeleteDeviceECG(deviceEcg);
                  }
               }
            }
            catch (Exception ex)
            {
               DcaAppMain.Instance.ActiveUI.ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
         }
         e.Handled = true;
      }

      private void CmdDeleteEcg_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         var device = DataContext as DeviceWrapper;
         var enableCtrl = device != null && !device.IsBusy;
         if (enableCtrl)
         {
            enableCtrl = treeViewDeviceItems.SelectedItem is DevECG;
         }
         e.CanExecute = enableCtrl;
         e.Handled = true;
      }
      /// <summary>
      /// Sends ConverterInhibit with both parameters zero over a connection opened just for this
      /// command and disposed afterwards.
      /// </summary>
      private void CmdConverterInhibit_Execute(object sender, ExecutedRoutedEventArgs e)
      {
         var device = DataContext as DeviceWrapper;
         try
         {
            using (var connection = device.LConnection)
            {
               device.SendCommand(new ETSParameters.CommandProp() { Cmd = ETSParameters.DeviceCommand.ConverterInhibit, Param1 = 0, Param2 = 0 }, connection);
            }
         }
         catch (Exception ex)
         {
            DcaAppMain.Instance.ActiveUI.ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
         }
         e.Handled = true;
      }

      private void CmdConverterInhibit_CanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         var device = DataContext as DeviceWrapper;
         e.CanExecute = device != null && !device.IsBusy && device.IsConnectionAvailable;
         e.Handled = true;
      }

      /// <summary>
      /// Runs when any background task of this view ends. An exception thrown by the work is shown
      /// here, and the view is re-enabled in every case, errors included.
      /// </summary>
      private void BackgroundWork_Completed(Object sender, RunWorkerCompletedEventArgs e)
      {
         if (e.Error != null)
         {
            DcaAppMain.Instance.ActiveUI.ShowMessageBox(e.Error.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
         }
         IsEnabled = true;
      }

      /// <summary>
      /// No catch here: exceptions end up in RunWorkerCompleted, which shows them and re-enables
      /// the view.
      /// </summary>
      private void StartCommissioning(Object sender, DoWorkEventArgs e)
      {
         if (e.Argument is DeviceWrapper device)
         {
            using (var connection = device.LConnection)
            {
               device.Commissioning(connection, sender as IProgressIndicator);
            }
         }
      }

      /// <summary>
      /// The device is told to start a new installation, local ECG data is reset with InitEcgs, and
      /// WaitForAnswer then reports found ECGs. Synchronize runs only when WaitForAnswer returns
      /// true, and each step needs the previous one to succeed. Errors are caught and shown here,
      /// so the task ends without e.Error.
      /// </summary>
      private void StartNewInstall(Object sender, DoWorkEventArgs e)
      {
         if (e.Argument is DeviceWrapper device)
         {
            try
            {
               using (var connection = device.LConnection)
               {
                  (sender as IProgressIndicator).LogMessage(Localization.XmlLangDictionary.Get("LOG_EXEC_NEWINSTALL", "Executing new install action"));
                  if (device.SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.NewInstallation, Param1 = 0, Param2 = 0 }, connection))
                  {
                     device.InitEcgs();

                     // The "{0}" placeholder in the progress text is filled in by WaitForAnswer.
                     if (device.WaitForAnswer(connection, 300, sender as IProgressIndicator, Localization.XmlLangDictionary.Get("PROGRESS_FOUNDECG", "Found ECGs...({0})")))
                     {
                        device.Synchronize(connection, sender as IProgressIndicator);
                     }
                  }
               }
            }
            catch (Exception ex)
            {
               (sender as IProgressIndicator).ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
         }
      }

      /// <summary>
      /// Follows the new-install sequence without InitEcgs, so existing ECG data is kept; the
      /// progress text has two placeholders, {1} for found and {0} for removed ECGs.
      /// </summary>
      private void StartPostInstall(Object sender, DoWorkEventArgs e)
      {
         if (e.Argument is DeviceWrapper device)
         {
            try
            {
               using (var connection = device.LConnection)
               {
                  (sender as IProgressIndicator).LogMessage(Localization.XmlLangDictionary.Get("LOG_EXEC_POSTINSTALL", "Executing new post-install action"));
                  if (device.SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.PostInstallation, Param1 = 0, Param2 = 0 }, connection))
                  {
                     if (device.WaitForAnswer(connection, 300, sender as IProgressIndicator, Localization.XmlLangDictionary.Get("PROGRESS_FOUNDECGPOST", "Found ECGs...({1})/Removed ECGs...({0})")))
                     {
                        device.Synchronize(connection, sender as IProgressIndicator);
                     }
                  }
               }
            }
            catch (Exception ex)
            {
               (sender as IProgressIndicator).ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
         }
      }

      private void StartSynchronizing(Object sender, DoWorkEventArgs e)
      {
         if (e.Argument is DeviceWrapper device)
         {
            // Any exception is replaced by a fixed sync-error message, so the original exception
            // text is not shown.
            try
            {
               using (var connection = device.LConnection)
               {
                  (sender as IProgressIndicator).LogMessage(Localization.XmlLangDictionary.Get("LOG_EXEC_SYNC", "Executing device synchronization action"));
                  device.Synchronize(connection, sender as IProgressIndicator);
               }
            }
            catch (Exception)
            {
               (sender as IProgressIndicator).ShowMessageBox(String.Format(Localization.XmlLangDictionary.Get("MSGBOX_TEXT_SYNCERROR", "Check phy. address")), Localization.XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"), MessageBoxButton.OK, MessageBoxImage.None);
            }
         }
      }

      /// <summary>
      /// Builds one command per light from a mode. Mode 1 sends SetEcgValue with Param2 255; mode 2
      /// sends Blink with bit 0x40 OR-ed into Param1; mode 4 sends Blink with bit 0x80; any other
      /// mode sends SetEcgValue with Param2 0. Example: index 5 in mode 2 gives Param1 5 | 0x40 =
      /// 0x45 (69), and in mode 4 gives 0x85 (133).
      /// </summary>
      private void SwitchLight(int theMode, DevECG light)
      {
         if (light != null)
         {
            var device = DataContext as DeviceWrapper;

            try
            {
               // The byte cast keeps only the low eight bits of the index; for example, 300
               // becomes 44.
               var cmd = new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.SetEcgValue, Param1 = (byte)light.Index, Param2 = 0 };

               if (theMode == 1)
                  cmd.Param2 = 255;
               else if (theMode == 2)
               {
                  cmd.Cmd = ETSParameters.DeviceCommand.Blink;
                  cmd.Param1 |= 0x40; //0100 0000
               }
               else if (theMode == 4)
               {
                  cmd.Cmd = ETSParameters.DeviceCommand.Blink;
                  cmd.Param1 |= 0x80; //1000 0000
               }

               // This overload takes no connection, unlike the background tasks; its exceptions
               // are shown under the sync-error title.
               device.SendCommand(cmd);
            }
            catch (Exception ex)
            {
               DcaAppMain.Instance.ActiveUI.ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
         }
      }

      /// <summary>
      /// Uses the same modes as SwitchLight, applied to SetGroupValue with the group index. Mode 2
      /// sends Blink with Param1 unchanged, and mode 4 ORs in bit 0x80. Example: group 3 gives
      /// Param1 0x83 in mode 4 and 3 in mode 2.
      /// </summary>
      private void SwitchGroup(int theMode, Group theGroup)
      {
         if (theGroup != null)
         {
            var device = DataContext as DeviceWrapper;

            try
            {
               var cmd = new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.SetGroupValue, Param1 = (byte)theGroup.Index, Param2 = 0 };

               if (theMode == 1)
                  cmd.Param2 = 255;
               else if (theMode == 2)
                  cmd.Cmd = ETSParameters.DeviceCommand.Blink;
               else if (theMode == 4)
               {
                  cmd.Cmd = ETSParameters.DeviceCommand.Blink;
                  cmd.Param1 |= 0x80; //1000 0000
               }
               device.SendCommand(cmd);
            }
            catch (Exception ex)
            {
               DcaAppMain.Instance.ActiveUI.ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
         }
      }

      /// <summary>
      /// Broadcast puts the value in Param1, where the light and group commands use Param2. Mode 1
      /// sends SetAllEcg 255, mode 2 Blink 255, mode 3 or higher Blink 128, and mode 0 or below
      /// SetAllEcg 0.
      /// </summary>
      void SwitchBroadcast(int theMode)
      {
         var device = DataContext as DeviceWrapper;

         try
         {
            var cmd = new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.SetAllEcg, Param1 = 0, Param2 = 0 };

            if (theMode == 1)
               cmd.Param1 = 255;
            else if (theMode >= 2)
            {
               cmd.Cmd = ETSParameters.DeviceCommand.Blink;
               cmd.Param1 = (byte)(theMode == 2 ? 255 : 128);
            }

            device.SendCommand(cmd);
         }
         catch (Exception ex)
         {
            DcaAppMain.Instance.ActiveUI.ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"), MessageBoxButton.OK, MessageBoxImage.Error);
         }
      }

      /// <summary>
      /// True between a cell's BeginningEdit and CellEditEnding; Ctrl_PreviewMouseMove checks it so
      /// that pointer moves during an edit never start a drag.
      /// </summary>
      public bool IsEditing
      {
         get;
         set;
      }

      /// <summary>
      /// Editing is refused while a drag runs; otherwise IsEditing stays raised until
      /// DataGrid_EndEdit clears it.
      /// </summary>
      private void DataGrid_BeginEdit(object sender, DataGridBeginningEditEventArgs e)
      {
         e.Cancel = mIsDragging;
         if (!e.Cancel)
         {
            IsEditing = true;
         }
      }

      private void DataGrid_EndEdit(object sender, DataGridCellEditEndingEventArgs e)
      {
         IsEditing = false;
      }

      /// <summary>
      /// Drag payload shared by all three controls: the dragged object (a single item or the grid's
      /// SelectedItems list), the control it came from, which handlers compare by reference to
      /// decide what a drop means, and the number of items it holds.
      /// </summary>
      internal class DragInfo
      {
         public object DraggedItem { get;  }
         public object Src { get; }
         public int Count { get; }
         public DragInfo(object theItem, object theSource, int theCount = 1)
         {
            DraggedItem = theItem;
            Src = theSource;
            Count = theCount;
         }
      }
   }
}
