/*
 * Tests the Msi reads and the Installer against packages that the Packages base builds into a
 * fresh folder for each test, with Msi's cancel flag, exit code and reboot flag reset before each
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WDMyCloudOnboarder.InstallSoftware;
using Xunit;

namespace WDMyCloudOnboarder.Tests
{
    public class InstallTests : Packages
    {
        [Fact]
        public void ReadsVersionAndUpgradeCodeFromPackage()
        {
            string package = Package("1.2.3");

            Assert.Equal(new Version(1, 2, 3), Msi.GetPackageVersion(package));
            // Every package built from Setup.wxs carries this same upgrade code whatever its
            // version, which lets a newer package find the older installed one.
            Assert.Equal("{6E0C2D3A-8F4B-4C5E-9A61-3B7D2E1F0A94}", Msi.GetPackageUpgradeCode(package));
        }

        [Fact]
        public void MissingPackageGivesNoVersionAndEmptyUpgradeCode()
        {
            string package = Path.Combine(Folder, "missing.msi");

            Assert.Null(Msi.GetPackageVersion(package));
            // The result is an empty string rather than null, which Form3 takes as an unreadable
            // package.
            Assert.Equal("", Msi.GetPackageUpgradeCode(package));
        }

        [Fact]
        public void InstallReportsRisingProgressAndRecordsProduct()
        {
            string package = Package("1.0.0");
            string upgradeCode = Msi.GetPackageUpgradeCode(package);
            List<int> progress = new List<int>();

            using (Installer installer = new Installer())
            {
                installer.OnProgress = p => progress.Add(p);
                Assert.Equal((uint)Msi.ERROR_SUCCESS, installer.Install(package));
            }

            // Progress must rise strictly and end at 100, the default maximum of the progress bar
            // that Form4 sets from it.
            Assert.True(progress.Count > 1);
            for (int i = 1; i < progress.Count; i++)
                Assert.True(progress[i] > progress[i - 1]);
            Assert.Equal(100, progress[progress.Count - 1]);
            Assert.Equal(new Version(1, 0, 0), Msi.GetInstalledVersion(upgradeCode));
            // Removal relies on this cached copy; the uninstall test checks that it goes away.
            Assert.True(File.Exists(Msi.CachedInstaller(upgradeCode)));
        }

        [Fact]
        public void UninstallProductRemovesIt()
        {
            string upgradeCode = Install(Package("1.0.0"));
            string cached = Msi.CachedInstaller(upgradeCode);

            Msi.UninstallProduct(upgradeCode);

            Assert.Equal((uint)Msi.ERROR_SUCCESS, Msi.ExitCode);
            Assert.Null(Msi.GetInstalledVersion(upgradeCode));
            Assert.False(File.Exists(cached));
        }

        [Fact]
        public void CancelFromProgressGivesUserExitAndInstallsNothing()
        {
            string package = Package("1.0.0");

            using (Installer installer = new Installer())
            {
                // Setting the flag from the progress callback, as Form4's Cancel button does from
                // the UI thread, makes Install stop with the user-exit code.
                installer.OnProgress = p => Msi.UserCanceled = true;
                Assert.Equal((uint)Msi.ERROR_INSTALL_USEREXIT, installer.Install(package));
            }

            Assert.Equal((uint)Msi.ERROR_INSTALL_USEREXIT, Msi.ExitCode);
            // A cancelled install leaves no version recorded under the upgrade code.
            Assert.Null(Msi.GetInstalledVersion(Msi.GetPackageUpgradeCode(package)));
        }

        [Fact]
        public void RebootPackageAsksForRestart()
        {
            // Passing reboot: true adds -D Reboot=yes to the wixl command line.
            string package = Package("1.0.0", reboot: true);

            using (Installer installer = new Installer())
                Assert.Equal((uint)Msi.ERROR_SUCCESS_REBOOT_REQUIRED, installer.Install(package));

            Assert.True(Msi.SystemRebootRequired);
            // An install that requires a reboot still counts as installed.
            Assert.NotNull(Msi.GetInstalledVersion(Msi.GetPackageUpgradeCode(package)));
        }

        [Fact]
        public void ParseProgressStringCases()
        {
            int[] results = new int[4];
            // Each number followed by whitespace fills the next slot, so 2, 1500, 0 and 0 land in
            // slots 0 to 3.
            Msi.ParseProgressString("1: 2 2: 1500 3: 0 4: 0 ", ref results);
            Assert.Equal(new[] { 2, 1500, 0, 0 }, results);

            // A value not followed by whitespace does not match; the slot keeps its value.
            results = new[] { 9, 9, 9, 9 };
            Msi.ParseProgressString("1: 0 2: 300", ref results);
            Assert.Equal(new[] { 0, 9, 9, 9 }, results);

            // More matches than slots leaves the results untouched.
            results = new[] { 9, 9 };
            Msi.ParseProgressString("1: 0 2: 300 3: 0 ", ref results);
            Assert.Equal(new[] { 9, 9 }, results);

            // A field that is not a number becomes 0.
            results = new[] { 9 };
            Msi.ParseProgressString("1: x ", ref results);
            Assert.Equal(new[] { 0 }, results);

            // A null string throws rather than leaving the results alone.
            Assert.Throws<ArgumentNullException>(() => Msi.ParseProgressString(null, ref results));
        }
    }
}
