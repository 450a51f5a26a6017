/*
 * Appends formatted log lines to a text file named from the configuration's FileNameBase, starting
 * a new numbered file once the current one passes the size limit. Log filters by the configured
 * switch and severity and formats the line. Write serializes file access across threads with a
 * single-slot semaphore. Logging never throws to the caller.
 */
using NordaDex.Core.Logging;
using System;
using System.Threading;
using System.IO;

namespace NordaDex.Common.Logging
{
    public class TextFileLogger : ILogger
    {
        private readonly IFileLoggerConfiguration loggerConfiguration;

        private readonly Semaphore writeSemaphore;

        private int rolloverCount = 0;
        private string logFilePath;

        public TextFileLogger(IFileLoggerConfiguration loggerConfiguration)
        {
            this.loggerConfiguration = loggerConfiguration;
            writeSemaphore = new Semaphore(1, 1);
            logFilePath = GenerateLogFilepath();
        }

        public void Log(LogSeverity severity, string message)
        {
            try
            {
                // An entry is written only when its severity is at least the configured level; a
                // configured level greater than the entry's drops it.
                if (!loggerConfiguration.IsEnabled || loggerConfiguration.LogSeverity > severity)
                {
                    return;
                }

                var log = string.Format(loggerConfiguration.LogFormat, 
                    severity, 
                    DateTime.Now.ToString("HH:mm:ss.fff"), 
                    message);

                Write(log);
            }
            catch
            {
            }
        }

        #region private
        private void Write(string log)
        {
            try
            {
                writeSemaphore.WaitOne();

                FileInfo logFileInfo = new FileInfo(logFilePath);
                if (!Directory.Exists(logFileInfo.DirectoryName))
                {
                    Directory.CreateDirectory(logFileInfo.DirectoryName);
                }

                // The size check runs before writing, so a file can exceed LogMaxSize by its last
                // entry; e.g. after file _1 passes 1 MiB, rolloverCount becomes 1 and writes go to
                // _2.
                if ((logFileInfo.Exists) && (logFileInfo.Length > loggerConfiguration.LogMaxSize))
                {
                    rolloverCount++;
                    logFilePath = GenerateLogFilepath();
                }

                using (StreamWriter sw = File.AppendText(logFilePath))
                {
                    sw.WriteLine(log);
                }
            }
            finally
            {
                writeSemaphore.Release();
            }
        }

        private string GenerateLogFilepath()
        {
            return string.Format(this.loggerConfiguration.FileNameBase, rolloverCount + 1);
        }
        #endregion
    }
}
