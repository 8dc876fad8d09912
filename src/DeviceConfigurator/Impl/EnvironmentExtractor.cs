/*
 * Builds the full path of the configuration file. It first checks under the current directory. If
 * the file is not there, it walks each `PATH` entry, takes that entry's parent directory plus
 * `PulsarConfDir`, and uses the first candidate that holds the file. When nothing is found it
 * shows a message box, but it still returns the path under the current directory.
 * `VerboseConfFile` makes it show each candidate and the match as it searches.
 */
using System;
using DeviceConfigurator.Interfaces;
using System.IO;
using System.Windows;

namespace DeviceConfigurator.Impl
{
    internal class EnvironmentExtractor
    {
        public string FindConfigurationFile()
        {
            string workDir = Directory.GetCurrentDirectory();
            // The relative path starts with a separator so that it can be appended directly to a
            // directory.
            string relativeConfPath = string.Format("{0}{1}{2}{3}", Path.DirectorySeparatorChar, Enums.Keys.ConfFiledir, Path.DirectorySeparatorChar, Enums.Keys.ConfFileName);
            string message = "Nie znaleziono pliku konfiguracyjnego";
            if (!File.Exists(workDir + relativeConfPath))
            {
                bool found = false;
                // A missing `PATH` variable is treated as empty. Entries are split on ';', and
                // blank ones are skipped.
                foreach (var item in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                {
                    var value = item.Trim();
                    if (value == string.Empty) continue;

                    // `GetDirectoryName` drops the last segment of the entry, so an entry such as
                    // `C:\Tools\bin` leads the search to `C:\Tools`.
                    var potentialDir = Path.GetDirectoryName(value);
                    if (GlobalSettings.Instance.VerboseConfFile)
                        MessageBox.Show(potentialDir, "Tymczasowa");
                    var potentialConfPath = potentialDir + string.Format("{0}{1}",Path.DirectorySeparatorChar, Enums.Keys.PulsarConfDir);
                    var fullPath = string.Format("{0}{1}{2}", potentialConfPath, Path.DirectorySeparatorChar, relativeConfPath);
                    if (Directory.Exists(potentialConfPath) && File.Exists(fullPath))
                    {
                        if (GlobalSettings.Instance.VerboseConfFile)
                            MessageBox.Show(fullPath, "Znaleziono");
                        // Only the directory is kept; the returned path appends `relativeConfPath`
                        // to it again.
                        workDir = potentialConfPath;
                        found = true;
                        break;
                    }
                }
                // Failing the search only informs the user. The caller still receives a path that
                // may not exist.
                if (!found) MessageBox.Show(message, "Konfiguracja");
            }
            return workDir + relativeConfPath;
        }
    }
}
