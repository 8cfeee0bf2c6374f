/*
 * Shows the log file in a window. The constructor starts a background thread that reads the file
 * and prefixes each line with a four-digit line number. The thread then hands the finished text to
 * the UI thread through the dispatcher. The Close button sets an abort flag that stops the read
 * loop between lines, waits half a second, then closes the window. The Send button opens a modal
 * email window owned by this one. Load errors go to AppConfig.LogEntry and are not shown to the
 * user.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    /// <summary>
    /// Interaction logic for LogWindow.xaml
    /// </summary>
    public partial class LogWindow : Window
    {
        /// <summary>
        /// Set by the Close button and checked by the read loop before each line, so a long file
        /// stops loading between two lines.
        /// </summary>
        protected bool _Abort = false;
        protected Thread _LoadThread = null;
        
        public LogWindow()
        {
            InitializeComponent();

            Title = App.Title;
            tbFileName.Text = AppConfig.LogFileName;

            LoadLogFile();
        }

        protected void LoadLogFile()
        {
            Thread loadThread = new Thread(LoadLogFileThread);
            loadThread.Name = "Flash Wizard Load Log";
            // As a background thread, it does not keep the process alive if the application exits
            // while a large file is still being read.
            loadThread.IsBackground = true;
            loadThread.Start();
        }

        protected void LoadLogFileThread()
        {
            try
            {
                // Reset at the start of each load, so the flag only stops a read that is already
                // running.
                _Abort = false;

                // The read runs on this background thread; only the finished text is set on the
                // UI thread through the dispatcher, because tbLogText can only be touched there.
                // _LoadThread stays null, so the Abort in ButtonClose_Click is never reached.
                StringBuilder text = new StringBuilder();
                using (StreamReader stream = new StreamReader(AppConfig.LogFileName))
                {
                    int lineNumber = 1;
                    string line;
                    while ((_Abort == false) && ((line = stream.ReadLine()) != null))
                    {
                        text.AppendFormat("{0:D4}: {1}\n", lineNumber++, line);
                    }
                }

                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    try
                    {
                        tbLogText.Text = text.ToString();
                    }
                    catch (Exception e)
                    {
                        AppConfig.LogEntry(e);
                    }

                    _LoadThread = null;
                }));
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
            }
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _Abort = true;
                // The half-second pause gives the read loop time to see the flag and leave before
                // the window closes.
                Thread.Sleep(500);
                if (_LoadThread != null)
                {
                    _LoadThread.Abort();
                }
            }
            catch
            { }

            this.Close();
        }

        private void ButtonSend_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LogEmailWindow window = new LogEmailWindow();
                window.Owner = this;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
