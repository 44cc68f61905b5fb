using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using System.Security;
using Microsoft.Win32;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;

// Tells BootstrapperCore's factory which class Burn runs
[assembly: BootstrapperApplication(typeof(NorbeVo.IxsaTor))]

namespace NorbeVo 
{
	/// <summary>
	/// Managed bootstrapper application which launches our bootstrapper GUI
	/// and passes the engine's data structures to the various parts of our C# program
	/// </summary>
	public class IxsaTor : BootstrapperApplication
    {
		/// <summary>
		/// Created in Run; its ApplyResult becomes the exit code passed to Engine.Quit after the
		/// dispatcher loop ends.
		/// </summary>
		private ViewModel m_theViewModel;

		/// <summary>
		/// Stays null until Run sets it.
		/// </summary>
		private Version m_bootstrapperExeVersion = null;

		/// <summary>
		/// Holds the first instance assigned through TheBootstrapper; later assignments are
		/// ignored.
		/// </summary>
		private static IxsaTor m_theBootStrapper = null;

        public Version BootstrapperExeVersion
        {
	        get { return m_bootstrapperExeVersion; }
        }

        /// <summary>
        /// Captured on the thread that executes Run. Window code and cross-thread GUI updates must
        /// go through this dispatcher.
        /// </summary>
        public static Dispatcher BootstrapperDispatcher { get; private set; }

		/// <summary>
		/// Stays null when neither a passive nor a full window is created.
		/// </summary>
		public static MainWindow BootstrapperView { get; private set; }

		/// <summary>
		/// First assignment wins: the private setter only stores a value while the field is still
		/// null.
		/// </summary>
		public static IxsaTor TheBootstrapper
		{
			get { return m_theBootStrapper; }
			private set { if(m_theBootStrapper == null)
							  m_theBootStrapper = value; }
		}

		/// <summary>
		/// True only for Interrupted, Reboot and Suspend resume types; every other type leaves it
		/// false.
		/// </summary>
		public bool Resumed { get; private set; }

		/// <summary>
		/// Order matters here: the dispatcher is captured before any window is created, and Run
		/// must not return until Engine.Quit has been called.
		/// </summary>
		protected override void Run()
		{ 
			//Set the Dispatcher culture as this gets used for the error messages
			Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
			// Registered before the ViewModel is constructed.
			TheBootstrapper = this;


			//Proper startup activity - initialisation and GUI-loading

			Engine.Log(LogLevel.Verbose, "Launching IxsaTor");

			// CurrentDispatcher belongs to this thread, so the Dispatcher.Run call below pumps the
			// same queue the windows use.
			BootstrapperDispatcher = Dispatcher.CurrentDispatcher;


			// This is the version of the assembly containing this class.
			this.m_bootstrapperExeVersion = Assembly.GetExecutingAssembly().GetName().Version;

			m_theViewModel = new ViewModel(this);
			Engine.Log(LogLevel.Verbose, string.Format("Launched with ResumeType.{0}", this.Command.Resume));

			
			//From this point on, actions become necessary rather than optional, so Engine.Quit may be called at any time rather than at the end of the program

			switch(this.Command.Resume)
			{
				// Unknown resume values are treated like a fresh run.
				default:
					Engine.Log(LogLevel.Verbose, "Unrecognised resume type");
					Resumed = false;
					break;
				case ResumeType.None:
				case ResumeType.Arp:
					Resumed = false;
					break;
				case ResumeType.Interrupted:
				case ResumeType.Reboot:
				case ResumeType.Suspend:
					Resumed = true;
					break;
				// Resumed is not assigned here, so it keeps its default of false.
				case ResumeType.Invalid:
					break;
				// Quits with 0 and returns before any window or dispatcher loop starts. The
				// message box is modal and blocks until dismissed.
				case ResumeType.RebootPending:
					Engine.Log(LogLevel.Verbose, "A reboot is required before continuing.");
					System.Windows.MessageBox.Show(Properties.Resources.RebootPendingWarning, Properties.Resources.RebootRequired, 
						MessageBoxButton.OK, MessageBoxImage.Exclamation);
					Engine.Quit(0);
					return;
			}

			// Work out what type of GUI we want to load depending on the "Display" command line parameter,
			// or whether we are resuming a previous run.
			if (this.Command.Display == Display.Passive || Resumed)
			{
				BootstrapperView = new MainWindow(m_theViewModel, Display.Passive);
				// Closing the window is what ends Dispatcher.Run below, which lets Engine.Quit be
				// reached.
				BootstrapperView.Closed += (sender, e) => BootstrapperDispatcher.InvokeShutdown();

				// This launches the detection of installed components.
				m_theViewModel.beginDetect();

				// Show the installer GUI Window.
				BootstrapperView.Show();

			}
			else if (this.Command.Display == Display.Full)
			{
				// Same window setup as passive mode, plus the update events below.
				BootstrapperView = new MainWindow(m_theViewModel, Display.Full);
				BootstrapperView.Closed += (sender, e) => BootstrapperDispatcher.InvokeShutdown();

				// Only need to connect the update events for this mode
				m_theViewModel.UpdateViewModel.connectUpdateEvents();	

				// This launches the detection of installed components.
				m_theViewModel.beginDetect();

				// Show the installer GUI Window.
				BootstrapperView.Show();
			}
			else
				m_theViewModel.beginDetect();


			// This goes into the WPF main loop that reads from the Dispatcher
			// queue.  Anything running off the UI thread which wants to
			// modify the GUI must use Dispatcher.Invoke() or
			// Dispatcher.BeginInvoke() to get onto the GUI thread.
			Dispatcher.Run();

			// At this point Dispatcher.Run() has exited - probably because
			// all the GUI Windows were closed, and the applyResult will filter down from the
			// viewmodel to here.  The bootstrapper engine is then told
			// to quit with this return code.
			Engine.Quit(this.m_theViewModel.ApplyResult);
		}

		//These override the events that the IxsaTor may receive from the Bootstrapper Engine
		//So far, they all simply pass through to the base class

        protected override void OnDetectPackageComplete(DetectPackageCompleteEventArgs args)
        {
            // Each base On* call raises the matching public event. Dropping a base call would
            // silently stop that event reaching its subscribers.
            base.OnDetectPackageComplete(args);
        }

        protected override void OnApplyBegin(ApplyBeginEventArgs args)
        {
            base.OnApplyBegin(args);
        }

        protected override void OnApplyComplete(ApplyCompleteEventArgs args)
        {
            base.OnApplyComplete(args);
        }

        protected override void OnApplyPhaseCount(ApplyPhaseCountArgs args)
        {
            base.OnApplyPhaseCount(args);
        }

        protected override void OnCacheAcquireBegin(CacheAcquireBeginEventArgs args)
        {
            base.OnCacheAcquireBegin(args);
        }

        protected override void OnCacheAcquireComplete(CacheAcquireCompleteEventArgs args)
        {
            base.OnCacheAcquireComplete(args);
        }

        protected override void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args)
        {
            base.OnCacheAcquireProgress(args);
        }

        protected override void OnCacheBegin(CacheBeginEventArgs args)
        {
            base.OnCacheBegin(args);
        }

        protected override void OnCacheComplete(CacheCompleteEventArgs args)
        {
            base.OnCacheComplete(args);
        }

        protected override void OnCachePackageBegin(CachePackageBeginEventArgs args)
        {
            base.OnCachePackageBegin(args);
        }

        protected override void OnCachePackageComplete(CachePackageCompleteEventArgs args)
        {
            base.OnCachePackageComplete(args);
        }

        protected override void OnCacheVerifyBegin(CacheVerifyBeginEventArgs args)
        {
            base.OnCacheVerifyBegin(args);
        }

        protected override void OnCacheVerifyComplete(CacheVerifyCompleteEventArgs args)
        {
            base.OnCacheVerifyComplete(args);
        }

        protected override void OnDetectBegin(DetectBeginEventArgs args)
        {
            base.OnDetectBegin(args);
        }

        protected override void OnDetectCompatiblePackage(DetectCompatiblePackageEventArgs args)
        {
            base.OnDetectCompatiblePackage(args);
        }

        protected override void OnDetectForwardCompatibleBundle(DetectForwardCompatibleBundleEventArgs args)
        {
            base.OnDetectForwardCompatibleBundle(args);
        }

        protected override void OnDetectMsiFeature(DetectMsiFeatureEventArgs args)
        {
            base.OnDetectMsiFeature(args);
        }

        protected override void OnDetectPackageBegin(DetectPackageBeginEventArgs args)
        {
            base.OnDetectPackageBegin(args);
        }

        protected override void OnDetectPriorBundle(DetectPriorBundleEventArgs args)
        {
            base.OnDetectPriorBundle(args);
        }

        protected override void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args)
        {
            base.OnDetectRelatedBundle(args);
        }

        protected override void OnDetectRelatedMsiPackage(DetectRelatedMsiPackageEventArgs args)
        {
            base.OnDetectRelatedMsiPackage(args);
        }

        protected override void OnDetectTargetMsiPackage(DetectTargetMsiPackageEventArgs args)
        {
            base.OnDetectTargetMsiPackage(args);
        }

        protected override void OnDetectUpdate(DetectUpdateEventArgs args)
        {
            base.OnDetectUpdate(args);
        }

        protected override void OnDetectUpdateBegin(DetectUpdateBeginEventArgs args)
        {
            base.OnDetectUpdateBegin(args);
        }

        protected override void OnDetectUpdateComplete(DetectUpdateCompleteEventArgs args)
        {
            base.OnDetectUpdateComplete(args);
        }

        protected override void OnElevate(ElevateEventArgs args)
        {
            base.OnElevate(args);
        }

        /// <summary>
        /// Subscribers to the Error event run inside this base call, so any result they set on args
        /// is what the engine receives.
        /// </summary>
        protected override void OnError(ErrorEventArgs args)
        {
            base.OnError(args);
        }

        protected override void OnExecuteBegin(ExecuteBeginEventArgs args)
        {
            base.OnExecuteBegin(args);
        }

        protected override void OnExecuteComplete(ExecuteCompleteEventArgs args)
        {
            base.OnExecuteComplete(args);
        }

        protected override void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs args)
        {
            base.OnExecuteMsiMessage(args);
        }

        protected override void OnExecutePackageBegin(ExecutePackageBeginEventArgs args)
        {
            base.OnExecutePackageBegin(args);
        }

        protected override void OnExecutePackageComplete(ExecutePackageCompleteEventArgs args)
        {
            base.OnExecutePackageComplete(args);
        }

        protected override void OnExecutePatchTarget(ExecutePatchTargetEventArgs args)
        {
            base.OnExecutePatchTarget(args);
        }

        protected override void OnExecuteProgress(ExecuteProgressEventArgs args)
        {
            base.OnExecuteProgress(args);
        }

        protected override void OnLaunchApprovedExeBegin(LaunchApprovedExeBeginArgs args)
        {
            base.OnLaunchApprovedExeBegin(args);
        }

        protected override void OnLaunchApprovedExeComplete(LaunchApprovedExeCompleteArgs args)
        {
            base.OnLaunchApprovedExeComplete(args);
        }

        protected override void OnPlanBegin(PlanBeginEventArgs args)
        {
            base.OnPlanBegin(args);
        }

        protected override void OnPlanCompatiblePackage(PlanCompatiblePackageEventArgs args)
        {
            base.OnPlanCompatiblePackage(args);
        }

        protected override void OnPlanComplete(PlanCompleteEventArgs args)
        {
            base.OnPlanComplete(args);
        }

        protected override void OnPlanMsiFeature(PlanMsiFeatureEventArgs args)
        {
            base.OnPlanMsiFeature(args);
        }

        protected override void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
        {
            base.OnPlanPackageBegin(args);
        }

        protected override void OnPlanPackageComplete(PlanPackageCompleteEventArgs args)
        {
            base.OnPlanPackageComplete(args);
        }

        protected override void OnPlanRelatedBundle(PlanRelatedBundleEventArgs args)
        {
            base.OnPlanRelatedBundle(args);
        }

        protected override void OnPlanTargetMsiPackage(PlanTargetMsiPackageEventArgs args)
        {
            base.OnPlanTargetMsiPackage(args);
        }

        protected override void OnRegisterBegin(RegisterBeginEventArgs args)
        {
            base.OnRegisterBegin(args);
        }

        protected override void OnRegisterComplete(RegisterCompleteEventArgs args)
        {
            base.OnRegisterComplete(args);
        }

        protected override void OnResolveSource(ResolveSourceEventArgs args)
        {
            base.OnResolveSource(args);
        }

        protected override void OnRestartRequired(RestartRequiredEventArgs args)
        {
            base.OnRestartRequired(args);
        }

        /// <summary>
        /// Keeps the Startup event firing for subscribers. Run is separate from this override.
        /// </summary>
        protected override void OnStartup(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.StartupEventArgs args)
        {
            base.OnStartup(args);
        }

        protected override void OnSystemShutdown(SystemShutdownEventArgs args)
        {
            base.OnSystemShutdown(args);
        }

        protected override void OnUnregisterBegin(UnregisterBeginEventArgs args)
        {
            base.OnUnregisterBegin(args);
        }

        protected override void OnUnregisterComplete(UnregisterCompleteEventArgs args)
        {
            base.OnUnregisterComplete(args);
        }
	}
}
