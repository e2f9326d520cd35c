/*
 * Shows a borderless splash, then after a one-shot 1.5-second delay reads the upgrade code and
 * version from the package and the installed version, stores them in GlobalData, logs them, hides
 * itself and shows Form3. The form is only hidden, so it stays alive for Form3 and Form5 to close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WDMyCloudOnboarder.InstallSoftware;
using WDMyCloudOnboarder.Properties;

namespace WDMyCloudOnboarder
{
    /// <summary>
    /// The splash, and the owner of the message loop: closing it ends the program. While it shows,
    /// it reads the package beside the exe, then hides itself and shows Form3.
    /// </summary>
    public class Form2 : Form
    {
        private Timer timerSplash = new Timer { Interval = 1500 };

        public Form2()
        {
            Text = GlobalData.GetString("Setup");
            ClientSize = new Size(463, 227);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackgroundImage = Resources.BackgroundInstallerSplash463x227WD2goDektop;
            Controls.Add(new PictureBox { Image = Resources.ImageInstallerSplashWD2goDektop, SizeMode = PictureBoxSizeMode.AutoSize, Location = new Point(111, 73), BackColor = Color.Transparent });

            timerSplash.Tick += timerSplash_Tick;
            // The delay counts from when the splash is on screen, not from when the form is
            // constructed.
            Shown += delegate { timerSplash.Start(); };
        }

        private void timerSplash_Tick(object sender, EventArgs e)
        {
            // Stopped first so the reads below run only once.
            timerSplash.Stop();

            GlobalData.UpgradeCode = Msi.GetPackageUpgradeCode(GlobalData.PackagePath);
            GlobalData.PackageVersion = Msi.GetPackageVersion(GlobalData.PackagePath);
            // Looked up by the upgrade code read two lines above, so the order of these reads
            // matters.
            GlobalData.InstalledVersion = Msi.GetInstalledVersion(GlobalData.UpgradeCode);

            Logger.Log("Form2", Logger.Severity.INFORMATION, string.Format("Package {0}: UpgradeCode {1}, version {2}, installed version {3}",
                GlobalData.PackagePath, GlobalData.UpgradeCode, GlobalData.PackageVersion, GlobalData.InstalledVersion), null);

            Hide();
            GlobalData.frm3.Show();
        }
    }
}
