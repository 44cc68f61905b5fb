/*
 * Page bound to the progress view model that sets the next action to apply when it loads.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorbeVo 
{
	/// <summary>
	/// Interaction logic for ProgressPage.xaml
	/// </summary>
	public partial class ProgressPage : InstallerPage
	{
		public ProgressPage(ViewModel theViewModel) : base(theViewModel)
		{
			DataContext = theViewModel.ProgressViewModel;
			InitializeComponent();
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			m_baseViewModel.setNextActionApply();
		}

		public override bool nextPage(ViewModel.BootstrapperState state)
		{
			// Passes once applying is done, and also for any state ordered before Initialized.
			return state >= ViewModel.BootstrapperState.Applied || state < ViewModel.BootstrapperState.Initialized;
		}
	}
}
