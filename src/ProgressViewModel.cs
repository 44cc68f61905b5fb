/*
 * Turns the engine's cache and execute events into percentages and messages for the progress page.
 * Each handler, attached once in the constructor, stores what its event reports and then signals a
 * change, so the formatted title and overall message are read again. Package ids become display
 * names through the bundle's package table.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using NorbeVo.Properties;

namespace NorbeVo
{
	/// <summary>
	/// What the progress page shows, fed from the engine's apply events
	/// </summary>
	public class ProgressViewModel : NotifyingViewModel
	{
		private readonly BundleDetails m_bundle;

		public int BundleProgress { get; private set; }
		public int AcquireProgress { get; private set; }
		public int PackageProgress { get; private set; }
		public string TaskProgressMessage { get; private set; }
		public string AcquireProgressMessage { get; private set; }

		public string ProgressTitle
		{get{ return string.Format(Resources.ProgressTitle, m_bundle.m_bundleDisplayName); }}

		public string OverallProgressMessage
		{get{ return string.Format(Resources.OverallProgressMessage, BundleProgress); }}

		public ProgressViewModel(IxsaTor bootstrapper, BundleDetails bundle)
		{
			m_bundle = bundle;
			bootstrapper.CacheAcquireProgress += (sender, e) =>
			{
				AcquireProgress = e.OverallPercentage;
				AcquireProgressMessage = string.Format(Resources.AcquireProgressMessage, displayName(e.PackageOrContainerId));
				// A null name tells WPF bindings that all properties changed, which also covers
				// OverallProgressMessage, derived from BundleProgress.
				RaisePropertyChanged(null);
			};
			bootstrapper.ExecutePackageBegin += (sender, e) =>
			{
				TaskProgressMessage = string.Format(Resources.TaskProgressMessage, displayName(e.PackageId));
				RaisePropertyChanged(null);
			};
			bootstrapper.ExecuteProgress += (sender, e) =>
			{
				PackageProgress = e.ProgressPercentage;
				BundleProgress = e.OverallPercentage;
				RaisePropertyChanged(null);
			};
		}

		private string displayName(string packageId)
		{
			// An id missing from the table, such as a container's, is shown as it is.
			return m_bundle.packages.TryGetValue(packageId, out PackageDetails package) ? package.DisplayName : packageId;
		}
	}
}
