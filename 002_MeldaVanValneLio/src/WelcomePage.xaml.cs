using System.Windows;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public partial class WelcomePage : WizardPage
    {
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
    }
}
