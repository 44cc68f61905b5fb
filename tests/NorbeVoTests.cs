/*
 * Checks that the bootstrapper application created through the engine's factory reads its bundle
 * manifest, applies the per-action request rules and carries detect, plan and apply through the
 * view model's states. Each test configures a StubEngine (present packages, related bundles,
 * failing statuses, an update feed), then calls the view model's setNextAction methods and
 * runNextAction in the order the pages would. StubEngine raises Detect, Plan and Apply events
 * before those calls return, so state can be asserted right after each call.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using NorbeVo;
using Stubs;
using Xunit;

/// <summary>
/// Each test plays Burn's part with the stand-in engine and drives the view model as the pages do.
/// One class, so that the tests run one at a time: IxsaTor.TheBootstrapper is static.
/// </summary>
public class NorbeVoTests
{
	/// <summary>
	/// The unchecked cast makes this a negative int, and moveTo treats any status below zero as
	/// failure, so it ends apply in Failed with this value as ApplyResult.
	/// </summary>
	private const int ErrorInstallFailure = unchecked((int)0x80070643);

	/// <summary>
	/// Creates the BA through the factory, then does what Run does before it shows a window
	/// </summary>
	private static ViewModel start(StubEngine engine, LaunchAction action, Display display = Display.Full)
	{
		// The factory returns the application as its base type; the cast exposes Command, Engine
		// and the events the view model subscribes to.
		IxsaTor bootstrapper = (IxsaTor)engine.Start(action, display);
		// Run sets TheBootstrapper first, but Run needs WPF; PackageDetails reaches the engine through it
		typeof(IxsaTor).GetField("m_theBootStrapper", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, bootstrapper);
		engine.Variables["WixBundleVersion"] = new Version(2, 0, 0, 0);
		// The constructor subscribes to the engine's events, so it has to run before beginDetect
		// or detection would go unrecorded.
		return new ViewModel(bootstrapper);
	}

	private static StubEngine installedMachine()
	{
		StubEngine engine = new StubEngine { BundleInstalled = true };
		// These three packages present with the bundle installed give the modify and uninstall
		// tests something to remove or repair.
		engine.PresentPackages.UnionWith(new[] { "LorvilorMsi32_x64", "LorvilorMsi64_x64", "VersionSelector64" });
		return engine;
	}

	/// <summary>
	/// Detect, then the defaults and the Next button of the page that plans (BasicInstallPage or ConfirmProceedPage)
	/// </summary>
	private static ViewModel detectAndPlan(StubEngine engine, LaunchAction action)
	{
		ViewModel viewModel = start(engine, action);
		viewModel.beginDetect();
		// Rebuilds each package's Requested from AllowRequestAction for the planned action and
		// makes plan the Next action.
		viewModel.setNextActionPlan();
		// Plans without applying: m_applyWhenPlanned is still false, so PlanComplete only moves
		// State to Planned.
		viewModel.runNextAction();
		return viewModel;
	}

	[Fact]
	public void FactoryCreatesIxsaTorNamedByTheShippedConfig()
	{
		StubEngine engine = new StubEngine();
		IxsaTor bootstrapper = Assert.IsType<IxsaTor>(engine.Start(LaunchAction.Repair, Display.Passive));

		Assert.Equal(LaunchAction.Repair, bootstrapper.Command.Action);
		Assert.Equal(Display.Passive, bootstrapper.Command.Display);
		bootstrapper.Engine.Log(LogLevel.Verbose, "Launching IxsaTor");
		Assert.Contains("Launching IxsaTor", engine.LogLines);
	}

	[Fact]
	public void BundleDetailsReadsTheManifest()
	{
		BundleDetails bundle = new BundleDetails();

		Assert.Equal("Lorvilor", bundle.m_bundleDisplayName);
		Assert.Equal(new[] { "NetFx48Web" }, bundle.preqPackages.Keys);
		Assert.Equal(new[] { "LorvilorMsi32_x86", "LorvilorMsi32_x64", "LorvilorMsi64_x64", "VersionSelector32", "VersionSelector64" }, bundle.packages.Keys);
		// Of the five packages only these two are Visible, the ones the selection page lists.
		Assert.Equal(new[] { "LorvilorMsi32_x64", "LorvilorMsi64_x64" }, bundle.packages.Where(i => i.Value.Visible).Select(i => i.Key));
		PackageDetails lorvilor64 = bundle.packages["LorvilorMsi64_x64"];
		Assert.Equal((6291456, 6291456, 14680064), (lorvilor64.m_downloadSize, lorvilor64.m_packageSize, lorvilor64.m_installedSize));
		Assert.Equal("Lorvilor for 64-bit applications", lorvilor64.DescriptionLocal);
		Assert.Equal("Lorvilor for 32-bit applications", bundle.packages["LorvilorMsi32_x64"].DescriptionLocal);
	}

	[Fact]
	public void RequestRulesFollowTheLaunchAction()
	{
		BundleDetails bundle = new BundleDetails();
		PackageDetails lorvilor64 = bundle.packages["LorvilorMsi64_x64"];

		lorvilor64.m_state = PackageState.Absent;
		lorvilor64.validateRequestStatus(LaunchAction.Install);
		Assert.True(lorvilor64.AllowRequestAction);
		// An absent package can be installed but not uninstalled; the Present case below mirrors
		// this for repair and install.
		lorvilor64.validateRequestStatus(LaunchAction.Uninstall);
		Assert.False(lorvilor64.AllowRequestAction);

		lorvilor64.m_state = PackageState.Present;
		lorvilor64.validateRequestStatus(LaunchAction.Repair);
		Assert.True(lorvilor64.AllowRequestAction);
		lorvilor64.validateRequestStatus(LaunchAction.Install);
		Assert.False(lorvilor64.AllowRequestAction);

		// Modify leaves the selector and the x86 package unselectable while LorvilorMsi32_x64
		// stays selectable.
		bundle.updateRequestedStates(LaunchAction.Modify);
		Assert.False(bundle.packages["VersionSelector64"].AllowRequestAction);
		Assert.False(bundle.packages["LorvilorMsi32_x86"].AllowRequestAction);
		Assert.True(bundle.packages["LorvilorMsi32_x64"].AllowRequestAction);
	}

	[Fact]
	public void DetectLearnsPackageStatesAndAnUpgradedBundle()
	{
		StubEngine engine = new StubEngine();
		engine.PresentPackages.Add("LorvilorMsi64_x64");
		// The stub reports this Upgrade relation with a MajorUpgrade operation, which is what
		// IsUpgradeInstall reads.
		engine.RelatedBundles.Add(("{0E1A}", RelationType.Upgrade, new Version(1, 5, 0, 0)));
		ViewModel viewModel = start(engine, LaunchAction.Install);

		viewModel.beginDetect();

		Assert.Equal(ViewModel.BootstrapperState.Detected, viewModel.State);
		Assert.False(viewModel.Bundle.m_bundleInstalled);
		Assert.Equal(PackageState.Present, viewModel.Bundle.packages["LorvilorMsi64_x64"].m_state);
		Assert.Equal(PackageState.Absent, viewModel.Bundle.packages["LorvilorMsi32_x64"].m_state);
		// onDetectComplete recomputes the rules for Install, so the already-present package cannot
		// be requested.
		Assert.False(viewModel.Bundle.packages["LorvilorMsi64_x64"].AllowRequestAction);
		Assert.True(viewModel.IsUpgradeInstall);
		Assert.Equal(("{0E1A}", new Version(1, 5, 0, 0)), (viewModel.Bundle.m_productCode, viewModel.Bundle.m_version));
	}

	[Fact]
	public void FailedDetectEndsWithItsStatus()
	{
		// A negative status makes moveTo store it in ApplyResult and set Failed; FinishedMessage
		// then formats it in hex, as the expected text shows.
		StubEngine engine = new StubEngine { DetectStatus = unchecked((int)0x80070005) };
		ViewModel viewModel = start(engine, LaunchAction.Install);

		viewModel.beginDetect();

		Assert.Equal(ViewModel.BootstrapperState.Failed, viewModel.State);
		Assert.Equal(engine.DetectStatus, viewModel.ApplyResult);
		Assert.Equal("Install failed with error 0x80070005.", viewModel.FinishedMessage);
	}

	[Fact]
	public void FreshInstallPlansTheTickedPackagesInTheChosenFolder()
	{
		StubEngine engine = new StubEngine();
		engine.Variables["InstallFolder"] = @"C:\Program Files\Lorvilor";
		ViewModel viewModel = start(engine, LaunchAction.Install);
		viewModel.beginDetect();

		// InstallLocationPage
		viewModel.setNextActionDetect();
		viewModel.SelectViewModel.InstallFolder = @"D:\Lorvilor";
		// Runs beginDetect; setNextActionDetect has reset State to Initialized, so Detected here
		// comes from the second detection.
		viewModel.runNextAction();
		// The InstallFolder setter writes straight into the engine variable rather than keeping a
		// copy.
		Assert.Equal(@"D:\Lorvilor", engine.Variables["InstallFolder"]);
		Assert.Equal(ViewModel.BootstrapperState.Detected, viewModel.State);

		// BasicInstallPage: both packages a 64-bit machine may choose are ticked; untick one
		viewModel.setNextActionPlan();
		Assert.Equal(new[] { "LorvilorMsi32_x64", "LorvilorMsi64_x64" }, viewModel.SelectViewModel.Packages.Where(i => i.Value.Requested).Select(i => i.Key));
		viewModel.SelectViewModel.Packages["LorvilorMsi32_x64"].Requested = false;
		// onPlanPackageBegin requests Present for the ticked package and None for the unticked
		// selectable one.
		viewModel.runNextAction();

		Assert.Equal(ViewModel.BootstrapperState.Planned, viewModel.State);
		Assert.Equal(RequestState.Present, engine.PlannedRequests["LorvilorMsi64_x64"]);
		Assert.Equal(RequestState.None, engine.PlannedRequests["LorvilorMsi32_x64"]);
		// PackageDetails writes each RequestedState into an engine variable through the static
		// bootstrapper, which is why start sets it by reflection.
		Assert.Equal((long)RequestState.Present, engine.Variables["LORVILOR64MSI_REQUESTED"]);
		Assert.Equal((long)RequestState.None, engine.Variables["LORVILOR32X64MSI_REQUESTED"]);
		// BasicInstallMessage joins the display names of the requested packages only.
		Assert.Equal("Setup will install: Lorvilor (64-bit)", viewModel.SelectViewModel.BasicInstallMessage);
	}

	[Fact]
	public void NothingTickedAsksForAChoiceAndDoesNotMoveOn()
	{
		StubEngine engine = new StubEngine();
		ViewModel viewModel = start(engine, LaunchAction.Install);
		viewModel.beginDetect();
		viewModel.setNextActionPlan();
		foreach (PackageDetails package in viewModel.SelectViewModel.Packages.Values)
			package.Requested = false;

		// plan still runs with nothing requested; what holds the page back is its own condition,
		// checked below.
		viewModel.runNextAction();

		// BasicInstallPage.nextPage's rule
		Assert.False(viewModel.State >= ViewModel.BootstrapperState.Planned && viewModel.SelectViewModel.Packages.Any(i => i.Value.Requested));
		Assert.Equal("Choose at least one package to install.", viewModel.SelectViewModel.BasicInstallMessage);
	}

	[Fact]
	public void ModifyPlansRemoveOrRepairOfThePresentPackages()
	{
		StubEngine engine = installedMachine();
		ViewModel viewModel = start(engine, LaunchAction.Modify);
		viewModel.beginDetect();

		// ModifyPage with remove chosen, then ConfirmProceedPage
		viewModel.setNextActionModifyToSelect();
		viewModel.UserSelectedRemove = true;
		// Remove turns the plan into Uninstall and sets Analyzed, which is what the confirmation
		// page follows.
		viewModel.runNextAction();
		Assert.Equal((LaunchAction.Uninstall, ViewModel.BootstrapperState.Analyzed), (viewModel.PlannedLaunchAction, viewModel.State));
		viewModel.setNextActionPlan();
		viewModel.resetAllInitialPackageStates();
		viewModel.runNextAction();
		Assert.Equal(RequestState.Absent, engine.PlannedRequests["LorvilorMsi64_x64"]);
		Assert.Equal((long)RequestState.Absent, engine.Variables["LORVILOR32X64MSI_REQUESTED"]);

		// The same view model is reused: Repair now rebuilds the requests, so the package goes to
		// Repair instead of Absent.
		viewModel.setNextActionModifyToSelect();
		viewModel.UserSelectedRemove = false;
		viewModel.runNextAction();
		viewModel.setNextActionPlan();
		viewModel.runNextAction();
		Assert.Equal(LaunchAction.Repair, viewModel.PlannedLaunchAction);
		Assert.Equal(RequestState.Repair, engine.PlannedRequests["LorvilorMsi64_x64"]);
	}

	[Fact]
	public void CommandLineUninstallRemovesTheBundle()
	{
		StubEngine engine = installedMachine();
		ViewModel viewModel = detectAndPlan(engine, LaunchAction.Uninstall);

		// State is already Planned, so apply starts at once and ApplyComplete moves it to Applied
		// within this call.
		viewModel.setNextActionApply();

		Assert.Equal(ViewModel.BootstrapperState.Applied, viewModel.State);
		Assert.Empty(engine.PresentPackages);
		Assert.False(engine.BundleInstalled);
	}

	[Fact]
	public void ApplyInstallsAndReportsProgress()
	{
		StubEngine engine = new StubEngine();
		ViewModel viewModel = detectAndPlan(engine, LaunchAction.Install);

		viewModel.setNextActionApply();

		Assert.Equal(ViewModel.BootstrapperState.Applied, viewModel.State);
		Assert.Equal(0, viewModel.ApplyResult);
		Assert.Superset(new[] { "LorvilorMsi32_x64", "LorvilorMsi64_x64" }.ToHashSet(), engine.PresentPackages);
		Assert.True(engine.BundleInstalled);
		Assert.True(viewModel.Bundle.packages["LorvilorMsi64_x64"].ExecutePackageStatus);
		// After a successful apply all three progress values read 100.
		Assert.Equal((100, 100, 100), (viewModel.ProgressViewModel.BundleProgress, viewModel.ProgressViewModel.AcquireProgress, viewModel.ProgressViewModel.PackageProgress));
		Assert.Equal("Working on Version selector (64-bit)", viewModel.ProgressViewModel.TaskProgressMessage);
		Assert.Equal("Install completed.", viewModel.FinishedMessage);
	}

	[Fact]
	public void FailingPackageEndsApplyWithItsError()
	{
		StubEngine engine = new StubEngine();
		// The stub reports this status for the package, so ExecutePackageComplete records false
		// and ApplyComplete carries the same error.
		engine.FailingPackages["LorvilorMsi64_x64"] = ErrorInstallFailure;
		ViewModel viewModel = detectAndPlan(engine, LaunchAction.Install);

		viewModel.setNextActionApply();

		Assert.Equal(ViewModel.BootstrapperState.Failed, viewModel.State);
		Assert.Equal(ErrorInstallFailure, viewModel.ApplyResult);
		Assert.False(viewModel.Bundle.packages["LorvilorMsi64_x64"].ExecutePackageStatus);
		Assert.DoesNotContain("LorvilorMsi64_x64", engine.PresentPackages);
		Assert.Equal("Install failed with error 0x80070643.", viewModel.FinishedMessage);
	}

	[Fact]
	public void PassiveRunAppliesTheCommandsActionAfterDetect()
	{
		StubEngine engine = new StubEngine();
		ViewModel viewModel = start(engine, LaunchAction.Install, Display.Passive);

		// The passive window's progress page loads before there is a plan to apply
		viewModel.setNextActionApply();
		Assert.Equal(ViewModel.BootstrapperState.Initialized, viewModel.State);
		// Display is Passive, so Automatic holds: onDetectComplete resets requests and plans, and
		// PlanComplete applies; Quiet is false, so no dispatcher shutdown is attempted.
		viewModel.beginDetect();

		Assert.Equal(ViewModel.BootstrapperState.Applied, viewModel.State);
		Assert.Superset(new[] { "LorvilorMsi32_x64", "LorvilorMsi64_x64" }.ToHashSet(), engine.PresentPackages);
		Assert.True(engine.BundleInstalled);
	}

	[Theory]
	[InlineData("3.0.0.0", true)]
	[InlineData("2.0.0.0", false)]
	public void UpdateFeedOffersOnlyANewerBundle(string feedVersion, bool offered)
	{
		StubEngine engine = new StubEngine { UpdateFeedLocation = "Lorvilor-" + feedVersion + ".exe", UpdateFeedVersion = new Version(feedVersion) };
		ViewModel viewModel = start(engine, LaunchAction.Install);
		// The view model never calls connectUpdateEvents itself, so it must be wired before
		// detection for the feed to be seen.
		viewModel.UpdateViewModel.connectUpdateEvents();

		viewModel.beginDetect();

		Assert.Equal(offered ? engine.UpdateFeedVersion : null, viewModel.UpdateViewModel.UpdateVersion);
		Assert.Equal(offered ? engine.UpdateFeedLocation : null, engine.UpdateSource);
	}
}
