/*
 * Models the bundle and its packages for the installer pages, built from the bootstrapper
 * application data XML beside the running assembly. BundleDetails parses that manifest once in its
 * constructor: first dictionaries of prerequisite and prerequisite-support entries, then an
 * observable dictionary of the remaining packages keyed by package id. Each PackageDetails takes
 * its names, sizes and type from one manifest element, and sets its visibility and local
 * description from its package id and the OS bitness. updateRequestedStates asks every package to
 * recompute whether the user may change its request for a launch action. Setting RequestedState on
 * three specific package ids also mirrors the value into engine numeric variables.
 */
using Microsoft.Tools.WindowsInstallerXml;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Xml.Linq;

namespace NorbeVo 
{
    public class PackageDetails
    {
        /// <summary>
        /// Sizes come from manifest attributes; a missing or non-integer attribute leaves the value
        /// 0, because int.TryParse sets its out argument to 0 on failure.
        /// </summary>
        public int m_downloadSize;
        public int m_packageSize;
        public int m_installedSize;
        /// <summary>
        /// validateRequestStatus compares this with Present to decide whether the request may
        /// change; the default value, before anything assigns it, counts as not present.
        /// </summary>
        public PackageState m_state;

        private bool m_requested;
        protected RequestState m_requestedState;
        private bool m_executePackageStatus;

        public string PackageId { get; protected set; }
        public string DisplayName { get; protected set; }
        public string Description { get; protected set; }

        public string DescriptionLocal { get; protected set; }
        public string PackageType { get; protected set; }
        public string DownloadUrl { get; protected set; }
        public string Source { get; set; }

        public bool Requested
        {
            get => m_requested;
            set => m_requested = value;
        }

        public bool UserSelectable { get; protected set; }
        public RequestState RequestedState
        {
            get => m_requestedState;
            // For the three ids below, compared case-insensitively, the new state is also written
            // as its integer enum value to a matching engine numeric variable. Every other id only
            // stores the value.
            set
            {
                // Update 32 and 64 bit counters
				if (String.Compare(PackageId,"LorvilorMsi32_x86", true) == 0)
				{
					IxsaTor.TheBootstrapper.Engine.NumericVariables["LORVILOR32X86MSI_REQUESTED"] = (int)value;
				}
                else if (String.Compare(PackageId, "LorvilorMsi32_x64", true) == 0)
                {
                    IxsaTor.TheBootstrapper.Engine.NumericVariables["LORVILOR32X64MSI_REQUESTED"] = (int)value;
                }
                else if (String.Compare(PackageId, "LorvilorMsi64_x64", true) == 0)
                {
                    IxsaTor.TheBootstrapper.Engine.NumericVariables["LORVILOR64MSI_REQUESTED"] = (int)value;
                }
                m_requestedState = value;
            }
        }
        public bool ExecutePackageStatus
        {
            get => m_executePackageStatus;
            set => m_executePackageStatus = value;
        }
        public bool AllowRequestAction { get; private set; }
        public bool Download { get; set; }
        public bool Enabled { get; private set; }
        /// <summary>
        /// Starts true; only the constructor's id checks clear it.
        /// </summary>
        public bool Visible { get; private set; } = true;

        /// <summary>
        /// For a custom created self (protected just to force derived classes)
        /// </summary>
        protected PackageDetails()
        {/* Do Nothing - Override required in subclass */ }

        /// <summary>
        /// Only called once by the Bundle object
        /// </summary>
        /// <param name="BADPackageElement"></param>
        public PackageDetails(XElement BADPackageElement)
        {
            // A missing attribute becomes an empty string. BundleDetails keys packages by
            // PackageId, so ids must be unique or ToDictionary throws, and several packages with
            // no Package attribute would all share the empty key.
            PackageId    = (BADPackageElement.Attribute("Package")      != null) ? BADPackageElement.Attribute("Package").Value      : "";
            DisplayName  = (BADPackageElement.Attribute("DisplayName")  != null) ? BADPackageElement.Attribute("DisplayName").Value  : "";
            Description  = (BADPackageElement.Attribute("Description")  != null) ? BADPackageElement.Attribute("Description").Value  : "";
            DownloadUrl  = (BADPackageElement.Attribute("DownloadUrl")  != null) ? BADPackageElement.Attribute("DownloadUrl").Value  : "";			
            // Ids are matched case-insensitively. The x86 package is visible only on a 32-bit OS
            // and the x64 one only on a 64-bit OS, so exactly one of the pair shows on any
            // machine. The two VersionSelector ids are hidden and never set DescriptionLocal, so
            // it stays null for them.
            if (string.Compare(PackageId, "LorvilorMsi32_x86", true) == 0)
            {
                DescriptionLocal = Properties.Resources.Lorvilor32PackageDescription;
                Visible = !Environment.Is64BitOperatingSystem;
            }
			else if (string.Compare(PackageId, "LorvilorMsi32_x64", true) == 0)
			{
				DescriptionLocal = Properties.Resources.Lorvilor32PackageDescription;
				Visible = Environment.Is64BitOperatingSystem;
			}
			else if (string.Compare(PackageId, "LorvilorMsi64_x64", true) == 0)
			{
                // This package keeps the default Visible of true even on a 32-bit OS; only
                // validateRequestStatus restricts its request there.
                DescriptionLocal = Properties.Resources.Lorvilor64PackageDescription;
			}
            else if (string.Compare(PackageId, "VersionSelector32", true) == 0)
            {
                Visible = false;
            }
            else if (string.Compare(PackageId, "VersionSelector64", true) == 0)
            {
                Visible = false;
            }
            else
            {
                // Any other package shows the manifest description unchanged.
                DescriptionLocal = Description;
            }
            string strDownloadSize = (BADPackageElement.Attribute("DownloadSize") != null) ? BADPackageElement.Attribute("DownloadSize").Value : "";
            int.TryParse(strDownloadSize, out m_downloadSize);
            string strPackageSize = (BADPackageElement.Attribute("PackageSize") != null) ? BADPackageElement.Attribute("PackageSize").Value : "";
            int.TryParse(strPackageSize, out m_packageSize);
            string strInstalledSize = (BADPackageElement.Attribute("InstalledSize") != null) ? BADPackageElement.Attribute("InstalledSize").Value : "";
            int.TryParse(strInstalledSize, out m_installedSize);
            PackageType = (BADPackageElement.Attribute("PackageType") != null) ? BADPackageElement.Attribute("PackageType").Value : "";
        }

        /// <summary>
        /// Decides AllowRequestAction in two stages: the launch action, then package-id overrides.
        /// A blocked state returns early and skips the overrides. Otherwise the switch may leave
        /// the previous value untouched, as it does for Install of a package that is not present
        /// and for any action without a case, such as Layout. Example: Modify on a 64-bit OS sets
        /// true, then the LorvilorMsi32_x86 check below turns it false.
        /// </summary>
        public void validateRequestStatus(LaunchAction aLaunchAction)
        {
            switch (aLaunchAction)
            {
                case LaunchAction.Install:
                    // we don't allow ability to change already installed packages, either directly or via requesting Uninstall
                    if (m_state == PackageState.Present)
                    {
                        AllowRequestAction = false;
                        return;
                    }
                    break;

                case LaunchAction.Uninstall:
                    // we don't allow request actions for non-installed packages
                    if (m_state != PackageState.Present)
                    {
                        AllowRequestAction = false;
                        return;
                    }
                    break;

                case LaunchAction.Repair:
                    // we don't allow request actions for non-installed packages
                    if (m_state != PackageState.Present)
                    {
                        AllowRequestAction = false;
                        return;
                    }
                    break;

                case LaunchAction.Modify:
                    // In modify mode all packages allow request actions
                    AllowRequestAction = true;
                    break;
            }

            // Just one package allow to be set to allow request by customised Bootstrapper
            if (string.Compare(PackageId, "LorvilorMsi32_x86", true) == 0)
            {
                AllowRequestAction = !Environment.Is64BitOperatingSystem;
			}
			else if (string.Compare(PackageId, "LorvilorMsi32_x64", true) == 0)
			{
				AllowRequestAction = Environment.Is64BitOperatingSystem;
			}
			else if (string.Compare(PackageId, "LorvilorMsi64_x64", true) == 0)
			{
				AllowRequestAction = Environment.Is64BitOperatingSystem;
			}
            // Checked last, so neither VersionSelector package can allow a request action,
            // whatever the launch action.
            if (string.Compare(PackageId, "VersionSelector32", true) == 0 || string.Compare(PackageId, "VersionSelector64", true) == 0)
            {
                AllowRequestAction = false;
            }
        }
    }

    /// <summary>
    /// Only the id is filled in, read from the PackageId attribute rather than Package; every other
    /// member keeps its default, including Visible of true.
    /// </summary>
    public class PrereqPackageDetails : PackageDetails
    {
        /// <summary>
        /// Only called once by the Bundle object
        /// </summary>
        /// <param name="BADPackageElement"></param>
        public PrereqPackageDetails(XElement BADPackageElement)
        {
            PackageId = (BADPackageElement.Attribute("PackageId") != null) ? BADPackageElement.Attribute("PackageId").Value : "";
        }
    }

    public class BundleDetails
    {
        /// <summary>
        /// Bundle component packages and the
        /// details about the bundle itself
        /// </summary>
        public bool m_bundleInstalled;
        public int m_packageCount;


        public RelatedOperation m_operation;
        public bool m_perMachine;
        public RelationType m_relation;
        public Version m_version;

        /// <summary>
        /// Both readonly fields are assigned once, in the constructor.
        /// </summary>
        public readonly XElement m_bundleManifestData;
        public readonly string m_bundleDisplayName;

        public bool detectionFinished;
        public ObservableDictionary<string, PackageDetails> packages;

        public Dictionary<string, PrereqPackageDetails> preqPackages;
        public Dictionary<string, PrereqPackageDetails> preqSupportPackages;

        public string m_bundleTag = "";
        public string m_productCode = "";

        readonly XNamespace ManifestNamespace = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        public BundleDetails()
        {
            m_bundleManifestData = ApplicationData;
            // Requires the WixBundleProperties element and its DisplayName attribute; if either is
            // missing, this line throws NullReferenceException.
            m_bundleDisplayName = m_bundleManifestData.Element(ManifestNamespace + "WixBundleProperties").Attribute("DisplayName").Value;

			// Duplicate ids within either prerequisite list make ToDictionary throw
			// ArgumentException.
			preqPackages = m_bundleManifestData.Descendants(ManifestNamespace + "WixMbaPrereqInformation")
                                               .Select(x => new PrereqPackageDetails(x))
                                               .ToDictionary(d => d.PackageId, d => d);
            // Both prerequisite dictionaries must exist before packages is built, because its
            // filters look up each package id in them with a case-sensitive match. A package
            // removed by a filter never reaches ToDictionary, so it cannot collide with another
            // key there.
            preqSupportPackages = m_bundleManifestData.Descendants(ManifestNamespace + "MbaPrerequisiteSupportPackage")
                                               .Select(x => new PrereqPackageDetails(x))
                                               .ToDictionary(d => d.PackageId, d => d);

            // Need to exclude prereqs from list (after they have been used to create its seperate data)

            packages = new ObservableDictionary<string, PackageDetails>(
                m_bundleManifestData.Descendants(ManifestNamespace + "WixPackageProperties")
                                    .Select(x => new PackageDetails(x))
                                    .Where(pkg => !preqPackages.Any(preReq => preReq.Value.PackageId == pkg.PackageId)) // Remove prereqs
                                    .Where(pkg => !preqSupportPackages.Any(preReq => preReq.Value.PackageId == pkg.PackageId)) // Remove prereqs
                                    .ToDictionary(d => d.PackageId, d => d));
        }

        /// <summary>
        /// Reads BootstrapperApplicationData.xml from the directory of the assembly holding this
        /// type and returns its root element, or null when the root has another name or namespace.
        /// Each access re-reads and re-parses the file, so the constructor keeps the result in
        /// m_bundleManifestData.
        /// </summary>
        public XElement ApplicationData
        {get
            {
                string bootstrapperLocation         = Path.GetDirectoryName(GetType().Assembly.Location);
                string bootstrapperApplicationData  = Path.Combine(bootstrapperLocation, "BootstrapperApplicationData.xml");

                // A missing file makes the StreamReader constructor throw, and malformed XML makes
                // XDocument.Parse throw; either one fails BundleDetails construction.
                using(StreamReader sr = new StreamReader(bootstrapperApplicationData))
                {
                    var content = sr.ReadToEnd();
                    var document = XDocument.Parse(content);
                    return document.Element(ManifestNamespace + "BootstrapperApplicationData");
                }
            }
        }

        /// <summary>
        /// When we have the OS reflect the user's ability to change them.
        /// I.e. you can modify or remove if already installed.
        ///      you can switch between Install or Uninstall if not installed
        /// NOTE:- When we reach full remove, no package is allowed to be changed
        /// </summary>
        /// <param name="aLaunchAction"></param>
        public void updateRequestedStates(LaunchAction aLaunchAction)
        {
            // AllowRequestAction changes only through this pass or a direct validateRequestStatus
            // call, so it reflects the last launch action passed here.
            foreach( KeyValuePair<string,PackageDetails> i in packages)
            {
                i.Value.validateRequestStatus(aLaunchAction);
            } 
        }
    }
}
