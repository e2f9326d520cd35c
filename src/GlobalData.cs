using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using WDMyCloudOnboarder.Properties;

namespace WDMyCloudOnboarder
{
    /// <summary>
    /// What the windows share: the windows themselves, the package beside the exe and what Form2
    /// read from it, and the interface strings in the user's language.
    /// </summary>
    static class GlobalData
    {
        public static Form2 frm2;
        public static Form3 frm3;
        public static Form4 frm4;
        public static Form5 frm5;

        public static readonly string ExeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// The package that Form2 reads and Form4 installs.
        /// </summary>
        public static readonly string PackagePath = Path.Combine(ExeFolder, "Setup.msi");

        // Read from the package by Form2. An empty UpgradeCode or a null PackageVersion means the
        // package could not be read, and a null InstalledVersion that no version is installed.
        public static string UpgradeCode;
        public static Version PackageVersion;
        public static Version InstalledVersion;

        /// <summary>
        /// The xml:lang of the strings to show, e.g. "DE-DE" for de-AT.
        /// </summary>
        public static readonly string Language = MBLocale.GetCultureName(CultureInfo.CurrentUICulture.Name).ToUpper();

        public static MBLocale Locale;

        /// <summary>
        /// Called once by Main, before the first window sets its texts. A Strings.tmx beside the
        /// exe replaces the one shipped in it.
        /// </summary>
        public static void LoadStrings()
        {
            Locale = new MBLocale();

            if (!Locale.ReadTMXFromDisk(Path.Combine(ExeFolder, "Strings.tmx")))
                Locale.ReadTMXFromResource("WDMyCloudOnboarder.Strings.tmx");
        }

        public static string GetString(string stringID)
        {
            return Locale.LookUpString(stringID, Language);
        }

        /// <summary>
        /// An older version is installed: Form4 removes it before installing the package.
        /// </summary>
        public static bool Upgrade
        {
            get { return (InstalledVersion != null) && (InstalledVersion < PackageVersion); }
        }

        #region Windows

        /// <summary>
        /// The frame and the heading that Form3, Form4 and Form5 share.
        /// </summary>
        public static void SetUpWizardWindow(Form form, string headingID)
        {
            form.Text = GetString("Setup");
            form.ClientSize = new Size(520, 340);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.BackgroundImage = Resources.BackgroundInstallerWD2goDektop;
            AddLabel(form, 24, 20, GetString(headingID)).Font = new Font(form.Font.FontFamily, 14f, FontStyle.Bold);
        }

        public static Label AddLabel(Form form, int x, int y, string text)
        {
            Label label = new Label { Text = text, Location = new Point(x, y), AutoSize = true, MaximumSize = new Size(496 - x, 0), BackColor = Color.Transparent };
            form.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// A button on the bottom row; slot 0 is the rightmost.
        /// </summary>
        public static Button AddButton(Form form, int slot, string textID)
        {
            Button button = new Button { Text = GetString(textID), Size = new Size(96, 28), Location = new Point(400 - 104 * slot, 292) };
            form.Controls.Add(button);
            return button;
        }

        #endregion Windows
    }
}
