using System.Collections.Generic;
using System.IO;
using System.Reflection;
using WelreLio.Sys.Logging;

namespace WelreLio.Core
{
    public class NamingHelper
    {
        static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.NamingHelper");

        static List<string> stopWords = null;

        public static string ValidateName(string testName)
        {
            testName = testName.Replace('\n', ' ');
            testName = testName.Replace('\t', ' ');
            testName = testName.Trim();

            if (testName.Length > 1024) {
                logger.Warn("Proposed name exceeded max length. Frontend should have caught this.");
                testName = testName.Substring(0, 1024);
            }

            return testName;
        }

        public static string ClipName(string name, int maxLength, bool isFile)
        {
            if (isFile) {
                // clip at max length, keeping the extension
                string ext = Path.GetExtension(name);
                if (ext != null && ext.Length > 0) {
                    return name.Substring(0, maxLength - ext.Length) + ext;
                } else {
                    return name.Substring(0, maxLength);
                }
            } else {
                return name.Substring(0, maxLength);
            }
        }

        public static string AutoCapitalize(string testName)
        {
            // See if the user has capitalized anything. If not, we'll do some processing.
            if (testName.ToLower().Equals(testName)) {
                // Split on spaces. We expect the final word to be capitalized
                // because we don't handle punctuation.
                string[] words = testName.Split(' ');

                if (stopWords == null) {
                    stopWords = new List<string>();
                    string line = "";

                    Assembly assembly = Assembly.GetExecutingAssembly();
                    foreach (string resourceName in assembly.GetManifestResourceNames()) {
                        if (resourceName.EndsWith("StopWords.txt")) {
                            using (Stream stream = assembly.GetManifestResourceStream(resourceName)) {
                                if (stream != null) {
                                    using (var reader = new StreamReader(stream)) {
                                        line = reader.ReadToEnd();
                                    }
                                }
                            }
                            if (line != "") {
                                break;
                            }
                        }
                    }

                    var stopWordLines = line.Split(new char[] {'\n'}, System.StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < stopWordLines.Length; ++i) {
                        stopWordLines[i] = stopWordLines[i].Trim();
                    }
                    foreach (string stopWordLine in stopWordLines) {
                        if (string.IsNullOrWhiteSpace(stopWordLine) || stopWordLine.StartsWith("##")) {
                            continue;
                        }

                        stopWords.AddRange(stopWordLine.Split(new char[] {' '}, System.StringSplitOptions.RemoveEmptyEntries));
                    }
                }

                string newName = "";

                for (int i = 0; i < words.Length; ++i) {
                    string word = words[i];
                    bool isStopWord = false;

                    // We don't treat the first or last words as stop words so that articles can
                    // be the first word in a name.
                    if (i != 0 && i < words.Length - 1) {
                        for (int k = 0; k < stopWords.Count; ++k) {
                            if (stopWords[k].Equals(word)) {
                                isStopWord = true;
                                break;
                            }
                        }
                    }

                    if (word.Length > 0) {
                        if (!isStopWord) {
                            // Capitalize the first character. Use the ToUpper() method to handle locales.
                            char firstChar = char.ToUpper(word[0]);
                            word = firstChar + word.Substring(1);
                        }
                        newName = newName + word + " ";
                    }
                }

                testName = newName.Trim();
            }

            return testName;
        }
    }
}
