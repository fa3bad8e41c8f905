/*
 * A WPF user control that edits the scenes of one device, which it takes as its DataContext (a
 * DeviceWrapper). Users drag tree items onto the scene grid and drag grid rows back to the tree.
 * Toolbar commands send data to the device on a background ProgressTask. The mouse-down handler
 * records where a drag starts, and the mouse-move handler starts the drag once the pointer passes
 * the system drag threshold; the drop handlers then add or remove SceneItems in the grid's list.
 * Each transfer (download, apply, test) disables the toolbar, and the shared completion handler
 * re-enables it. Handlers and bindings are wired in Loaded, so drag and drop and the commands work
 * only after the control is loaded.
 */
using ColorPicker.Base;
using Dali.DcaApp.Scenes;
using Melvaria.ColorPicker;
using Melvaria.Dali.DcaApp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Converters;

namespace Dali.DcaApp
{
    /// <summary>
    /// Interaction logic for ScenesView.xaml
    /// </summary>
    public partial class ScenesView : UserControl
    {
        #region Commands

        /// <summary>
        /// Commands created by name; CmdColor, CmdApplySettings and CmdDeleteItem each have a
        /// matching _Execute and _CanExecute handler pair further down.
        /// </summary>
        public static readonly Command CmdColor = Command.Create("CmdColor");
        public static readonly Command CmdApplySettings = Command.Create("CmdApplySettings");
        public static readonly Command CmdDeleteItem = Command.Create("CmdDeleteItem");

        #endregion

        #region Ctor

        public ScenesView()
        {
            // Builds the XAML-defined elements (dgScenes, treeViewItems, toolBar) that the Loaded
            // handler and the commands use.
            InitializeComponent();

            // Mouse, drag and command wiring waits for Loaded, when Parent and an inherited
            // DataContext are available.
            this.Loaded += ScenesView_Loaded;
        }

        private void ScenesView_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.Parent != null && Parent is ScrollViewer)
            {
                // Inside a ScrollViewer, the control sizes itself to the viewport so it fills the
                // visible area.
                this.Width = (this.Parent as ScrollViewer).ViewportWidth;
                this.Height = (this.Parent as ScrollViewer).ViewportHeight;
            }

            // Data Context of this user control is a device object...
            if (this.DataContext == null)
            {
                // Without an inherited DataContext, the control falls back to the active device of
                // the parent dialog's view model.
                this.DataContext = ((Parent as MainDialog).DataContext as DaliDcaVM).ActiveDevice;
            }

            // The grid and the tree share the same button-down and move handlers, so both use one
            // start point and one drag threshold; left and right buttons both count.
            dgScenes.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseButtonDown;
            dgScenes.PreviewMouseRightButtonDown += Ctrl_PreviewMouseButtonDown;
            dgScenes.PreviewMouseMove += Ctrl_PreviewMouseMove;
            dgScenes.DragOver += DataGrid_DragOver;
            dgScenes.Drop += DataGrid_Drop;
            dgScenes.ContextMenuOpening += DataGrid_ContextMenuOpening;

            treeViewItems.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseButtonDown;
            treeViewItems.PreviewMouseRightButtonDown += Ctrl_PreviewMouseButtonDown;
            treeViewItems.PreviewMouseMove += Ctrl_PreviewMouseMove;
            treeViewItems.DragEnter += TreeViewItems_DragEnter;
            treeViewItems.Drop += TreeViewItems_Drop;

            // Passes this control to Command.RegisterBindings once all event handlers are
            // attached.
            Command.RegisterBindings(this);
        }

        #endregion

        #region Commands
        private void Scenes_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if ((sender as ComboBox).SelectedItem is Scene)
            {
                // Choosing a different Scene makes WPF query CanExecute again, so toolbar states
                // such as Test and Download follow the new scene.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void TreeViewItems_DragEnter(object sender, DragEventArgs e)
        {
            // The tree accepts only SceneItem data, which comes from a grid row; anything else
            // shows the no-drop cursor.
            if (e.Data.GetDataPresent(typeof(SceneItem)))
                e.Effects = DragDropEffects.Move;
            else
                e.Effects = DragDropEffects.None;

            e.Handled = true;
        }

        private void Ctrl_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // mIsDragging stops a second drag from starting while DoDragDrop is already running
            // inside one of the StartDrag methods.
            if (!mIsDragging && (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed))
            {
                // Presses on scrollbar parts must not start a drag, so moving the thumb or
                // clicking the track scrolls as usual.
                if (e.OriginalSource is System.Windows.Controls.Primitives.Thumb ||
                    e.OriginalSource is ScrollViewer ||
                    e.OriginalSource is System.Windows.Controls.Primitives.Track ||
                    e.OriginalSource is System.Windows.Controls.Primitives.RepeatButton)
                {
                    return;
                }

                // Both points are taken relative to the root (GetPosition(null)). For example,
                // with a threshold of 4 and a move of 3 right and 5 down, the vertical test passes
                // and a drag may begin.
                Vector diff = e.GetPosition(null) - mStartPoint;

                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    var pos = e.GetPosition(sender as IInputElement);
                    // A hit test at the pointer decides what the drag would grab; empty space
                    // returns no element, and nothing starts.
                    HitTestResult result = VisualTreeHelper.HitTest(sender as Visual, pos);
                    if (result != null && result.VisualHit != null)
                    {
                        if (sender is TreeView)
                        {
                            // For the tree, a drag starts only when the pointer is over a
                            // TreeViewItem, not over blank tree area.
                            if (WpfUtils.FindAncestor<TreeViewItem>(result.VisualHit) != null)
                            {
                                TreeViewItems_StartDrag(sender as TreeView, e);
                                e.Handled = true;
                            }
                        }
                        else if (sender is DataGrid)
                        {
                            // For the grid, DataGrid_StartDrag itself finds the row under the
                            // pointer and ignores the gesture when there is none.
                            DataGrid_StartDrag(sender as DataGrid, e);
                        }
                    }
                }
            }
        }

        private void Ctrl_PreviewMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Stores the drag origin used by Ctrl_PreviewMouseMove.
            mStartPoint = e.GetPosition(null);
        }

        private void TreeViewItems_StartDrag(TreeView theSender, MouseEventArgs e)
        {
            // The flag stays set while DoDragDrop blocks, so DataGrid_Drop can tell that the drop
            // comes from a drag this control started. The finally clears it even if the drag
            // throws.
            mIsDragging = true;

            try
            {
                // The drag carries the tree's selected item, not necessarily the item under the
                // pointer.
                object dragData = theSender.SelectedItem;

                if (dragData != null)
                {
                    // The DataObject stores the item under its own type, which is what the Group
                    // and SceneItem checks on the drop targets test for.
                    DataObject data = new DataObject(dragData);
                    if (data != null)
                        DragDrop.DoDragDrop(theSender, data, e.RightButton == MouseButtonState.Pressed ? DragDropEffects.All : DragDropEffects.Move);
                    e.Handled = true;
                }
            }
            finally
            {
                mIsDragging = false;
            }
        }

        private void TreeViewItems_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(SceneItem)))
            {
                // Dropping a grid row on the tree removes that SceneItem from the grid's source
                // list, so dragging out works as a delete.
                SceneItem data = e.Data.GetData(typeof(SceneItem)) as SceneItem;
                (dgScenes.ItemsSource as IList).Remove(data);
            }
        }

        private void DataGrid_StartDrag(object sender, MouseEventArgs e)
        {
            mIsDragging = true;

            try
            {
                // A negative index means no row lies under the pointer, and no drag starts.
                mDraggedRowIndex = WpfUtils.GetDataGridRowIndex(dgScenes, e.GetPosition);
                if (mDraggedRowIndex >= 0)
                {
                    // Selecting the row first makes the dragged row the highlighted one during the
                    // drag.
                    dgScenes.SelectedIndex = mDraggedRowIndex;
                    SceneItem data = dgScenes.Items[mDraggedRowIndex] as SceneItem;
                    if (data != null)
                    {
                        // The grid offers only Move. When the target accepted the drop, the
                        // dragged item is selected again and the event is marked handled.
                        if (DragDrop.DoDragDrop(dgScenes, data, DragDropEffects.Move) != DragDropEffects.None)
                        {
                            dgScenes.SelectedItem = data;
                            e.Handled = true;
                        }
                    }
                }

            }
            finally
            {
                mIsDragging = false;
            }
        }

        private void DataGrid_DragOver(object sender, DragEventArgs e)
        {
            // The grid accepts only Group data from the tree; dragging a grid row over the grid
            // shows no-drop.
            if (e.Data.GetDataPresent(typeof(Group)))
                e.Effects = DragDropEffects.Move;
            else
                e.Effects = DragDropEffects.None;

            e.Handled = true;
        }

        private void DataGrid_Drop(object sender, DragEventArgs e)
        {
            // Drops from outside this control arrive while mIsDragging is false and are ignored,
            // but they are still marked handled.
            if (mIsDragging)
            {
                bool isGroup = e.Data.GetDataPresent(typeof(Group));
                if (isGroup)
                {
                    // Each accepted drop appends a new SceneItem that wraps the dropped Group, so
                    // dropping the same group twice adds two rows.
                    SceneItem newItem = new SceneItem();
                    newItem.Item = isGroup ? e.Data.GetData(typeof(Group)) as ControllerItem : e.Data.GetData(typeof(ECG)) as ControllerItem;
                    (dgScenes.ItemsSource as IList).Add(newItem);

                    // The new row is appended at the end, so the grid scrolls down when a vertical
                    // scrollbar is shown, to keep the row in view.
                    ScrollViewer sv = WpfUtils.GetFirstVisualChild<ScrollViewer>(dgScenes);
                    if (sv.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                        sv.ScrollToEnd();
                }
            }

            e.Handled = true;
        }

        private void DataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Marking the event handled cancels the context menu when WpfUtils reports no row (a
            // negative index), so row actions such as delete appear only over a row.
            e.Handled = WpfUtils.GetDataGridRowIndex(dgScenes) < 0;
        }

        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DataGridCell cell = sender as DataGridCell;
            if (cell != null)
                WpfUtils.DataCell1ClickEdit(dgScenes, cell, e);
        }

        private void CmdColor_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            SceneItem item;

            FrameworkElement fe = e.OriginalSource as FrameworkElement;
            // When the command comes from the grid itself, the item is the selected row; from an
            // element inside a row, it is that element's DataContext.
            if (fe is DataGrid)
                item = (fe as DataGrid).SelectedItem as SceneItem;
            else
                item = fe.DataContext as SceneItem;

            if (item != null)
            {
                // Opens a Windows Forms color picker, owned by this control's window through
                // HwndArg. The color is copied back only on OK, and the form is disposed either
                // way.
                frmColorPicker colorPicker = new frmColorPicker();
                colorPicker.ColorValue = item.ColorValue;
                if (colorPicker.ShowDialog(new HwndArg(this)) == System.Windows.Forms.DialogResult.OK)
                    item.ColorValue = colorPicker.ColorValue;
                colorPicker.Dispose();
            }
            e.Handled = true;
        }

        private void CmdColor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            SceneItem item;

            FrameworkElement fe = e.OriginalSource as FrameworkElement;
            if (fe is DataGrid)
                item = (fe as DataGrid).SelectedItem as SceneItem;
            else
                item = fe.DataContext as SceneItem;

            // The color command is enabled only for an item whose flag is not KeepColor and whose
            // color type is neither None nor below RGB, the same color test ApplySceneSettings
            // uses before it sends a color.
            e.CanExecute = item != null && item.SettingFlag != SettingFlags.KeepColor && item.ColorValue.CurrentType != ColorValueType.None && item.ColorValue.CurrentType >= ColorValueType.RGB;
            e.Handled = true;
        }

        private void SceneExec_Click(object sender, RoutedEventArgs e)
        {
            // Same as CmdExecuteScene_Execute: runs ExecuteSceneTest on a worker with the device
            // as argument and locks the toolbar until completion.
            ProgressTask taskExecCmd = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
            taskExecCmd.DoWork += ExecuteSceneTest;
            taskExecCmd.RunWorkerCompleted += TransmitSceneData_Completed;
            taskExecCmd.RunWorkerAsync(DataContext);
            toolBar.IsEnabled = false;
            e.Handled = true;
        }

        #endregion

        #region SceneItem Settings

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            ExecuteDownload();
            e.Handled = true;
        }

        private void CmdDownload_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ExecuteDownload();
            e.Handled = true;
        }

        private void ExecuteDownload()
        {
            // The progress indicator is the active UI's DataContext. The device is passed as the
            // worker argument, and the toolbar stays disabled until TransmitSceneData_Completed.
            ProgressTask taskSendCmd = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
            taskSendCmd.DoWork += TransmitSceneData;
            taskSendCmd.RunWorkerCompleted += TransmitSceneData_Completed;
            taskSendCmd.RunWorkerAsync(DataContext);
            toolBar.IsEnabled = false;
        }

        /// <summary>
        /// Any exception in this method is left uncaught, so it reaches the completed handler's
        /// Error and shows there.
        /// </summary>
        private void TransmitSceneData(object sender, DoWorkEventArgs e)
        {
            var dev = e.Argument as DeviceWrapper;
            if (dev != null)
            {
                // Two connections are used in turn: Connection for writing the scenes, then
                // LConnection for the sync command. Each is disposed before the next step.
                using (var conn = dev.Connection)
                {
                    dev.WriteScenes(conn, sender as IProgressIndicator, true);
                }

                // Pauses half a second between disposing the write connection and opening the
                // second connection.
                Thread.Sleep(500);

                using (var conn = dev.LConnection)
                {
                    // The scene stays marked dirty, and Download stays enabled, unless SceneSync
                    // is sent and WaitForAnswer, given a limit of 3 * 60, returns true.
                    if (dev.SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.SceneSync, Param1 = 0, Param2 = 0 }, conn))
                    {
                        if (dev.WaitForAnswer(conn, 3 * 60, sender as IProgressIndicator,
                                                                        Localization.XmlLangDictionary.Get("PROGRESS_PROGSCENE", "Programming scene...{0}")))
                        {
                            dev.HasDirtyScene = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Test, Apply and Download all share this handler. It shows an error the worker threw and
        /// re-enables the toolbar that their start methods disabled, so only one transfer runs at a
        /// time from the toolbar.
        /// </summary>
        private void TransmitSceneData_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                DcaAppMain.Instance.ActiveUI.ShowMessageBox(e.Error.Message, Localization.XmlLangDictionary.Get("MSGBOX_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            toolBar.IsEnabled = true;
        }

        private void CmdDownload_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var dev = DataContext as DeviceWrapper;

            // Download is enabled only while the device reports unsent scene changes, which
            // TransmitSceneData clears after a confirmed sync.
            e.CanExecute = dev.HasDirtyScene;
            e.Handled = true;
        }

        private void CmdDeleteItem_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (dgScenes.SelectedItem != null)
                (DataContext as DeviceWrapper).ActiveScene.Items.Remove(dgScenes.SelectedItem as SceneItem);
            e.Handled = true;
        }

        private void CmdDeleteItem_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;

            if (dgScenes.SelectedItem != null)
            {
                // Enabled only when the selected row is actually found in the active scene's Items
                // (index 0 or more).
                int index = (DataContext as DeviceWrapper).ActiveScene.Items.IndexOf(dgScenes.SelectedItem as SceneItem);
                e.CanExecute = index >= 0;
            }
            e.Handled = true;
        }

        private void CmdApplySettings_Execute(object sender, ExecutedRoutedEventArgs rev)
        {
            ProgressTask taskApplyCmd = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
            taskApplyCmd.DoWork += ApplySceneSettings;
            taskApplyCmd.RunWorkerCompleted += TransmitSceneData_Completed;
            // The device and the selected row are captured here on the UI thread and handed to the
            // worker as a two-element array, in that order.
            taskApplyCmd.RunWorkerAsync(new object[] { DataContext, dgScenes.SelectedItem });
            toolBar.IsEnabled = false;
            rev.Handled = true;
        }

        private void CmdApplySettings_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DeviceWrapper dev = DataContext as DeviceWrapper;
            // Apply needs an available connection and a selected row.
            e.CanExecute = dev.IsConnectionAvailable && dgScenes.SelectedItem != null;
            e.Handled = true;
        }

        private void CmdExecuteScene_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ProgressTask taskExecCmd = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
            taskExecCmd.DoWork += ExecuteSceneTest;
            taskExecCmd.RunWorkerCompleted += TransmitSceneData_Completed;
            taskExecCmd.RunWorkerAsync(DataContext);
            toolBar.IsEnabled = false;
            e.Handled = true;
        }

        private void CmdExecuteScene_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DeviceWrapper dev = DataContext as DeviceWrapper;
            e.CanExecute = dev.ActiveScene.CanExecute;
            e.Handled = true;
        }

        private void ApplySceneSettings(object sender, DoWorkEventArgs e)
        {
            // Unpacks the array built by CmdApplySettings_Execute: index 0 is the device, index 1
            // the scene item.
            object[] args = e.Argument as object[];

            var dev = args[0] as DeviceWrapper;
            var sceneItem = args[1] as SceneItem;

            if (dev != null && sceneItem != null)
            {
                try
                {
                    using (var conn = dev.LConnection)
                    {
                        // Value and color are sent separately. For example, an item flagged
                        // KeepValue sends only its color command (if its color qualifies), and one
                        // flagged KeepColor sends only SetGroupValue.
                        if (sceneItem.SettingFlag != SettingFlags.KeepValue)
                        {
                            dev.SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.SetGroupValue, Param1 = (byte)sceneItem.ItemIndex, Param2 = sceneItem.Value }, conn);
                        }

                        if (sceneItem.SettingFlag != SettingFlags.KeepColor)
                        {
                            // Color is sent only for color items with a type that is neither None
                            // nor below RGB; the ItemIndex is cast to a byte for the command.
                            if (sceneItem.IsColorItem && sceneItem.ColorValue.CurrentType != ColorValueType.None && sceneItem.ColorValue.CurrentType >= ColorValueType.RGB)
                            {
                                dev.SendCommand(new ETSParameters.CommandExtProp { CmdFunc = Utils.ToDeviceExtCommand(sceneItem.ColorValue.CurrentType), Target = 2, ColorVal = Utils.ColorToProperty(sceneItem.ColorValue), Index = (byte)sceneItem.ItemIndex, MembersHi = 0x00 }, conn);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are caught and shown through the worker when it is a progress
                    // indicator, so they do not reach TransmitSceneData_Completed.
                    if (sender is IProgressIndicator)
                    {
                        (sender as IProgressIndicator).ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("MSGBOX_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void ExecuteSceneTest(object worker, DoWorkEventArgs param)
        {
            var dev = param.Argument as DeviceWrapper;
            if (dev != null)
            {
                try
                {
                    using (var conn = dev.LConnection)
                    {
                        // Asks the device to test the active scene, identified by its Index cast
                        // to a byte.
                        dev.SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.TestScene, Param1 = (byte)dev.ActiveScene.Index, Param2 = 0 }, conn);
                    }
                }
                catch (Exception ex)
                {
                    // As in ApplySceneSettings, a failure is shown here and not passed to the
                    // completed handler.
                    if (worker is IProgressIndicator)
                    {
                        (worker as IProgressIndicator).ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("MSGBOX_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }
        private void Description_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter writes the description text to its binding source at once, without waiting for
            // focus to leave.
            if (e.Key == Key.Return)
            {
                (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
                e.Handled = true;
            }
        }

        private void Description_LostFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
            e.Handled = true;
        }

        private void CBValue_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            if (cb != null)
            {
                // Combo boxes inside the grid hook their open and close events so that the grid's
                // drag handlers can be paused.
                cb.DropDownOpened += OnDropDownOpened;
                cb.DropDownClosed += OnDropDownClosed;
            }
        }

        private void OnDropDownOpened(object sender, EventArgs e)
        {
            if (sender is ComboBox && (sender as ComboBox).IsDropDownOpen)
            {
                // While a drop-down is open, the grid's left-button and move handlers are removed,
                // so clicking or moving in the list does not start a row drag. The right-button
                // handler stays attached.
                dgScenes.PreviewMouseLeftButtonDown -= Ctrl_PreviewMouseButtonDown;
                dgScenes.PreviewMouseMove -= Ctrl_PreviewMouseMove;
            }
        }

        private void OnDropDownClosed(object sender, EventArgs e)
        {
            if (sender is ComboBox && (sender as ComboBox).IsDropDownOpen == false)
            {
                // Closing the drop-down attaches the same two handlers again, restoring grid
                // dragging.
                dgScenes.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseButtonDown;
                dgScenes.PreviewMouseMove += Ctrl_PreviewMouseMove;
            }
        }

        private void ColorValue_GotFocus(object sender, EventArgs e)
        {
            TextBox box = sender as TextBox;
            if (box != null)
            {
                // The first time the box gets focus it becomes non-focusable, so it cannot take
                // keyboard focus again after that.
                box.Focusable = false;
            }
        }

        #endregion

        #region Members

        /// <summary>
        /// Drag origin relative to the root, updated on every left or right button press over the
        /// grid or tree.
        /// </summary>
        private Point mStartPoint = new Point();
        /// <summary>
        /// Row index taken when a grid drag starts; -1 means none.
        /// </summary>
        private int mDraggedRowIndex = -1;
        /// <summary>
        /// True only while a StartDrag method is inside DoDragDrop; DataGrid_Drop checks it.
        /// </summary>
        private bool mIsDragging = false;
        #endregion
    }
}
