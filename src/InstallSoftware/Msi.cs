/*
 * Holds the msi.dll P/Invoke declarations and static helpers built on them. GetPackageVersion and
 * GetPackageUpgradeCode read one Property table row from a package file. GetInstalledVersion and
 * CachedInstaller find the first installed product that shares an upgrade code. UninstallProduct
 * removes that product through its cached package. ParseProgressString splits installer progress
 * text into integers for Installer's callback. ExitCode, SystemRebootRequired and UserCanceled are
 * process-wide static state that this class and Installer both write and read. The lookup helpers
 * return null or an empty string on failure rather than throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WDMyCloudOnboarder.InstallSoftware
{
    public class Msi
    {
        #region Constants

        /// <summary>
        /// Return codes are compared against MsiInstallProduct results as uint and against other
        /// calls as int.
        /// </summary>
        public const int ERROR_SUCCESS = 0;

        //Successful install and system must reboot now - no error
        public const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;

        //The user cancelled the install
        public const int ERROR_INSTALL_USEREXIT = 1602;

        #endregion Constants

        #region External Declarations
        //See: http://msdn.microsoft.com/en-us/library/windows/desktop/aa370109%28v=vs.85%29.aspx
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int MsiSetInternalUI(int dwUILevel, ref IntPtr phWnd);

        //See: http://msdn.microsoft.com/en-us/library/windows/desktop/aa369815%28v=vs.85%29.aspx
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint MsiEnumRelatedProducts(string strUpgradeCode, int reserved, int iIndex, [Out] StringBuilder sbProductCode);

        //See: http://msdn.microsoft.com/en-us/library/windows/desktop/aa370130%28v=vs.85%29.aspx
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int MsiGetProductInfo(string product, string property, [Out] StringBuilder valueBuf, ref int len);

        //See: http://msdn.microsoft.com/en-us/library/windows/desktop/aa370473%28v=vs.85%29.aspx
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint MsiOpenDatabase(string szDatabasePath, IntPtr phPersist, out IntPtr phDatabase);

        //See: http://msdn.microsoft.com/en-us/library/windows/desktop/aa372030%28v=vs.85%29.aspx
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int MsiDatabaseOpenView(IntPtr hDatabase, string szQuery, out IntPtr phView);

        //See: http://msdn.microsoft.com/en-us/library/windows/desktop/aa370476%28v=vs.85%29.aspx
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int MsiViewExecute(IntPtr hView, IntPtr hRecord);

        //See: http://msdn.microsoft.com/en-us/library/windows/desktop/aa370479%28v=vs.85%29.aspx
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint MsiViewFetch(IntPtr hView, out IntPtr hRecord);

        //See: http://msdn.microsoft.com/en-us/library/windows/desktop/aa372428%28v=vs.85%29.aspx
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int MsiRecordGetString(IntPtr hRecord, int iField,[Out] StringBuilder szValueBuf, ref Int32 pcchValueBuf);

        /// <summary>
        /// Every handle that MsiOpenDatabase, MsiDatabaseOpenView and MsiViewFetch return must be
        /// released through this call.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint MsiCloseHandle(IntPtr hAny);

        //See: http://msdn.microsoft.com/en-us/library/windows/desktop/aa368530%28v=vs.85%29.aspx
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint MsiInstallProduct(string packagePath, string commandLine);

        //See: http://msdn.microsoft.com/en-us/library/windows/desktop/aa370663%28v=vs.85%29.aspx
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint MsiDatabaseCommit(IntPtr hDatabase);

        //See: http://msdn.microsoft.com/en-us/library/windows/desktop/aa370578%28v=vs.85%29.aspx
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern MsiInstallUIHandler MsiSetExternalUI(MsiInstallUIHandler handler, MsiInstallLogMode filter, IntPtr context);

        #endregion External Declarations

        #region Private Storage

        //Bundle engine exit code
        private static uint exitCode;                   //getter, setter

        /// <summary>
        /// Set when an install or uninstall returns 3010; nothing in this class clears it again.
        /// </summary>
        private static bool bSystemRebootRequired;      //getter, setter
        /// <summary>
        /// Read by Installer's callback on every message; while it is true the callback returns
        /// IDCANCEL and the running install stops.
        /// </summary>
        private static bool bUserCanceled;              //getter, setter

        #endregion Private Storage
  
        #region Get, Set
        /// <summary>
        /// Holds the code of the most recent install or uninstall.
        /// </summary>
        public static uint ExitCode
        {
            get { return exitCode; }
            set { exitCode = value; }
        }

        public static bool SystemRebootRequired
        {
            get { return bSystemRebootRequired; }
            set { bSystemRebootRequired = value; }
        }
        public static bool UserCanceled
        {
            get { return bUserCanceled; }
            set { bUserCanceled = value; }
        }
        #endregion Get, Set

        /// <summary>
        /// Opens the package read-only (a null persist argument) and queries its ProductVersion
        /// property. Returns null for an empty path or when any step fails; a value that Version
        /// cannot parse throws, but only after the finally block has closed the handles.
        /// </summary>
        public static Version GetPackageVersion(string msiFile)
        {
            Version ret = null;

            if (!string.IsNullOrEmpty(msiFile))
            {
                var query = "SELECT Value FROM Property WHERE Property='ProductVersion'";

                IntPtr hDatabase = IntPtr.Zero;
                IntPtr hView = IntPtr.Zero;
                IntPtr hRecord = IntPtr.Zero;

                StringBuilder sbValue = new StringBuilder(255);
                // Passed by reference: on input it gives the buffer size in characters, and the
                // call overwrites it with the length of the value.
                int capacity = 255;

                try
                {
                    // The && chain stops at the first call that fails, so later handles stay
                    // IntPtr.Zero and are skipped during cleanup.
                    if ((Msi.MsiOpenDatabase(msiFile, IntPtr.Zero, out hDatabase) == Msi.ERROR_SUCCESS) &&
                        (Msi.MsiDatabaseOpenView(hDatabase, query, out hView) == Msi.ERROR_SUCCESS) &&
                        (Msi.MsiViewExecute(hView, IntPtr.Zero) == Msi.ERROR_SUCCESS) &&
                        (Msi.MsiViewFetch(hView, out hRecord) == Msi.ERROR_SUCCESS) &&
                        (Msi.MsiRecordGetString(hRecord, 1, sbValue, ref capacity) == Msi.ERROR_SUCCESS))
                    {
                        // A value such as "1.2.3" becomes Version 1.2.3, with Revision -1.
                        ret = new Version(sbValue.ToString());
                    }
                }
                finally
                {
                    // Handles are closed in reverse order of opening: record, then view, then
                    // database.
                    if (IntPtr.Zero != hRecord)
                        Msi.MsiCloseHandle(hRecord);

                    if (IntPtr.Zero != hView)
                        Msi.MsiCloseHandle(hView);

                    if (IntPtr.Zero != hDatabase)
                        Msi.MsiCloseHandle(hDatabase);
                }
            }

            return ret;
        }

        /// <summary>
        /// Same query chain as GetPackageVersion, but for UpgradeCode. Returns the raw string, or
        /// "" when the path is empty or any step fails.
        /// </summary>
        public static string GetPackageUpgradeCode(string msiFile)
        {
            string ret = "";

            if (!string.IsNullOrEmpty(msiFile))
            {
                var query = "SELECT Value FROM Property WHERE Property='UpgradeCode'";

                IntPtr hDatabase = IntPtr.Zero;
                IntPtr hView = IntPtr.Zero;
                IntPtr hRecord = IntPtr.Zero;

                StringBuilder sbValue = new StringBuilder(255);
                int capacity = 255;

                try
                {
                    if ((Msi.MsiOpenDatabase(msiFile, IntPtr.Zero, out hDatabase) == Msi.ERROR_SUCCESS) &&
                        (Msi.MsiDatabaseOpenView(hDatabase, query, out hView) == Msi.ERROR_SUCCESS) &&
                        (Msi.MsiViewExecute(hView, IntPtr.Zero) == Msi.ERROR_SUCCESS) &&
                        (Msi.MsiViewFetch(hView, out hRecord) == Msi.ERROR_SUCCESS) &&
                        (Msi.MsiRecordGetString(hRecord, 1, sbValue, ref capacity) == Msi.ERROR_SUCCESS))
                    {
                        ret = sbValue.ToString();
                    }
                }
                finally
                {
                    if (IntPtr.Zero != hRecord)
                        Msi.MsiCloseHandle(hRecord);

                    if (IntPtr.Zero != hView)
                        Msi.MsiCloseHandle(hView);

                    if (IntPtr.Zero != hDatabase)
                        Msi.MsiCloseHandle(hDatabase);
                }
            }

            return ret;
        }

        //This method is different from the GetPackageVersion() method in that it checks to see if
        //a particular product is already installed in the system based on the UpgradeCode and returns
        //its version string
        public static Version GetInstalledVersion(string upgradeCode)
        {
            // Only enumeration index 0 is checked, so when several products share the upgrade code
            // only the first one found is reported. Returns null when none is installed.
            Version version = null;

            StringBuilder productPropBuf = new StringBuilder(255);
            StringBuilder versionPropBuf = new StringBuilder(255);
            int len = 255;

            if ((Msi.MsiEnumRelatedProducts(upgradeCode, 0, 0, productPropBuf) == Msi.ERROR_SUCCESS) &&
                (Msi.MsiGetProductInfo(productPropBuf.ToString(), "VersionString", versionPropBuf, ref len) == Msi.ERROR_SUCCESS))
            {
                // VersionString as the installer records it, for example "2.0.5", is parsed here;
                // an unparsable value throws to the caller.
                version = new Version(versionPropBuf.ToString());
            }

            return version;
        }

        /// <summary>
        /// Returns the LocalPackage property, the path of the package copy that Windows Installer
        /// cached at install time, for the first product related to the upgrade code, or null.
        /// </summary>
        public static string CachedInstaller(string upgradeCode)
        {
            StringBuilder productPropBuf = new StringBuilder(255);
            StringBuilder valuePropBuf = new StringBuilder(255);
            int len = 255;

            if ((Msi.MsiEnumRelatedProducts(upgradeCode, 0, 0, productPropBuf) == Msi.ERROR_SUCCESS) &&
                (Msi.MsiGetProductInfo(productPropBuf.ToString(), "LocalPackage", valuePropBuf, ref len) == Msi.ERROR_SUCCESS))
            {
                return valuePropBuf.ToString();
            }

            return null;
        }

        /// <summary>
        /// Resets exitCode, silences the installer UI, finds the cached package and runs it with
        /// REMOVE=ALL. Afterward exitCode holds the uninstall result; it stays ERROR_SUCCESS when
        /// no cached package is found. Exceptions are logged along with the last Win32 error and
        /// are not rethrown.
        /// </summary>
        public static void UninstallProduct(string upgradeCode)
        {

            Logger.Log("Msi::UninstallProduct", Logger.Severity.INFORMATION, "Entering method", null);
            Logger.Log("Msi::InstallProduct", Logger.Severity.INFORMATION, String.Format("upgradeCode: {0}", upgradeCode), null);
            
            
            try
            {
                //Clear static exit code
                exitCode = ERROR_SUCCESS;

                //Hide the MSI's UI

                IntPtr hWnd = IntPtr.Zero;
                // Must come before MsiInstallProduct so that the removal runs without dialogs.
                MsiSetInternalUI(OurQuietInstallUILevel, ref hWnd);

                //Identify the cached installer

                string package = CachedInstaller(upgradeCode);

                if (!string.IsNullOrEmpty(package))
                {
                    // REMOVE=ALL removes every feature, and REBOOT=ReallySuppress keeps the
                    // installer from restarting the machine itself; a needed restart shows up as
                    // 3010 instead.
                    uint uiReturn = Msi.MsiInstallProduct(package, "REMOVE=ALL REBOOT=ReallySuppress UPGRADINGPRODUCTCODE=1");

                    switch (uiReturn)
                    {
                        case ERROR_SUCCESS:
                            Logger.Log("Msi::UninstallProduct()", Logger.Severity.INFORMATION, "Uninstall success", null);
                            break;
                        case ERROR_SUCCESS_REBOOT_REQUIRED:
                            Logger.Log("Msi::UninstallProduct()", Logger.Severity.INFORMATION, "Uninstall success", null);
                            Logger.Log("Msi::UninstallProduct()", Logger.Severity.INFORMATION, "Restart required", null);
                            exitCode = uiReturn;
                            // Lets callers learn from the static flag that a restart is pending,
                            // in the same way Install does.
                            bSystemRebootRequired = true;
                            break;
                        default: //Anything other than ERROR_SUCCESS
                            Logger.Log("Msi::UninstallProduct()", Logger.Severity.ERROR, "MsiInstallProduct() reurned error", null);
                            Logger.Log("Msi::UninstallProduct()", Logger.Severity.ERROR, String.Format("MSI Install Error Code: {0}", uiReturn), null);
                            break;
                    }
                    exitCode = uiReturn;
                }
                else
                {
                    Logger.Log("Msi::UninstallProduct()", Logger.Severity.ERROR, "package returned by CachedInstaller(upgradeCode) is NULL or empty", null);
                }
            }
            catch (Exception e)
            {
                Logger.Log("Msi::UninstallProduct", Logger.Severity.ERROR, "Exception thrown!", e);
                Logger.Log("Msi::UninstallProduct", Logger.Severity.ERROR, String.Format("GetLastWin32Error: {0}", Marshal.GetLastWin32Error()), null);
            }

            Logger.Log("Msi::UninstallProduct", Logger.Severity.INFORMATION, "Exiting method", null);

        }

        /// <summary>
        /// Pulls the numbers out of text shaped like "1: 0 2: 1500 3: 0 4: 1 ". Each match such as
        /// "2: 1500 " is cut two characters after the colon and trimmed, giving 1500. That message
        /// fills results with [0, 1500, 0, 1]. Null arguments throw.
        /// </summary>
        public static void ParseProgressString(string s, ref int[] results)
        {
            if ((s == null) || (results == null))
                throw new ArgumentNullException();

            System.Text.RegularExpressions.Regex regex_for_message_type = new System.Text.RegularExpressions.Regex(@"\d:\s?\w+\s");
            System.Text.RegularExpressions.MatchCollection matches = regex_for_message_type.Matches(s);
            // When there are more matches than slots, nothing is parsed and results keeps its
            // earlier contents.
            if (matches.Count <= results.Length)
            {
                int i = 0;
                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    string temp = match.Value.Substring(match.Value.IndexOf(":") + 2).Trim();
                    // A value that fails to parse stores 0 in its slot.
                    Int32.TryParse(temp, out results[i]);
                    i++;
                }
            }
        }

        #region Constants and enums

        // MSI INSTALLUILEVEL constants from msidefs.h
        public const int INSTALLUILEVEL_NOCHANGE = 0; // UI level is unchanged
        public const int INSTALLUILEVEL_DEFAULT = 1; // default UI is used
        public const int INSTALLUILEVEL_NONE = 2; // completely silent installation
        public const int INSTALLUILEVEL_BASIC = 3; // simple progress and error handling
        public const int INSTALLUILEVEL_REDUCED = 4; // authored UI, wizard dialogs suppressed
        public const int INSTALLUILEVEL_FULL = 5; // authored UI with wizards, progress, errors
        public const int INSTALLUILEVEL_ENDDIALOG = 128;
        public const int INSTALLUILEVEL_PROGRESSONLY = 64;
        public const int INSTALLUILEVEL_HIDECANCEL = 32;
        public const int INSTALLUILEVEL_SOURCERESONLY = 256;
        public const int INSTALLUILEVEL_UACONLY = 512;

        /// <summary>
        /// 256 | 2 = 258: a silent install that may still show the source resolution dialog.
        /// </summary>
        public const int OurQuietInstallUILevel = INSTALLUILEVEL_SOURCERESONLY | INSTALLUILEVEL_NONE;


        // MSI INSTALLLOGMODE constants from msidefs.h
        [FlagsAttribute]
        public enum MsiInstallLogMode : uint
        {
            None = 0,
            /// <summary>
            /// Each flag is 1 shifted by the message type's high byte. Error is 0x01000000 &gt;&gt;
            /// 24 = 1, giving 2; Progress is 0x0A000000 &gt;&gt; 24 = 10, giving 1024.
            /// </summary>
            FatalExit = (1 << (int)((long)MsiInstallMessage.FatalExit >> 24)),
            Error = (1 << (int)((long)MsiInstallMessage.Error >> 24)),
            Warning = (1 << (int)((long)MsiInstallMessage.Warning >> 24)),
            User = (1 << (int)((long)MsiInstallMessage.User >> 24)),
            Info = (1 << (int)((long)MsiInstallMessage.Info >> 24)),
            ResolveSource = (1 << (int)((long)MsiInstallMessage.ResolveSource >> 24)),
            OutOfDiskSpace = (1 << (int)((long)MsiInstallMessage.OutOfDiskSpace >> 24)),
            ActionStart = (1 << (int)((long)MsiInstallMessage.ActionStart >> 24)),
            ActionData = (1 << (int)((long)MsiInstallMessage.ActionData >> 24)),
            CommonData = (1 << (int)((long)MsiInstallMessage.CommonData >> 24)),
            PropertyDump = (1 << (int)((long)MsiInstallMessage.Progress >> 24)), // log only
            Verbose = (1 << (int)((long)MsiInstallMessage.Initialize >> 24)), // log only
            ExtraDebug = (1 << (int)((long)MsiInstallMessage.Terminate >> 24)), // log only
            Progress = (1 << (int)((long)MsiInstallMessage.Progress >> 24)), // external handler only
            Initialize = (1 << (int)((long)MsiInstallMessage.Initialize >> 24)), // external handler only
            Terminate = (1 << (int)((long)MsiInstallMessage.Terminate >> 24)), // external handler only
            ShowDialog = (1 << (int)((long)MsiInstallMessage.ShowDialog >> 24)), // external handler only
            /// <summary>
            /// Passed as the filter to MsiSetExternalUI, so only these message types reach the
            /// registered handler; Info, FilesInUse, ResolveSource, OutOfDiskSpace, Initialize and
            /// Terminate are left out.
            /// </summary>
            ExternalUI = (MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error | MsiInstallLogMode.Warning | MsiInstallLogMode.User |
                      MsiInstallLogMode.ActionStart | MsiInstallLogMode.ActionData | MsiInstallLogMode.CommonData |
                      MsiInstallLogMode.Progress | MsiInstallLogMode.ShowDialog),
        }

        // MSI INSTALLMESSAGE constants from msidefs.h
        internal enum MsiInstallMessage : long
        {
            FatalExit = 0x00000000,
            Error = 0x01000000,
            Warning = 0x02000000,
            User = 0x03000000,
            Info = 0x04000000,
            FilesInUse = 0x05000000,
            ResolveSource = 0x06000000,
            OutOfDiskSpace = 0x07000000,
            ActionStart = 0x08000000,
            ActionData = 0x09000000,
            Progress = 0x0A000000,
            CommonData = 0x0B000000,
            Initialize = 0x0C000000,
            Terminate = 0x0D000000,
            ShowDialog = 0x0E000000
        }

        /// <summary>
        /// Returning this from the external UI handler tells the installer to cancel.
        /// </summary>
        public const int IDCANCEL = 2; // return value from callback; from winuser.h
        /// <summary>
        /// For example, 0x0A00001F &amp; 0xFF000000 = 0x0A000000.
        /// </summary>
        public const uint MessageTypeMask = 0xFF000000u; // removes flags from messages (low 24 bits are still used on messages that have numeric flags in them, see msiquery.h)

        #endregion
        //Defined as a delegate

        public delegate int MsiInstallUIHandler(IntPtr context, uint messageType,
           [MarshalAs(UnmanagedType.LPWStr)] string message);

    }
}
