/*
 * Runs the program's entry point on an STA thread with a wixl-built package copied beside the exe.
 * Each test polls for each window to show, clicks buttons on the UI thread and checks the
 * installed result. Dispose closes Form2 so the thread ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WDMyCloudOnboarder.InstallSoftware;
using Xunit;

namespace WDMyCloudOnboarder.Tests
{
    /// <summary>
    /// The program as the exe runs it: Main on a thread of its own, with a package beside the exe.
    /// </summary>
    public class WindowsTests : Packages
    {
        private Thread ui;

        private void Start(string package)
        {
            File.Copy(package, GlobalData.PackagePath, true);
            // GlobalData's statics outlive a test, so this keeps the wait below from seeing the
            // previous run's Form2.
            GlobalData.frm2 = null;
            ui = new Thread(() => typeof(GlobalData).Assembly.EntryPoint.Invoke(null, null));
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            WaitFor(() => (GlobalData.frm2 != null) && GlobalData.frm2.Visible);
            // This becomes true once the splash timer has fired and Form2 has handed over to
            // Form3.
            WaitFor(() => GlobalData.frm3.Visible && !GlobalData.frm2.Visible);
            // Visible turns true while Show is still running on the UI thread; a call through
            // frm2, whose handle is there from the start, waits for it to end.
            GlobalData.frm2.Invoke((MethodInvoker)delegate { });
        }

        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && (watch.Elapsed.TotalSeconds < 30))
                Thread.Sleep(50);
            // The condition is checked again after the 30-second limit, so a timeout fails the
            // test instead of passing silently.
            Assert.True(condition());
        }

        private static void Click(IButtonControl button)
        {
            // Clicks run on the UI thread through Form2, whose handle exists throughout, because
            // controls must be used on the thread that created them.
            GlobalData.frm2.Invoke((MethodInvoker)((Button)button).PerformClick);
        }

        [Fact]
        public void StartShowsSplashThenWelcomeWithPackageVersion()
        {
            // The log is deleted first so the check below sees only what this run's Main wrote.
            File.Delete(Logger.LogFile);

            Start(Package("1.4.2"));

            Assert.Contains(GlobalData.frm3.Controls.Cast<Control>(), c => c.Text.Contains("1.4.2"));
            Assert.True(((Button)GlobalData.frm3.AcceptButton).Enabled);
            Assert.Contains("INFORMATION Main(): Version: ", File.ReadAllText(Logger.LogFile));
        }

        [Fact]
        public void InstallOnWelcomeEndsOnFinishWithProductInstalled()
        {
            string package = Package("1.0.0");

            Start(package);
            Click(GlobalData.frm3.AcceptButton);
            WaitFor(() => GlobalData.frm5.Visible);

            Assert.Equal(new Version(1, 0, 0), Msi.GetInstalledVersion(Msi.GetPackageUpgradeCode(package)));
            Click(GlobalData.frm5.AcceptButton);
            // Closing Finish closes Form2, which ends Main's message loop and the thread with it.
            Assert.True(ui.Join(10000));
        }

        [Fact]
        public void UpgradeRemovesOlderVersionThenInstalls()
        {
            // The older version is installed first, so Form3 offers an upgrade.
            string upgradeCode = Install(Package("1.0.0"));

            Start(Package("1.1.0"));
            Click(GlobalData.frm3.AcceptButton);
            WaitFor(() => GlobalData.frm5.Visible);

            Assert.Equal(new Version(1, 1, 0), Msi.GetInstalledVersion(upgradeCode));
            Assert.Equal(259u, Msi.MsiEnumRelatedProducts(upgradeCode, 0, 1, new StringBuilder(39)));
        }

        [Fact]
        public void FailedRemovalStopsBeforeInstall()
        {
            string upgradeCode = Install(Package("1.0.0"));
            // Without its cached package the removal fails, so RunInstall skips installing and
            // Finish shows the removal's code.
            File.Delete(Msi.CachedInstaller(upgradeCode));

            Start(Package("1.1.0"));
            Click(GlobalData.frm3.AcceptButton);
            WaitFor(() => GlobalData.frm5.Visible);

            Assert.Equal(1619u, Msi.ExitCode);
            Assert.Equal(new Version(1, 0, 0), Msi.GetInstalledVersion(upgradeCode));
        }

        public override void Dispose()
        {
            // A test that ends with the program still running closes Form2 on the UI thread so the
            // join can succeed.
            if (ui.IsAlive)
                GlobalData.frm2.Invoke((MethodInvoker)GlobalData.frm2.Close);
            Assert.True(ui.Join(10000));
            File.Delete(GlobalData.PackagePath);
            base.Dispose();
        }
    }
}
