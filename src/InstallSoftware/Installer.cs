/*
 * Runs a Windows Installer package silently and reports its progress as a percentage. The
 * constructor sets the installer UI to quiet and registers OnExternalUICallback as the external UI
 * handler, keeping the handler it replaced. Install then calls MsiInstallProduct, which calls the
 * handler back for each message until it returns. The handler tracks a tick total and a running
 * count, and answers each message with a cancel code while Msi.UserCanceled is set. Install
 * records its result in the static Msi.ExitCode and reboot flag, and Dispose puts the previous
 * handler back.
 */
using System;
using WDMyCloudOnboarder.InstallSoftware;
using System.Windows.Forms;

namespace WDMyCloudOnboarder.InstallSoftware
{
    public class Installer : IDisposable
    {
        /// <summary>
        /// The type parameter is never used; subscribers only receive the percentage from 0 upward.
        /// </summary>
        public delegate void ProgressDelegate<T1>(int progress);

        public ProgressDelegate<int> OnProgress { get; set;}
        private Msi.MsiInstallUIHandler PreviousHandler { get; set; }
        /// <summary>
        /// Held in a property so the delegate object stays referenced for as long as native code
        /// holds the function pointer built from it; without that reference the garbage collector
        /// could free it during an install.
        /// </summary>
        private Msi.MsiInstallUIHandler CallbackDelegate { get; set; }
        /// <summary>
        /// Both counters start at -1 and stay there until the first nonzero total arrives, which
        /// keeps progress from being reported before a scale exists.
        /// </summary>
        private int Total { get; set; } 
        private int Current { get; set; }

        private int OnExternalUICallback(IntPtr context, uint messageType, string message)
        {
            // Only the high byte carries the message type, so the low 24 flag bits are masked off;
            // 0x0A000030 becomes 0x0A000000, which is Progress.
            Msi.MsiInstallMessage msg = (Msi.MsiInstallMessage)(messageType & Msi.MessageTypeMask);
            if (msg == Msi.MsiInstallMessage.Progress)
            {
                int[] progress = new int[4];
                Msi.ParseProgressString(message, ref progress);

                // Field 1 of a progress message selects the subtype: 0 resets the total and 2 adds
                // ticks. Any other subtype leaves the counters alone.
                switch (progress[0])
                {
                    case 0: // ProgressTotal, total number of ticks in the progress bar
                        // Only the first nonzero total is taken. For "1: 0 2: 1000 3: 0 4: 0 "
                        // Total becomes 1000 and Current 0, and later resets are ignored.
                        if ((Total == -1) && (progress[1] != 0))
                        {
                            Total = progress[1];
                            Current = 0;
                        }
                        break;

                    case 2: // ProgressAdd, move the current progress forward
                        if (Total != -1)
                            Current += progress[1];
                        break;
                }

                // With Current 250 and Total 1000 this reports (int)(100.0 * 250 / 1000) = 25.
                if (Total > 0)
                    OnProgress((int)(100.0 * Current / Total));
            }

            // Checked for every message, so a cancel is passed back at the next callback of any
            // type.
            if (Msi.UserCanceled)
            {
                return Msi.IDCANCEL;
            }
            return 0;
        }

        public Installer()
        {
            Current = Total = -1;
            // An empty delegate lets the callback invoke OnProgress without a null check when
            // nobody subscribes.
            OnProgress = delegate { };
            
            IntPtr hWnd = IntPtr.Zero;
            // A zero window handle leaves the installer's parent window unset; the quiet level
            // suppresses its own dialogs.
            Msi.MsiSetInternalUI(Msi.OurQuietInstallUILevel, ref hWnd);

            CallbackDelegate = OnExternalUICallback;
            // The returned handler is kept so that Dispose can restore it; until Dispose runs,
            // this instance receives every message that the filter allows.
            PreviousHandler = Msi.MsiSetExternalUI(CallbackDelegate, Msi.MsiInstallLogMode.ExternalUI, IntPtr.Zero);
        }

        /// <summary>
        /// Returns the raw MsiInstallProduct code unchanged. The default arguments run an install
        /// and suppress any reboot that the package asks for.
        /// </summary>
        public uint Install(string msiFile, string args = "ACTION=INSTALL REBOOT=ReallySuppress")
        {
             Logger.Log("Msi:Installer:Install", Logger.Severity.INFORMATION, string.Format("Installing {0}", System.IO.Path.GetFileName(msiFile)), null);
      
            uint uiReturn = Msi.MsiInstallProduct(msiFile, args);

            switch (uiReturn)
            {
                case Msi.ERROR_SUCCESS:
                    Logger.Log("Msi:Installer:Install", Logger.Severity.INFORMATION, "Install success", null);
                    break;
                case Msi.ERROR_SUCCESS_REBOOT_REQUIRED:
                    Logger.Log("Msi:Installer:Install", Logger.Severity.INFORMATION, "Install success", null);
                    Logger.Log("Msi:Installer:Install", Logger.Severity.INFORMATION, "Restart required", null);
                    Msi.SystemRebootRequired = true;
                    break;
                default: //Anything other than ERROR_SUCCESS
                    Logger.Log("Msi:Installer:Install", Logger.Severity.ERROR, string.Format("{0} NOT Installed",System.IO.Path.GetFileName(msiFile)), null);
                    Logger.Log("Msi:Installer:Install", Logger.Severity.ERROR, string.Format("Error Code: {0}",uiReturn), null);
                    break;
            }

            //Set static ExitCode after install completes or returns error
            Msi.ExitCode = uiReturn;
            return uiReturn;
        }

        /// <summary>
        /// Must be called after installing so that later installer calls in the process no longer
        /// go to this instance's callback.
        /// </summary>
        public virtual void Dispose()
        {
            Msi.MsiSetExternalUI(PreviousHandler, Msi.MsiInstallLogMode.ExternalUI, IntPtr.Zero);
        }
    }
}
