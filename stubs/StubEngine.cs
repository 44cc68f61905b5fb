// Stand-in for Burn, the WiX v3 engine, which runs only on Windows. It keeps variables, a log and the
// machine's state that its caller sets (bundle installed, packages present, related bundles, an update
// feed entry, packages that fail), and on Detect, Plan and Apply calls the BA back in Burn's order,
// computing each answer from that state; Apply changes which packages are present.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Stubs
{
	public class StubEngine : IBootstrapperEngine
	{
		private const int E_NOTFOUND = unchecked((int)0x80070490);
		private const int E_MOREDATA = unchecked((int)0x800700EA);

		private readonly List<string> m_chain;
		private IBootstrapperApplication m_ba;
		private LaunchAction m_plannedAction;

		// The machine, as the caller sets it; Variables holds long, string or Version values
		public readonly Dictionary<string, object> Variables = new Dictionary<string, object>();
		public bool BundleInstalled;
		public readonly HashSet<string> PresentPackages = new HashSet<string>();
		public readonly List<(string ProductCode, RelationType Relation, Version Version)> RelatedBundles = new List<(string, RelationType, Version)>();
		public string UpdateFeedLocation;
		public Version UpdateFeedVersion;
		public readonly Dictionary<string, int> FailingPackages = new Dictionary<string, int>();
		public int DetectStatus;

		// What the BA asked for
		public readonly List<string> LogLines = new List<string>();
		public readonly Dictionary<string, RequestState> PlannedRequests = new Dictionary<string, RequestState>();
		public string UpdateSource;

		/// <summary>
		/// The bundle's chain, as the manifest beside the BA lists it
		/// </summary>
		public StubEngine()
		{
			m_chain = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "BootstrapperApplicationData.xml"))
				.Descendants().Where(e => e.Name.LocalName == "WixPackageProperties")
				.Select(e => e.Attribute("Package").Value).ToList();
		}

		/// <summary>
		/// Creates the BA as Burn does, through BootstrapperCore's factory and the host's config;
		/// Burn fills the Command natively, so its fields are set here by reflection
		/// </summary>
		public IBootstrapperApplication Start(LaunchAction action, Display display)
		{
			// Burn fills every Command field from its command line; here only action and display
			// are set, and the layout directory stays unset.
			object command = new Command();
			typeof(Command).GetField("action", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, action);
			typeof(Command).GetField("display", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, display);
			Command filled = (Command)command;
			m_ba = new BootstrapperApplicationFactory().Create(this, ref filled);
			return m_ba;
		}

		/// <summary>
		/// Burn's Detect queues the work and returns, and its callbacks arrive later on its own
		/// thread; this stub makes every callback before returning, so a plan or apply started from
		/// a callback runs nested inside this call.
		/// </summary>
		public void Detect(IntPtr hwndParent)
		{
			m_ba.OnDetectBegin(BundleInstalled, m_chain.Count);
			if (UpdateFeedLocation != null && m_ba.OnDetectUpdateBegin(UpdateFeedLocation, (int)Result.None) == Result.Ok)
			{
				m_ba.OnDetectUpdate(UpdateFeedLocation, 0, Engine.VersionToLong(UpdateFeedVersion), "", "", "", "", (int)Result.None);
				m_ba.OnDetectUpdateComplete(0, UpdateFeedLocation);
			}
			Version bundleVersion = (Version)Variables["WixBundleVersion"];
			foreach (var related in RelatedBundles)
			{
				RelatedOperation operation = (related.Relation != RelationType.Upgrade || related.Version == bundleVersion) ? RelatedOperation.None
					: (related.Version < bundleVersion) ? RelatedOperation.MajorUpgrade : RelatedOperation.Downgrade;
				// Related bundles are always reported as per-machine with an empty tag, and
				// packages only as present or absent; Burn reads these from registration and can
				// report other states, such as cached.
				m_ba.OnDetectRelatedBundle(related.ProductCode, related.Relation, "", true, Engine.VersionToLong(related.Version), operation);
			}
			foreach (string id in m_chain)
			{
				m_ba.OnDetectPackageBegin(id);
				m_ba.OnDetectPackageComplete(id, 0, PresentPackages.Contains(id) ? PackageState.Present : PackageState.Absent);
			}
			m_ba.OnDetectComplete(DetectStatus);
		}

		public void Plan(LaunchAction action)
		{
			m_plannedAction = action;
			PlannedRequests.Clear();
			m_ba.OnPlanBegin(m_chain.Count);
			foreach (string id in m_chain)
			{
				bool present = PresentPackages.Contains(id);
				// Burn's defaults also follow each package's authoring, such as its install
				// condition; here only the action and the package's presence decide.
				RequestState request = (action == LaunchAction.Uninstall) ? RequestState.Absent
					: (action == LaunchAction.Repair && present) ? RequestState.Repair : RequestState.Present;
				m_ba.OnPlanPackageBegin(id, ref request);
				PlannedRequests[id] = request;
				m_ba.OnPlanPackageComplete(id, 0, present ? PackageState.Present : PackageState.Absent, request, execution(id), ActionState.None);
			}
			m_ba.OnPlanComplete(0);
		}

		public void Apply(IntPtr hwndParent)
		{
			List<string> executing = m_chain.Where(id => PlannedRequests.ContainsKey(id) && execution(id) != ActionState.None).ToList();
			List<string> caching = executing.Where(id => execution(id) != ActionState.Uninstall).ToList();
			m_ba.OnApplyBegin();
			m_ba.OnCacheBegin();
			for (int i = 0; i < caching.Count; i++)
			{
				m_ba.OnCachePackageBegin(caching[i], 1, 0);
				m_ba.OnCacheAcquireProgress(caching[i], caching[i], 1, 1, (i + 1) * 100 / caching.Count);
				m_ba.OnCachePackageComplete(caching[i], 0, 0);
			}
			m_ba.OnCacheComplete(0);

			int status = 0;
			m_ba.OnExecuteBegin(executing.Count);
			for (int i = 0; i < executing.Count && status == 0; i++)
			{
				string id = executing[i];
				m_ba.OnExecutePackageBegin(id, true);
				// A failing package ends the loop, and packages executed before it stay changed,
				// with none of Burn's rollback.
				FailingPackages.TryGetValue(id, out status);
				if (status == 0 && execution(id) == ActionState.Install)
					PresentPackages.Add(id);
				else if (status == 0 && execution(id) == ActionState.Uninstall)
					PresentPackages.Remove(id);
				m_ba.OnExecuteProgress(id, 100, (i + 1) * 100 / executing.Count);
				m_ba.OnExecutePackageComplete(id, status, ApplyRestart.None, 0);
			}
			m_ba.OnExecuteComplete(status);
			if (status == 0 && m_plannedAction != LaunchAction.Layout)
				BundleInstalled = m_plannedAction != LaunchAction.Uninstall;
			m_ba.OnApplyComplete(status, ApplyRestart.None);
		}

		/// <summary>
		/// What executing the package's planned request does to it
		/// </summary>
		private ActionState execution(string id)
		{
			bool present = PresentPackages.Contains(id);
			RequestState request = PlannedRequests[id];
			if (request == RequestState.Present && !present)
				return ActionState.Install;
			if ((request == RequestState.Absent || request == RequestState.ForceAbsent) && present)
				return ActionState.Uninstall;
			return (request == RequestState.Repair && present) ? ActionState.Repair : ActionState.None;
		}

		public int GetVariableNumeric(string wzVariable, out long pllValue)
		{
			bool found = Variables.TryGetValue(wzVariable, out object value) && value is long;
			pllValue = found ? (long)value : 0;
			return found ? 0 : E_NOTFOUND;
		}

		public int GetVariableVersion(string wzVariable, out long pqwValue)
		{
			bool found = Variables.TryGetValue(wzVariable, out object value) && value is Version;
			pqwValue = found ? Engine.VersionToLong((Version)value) : 0;
			return found ? 0 : E_NOTFOUND;
		}

		/// <summary>
		/// Copies the value and its terminating NUL into the caller's buffer, or asks for a larger one
		/// </summary>
		public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
		{
			if (!Variables.TryGetValue(wzVariable, out object value))
				return E_NOTFOUND;
			char[] text = (value.ToString() + "\0").ToCharArray();
			bool fits = wzValue != IntPtr.Zero && pcchValue >= text.Length;
			if (fits)
				Marshal.Copy(text, 0, wzValue, text.Length);
			pcchValue = text.Length;
			return fits ? 0 : E_MOREDATA;
		}

		public void SetVariableNumeric(string wzVariable, long llValue) => Variables[wzVariable] = llValue;
		public void SetVariableString(string wzVariable, IntPtr wzValue) => Variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
		public void SetVariableVersion(string wzVariable, long qwValue) => Variables[wzVariable] = Engine.LongToVersion(qwValue);
		public void GetPackageCount(out int pcPackages) => pcPackages = m_chain.Count;
		public void Log(LogLevel level, string wzMessage) => LogLines.Add(wzMessage);
		/// <summary>
		/// Burn adds an update package of the given size and hash; this keeps only the download
		/// source.
		/// </summary>
		public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) => UpdateSource = wzDownloadSource;
		public void Quit(int dwExitCode) => LogLines.Add("Quit " + dwExitCode);
		public void CloseSplashScreen() { }
		public int Elevate(IntPtr hwndParent) => 0;

		// Burn does these too; nothing in the BA calls them
		public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) => throw new NotSupportedException();
		public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) => throw new NotSupportedException();
		public void EvaluateCondition(string wzCondition, out bool pf) => throw new NotSupportedException();
		public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) => throw new NotSupportedException();
		public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) => throw new NotSupportedException();
		public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) => throw new NotSupportedException();
		public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) => throw new NotSupportedException();
		public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) => throw new NotSupportedException();
	}
}
