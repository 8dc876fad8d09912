/*
 * Works out a culture name from the files in a configuration directory. It uses the name, without
 * extension, of the first `*.lang` file there, or "pl" when there is none. `ConfPath` must be set
 * before `ExtractCulture` is called.
 */
using System;
using System.IO;
using System.Linq;

namespace DeviceConfigurator.Impl
{
    internal class CurrentCultureExtractor
    {
        private static string LANG_FILE_NAME_PATTERN = "*.lang";

        private string _confPath;
        public string ConfPath
        {
            get
            {
                return _confPath;
            }
            set
            {
                _confPath = value;
            }
        }

        public string ExtractCulture()
        {
            if (string.IsNullOrEmpty(ConfPath))
            {
                // This throws for an empty path as well as for a null one.
                throw new ArgumentNullException();
            }

            string culture = "pl";

            string searchPattern = LANG_FILE_NAME_PATTERN;

            string[] langFiles = Directory.GetFiles(String.Format("{0}{1}", ConfPath, Path.DirectorySeparatorChar), searchPattern);

            if (langFiles.Any())
            {
                // For example, "en.lang" gives "en". `Directory.GetFiles` returns files in no
                // guaranteed order, so with several `.lang` files the file that wins depends on
                // the file system.
                culture = Path.GetFileNameWithoutExtension(langFiles.FirstOrDefault());

            }
            return culture;
        }
    }
}
