/*
 * Welcome window on the shared wizard frame. Its Load fills the labels from what Form2 stored in
 * GlobalData and decides whether Install is allowed. Install hides it and shows Form4, and any
 * other close ends the run by closing Form2.
 */
using System;
using System.Windows.Forms;

namespace WDMyCloudOnboarder
{
    /// <summary>
    /// Welcome: the package's version, the installed one, and what Install will do.
    /// </summary>
    public class Form3 : Form
    {
        private Label labelPackageVersion;
        private Label labelInstalledVersion;
        private Label labelAction;
        private Button buttonInstall;
        private Button buttonCancel;

        public Form3()
        {
            GlobalData.SetUpWizardWindow(this, "Welcome");
            labelPackageVersion = GlobalData.AddLabel(this, 24, 70, "");
            labelInstalledVersion = GlobalData.AddLabel(this, 24, 95, "");
            labelAction = GlobalData.AddLabel(this, 24, 135, "");
            // Slot 1 puts Install 104 pixels left of Cancel in slot 0, at x 296 against 400.
            AcceptButton = buttonInstall = GlobalData.AddButton(this, 1, "Install");
            CancelButton = buttonCancel = GlobalData.AddButton(this, 0, "Cancel");

            Load += Form3_Load;
            // The form is hidden rather than closed, so the FormClosed handler below doesn't fire
            // and close Form2.
            buttonInstall.Click += delegate { Hide(); GlobalData.frm4.Show(); };
            buttonCancel.Click += delegate { Close(); };
            FormClosed += delegate { GlobalData.frm2.Close(); };
        }

        private void Form3_Load(object sender, EventArgs e)
        {
            // For an unreadable package, both version labels stay empty and Install is disabled.
            if (string.IsNullOrEmpty(GlobalData.UpgradeCode) || (GlobalData.PackageVersion == null))
            {
                labelAction.Text = GlobalData.GetString("PackageUnreadable");
                buttonInstall.Enabled = false;
                return;
            }

            labelPackageVersion.Text = string.Format(GlobalData.GetString("PackageVersion"), GlobalData.PackageVersion);

            // When nothing is installed, the installed-version label stays empty and Install stays
            // enabled.
            if (GlobalData.InstalledVersion == null)
            {
                labelAction.Text = GlobalData.GetString("ActionInstall");
                return;
            }

            labelInstalledVersion.Text = string.Format(GlobalData.GetString("InstalledVersion"), GlobalData.InstalledVersion);

            // Example: installed 1.0.0 with package 1.1.0 gives Upgrade true, while installed
            // 1.1.0 with the same package goes to the else branch.
            if (GlobalData.Upgrade)
            {
                labelAction.Text = GlobalData.GetString("ActionUpgrade");
            }
            else
            {
                // The same or a newer version is installed.
                labelAction.Text = GlobalData.GetString("ActionNothing");
                buttonInstall.Enabled = false;
            }
        }
    }
}
