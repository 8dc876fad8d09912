/*
 * Looks for a file named `Eula.rtf` directly inside a configuration directory and returns its full
 * path, or an empty string when it is absent. The directory comes from the constructor or the
 * property, and it must be set before `ExtractEulaPath` is called.
 */
using System;
using System.IO;
using System.Linq;

namespace DeviceConfigurator.Impl
{
    class EulaFileExtractor
    {
        public EulaFileExtractor(String confDirectoryPath)
        {
            ConfDirectoryPath = confDirectoryPath;
        }

        public EulaFileExtractor()
        {
        }

        private string _confDirectoryPath;
        public string ConfDirectoryPath
        {
            get
            {
                return _confDirectoryPath;
            }
            set
            {
                _confDirectoryPath = value;
            }
        }

        public string ExtractEulaPath() {

            if (string.IsNullOrEmpty(ConfDirectoryPath))
            {
                // A null or empty directory throws here, before any file system access.
                throw new InvalidDataException("ConfDirectoryPath nie może być pusty");
            }

            string eulaPath = string.Empty;

            string searchPattern = "Eula.rtf";

            // The pattern has no wildcards, so it matches only that one name. A directory that
            // does not exist makes `GetFiles` throw rather than return empty.
            string[] langFiles = Directory.GetFiles(String.Format("{0}{1}", ConfDirectoryPath, Path.DirectorySeparatorChar), searchPattern);

            if (langFiles.Any())
            {
                eulaPath = langFiles.FirstOrDefault();
            }

            // An empty string here means the directory exists but holds no such file.
            return eulaPath;
        }
    }
}
