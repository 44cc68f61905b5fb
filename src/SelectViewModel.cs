using System.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using NorbeVo.Properties;

namespace NorbeVo
{
	/// <summary>
	/// What the install location and package choice pages show and change
	/// </summary>
	public class SelectViewModel : NotifyingViewModel
	{
		private readonly Engine m_engine;
		private readonly BundleDetails m_bundle;

		public SelectViewModel(Engine engine, BundleDetails bundle)
		{
			m_engine = engine;
			m_bundle = bundle;
		}

		public ObservableDictionary<string, PackageDetails> Packages
		{get{ return m_bundle.packages; }}

		/// <summary>
		/// Kept in Burn's InstallFolder variable, where the packages read it
		/// </summary>
		public string InstallFolder
		{
			get => m_engine.StringVariables["InstallFolder"];
			set => m_engine.StringVariables["InstallFolder"] = value;
		}

		public string BasicInstallMessage
		{get
			{
				string[] names = Packages.Values.Where(p => p.Requested).Select(p => p.DisplayName).ToArray();
				return (names.Length == 0)
					? Resources.NothingSelectedMessage
					: string.Format(Resources.BasicInstallMessage, string.Join(", ", names));
			}
		}
	}
}
