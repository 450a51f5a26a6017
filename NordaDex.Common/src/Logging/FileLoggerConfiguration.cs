/*
 * Builds the settings the text file logger reads: whether logging is on, the minimum severity, the
 * entry format, the size limit and a per-run file name pattern. Enablement and severity are read
 * once from the machine-wide registry key in the constructor, so later registry changes take
 * effect only for a new instance.
 */
using NordaDex.Core.Ioc;
using NordaDex.Core.Logging;
using NordaDex.Core.Registry;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;

namespace NordaDex.Common.Logging
{
    public class FileLoggerConfiguration : IFileLoggerConfiguration
    {
        private readonly IRegistry registry;
        public FileLoggerConfiguration([PreferredParameterAttribute("x86")] IRegistry registry)
        {
            this.registry = registry;

            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.NORDADEX_SETTING_DIR, "Log");

            var nowDateTime = DateTime.Now.ToString("yy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);

            // FileNameBase keeps a literal {0} placeholder after the start-time stamp for the
            // rollover number that TextFileLogger fills in, so each run writes its own set of
            // files.
            this.FileNameBase = Path.Combine(root, $"log_{nowDateTime}" + "_{0}.log");

            InitLogEnable();
            InitLogSeverity();
        }

        public bool IsEnabled { get; private set; }
        public LogSeverity LogSeverity { get; private set; }
        public string LogFormat { get => "{0}\t\t{1}\t\t{2}"; }
        /// <summary>
        /// 1048576 bytes, that is 1 MiB.
        /// </summary>
        public long LogMaxSize { get => 1048576; }
        public string FileNameBase { get; }

        #region init
        private void InitLogEnable()
        {
            try
            {
                registry.Read(RegistryHive.LocalMachine, Constants.NORDADEX_REGISTRY_ROOT, "log", out bool enable);

                // A missing or non-boolean value reads as false, so logging stays off unless the
                // value parses as true.
                IsEnabled = enable;
            }
            catch
            {
                IsEnabled = false;
            }
        }

        private void InitLogSeverity()
        {
            try
            {
                const int defaultValue = (int)LogSeverity.Critical;
                // A missing or unparseable value falls back to Critical, but a read that throws
                // gives Information.
                int value = registry.Read(RegistryHive.LocalMachine, Constants.NORDADEX_REGISTRY_ROOT, "logseverity", out int severity) ? severity : defaultValue;
                LogSeverity = (LogSeverity)value;
            }
            catch
            {
                LogSeverity = LogSeverity.Information;
            }
        }
        #endregion
    }
}
