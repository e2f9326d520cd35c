/*
 * Starts the application. It logs the file version, the Windows release and bitness, then sets up
 * WinForms rendering and the handlers for unhandled exceptions. It loads the shared strings,
 * builds four forms into GlobalData and runs the message loop on frm2 until that form closes. The
 * rendering and exception-mode settings are made before any form is created, because WinForms
 * accepts them only before the first window exists.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Forms;
using WDMyCloudOnboarder.InstallSoftware;

namespace WDMyCloudOnboarder
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Reading Version loads the FileVersion resource of the running executable.
            Logger.Log("Main()", Logger.Severity.INFORMATION, "Version: " + Version, null);
            Logger.Log("Main()", Logger.Severity.INFORMATION, "AppInternalBuildNumber: #25", null);

            try
            {
                //Check and log Windows OS
                DetermineWindowsOS();

                //Check and log if OS is 64 or 32 bit
                if (Is64BitOS())
                    Logger.Log("Main()", Logger.Severity.INFORMATION, "64 bit Windows detected", null);
                else
                    Logger.Log("Main()", Logger.Severity.INFORMATION, "32 bit Windows detected", null);
                
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                
                // The domain-wide handler only logs; an exception on a non-UI thread still ends
                // the process after it runs.
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(UIThreadException);

                // With CatchException, exceptions on the UI thread go to UIThreadException and the
                // message loop keeps running instead of the process closing.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

                GlobalData.LoadStrings();

                GlobalData.frm2 = new Form2();
                GlobalData.frm3 = new Form3();                
                GlobalData.frm4 = new Form4();
                GlobalData.frm5 = new Form5();

                // Blocks until frm2 closes; the other forms already exist so that code can reach
                // them through GlobalData.
                Application.Run(GlobalData.frm2);


            }
            catch (Exception e)
            {
                // Catches failures during startup before the loop; UI-thread exceptions inside the
                // loop go to UIThreadException instead.
                Logger.Log("Main()", Logger.Severity.ERROR, "Top level exception caught:", e);
            }
        }

        static public string Version
        {
            get
            {
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                return version.FileVersion; 
            }
        }

        static void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject is typed as object, so the cast throws if something other than
                // an Exception was thrown; that case is logged by the catch.
                Exception err = (Exception)e.ExceptionObject;
                Logger.Log("Main()", Logger.Severity.ERROR, "Unhandled non-UI thread exception:", err);
            }
            catch (Exception excpt)
            {
                Logger.Log("Main.CurrentDomain_UnhandledException", Logger.Severity.ERROR, "Unhandled exception:", excpt);
            }
            
        }

        static void UIThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            try
            {
                Exception err = e.Exception;
                Logger.Log("Main()", Logger.Severity.ERROR, "Unhandled UI thread exception:", err);
            }
            catch (Exception excpt)
            {
                Logger.Log("Main.UIThreadException", Logger.Severity.ERROR, "Unhandled exception:", excpt);
            }
      }

        /// <summary>
        /// Looks for a SysWOW64 folder beside the system folder, for example C:\Windows\System32
        /// gives C:\Windows\SysWOW64. That folder exists only on 64-bit Windows, so the answer does
        /// not depend on whether this process itself runs as 32-bit or 64-bit.
        /// </summary>
        static private bool Is64BitOS()
        {
            string systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System);
            if (systemPath.Length == 0) return false; // Mono off Windows has no system folder
            string sysWow64Path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(systemPath), "SysWOW64");
            return System.IO.Directory.Exists(sysWow64Path);
        }

        /// <summary>
        /// Logs a release name from the reported major.minor version: 6.1 logs Windows 7, and 6.4
        /// or any major above 6, such as 10.0, logs "Newer than Windows 8.1". Versions below 5.0
        /// log as unknown, and non-NT platforms log an error.
        /// </summary>
        static private void DetermineWindowsOS()
        {
            if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
            {
                int majVer = System.Environment.OSVersion.Version.Major;
                int minVer = System.Environment.OSVersion.Version.Minor;

                if (majVer == 5 && minVer == 0) //Windows 2000
                {
                    Logger.Log("DetermineWindowsOS()", Logger.Severity.INFORMATION, "Windows 2000 detected", null);
                    return;
                }
                else if ((majVer == 5 && minVer > 0)) //Windows XP
                {
                    Logger.Log("DetermineWindowsOS()", Logger.Severity.INFORMATION, "Windows XP detected", null);
                    return;
                }
                else if (majVer == 6 && minVer == 0)//Windows Vista
                {
                    Logger.Log("DetermineWindowsOS()", Logger.Severity.INFORMATION, "Windows Vista detected", null);
                    return;
                }
                else if (majVer == 6 && minVer == 1) //Windows 7
                {
                    Logger.Log("DetermineWindowsOS()", Logger.Severity.INFORMATION, "Windows 7 detected", null);
                    return;
                }
                else if (majVer == 6 && minVer == 2) //Windows 8
                {
                    Logger.Log("DetermineWindowsOS()", Logger.Severity.INFORMATION, "Windows 8 detected", null);
                    return;
                }
                else if (majVer == 6 && minVer == 3)//Windows 8.1
                {
                    Logger.Log("DetermineWindowsOS()", Logger.Severity.INFORMATION, "Windows 8.1 detected", null);
                    return;
                } 
                else if ((majVer == 6 && minVer > 3)) //Theoretically e would support something like 6.4, 6.5, 6.6, 6.7, 6.8....
                {
                    Logger.Log("DetermineWindowsOS()", Logger.Severity.INFORMATION, "Newer than Windows 8.1 detected", null);
                    return;
                }
                else if (majVer > 6) //Windows 10 should be 7.0
                {
                    Logger.Log("DetermineWindowsOS()", Logger.Severity.INFORMATION, "Newer than Windows 8.1 detected", null);
                    return;
                }
                //Unknown Windows OS
                Logger.Log("DetermineWindowsOS()", Logger.Severity.ERROR, "Unknown Windows OS", null);
                return;
            }
            Logger.Log("DetermineWindowsOS()", Logger.Severity.ERROR, "Platform != PlatformID.Win32NT", null);
        }
    }
}
