/*
 * Lets the user choose which ring switch boxes to upgrade. The constructor fills the caller's
 * array with new RingSwitchBox objects, one check box each, and starts a background thread. That
 * thread queries every ring and records StarIDN, Upgrade and Error for each box, passing each
 * result to the UI thread through the dispatcher. When the thread ends, a final pass refreshes all
 * rows. Checking a box writes its Upgrade flag, so the caller's array holds the selection after
 * the window closes.
 */
#pragma warning disable 1591
namespace MeldaVan.ValneLio
{
	using System;
	using System.Threading;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Threading;

    using MeldaVan.Eng.TelnoNex;

	/// <summary>
	/// Interaction logic for SwitchBoxSelectionWindow.xaml
	/// </summary>
	public partial class SwitchBoxSelectionWindow : Window
	{
		/// <summary>
		/// This array is shared with the caller and written both by the polling thread and by the
		/// check box handlers; RingCheckBoxes holds the matching control at the same index.
		/// </summary>
		protected RingSwitchBox[] RingSwitchBoxes;
		protected CheckBox[] RingCheckBoxes;
		protected int RingCount;

		protected Session UpgradeSession;
		protected bool Running;
		private Thread RingThread;

		/// <summary>
		/// Initializes a new instance of the SwitchBoxSelectionWindow class.
		/// </summary>
		/// <param name="devSession"></param>
		/// <param name="switchBoxes"></param>
		/// <param name="ringCount"></param>
		public SwitchBoxSelectionWindow(Session devSession, ref RingSwitchBox[] switchBoxes, int ringCount)
		{
			try
			{
				this.Owner = Application.Current.MainWindow;
				this.InitializeComponent();

				this.RingCount = ringCount;
				this.UpgradeSession = devSession;
				this.RingSwitchBoxes = switchBoxes;

				// Create controls
				this.RingCheckBoxes = new CheckBox[this.RingCount];
				this.checkBoxPanel.Children.Clear();
				for (int index = 0; index < this.RingCount; ++index)
				{
					// New objects are stored into the passed array's elements, which is how the
					// caller sees the results.
					this.RingSwitchBoxes[index] = new RingSwitchBox();

					CheckBox cb = new CheckBox();
					cb.Content = string.Format("{0} {1} - {2}", "Switch Box", index + 1, "Please wait...");
					// Tag holds the 1-based ring number as a string; the Checked and Unchecked
					// handlers parse it and subtract 1, so Tag "3" maps to index 2.
					cb.Tag = string.Format("{0}", index + 1);
					cb.Margin = new Thickness(2, 2, 2, 2);
					cb.Checked += this.CheckBox_Checked;
					cb.Unchecked += this.CheckBox_Unchecked;
					cb.IsChecked = this.RingSwitchBoxes[index].Upgrade;
                    this.RingCheckBoxes[index] = cb;
					this.checkBoxPanel.Children.Add(cb);
				}

				this.StartCommunication();
			}
			catch (Exception ex)
			{
				AppConfig.LogEntry(ex);
			}
		}

		public void StartCommunication()
		{
			Cursor cursor = Application.Current.MainWindow.Cursor;
			try
			{
				Application.Current.MainWindow.Cursor = Cursors.Wait;
				this.RingThread = new Thread(this.GetRingStatusThread);
				this.RingThread.Name = string.Format("Switch box thread");
				this.RingThread.Start();
			}
			catch (Exception ex)
			{
				AppConfig.LogEntry(ex);
			}
			Application.Current.MainWindow.Cursor = cursor;
		}

		public void StopCommunication()
		{
			// This runs from the polling thread's finally block, so the update is posted to the
			// dispatcher. It rewrites every row with its final StarIDN and Upgrade state but
			// leaves the colours unchanged.
			this.checkBoxPanel.Dispatcher.BeginInvoke
			(
				DispatcherPriority.Normal,
				(Action)delegate()
				{
					try
					{
						for (int index = 0; index < this.RingCount; ++index)
						{
							CheckBox control = this.RingCheckBoxes[index];
							control.Content = string.Format("{0} {1} - {2}", "Switch Box", index + 1, this.RingSwitchBoxes[index].StarIDN);
							if (this.RingSwitchBoxes[index].Error)
							{
								control.IsEnabled = false;
							}
							control.IsChecked = this.RingSwitchBoxes[index].Upgrade;
						}
					}
					catch (Exception ex)
					{
						AppConfig.LogEntry(ex);
					}
				}
			);
		}

		private void UpdateSwitchBoxStatus(int index)
		{
			// Called from the polling thread, so the change is queued on the UI thread. The text
			// turns green when Upgrade is set and red otherwise, and a box in error is also
			// disabled.
			this.checkBoxPanel.Dispatcher.BeginInvoke
			(
				DispatcherPriority.Normal,
				(Action)delegate()
				{
					try
					{
						CheckBox control = this.RingCheckBoxes[index];
						control.Content = string.Format("{0} {1} - {2}", "Switch Box", index + 1, this.RingSwitchBoxes[index].StarIDN);
						if (this.RingSwitchBoxes[index].Error)
						{
							control.IsEnabled = false;
						}
						control.IsChecked = this.RingSwitchBoxes[index].Upgrade;
						if (this.RingSwitchBoxes[index].Upgrade)
						{
							control.Foreground = System.Windows.Media.Brushes.Green;
						}
						else
						{
							control.Foreground = System.Windows.Media.Brushes.Red;
						}
					}
					catch (Exception ex)
					{
						AppConfig.LogEntry(ex);
					}
				}
			);
		}

		private void CheckBox_Checked(object sender, RoutedEventArgs e)
		{
			try
			{
				int index = int.Parse(((string)((CheckBox)sender).Tag)) - 1;
				this.RingSwitchBoxes[index].Upgrade = true;
			}
			catch (Exception ex)
			{
				AppConfig.LogEntry(ex);
			}
		}

		private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			try
			{
				int index = int.Parse(((string)((CheckBox)sender).Tag)) - 1;
				this.RingSwitchBoxes[index].Upgrade = false;
			}
			catch (Exception ex)
			{
				AppConfig.LogEntry(ex);
			}
		}

		/// <summary>
		/// This method gets the status from the star interrupt box.
		/// </summary>
		protected void GetRingStatusThread()
		{
			try
			{
				int ringIndex = 0;
				this.Running = true;

				for (int count = 0; this.Running && count < this.RingCount; ++count)
				{
					ringIndex = count + 1;
					// For ring 3 the command is "RING3:*IDN?\n", because ring numbers are 1-based
					// while count indexes the array from 0.
					string command = string.Format("RING{0}:{1}?\n", ringIndex, "*IDN");
					try
					{
						this.RingSwitchBoxes[count].StarIDN = this.UpgradeSession.Query(command, 2000.0).Trim();
						// A reply selects the box for upgrade by default. Any exception from the
						// query marks the box "Not responding", unselected and in error, and the
						// loop moves on to the next ring.
						this.RingSwitchBoxes[count].Upgrade = true;
						this.RingSwitchBoxes[count].Error = false;
					}
					catch (Exception ex)
					{
						this.RingSwitchBoxes[count].StarIDN = string.Format("{0}", "Not responding");
						this.RingSwitchBoxes[count].Upgrade = false;
						this.RingSwitchBoxes[count].Error = true;
						AppConfig.LogEntry(ex);
					}
					this.UpdateSwitchBoxStatus(count);
				}
			}
			catch (Exception ex)
			{
				AppConfig.LogEntry(ex);
			}
			finally
			{
				// The final refresh is posted even when OK or Cancel aborts the thread, because
				// finally blocks still run during an abort.
				this.StopCommunication();
				this.Running = false;
			}
		}

		private void Button_OK_Clicked(object sender, RoutedEventArgs e)
		{
			try
			{
				if (this.RingThread != null)
				{
					// Join waits until the polling thread has finished its finally block before
					// the window closes.
					this.RingThread.Abort();
					this.RingThread.Join();
					this.RingThread = null;
				}
				this.Close();
			}
			catch (Exception ex)
			{
				AppConfig.LogEntry(ex);
			}
		}

		private void Button_Cancel_Clicked(object sender, RoutedEventArgs e)
		{
			try
			{
				if (this.RingThread != null)
				{
					this.RingThread.Abort();
					this.RingThread.Join();
					this.RingThread = null;
				}

				// Every Upgrade flag is cleared once the polling thread has stopped, so after
				// Cancel the caller's array selects no boxes.
				for (int index = 0; index < this.RingCount; ++index)
				{
					this.RingSwitchBoxes[index].Upgrade = false;
				}
				this.Close();
			}
			catch (Exception ex)
			{
				AppConfig.LogEntry(ex);
			}
		}
	}
}
#pragma warning restore 1591
