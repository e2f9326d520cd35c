using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using WDMyCloudOnboarder.InstallSoftware;
using WDMyCloudOnboarder.Properties;

namespace WDMyCloudOnboarder
{
    /// <summary>
    /// Progress: removes the older version when upgrading, then installs the package, off the UI
    /// thread, and shows Form5.
    /// </summary>
    public class Form4 : Form
    {
        private PictureBox pictureRemove;
        private PictureBox pictureInstall;
        private Label labelRemove;
        private ProgressBar progressBar;
        private Button buttonCancel;

        public Form4()
        {
            GlobalData.SetUpWizardWindow(this, "Installing");
            // Installing goes on until Windows Installer returns, so only Cancel stops it.
            ControlBox = false;
            pictureRemove = AddStepIcon(72);
            labelRemove = GlobalData.AddLabel(this, 48, 72, GlobalData.GetString("StepRemove"));
            pictureInstall = AddStepIcon(102);
            GlobalData.AddLabel(this, 48, 102, GlobalData.GetString("StepInstall"));
            progressBar = new ProgressBar { Location = new Point(24, 150), Size = new Size(472, 22) };
            Controls.Add(progressBar);
            CancelButton = buttonCancel = GlobalData.AddButton(this, 0, "Cancel");

            buttonCancel.Click += delegate { Msi.UserCanceled = true; buttonCancel.Enabled = false; };
            Shown += Form4_Shown;
        }

        private PictureBox AddStepIcon(int y)
        {
            PictureBox picture = new PictureBox { Image = Resources.IconInstallerPreview, Location = new Point(24, y), Size = new Size(16, 16), BackColor = Color.Transparent };
            Controls.Add(picture);
            return picture;
        }

        private void Form4_Shown(object sender, EventArgs e)
        {
            bool upgrade = GlobalData.Upgrade;
            pictureRemove.Visible = labelRemove.Visible = upgrade;

            new Thread(() => RunInstall(upgrade)).Start();
        }

        /// <summary>
        /// Runs on its own thread; what it shows goes back to the UI thread by BeginInvoke.
        /// </summary>
        private void RunInstall(bool upgrade)
        {
            if (upgrade)
            {
                SetStepIcon(pictureRemove, Resources.IconInstallerOn);
                Msi.UninstallProduct(GlobalData.UpgradeCode);
                SetStepIcon(pictureRemove, Resources.IconInstallerDone);
            }

            // A removal that failed leaves the older version in place, and nothing is installed.
            if (!upgrade || (Msi.ExitCode == Msi.ERROR_SUCCESS) || (Msi.ExitCode == Msi.ERROR_SUCCESS_REBOOT_REQUIRED))
            {
                SetStepIcon(pictureInstall, Resources.IconInstallerOn);
                using (Installer installer = new Installer())
                {
                    installer.OnProgress = delegate (int progress) { BeginInvoke((MethodInvoker)delegate { progressBar.Value = progress; }); };
                    installer.Install(GlobalData.PackagePath);
                }
                SetStepIcon(pictureInstall, Resources.IconInstallerDone);
            }

            BeginInvoke((MethodInvoker)delegate { Hide(); GlobalData.frm5.Show(); });
        }

        private void SetStepIcon(PictureBox picture, Image icon)
        {
            BeginInvoke((MethodInvoker)delegate { picture.Image = icon; });
        }
    }
}
