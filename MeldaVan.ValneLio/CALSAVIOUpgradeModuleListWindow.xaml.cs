/*
 * Shows a modal dialog with one check box per module in the given list, so the user can pick which
 * modules to upgrade. Each check box keeps its DeviceInfo in Tag, and each click writes the
 * checked state straight into that object's Selected flag. The caller reads the choice from its
 * own list once the dialog returns. OK and Cancel are routed commands that set DialogResult to
 * true or false before closing.
 */
#pragma warning disable 1591
namespace MeldaVan.ValneLio
{
	using System;
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;

    using MeldaVan.Eng.TelnoNex;

	/// <summary>
	/// Interaction logic for CALSAVIOUpgradeModuleListWindow.xaml
	/// </summary>
	public partial class CALSAVIOUpgradeModuleListWindow : Window
    {
        public CALSAVIOUpgradeModuleListWindow(List<DeviceInfo> moduleList)
        {
            try
            {
                this.InitializeComponent();
                this.SetupCommands();
                this.InitUI(moduleList);
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
            }
        }

        protected void SetupCommands()
        {
            try
            {
                // Each button gets its own RoutedCommand bound on this window, and both share a
                // CanExecute handler that always allows execution.
                RoutedCommand cmd = null;
                cmd = new RoutedCommand();
                this.CommandBindings.Add(new CommandBinding(cmd, this.OKCmdExecuted, this.CmdCanExecute));
                this.btOK.Command = cmd;

                cmd = new RoutedCommand();
                this.CommandBindings.Add(new CommandBinding(cmd, this.CancelCmdExecuted, this.CmdCanExecute));
                this.btCancel.Command = cmd;
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
            }
        }

        public void InitUI(List<DeviceInfo> moduleList)
        {
            try
            {
                this.MainPanel.Children.Clear();
                foreach (DeviceInfo info in moduleList)
                {
                    CheckBox cb = new CheckBox();
                    cb.Margin = new Thickness(4.0);
                    cb.Tag = info;
                    cb.Click += this.OnClick;
                    // Selected is reset here, so a module counts as chosen only if the user ticks
                    // it in this dialog.
                    info.Selected = false;

                    // The label drops everything up to and including the first comma. For an
                    // Identification of "ABC,Module 7" at index 3, textStart is 4 and the box
                    // reads "3: Module 7". With no comma, IndexOf gives -1, textStart becomes 0
                    // and the whole string is shown.
                    int textStart = info.Identification.IndexOf(',') + 1;
                    int endIndex = info.Identification.Length;
                    cb.Content = string.Format("{0}: {1}", info.Index, info.Identification.Substring(textStart, endIndex - textStart));
                    this.MainPanel.Children.Add(cb);
                }
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
            }
        }

        private void OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Get the CheckBox's Tag.
                CheckBox cb = sender as CheckBox;
                if (cb != null)
                {
                    (cb.Tag as DeviceInfo).Selected = cb.IsChecked.Value;
                }
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
            }
        }

        protected void CmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        protected void OKCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
        protected void CancelCmdExecuted(object target, ExecutedRoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
#pragma warning restore 1591
