/*
 * Appends version-tagged, timestamped lines to a per-day file in the log folder, filtered by the
 * configured level, and can delete old files. The constructor checks the level once and writes an
 * error line unless it is ERROR, INFO, DEBUG or OFF. Log then writes only ERROR lines at ERROR,
 * ERROR and INFO at INFO, and everything at DEBUG. It writes nothing at OFF or at an unrecognised
 * level.
 */
namespace SyncAD.Core
{
    using System;
    using System.IO;

    internal class Logger
    {
        private readonly string logFolder;

        private readonly string DELETE_OLDER_THAN_DAYS;

        private readonly string VERSION;

        private readonly string LOGGER_LEVEL;

        public Logger(string logFolder, string DELETE_OLDER_THAN_DAYS, string VERSION, string LOGGER_LEVEL)
        {
            this.logFolder = logFolder;
            this.DELETE_OLDER_THAN_DAYS = DELETE_OLDER_THAN_DAYS;
            this.VERSION = VERSION;
            this.LOGGER_LEVEL = LOGGER_LEVEL;

            this.MessageLoggerlevel();
        }

        public void Log(string logType, string textToLog, int counter = 0)
        {
            try
            {
                // logFolder is joined without a separator, so it must end with one; the name
                // follows log-yyyy-MM-dd.log for the current local date, so writing rolls to a new
                // file each day.
                var file = this.logFolder + @"log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";

                // && binds tighter than ||, so this reads as three alternatives; a DEBUG call at
                // level INFO matches none and is skipped.
                if (this.LOGGER_LEVEL == "ERROR" && logType == "ERROR" ||
                    this.LOGGER_LEVEL == "INFO" && (logType == "ERROR" || logType == "INFO") || this.LOGGER_LEVEL == "DEBUG")
                {
                    using (StreamWriter streamWriter = new StreamWriter(file, true))
                    {
                        streamWriter.WriteLine("V." + this.VERSION + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") +
                                               "[" + logType + "]: " + textToLog);
                        streamWriter.Close();
                    }
                }
            }
            catch (IOException)
            {
                // An IOException, for example while another writer holds the file, triggers a
                // recursive retry; the counter limits it to ten extra attempts, after which the
                // line is dropped.
                if (counter < 10)
                {
                    this.Log(logType, textToLog, counter + 1);
                }
            }
        }

        public void DeleteOlder()
        {
            foreach (string currentFile in Directory.GetFiles(this.logFolder))
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(currentFile);
                // The setting is parsed for every file; with "7", any file in the folder created
                // more than seven days before now is deleted, whatever its name.
                if (fi.CreationTime < DateTime.Now.AddDays(-int.Parse(this.DELETE_OLDER_THAN_DAYS)))
                {
                    fi.Delete();
                }
            }
        }

        private void MessageLoggerlevel()
        {
            var file = this.logFolder + @"log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            if (this.LOGGER_LEVEL != "ERROR" && this.LOGGER_LEVEL != "INFO" && this.LOGGER_LEVEL != "DEBUG" &&
                this.LOGGER_LEVEL != "OFF")
            {
                using (StreamWriter streamWriter = new StreamWriter(file, true))
                {
                    streamWriter.WriteLine("V." + this.VERSION + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + " [ERROR]: The attribute \"LOGGER_LEVEL\" in the .config is not valid");
                    streamWriter.Close();
                }
            }
        }
    }
}
