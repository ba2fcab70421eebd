/*
 * Hosts a content area between a toolbar, header and footer, and swaps one of five lazily created
 * views into it while keeping it sized to the parent element. On load it measures the fixed chrome
 * height, hooks parent resize and drag events, and starts a background wait for the active device
 * to finish initialising before the commissioning view is shown. Toolbar and menu handlers ask for
 * confirmation where needed, then run a ProgressTask that calls one ChannelManager operation on
 * the view model passed as its argument. Those tasks finish in BackgroundWork_Completed, which
 * re-enables the UI and reports any exception. After every view switch the five Is...Active flags
 * are raised so their bindings refresh.
 */
using System.CodeDom.Compiler;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Xml;
using Microsoft.Win32;
using Briritor.Dalie64.DcaApp;
using Dalie64.Localization;

namespace Dalie64.DcaApp
{
	/// <summary>
	/// Interaction logic for MainDialog.xaml.
	/// </summary>
	public partial class MainDialog : UserControl, INotifyPropertyChanged, IMessageDisplay
	{
		/// <summary>
		/// The view currently placed in contentView, or null before the first switch; the
		/// Is...Active properties compare it by reference against the cached view fields below.
		/// </summary>
		private FrameworkElement mContentView = null;
		/// <summary>
		/// Each cached view stays null until its property getter first creates it; after that the
		/// same instance is reused, so a view keeps its state when the user switches away and back.
		/// </summary>
		FrameworkElement mCommissioningView = null;
		FrameworkElement mScenesView = null;
		FrameworkElement mTemplatesView = null;
		FrameworkElement mEffectsView = null;
		FrameworkElement mReportView = null;
		/// <summary>
		/// Smallest height the hosted view may take: MinHeight minus mHeightOffset, set in
		/// MainDialog_Loaded only when a parent exists.
		/// </summary>
		private double mMinContentHeight;
		/// <summary>
		/// Combined ActualHeight plus top and bottom margins of the toolbar, header and footer;
		/// subtracting it from the dialog height gives the height left for the content view.
		/// </summary>
		private double mHeightOffset;

		readonly System.Windows.Media.SolidColorBrush[] mChannelColors = new SolidColorBrush[] { new SolidColorBrush(Color.FromRgb(0x1f, 0x98, 0x33)), // green
																																					   new SolidColorBrush(Color.FromRgb(0x00, 0x88, 0xc1)) };// blue
		public MainDialog()
		{
			this.InitializeComponent();
			// These minimums are the floors MainDialog_SizeChanged clamps to, and MinHeight is
			// also the base for mMinContentHeight.
			this.MinWidth = 640;
			this.MinHeight = 180; 

			// Sizing work waits for Loaded because Parent and the chrome's ActualHeight values are
			// only meaningful after the first layout pass.
			this.Loaded += this.MainDialog_Loaded;
		}

		private void MainDialog_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (this.IsVisible)
			{
				ChannelManager box = (this.DataContext as DaliDcaVM).ActiveDevice;
			}
		}

		private void MainDialog_Loaded(object sender, RoutedEventArgs e)
		{
			if (this.Parent != null)
			{
				// Takes the parent's current size so the dialog fills it at once; later changes
				// arrive through MainDialog_SizeChanged.
				this.Width = (this.Parent as FrameworkElement).ActualWidth;
				this.Height = (this.Parent as FrameworkElement).ActualHeight;
				// Example: toolbar 30 high with margins 2 and 2, header 40 with 0 and 4, footer 24
				// with 4 and 0 gives an offset of 34 + 44 + 28 = 106.
				mHeightOffset = this.toolBar.ActualHeight + this.toolBar.Margin.Top + this.toolBar.Margin.Bottom + mainHeader.ActualHeight + mainHeader.Margin.Top + mainHeader.Margin.Bottom + mainFooter.ActualHeight + mainFooter.Margin.Top + mainFooter.Margin.Bottom;
				// With MinHeight 180 and the offset of 106 above, the content view's minimum
				// becomes 74.
				mMinContentHeight = this.MinHeight - mHeightOffset;
			}
			// Dragging over the toolbar or footer scrolls the content toward that edge, so items
			// outside the visible part can be reached during a drag.
			this.toolBar.DragEnter += this.ToolBar_DragEnter;
			this.mainFooter.DragEnter += this.Footer_DragEnter;
			(this.Parent as FrameworkElement).SizeChanged += this.MainDialog_SizeChanged;
			this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(MainDialog_IsVisibleChanged);
			// Started last, after all handlers are attached; the toolbar stays disabled until the
			// loader's completion handler runs.
			this.StartProjectLoader();
		}

		private void Footer_DragEnter(object sender, DragEventArgs e)
		{
			// Scrolls only when the scroll viewer actually shows a vertical bar; setting Effects
			// to None and Handled makes the footer itself refuse the drop.
			if (this.contentView.ComputedVerticalScrollBarVisibility == System.Windows.Visibility.Visible)
			{
				this.contentView.ScrollToBottom();
			}
			e.Effects = DragDropEffects.None;
			e.Handled = true;
		}

		private void ToolBar_DragEnter(object sender, DragEventArgs e)
		{
			// Mirror of Footer_DragEnter, scrolling to the top instead of the bottom.
			if (this.contentView.ComputedVerticalScrollBarVisibility == System.Windows.Visibility.Visible)
			{
				this.contentView.ScrollToTop();
			}
			e.Effects = DragDropEffects.None;
			e.Handled = true;
		}

		/// <summary>
		/// Subscribed on the parent, so e.NewSize is the parent's new size, which this handler
		/// copies onto the dialog and the hosted view.
		/// </summary>
		private void MainDialog_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (e.WidthChanged)
			{
				// Width is floored at MinWidth: a parent 500 wide still gives the dialog and
				// content 640, while a parent 900 wide gives 900.
				if (e.NewSize.Width < this.MinWidth)
				{
					this.Width = this.MinWidth;
				}
				else
				{
					this.Width = e.NewSize.Width;
				}
				if (mContentView != null)
				{
					this.mContentView.HorizontalAlignment = HorizontalAlignment.Stretch;
					this.mContentView.Width = e.NewSize.Width > this.MinWidth ? e.NewSize.Width : this.MinWidth;
				}
			}
			if (e.HeightChanged)
			{
				if (e.NewSize.Height < this.MinHeight)
				{
					this.Height = this.MinHeight;
				}
				else
				{
					this.Height = e.NewSize.Height;
				}
				if (mContentView != null)
				{	
					this.mContentView.VerticalAlignment = VerticalAlignment.Stretch;
					// Content height is parent height minus chrome, floored at the content
					// minimum: with offset 106 and minimum 74, a parent 600 high gives 494, a
					// parent 150 high gives 44, which is raised to 74.
					this.mContentView.Height = e.NewSize.Height - mHeightOffset > mMinContentHeight ? e.NewSize.Height - mHeightOffset : mMinContentHeight;
				}
			}

			if (e.HeightChanged || e.WidthChanged)
			{
				if (mContentView != null)
				{
					// UpdateLayout applies the new size at once, and a synchronous Invoke of the
					// empty delegate at Render priority returns only after the dispatcher has run
					// the work queued ahead of it, so the resized view is painted while the resize
					// is still in progress.
					mContentView.UpdateLayout();
					mContentView.Dispatcher.Invoke(DispatcherPriority.Render, MainDialog.EmptyDelegate);
				}
				this.Dispatcher.Invoke(DispatcherPriority.Render, MainDialog.EmptyDelegate);
				e.Handled = true;
			}
		}

		/// <summary>
		/// Help is handed to the application singleton.
		/// </summary>
		private void MainDialog_ShowHelp(object sender, EventArgs e)
		{
			DcaAppMain.Instance.ShowAppHelp();
		}


		private void StartProjectLoader()
		{
			// The view model is passed to the task constructor as its progress sink; the cast
			// throws if DataContext does not implement IProgressIndicator.
			ProgressTask task = new ProgressTask((IProgressIndicator)this.DataContext);
			task.DoWork += (object worker, DoWorkEventArgs param) =>
			{
				// The view model arrives through RunWorkerAsync's argument because DataContext is
				// a dependency property and cannot be read from the worker thread.
				ChannelManager box = (param.Argument as DaliDcaVM).ActiveDevice;
				if (box != null)
				{
					// Polls every 50 ms until the device reports InitialisationDone or the 3000 ms
					// budget runs out, which is at most 60 sleeps; after a timeout it still
					// continues to completion.
					for (int attempts = 3000; !box.InitialisationDone && (attempts > 0); attempts -= 50)
					{
						System.Threading.Thread.Sleep(50);
					}
				}
			};
			task.RunWorkerCompleted += this.BackgroundWorker_LoadDataCompleted;
			// Disabled so no view can be picked before the completion handler installs the
			// commissioning view.
			this.toolBar.IsEnabled = false;
			task.RunWorkerAsync(this.DataContext);
		}

		private void ChannelSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			DaliDcaVM vm = this.DataContext as DaliDcaVM;
			// The combo box index is used directly as the channel index, including -1 when the
			// selection is cleared.
			vm.ActiveDevice.ActiveChannelIdx = (sender as ComboBox).SelectedIndex;
		}

		/// <summary>
		/// Shows the commissioning view whether the wait ended by initialisation or by timeout; the
		/// completion's Error is not inspected here.
		/// </summary>
		private void BackgroundWorker_LoadDataCompleted(object theWorker, RunWorkerCompletedEventArgs theArguments)
		{
			this.ContentView = this.CommissioningView;
			this.toolBar.IsEnabled = true;
		}

		/// <summary>
		/// True only when the current view is exactly the cached commissioning instance; false
		/// before any view has been set.
		/// </summary>
		public bool IsCommissionActive
		{
			get
			{
				return (mContentView != null && mContentView == mCommissioningView);
			}
		}

		public bool IsSceneActive
		{
			get
			{
				return (mContentView != null && mContentView == mScenesView);
			}
		}

		public bool IsEffectActive
		{
			get
			{
				return (mContentView != null && mContentView == mEffectsView);
			}
		}

		public bool IsTemplateActive
		{
			get
			{
				return (mContentView != null && mContentView == mTemplatesView);
			}
		}

		public bool IsReportActive
		{
			get
			{
				return (mContentView != null && mContentView == mReportView);
			}
		}

		/// <summary>
		/// Each of the four selector visibilities is a constant Visible.
		/// </summary>
		public Visibility SceneSelectorVisibility
		{
			get
			{
				return Visibility.Visible;
			}
		}

		public Visibility EffectSelectorVisibility
		{
			get
			{
				return Visibility.Visible;
			}
		}

		public Visibility TemplateSelectorVisibility
		{
			get
			{
				return Visibility.Visible;
			}
		}

		public Visibility ReportSelectorVisibility
		{
			get
			{
				return Visibility.Visible;
			}
		}

		public FrameworkElement ContentView
		{
			get
			{
				return mContentView;
			}
			set
			{
				// The old view is collapsed and detached before the new one is attached, so the
				// scroll viewer never holds two views.
				if (mContentView != null)
				{
					mContentView.Visibility = System.Windows.Visibility.Collapsed;
					this.contentView.Content = null;

				}
				mContentView = value;
				// Every view gets the active device as DataContext, read again on each switch, so
				// a changed ActiveDevice is picked up the next time a view is shown.
				mContentView.DataContext = (this.DataContext as DaliDcaVM).ActiveDevice;
				if (mContentView != null)
				{
					this.contentView.Content = mContentView;
					// Uses the minimum computed in Loaded; it is still 0 if Loaded found no
					// parent.
					mContentView.MinHeight = mMinContentHeight;
					mContentView.HorizontalAlignment = HorizontalAlignment.Stretch;
					mContentView.VerticalAlignment = VerticalAlignment.Stretch;
					// The scenes view rebuilds its ECG tree every time it becomes current, not
					// only when it is first created.
					if (mContentView == mScenesView)
					{
						(mScenesView as ScenesView).RebuildEcgTree();
					}
					mContentView.Visibility = System.Windows.Visibility.Visible;
				}
				// All five flags are raised because a switch can change any two of them at once.
				this.NotifyPropertyChanged("IsSceneActive");
				this.NotifyPropertyChanged("IsCommissionActive");
				this.NotifyPropertyChanged("IsTemplateActive");
				this.NotifyPropertyChanged("IsReportActive");
				this.NotifyPropertyChanged("IsEffectActive");
			}
		}

		public FrameworkElement CommissioningView
		{
			get
			{
				// Created on first access and then cached; the other four view properties follow
				// the same pattern.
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

		public FrameworkElement EffectsView
		{
			get
			{
				if (mEffectsView == null)
				{
					mEffectsView = new EffectsView();
				}
				return mEffectsView;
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

		public FrameworkElement ReportView
		{
			get
			{
				if (mReportView == null)
				{
					mReportView = new ReportView();
				}
				return mReportView;
			}
		}

		public MessageBoxResult ShowMessageBox(string theMessage, string theCaption = null, MessageBoxButton theButtons = MessageBoxButton.OK, MessageBoxImage theIcon = MessageBoxImage.None)
		{
			// Called from another thread, the method re-enters itself synchronously on the UI
			// dispatcher and returns that call's result.
			if (!this.Dispatcher.CheckAccess())
			{
				return this.Dispatcher.Invoke<MessageBoxResult>(() => this.ShowMessageBox(theMessage, theCaption, theButtons, theIcon));
			}

			Window window = null;
			try
			{
				// A failed window lookup is swallowed; the box is then shown without an owner
				// window.
				window = Window.GetWindow(this);
			}
			catch
			{ }

			if (window != null)
			{
				// A null caption is shown as an empty string.
				return MessageBox.Show(window, theMessage, (theCaption == null ? String.Empty : theCaption), theButtons, theIcon);
			}
			return MessageBox.Show(theMessage, (theCaption == null ? String.Empty : theCaption), theButtons, theIcon);
		}


		/// <summary>
		/// Shared no-op used only to flush the dispatcher at Render priority in
		/// MainDialog_SizeChanged.
		/// </summary>
		private static Action EmptyDelegate = delegate { };


		#region Event handler

		/// <summary>
		/// Each toolbar button sets ContentView to the matching cached view.
		/// </summary>
		private void ToolStripButtonCommissioning_Click(object sender, EventArgs e)
		{
			this.ContentView = this.CommissioningView;
		}

		private void ToolStripButtonScenes_Click(object sender, EventArgs e)
		{
			this.ContentView = this.ScenesView;
		}

		private void ToolStripButtonEffects_Click(object sender, EventArgs e)
		{
			this.ContentView = this.EffectsView;
		}

		private void ToolStripButtonTemplates_Click(object sender, EventArgs e)
		{
			this.ContentView = this.TemplatesView;
		}

		private void ToolStripButtonReport_Click(object sender, EventArgs e)
		{
			this.ContentView = this.ReportView;
		}

		private void ImportMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// The confirmation box is owned by the window of DcaAppMain.Instance.ActiveUI, and the
			// import only proceeds on OK.
			if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), XmlLangDictionary.Get("MSGBOX_TEXT_IMPORT", "All configuration data will be overwritten!\nAre you sure?"), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
			{

				Microsoft.Win32.OpenFileDialog openDialog = new Microsoft.Win32.OpenFileDialog();

				openDialog.Title = XmlLangDictionary.Get("DIALOG_IMPORT_TITLE", "Import");
				openDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
				openDialog.FilterIndex = 1;

				// ShowDialog returns bool?, so comparing with true treats both cancel and null as
				// no file chosen.
				if ((openDialog.ShowDialog() == true) && (!string.IsNullOrEmpty(openDialog.FileName)))
				{

					ProgressTask importTask = new ProgressTask(this.DataContext as DaliDcaVM);

					importTask.DoWork += (worker, param) =>
					{
						ChannelManager devData = (param.Argument as DaliDcaVM).ActiveDevice;
						XmlDocument loadDoc = new XmlDocument();
						// The file is loaded on the worker thread; a read or parse exception ends
						// up in the completion's Error and is shown there.
						loadDoc.Load(openDialog.FileName);
						if (loadDoc.DocumentElement != null)
						{
							// Two formats are accepted: the current one whose root name is
							// DeviceWrapper.XML_ROOTNAME, and a legacy one rooted at
							// Dalie64Controller; any other root leaves the configuration unchanged
							// and shows no message.
							if (loadDoc.DocumentElement.Name == DeviceWrapper.XML_ROOTNAME)
							{
								// A missing type attribute is accepted; only a present value that
								// differs from this device type aborts.
								XmlAttribute devType = loadDoc.DocumentElement.Attributes["type"];
								// check if loaded document is suitable for this device type
								if ( devType != null && devType.Value != "e64")
								{
									(worker as IMessageDisplay).ShowMessageBox(XmlLangDictionary.Get("MSGBOX_TEXT_INVALIDDEVICE", "The input file does not belong to the device type you are working with. Aborting import..."), XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
									// Returning without an exception ends the task normally, so
									// the completion handler shows no further error after this
									// message.
									return;
								}
								// The worker is passed as the progress indicator so the channel
								// can report progress while it parses the document.
								devData.ActiveChannel.Initialize(loadDoc.DocumentElement, worker as IProgressIndicator);
							}
							else if (loadDoc.DocumentElement.Name == "Dalie64Controller")
							{
								// The legacy path converts the old document, then moves every
								// Assigned or NotAssigned ECG to Backup; the message below asks
								// the user to run Restore.
								devData.ActiveChannel.InitWithOldXml(loadDoc.DocumentElement, worker as IProgressIndicator);
								foreach (ECG ecg in devData.ActiveChannel.ECGs)
								{ // fake assigned states to backup-state
									if (ecg.StateFlag == ECG.CommissioningFlag.Assigned || ecg.StateFlag == ECG.CommissioningFlag.NotAssigned)
									{
										ecg.StateFlag = ECG.CommissioningFlag.Backup;
									}
								}
								(worker as IMessageDisplay).ShowMessageBox(XmlLangDictionary.Get("MSGBOX_TEXT_OLDXML", "An old configuration file has been imported successfully.\nIt is mandantory to execute 'Restore' to get this configuration active!"), XmlLangDictionary.Get("DIALOG_CAPTION_INFO", "Information"), MessageBoxButton.OK, MessageBoxImage.Hand);
							}
						}
					};
					importTask.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BackgroundWork_Completed);
					// Import and export disable the whole control, while device tasks disable only
					// the toolbar; BackgroundWork_Completed re-enables both either way.
					this.IsEnabled = false;
					importTask.RunWorkerAsync(this.DataContext);
				}
			}
		}

		private void ExportMenuItem_Click(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.SaveFileDialog saveDialog = new Microsoft.Win32.SaveFileDialog();

			saveDialog.Title = XmlLangDictionary.Get("DIALOG_EXPORT_TITLE", "Export");
			saveDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
			saveDialog.FilterIndex = 1;

			if ((saveDialog.ShowDialog() == true) && (!string.IsNullOrEmpty(saveDialog.FileName)))
			{

				ProgressTask exportTask = new ProgressTask(this.DataContext as DaliDcaVM);

				exportTask.DoWork += (worker, param) =>
				{
					ChannelManager box = (param.Argument as DaliDcaVM).ActiveDevice;
					// The active channel is serialised and saved on the worker thread; write
					// errors reach the completion handler as Error.
					XmlDocument saveDoc = box.ActiveChannel.Serialize();
					saveDoc.Save(saveDialog.FileName);
				};
				exportTask.RunWorkerCompleted += this.BackgroundWork_Completed;
				this.IsEnabled = false;
				exportTask.RunWorkerAsync(this.DataContext);
			}
		}

		/// <summary>
		/// After confirmation, Upload runs in the background with the view model; the prompt warns
		/// that the existing configuration will be overwritten.
		/// </summary>
		private void ToolStripButtonSync_Click(object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), XmlLangDictionary.Get("MSGBOX_TEXT_UPLOAD", "Reading all data from device.\nExisting configuration will be overwritten.\nAre you sure?"), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
			{

				ProgressTask uploadTask = new ProgressTask(this.DataContext as DaliDcaVM);

				uploadTask.DoWork += (worker, param) =>
				{
					DaliDcaVM vm = (param.Argument as DaliDcaVM);
					ChannelManager box = vm.ActiveDevice;
					if (box != null)
					{
						box.Upload(vm);
					}
				};
				// The toolbar is disabled before the task starts so no second operation can be
				// launched while it runs.
				this.toolBar.IsEnabled = false;
				uploadTask.RunWorkerCompleted += this.BackgroundWork_Completed;
				uploadTask.RunWorkerAsync(this.DataContext);
			}
		}

		/// <summary>
		/// Same confirm-then-background pattern as the sync button, calling ReadNames on the active
		/// device.
		/// </summary>
		private void ReadNamesMenuItem_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), XmlLangDictionary.Get("MSGBOX_TEXT_RDNAMES", "Reading names/description data from device.\nExisting names will be overwritten.\nAre you sure?"), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
			{

				ProgressTask namesTask = new ProgressTask(this.DataContext as DaliDcaVM);

				namesTask.DoWork += (worker, param) =>
				{
					DaliDcaVM vm = (param.Argument as DaliDcaVM);
					ChannelManager box = vm.ActiveDevice;
					if (box != null)
					{
						box.ReadNames(vm);
					}
				};
				this.toolBar.IsEnabled = false;
				namesTask.RunWorkerCompleted += this.BackgroundWork_Completed;
				namesTask.RunWorkerAsync(this.DataContext);
			}
		}

		/// <summary>
		/// Calls WriteNames; the prompt warns that names may be cut to 10 bytes on the device.
		/// </summary>
		private void WriteNamesMenuItem_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), XmlLangDictionary.Get("MSGBOX_TEXT_WRNAMES", "Writing names/description data to device.\nDue to limited device resources\nthe names maybe truncated (max 10 bytes).\nAre you sure?"), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
			{

				ProgressTask namesTask = new ProgressTask(this.DataContext as DaliDcaVM);

				namesTask.DoWork += (worker, param) =>
				{
					DaliDcaVM vm = (param.Argument as DaliDcaVM);
					ChannelManager box = vm.ActiveDevice;
					if (box != null)
					{
						box.WriteNames(vm);
					}
				};
				this.toolBar.IsEnabled = false;
				namesTask.RunWorkerCompleted += this.BackgroundWork_Completed;
				namesTask.RunWorkerAsync(this.DataContext);
			}
		}

		/// <summary>
		/// Calls ClearXML on the active device after confirmation.
		/// </summary>
		private void InternInitMenuItem_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), XmlLangDictionary.Get("MSGBOX_TEXT_PRJINIT", "Clear internal XML data.\nAre you sure?"), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
			{

				ProgressTask namesTask = new ProgressTask(this.DataContext as DaliDcaVM);

				namesTask.DoWork += (worker, param) =>
				{
					DaliDcaVM vm = (param.Argument as DaliDcaVM);
					ChannelManager box = vm.ActiveDevice;
					if (box != null)
					{
						box.ClearXML(vm);
					}
				};
				this.toolBar.IsEnabled = false;
				namesTask.RunWorkerCompleted += this.BackgroundWork_Completed;
				namesTask.RunWorkerAsync(this.DataContext);
			}
		}

		/// <summary>
		/// Calls ReadScenes on the active device after confirmation.
		/// </summary>
		private void ReadScenesMenuItem_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), XmlLangDictionary.Get("MSGBOX_TEXT_RDSCENES", "Reading scenes data from device.\nExisting data will be overwritten.\nAre you sure?"), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
			{

				ProgressTask namesTask = new ProgressTask(this.DataContext as DaliDcaVM);

				namesTask.DoWork += (worker, param) =>
				{
					DaliDcaVM vm = (param.Argument as DaliDcaVM);
					ChannelManager box = vm.ActiveDevice;
					if (box != null)
					{
						box.ReadScenes(vm);
					}
				};
				this.toolBar.IsEnabled = false;
				namesTask.RunWorkerCompleted += this.BackgroundWork_Completed;
				namesTask.RunWorkerAsync(this.DataContext);
			}
		}

		/// <summary>
		/// Calls ReadFx on the active device after confirmation.
		/// </summary>
		private void ReadFxMenuItem_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), XmlLangDictionary.Get("MSGBOX_TEXT_RDFX", "Reading effect data from device.\nExisting data will be overwritten.\nAre you sure?"), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
			{

				ProgressTask namesTask = new ProgressTask(this.DataContext as DaliDcaVM);

				namesTask.DoWork += (worker, param) =>
				{
					DaliDcaVM vm = (param.Argument as DaliDcaVM);
					ChannelManager box = vm.ActiveDevice;
					if (box != null)
					{
						box.ReadFx(vm);
					}
				};
				this.toolBar.IsEnabled = false;
				namesTask.RunWorkerCompleted += this.BackgroundWork_Completed;
				namesTask.RunWorkerAsync(this.DataContext);
			}
		}

		/// <summary>
		/// Calls ReadTpl on the active device after confirmation.
		/// </summary>
		private void ReadTplMenuItem_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), XmlLangDictionary.Get("MSGBOX_TEXT_RDTPL", "Reading template data from device.\nExisting data will be overwritten.\nAre you sure?"), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
			{

				ProgressTask namesTask = new ProgressTask(this.DataContext as DaliDcaVM);

				namesTask.DoWork += (worker, param) =>
				{
                    DaliDcaVM vm = (param.Argument as DaliDcaVM);
                    ChannelManager box = vm.ActiveDevice;
                    if (box != null)
                    {
                        box.ReadTpl(vm);
                    }
                };
				this.toolBar.IsEnabled = false;
				namesTask.RunWorkerCompleted += this.BackgroundWork_Completed;
				namesTask.RunWorkerAsync(this.DataContext);
			}
		}

		/// <summary>
		/// Shared by every task except the project loader; it re-enables both the control and the
		/// toolbar, whichever one its task had disabled.
		/// </summary>
		private void BackgroundWork_Completed(object theWorker, RunWorkerCompletedEventArgs theArguments)
		{
			this.IsEnabled = true;
			this.toolBar.IsEnabled = true;
			// Only an exception raised in DoWork reaches this point; tasks that returned early,
			// such as a rejected import, show nothing here.
			if (theArguments.Error != null)
			{
				this.ShowMessageBox(theArguments.Error.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}
		#endregion
		
		#region INotifyPropertyChanged:
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName fills in the calling property's name when none is given; an empty name
		/// or no subscribers means no event is raised.
		/// </summary>
		protected virtual void NotifyPropertyChanged([CallerMemberName] string thePropertyName = "")
		{
			if (this.PropertyChanged != null && !String.IsNullOrEmpty(thePropertyName))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(thePropertyName));
			}
		}

		#endregion

		public virtual void Dispose()
		{
			// Dropping all subscribers so no bindings keep listening to this dialog.
			this.PropertyChanged = null;
		}

		private void toolStripButtonAbout_Click(object sender, RoutedEventArgs e)
		{
			// The About dialog is modal, so this handler blocks until it is closed.
			About dlg = new About();
			dlg.ShowDialog();
		}
	}
}
