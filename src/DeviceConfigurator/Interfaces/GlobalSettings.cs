/*
 * Holds process-wide switches for logging, verbose configuration output and diagnostic visibility
 * behind one lazily created instance. Each specific log flag reads true only while the master
 * AllLogsOn switch is also on, so enabling a log needs both setters. ParseParameters can only turn
 * the verbose and diagnostic flags on from command-line arguments and never clears them.
 */
using System.Linq;

namespace DeviceConfigurator.Interfaces
{
    /// <summary>
    /// Application-wide settings
    /// </summary>
    public class GlobalSettings
    {
        #region Fields

        private static  GlobalSettings _instance;
        private bool _errorLogsOn;
        private bool _dataLogsOn;
        private bool _allLogsOn;
        private bool _holderLogsOn;
        private bool _registerReadLogsOn;
        private bool _verboseConfFile;
        private bool _diagnosticVisible;

        /// <summary>
        /// Singleton Instance
        /// </summary>
        public static GlobalSettings Instance
        {
            // Built on first access; every later read returns that same object.
            get { return _instance ?? (_instance = new GlobalSettings()); }
        }

        #endregion
       
        #region Ctor

        private GlobalSettings()
        {
            // All log flags start off, while _verboseConfFile and _diagnosticVisible keep their
            // default false.
            AllLogsOn = false;
            DataLogsOn = false;
            HolderLogsOn = false;
            ErrorLogsOn = false;
            RegisterReadLogsOn = false;
        }

        #endregion


        #region Log control

        /// <summary>
        /// Is data logging on ?
        /// </summary>
        public bool DataLogsOn
        {
            // With DataLogsOn set true and AllLogsOn false, this reads false. It reads true once
            // AllLogsOn is set, because the stored flag is kept apart from the master switch and
            // survives it being toggled.
            get { return (_allLogsOn && _dataLogsOn); }
            set { _dataLogsOn = value; }
        }

        /// <summary>
        /// Are logs on ?
        /// </summary>
        public bool AllLogsOn
        {
            get { return _allLogsOn; }
            set { _allLogsOn = value; }
        }

        /// <summary>
        /// Is Holder logging on ?
        /// </summary>
        public bool HolderLogsOn
        {
            get { return (_allLogsOn && _holderLogsOn); }
            set { _holderLogsOn = value; }
        }

        /// <summary>
        /// Are error logs on ?
        /// </summary>
        public bool ErrorLogsOn
        {
            get { return (_allLogsOn && _errorLogsOn); }
            set { _errorLogsOn = value; }
        }

        /// <summary>
        /// Are read logs on ?
        /// </summary>
        public bool RegisterReadLogsOn
        {
            get { return (_allLogsOn && _registerReadLogsOn); }
            set { _registerReadLogsOn = value; }
        }



        /// <summary>
        /// Write down verbose conf file
        /// </summary>
        public bool VerboseConfFile
        {
            get { return _verboseConfFile; }
            set { _verboseConfFile = value; }
        }

        /// <summary>
        /// Diagnostic visibility
        /// </summary>
        public bool DiagnosticVisible
        {
            get { return _diagnosticVisible; }
            set { _diagnosticVisible = value; }
        }


        public void ParseParameters(string[] Args)
        {
            // Each argument is matched exactly and case-sensitively. Unknown arguments are
            // ignored, and a repeated one just sets the same flag again.
            Args.ToList().ForEach(a=>
            {
                switch (a)
                {
                    case "-verboseConf":VerboseConfFile = true; break;
                    case "-diagnosticMode": DiagnosticVisible = true; break;
                }
            });
        }




        #endregion

    }
}
