/*
 * Hosts the main dialog: it sizes itself to its parent and loads the active device's project on a
 * background task. It then switches the content area between lazily created commissioning, scenes
 * and templates views. Loaded sets the size, computes the chrome height offset and starts the
 * loader. The toolbar stays disabled until the completion handler selects the commissioning view.
 * The resize handler later reuses the offset to size the current view. ShowMessageBox can be
 * called from the worker thread because it marshals itself onto the UI dispatcher.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;


namespace Dali.DcaApp
{
	#region Class MainDialog
	public partial class MainDialog : UserControl, INotifyPropertyChanged, IMessageDisplay
	{
		#region Attributes
		/// <summary>
		/// Currently displayed view; it is null until the first assignment through ContentView.
		/// </summary>
		private FrameworkElement mContentView;
		private FrameworkElement mCommissioningView;
		private FrameworkElement mScenesView;
		private FrameworkElement mTemplatesView;
		/// <summary>
		/// Smallest height given to the content view, equal to MinHeight minus mHeightOffset, so it
		/// stays 0 if Loaded finds no parent.
		/// </summary>
		private double mMinContentHeight;
		/// <summary>
		/// Combined height of toolbar, header and footer including their vertical margins; it is
		/// subtracted from the parent height to size the content view.
		/// </summary>
		private double mHeightOffset;
		#endregion Attributes

		#region Public methods
		private void MainDialog_Loaded(object sender, RoutedEventArgs e)
		{
			if (Parent != null)
			{
				// The dialog starts at exactly the parent's current size; the resize handler then
				// tracks later changes.
				Width = (Parent as FrameworkElement).ActualWidth;
				Height = (Parent as FrameworkElement).ActualHeight;

				mHeightOffset = toolBar.ActualHeight + toolBar.Margin.Top + toolBar.Margin.Bottom +
				                mainHeader.ActualHeight + mainHeader.Margin.Top + mainHeader.Margin.Bottom +
				                mainFooter.ActualHeight + mainFooter.Margin.Top + mainFooter.Margin.Bottom;
				// Example: MinHeight 180 with an offset of 100 gives a minimum content height of
				// 80.
				mMinContentHeight = MinHeight - mHeightOffset;
			}

			// Workaround: intercept DragEnter events of dialog header and footer
			toolBar.DragEnter += ToolBar_DragEnter;
			mainFooter.DragEnter += Footer_DragEnter;

			if (Parent != null)
			{
				(Parent as FrameworkElement).SizeChanged += MainDialog_SizeChanged;
			}

			StartProjectLoader();
		}

        /// <summary>
        /// Refuses drops over the footer and scrolls the content to the bottom if it can scroll.
        /// Marking the event handled keeps it from travelling further.
        /// </summary>
        private void Footer_DragEnter(object sender, DragEventArgs e)
        {
            // Scrolling is only attempted when the scroll bar is actually shown.
            if (contentView.ComputedVerticalScrollBarVisibility == Visibility.Visible)
            {
                // Push content view down
                contentView.ScrollToBottom();
            }

            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Mirror of the footer handler: it scrolls to the top and refuses the drop.
        /// </summary>
        private void ToolBar_DragEnter(object sender, DragEventArgs e)
        {
            if (contentView.ComputedVerticalScrollBarVisibility == Visibility.Visible)
            {
                // Push content view up
                contentView.ScrollToTop();
            }

            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Handles the parent's SizeChanged, so e.NewSize is the parent's size, clamped here to the
        /// dialog's minimums.
        /// </summary>
        private void MainDialog_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (e.WidthChanged)
			{
				// Example: a parent 500 wide with MinWidth 640 leaves the dialog at 640.
				if (e.NewSize.Width < MinWidth)
				{
					Width = MinWidth;
				}
				else
				{
					Width = e.NewSize.Width;
				}

				if (mContentView != null)
				{
					mContentView.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;

					// Let the layout take it's time...
					mContentView.Dispatcher.Invoke(new Action(() =>
					{
						;
					}));

					mContentView.Width = e.NewSize.Width > MinWidth ? e.NewSize.Width : MinWidth;
				}
			}

			if (e.HeightChanged)
			{
				if (e.NewSize.Height < MinHeight)
				{
					Height = MinHeight;
				}
				else
				{
					Height = e.NewSize.Height;
				}

				if (mContentView != null)
				{
					mContentView.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;

					// Let the layout take it's time...
					mContentView.Dispatcher.Invoke(new Action(() =>
					{
						;
					}));

					// Example: offset 100, minimum content 80, new height 150 gives 50, below 80,
					// so the view gets 80.
					mContentView.Height = e.NewSize.Height - mHeightOffset > mMinContentHeight
						? e.NewSize.Height - mHeightOffset
						: mMinContentHeight;
				}
			}

			// Stops the event here after the dialog and its view have been resized.
			e.Handled = true;
		}

		private void MainDialog_ShowHelp(object sender, EventArgs e)
		{
            Melvaria.Dali.DcaApp.DcaAppMain.Instance.ShowAppHelp();
		}
		#endregion Public methods

		#region Private methods
		/// <summary>
		/// See WPF convention technicalities: http://www.wpftutorial.net/WorkingThreads.html
		/// </summary>
		private void StartProjectLoader()
		{
			// DataContext must serve both as the progress indicator here and as the DaliDcaVM read
			// in DoWork and ContentView.
			var backgroundWorker = new ProgressTask((IProgressIndicator) DataContext);
			backgroundWorker.DoWork += (worker, param) =>
			{
				// Without an active device nothing is loaded, but the completion handler still
				// runs and enables the toolbar.
				if ((param.Argument as DaliDcaVM).ActiveDevice != null)
				{
					LoadProjectData(worker, param);
				}

			};
			backgroundWorker.RunWorkerCompleted += BackgroundWorker_LoadDataCompleted;
			backgroundWorker.RunWorkerAsync(DataContext);

			// Blocks view switching while loading; BackgroundWorker_LoadDataCompleted turns it
			// back on.
			toolBar.IsEnabled = false;
		}

		/// <summary>
		/// After background work has been completed
		/// </summary>
		/// <param name="theWorker"></param>
		/// <param name="theArguments"></param>
		private void BackgroundWorker_LoadDataCompleted(object theWorker, RunWorkerCompletedEventArgs theArguments)
		{
			// A loader error is only reported; the commissioning view is still shown afterwards.
			if (theArguments.Error != null)
			{
				ShowMessageBox(theArguments.Error.Message, Localization.XmlLangDictionary.Get(
									 "DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
			}

			ContentView = CommissioningView; // Workaround

			toolBar.IsEnabled = true;
		}

		private void LoadProjectData(object theWorker, DoWorkEventArgs theArguments)
		{
			var worker = (ProgressTask) theWorker;
			var device = (theArguments.Argument as DaliDcaVM).ActiveDevice;

			// Progress goes from 10 here to 100 at the end, with Initialize receiving the worker
			// for any reporting in between.
			worker.ReportProgress(10);

			// Check and restore backup store, if any
			if (device.BaseDevice.BinaryDatas.Count > 0)
			{
				try
				{
					// Restores the device from its stored backup entry, if that entry holds data.
					var backupStore = device.BaseDevice.BinaryDatas[DeviceWrapper.BACKUP_STORE];
					var data = backupStore != null ? backupStore.Data : null;
					if (data != null)
					{
						var xmlDocument = new XmlDocument();
						// The backup bytes are decoded as UTF-16 (Encoding.Unicode) before being
						// parsed as XML.
						xmlDocument.InnerXml = Encoding.Unicode.GetString(data);
						device.Initialize(xmlDocument.DocumentElement, worker);
					}
				}
				catch (Exception ex)
				{
					// Runs on the worker thread; ShowMessageBox moves the dialog onto the UI
					// thread.
					ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get(
										 "DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}

			worker.ShowProgress(100, null);
		}
		#endregion Private methods



		#region Properties
		/// <summary>
		/// Compares by reference against the cached view, so it is false before any view is
		/// selected.
		/// </summary>
		public Boolean IsCommissionActive { get { return (mContentView != null) && (mContentView == mCommissioningView); } }

		public Boolean IsSceneActive { get { return (mContentView != null) && (mContentView == mScenesView); } }

        public Boolean IsTemplateActive { get { return (mContentView != null) && (mContentView == mTemplatesView); } }

		public Visibility SceneSelectorVisibility { get { return Visibility.Visible; } }

        public Visibility TemplateSelectorVisibility { get { return Visibility.Visible; } }

		public FrameworkElement ContentView
		{
			get
			{
				return mContentView;
			}

			set
			{
				// The previous view is hidden and detached from the host so that only one view is
				// ever its content.
				if (mContentView != null)
				{
					mContentView.Visibility = Visibility.Hidden;
					contentView.Content = null;
				}

				mContentView = value;
				// Each view binds to the active device rather than to the dialog's own view model.
				mContentView.DataContext = ((DaliDcaVM)DataContext).ActiveDevice;

				if (mContentView != null)
				{
					contentView.Content = mContentView;
					mContentView.MinHeight = mMinContentHeight;
					mContentView.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
					mContentView.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
					mContentView.Visibility = Visibility.Visible;
				}

				// Raised for all three flags because a switch can turn one off and another on.
				NotifyPropertyChanged("IsSceneActive");
				NotifyPropertyChanged("IsCommissionActive");
                NotifyPropertyChanged("IsTemplateActive");
			}
		}

		public FrameworkElement CommissioningView
		{
			get
			{
				// Created on first access and reused afterwards, so a view keeps its state across
				// switches.
				if (mCommissioningView == null)
				{
					mCommissioningView = new CommissioningView();
				}

				return mCommissioningView;
			}
		}

		public FrameworkElement ScenesView
		{
			get
			{
				if (mScenesView == null)
				{
					mScenesView = new ScenesView();
                }

				return mScenesView;
			}
		}

        public FrameworkElement TemplatesView
        {
            get
            {
                if (mTemplatesView == null)
                {
                    mTemplatesView = new TemplatesView();
                }

                return mTemplatesView;
            }
        }

		public MessageBoxResult ShowMessageBox(string theMessage,
			string theCaption = null,
			MessageBoxButton theButtons = MessageBoxButton.OK,
			MessageBoxImage theIcon = MessageBoxImage.None)
		{
			// Calls from a background thread are re-run synchronously on the UI dispatcher, and
			// the user's choice is returned.
			if (!Dispatcher.CheckAccess())
			{
				return Dispatcher.Invoke(() => ShowMessageBox(theMessage, theCaption, theButtons, theIcon));
			}

			Window window = null;
			// Any failure while looking up the window falls back to an unowned message box.
			try
			{
				window = Window.GetWindow(this);
			}
			catch
			{ }

			return window == null
				? MessageBox.Show(theMessage, theCaption == null ? string.Empty : theCaption, theButtons, theIcon)
				: MessageBox.Show(window, theMessage, theCaption == null ? string.Empty : theCaption, theButtons, theIcon);
		}
		#endregion Properties

		#region Toolbar events
		private void ToolStripButtonCommissioning_Click(object sender, EventArgs e)
		{
			ContentView = CommissioningView;
		}

		private void ToolStripButtonScenes_Click(object sender, EventArgs e)
		{
			ContentView = ScenesView;
		}

		private void ToolStripButtonEffects_Click(object sender, EventArgs e)
		{
		}

		private void ToolStripButtonTemplates_Click(object sender, EventArgs e)
		{
            ContentView = TemplatesView;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName fills in the calling property's name, and an empty name raises nothing.
		/// </summary>
		protected virtual void NotifyPropertyChanged([CallerMemberName] string thePropertyName = "")
		{
			if (PropertyChanged != null && !String.IsNullOrEmpty(thePropertyName))
			{
				PropertyChanged(this, new PropertyChangedEventArgs(thePropertyName));
			}
		}

		public virtual void Dispose()
		{
			// Drops every PropertyChanged subscriber.
			PropertyChanged = null;
		}
		#endregion Toolbar events

		public MainDialog()
		{
			InitializeComponent();
			// These minimums drive the clamping in the resize handler and the minimum content
			// height.
			MinWidth = 640;
			MinHeight = 180;
			Loaded += MainDialog_Loaded;

		}

        private void toolStripButtonAbout_Click(object sender, RoutedEventArgs e)
        {
            About about = new About();

            // Shown modally; the call returns only when the About window closes.
            about.ShowDialog();
        }
	}
	#endregion Class MainDialog
}
