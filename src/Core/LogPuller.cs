/*
 * Handles a log request by zipping the installation's logs folder into an archive in tmp and
 * publishing it on the log-puller routing key. The archive bytes are sent as a hex string inside
 * JSON, along with the requesting element's ObjectID and product name. LogPuller first checks that
 * the archive name built from the product name is a plain file directly inside tmp. ZipPreparation
 * then replaces any earlier archive and returns its bytes, or an empty array if zipping fails.
 */
namespace SyncAD.Core
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using Model;
    using Newtonsoft.Json;

    internal class LogPuller
    {
        private readonly ConfigManager cm;

        private readonly RabbitManager rbMq;

        public LogPuller(ConfigManager cm, RabbitManager rbMq)
        {
            this.cm = cm;
            this.rbMq = rbMq;
        }

        public void LogPullerModuleMain(SyncParameters modelElement)
        {
            cm.logger.Log("DEBUG", "Start LogPullerModuleMain", 0);

            var productName = modelElement.ProductName;
            var elementObjectID = modelElement.ObjectID;
            // The product name comes from the incoming message, so it decides the file name; "X"
            // gives "XLogs.zip".
            var zipFileName = productName + "Logs.zip";
            var logPathFile = cm.INSTALLATION_PATH + @"\logs";
            var tmpPath = cm.INSTALLATION_PATH + @"\tmp\";
            var zipPathFile = tmpPath + zipFileName;
            // A name that is invalid or would leave tmp stops the request before any file is
            // written, and nothing is published.
            if (!IsFileInFolder(zipFileName, tmpPath, zipPathFile))
            {
                cm.logger.Log("ERROR", "LogPullerModuleMain - invalid product name for the zip file: " + productName, 0);
                return;
            }

            // BitConverter writes each byte as two hex digits joined by dashes, so removing the
            // dashes leaves uppercase hex twice the byte length; bytes 0x1F,0x8B give "1F8B", and
            // an empty array gives "".
            var zipFile = BitConverter.ToString(ZipPreparation(logPathFile, zipPathFile)).Replace("-", "");

            var logpullerModel = new LogPullerModel
            {
                ElementObjID = elementObjectID,
                ModuleName = productName,
                BinContent = zipFile
            };
            var logpullerModelString = JsonConvert.SerializeObject(logpullerModel);
            rbMq.Publish(logpullerModelString, cm.MQ_LOGPULLER_ROUTING_KEY, rbMq.publishChannelLogPuller);

            cm.logger.Log("INFO", "SendToRabbitSyncParameter - syncParameter with stereotype: " + modelElement.Stereotype + " was sent to Rabbit", 0);
        }

        /// <summary>
        /// True only if the name is non-empty, has no invalid characters or directory part, and the
        /// resolved path's parent is exactly the resolved folder, not a subfolder of it.
        /// </summary>
        private static bool IsFileInFolder(string fileName, string folder, string filePath)
        {
            if (string.IsNullOrEmpty(fileName) ||
                fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Path.GetFileName(fileName) != fileName)
            {
                return false;
            }

            var fullFolder = Path.GetFullPath(folder);
            var fullFile = Path.GetFullPath(filePath);
            return fullFile.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(Path.GetDirectoryName(fullFile), fullFolder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        private byte[] ZipPreparation(string startPath, string zipPath)
        {
            cm.logger.Log("DEBUG", "Start ZipPreparationDB", 0);
            try
            {
                // CreateFromDirectory throws if the destination exists, so the previous archive is
                // removed first.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                    cm.logger.Log("INFO", " Delete zip file from tmp", 0);
                }

                ZipFile.CreateFromDirectory(startPath, zipPath);
                cm.logger.Log("INFO", " New Zip file created in tmp", 0);
                return File.ReadAllBytes(zipPath);
            }

            catch (Exception e)
            {
                cm.logger.Log("ERROR", "Exception-ZipPreparationDB: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]", 0);
                // No archive is made, but the request still gets its reply, with empty content.
                return new byte[0];
            }
        }
    }
}
