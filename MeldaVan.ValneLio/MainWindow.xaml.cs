/*
 * Runs a four-step wizard in the main window, showing one page at a time in a grid and wiring
 * keyboard shortcuts, menu items and buttons to routed commands. The pages are built once in the
 * constructor, and each one gets PageReady as a callback. Through it a page reports whether
 * Previous and Next may be used, and the CanExecute handlers read those flags. Moving between
 * pages calls OnUnload on the old page, updates _PageIndex, shows the new page through SetPage and
 * then calls OnLoad. Most other handlers open a window, the help file or a web page while showing
 * a wait cursor, and report errors in a message box or the log.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    //===============================================================================
    //=                           class MainWindow                                  =
    //===============================================================================
    public partial class MainWindow : Window
    {
        //-------------------------- Members ------------------------
        private WizardPage _Page = null;
        /// <summary>
        /// Position in _Pages of the page on screen. NextPage and PreviousPage keep it within range
        /// so that GetPage and SetPage return a page.
        /// </summary>
        private int _PageIndex;
        /// <summary>
        /// Pages are kept in display order and reused rather than recreated as the user moves back
        /// and forth.
        /// </summary>
        private List<WizardPage> _Pages = new List<WizardPage>();

        /// <summary>
        /// Set only through PageReady and read by the CanExecute handlers. Both start false, so
        /// navigation stays disabled until a page reports readiness.
        /// </summary>
        private bool _NextPageReady = false;
        private bool _PrevPageReady = false;

        //---------------------- Construction -----------------------

        public MainWindow()
        {
            // If the window or any page fails to build, the message is shown and the application
            // ends, because the wizard can't run without them.
            try
            {
                InitializeComponent();
                // With OnMainWindowClose, closing this window ends the application even while a
                // non-modal window such as the log window is still open.
                Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

                this.Title = App.Title;

                _PageIndex = 0;

                // Each page gets PageReady so it can enable or disable navigation itself. The
                // order of these calls is the order the pages appear in.
                _Pages.Add(new WelcomePage(PageReady));
                _Pages.Add(new FlashFileSelectionPage(PageReady));
                _Pages.Add(new DeviceSelectionPage(PageReady));
                _Pages.Add(new UpgradePage(PageReady));

                // Index 0 shows the welcome page. OnLoad is not called here; only NextPage and
                // PreviousPage call it.
                SetPage(_PageIndex);

                SetupCommands();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        //---------------------------- SetupCommands -----------------------------

        protected void SetupCommands()
        {
            // The bindings are added to the window itself, so the shortcuts work wherever focus
            // lies inside it.
            RoutedCommand cmd;
            KeyBinding kb;

            // Previous/Next buttons
            cmd = new RoutedCommand();
            // The Right arrow runs the same command as btNextPage, so the key is enabled only when
            // NextPageCanExecute allows the button.
            kb = new KeyBinding(cmd, new KeyGesture(Key.Right, ModifierKeys.None));
            this.InputBindings.Add(kb);
            this.CommandBindings.Add(new CommandBinding(cmd, NextPageCmdExecuted, NextPageCanExecute));
            btNextPage.Command = cmd;

            // The Left arrow mirrors Next and uses PreviousPageCanExecute for both the key and
            // btPreviousPage.
            cmd = new RoutedCommand();
            kb = new KeyBinding(cmd, new KeyGesture(Key.Left, ModifierKeys.None));
            this.CommandBindings.Add(new CommandBinding(cmd, PreviousPageCmdExecuted, PreviousPageCanExecute));
            this.InputBindings.Add(kb);
            btPreviousPage.Command = cmd;

            // Ctrl+W ..Web support
            cmd = new RoutedCommand();
            // LogWindowCmdCanExecute always sets CanExecute to true, so Ctrl+W, F2, F3 and Ctrl+A
            // are never disabled.
            kb = new KeyBinding(cmd, new KeyGesture(Key.W, ModifierKeys.Control));
            this.InputBindings.Add(kb);
            this.CommandBindings.Add(new CommandBinding(cmd, MiraLorCmdExecuted, LogWindowCmdCanExecute));
            miMiraLor.Command = cmd;

            // F2 .. View Log
            cmd = new RoutedCommand();
            kb = new KeyBinding(cmd, new KeyGesture(Key.F2, ModifierKeys.None));
            this.InputBindings.Add(kb);
            this.CommandBindings.Add(new CommandBinding(cmd, LogWindowCmdExecuted, LogWindowCmdCanExecute));
            miViewLog.Command = cmd;

            // F3 .. Send Log
            cmd = new RoutedCommand();
            kb = new KeyBinding(cmd, new KeyGesture(Key.F3, ModifierKeys.None));
            this.InputBindings.Add(kb);
            this.CommandBindings.Add(new CommandBinding(cmd, SendLogWindowCmdExecuted, LogWindowCmdCanExecute));
            miSendLog.Command = cmd;

            // F1 .. Help
            cmd = new RoutedCommand();
            kb = new KeyBinding(cmd, new KeyGesture(Key.F1, ModifierKeys.None));
            this.InputBindings.Add(kb);
            this.CommandBindings.Add(new CommandBinding(cmd, HelpWindowCmdExecuted, HelpWindowCmdCanExecute));
            miHelp.Command = cmd;

            // Ctrl-A .. About
            cmd = new RoutedCommand();
            kb = new KeyBinding(cmd, new KeyGesture(Key.A, ModifierKeys.Control));
            this.InputBindings.Add(kb);
            this.CommandBindings.Add(new CommandBinding(cmd, AboutWindowCmdExecuted, LogWindowCmdCanExecute));
            miAbout.Command = cmd;

            // Alt-F4 .. Exit
            cmd = new RoutedCommand();
            // The Exit menu item and btClose share this command, so Alt+F4, the menu and the
            // button all end up in Application.Shutdown.
            kb = new KeyBinding(cmd, new KeyGesture(Key.F4, ModifierKeys.Alt));
            this.InputBindings.Add(kb);
            this.CommandBindings.Add(new CommandBinding(cmd, ExitCmdExecuted, ExitCmdCanExecute));
            miExit.Command = cmd;
            btClose.Command = cmd;
        }

        //--------------------------- PageReady ----------------------------
        public void PageReady(object sender, bool bPrev, bool bNext)
        {
            // Marshalling to the dispatcher lets a page report from any thread, while the flags
            // are read only on the UI thread. Send priority runs this ahead of other queued work.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, (Action)(() =>
            {
                _PrevPageReady = bPrev;
                _NextPageReady = bNext;
                // Focusing the window after a page changes state keeps key input going to this
                // window's bindings.
                this.BringIntoView();
                this.Focus();
            }));
        }

        //--------------------------- GetPage ----------------------------
        protected WizardPage GetPage(int index)
        {
            // An index out of range returns null instead of throwing, and callers check for null.
            if ((index >= 0) && (index < _Pages.Count))
            {
                return _Pages[index];
            }
            return (null);
        }

        //----------------------------- SetPage ------------------------------
        protected WizardPage SetPage(int index)
        {
            // For an index out of range the grid is left as it is and the previously shown _Page
            // is returned.
            if ((index >= 0) && (index < _Pages.Count))
            {
                // Clearing first keeps exactly one page in the grid. App.CurrentPage is kept in
                // step with _Page.
                this.grdWizardPageGrid.Children.Clear();
                this._Page = _Pages[index];
                App.CurrentPage = this._Page;
                this.grdWizardPageGrid.Children.Add(this._Page);
            }
            return (this._Page);
        }

        //------------------------------ NextPage ------------------------------
        public void NextPage()
        {
            // The cursor is saved so that finally can restore it even when OnUnload or OnLoad
            // throws.
            Cursor cur = App.Current.MainWindow.Cursor;
            try
            {
                App.Current.MainWindow.Cursor = Cursors.Wait;

                WizardPage wp = this.GetPage(_PageIndex);
                if (wp != null)
                {
                    wp.OnUnload();
                }

                // Wraps after the last page. With four pages, index 3 becomes 4, which is greater
                // than 3, so it resets to 0 and the welcome page returns.
                _PageIndex++;
                if (_PageIndex > _Pages.Count - 1)
                    _PageIndex = 0;

                // Next stays disabled until the newly shown page calls PageReady. _PrevPageReady
                // keeps its earlier value until then.
                _NextPageReady = false;

                wp = this.SetPage(_PageIndex);
                if (wp != null)
                {
                    wp.OnLoad();
                }
            }
            catch (Exception ex)
            {
                // The error is only shown, and the wizard stays on whichever page SetPage last
                // displayed.
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                App.Current.MainWindow.Cursor = cur;
            }
        }

        //----------------------------- PreviousPage ---------------------------
        public void PreviousPage()
        {
            // Going back is ignored on the first page, so unlike NextPage this never wraps around.
            if (_PageIndex > 0)
            {
                WizardPage wp = this.GetPage(_PageIndex);
                if (wp != null)
                {
                    wp.OnUnload();
                }

                _PageIndex--;

                // Next is cleared here too, so an earlier page must call PageReady again before
                // the user can move forward.
                _NextPageReady = false;

                wp = this.SetPage(_PageIndex);
                if (wp != null)
                {
                    wp.OnLoad();
                }
            }
        }

        //------------------------------ NextPageCanExecute ------------------------
        protected void NextPageCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Setting Handled stops the CanExecute query from routing any further.
            e.CanExecute = _NextPageReady;
            e.Handled = true;
        }

        //------------------------------ PreviousPageCanExecute ------------------------
        protected void PreviousPageCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Both checks are needed. The index test blocks Previous on the first page even if
            // that page reported bPrev as true.
            e.CanExecute = (_PageIndex > 0) && _PrevPageReady;
            e.Handled = true;
        }

        //------------------------------ NextPageCmdExecuted ------------------------
        protected void NextPageCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            NextPage();
        }

        //------------------------------ PreviousPageCmdExecuted ------------------------
        protected void PreviousPageCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            PreviousPage();
        }

        //------------------------------ LogWindowCmdCanExecute ------------------------
        protected void LogWindowCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        //------------------------------ ExitCmdCanExecute ------------------------
        protected void ExitCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        //------------------------------ ExitCmdExecuted ------------------------
        protected void ExitCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        //------------------------------ DepWindowCmdExecuted ------------------------
        protected void DepWindowCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            Cursor cur = App.Current.MainWindow.Cursor;
            try
            {
                App.Current.MainWindow.Cursor = Cursors.Wait;

                DependenciesWindow w = new DependenciesWindow();
                w.Owner = this;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                w.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                App.Current.MainWindow.Cursor = cur;
            }
        }

        //------------------------------ SendLogWindowCmdExecuted ------------------------
        protected void SendLogWindowCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            try
            {
                // The dialog is owned by this window and centred on it. ShowDialog blocks until
                // the user closes it.
                LogEmailWindow w = new LogEmailWindow();
                w.Owner = this;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                w.ShowDialog();
            }
            catch (Exception ex)
            {
                // Failures here are written to the log through AppConfig as well as shown to the
                // user.
                AppConfig.LogEntry(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        //------------------------------ LogWindowCmdExecuted ------------------------
        protected void LogWindowCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            Cursor cur = App.Current.MainWindow.Cursor;
            try
            {
                App.Current.MainWindow.Cursor = Cursors.Wait;

                LogWindow w = new LogWindow();
                w.Owner = this;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // Show rather than ShowDialog leaves the log window open beside the wizard, and
                // the wait cursor is restored as soon as it appears.
                w.Show();
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                App.Current.MainWindow.Cursor = cur;
            }
        }

        //------------------------------ MiraLorCmdExecuted ------------------------
        protected void MiraLorCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            Cursor cur = App.Current.MainWindow.Cursor;
            try
            {
                App.Current.MainWindow.Cursor = Cursors.Wait;

                // Opens the page through the shell's default handler. A failure is only logged and
                // no message is shown.
                Process.Start("http://www.vendor.example/softwareupdates");
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
            }
            finally
            {
                App.Current.MainWindow.Cursor = cur;
            }
        }

        //------------------------------ HelpWindowCmdCanExecute ------------------------
        protected void HelpWindowCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        //------------------------------ HelpWindowCmdExecuted ------------------------
        protected void HelpWindowCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            Cursor cur = App.Current.MainWindow.Cursor;
            try
            {
                App.Current.MainWindow.Cursor = Cursors.Wait;
                // Help.pdf is looked up in the application's base directory and opened with its
                // associated program. If the file is missing, the exception appears in a message
                // box.
                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help.pdf"));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                App.Current.MainWindow.Cursor = cur;
            }
        }

        //------------------------------ AboutWindowCmdExecuted ------------------------
        protected void AboutWindowCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            // The command is marked handled before the modal About dialog opens.
            e.Handled = true;
            ShowAboutWindow();
        }

        //------------------------------- Window_Closing -------------------------------
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Any exception during closing is swallowed, so it can never keep the window from
            // closing.
            try
            {
                // The current page gets Close before the pipe server is stopped and shutdown is
                // requested.
                if (_Page != null)
                {
                    _Page.Close();
                }
                PipeServer.StopPipe();
                App.Current.Shutdown();
            }
            catch
            {
            }
        }

        //------------------------------- ShowAboutWindow -------------------------------
        private void ShowAboutWindow()
        {
            AboutWindow w = new AboutWindow();
            w.Owner = this;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            w.ShowDialog();
        }

        //----------------------------- SetStatusBarText -----------------------------
        public void SetStatusBarText(string text)
        {
            // This sets a WPF control property, so it has to be called on the UI thread.
            this.tbStatusText.Text = text;
        }
    }
}
