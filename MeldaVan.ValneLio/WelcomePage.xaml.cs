/*
 * Fills the wizard's welcome page with fixed introductory text. When the page loads, LoadStrings
 * clears the flow document and adds a single paragraph before the base PageLoaded handler runs.
 * Errors during that rebuild are logged rather than thrown.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public partial class WelcomePage : WizardPage
    {
        /// <summary>
        /// Without a callback the implicit base constructor is used, so no page-ready callback is
        /// passed on.
        /// </summary>
        public WelcomePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hands the page-ready callback to the WizardPage base.
        /// </summary>
        public WelcomePage(PageReadyDelegate pageReadyCallBack)
            : base(pageReadyCallBack)
        {
            // Loads the XAML; FlowDoc stays null until this runs.
            InitializeComponent();
        }

        public override void PageLoaded(Object sender, RoutedEventArgs e)
        {
            LoadStrings();
            base.PageLoaded(sender, e);
        }

        override public void LoadStrings()
        {
            try
            {
                // Clearing first keeps repeated loads from stacking duplicate paragraphs.
                FlowDoc.Blocks.Clear();

                Paragraph contentParagraph = new Paragraph();
                contentParagraph.Inlines.Add(new Run("Welcome to the PRIVALIN-Garriza Firmware Upgrade Wizard. "));
                contentParagraph.Inlines.Add(new Run("It upgrades the firmware of your PRIVALIN-Garriza device in three steps: "));
                // The two newlines break lines inside the same paragraph instead of starting a new
                // block.
                contentParagraph.Inlines.Add(new Run("select the flash file, select the port the device is connected to, and upgrade the device.\n\n"));
                contentParagraph.Inlines.Add(new Run("Click \"Next\" to continue."));

                FlowDoc.Blocks.Add(contentParagraph);
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so loading continues with whatever blocks were
                // already added.
                AppConfig.LogEntry(ex);
            }
        }
    }
}
