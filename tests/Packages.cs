using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Msi keeps its outcome in statics and msi.dll one UI handler for the process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WDMyCloudOnboarder.Tests
{
    /// <summary>
    /// Gives each test an empty folder of installed products for the msi.dll stand-in, and
    /// stand-in packages built there from stubs/msi/Setup.wxs with wixl.
    /// </summary>
    public abstract class Packages : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "msi-stub-test-" + Guid.NewGuid().ToString("N"));

        protected Packages()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("MSI_STUB_PRODUCTS", Path.Combine(Folder, "products"));
            InstallSoftware.Msi.ExitCode = InstallSoftware.Msi.ERROR_SUCCESS;
            InstallSoftware.Msi.SystemRebootRequired = false;
            InstallSoftware.Msi.UserCanceled = false;
        }

        protected string Package(string version, bool reboot = false)
        {
            string path = Path.Combine(Folder, "Setup-" + version + ".msi");
            string wxs = Path.GetFullPath(Path.Combine(GlobalData.ExeFolder, "../../../../stubs/msi/Setup.wxs"));
            string args = string.Format("-D Version={0}{1} -o \"{2}\" \"{3}\"", version, reboot ? " -D Reboot=yes" : "", path, wxs);

            using (Process wixl = Process.Start(new ProcessStartInfo("wixl", args) { UseShellExecute = false }))
            {
                wixl.WaitForExit();
                Assert.Equal(0, wixl.ExitCode);
            }
            return path;
        }

        /// <summary>
        /// Installs the package through Installer, as Form4 does, and gives its upgrade code.
        /// </summary>
        protected static string Install(string package)
        {
            using (InstallSoftware.Installer installer = new InstallSoftware.Installer())
                installer.Install(package);
            return InstallSoftware.Msi.GetPackageUpgradeCode(package);
        }

        public virtual void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
