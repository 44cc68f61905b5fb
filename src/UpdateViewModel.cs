using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace NorbeVo
{
	/// <summary>
	/// A newer bundle that the update feed offers
	/// </summary>
	public class UpdateViewModel
	{
		private readonly IxsaTor m_bootstrapper;

		/// <summary>
		/// The newer bundle's version and where it is; null while none is offered
		/// </summary>
		public Version UpdateVersion { get; private set; }
		public string UpdateLocation { get; private set; }

		public UpdateViewModel(IxsaTor bootstrapper)
		{
			m_bootstrapper = bootstrapper;
		}

		public void connectUpdateEvents()
		{
			m_bootstrapper.DetectUpdateBegin += (sender, e) => e.Result = Result.Ok;
			m_bootstrapper.DetectUpdate += onDetectUpdate;
		}

		private void onDetectUpdate(object sender, DetectUpdateEventArgs e)
		{
			if (e.Version <= m_bootstrapper.Engine.VersionVariables["WixBundleVersion"])
				return;
			UpdateVersion = e.Version;
			UpdateLocation = e.UpdateLocation;
			m_bootstrapper.Engine.SetUpdate(null, e.UpdateLocation, e.Size, UpdateHashType.None, null);
		}
	}
}
