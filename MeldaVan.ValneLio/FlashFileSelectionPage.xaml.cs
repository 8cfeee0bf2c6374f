/*
 * Wizard page where the user picks a flash file from the list held in
 * AppConfig.FlashFileCollection. Files reach that list through a multi-select open dialog, through
 * dropped file paths, through dropped URLs that are downloaded into AppConfig.DataPath, or through
 * dropped FileGroupDescriptor data whose content is written there. SetupCommands wires buttons,
 * menu items and shortcuts to routed commands whose handlers call AppConfig to add, remove or
 * clear entries. PageLoaded sets _PageLoaded, binds and sorts the list and selects the first row;
 * from then on each selection change writes App.CurrentFileName, refreshes the device image and
 * reports readiness through Ready. Errors are logged through AppConfig.LogEntry, and some handlers
 * also show them in a message box.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using Microsoft.Win32;
using System.Net;

using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    /// <summary>
    /// Interaction logic for FlashFileSelectionPage.xaml
    /// </summary>
    public partial class FlashFileSelectionPage : WizardPage
    {
        /// <summary>
        /// Message for a file that could not be added; {0} receives the file path in the dialog,
        /// drop and download handlers.
        /// </summary>
        private const String _LoadErrorMsg = "It was not possible to load \"{0}\".\nPlease make sure that it is a well formed .FSHW file.";

        /// <summary>
        /// Open-dialog filter: each display text is followed by its pattern, separated by '|',
        /// giving one .FSHW entry and one all-files entry.
        /// </summary>
        private const String _FlashFileFilter = "Flash Files (*.FSHW)|*.FSHW|All files (*.*)|*.*";
        private const String _FlashFileTitle = "PRIVALIN-Garriza Flash File Selection";
        /// <summary>
        /// Text of the most recent URL drop; HandleRequestNavigate opens it, so it stays null until
        /// a URL has been dropped.
        /// </summary>
        protected String _FlashURI = null;
        /// <summary>
        /// Local target of the last download: DataPath combined with the URL's third path segment.
        /// It is also passed as the download's user state.
        /// </summary>
        protected String _FlashFilePath = null;
        /// <summary>
        /// With _lastDirection, remembers the last sort so that a second click on the same header
        /// flips the direction and the arrow can be removed from a previous header.
        /// </summary>
        protected GridViewColumnHeader _lastHeaderClicked = null;
        protected ListSortDirection _lastDirection = ListSortDirection.Ascending;

        protected int _LastFileSelected = -1;

        /// <summary>
        /// Builds only the XAML tree; without SetupCommands the buttons and shortcuts have no
        /// commands bound.
        /// </summary>
        public FlashFileSelectionPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one wires commands and binds the list. The
        /// selection handler only acts once PageLoaded has set _PageLoaded.
        /// </summary>
        public FlashFileSelectionPage(PageReadyDelegate pageReadyCallBack)
            : base(pageReadyCallBack)
        {
            this.InitializeComponent();

            // Setup Commands
            SetupCommands();
            RestoreFlashFileList();
            _LastFileSelected = -1;
        }

        /// <summary>
        /// Every command follows one pattern: a new RoutedCommand, key bindings on the page, a
        /// CommandBinding pairing its Executed and CanExecute handlers, and assignment to a button
        /// or menu item so that their enabled state follows CanExecute. Shortcuts: Ctrl+O disk,
        /// Ctrl+W web, F3 details, F4 clear list, Ctrl+X or Delete remove, Ctrl+F10 open folder.
        /// </summary>
        protected void SetupCommands()
        {
            // Commands
            RoutedCommand DoFromDiskCommand = new RoutedCommand();
            KeyBinding DoFromDiskKB = new KeyBinding(DoFromDiskCommand, Key.O, ModifierKeys.Control);
            this.InputBindings.Add(DoFromDiskKB);
            this.CommandBindings.Add(
                new CommandBinding(DoFromDiskCommand, FromDiskCmdExecuted, FromDiskCmdCanExecute));
            btFromDisk.Command = DoFromDiskCommand;

            RoutedCommand DoFromWebCommand = new RoutedCommand();
            KeyBinding DoFromWebKB = new KeyBinding(DoFromWebCommand, Key.W, ModifierKeys.Control);
            this.InputBindings.Add(DoFromWebKB);
            this.CommandBindings.Add(
                new CommandBinding(DoFromWebCommand, FromWebCmdExecuted, FromWebCmdCanExecute));
            btFromWeb.Command = DoFromWebCommand;

            RoutedCommand DoFileDetailsCommand = new RoutedCommand();
            KeyBinding DoFileDetailsCommandKB = new KeyBinding(DoFileDetailsCommand, Key.F3, ModifierKeys.None);
            this.InputBindings.Add(DoFileDetailsCommandKB);
            this.CommandBindings.Add(
                new CommandBinding(DoFileDetailsCommand, FileDetailsCmdExecuted, FileDetailsCmdCanExecute));
            btFileDetails.Command = DoFileDetailsCommand;
            miOpenFile.Command = DoFileDetailsCommand;

            RoutedCommand DoClearFileListCommand = new RoutedCommand();
            KeyBinding DoClearFileListCommandKB = new KeyBinding(DoClearFileListCommand, Key.F4, ModifierKeys.None);
            this.InputBindings.Add(DoClearFileListCommandKB);
            this.CommandBindings.Add(
                new CommandBinding(DoClearFileListCommand, ClearFileListCmdExecuted, ClearFileListCmdCanExecute));
            btClearFileList.Command = DoClearFileListCommand;

            RoutedCommand DoDeleteFileCommand = new RoutedCommand();
            KeyBinding DoDeleteFileCtrlXKB = new KeyBinding(DoDeleteFileCommand, Key.X, ModifierKeys.Control);
            this.InputBindings.Add(DoDeleteFileCtrlXKB);
            KeyBinding DoDeleteFileCommandKB = new KeyBinding(DoDeleteFileCommand, Key.Delete, ModifierKeys.None);
            this.InputBindings.Add(DoDeleteFileCommandKB);
            this.CommandBindings.Add(
                new CommandBinding(DoDeleteFileCommand, DeleteFileCmdExecuted, DeleteFileCmdCanExecute));
            miRemoveFile.Command = DoDeleteFileCommand;

            RoutedCommand DoOpenFolderCommand = new RoutedCommand();
            KeyBinding DoOpenFolderCommandKB = new KeyBinding(DoOpenFolderCommand, Key.F10, ModifierKeys.Control);
            this.InputBindings.Add(DoOpenFolderCommandKB);
            // Open Folder reuses the remove command's CanExecute, so it is enabled exactly when
            // App.CurrentFileName is set, which Path.GetDirectoryName in its handler needs.
            this.CommandBindings.Add(
                new CommandBinding(DoOpenFolderCommand, OpenFolderCmdExecuted, DeleteFileCmdCanExecute));
            miOpenFolder.Command = DoOpenFolderCommand;
        }

        public override void PageLoaded(Object sender, RoutedEventArgs e)
        {
            try
            {
                // Clears the completion flag and closes and drops any device still open, so the
                // page starts with no current device.
                App.ProcessComplete = false;

                if (App.CurrentDevice != null)
                {
                    App.CurrentDevice.Close();
                    App.CurrentDevice = null;
                }

                // Set before the list is bound and a row selected, so the SelectionChanged raised
                // by SelectedIndex = 0 runs SetCurrentPath instead of being ignored.
                _PageLoaded = true;

                LoadStrings();

                RestoreFlashFileList();
                lvFileListView.ItemsSource = AppConfig.FlashFileCollection;
                // Descending by the Date property puts the newest file at index 0 before the
                // selection below. Sort does nothing while the list is empty.
                Sort("Date", ListSortDirection.Descending);

                lvFileListView.SelectedIndex = 0;

                // The third flag is true only if a current file name was set, for example by the
                // selection of row 0.
                Ready(this, true, App.CurrentFileName != null);
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                MessageBox.Show(ex.Message, "Error",MessageBoxButton.OK, MessageBoxImage.Error);
                // On failure the page still reports, with the third flag false.
                Ready(this, true, false);
            }
        }
        
        override public void LoadStrings()
        {
            try
            {
                // Cleared before adding, so repeated calls leave a single instruction paragraph.
                FlowDoc.Blocks.Clear();

                // Create paragraph and some text:
                Paragraph contentParagraph = new Paragraph();
                contentParagraph.Inlines.Add(new Run("Please select the flash file you wish to use."));

                // Add paragraph to document:
                FlowDoc.Blocks.Add(contentParagraph);

                // AppConfig.Load runs inside this try, so a load failure is only logged and the
                // button labels below are then left unset.
                AppConfig.Load();

                // An underscore marks the next letter as the access key, e.g. Alt+D for this
                // button.
                btFromDisk.Content = "From _disk...";
                btFromWeb.Content = "From PRIVALIN' _WEB page ...";
                btFileDetails.Content = "File Details...";
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
            }
        }

        protected void RestoreFlashFileList()
        {
            try
            {
                // Assigns the AppConfig collection object itself, so the list shows the entries
                // AppConfig holds rather than a copy made by this page.
                lvFileListView.ItemsSource = AppConfig.FlashFileCollection;
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
            }
        }

        #region Commands

        protected void FromDiskCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Always available; setting Handled stops the query from routing further.
            e.CanExecute = true;
            e.Handled = true;
        }

        protected void FromDiskCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            try
            {
                OpenFlashFile();
                e.Handled = true;
            }
            catch (Exception except)
            {
                AppConfig.LogEntry(except);
            }
        }

        protected void FromWebCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        protected void FromWebCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Opens the update web page with the shell's default handler; any launch error is
                // only logged.
                Process.Start("http://www.vendor.example/softwareupdates");
            }
            catch (Exception except)
            {
                AppConfig.LogEntry(except);
            }
        }

        protected void FileDetailsCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only when App holds a flash file, which ShowFileDetails passes to the info
            // window.
            e.CanExecute = App.FlashFile != null;
            e.Handled = true;
        }

        protected void FileDetailsCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            try
            {
                ShowFileDetails();
                e.Handled = true;
            }
            catch (Exception except)
            {
                AppConfig.LogEntry(except);
            }
        }

        protected void ClearFileListCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only when the list shows at least one entry.
            e.CanExecute = lvFileListView.Items.Count > 0;
            e.Handled = true;
        }

        protected void ClearFileListCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Marked handled before the call, so the command does not route further even when
                // RemoveAllFiles throws.
                e.Handled = true;
                AppConfig.RemoveAllFiles();
            }
            catch (Exception except)
            {
                AppConfig.LogEntry(except);
            }
        }

        protected void DeleteFileCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only when a file is current, as set by SetCurrentPath.
            e.CanExecute = App.CurrentFileName != null;
            e.Handled = true;
        }

        protected void DeleteFileCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            try
            {
                DeleteFlashFile();
                e.Handled = true;
            }
            catch (Exception except)
            {
                AppConfig.LogEntry(except);
            }
        }

        protected void OpenFolderCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Opens Explorer on the folder of the current file, e.g. C:\Flash\a.FSHW gives
                // C:\Flash.
                Process.Start("explorer.exe", Path.GetDirectoryName(App.CurrentFileName));
                e.Handled = true;
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
            }
        }

        #endregion

        protected void OpenFlashFile()
        {
            try
            {
                OpenFileDialog dlg = new OpenFileDialog();

                dlg.DefaultExt = ".FSHW";
                dlg.Title = _FlashFileTitle;
                dlg.Filter = _FlashFileFilter;
                dlg.CheckFileExists = true;
                dlg.CheckPathExists = true;
                // With multi-select, every chosen file is offered to AppConfig.AddFile in order.
                dlg.Multiselect = true;

                bool? result = dlg.ShowDialog();

                // ShowDialog returns a nullable bool; only true (OK) adds files, while false or
                // null does nothing.
                if (result == true)
                {
                    foreach (string fileName in dlg.FileNames)
                    {
                        // A negative result means the file was not added. The throw ends the loop,
                        // so earlier files stay added and later ones are skipped, and the catch
                        // logs and shows the message.
                        if (AppConfig.AddFile(fileName) < 0)
                        {
                            throw new Exception(String.Format(_LoadErrorMsg, fileName));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected void ShowFileDetails()
        {
            try
            {
                // Modal. The command path checks App.FlashFile first, but the double-click path
                // calls this directly; any failure is only logged.
                FlashFileInfoWindow FileInfoDialog = new FlashFileInfoWindow(App.FlashFile);
                FileInfoDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
            }
        }

        protected void DeleteFlashFile()
        {
            try
            {
                // With no current file there is nothing to remove.
                if (App.CurrentFileName == null)
                    return;

                AppConfig.RemoveFile(App.CurrentFileName);
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
            }
        }

        protected void StoreFlashFileList()
        {
            // The previous cursor is restored in finally, so a failing save still ends the wait
            // cursor.
            Cursor tCursor = Application.Current.MainWindow.Cursor;
            try
            {
                Application.Current.MainWindow.Cursor = Cursors.Wait;

                // Persists the whole collection; DownloadComplete calls this after adding a
                // downloaded file.
                AppConfig.SaveFileList(AppConfig.FlashFileCollection);
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
            }
            finally
            {
                Application.Current.MainWindow.Cursor = tCursor;
            }
        }

        private void lstFileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Selection changes raised before PageLoaded are ignored.
                if (_PageLoaded)
                {
                    if (e.AddedItems.Count > 0)
                    {
                        // Get First Item in selection
                        FlashFileInfo file = e.AddedItems[0] as FlashFileInfo;

                        // Update App with chosen file name
                        if (file != null)
                        {
                            SetCurrentPath(file.FullName);
                            AppConfig.LogEntry(String.Format("Flash file selected: {0}", file));
                        }

                        Ready(this, true, file != null);
                    }
                    else
                    {
                        // The selection was emptied: the current path is cleared and the page
                        // reports not ready.
                        SetCurrentPath(null);
                        Ready(this, true, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // SetCurrentPath rethrows its errors, so they end here: logged, page not ready,
                // and shown to the user.
                AppConfig.LogEntry(ex);
                Ready(this, true, false);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sets current selected path and checks for validity.
        /// Also reports the page's readiness to the wizard.
        /// </summary>
        /// <param name="path"> A valid path to a Flash file.</param>
        protected void SetCurrentPath(String path)
        {
            try
            {
                // Written first so that SetDeviceImage and the commands' CanExecute checks see the
                // new value; a null path clears it.
                App.CurrentFileName = path;

                if (_PageLoaded)
                {
                    SetDeviceImage();
                }

                // The third flag is true for any non-null path; the file itself is not checked
                // here.
                Ready(this, true, path != null);
                AppConfig.LogEntry(String.Format("Flash file {0} selected.", path));
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                // Rethrows after logging so the selection handler can report not ready and show
                // the error.
                throw;
            }
        }

        /// <summary>
        /// Display image of device designated by flash file
        /// </summary>
        public void SetDeviceImage()
        {
            try
            {
                // The device list is reloaded before matching. The loop does not break, so when
                // several entries share the type the last one's image wins, and with no match
                // Warning.png remains.
                PRIVALINDevice.Load();


                PRIVALINDeviceType type = App.FlashFile.DeviceType;
                String ImageFile = "Warning.png";

                foreach (PRIVALINDevice dev in PRIVALINDevice.DeviceList)
                {
                    if (type == dev.Type)
                        ImageFile = dev.ImageFile;
                }

                BitmapImage logo = new BitmapImage();
                logo.BeginInit();

                // Relative URI built from the image name, e.g. "Warning.png" becomes
                // "/Images/Warning.png". BeginInit and EndInit bracket the property set.
                logo.UriSource = new Uri(String.Format("/Images/{0}", ImageFile), UriKind.RelativeOrAbsolute);

                logo.EndInit();

                imgDeviceImage.Source = logo;
            }
            catch (Exception ex)
            {
                // Any failure, including App.FlashFile being null, leaves no image rather than the
                // previous one.
                imgDeviceImage.Source = null;
                AppConfig.LogEntry(ex);
            }
        }
        
        private void lbFileList_DragEnter(object sender, DragEventArgs e)
        {
            try
            {
                String [] FormatStrings = e.Data.GetFormats();
                
                // URL data wins over file data when both are present. Data with neither format,
                // such as FileGroupDescriptor alone, gets None.
                if (FormatStrings.Contains("UniformResourceLocator"))
                    e.Effects = DragDropEffects.Link;
                else if (FormatStrings.Contains("FileDrop"))
                {
                    String[] FileNames = e.Data.GetData(DataFormats.FileDrop, true) as String[];
                    if (FileNames != null)
                    {
                        foreach (String fileName in FileNames)
                        {
                            // Uppercasing makes the check case-insensitive. The match is on a
                            // substring, so ".FSHW" anywhere in the path counts. Only the drop
                            // effect is set here; Drop adds the file.
                            if (fileName.ToUpper().Contains(".FSHW"))
                            {
                                e.Effects = DragDropEffects.Move;
                                return;
                            }
                        }
                    }

                    // Reached when no dropped name contains .FSHW or the data is not a string
                    // array.
                    e.Effects = DragDropEffects.None;
                }
                else
                    e.Effects = DragDropEffects.None;
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                e.Effects = DragDropEffects.None;
            }
        }

        private void lbFileList_DragOver(object sender, DragEventArgs e)
        {
            try
            {
                // Repeats the DragEnter checks on every move, so the effect follows the dragged
                // data.
                String[] FormatStrings = e.Data.GetFormats();

                if (FormatStrings.Contains("UniformResourceLocator"))
                    e.Effects = DragDropEffects.Link;
                else if (FormatStrings.Contains("FileDrop"))
                {
                    String[] FileNames = e.Data.GetData(DataFormats.FileDrop, true) as String[];
                    if (FileNames != null)
                    {
                        foreach (String fileName in FileNames)
                        {
                            // As in DragEnter, this handler only sets the drop effect and adds
                            // nothing.
                            if (fileName.ToUpper().Contains(".FSHW"))
                            {
                                e.Effects = DragDropEffects.Move;
                                return;
                            }
                        }
                    }

                    e.Effects = DragDropEffects.None;
                }
                else
                    e.Effects = DragDropEffects.None;
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                e.Effects = DragDropEffects.None;
            }
        }

        private void HandleRequestNavigate(object sender, RoutedEventArgs e)
        {
            // Opens the last dropped URL with the shell; _FlashURI is null until a URL drop has
            // set it.
            Process.Start(new ProcessStartInfo(_FlashURI));
            e.Handled = true;
        }

        public void DownloadProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            // BeginInvoke queues the update on the progress bar's own dispatcher and returns
            // without waiting.
            pbProgressBar.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                                                    new Action(
                                                        delegate
                                                        {
                                                            pbProgressBar.Value = e.ProgressPercentage;
                                                        }
                                                    ));
        }

        public void DownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                // The path comes with this download (UserState) and from the URL segment, so the
                // .FSHW check runs again here. A cancelled or failed download is not added.
                String fileName = (String)e.UserState;
                if (e.Error != null || e.Cancelled)
                    throw e.Error ?? new Exception(String.Format(_LoadErrorMsg, fileName));
                // A name without .FSHW stays downloaded in DataPath but is not added to the list.
                if (fileName.ToUpper().Contains(".FSHW"))
                {
                    if (AppConfig.AddFile(fileName) < 0)
                    {
                        throw new Exception(String.Format(_LoadErrorMsg, fileName));
                    }

                    // The list is saved only after a successful add, so the stored list includes
                    // the downloaded file.
                    StoreFlashFileList();
                }

                // Not reached when the download or AddFile fails, so the progress bar stays
                // visible after an error.
                pbProgressBar.Visibility = System.Windows.Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DownloadFlashFile(String uriLink)
        {
            try
            {
                Uri myUri = new Uri(uriLink);

                // Segments keeps the separators: for the path /a/b.FSHW they are "/", "a/",
                // "b.FSHW", so index 2 is the file name. A URL with fewer segments throws here,
                // and the error is only logged.
                String fileName = myUri.Segments[2];
                _FlashFilePath = System.IO.Path.Combine(AppConfig.DataPath, fileName);

                WebClient myWebClient = new WebClient();
                myWebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgress);
                myWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadComplete);

                pbProgressBar.Visibility = System.Windows.Visibility.Visible;
                // The target path is also passed as user state, which DownloadComplete reads back
                // as the file name. The call returns at once, and the handlers above receive
                // progress and completion.
                myWebClient.DownloadFileAsync(new Uri(uriLink), _FlashFilePath, _FlashFilePath);
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
            }
        }

        /// <summary>
        /// Method is invoked when the user releases the mouse button over the list.
        /// 
        /// Checks the dragged data for an appropriate data format and extracts the information from 
        /// UniformResourceLocator, FileDrop and FileGroupDescriptor DataObjects.
        /// 
        /// Once the information has been extracted, based on the dragged data format the method does 
        /// one of following tasks:
        /// 
        /// URL - The method initiates an asynchronous download of the file to the application data folder,
        /// and handles the DownloadProgressChanged and DownloadFileCompleted events to monitor the 
        /// download process.
        /// 
        /// FILE - The method adds the dropped flash files to the list.
        /// </summary>
        private void lbFileList_Drop(object sender, DragEventArgs e)
        {
            try
            {
                String [] FormatStrings = e.Data.GetFormats();

                // Formats are checked in the same order as DragEnter, URL first.
                if (FormatStrings.Contains("UniformResourceLocator"))
                {
                    MemoryStream data = e.Data.GetData("UniformResourceLocator") as MemoryStream;
                    if (data != null)
                    {
                        byte[] urlBytes = new byte[data.Length];
                        data.Position = 0;
                        // Reads the whole stream from its start into the buffer.
                        data.Read(urlBytes, 0, (int)data.Length);
                        UTF8Encoding encoding = new UTF8Encoding();
                        // Trim strips NUL and newline characters from both ends before the checks
                        // below.
                        _FlashURI = encoding.GetString(urlBytes).Trim(new char[] { '\0', '\n' });

                        // Both checks are case-insensitive through ToUpper. A URL failing either
                        // one is ignored without a message.
                        if (_FlashURI.ToUpper().Contains("WWW.VENDOR.EXAMPLE") && _FlashURI.ToUpper().Contains(".FSHW"))
                        {
                            DownloadFlashFile(_FlashURI);
                        }
                    }
                }
                else if (FormatStrings.Contains("FileDrop"))
                {
                    String[] FileNames = e.Data.GetData(DataFormats.FileDrop, true) as String[];
                    // Only names containing .FSHW are added. The first failing add throws, which
                    // ends the loop after earlier files were added.
                    foreach (String fileName in FileNames)
                    {
                        if (fileName.ToUpper().Contains(".FSHW"))
                        {
                            if (AppConfig.AddFile(fileName) < 0)
                            {
                                throw new Exception(String.Format(_LoadErrorMsg, fileName));
                            }
                        }
                    }
                }
                else if (e.Data.GetDataPresent("FileGroupDescriptor"))
                {
                    // handle drag-n-drops from compressed files (i.e. WinZip & OutlookExpress - msg attachment)
                    Stream dataStream = (Stream)e.Data.GetData("FileGroupDescriptor");
                    // Reads the first 512 bytes of the descriptor, then copies bytes from offset
                    // 76 up to the first zero, one char per byte, as the dropped item's name.
                    byte[] fileBytes = new byte[512];
                    dataStream.Read(fileBytes, 0, 512);
                    StringBuilder fileName = new StringBuilder("");

                    for (int i = 76; fileBytes[i] != 0; i++)
                        fileName.Append(Convert.ToChar(fileBytes[i]));

                    dataStream.Close();

                    // Path.GetFileName keeps only the last part of that name, which is appended to
                    // DataPath.
                    String droppedFileName = AppConfig.DataPath + Path.GetFileName(fileName.ToString());

                    // The item's content is copied in full to that path; FileMode.Create replaces
                    // an existing file of the same name.
                    MemoryStream contentStream = (MemoryStream)e.Data.GetData("FileContents", true);
                    byte[] contentBytes = new byte[contentStream.Length];
                    contentStream.Position = 0;
                    contentStream.Read(contentBytes, 0, (int)contentStream.Length);
                    using (FileStream outStream = new FileStream(droppedFileName, FileMode.Create))
                    {
                        outStream.Write(contentBytes, 0, contentBytes.Length);
                    }

                    // The file is written before the name check, so a non-.FSHW item is saved but
                    // not listed. The && operators short-circuit, so AddFile runs only for an
                    // existing .FSHW file.
                    if ((new FileInfo(droppedFileName)).Exists && droppedFileName.ToUpper().Contains(".FSHW")
                        && (AppConfig.AddFile(droppedFileName) < 0))
                    {
                        throw new Exception(String.Format(_LoadErrorMsg, droppedFileName));
                    }
                }

            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);        
            }
        }

        /// <summary>
        /// Event to open selected file
        /// </summary>
        private void lbFileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Calls ShowFileDetails directly, without the command's App.FlashFile check.
            ShowFileDetails();
        }

        private void lbFileList_ColumnHeaderClick(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
            if (headerClicked != null)
            {
                // Padding is the filler header right of the last column; clicks on it are ignored.
                if (headerClicked.Role != GridViewColumnHeaderRole.Padding)
                {
                    ListSortDirection direction;
                    // Example: a first click on one header sorts ascending and a second click
                    // sorts descending. A click on a Size header then sorts FileSize ascending and
                    // clears the first header's arrow.
                    if (headerClicked != _lastHeaderClicked)
                    {
                        direction = ListSortDirection.Ascending;
                    }
                    else
                    {
                        if (_lastDirection == ListSortDirection.Ascending)
                        {
                            direction = ListSortDirection.Descending;
                        }
                        else
                        {
                            direction = ListSortDirection.Ascending;
                        }
                    }

                    // Header text serves as the sort property name, except that any header
                    // containing "Size" sorts by FileSize.
                    String HeaderString = headerClicked.Column.Header as String;
                    if (HeaderString.Contains("Size"))
                    {
                        Sort("FileSize", direction);
                    }
                    else
                    {
                        Sort(HeaderString, direction);
                    }

                    if (direction == ListSortDirection.Ascending)
                    {
                        headerClicked.Column.HeaderTemplate =
                          Resources["HeaderTemplateArrowUp"] as DataTemplate;
                    }
                    else
                    {
                        headerClicked.Column.HeaderTemplate =
                          Resources["HeaderTemplateArrowDown"] as DataTemplate;
                    }

                    // Remove arrow from previously sorted header 
                    if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
                    {
                        _lastHeaderClicked.Column.HeaderTemplate = null;
                    }

                    // Stored after sorting so the next click can compare headers and flip the
                    // direction.
                    _lastHeaderClicked = headerClicked;
                    _lastDirection = direction;
                }
            }
        }

        private void Sort(string sortBy, ListSortDirection direction)
        {
            try
            {
                // Sort if only we have something to sort
                if (lvFileListView.Items.Count > 0)
                {
                    // Cleared first so that one sort key applies at a time; Refresh reapplies the
                    // view.
                    lvFileListView.Items.SortDescriptions.Clear();
                    SortDescription sd = new SortDescription(sortBy, direction);
                    lvFileListView.Items.SortDescriptions.Add(sd);
                    lvFileListView.Items.Refresh();
                }
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
            }
        }
    }
}
