/*
 * Hosts the editor for a device's active template, a list of timed commands shown in the
 * dgTemplates grid, and handles its routed commands, drag reordering and in-cell editors. Loaded
 * picks the device as DataContext and wires the drag handlers. Command handlers change the active
 * template's command list and report each change through UpdateTplCmdCount, and the Add, Insert
 * and Copy checks read that count. Download, test and export run on a ProgressTask worker with the
 * UI locked until a completion handler unlocks it. The drag path runs from mouse down to mouse
 * move to DoDragDrop to DataGrid_Drop, with mDraggedRowIndex holding the drag state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Xml;
using System.Windows.Media.Animation;
using System.ComponentModel;
using Dali.DcaApp;
using Melvaria.ColorPicker;
using Melvaria.Dali.DcaApp;
using System.Windows.Threading;
using Dali.DcaApp.Templates;

namespace Dali.DcaApp
{
    /// <summary>
    /// Interaction logic for TemplatesView.xaml
    /// </summary>
    public partial class TemplatesView : UserControl
    {
        #region Commands
        /// <summary>
        /// Static commands shared by every instance of the view, each created with no key gesture,
        /// so they fire only from bound controls such as buttons and menus.
        /// </summary>
        public static readonly Command CmdColor = Command.Create("CmdColor", ModifierKeys.None, Key.None);
        public static readonly Command CmdAdd = Command.Create("CmdAdd", ModifierKeys.None, Key.None);
        public static readonly Command CmdInsert = Command.Create("CmdInsert", ModifierKeys.None, Key.None);
        public static readonly Command CmdCopy = Command.Create("CmdCopy", ModifierKeys.None, Key.None);
        public static readonly Command CmdSortTime = Command.Create("CmdSortTime", ModifierKeys.None, Key.None);
        public static readonly Command CmdSortFunc = Command.Create("CmdSortFunc", ModifierKeys.None, Key.None);
        public static readonly Command CmdDeleteItem = Command.Create("CmdDeleteItem", ModifierKeys.None, Key.None);
        public static readonly Command CmdTest = Command.Create("CmdTest", ModifierKeys.None, Key.None);
        public static readonly Command CmdGroupTest = Command.Create("CmdGroupTest", ModifierKeys.None, Key.None);
        public static readonly Command CmdImport = Command.Create("CmdImport", ModifierKeys.None, Key.None);
        public static readonly Command CmdExport = Command.Create("CmdExport", ModifierKeys.None, Key.None);
        #endregion Commands

        /// <summary>
        /// Mouse position at the last left button press, taken relative to the window root by
        /// GetPosition(null); the move handler measures drag distance from it.
        /// </summary>
        private Point mStartPoint;

        public TemplatesView()
        {
            // Handlers that depend on the parent and on named children are wired in Loaded rather
            // than here, because Parent and the final DataContext are only known once the control
            // is in the tree.
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(TemplatesView_Loaded);
        }

        private void TemplatesView_Loaded(object sender, RoutedEventArgs e)
        {
            // When hosted in a ScrollViewer the view takes the viewport size, so the grid fits the
            // visible area.
            if (Parent != null && Parent is ScrollViewer)
            {
                this.Width = (Parent as ScrollViewer).ViewportWidth;
                this.Height = (Parent as ScrollViewer).ViewportHeight;
            }

            // Fallback for when no DataContext was inherited: Parent must then be a MainDialog
            // whose DataContext is a DaliDcaVM, or the casts yield null and the chained access
            // throws.
            if (DataContext == null)
            {
                DataContext = ((Parent as MainDialog).DataContext as DaliDcaVM).ActiveDevice;
            }

            // Preview events run before the grid's own handlers, so the press point and drag start
            // are seen even when a cell would consume the mouse.
            dgTemplates.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(Ctrl_PreviewMouseLeftButtonDown);
            dgTemplates.PreviewMouseMove += new MouseEventHandler(Ctrl_PreviewMouseMove);
            dgTemplates.PreviewDragEnter += new DragEventHandler(DataGrid_PreviewDragEnter);

            dgTemplates.ContextMenuOpening += DataGrid_ContextMenuOpening;

            Command.RegisterBindings(this);
        }
        
        #region Copy & Paste or Drag & Drop
        /// <summary>
        /// Index in dgTemplates.Items of the row being dragged, or -1 when no drag is in progress;
        /// it also blocks a second drag from starting while one runs.
        /// </summary>
        int mDraggedRowIndex = -1;

        private void Ctrl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mStartPoint = e.GetPosition(null);
        }
        private void Ctrl_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Get the current mouse position
            if (mDraggedRowIndex < 0 && e.LeftButton == MouseButtonState.Pressed)
            {
                // ScrollViewer.ViewportHeight will only update if the row is not fully displayed
                if ((e.OriginalSource is System.Windows.Controls.Primitives.Thumb) ||
                    (e.OriginalSource is ScrollViewer) ||
                    (e.OriginalSource is System.Windows.Controls.Primitives.Track) ||
                    (e.OriginalSource is System.Windows.Controls.Primitives.RepeatButton))
                {
                    // Presses on scrollbar parts must not start a row drag, or scrolling with the
                    // thumb or arrows would move rows.
                    return;
                }
                // A drag begins only once the pointer has moved past the system minimum drag
                // distance on either axis, so an ordinary click on a cell never starts one.
                var diff = Point.Subtract(e.GetPosition(null), mStartPoint);
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Get the dragged DataGridRow
                    Point pos = e.GetPosition(sender as IInputElement);
                    // The hit test finds the visual under the pointer in the grid, and
                    // FindAncestor climbs to the DataGridRow holding it, so a drag can start from
                    // any cell content.
                    HitTestResult result = VisualTreeHelper.HitTest((Visual)sender, pos);
                    if (result != null && result.VisualHit != null)
                    {
                        DataGridRow theRow = WpfUtils.FindAncestor<DataGridRow>(result.VisualHit);
                        if (theRow != null)
                        {
                            DataGrid_StartDrag(theRow, e);
                            // Marking the move handled stops the grid from also starting its own
                            // selection drag.
                            e.Handled = true;
                        }
                    }
                }
            }
        }
        private void DataGrid_StartDrag(DataGridRow theRow, MouseEventArgs e)
        {
            // A row whose item is not in Items, such as the new-item placeholder, gives -1 and no
            // drag.
            mDraggedRowIndex = dgTemplates.Items.IndexOf(theRow.Item);
            if (mDraggedRowIndex < 0)
            {
                return;
            }

            // Selecting the dragged row makes it visibly the row being moved.
            dgTemplates.SelectedIndex = mDraggedRowIndex;
            TplCmd tplCmd = dgTemplates.Items[mDraggedRowIndex] as TplCmd;
            if (tplCmd == null)
            {
                mDraggedRowIndex = -1;
                return;
            }

            try
            {
                dgTemplates.Drop += new DragEventHandler(DataGrid_Drop);
                // DoDragDrop blocks until the drop ends, so DataGrid_Drop runs inside this call
                // while mDraggedRowIndex still holds the source index.
                DragDropEffects dropEffects = DragDrop.DoDragDrop(dgTemplates, tplCmd, DragDropEffects.Move);
                if (dropEffects != DragDropEffects.None)
                {
                    // On a completed move the same item is selected again at its new position.
                    dgTemplates.SelectedItem = tplCmd;
                }
            }
            finally
            {
                // The finally resets the state and removes the Drop handler whether the drag
                // finished, was cancelled or threw, so later drops from elsewhere are not handled
                // as row moves.
                mDraggedRowIndex = -1;
                dgTemplates.Drop -= DataGrid_Drop;
            }
        }

        void DataGrid_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // Only a drag started by this view shows the Move effect; data dragged in from outside
            // gets None.
            e.Effects = (mDraggedRowIndex >= 0) ? DragDropEffects.Move : DragDropEffects.None;
        }

        private void DataGrid_Drop(object sender, DragEventArgs e)
        {
            // Finds the row under the drop point; a drop outside any row gives a negative index
            // and leaves the list as it was.
            int rowIndex = WpfUtils.GetDataGridRowIndex(dgTemplates, e.GetPosition);
            if (rowIndex < 0)
            {
                return;
            }

            if (mDraggedRowIndex < 0)
            {
                return;
            }

            if (rowIndex == mDraggedRowIndex)
            {
                return;
            }
            // Checked before removal, because after RemoveAt the last index shifts down by one.
            bool dropOnLastRow = (rowIndex == dgTemplates.Items.Count - 1);

            // Move the dragged row to the dropped location
            IList itemsSource = dgTemplates.ItemsSource as IList;

            object value = itemsSource[mDraggedRowIndex];
            // Example with rows A,B,C,D: dragging B (1) onto C (2) removes B to give A,C,D and
            // inserts at 2 to give A,C,B,D; dragging B onto D (3, the last row) appends to give
            // A,C,D,B; dragging C (2) onto A (0) gives C,A,B,D.
            itemsSource.RemoveAt(mDraggedRowIndex);

            if (dropOnLastRow)
            {
                itemsSource.Add(value);
            }
            else
            {
                itemsSource.Insert(rowIndex, value);
            }

            // Handled keeps other Drop handlers from acting on the same drop.
            e.Handled = true;
        }
        #endregion Copy & Paste or Drag & Drop

        void DataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Forces every command to query CanExecute again so the context menu items show their
            // current state; the query must run on the application dispatcher, so other threads
            // queue it there.
            Dispatcher theDispatcher = Application.Current.Dispatcher;
            if (theDispatcher.CheckAccess())
            {
                CommandManager.InvalidateRequerySuggested();
            }
            else
            {
                theDispatcher.BeginInvoke(new Action(() =>
                {
                    CommandManager.InvalidateRequerySuggested();
                }));
            }
            // Left unhandled so the context menu still opens.
            e.Handled = false;
        }

        // Edit on first click
        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DataGridCell cell = sender as DataGridCell;
            if (cell != null)
            {
                // Starts editing the clicked cell at once instead of needing a second click.
                WpfUtils.DataCell1ClickEdit(dgTemplates, cell, e);
            }
        }

        void TplMember_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chkMember = sender as CheckBox;
            // Each member checkbox is bound to a Group, and its Index marks that group's
            // membership in the template chosen in comboTplItems; IsChecked is passed through as a
            // nullable bool.
            int nIndex = (chkMember.DataContext as Group).Index;
            (comboTplItems.SelectedItem as Tpl).SetMember(nIndex, chkMember.IsChecked);
            e.Handled = true;
        }

        #region ExecuteRoutedEventHandler

        private void CmdColor_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            TplCmd tplCmd;
            FrameworkElement ctrl = e.OriginalSource as FrameworkElement;
            // The command can come from the grid itself, through a menu or keyboard with the grid
            // focused, in which case the selected row is the target, or from a control inside a
            // row, whose DataContext is that row's TplCmd.
            if (ctrl is DataGrid)
            {
                tplCmd = (ctrl as DataGrid).SelectedItem as TplCmd;
            }
            else
            {
                tplCmd = ctrl.DataContext as TplCmd;
            }

            if (tplCmd != null)
            {
                // The picker is a Windows Forms dialog owned by this view's window through
                // HwndArg; the colour is written back only on OK, and the dialog is disposed in
                // both cases.
                frmColorPicker colorPicker = new frmColorPicker();
                colorPicker.ColorValue = tplCmd.CmdValue;
                if (colorPicker.ShowDialog(new HwndArg(this)) == System.Windows.Forms.DialogResult.OK)
                {
                    tplCmd.CmdValue = colorPicker.ColorValue;
                }
                colorPicker.Dispose();
            }

            e.Handled = true;
        }
        private void CmdColor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            TplCmd tplCmd;
            FrameworkElement ctrl = e.OriginalSource as FrameworkElement;
            if (ctrl is DataGrid)
            {
                tplCmd = (ctrl as DataGrid).SelectedItem as TplCmd;
            }
            else
            {
                tplCmd = ctrl.DataContext as TplCmd;
            }
            // Enabled only for commands whose function is a colour function.
            e.CanExecute = (tplCmd != null) ? tplCmd.IsColorFunc : false;
            e.Handled = true;
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            // Progress is shown through the active UI's view model, which must implement
            // IProgressIndicator or the cast throws.
            ProgressTask task = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
            task.DoWork += (worker, param) =>
            {
                // The device comes in as the worker argument, read from DataContext on the UI
                // thread before the worker starts.
                DeviceWrapper theDevice = param.Argument as DeviceWrapper;
                if (theDevice != null)
                {
                    using (DeviceConnection theConnection = theDevice.Connection)
                    {
                        // First writes the full template set over Connection; each connection is
                        // disposed when its block ends.
                        theDevice.WriteTemplates(theConnection, worker as IProgressIndicator);
                    }
                    // A fixed half-second pause separates the template write from the ColorSync
                    // command sent over LConnection.
                    System.Threading.Thread.Sleep(500);

                    using (DeviceConnection connection = theDevice.LConnection)
                    {
                        ETSParameters.CommandProp theCommand = new ETSParameters.CommandProp();
                        theCommand.Cmd = ETSParameters.DeviceCommand.ColorSync;
                        theCommand.Param1 = 0;
                        theCommand.Param2 = 0;

                        if (theDevice.SendCommand(theCommand, connection))
                        {
                            // The dirty flag is cleared only when the command was sent and
                            // WaitForAnswer reports success, with 180 passed as its wait argument;
                            // any other outcome leaves the template marked unsent.
                            if (theDevice.WaitForAnswer(connection, 180, worker as IProgressIndicator, Localization.XmlLangDictionary.Get("PROGRESS_PROGTPL", "Programming template...{0}")))
                            {
                                theDevice.HasDirtyTemplate = false;
                            }
                        }
                    }
                }
            };
            task.RunWorkerCompleted += new RunWorkerCompletedEventHandler(TransmitTplData_Completed);
            // The toolbar stays disabled until TransmitTplData_Completed enables it again, which
            // happens on success and on error alike.
            task.RunWorkerAsync(DataContext);

            toolBar.IsEnabled = false;
            e.Handled = true;
        }
        /// <summary>
        /// Shared completion handler for the download and both test commands; it shows any
        /// exception that escaped the worker and then enables the toolbar again.
        /// </summary>
        private void TransmitTplData_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                DcaAppMain.Instance.ActiveUI.ShowMessageBox(e.Error.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            toolBar.IsEnabled = true;
        }

        private void CmdAdd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            DeviceWrapper theDevice = DataContext as DeviceWrapper;
            // A new command is tied to the active template's index, starts with the SetValue
            // function and the weekday value 127, and goes to the end of the list.
            TplCmd tplCmd = new TplCmd(theDevice.ActiveTemplate.Index, TplFunc.SetValue);
            tplCmd.setWeekdays(127);
            theDevice.ActiveTemplate.Commands.Add(tplCmd);
            // The device keeps its own command count, which the CanExecute checks compare against
            // MAX_TPL_COMMANDS, so every add or remove must report it.
            theDevice.UpdateTplCmdCount(1, false);
            e.Handled = true;
        }
        private void CmdAdd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DeviceWrapper theDevice = DataContext as DeviceWrapper;
            if (theDevice != null)
            {
                // Adding is allowed while the count is below the maximum, so the count never
                // passes MAX_TPL_COMMANDS; at one below the maximum a single more add is still
                // allowed. With no device CanExecute stays false.
                e.CanExecute = theDevice.TplCmdCount <= DeviceWrapper.MAX_TPL_COMMANDS - 1;
            }
            e.Handled = true;
        }

        private void CmdInsert_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            DeviceWrapper theDevice = DataContext as DeviceWrapper;
            if (theDevice != null)
            {
                // The new command takes the selected command's position and pushes it down: with
                // the selection at index 2 the new row becomes 2 and the old one 3. When the
                // selection is not in the active template the new row is appended.
                int nIndex = theDevice.ActiveTemplate.Commands.IndexOf((TplCmd)dgTemplates.SelectedItem);
                TplCmd tplCmd = new TplCmd(theDevice.ActiveTemplate.Index, TplFunc.SetValue);
                tplCmd.setWeekdays(127);
                if (nIndex >= 0)
                {
                    theDevice.ActiveTemplate.Commands.Insert(nIndex, tplCmd);
                }
                else
                {
                    theDevice.ActiveTemplate.Commands.Add(tplCmd);
                }
                theDevice.UpdateTplCmdCount(1, false);
            }
            e.Handled = true;
        }
        private void CmdInsert_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DeviceWrapper theDevice = DataContext as DeviceWrapper;
            if (theDevice != null)
            {
                e.CanExecute = dgTemplates.SelectedItem != null && theDevice.TplCmdCount <= DeviceWrapper.MAX_TPL_COMMANDS - 1;
            }
            e.Handled = true;
        }
        private void CmdCopy_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            DeviceWrapper theDevice = DataContext as DeviceWrapper;
            // The clone goes to the end of the list, not next to the original.
            TplCmd tplCmd = (dgTemplates.SelectedItem as TplCmd).Clone();
            theDevice.ActiveTemplate.Commands.Add(tplCmd);
            theDevice.UpdateTplCmdCount(1, false);
            e.Handled = true;
        }
        private void CmdCopy_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DeviceWrapper theDevice = DataContext as DeviceWrapper;
            if (theDevice != null)
            {
                e.CanExecute = dgTemplates.SelectedItem != null && theDevice.TplCmdCount <= DeviceWrapper.MAX_TPL_COMMANDS - 1;
            }
            e.Handled = true;
        }

        private void CmdSortTime_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            DeviceWrapper theDevice = DataContext as DeviceWrapper;
            theDevice.ActiveTemplate.SortByTime();
            e.Handled = true;
        }
        private void CmdSortTime_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DeviceWrapper theDevice = DataContext as DeviceWrapper;
            // Sorting is offered only when there are at least two commands to order.
            e.CanExecute = theDevice.ActiveTemplate.Commands.Count > 1;
            e.Handled = true;
        }

        private void CmdSortFunc_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            DeviceWrapper theDevice = DataContext as DeviceWrapper;
            theDevice.ActiveTemplate.SortByFunc();
            e.Handled = true;
        }
        private void CmdSortFunc_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DeviceWrapper theDevice = DataContext as DeviceWrapper;
            e.CanExecute = theDevice.ActiveTemplate.Commands.Count > 1;
            e.Handled = true;
        }

        private void CmdDeleteItem_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (dgTemplates.SelectedItem != null)
            {
                DeviceWrapper theDevice = DataContext as DeviceWrapper;
                // The count is reduced only when Remove actually found and removed the selected
                // command.
                if (theDevice != null && theDevice.ActiveTemplate.Commands.Remove(dgTemplates.SelectedItem as TplCmd))
                {
                    theDevice.UpdateTplCmdCount(-1, false);
                }
            }
            e.Handled = true;
        }
        private void CmdDeleteItem_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = dgTemplates.SelectedItem != null;
            e.Handled = true;
        }

        private void CmdTest_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            DeviceWrapper device = DataContext as DeviceWrapper;
            if (device != null)
            {
                TplCmd sel = dgTemplates.SelectedItem as TplCmd;
                // Test sends the selected command live to the template's members; SyncColour is
                // excluded, and ValidateTplFunc4Group with a null group must accept the function
                // first.
                if (sel != null && sel.CmdFunc != TplFunc.SyncColour && device.ValidateTplFunc4Group(sel, null))
                {
                    ProgressTask task = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
                    task.DoWork += (worker, param) =>
                    {
                        // Worker arguments are the device and the command, in that order.
                        object[] args = (object[])param.Argument;
                        DeviceWrapper theDevice = args[0] as DeviceWrapper;
                        TplCmd tplCmd = args[1] as TplCmd;
                        if (theDevice != null && tplCmd != null)
                        {
                            try
                            {
                                using (DeviceConnection connection = theDevice.LConnection)
                                {
                                    // templates bitmask
                                    byte[] memberBytes = device.ActiveTemplate.getMemberBytes();

                                    ETSParameters.CommandExtProp cmdExt = new ETSParameters.CommandExtProp();
                                    // The template function is cast straight to the device's
                                    // extended command type, so both enums must share numeric
                                    // values.
                                    cmdExt.CmdFunc = (ETSParameters.DeviceExtCommand)tplCmd.CmdFunc;
                                    cmdExt.Target = 0;	// Template
                                    cmdExt.ColorVal = Utils.ColorToProperty(tplCmd.CmdValue);
                                    cmdExt.Index = memberBytes[0];
                                    cmdExt.MembersHi = memberBytes[1];
                                    theDevice.SendCommand(cmdExt, connection);
                                }
                            }
                            catch (Exception ex)
                            {
                                (worker as IMessageDisplay).ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    };
                    task.RunWorkerCompleted += new RunWorkerCompletedEventHandler(TransmitTplData_Completed);
                    task.RunWorkerAsync(new object[] { DataContext, sel });
                    toolBar.IsEnabled = false;
                }
            }
            e.Handled = true;
        }
        private void CmdTest_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DeviceWrapper device = DataContext as DeviceWrapper;
            if (device != null)
            {
                TplCmd sel = dgTemplates.SelectedItem as TplCmd;
                // Test is enabled only when the active template has members to address.
                e.CanExecute = (sel != null) && (sel.CmdFunc != TplFunc.SyncColour) && (device.ActiveTemplate.HasMembers);
            }
            e.Handled = true;
        }
        private void CmdGroupTest_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            DeviceWrapper device = DataContext as DeviceWrapper;
            if (device != null)
            {
                TplCmd sel = dgTemplates.SelectedItem as TplCmd;
                // e.Parameter carries the group index; it selects the group to validate against
                // here and becomes the Index byte in the worker, so it must convert to both short
                // and byte.
                if (sel != null && sel.CmdFunc != TplFunc.SyncColour && device.ValidateTplFunc4Group(sel, device.Groups[Convert.ToInt16(e.Parameter)]))
                {
                    ProgressTask task = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
                    task.DoWork += (worker, param) =>
                    {
                        object[] args = (object[])param.Argument;
                        DeviceWrapper theDevice = args[0] as DeviceWrapper;
                        TplCmd tplCmd = args[1] as TplCmd;
                        if (theDevice != null && tplCmd != null)
                        {
                            try
                            {
                                using (DeviceConnection connection = device.LConnection)
                                {
                                    ETSParameters.CommandExtProp cmdExt = new ETSParameters.CommandExtProp();
                                    cmdExt.CmdFunc = (ETSParameters.DeviceExtCommand)tplCmd.CmdFunc;
                                    // Target 2 addresses a single group named by Index, so
                                    // MembersHi is left at zero.
                                    cmdExt.Target = 2;	// Group
                                    cmdExt.ColorVal = Utils.ColorToProperty(tplCmd.CmdValue);
                                    cmdExt.Index = Convert.ToByte(args[2]);
                                    cmdExt.MembersHi = 0;
                                    theDevice.SendCommand(cmdExt, connection);
                                }
                            }
                            catch (Exception ex)
                            {
                                (worker as IMessageDisplay).ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    };
                    task.RunWorkerCompleted += new RunWorkerCompletedEventHandler(TransmitTplData_Completed);
                    // Worker arguments are the device, the command and the group index, in that
                    // order.
                    task.RunWorkerAsync(new object[] { DataContext, sel, e.Parameter });
                    toolBar.IsEnabled = false;
                }
            }
            e.Handled = true;
        }
        private void CmdGroupTest_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (DataContext is DeviceWrapper)
            {
                TplCmd sel = dgTemplates.SelectedItem as TplCmd;
                // Unlike Test, this check does not look at template members, since the target is
                // the group given as parameter.
                e.CanExecute = (sel != null) && (sel.CmdFunc != TplFunc.SyncColour);
            }
            e.Handled = true;
        }

        private void CmdImport_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            DeviceWrapper theDevice = DataContext as DeviceWrapper;
            // The user must confirm with OK before anything is loaded, because the import replaces
            // the active template's data.
            if (theDevice != null && MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), Localization.XmlLangDictionary.Get("MSGBOX_TPLIMPORT_CONFIRM", "Existing template data will be overwritten!\nAre you sure?"),
                Localization.XmlLangDictionary.Get("MSGBOX_TPLIMPORT_TITLE", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                OpenFileDialog openDialog = new OpenFileDialog
                {
                    Title = Localization.XmlLangDictionary.Get("DIALOG_IMPORT_TITLE", "Import"),
                    Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*",
                    FilterIndex = 1
                };
                bool? showResult = openDialog.ShowDialog();
                if (showResult.HasValue && showResult.Value && !string.IsNullOrEmpty(openDialog.FileName))
                {
                    try
                    {
                        IsEnabled = false;

                        XmlDocument doc = new XmlDocument();
                        // With no resolver, external resources named in the file are not fetched
                        // while loading.
                        doc.XmlResolver = null;
                        doc.Load(openDialog.FileName);

                        // The root element name must equal the runtime class name of the active
                        // template; any other file is ignored without a message.
                        if (doc.DocumentElement.Name == theDevice.ActiveTemplate.GetType().Name)
                        {
                            theDevice.ActiveTemplate.InitWithXml(theDevice, doc.DocumentElement);
                            // The imported data is marked dirty so it counts as changed and not
                            // yet written to the device.
                            theDevice.ActiveTemplate.IsDirty = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        DcaAppMain.Instance.ActiveUI.ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        // The whole view is disabled during the synchronous load and enabled again
                        // in the finally, also after an error.
                        IsEnabled = true;
                    }
                }
            }
            e.Handled = true;
        }
        private void CmdImport_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DeviceWrapper theDevice = DataContext as DeviceWrapper;
            e.CanExecute = theDevice != null && theDevice.ActiveTemplate != null;
            e.Handled = true;
        }

        private void CmdExport_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (DataContext is DeviceWrapper && MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), Localization.XmlLangDictionary.Get("MSGBOX_TPLEXPORT_CONFIRM", "Do you want to export this template data?"),
                Localization.XmlLangDictionary.Get("MSGBOX_TPLEXPORT_TITLE", "Export Confirmation"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                SaveFileDialog saveDialog = new SaveFileDialog
                {
                    Title = Localization.XmlLangDictionary.Get("DIALOG_EXPORT_TITLE", "Export"),
                    Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*",
                    FilterIndex = 1
                };
                bool? showResult = saveDialog.ShowDialog();
                if (showResult.HasValue && showResult.Value && !string.IsNullOrEmpty(saveDialog.FileName))
                {
                    ProgressTask task = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
                    task.DoWork += (worker, param) =>
                    {
                        // The device is read from the worker argument, while the file name is read
                        // from the dialog captured by the lambda.
                        DeviceWrapper theDevice = param.Argument as DeviceWrapper;
                        XmlDocument doc = new XmlDocument();
                        // ToXml builds the template element in the new document, which becomes the
                        // root of the saved file, the same layout Import expects.
                        XmlElement tplSysElem = theDevice.ActiveTemplate.ToXml(theDevice, doc);
                        doc.AppendChild(tplSysElem);
                        doc.Save(saveDialog.FileName);
                    };
                    // Export locks the whole view rather than only the toolbar, so it uses
                    // BackgroundWork_Completed, which resets IsEnabled.
                    task.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWork_Completed);
                    task.RunWorkerAsync(DataContext);
                    IsEnabled = false;
                }
            }
            e.Handled = true;
        }
        private void CmdExport_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DeviceWrapper theDevice = DataContext as DeviceWrapper;
            if (theDevice != null)
            {
                // Export is offered once the active template has a command.
                e.CanExecute = theDevice.ActiveTemplate.Commands.Count > 0;
            }
            e.Handled = true;
        }
        #endregion ExecuteRoutedEventHandler

        #region EditControl
        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Colour fade combo: the handler is removed while SelectedIndex is set from the
            // command's colour fade time, so this initial sync is not written back as a user
            // change.
            ComboBox cb = sender as ComboBox;
            TplCmd theTplCmd = cb.DataContext as TplCmd;
            if (theTplCmd != null)
            {
                // Removing before adding also keeps the handler to one subscription when Loaded
                // fires again; removal with a new delegate works because delegates compare by
                // target and method.
                cb.SelectionChanged -= new SelectionChangedEventHandler(FadeIn_SelectionChanged);
                cb.SelectedIndex = TplUtils.CEnum2Index(theTplCmd.CmdFadeTime.CFadeTime);
                cb.SelectionChanged += new SelectionChangedEventHandler(FadeIn_SelectionChanged);
            }
        }
        private void ComboBox2_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            TplCmd theTplCmd = cb.DataContext as TplCmd;
            if (theTplCmd != null)
            {
                cb.SelectionChanged -= new SelectionChangedEventHandler(FadeIn_SelectionChanged);
                // Value fade combo: as above but with the value fade time, and it also suspends
                // row dragging while its drop-down is open.
                cb.SelectedIndex = TplUtils.VEnum2Index(theTplCmd.CmdFadeTime.VFadeTime);
                cb.DropDownOpened += new EventHandler(OnDropDownOpened);
                cb.DropDownClosed += new EventHandler(OnDropDownClosed);
                cb.SelectionChanged += new SelectionChangedEventHandler(FadeIn_SelectionChanged);
            }
        }
        void ComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            DataGridCell theCell = WpfUtils.FindAncestor<DataGridCell>(sender as ComboBox);
            if (theCell != null)
            {
                // Leaving the combo ends cell editing so the grid shows the display template
                // again.
                theCell.IsEditing = false;
            }
        }
        void FadeIn_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Update the fade time of the command
            ComboBox cb = sender as ComboBox;
            TplCmd theTplCmd = cb.DataContext as TplCmd;
            // Colour functions and value functions keep fade times of different enum types, so
            // SelectedValue is cast to the type that matches the command.
            if (theTplCmd.IsColorFunc)
            {
                theTplCmd.setFadeTime((ColourFadeIn)cb.SelectedValue);
            }
            else
            {
                theTplCmd.setFadeTime((ValueFadeIn)cb.SelectedValue);
            }

            // Go out of edit mode
            DataGridCell theCell = WpfUtils.FindAncestor<DataGridCell>(cb);
            if (theCell != null)
            {
                theCell.IsEditing = false;
            }
        }

        private void Weekday_CheckedChanged(object theSender, RoutedEventArgs e)
        {
            CheckBox chkView = theSender as CheckBox;
            TplCmd theTplCmd = chkView.DataContext as TplCmd;
            // Each weekday checkbox holds its Weekdays flag in Tag; checking sets that bit and
            // unchecking clears only it, so with Mon|Tue set, unchecking Tue leaves Mon.
            Weekdays theDay = (Weekdays)chkView.Tag;
            if (chkView.IsChecked.Value)
            {
                theTplCmd.CmdWeekdays |= theDay;
            }
            else
            {
                theTplCmd.CmdWeekdays &= ~theDay;
            }
        }

        // Textbox Value
        void Number_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Workaround for value that is successfully converted but not updated
                TextBox tbx = sender as TextBox;
                int newValue;
                // On Return with a parsed value of two or more characters, values above 100 are
                // clamped to 100 in the text and the key is swallowed; a one-character entry lets
                // Return through.
                if (tbx.Text.Length > 1 && Int32.TryParse(tbx.Text, out newValue))
                {
                    // Fix CmdValue, which is not updated
                    if (newValue > 100)
                    {
                        tbx.Text = "100";
                    }
                    e.Handled = true;
                }
            }
            else if (e.Key != Key.Delete && e.Key != Key.Back)
            {
                // Other than Delete and Back, only the top-row digit keys D0 to D9 pass; numeric
                // keypad digits and all other keys are swallowed.
                e.Handled = (e.Key < Key.D0) || (e.Key > Key.D9);
            }
        }

        void Description_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TextBox theTextBox = sender as TextBox;
                // Return writes the text to the bound source at once, without waiting for the
                // binding's own update trigger.
                theTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                e.Handled = true;
            }
        }
        void Description_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox theTextBox = sender as TextBox;
            // Leaving the box also writes the text to the source, so an edit is kept even without
            // Return.
            theTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            e.Handled = true;
        }
        #endregion EditControl

        // Sometimes a Drag & Drop event is raised when combobox dropdown list item is clicked.
        // This is a workaround for solving the issue that values are doubled after double click.
        private void OnDropDownOpened(object sender, EventArgs e)
        {
            if (sender is ComboBox && (sender as ComboBox).IsDropDownOpen)
            {
                // While the list is open, the grid's press and move handlers are detached so no
                // row drag can start from clicks in it.
                dgTemplates.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(Ctrl_PreviewMouseLeftButtonDown);
                dgTemplates.PreviewMouseMove -= new MouseEventHandler(Ctrl_PreviewMouseMove);
            }
        }
        private void OnDropDownClosed(object sender, EventArgs e)
        {
            if (sender is ComboBox && !(sender as ComboBox).IsDropDownOpen)
            {
                // When the list closes the drag handlers are attached again, returning to the
                // state Loaded set up.
                dgTemplates.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(Ctrl_PreviewMouseLeftButtonDown);
                dgTemplates.PreviewMouseMove += new MouseEventHandler(Ctrl_PreviewMouseMove);
            }
        }

        /// <summary>
        /// Completion handler for export; shows any escaped worker error and enables the view that
        /// Export disabled.
        /// </summary>
        private void BackgroundWork_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                DcaAppMain.Instance.ActiveUI.ShowMessageBox(e.Error.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            IsEnabled = true;
        }
    }
}
