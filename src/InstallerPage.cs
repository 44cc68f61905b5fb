using System.Windows.Controls;
using NorbeVo.Properties;

namespace NorbeVo
{
	/// <summary>
	/// Base of every page the main window shows
	/// </summary>
	public class InstallerPage : UserControl
	{
		protected ViewModel m_baseViewModel;

		/// <summary>
		/// Hides FrameworkElement.Resources, so that Resources in a page names the strings class
		/// </summary>
		protected static new Properties.Resources Resources;

		public InstallerPage(ViewModel theViewModel)
		{
			m_baseViewModel = theViewModel;
		}

		/// <summary>
		/// What the main window's Next button reads while this page shows
		/// </summary>
		public string NextButtonText
		{get{ return PageNextButtonText; }}

		protected virtual string PageNextButtonText
		{get{ return Resources.NextButtonText; }}

		/// <summary>
		/// Polled by the main window's timer: should it move on to the following page
		/// </summary>
		/// <param name="state"></param>
		/// <returns>If we should move onto the next page</returns>
		public virtual bool nextPage(ViewModel.BootstrapperState state)
		{
			return false;
		}
	}
}
