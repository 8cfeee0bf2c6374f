/*
 * Shows the about dialog. One text box holds the application's identity and the OS version, and
 * another holds the embedded History.txt resource. A button or F2 opens a modal dependencies
 * window. Errors while loading the history are logged, and errors while opening the dependencies
 * window are shown in a message box.
 */
#pragma warning disable 1591
namespace MeldaVan.ValneLio
{
	using System;
	using System.IO;
	using System.Reflection;
	using System.Windows;
	using System.Windows.Input;

	using MeldaVan.Eng.TelnoNex;

	/// <summary>
	/// Interaction logic for AboutWindow.xaml
	/// </summary>
	public partial class AboutWindow : Window
	{
		/// <summary>
		/// Initializes a new instance of the AboutWindow class.
		/// </summary>
		public AboutWindow()
		{
			this.InitializeComponent();
			this.Title = App.Title;

			OperatingSystem osInfo = Environment.OSVersion;
			Version ver = osInfo.Version;

            this.tbAbout.AppendText(string.Format("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}", App.Name, "\nAuthor: ", App.Author, "\nVersion: ", App.Version, "\nDate: ", App.BuildDate, "\nCopyright: ", App.Copyright, "\nAll rights reserved.\n\n"));
			this.tbAbout.AppendText(string.Format("{0}{1}", osInfo.VersionString, "\n"));

			this.LoadHistory();
		}

		protected void LoadHistory()
		{
			try
			{
				string historyName = null;
                Assembly activeAssembly = Assembly.GetExecutingAssembly();
                string[] resNames = activeAssembly.GetManifestResourceNames();
				for (int resNameIndex = 0; resNameIndex < resNames.Length; ++resNameIndex)
				{
					// Manifest resource names carry a namespace prefix, so a Contains match is
					// used and the first match wins. If nothing matches, historyName stays null,
					// the stream lookup below throws, and the exception is logged with the history
					// box left unchanged.
					if (resNames[resNameIndex].Contains("History.txt"))
					{
						historyName = resNames[resNameIndex];
						break;
					}
				}
                using (Stream stream = activeAssembly.GetManifestResourceStream(historyName))
				{
					using (StreamReader reader = new StreamReader(stream))
					{
						this.tbHistory.Text = reader.ReadToEnd();
					}
				}
			}
			catch (Exception ex)
			{
				AppConfig.LogEntry(ex);
			}
		}

		protected void ShowDependencies()
		{
			// The main window's cursor is saved here and restored in finally, so the wait cursor
			// clears even if the dependencies window fails to open.
			Cursor cursor = Application.Current.MainWindow.Cursor;
			try
			{
				Application.Current.MainWindow.Cursor = Cursors.Wait;

				DependenciesWindow dependenciesWindow = new DependenciesWindow();
				dependenciesWindow.Owner = this;
				dependenciesWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				dependenciesWindow.ShowDialog();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				Application.Current.MainWindow.Cursor = cursor;
			}
		}
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			// Escape closes the window and F2 opens the dependencies window; any exception raised
			// while handling a key is swallowed without logging.
			try
			{
				base.OnPreviewKeyDown(e);

				// Close
				if (e.Key == Key.Escape)
				{
					this.Close();
				}

				// Show Dependencies
				if (e.Key == Key.F2)
				{
					this.ShowDependencies();
				}
			}
			catch
			{
			}
		}

		private void btDlls_Click(object sender, RoutedEventArgs e)
		{
			this.ShowDependencies();
		}
	}
}
#pragma warning restore 1591
