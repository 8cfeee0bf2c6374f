/*
 * Runs one page of a firmware upgrade wizard. When the page loads, it reads the device type from
 * the flash file and builds the matching upgrade handler. It gives that handler two callbacks:
 * ShowProgress for progress and DeviceUpgradeState for changes of state. Both callbacks post their
 * work to the UI dispatcher, so a handler may call them from its own thread. The reported state
 * decides which message, buttons and progress bar are shown, and whether the wizard is told the
 * page is ready (through Ready) and that the process is complete (through App.ProcessComplete).
 * Ctrl+U starts the upgrade and Escape cancels it; the handler's CanUpgrade and UpgradeRunning
 * flags enable those commands, and OnUnload releases the handler and saves the configuration.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using System.IO.Ports;

using MeldaVan.Eng.TelnoNex;


namespace MeldaVan.ValneLio
{
	/// <summary>
	/// Interaction logic for UpgradePage.xaml
	/// </summary>
	public partial class UpgradePage : WizardPage
	{
		private const int ADDRESS_SZ = 4;// number of bytes in an address
		private const int MAX_RETRIES = 4;//maximum number of retries in programming

		private const string _DefaultExt = ".pgm";

		private const string _Filter = "Firmware(*.BIN)|*.BIN|All(*.*)|*";

		/// <summary>
		/// Protected so derived pages can read or replace the default firmware file name.
		/// </summary>
		protected string _FileName = "MonarkTivaDbg.BIN";

		/// <summary>
		/// This constructor skips SetupCommands, so the Upgrade and Cancel buttons get no commands
		/// or key bindings and keep whatever visibility the XAML gives them.
		/// </summary>
		public UpgradePage()
		{
			AppConfig.LogEntry("UpgradePage::UpgradePage()");
			InitializeComponent();
		}

		private UpgradeDevice _UpgradeDevice;
		/// <summary>
		/// Returns null both when no handler has been created and when the handler has no thread.
		/// Every caller here also checks IsAlive before joining or aborting.
		/// </summary>
		public Thread UpgradeThread
		{
			get { if (_UpgradeDevice == null) return null; if (_UpgradeDevice.UpgradeThread == null) return null; return _UpgradeDevice.UpgradeThread; }
		}

		/// <summary>
		/// SetupCommands must follow InitializeComponent, because it reaches the named XAML
		/// elements btUpgrade, btCancel and bpProgressBar, which only exist once the component is
		/// initialized.
		/// </summary>
		public UpgradePage(PageReadyDelegate pageReadyCallBack)
			: base(pageReadyCallBack)
		{
			AppConfig.LogEntry("UpgradePage::UpgradePage(pageReadyCallBack)");
			InitializeComponent();

			SetupCommands();
		}

		/// <summary>
		/// Builds one private RoutedCommand for Upgrade and one for Cancel, registers a key binding
		/// and a command binding for each on this page, and sets the starting layout. The Upgrade
		/// button is shown, the progress bar is hidden but keeps its layout space, and Cancel is
		/// collapsed so it takes no space.
		/// </summary>
		protected void SetupCommands()
		{
			RoutedCommand upgradeCmd = new RoutedCommand();
			KeyBinding kbUpgradeCmd = new KeyBinding(upgradeCmd,Key.U,ModifierKeys.Control);
			InputBindings.Add(kbUpgradeCmd);
			// Because the binding carries a CanExecute handler, WPF re-queries it and enables or
			// disables btUpgrade to match the handler's CanUpgrade flag, without any explicit
			// IsEnabled code.
			CommandBindings.Add(new CommandBinding(upgradeCmd,UpgradeCmdExecuted,UpgradeCmdCanExecute));
			btUpgrade.Command = upgradeCmd;
						
			RoutedCommand cancelCmd = new RoutedCommand();
			KeyBinding kbCancelCmd = new KeyBinding(cancelCmd,Key.Escape,ModifierKeys.None);
			InputBindings.Add(kbCancelCmd);
			// Escape has no modifier, so pressing it anywhere within the focused page routes to
			// CancelCmdCanExecute and then, if allowed, to CancelCmdExecuted.
			CommandBindings.Add(new CommandBinding(cancelCmd,CancelCmdExecuted,CancelCmdCanExecute));
			btCancel.Command = cancelCmd;

			btUpgrade.Visibility = System.Windows.Visibility.Visible;
			
			// Progress bar should be hidden
			bpProgressBar.Visibility = System.Windows.Visibility.Hidden;

			// Cancel button should be collapsed
			btCancel.Visibility = System.Windows.Visibility.Collapsed;
		}

		/// <summary>
		/// Wraps plain text in a single-run paragraph and passes it to the paragraph overload. Any
		/// failure is logged and never reaches the caller.
		/// </summary>
		public void ShowMessage(String msg)
		{
			try
			{
				Paragraph p1 = new Paragraph();
				p1.Inlines.Add(new Run(msg)); 
				ShowMessage(p1);
			}
			catch (Exception e)
			{
				AppConfig.LogEntry(e);
			}
		}
		/// <summary>
		/// Replaces the whole flow document with p1 and, if given, p2. The change is queued with
		/// BeginInvoke, so it may be called from any thread and returns before the display changes.
		/// A WPF Block can belong to only one document, which is why every caller builds new
		/// paragraphs each time.
		/// </summary>
		public void ShowMessage(Paragraph p1, Paragraph p2 = null)
		{
			try
			{
				FlowDoc1.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(
				() =>
				{
					try
					{
						// Clearing first makes each call replace the previous message rather than
						// append to it.
						FlowDoc1.Blocks.Clear();
						FlowDoc1.Blocks.Add(p1);
						if (p2 != null)
						{ 
							FlowDoc1.Blocks.Add(p2);
						}
					}
					catch (Exception e)
					{
						AppConfig.LogEntry(e);
					}
				}));
			}
			catch (Exception e)
			{
				AppConfig.LogEntry(e);
			}
		}

		#region Overridden Methods
		// Overrides
		public override void Close()
		{
			// base.Close runs before OnUnload, so the handler is unloaded, _Device is closed and
			// the configuration is saved only after the base page has closed. An exception from
			// base.Close skips all of that and is only logged.
			try
			{
				AppConfig.LogEntry("UpgradePage::Close()");
				base.Close();
				OnUnload();
			}
			catch (Exception e)
			{
				AppConfig.LogEntry(e);
			}
		}

		/// <summary>
		/// Resets the progress bar and both message lines, then creates the handler. If the device
		/// type is unknown, the exception is shown in a message box and _UpgradeDevice keeps its
		/// earlier value. If that value is null, the Upgrade command stays disabled.
		/// </summary>
		public override void OnLoad()
		{
			try
			{
				AppConfig.LogEntry("UpgradePage::OnLoad()");
				bpProgressBar.Value = 0;
				bpProgressBar.Visibility = Visibility.Hidden;
				tbMsg1.Text = string.Empty;
				tbMsg2.Text = string.Empty;
				CreateUpgradeDevice();
			}
			catch (Exception e)
			{
				AppConfig.LogEntry(e);
				MessageBox.Show(e.Message, "Error");
			}
		}

		/// <summary>
		/// Unloads the handler before closing _Device, and saves AppConfig last. If either earlier
		/// step throws, the save is skipped and the error is logged and shown in a message box.
		/// </summary>
		public override void OnUnload()
		{
			try
			{
				AppConfig.LogEntry("UpgradePage::OnUnload()");
				if (_UpgradeDevice != null)
				{
					_UpgradeDevice.OnUnload();
				}
				if (_Device != null)
				{
					_Device.Close();
				}
				AppConfig.Save();
			}
			catch (Exception e)
			{
				AppConfig.LogEntry(e);
				MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}
		#endregion

		/// <summary>
		/// Only logs the event; all setup is done in OnLoad instead.
		/// </summary>
		public override void PageLoaded(object sender, RoutedEventArgs e)
		{
			try
			{
				AppConfig.LogEntry("UpgradePage::PageLoaded()");
			}
			catch (Exception ex)
			{
				AppConfig.LogEntry(ex);
				MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		/// <summary>
		/// Called by the handler with a state and two optional messages. The whole body is posted
		/// to the dispatcher, so it may be called from any thread. States other than Pending,
		/// Confirmed, Unconfirmed, Okay and Aborted change only the two message lines.
		/// </summary>
		public void DeviceUpgradeState(Object sender, TaskState taskState, string msg1, string msg2)
		{
			try
			{
				AppConfig.LogEntry(string.Format("UpgradePage::DeviceUpgradeState({0})", taskState));
				bpProgressBar.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,new System.Action(
				() =>
				{ 
					try {
						// Pending means the handler is ready to start. It builds an introductory
						// paragraph (p1) and a device and upgrade summary in its own font (p2),
						// then leaves only the Upgrade button visible.
						if(taskState == TaskState.Pending)
						{
							// Task starting, time to query user
							Paragraph p1 = new Paragraph();
							Paragraph p2 = new Paragraph();
							p2.FontFamily = new FontFamily("Times New Roman");
							p2.FontSize = 14;
							
							p1.Inlines.Add(new Run("The PRIVALIN-Garriza Firmware Upgrade Wizard has enough information to start the firmware upgrade. "));
							p1.Inlines.Add(new Run("If you want to review or change any settings, click \"Back\". "));
							p1.Inlines.Add(new Run("If you are satisfied with the settings, click \"Upgrade\" to start the upgrade.\n"));

							p2.Inlines.Add(new Bold(new Run("Device information:\n")));
							// Device information
							if (msg1 != null && msg1.Length > 0)
							{
								p2.Inlines.Add(new Run(string.Format("    {0}\n",msg1)));
							}
							else
							{
								p2.Inlines.Add(new Run(string.Format("    {0}\n", _UpgradeDevice.DeviceID)));
							}
							// A PCA of zero is left out. A nonzero one is zero-padded to six
							// digits, so 1234 prints as "Board PCA001234".
							if (App.FlashFile.DevInfo.PCA != 0)
							{
								p2.Inlines.Add(new Run(string.Format("    Board PCA{0:d6}\n", App.FlashFile.DevInfo.PCA)));
							}
							if (App.FlashFile.DevInfo.HostPCA != 0)
							{
								p2.Inlines.Add(new Run(string.Format("    HostBoard PCA{0:d6}\n", App.FlashFile.DevInfo.HostPCA)));
							}
							p2.Inlines.Add(new Bold(new Run("\nUpgrade information:\n")));
							p2.Inlines.Add(new Bold(new Run("Version: ")));
							// "F2" always prints two decimals, so a version of 3.5 shows as
							// "3.50".
							p2.Inlines.Add(new Run(App.FlashFile.FirmwareVersion.ToString("F2") + "\n"));
							p2.Inlines.Add(new Bold(new Run("Label: ")));
							p2.Inlines.Add(new Run(App.FlashFile.Label + "\n"));
							p2.Inlines.Add(new Bold(new Run("Comments:\n")));
							p2.Inlines.Add(new Run(App.FlashFile.Comments + "\n"));
							p2.Inlines.Add(new Bold(new Run("Revision History:\n")));
							p2.Inlines.Add(new Run(App.FlashFile.RevisionHistory + "\n"));

							ShowMessage(p1, p2);

							btUpgrade.Visibility = Visibility.Visible;
							bpProgressBar.Visibility = System.Windows.Visibility.Collapsed;
							btCancel.Visibility = System.Windows.Visibility.Collapsed;
							AppConfig.LogEntry("Upgrade procedure READY");
						}
						else
						{
							// Confirmed means the upgrade has started. The page shows a warning
							// not to interrupt it, swaps the Upgrade button for the progress bar
							// and Cancel, and calls Ready with false and false while the work
							// runs.
							if (taskState == TaskState.Confirmed)
							{
								Paragraph p1 = new Paragraph();

								p1.Inlines.Add(new Run("The PRIVALIN-Garriza Firmware Upgrade Wizard is now performing the requested upgrade. "));
								p1.Inlines.Add(new Run("This may take several minutes. "));
								p1.Inlines.Add(new Run("Do not cycle power, disconnect the device, or otherwise interrupt the upgrade process. "));
								p1.Inlines.Add(new Run("Interrupting the upgrade could cause the device to malfunction, requiring a return to the factory for repair. "));
								p1.Inlines.Add(new Run("If it is necessary to abort the upgrade, press the \"Cancel\" button and wait for the task to abort\n"));

								ShowMessage(p1);

								btUpgrade.Visibility = Visibility.Collapsed;
								bpProgressBar.Visibility = System.Windows.Visibility.Visible;
								btCancel.Visibility = System.Windows.Visibility.Visible;

								AppConfig.LogEntry("Upgrade procedure START");
								Ready(this, false, false);
							}
							else
							{
								// Unconfirmed is the unclear-outcome path. The page restores the
								// Upgrade button and waits up to 3000 ms for the upgrade thread to
								// end. That wait runs on the UI thread, so the window does not
								// respond meanwhile. It then marks the process complete and calls
								// Ready with true and false.
								if (taskState == TaskState.Unconfirmed)
								{ 
									Paragraph p1 = new Paragraph();
									p1.Inlines.Add(new Run("The device does not appear to have upgraded properly.\n"));
									p1.Inlines.Add(new Run("If the device has not shown any indication of restarting after several minutes,\n"));
									p1.Inlines.Add(new Run("power off the unit, wait 3 seconds, and then power it back on.\n"));
									p1.Inlines.Add(new Run("If the device still fails to restart, contact PRIVALIN-Garriza for assistance\n"));
									ShowMessage(p1);

									btUpgrade.Visibility = Visibility.Visible;
									bpProgressBar.Visibility = System.Windows.Visibility.Collapsed;
									btCancel.Visibility = System.Windows.Visibility.Collapsed;
									if (UpgradeThread != null && UpgradeThread.IsAlive)
									{
										UpgradeThread.Join(3000);
									}
									App.ProcessComplete = true;
									AppConfig.LogEntry("Upgrade procedure ERROR");
									Ready(this, true,false);
								}
								else
								{
									// Okay shows success with the handler's DeviceID, waits up to
									// 3000 ms for the thread the same way, and calls Ready with
									// true and true.
									if (taskState == TaskState.Okay)
									{
										Paragraph p1 = new Paragraph();

										p1.Inlines.Add(new Run("Congratulations!\n\n"));
										p1.Inlines.Add(new Run("You have successfully upgraded your PRIVALIN-Garriza device.\n\n"));
										p1.Inlines.Add(new Run(_UpgradeDevice.DeviceID));
										p1.Inlines.Add(new Run("\n\nClick on \"Close\" to exit the application."));

										ShowMessage(p1);
										
										btUpgrade.Visibility = Visibility.Visible;
										bpProgressBar.Visibility = System.Windows.Visibility.Collapsed;
										btCancel.Visibility = System.Windows.Visibility.Collapsed;
										if (UpgradeThread != null && UpgradeThread.IsAlive)
										{
											UpgradeThread.Join(3000);
										}
										App.ProcessComplete = true;
										AppConfig.LogEntry("Upgrade procedure COMPLETE");
										Ready(this,true,true);
									}
									else
									{
										// Aborted ends the same way as Okay (the 3000 ms join,
										// ProcessComplete, then Ready with true and true) but
										// tells the user the upgrade can be done later.
										if (taskState == TaskState.Aborted)
										{
											Paragraph p1 = new Paragraph();

											p1.Inlines.Add(new Run("Upgrade task aborted.\n\n"));
											p1.Inlines.Add(new Run("You can always upgrade your PRIVALIN-Garriza device later.\n\n"));
											p1.Inlines.Add(new Run("If you want to review or change any settings, click \"Back\". "));
											p1.Inlines.Add(new Run("Click on \"Close\" to exit the application.\n"));
											ShowMessage(p1);

											btUpgrade.Visibility = Visibility.Visible;
											bpProgressBar.Visibility = System.Windows.Visibility.Collapsed;
											btCancel.Visibility = System.Windows.Visibility.Collapsed;
											if (UpgradeThread != null && UpgradeThread.IsAlive)
											{
												UpgradeThread.Join(3000);
											}
											App.ProcessComplete = true;
											AppConfig.LogEntry("Upgrade procedure ABORTED");
											Ready(this,true,true);
										}
									}
								}
							}
						}
						// Runs for every state after the state-specific display. A null message
						// leaves its line unchanged, while an empty one clears it. For Pending,
						// msg1 also appears in the device information above.
						if (msg1 != null)
						{
							tbMsg1.Text = msg1.Trim();
						}
						if (msg2 != null)
						{
							tbMsg2.Text = msg2.Trim();
						}
					}
					catch (Exception ex)
					{
						AppConfig.LogEntry(ex);
					}
					finally
					{
						// Problem with containing window not updating
						this.InvalidateVisual();
						// The finally block redraws and refocuses the page even after an
						// exception. The Ctrl+U and Escape input bindings live on this page and
						// only fire while focus is inside it.
						this.Focus();
					}
				}));
			}
			catch (Exception ex)
			{
				AppConfig.LogEntry(ex);
			}
		}

		/// <summary>
		/// Maps the flash file's device type to one handler class. Each handler is built the same
		/// way: with this page, ShowProgress for progress and DeviceUpgradeState for state changes.
		/// An unmatched type is logged and rethrown, and OnLoad catches it and shows it to the
		/// user.
		/// </summary>
		private void CreateUpgradeDevice()
		{
			try
			{
				PRIVALINDeviceType deviceType = App.FlashFile.DeviceType;

				AppConfig.LogEntry(string.Format("UpgradePage::CreateUpgradeDevice({0})", deviceType));

				switch (deviceType)
				{
                    case PRIVALINDeviceType.UPG_2090_POWER:
						_UpgradeDevice = new Upgrade2090(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_MICROWAVE_BEAM_VOLTAGE:
						_UpgradeDevice = new UpgradeMBV(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_WATTMETER:
						_UpgradeDevice = new UpgradeHI1710A(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_POWER_METER:
						_UpgradeDevice = new UpgradeHI2200(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_DB2790_GAFCHROMIC_ELECTROMETER:
						_UpgradeDevice = new UpgradeHI2790B(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_HI3603:
						_UpgradeDevice = new UpgradeOrthoAxis(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_2005:
						_UpgradeDevice = new Upgrade2005(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    // Both of these device types share one handler class.
                    case PRIVALINDeviceType.UPG_NSI_2005_CONTROLLER:
                    case PRIVALINDeviceType.UPG_NSI_2005_HEAD_DRIVE:
						_UpgradeDevice = new Upgrade2005Controller(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_2006: 
						_UpgradeDevice = new Upgrade2006(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_2006_CONTROLLER:
						_UpgradeDevice = new Upgrade2006Controller(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_2303:
						_UpgradeDevice = new Upgrade2303(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_2303_CONTROLLER:
						_UpgradeDevice = new Upgrade2303Controller(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_2006P_COLUMN_DRIVE:
						_UpgradeDevice = new Upgrade2006ColumnDrive(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_2006P_COLUMN_DRIVE_CONTROLLER:
						_UpgradeDevice = new Upgrade2006ColumnDriveController(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_SMART700_DRIVE:
						_UpgradeDevice = new UpgradeSmart700Drive(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_SMART700_DRIVE_CONTROLLER:
						_UpgradeDevice = new UpgradeSmart700DriveController(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_TWO_AXIS:
						_UpgradeDevice = new Upgrade2Axis(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_TWO_AXIS_CONTROLLER:
						_UpgradeDevice = new Upgrade2AxisController(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_THREE_AXIS:
						_UpgradeDevice = new Upgrade3Axis(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_THREE_AXIS_CONTROLLER:
						_UpgradeDevice = new Upgrade3AxisController(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_FTC:
						_UpgradeDevice = new Upgrade5GTestCell(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_FAN:
						_UpgradeDevice = new Upgrade5GTestCellController(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_5705:
						_UpgradeDevice = new UpgradeAMS5705(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_5705_CONTROLLER:
						_UpgradeDevice = new UpgradeAMS5705Controller(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_ITRP_FIXTURE:
						_UpgradeDevice = new UpgradeITRPCalFixture(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_ITRP_FIXTURE_CONTROLLER:
						_UpgradeDevice = new UpgradeITRPCalFixtureController(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_RING_HEAD:
						_UpgradeDevice = new UpgradeRingPositioner(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_RING_HEAD_CONTROLLER:
						_UpgradeDevice = new UpgradeRingPositionerController(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_SWITCHBOX:
						_UpgradeDevice = new UpgradeRingSwitchBox(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_LINEAR_SLIDER_POSITIONER:
						_UpgradeDevice = new UpgradeLinearSlider(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_LINEAR_SLIDER_POSITIONER_CONTROLLER:
						_UpgradeDevice = new UpgradeLinearSliderController(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_ITRP_DUAL_HEAD_POSITIONER_ETHERNET:
						_UpgradeDevice = new UpgradeDualHeadPositionerEther(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_NSI_ITRP_DUAL_HEAD_POSITIONER_CONTROLLER:
						_UpgradeDevice = new UpgradeDualHeadPositionerController(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_PROBE_SPINNER_POSITIONER:
						_UpgradeDevice = new UpgradeProbeSpinnerPositioner(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_PROBE_SPINNER_POSITIONER_CONTROLLER:
						_UpgradeDevice = new UpgradeProbeSpinnerPositionerController(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_SM_SERIES_ETHERNET:
						_UpgradeDevice = new Upgrade8ChannelPA(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_SM_SERIES_6GHZ_ETHERNET:
						_UpgradeDevice = new Upgrade8ChannelPA6GHZ(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_SM_6GHZ_TEMP_CONTROLLER_ETHERNET:
						_UpgradeDevice = new UpgradePA6GHZTempControl(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_CUSTOM_TRIGGER:
						_UpgradeDevice = new UpgradeLTECustomTrigger(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_CUSTOM_TRIGGER_CONTROLLER:
						_UpgradeDevice = new UpgradeLTECustomTriggerController(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_16BIT_IO_MODULE:
						_UpgradeDevice = new Upgrade16BitIOCommunicationModule(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_16BIT_IO_MODULE_CONTROL_MODULE:
						_UpgradeDevice = new Upgrade16BitIOControllerModule(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_ETSLCOMM_MODULE:
						_UpgradeDevice = new UpgradeCALSAVIOCommModule(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_SATURN_ETHERNET_MODULE:
						_UpgradeDevice = new UpgradeSaturn(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_DEMO_CHAMBER:
						_UpgradeDevice = new UpgradeDemoChamber(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_DEMO_CHAMBER_CONTROLLER:
						_UpgradeDevice = new UpgradeDemoController(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_CUSTOM_GATING_GENERATOR:
						_UpgradeDevice = new UpgradeCustomGatingGen(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_CUSTOM_GATING_GENERATOR_CONTROLLER:
						_UpgradeDevice = new UpgradeCustomGatingGenController(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    case PRIVALINDeviceType.UPG_MONARK_POSITIONER_ETHERNET:
						_UpgradeDevice = new UpgradeMonarkEther(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
                    // These two device types also share a single handler class.
                    case PRIVALINDeviceType.UPG_SWAMP_INTERFACE_MODULE:
                    case PRIVALINDeviceType.UPG_TROUBLESHOOTER:
						_UpgradeDevice = new UpgradeETSLSWAMPModule(this, new ShowProgressDelegate(ShowProgress), new DoneUpgradeDelegate(DeviceUpgradeState));
						break;
					default:
						// The message names the unrecognized device type so the user can report
						// it.
						throw new Exception(string.Format("Flash file device type {0} not identified.\nPlease make sure you are using the latest version of the FlashWizard program.\nContact PRIVALIN-Garriza support by sending an email to\n\"Software.Support@firmware-vendor.example\"",deviceType));
				}
			}
			catch (Exception e)
			{
				AppConfig.LogEntry(e);
				throw;
			}
		}

		#region Localization
		/// <summary>
		/// Sets the button captions from fixed strings.
		/// </summary>
		public override void LoadStrings()
		{
			btUpgrade.Content = "Upgrade";
			btCancel.Content = "Cancel";
		}
		#endregion

		#region UpgradeCommand

		protected void UpgradeCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Handled stops the query from routing further, so no outer binding can re-enable
			// Upgrade once this handler has decided.
			e.CanExecute = (_UpgradeDevice != null && _UpgradeDevice.CanUpgrade);
			e.Handled = true;
		}
		/// <summary>
		/// Starts the handler's upgrade and calls Ready with false and false. It then switches to
		/// the running layout and clears progress and messages. Any state callbacks raised by
		/// Upgrade are queued on the dispatcher, so they run after this method returns and see the
		/// layout set here.
		/// </summary>
		protected void UpgradeCmdExecuted(Object target, ExecutedRoutedEventArgs e)
		{
			if (_UpgradeDevice != null)
			{
				_UpgradeDevice.Upgrade();
				Ready(this, false, false);
			}
			btUpgrade.Visibility = Visibility.Collapsed;
			bpProgressBar.Visibility = Visibility.Visible;
			btCancel.Visibility = Visibility.Visible;
			bpProgressBar.Value = 0;
			tbMsg1.Text = string.Empty;
			tbMsg2.Text = string.Empty;
		}
		#endregion

		#region CancelCommand

		protected void CancelCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Cancel is enabled only while the handler reports an upgrade running, so Escape does
			// nothing before start or after completion.
			e.CanExecute = (_UpgradeDevice != null && _UpgradeDevice.UpgradeRunning);
			e.Handled = true;
		}
		/// <summary>
		/// Aborts the handler's thread if it is still alive and waits up to 500 ms for it to stop.
		/// Failures are logged with the method name and not rethrown. The command is marked handled
		/// either way.
		/// </summary>
		protected void CancelCmdExecuted(Object target, ExecutedRoutedEventArgs e)
		{
			try
			{
				if (UpgradeThread != null && UpgradeThread.IsAlive)
				{
					UpgradeThread.Abort();
					UpgradeThread.Join(500);
				}
			}
			catch (Exception ex)
			{
				AppConfig.LogEntry(System.Reflection.MethodBase.GetCurrentMethod().Name + "," + ex.Message);
			}
			e.Handled = true;
		}
		#endregion

		#region Asynchronous Dispatching

		/// <summary>
		/// Progress callback for the handler. Updates are posted to the dispatcher, so it may be
		/// called from any thread. A null message leaves its line as it is, and an empty one clears
		/// it. The ProgressBar coerces Value into its Minimum..Maximum range, so an out-of-range
		/// progress value shows as the nearest end of the bar.
		/// </summary>
		public void ShowProgress(Object sender, Double progress, string msg1, string msg2 = null)
		{
			bpProgressBar.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,new System.Action(
			() =>
			{ 
				try
				{
					if (msg1 != null)
					{
						tbMsg1.Text = msg1.Trim();
					}
					if (msg2 != null)
					{
						tbMsg2.Text = msg2.Trim();
					}
					bpProgressBar.Value = progress;
				}
				catch (Exception e)
				{
					AppConfig.LogEntry(System.Reflection.MethodBase.GetCurrentMethod().Name + "," + e);
				}
			}));
		}
		#endregion
	}
}
