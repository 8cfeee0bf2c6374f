/*
 * Lets the user pick the port the device is connected to and stores the choice in App.Port for the
 * later pages. The port list is filled by the serial, Ethernet and GPIB scans, in that order, the
 * first time the page loads and again on the Scan button or F5. The wizard's Next button follows
 * the selection: it is enabled while a port is chosen, but selection changes only reach the wizard
 * once PageLoaded has set _PageLoaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    /// <summary>
    /// Interaction logic for DeviceSelectionPage.xaml
    /// </summary>
    public partial class DeviceSelectionPage : WizardPage
    {
        /// <summary>
        /// Ports found by the last scan; the list view's source.
        /// </summary>
        protected ObservableCollection<CommPort> _Ports = new ObservableCollection<CommPort>();

        /// <summary>
        /// Builds the layout only: the scan command and the list's source are not set up, and Ready
        /// calls reach no wizard.
        /// </summary>
        public DeviceSelectionPage()
        {
            this.InitializeComponent();
        }

        public DeviceSelectionPage(PageReadyDelegate pageReadyCallBack)
            : base(pageReadyCallBack)
        {
            this.InitializeComponent();

            SetupCommands();
            // Binding the collection once means each later Clear and Add in ScanForDevices shows
            // in the list without setting ItemsSource again.
            lvPortList.ItemsSource = _Ports;
        }

        protected void SetupCommands()
        {
            // One command serves both the F5 key and the Scan button; its CanExecute handler
            // always allows it, so the button is never disabled.
            RoutedCommand DoScanCommand = new RoutedCommand();
            KeyBinding DoScanKB = new KeyBinding(DoScanCommand, Key.F5, ModifierKeys.None);
            this.InputBindings.Add(DoScanKB);
            this.CommandBindings.Add(
                new CommandBinding(DoScanCommand, ScanCmdExecuted, ScanCmdCanExecute));
            btScan.Command = DoScanCommand;
        }

        /// <summary>
        /// The ports are scanned the first time the page is shown; Next is enabled only while a
        /// port is chosen.
        /// </summary>
        public override void PageLoaded(Object sender, RoutedEventArgs e)
        {
            try
            {
                _PageLoaded = true;

                LoadStrings();

                // An empty list means no scan has run yet or the last one found nothing; either
                // way loading the page scans again.
                if (_Ports.Count == 0)
                {
                    ScanForDevices();
                }

                Ready(this, true, App.Port != null);
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // After a failure only Previous is enabled.
                Ready(this, true, false);
            }
        }

        override public void LoadStrings()
        {
            // Clearing first keeps repeated loads from adding the paragraph again.
            FlowDoc.Blocks.Clear();

            Paragraph contentParagraph = new Paragraph();
            contentParagraph.Inlines.Add(new Run("Please select the port your device is connected to."));
            FlowDoc.Blocks.Add(contentParagraph);

            // The underscore makes S the button's access key, so Alt+S also scans.
            btScan.Content = "_Scan again";
        }

        protected void ScanCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        protected void ScanCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            ScanForDevices();
            e.Handled = true;
        }

        /// <summary>
        /// Lists the serial, Ethernet and GPIB ports found. Clearing the list clears the choice.
        /// </summary>
        protected void ScanForDevices()
        {
            // The cursor in force before the scan is restored in finally, so an error does not
            // leave the wait cursor showing.
            Cursor cursor = Mouse.OverrideCursor;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                _Ports.Clear();
                // The scans run one after another; an exception in one skips the rest, and ports
                // added by the earlier scans stay listed.
                foreach (Func<List<CommPort>> scan in new Func<List<CommPort>>[] { SessionSerial.ScanForDevices, SessionEther.ScanForDevices, SessionGPIB.ScanForDevices })
                {
                    foreach (CommPort port in scan())
                    {
                        _Ports.Add(port);
                    }
                }
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = cursor;
            }
        }

        private void lvPortList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A deselection, such as when a scan clears the list, sets App.Port to null and logs
            // an empty port name.
            App.Port = lvPortList.SelectedItem as CommPort;
            AppConfig.LogEntry(String.Format("Port selected: {0}", App.Port));

            // Before the page is loaded no Ready call is made; PageLoaded reports the state itself
            // once it runs.
            if (_PageLoaded)
            {
                Ready(this, true, App.Port != null);
            }
        }
    }
}
