/*
 * Shows the installer's last page. Its button text is Finish, loading it tells the shared view
 * model to make finishing the next action, and its hyperlink opens the link target outside the
 * installer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using NorbeVo.Properties;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace NorbeVo
{
    /// <summary>
    /// Interaction logic for FinishedPage.xaml
    /// </summary>
    public partial class FinishedPage : InstallerPage
    {
        public FinishedPage(ViewModel theViewModel) : base(theViewModel)
        {
            InitializeComponent();

            DataContext   = theViewModel;
        }

        protected override string PageNextButtonText
        {get{ return Resources.FinishButtonText; }}

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            m_baseViewModel.setNextActionFinish();
        }

        private void Hyperlink_DownloadVSCode(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the operating system open the URI with its registered handler;
            // setting Handled stops further routed handling of the event.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) {UseShellExecute = true});
            e.Handled = true;
        }
    }
}
