/*
 * Loads translations from a TMX file on disk or from an embedded resource and serves them by
 * string id and culture. Both readers pass a StreamReader to ProcessTMX, which walks the text line
 * by line. It expects each tu, tuv and seg element on its own line, with the seg on the line after
 * its tuv. The result is a fresh table of string id to culture to text, and LookUpString reads it
 * with a fallback to the "EN-US" entry. A table must be loaded before lookups; until then lookups
 * log an error and return "". GetCultureName maps any culture name onto one of the cultures it
 * lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using WDMyCloudOnboarder.InstallSoftware;

namespace WDMyCloudOnboarder
{
    class MBLocale
    {
        /// <summary>
        /// Replaced wholesale on each ProcessTMX call, so only the last file read is kept.
        /// </summary>
        Dictionary<string, Dictionary<string, string>> _localItems;

        /// <summary>
        /// Returns false only when opening the file throws; ProcessTMX catches its own parse
        /// errors, so a malformed file still returns true.
        /// </summary>
        public bool ReadTMXFromDisk(string tmxFileName)
        {
            bool ret = true;

            Logger.Log("MBLocale:ReadTMXFromDisk", Logger.Severity.INFORMATION, "Entering method", null);

            try
            {
                using (System.IO.StreamReader sr = new StreamReader(tmxFileName))
                {
                    if (sr != null)
                    {
                        ProcessTMX(sr);
                    }
                }
            }
            catch (Exception excpt)
            {
                Logger.Log("MBLocale:ReadTMXFromDisk", Logger.Severity.ERROR, "Exception thrown: ", excpt);
                ret = false;
            }

            Logger.Log("MBLocale:ReadTMXFromDisk", Logger.Severity.INFORMATION, "Exiting method", null);

            return ret;
        }

        public bool ReadTMXFromResource(string resourceName)
        {
            bool ret = true;

            Logger.Log("MBLocale:ReadTMXFromResource", Logger.Severity.INFORMATION, "Entering method", null);

            try
            {
                Assembly a = this.GetType().Assembly;
                // GetManifestResourceStream returns null for an unknown resource name, and the
                // StreamReader constructor then throws; that exception is caught below and turns
                // into false.
                using (Stream strm = a.GetManifestResourceStream(resourceName))
                using (System.IO.StreamReader sr = new StreamReader(strm))
                {
                    if (sr != null)
                    {
                        ProcessTMX(sr);
                    }
                }
            }
            catch (Exception excpt)
            {
                Logger.Log("MBLocale:ReadTMXFromResource", Logger.Severity.ERROR, "Exception thrown: ", excpt);
                ret = false;
            }

            Logger.Log("MBLocale:ReadTMXFromResource", Logger.Severity.INFORMATION, "Exiting method", null);

            return ret;
        }

        private void ProcessTMX(StreamReader inputStreamReader)
        {
            Logger.Log("MBLocale:ProcessTMX", Logger.Severity.INFORMATION, "Entering method", null);

            try
            {
                string line = null;

                // Entries added before a parse error stay in the new table, so a failure leaves a
                // partial table rather than the previous one.
                _localItems = new Dictionary<string, Dictionary<string, string>>();

                // Parsing stops at the end of the stream or at the first line that contains
                // "</body>".
                while ((line = inputStreamReader.ReadLine()) != null && line.IndexOf("</body>") == -1)
                {
                    //Locate next occurrence of a tu string item.
                    if (line.IndexOf("<tu tuid=") > -1)
                    {
                        // The tuid is taken by stripping the markup, so the line <tu
                        // tuid="Next_Button"> yields Next_Button; any other attribute on that line
                        // would remain in the key.
                        string lookUpString = line.Replace("<tu tuid=\"", "").Replace("\">", "").Trim();
                        Dictionary<string, string> translations = new Dictionary<string, string>();

                        // Reads tuv entries until "</tu>" closes this unit.
                        while ((line = inputStreamReader.ReadLine()) != null && line.IndexOf("</tu>") == -1)
                        {
                            if (line.IndexOf("<tuv xml:lang=") > -1)
                            {
                                // The line <tuv xml:lang="fr-FR"> yields "fr-FR", and lookups must
                                // pass that exact text.
                                string cultureID = line.Replace("<tuv xml:lang=\"", "").Replace("\">", "").Trim();

                                //Advance to the next line to read the localized string.
                                line = inputStreamReader.ReadLine();

                                // If the tuv was the last line of the stream, line is null here;
                                // the resulting exception is caught and ends the whole parse.
                                if (line.IndexOf("<seg />") > -1)
                                {
                                    // An empty seg falls back to the string id itself as the
                                    // displayed text.
                                    translations.Add(cultureID, lookUpString);
                                }
                                else
                                {
                                    string result = line.Replace("<seg>", "").Replace("</seg>", "").Trim();
                                    // A second tuv with the same culture inside one unit makes Add
                                    // throw, which ends the parse.
                                    translations.Add(cultureID, result);
                                }
                            }
                        }

                        // A repeated tuid also makes Add throw and stops the parse at that unit.
                        _localItems.Add(lookUpString, translations);
                    }
                }
            }
            catch (Exception excpt)
            {
                Logger.Log("MBLocale:ProcessTMX", Logger.Severity.ERROR, "Exception thrown: ", excpt);
            }

            Logger.Log("MBLocale:ProcessTMX", Logger.Severity.INFORMATION, "Exiting method", null);
        }

        /// <summary>
        /// Returns "" when the table is missing or the id is unknown. When the id exists but the
        /// language is missing, it falls back to the "EN-US" entry, and to "" if that is missing
        /// too. Keys are compared with the dictionary's default case-sensitive comparer.
        /// </summary>
        public string LookUpString(string stringID, string lang)
        {
            string result = "";

            try
            {
                if (_localItems != null)
                {
                    Dictionary<string, string> translations = null;
                    _localItems.TryGetValue(stringID, out translations);

                    // TryGetValue sets result to null on a miss, and that null is what triggers
                    // the English fallback below.
                    if (translations != null)
                    {
                        //Looking for string in requested language.
                        translations.TryGetValue(lang, out result);

                        //String in requested language not found, looking for string in English.
                        if (result == null)
                        {
                            Logger.Log("MBLocale:LookUpString", Logger.Severity.ERROR, "String: " + stringID + " + lang:" + lang + " not found. Defaulting to English", null);
                            translations.TryGetValue("EN-US", out result);

                            if (result == null)
                            {
                                result = "";
                                Logger.Log("MBLocale:LookUpString", Logger.Severity.ERROR, "String: " + stringID + " + lang:" + lang + " in English not found. Defaulting to empty string.", null);
                            }
                        }
                    }
                    else
                    {
                        Logger.Log("MBLocale:LookUpString", Logger.Severity.ERROR, stringID + " not found.", null);
                    }
                }
                else
                {
                    Logger.Log("MBLocale:LookUpString", Logger.Severity.ERROR, "_localItems is NULL", null);
                }
            }
            catch (Exception excpt)
            {
                Logger.Log("MBLocale:LookUpString", Logger.Severity.ERROR, "Exception thrown: ", excpt);
            }

            return result;
        }

        /// <summary>
        /// Keys on the first three characters in lower case: "de-AT" becomes "de-DE", "zh-HK"
        /// becomes "zh-TW", "zh-SG" becomes "zh-CN", "ja-JP" is returned unchanged, and "en-GB" or
        /// any unlisted language becomes "en-US". A name shorter than three characters, or null,
        /// throws inside the try and is returned as given.
        /// </summary>
        static public string GetCultureName(string name)
        {
            string returnString = name;

            try
            {
                switch (returnString.Substring(0, 3).ToLower())
                {
                    case "de-":
                        returnString = "de-DE";
                        break;
                    case "es-":
                        returnString = "es-ES";
                        break;
                    case "fr-":
                        returnString = "fr-FR";
                        break;
                    case "it-":
                        returnString = "it-IT";
                        break;
                    // Both Norwegian written forms map to the single Bokmål culture.
                    case "nb-":
                    case "nn-":
                        returnString = "nb-NO";
                        break;
                    case "nl-":
                        returnString = "nl-NL";
                        break;
                    case "pt-":
                        returnString = "pt-BR";
                        break;
                    case "sv-":
                        returnString = "sv-SE";
                        break;
                    case "zh-":
                        if (returnString.StartsWith("zh-TW", StringComparison.CurrentCultureIgnoreCase) ||
                            returnString.StartsWith("zh-HK", StringComparison.CurrentCultureIgnoreCase) ||
                            returnString.StartsWith("zh-MO", StringComparison.CurrentCultureIgnoreCase))
                        {
                            returnString = "zh-TW";
                        }
                        else
                        {
                            returnString = "zh-CN";
                        }
                        break;
                    // These prefixes keep the caller's full name, for example "pt-PT" would not
                    // reach here but "ru-UA" stays "ru-UA".
                    case "cs-":
                    case "hu-":
                    case "ja-":
                    case "ko-":
                    case "pl-":
                    case "ru-":
                    case "tr-":
                        break;
                    default:
                        returnString = "en-US";
                        break;
                }
            }
            catch (Exception excpt)
            {
                Console.WriteLine(excpt.ToString());
            }

            return returnString;
        }

    }
}
