/*
 * Shows a window listing the application's library dependencies: the constructor writes the
 * dependencies file through AppConfig and loads its text into tbText. A static helper tries to
 * load a fixed list of assemblies by name in order and reports the first one that fails in an
 * error box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public partial class DependenciesWindow : Window
    {
        public DependenciesWindow()
        {
            InitializeComponent();
            this.Title = string.Format("{0} - Library dependencies", App.Name);
            // The dependencies file is written first so that LoadDependencies can show it in tbText.
            AppConfig.CreateDependenciesFile();
            AppConfig.LoadDependencies(this.tbText);
        }

        /// <summary>
        /// Loads each listed assembly by display name in list order; the first failure ends the
        /// loop, so later entries are not tried.
        /// </summary>
        private static void CheckDependencies()
        {
            List<String> dllList = new List<String>
            { 
                "NationalInstruments.Common, Version=13.0.40.188, Culture=neutral, PublicKeyToken=dc6ad606294fc298",
                "NationalInstruments.Common.Native, Version=13.0.40.188, Culture=neutral, PublicKeyToken=dc6ad606294fc298",
                "NationalInstruments.MStudioCLM, Version=13.0.40.188, Culture=neutral, PublicKeyToken=dc6ad606294fc298",
                "NationalInstruments.NI4882",
                "NationalInstruments.NiLmClientDLL"
            };
            String dll = null;
            try
            {
                String path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
                foreach (String str in dllList)
                {
                    // dll is set before each Load, so the catch message names the entry that
                    // failed.
                    dll = str;
                    Assembly.Load(dll);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "Missing " + dll, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

    }
}
