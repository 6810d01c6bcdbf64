/*
 * Runs each custom action in AddInActions against the real file system: a session holds only
 * INSTALLDIR, set to a random temp folder, and the test checks the returned ActionResult and what
 * was left on disk. Manifests go to the machine-wide Revit Addins folders under
 * CommonApplicationData, one per year, so Dispose, which xUnit calls after every test, removes
 * them through AddInService.RemoveAddIn and then deletes the temp folder. The runtime test fakes
 * installers with shell scripts, so it needs a Unix shell and chmod.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Prisarix.SetupCommon;
using Xunit;

namespace ElectricitySetupProject.Tests
{
    /// <summary>
    /// The custom actions, called with a session as Windows Installer fills it.
    /// </summary>
    public sealed class AddInActionsTests : IDisposable
    {
        /// <summary>
        /// Ten years, 2016 to 2025, one for each RevitVersion member; each of them must get a
        /// manifest.
        /// </summary>
        private static readonly string[] Years = Enumerable.Range(2016, 10).Select(y => y.ToString()).ToArray();

        /// <summary>
        /// The folder is only named here; the runtime test is the one that creates it, hence the
        /// Exists check in Dispose.
        /// </summary>
        private readonly string _installFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public void Dispose()
        {
            AddInService.RemoveAddIn(ProductInfo.Instance);
            if (Directory.Exists(_installFolder))
            {
                Directory.Delete(_installFolder, true);
            }
        }

        [Fact]
        public void CreateAddInActionWritesOneManifestPerRevitVersion()
        {
            Assert.Equal(ActionResult.Success, AddInActions.CreateAddInAction(Install()));

            foreach (var year in Years)
            {
                var addIn = XDocument.Load(ManifestPath(year)).Root.Element("AddIn");
                Assert.Equal("Application", (string)addIn.Attribute("Type"));
                Assert.Equal("Engineering BIM Exchanger", (string)addIn.Element("Name"));
                Assert.Equal(Path.Combine(_installFolder, $"Prisarix.Dropship{year}.dll"), (string)addIn.Element("Assembly"));
                // Both sides are parsed, so the upper-case form that GenerateAddIn writes still
                // compares equal.
                Assert.Equal(Guid.Parse("C64421EB-EAEE-4A31-8605-CEAC3AE725AA"), Guid.Parse((string)addIn.Element("AddInId")));
                Assert.Equal("Prisarix.DropshipAddin.DropshipApplication", (string)addIn.Element("FullClassName"));
                Assert.Equal("Prisarix", (string)addIn.Element("VendorId"));
            }
        }

        [Fact]
        public void CreateAddInActionReportsAFailureWithoutWaitingForAUser()
        {
            // A folder at the 2016 manifest path makes saving that manifest fail; the 30-second
            // limit fails the test if the action waits on an answer to an error message instead of
            // returning Failure.
            var blocker = Directory.CreateDirectory(ManifestPath("2016"));
            try
            {
                var action = Task.Run(() => AddInActions.CreateAddInAction(Install()));

                Assert.True(action.Wait(TimeSpan.FromSeconds(30)), "The action waits for a user.");
                Assert.Equal(ActionResult.Failure, action.Result);
            }
            finally
            {
                // File.Exists is false for a folder, so RemoveAddIn in Dispose would leave this
                // one behind.
                blocker.Delete();
            }
        }

        /// <summary>
        /// Only REMOVE=ALL with an empty UPGRADINGPRODUCTCODE is a real uninstall; a plain install
        /// and the removal of the old version during an upgrade both keep the manifests.
        /// </summary>
        [Theory]
        [InlineData("ALL", "", false)]
        [InlineData("", "", true)]
        [InlineData("ALL", "{B1E43124-F43D-473A-8C3C-0A90065179E2}", true)]
        public void RemoveAddInActionDeletesManifestsOnlyOnARealUninstall(string remove, string upgradingProductCode, bool kept)
        {
            AddInActions.CreateAddInAction(Install());
            var session = Install();
            session["REMOVE"] = remove;
            session["UPGRADINGPRODUCTCODE"] = upgradingProductCode;

            Assert.Equal(ActionResult.Success, AddInActions.RemoveAddInAction(session));

            Assert.All(Years, year => Assert.Equal(kept, File.Exists(ManifestPath(year))));
        }

        [Fact]
        public void InstallCppRuntimeActionRunsEachInstallerQuietly()
        {
            // The installers go to Redistributable under INSTALLDIR, where the action is expected
            // to look for them.
            var redistributable = Directory.CreateDirectory(Path.Combine(_installFolder, "Redistributable")).FullName;
            var installers = new[] { "vc_a.exe", "vc_b.exe" }.Select(n => Path.Combine(redistributable, n)).ToList();
            foreach (var installer in installers)
            {
                // Each fake installer writes its arguments to <installer>.mark, so the test can
                // see both that it ran and that it got "/q".
                File.WriteAllText(installer, "#!/bin/sh\necho \"$@\" > \"$0.mark\"\n");
                Process.Start("chmod", $"+x \"{installer}\"").WaitForExit();
            }

            Assert.Equal(ActionResult.Success, AddInActions.InstallCppRuntimeAction(Install()));

            Assert.All(installers, installer => Assert.Equal("/q", File.ReadAllText(installer + ".mark").Trim()));
        }

        private Session Install()
        {
            var session = new Session();
            session["INSTALLDIR"] = _installFolder;
            return session;
        }

        private static string ManifestPath(string year)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins", year, "Engineering BIM Exchanger.addin");
        }
    }
}
