using System.Windows;
using NorbeVo.Properties;

namespace NorbeVo
{
    /// <summary>
    /// Interaction logic for InstallLocationPage.xaml
    /// </summary>
    public partial class InstallLocationPage : InstallerPage
    {
        public InstallLocationPage(ViewModel theViewModel) : base(theViewModel)
        {
            InitializeComponent();

            DataContext    = theViewModel.SelectViewModel;
        }

        protected override string PageNextButtonText
        {get{ return Resources.NextButtonText; }}

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loading this page sets detection as the next action, and nextPage then waits for its
            // result.
            m_baseViewModel.setNextActionDetect();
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
            // Advances once detection is done. Any later state also counts, since the check relies
            // on BootstrapperState ordering.
            return (state >= ViewModel.BootstrapperState.Detected); 
        }


    }
}
