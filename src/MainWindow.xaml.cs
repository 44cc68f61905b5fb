using System;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace NorbeVo
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml: shows one page after another.
	/// A timer polls the page showing, which says when to move on.
	/// </summary>
	public partial class MainWindow : Window
	{
		private readonly ViewModel m_viewModel;
		private readonly Display m_display;
		private readonly DispatcherTimer m_timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
		private InstallerPage m_page;

		public MainWindow(ViewModel theViewModel, Display display)
		{
			InitializeComponent();
			m_viewModel = theViewModel;
			m_display = display;
			Title = theViewModel.Bundle.m_bundleDisplayName;

			// Passive: no input, the progress page only
			if (display == Display.Passive)
			{
				NextButton.Visibility = Visibility.Collapsed;
				showPage(new ProgressPage(theViewModel));
			}
			m_timer.Tick += onTimerTick;
			m_timer.Start();
		}

		private void showPage(InstallerPage page)
		{
			m_page = page;
			PageHost.Content = page;
		}

		/// <summary>
		/// The first page once detection is done, then the one after each page;
		/// any failure ends on the finished page
		/// </summary>
		private InstallerPage followingPage()
		{
			if (m_viewModel.State < ViewModel.BootstrapperState.Initialized || m_page is ProgressPage)
				return new FinishedPage(m_viewModel);
			if (m_page is InstallLocationPage)
				return new BasicInstallPage(m_viewModel);
			if (m_page is ModifyPage)
				return new ConfirmProceedPage(m_viewModel);
			if (m_page != null)
				return new ProgressPage(m_viewModel);

			switch (m_viewModel.PlannedLaunchAction)
			{
				case LaunchAction.Uninstall:
				case LaunchAction.Repair:
				case LaunchAction.Layout:
					return new ConfirmProceedPage(m_viewModel);
			}
			return m_viewModel.Bundle.m_bundleInstalled
				? (InstallerPage)new ModifyPage(m_viewModel)
				: new InstallLocationPage(m_viewModel);
		}

		private void onTimerTick(object sender, EventArgs e)
		{
			ViewModel.BootstrapperState state = m_viewModel.State;
			bool failed = state < ViewModel.BootstrapperState.Initialized && !(m_page is FinishedPage);
			bool moveOn = (m_page == null) ? state >= ViewModel.BootstrapperState.Detected : m_page.nextPage(state);

			if ((moveOn || failed) && m_display == Display.Passive)
			{
				m_timer.Stop();
				Close();
				return;
			}
			if (moveOn || failed)
				showPage(followingPage());

			NextButton.Content = m_page?.NextButtonText;
			Version update = m_viewModel.UpdateViewModel.UpdateVersion;
			UpdateButton.Content = string.Format(Properties.Resources.UpdateButtonText, update);
			UpdateButton.Visibility = (update != null && m_page != null && !(m_page is ProgressPage) && !(m_page is FinishedPage))
				? Visibility.Visible : Visibility.Collapsed;
		}

		private void OnNext(object sender, RoutedEventArgs e)
		{
			m_viewModel.runNextAction();
		}

		/// <summary>
		/// Replaces this bundle with the newer one the feed offers
		/// </summary>
		private void OnUpdate(object sender, RoutedEventArgs e)
		{
			m_viewModel.PlannedLaunchAction = LaunchAction.UpdateReplace;
			m_viewModel.setNextActionPlan();
			m_viewModel.runNextAction();
			showPage(new ProgressPage(m_viewModel));
		}
	}
}
