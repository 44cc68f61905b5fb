using System.Windows;
using NorbeVo.Properties;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace NorbeVo
{
    /// <summary>
    /// Interaction logic for ConfirmProceedPage.xaml
    /// </summary>
    public partial class ConfirmProceedPage : InstallerPage
    {
        public ConfirmProceedPage(ViewModel theViewModel) : base(theViewModel)
        {
            InitializeComponent();

            DataContext   = theViewModel;
        }

        protected override string PageNextButtonText
        {get
            {
                // Install and Modify are not mapped here and fall back to the base label.
                switch (m_baseViewModel.PlannedLaunchAction)
                {
                    case LaunchAction.Uninstall:
                        return Resources.UninstallButtonText;

                    case LaunchAction.Repair:
                        return Resources.RepairButtonText;

                    case LaunchAction.Layout:
                        return Resources.LayoutButtonText;

                    default:
                        return base.PageNextButtonText;
                }   
		    }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Runs on every load, so returning to this page sets the plan action and resets the
            // package states again.
            m_baseViewModel.setNextActionPlan();

            // Refresh initial states.
            m_baseViewModel.resetAllInitialPackageStates();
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
            // Unlike the basic install page, no requested package is needed. Reaching Planned, or
            // any later state, is enough to move on.
            return (state >= ViewModel.BootstrapperState.Planned); 
        }

    }
}
