/*
 * Lets the user mail the application's log file: the window shows the destination, the user types
 * a sender and an SMTP server, and Send mails the log and closes the window once it has gone.
 */
using System;
using System.Net.Mail;
using System.Windows;
using System.Windows.Input;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    /// <summary>
    /// Interaction logic for LogEmailWindow.xaml
    /// </summary>
    public partial class LogEmailWindow : Window
    {
        private const string _SupportAddress = "Software.Support@vendor.example";

        public LogEmailWindow()
        {
            InitializeComponent();

            Title = string.Format("{0} - Send Log", App.Name);
            // The To box only displays the address; the message is always addressed to the
            // constant, whatever the box holds.
            tbTo.Text = _SupportAddress;
        }

        /// <summary>
        /// Sends the log file as an attachment, from the address and through the SMTP server the
        /// user typed. The window stays open after an error.
        /// </summary>
        private void ButtonSend_Click(object sender, RoutedEventArgs e)
        {
            Cursor cursor = this.Cursor;
            try
            {
                this.Cursor = Cursors.Wait;

                // Both using blocks dispose the message, which releases its attachment, and the
                // client, also when sending throws.
                using (MailMessage message = new MailMessage(tbFrom.Text, _SupportAddress))
                using (SmtpClient client = new SmtpClient(tbSmtpServer.Text))
                {
                    message.Subject = string.Format("{0} log", App.Title);
                    message.Body = string.Format("Log file of {0}, sent by {1} from {2}.", App.Title, Environment.UserName, Environment.MachineName);
                    message.Attachments.Add(new Attachment(AppConfig.LogFileName));
                    client.Send(message);
                }

                // This entry is written only after a send that did not throw, and after the log
                // was attached, so it appears in the next log sent, not this one.
                AppConfig.LogEntry(string.Format("Log sent to {0}", _SupportAddress));
                this.Close();
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restoring in finally puts the cursor back whether the send worked or not.
                this.Cursor = cursor;
            }
        }
    }
}
