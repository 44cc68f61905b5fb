using System;
using System.ComponentModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using NorbeVo.Properties;

namespace NorbeVo
{
	/// <summary>
	/// Tells the views bound to a view model that its values changed
	/// </summary>
	public class NotifyingViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public void RaisePropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}

	/// <summary>
	/// Asks the engine to detect, plan and apply, learns the bundle's state from its events
	/// and tells the pages how far it has got
	/// </summary>
	public class ViewModel : NotifyingViewModel
	{
		public enum BootstrapperState { Failed, Initialized, Detected, Analyzed, Planned, Applying, Applied }

		private readonly IxsaTor m_bootstrapper;
		private Action m_nextAction;
		private bool m_applyWhenPlanned;
		private bool m_userSelectedRemove;

		public BundleDetails Bundle { get; private set; }
		public SelectViewModel SelectViewModel { get; private set; }
		public ProgressViewModel ProgressViewModel { get; private set; }
		public UpdateViewModel UpdateViewModel { get; private set; }

		public BootstrapperState State { get; private set; } = BootstrapperState.Initialized;
		public LaunchAction PlannedLaunchAction { get; set; }
		public int ApplyResult { get; private set; }

		public bool IsUpgradeInstall
		{get{ return Bundle.m_operation == RelatedOperation.MajorUpgrade; }}

		public bool UserSelectedRemove
		{
			get => m_userSelectedRemove;
			set
			{
				m_userSelectedRemove = value;
				RaisePropertyChanged("UserSelectedRemove");
			}
		}

		/// <summary>
		/// The outcome of the planned action, as the finished page shows it
		/// </summary>
		public string FinishedMessage
		{get
			{
				return (State == BootstrapperState.Failed)
					? string.Format(Resources.FailedMessage, PlannedLaunchAction, ApplyResult)
					: string.Format(Resources.FinishedMessage, PlannedLaunchAction);
			}
		}

		/// <summary>
		/// Passive, quiet and resumed runs go on from detection to apply with no input
		/// </summary>
		private bool Automatic
		{get{ return m_bootstrapper.Command.Display != Display.Full || m_bootstrapper.Resumed; }}

		/// <summary>
		/// Run shows no window at all
		/// </summary>
		private bool Quiet
		{get{ return Automatic && m_bootstrapper.Command.Display != Display.Passive && !m_bootstrapper.Resumed; }}

		public ViewModel(IxsaTor bootstrapper)
		{
			m_bootstrapper = bootstrapper;
			Bundle = new BundleDetails();
			PlannedLaunchAction = bootstrapper.Command.Action;
			SelectViewModel = new SelectViewModel(bootstrapper.Engine, Bundle);
			ProgressViewModel = new ProgressViewModel(bootstrapper, Bundle);
			UpdateViewModel = new UpdateViewModel(bootstrapper);

			bootstrapper.DetectBegin += (sender, e) =>
			{
				Bundle.m_bundleInstalled = e.Installed;
				Bundle.m_packageCount = e.PackageCount;
			};
			bootstrapper.DetectRelatedBundle += (sender, e) =>
			{
				Bundle.m_operation = e.Operation;
				Bundle.m_perMachine = e.PerMachine;
				Bundle.m_relation = e.RelationType;
				Bundle.m_version = e.Version;
				Bundle.m_bundleTag = e.BundleTag;
				Bundle.m_productCode = e.ProductCode;
			};
			bootstrapper.DetectPackageComplete += (sender, e) =>
			{
				if (Bundle.packages.TryGetValue(e.PackageId, out PackageDetails package))
					package.m_state = e.State;
			};
			bootstrapper.DetectComplete += onDetectComplete;
			bootstrapper.PlanPackageBegin += onPlanPackageBegin;
			bootstrapper.PlanComplete += (sender, e) =>
			{
				if (moveTo(BootstrapperState.Planned, e.Status) && m_applyWhenPlanned)
					apply();
			};
			bootstrapper.ExecutePackageComplete += (sender, e) =>
			{
				if (Bundle.packages.TryGetValue(e.PackageId, out PackageDetails package))
					package.ExecutePackageStatus = e.Status >= 0;
			};
			bootstrapper.ApplyComplete += (sender, e) => moveTo(BootstrapperState.Applied, e.Status);
		}

		public void beginDetect()
		{
			m_bootstrapper.Engine.Detect();
		}

		/// <summary>
		/// Runs what the page showing has set for its Next button
		/// </summary>
		public void runNextAction()
		{
			m_nextAction?.Invoke();
		}

		/// <summary>
		/// Next detects again with the install folder the user chose
		/// </summary>
		public void setNextActionDetect()
		{
			State = BootstrapperState.Initialized;
			m_nextAction = beginDetect;
		}

		/// <summary>
		/// Sets the default requests for the planned action; Next plans it
		/// </summary>
		public void setNextActionPlan()
		{
			resetAllInitialPackageStates();
			m_nextAction = plan;
		}

		/// <summary>
		/// Next turns the user's remove or repair choice into the planned action
		/// </summary>
		public void setNextActionModifyToSelect()
		{
			m_nextAction = () =>
			{
				PlannedLaunchAction = UserSelectedRemove ? LaunchAction.Uninstall : LaunchAction.Repair;
				State = BootstrapperState.Analyzed;
			};
		}

		/// <summary>
		/// The engine applies the plan as soon as it is ready: at once, or when planning completes
		/// </summary>
		public void setNextActionApply()
		{
			m_applyWhenPlanned = true;
			m_nextAction = apply;
			apply();
		}

		/// <summary>
		/// Next (Finish) closes the window, so Run quits the engine with ApplyResult
		/// </summary>
		public void setNextActionFinish()
		{
			m_nextAction = closeWindow;
		}

		/// <summary>
		/// Requests each package that the planned action allows to change
		/// </summary>
		public void resetAllInitialPackageStates()
		{
			Bundle.updateRequestedStates(PlannedLaunchAction);
			foreach (PackageDetails package in Bundle.packages.Values)
				package.Requested = package.AllowRequestAction;
		}

		private void plan()
		{
			if (PlannedLaunchAction == LaunchAction.Layout)
				m_bootstrapper.Engine.StringVariables["WixBundleLayoutDirectory"] = m_bootstrapper.Command.LayoutDirectory;
			SelectViewModel.RaisePropertyChanged("BasicInstallMessage");
			m_bootstrapper.Engine.Plan(PlannedLaunchAction);
		}

		private void apply()
		{
			if (State != BootstrapperState.Planned)
				return;
			State = BootstrapperState.Applying;
			m_bootstrapper.Engine.Apply(IntPtr.Zero);
		}

		private void onDetectComplete(object sender, DetectCompleteEventArgs e)
		{
			Bundle.detectionFinished = true;
			Bundle.updateRequestedStates(PlannedLaunchAction);
			if (moveTo(BootstrapperState.Detected, e.Status) && Automatic)
			{
				resetAllInitialPackageStates();
				setNextActionApply();
				plan();
			}
		}

		/// <summary>
		/// Requested packages go to the action's state, the other selectable ones are left
		/// as they are, and the engine keeps its own request for the rest
		/// </summary>
		private void onPlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
		{
			if (!Bundle.packages.TryGetValue(e.PackageId, out PackageDetails package))
				return;
			if (package.Requested && PlannedLaunchAction == LaunchAction.Install)
				e.State = RequestState.Present;
			else if (package.Requested && PlannedLaunchAction == LaunchAction.Uninstall)
				e.State = RequestState.Absent;
			else if (package.Requested && PlannedLaunchAction == LaunchAction.Repair)
				e.State = RequestState.Repair;
			else if (!package.Requested && package.AllowRequestAction)
				e.State = RequestState.None;
			package.RequestedState = e.State;
		}

		/// <summary>
		/// Moves on to the state reached, or to Failed keeping the engine's status;
		/// a quiet run ends when it fails or is applied
		/// </summary>
		/// <returns>If the state was reached</returns>
		private bool moveTo(BootstrapperState reached, int status)
		{
			if (status < 0)
				ApplyResult = status;
			State = (status < 0) ? BootstrapperState.Failed : reached;
			if ((status < 0 || reached == BootstrapperState.Applied) && Quiet)
				shutdownDispatcher();
			return status >= 0;
		}

		// These two name WPF types, so they stay apart from what runs where WPF can't

		private static void closeWindow()
		{
			IxsaTor.BootstrapperView.Close();
		}

		private static void shutdownDispatcher()
		{
			IxsaTor.BootstrapperDispatcher.InvokeShutdown();
		}
	}
}
