using System.Linq;
using System.Windows;
using NorbeVo.Properties;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace NorbeVo
{
    /// <summary>
    /// Interaction logic for BasicInstallPage.xaml
    /// </summary>
    public partial class BasicInstallPage : InstallerPage
    {
        public BasicInstallPage(ViewModel theViewModel) : base(theViewModel)
        {
            InitializeComponent();

            // Bindings on this page resolve against the selection view model, while the base class
            // keeps the full view model in m_baseViewModel.
            DataContext   = theViewModel.SelectViewModel;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Ensure default actions set
            m_baseViewModel.setNextActionPlan();

            // Refresh this Select page (no requested exceptions as we set at start)
            m_baseViewModel.SelectViewModel.RaisePropertyChanged("BasicInstallMessage");
        }

        protected override string PageNextButtonText
        {get
            {
                // Only Install gets its own wording, switched to the upgrade text when
                // IsUpgradeInstall is set; every other action keeps the base label.
                switch (m_baseViewModel.PlannedLaunchAction)
                {
                    case LaunchAction.Install:
                        return (m_baseViewModel.IsUpgradeInstall) 
                            ? Resources.UpgradeButtonText
                            : Resources.InstallButtonText;

                    default:
                        return base.PageNextButtonText;
                }   
		    }
        }


        /// <summary>
        /// What page should we go to after the current page trigger fires
        /// When this page is showing, this function is polled by a timer to 
        /// see if it should switch pages 
        /// Default will only move onto the next page when state is reached
        /// </summary>
        /// <param name="state"></param>
        /// <returns>If we should move onto the next page</returns>
        public override bool nextPage(ViewModel.BootstrapperState state)
        {
            // Planning alone is not enough: the timer keeps this page showing until at least one
            // package is requested. Later states also pass, since the check relies on
            // BootstrapperState being ordered.
            return ((state >= ViewModel.BootstrapperState.Planned) && 
                     m_baseViewModel.SelectViewModel.Packages.Any(i => i.Value.Requested)
                    ); 
        }


    }
}
