/*
 * Finish window whose Load turns the outcome that Form4's install thread left in Msi into one
 * message; Close ends the run by closing Form2.
 */
using System;
using System.Windows.Forms;
using WDMyCloudOnboarder.InstallSoftware;

namespace WDMyCloudOnboarder
{
    /// <summary>
    /// Finish: the outcome that Msi.ExitCode and Msi.SystemRebootRequired hold.
    /// </summary>
    public class Form5 : Form
    {
        private Label labelResult;
        private Button buttonClose;

        public Form5()
        {
            GlobalData.SetUpWizardWindow(this, "Finished");
            labelResult = GlobalData.AddLabel(this, 24, 70, "");
            AcceptButton = CancelButton = buttonClose = GlobalData.AddButton(this, 0, "Close");

            Load += Form5_Load;
            buttonClose.Click += delegate { Close(); };
            FormClosed += delegate { GlobalData.frm2.Close(); };
        }

        private void Form5_Load(object sender, EventArgs e)
        {
            // ExitCode holds the outcome of the last Msi call, so after a failed removal, with no
            // install following it, the removal's code is reported.
            switch (Msi.ExitCode)
            {
                case Msi.ERROR_SUCCESS:
                case Msi.ERROR_SUCCESS_REBOOT_REQUIRED:
                    labelResult.Text = GlobalData.GetString("Installed");
                    // The restart note depends on SystemRebootRequired, not on which of the two
                    // success codes was returned.
                    if (Msi.SystemRebootRequired)
                        labelResult.Text += Environment.NewLine + Environment.NewLine + GlobalData.GetString("RestartNeeded");
                    break;
                case Msi.ERROR_INSTALL_USEREXIT:
                    labelResult.Text = GlobalData.GetString("Cancelled");
                    break;
                default:
                    // Any other code, e.g. 1619 after a failed removal, is put into the Failed
                    // text.
                    labelResult.Text = string.Format(GlobalData.GetString("Failed"), Msi.ExitCode);
                    break;
            }
        }
    }
}
