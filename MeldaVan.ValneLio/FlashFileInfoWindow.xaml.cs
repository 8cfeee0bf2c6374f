/*
 * Shows a loaded flash file's header in a window titled after the application, closed by its Close
 * button.
 */
using System;
using System.Windows;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    /// <summary>
    /// Interaction logic for FlashFileInfoWindow.xaml
    /// </summary>
    public partial class FlashFileInfoWindow : Window
    {
        /// <summary>
        /// Shows the header of the chosen flash file.
        /// </summary>
        public FlashFileInfoWindow(FlashEncoder flashFile)
        {
            InitializeComponent();

            Title = string.Format("{0} - File Details", App.Name);
            tbFile.Text = flashFile.FilePath;
            tbDeviceType.Text = flashFile.DeviceType.ToString();
            tbLabel.Text = flashFile.Label;
            // Two decimals, so a version of 1.5 shows as 1.50.
            tbFirmwareVersion.Text = flashFile.FirmwareVersion.ToString("F2");
            // Board numbers are zero-padded to six digits: 2005 shows as PCA002005.
            tbPCA.Text = string.Format("PCA{0:d6}", flashFile.PCA);
            tbHostBoard.Text = string.Format("PCA{0:d6}", flashFile.HostBoard);
            tbComments.Text = flashFile.Comments;
            tbRevisionHistory.Text = flashFile.RevisionHistory;
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
