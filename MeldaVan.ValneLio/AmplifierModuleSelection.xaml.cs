/*
 * A window that lists temperature modules by showing each module's own check box, tinting and
 * disabling those that are not alive. Callers fill it through AddModules after construction. Any
 * check state lives in the modules' Box objects rather than in the window, so the Apply button
 * only closes it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace MeldaVan.ValneLio
{
    /// <summary>
    /// Interaction logic for AmplifierModuleSelection.xaml
    /// </summary>
    public partial class AmplifierModuleSelection : Window
    {
        
        #region  Constructor

        public AmplifierModuleSelection()
        {
            InitializeComponent();
        }

        #endregion

        #region Methods

        public void AddModules(List<TemperatureModule> moduleList)
        {
            try
            {
                // Tear down the existing check box and then recreate it.
                MainPanel.Children.Clear();

                foreach (TemperatureModule tm in moduleList)
                {
                    MainPanel.Children.Add(tm.Box);

                    // Dead modules remain visible but disabled, so they cannot be toggled.
                    if (!tm.Alive)
                    {
                        tm.Box.Background = Brushes.Bisque;
                        tm.Box.IsEnabled = false;
                    }
                }

            }
            catch (Exception)
            {
                //not much we can do - bailout.
            }
        }

        #endregion

        #region event handler

        /// <summary>
        /// No copying is needed here, since the selections already sit on the modules' boxes.
        /// </summary>
        private void btApply_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion
    }
}
