/*
 * Page for changing an existing install; on load it sets the shared view model's next action to
 * modify and preselects removal.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace NorbeVo 
{
	/// <summary>
	/// Interaction logic for ModifyPage.xaml
	/// </summary>
	public partial class ModifyPage : InstallerPage
    {
		public ModifyPage(ViewModel theViewModel) : base(theViewModel)
		{
			InitializeComponent();
			DataContext = theViewModel;
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			m_baseViewModel.setNextActionModifyToSelect();
			//Make sure our starting selection is remove
			m_baseViewModel.UserSelectedRemove = true;
		}


		public override bool nextPage(ViewModel.BootstrapperState state)
		{
			// Relies on BootstrapperState's ordering, so any state declared after Analyzed also
			// lets the page move on.
			return state >= ViewModel.BootstrapperState.Analyzed;
		}
	}
}
