/*
 * Tests MBLocale against the TMX shipped as a resource, the false result for a missing disk file,
 * the override by a Strings.tmx beside the exe, and the mapping of culture names.
 */
using System.IO;
using Xunit;

namespace WDMyCloudOnboarder.Tests
{
    public class LocaleTests
    {
        [Fact]
        public void ShippedStringsGiveGermanAndEnglishAndFallBackToEnglish()
        {
            MBLocale locale = new MBLocale();

            Assert.True(locale.ReadTMXFromResource("WDMyCloudOnboarder.Strings.tmx"));
            // The language goes through GetCultureName and ToUpper, as GlobalData.Language does.
            Assert.Equal("Abbrechen", locale.LookUpString("Cancel", MBLocale.GetCultureName("de-CH").ToUpper()));
            Assert.Equal("Cancel", locale.LookUpString("Cancel", "EN-US"));
            // A language with no variant in the file falls back to the English text.
            Assert.Equal("Cancel", locale.LookUpString("Cancel", "FR-FR"));
            // An unknown id gives an empty string, not null.
            Assert.Equal("", locale.LookUpString("NoSuchString", "DE-DE"));
        }

        [Fact]
        public void ReadTMXFromDiskOnMissingFileGivesFalse()
        {
            // This false result is what sends GlobalData.LoadStrings to the shipped resource.
            Assert.False(new MBLocale().ReadTMXFromDisk(Path.Combine(Path.GetTempPath(), "no-such-file.tmx")));
        }

        [Fact]
        public void StringsBesideExeReplaceShippedOnes()
        {
            string beside = Path.Combine(GlobalData.ExeFolder, "Strings.tmx");
            File.WriteAllLines(beside, new[] { "<body>", "<tu tuid=\"Cancel\">", "<tuv xml:lang=\"EN-US\">", "<seg>Stop</seg>", "</tuv>", "</tu>", "</body>" });
            try
            {
                GlobalData.LoadStrings();
                Assert.Equal("Stop", GlobalData.Locale.LookUpString("Cancel", "EN-US"));
            }
            finally
            {
                // The file is deleted even on failure, since a file left beside the exe would
                // replace the shipped strings in every later LoadStrings call.
                File.Delete(beside);
            }
        }

        [Fact]
        public void GetCultureNameCases()
        {
            Assert.Equal("de-DE", MBLocale.GetCultureName("de-AT"));
            Assert.Equal("nb-NO", MBLocale.GetCultureName("nn-NO"));
            Assert.Equal("zh-TW", MBLocale.GetCultureName("zh-HK"));
            Assert.Equal("zh-CN", MBLocale.GetCultureName("zh-SG"));
            Assert.Equal("ja-JP", MBLocale.GetCultureName("ja-JP"));
            Assert.Equal("en-US", MBLocale.GetCultureName("xx-YY"));
            Assert.Equal("en", MBLocale.GetCultureName("en"));
        }
    }
}
