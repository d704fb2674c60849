/*
 * Loads the service's settings when constructed: a key=value text file fills the public string
 * fields, and a JSON file fills CONNECTIONS with named client-credential sets. The Logger is built
 * only after both reads, because it takes DELETE_OLDER_THAN_DAYS and LOGGER_LEVEL from the text
 * file. Every setting stays a raw string with no parsing or range checks, so callers convert and
 * validate. GetConnectionData later checks one named connection's credentials. CopyData is static
 * and separate: it carries values from an older key=value file into a newer one.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace SyncAD.Core
{
    /**
     * Manages reading and accessing configuration settings for the SyncAD service.
     * Loads values from syncad.config and adconnection.config files and initializes the Logger.
     */
    class ConfigManager
    {
        public string PRODUCT_NAME = "SyncAD";
        /// <summary>
        /// Passed to the Logger constructor, so changing it affects what the Logger receives.
        /// </summary>
        public string VERSION = "1.0.1";
        /// <summary>
        /// Readonly, but the constructor overwrites it with the same file name placed under the
        /// current user's Desktop folder.
        /// </summary>
        private readonly string defaultLogFile = "SyncAD.txt";

        /// <summary>
        /// Pattern uses day/month/year order with a 24-hour clock, e.g. 31/12/2024 23:05:09.
        /// </summary>
        public string DEFAULT_TIMESTAMP_FORMAT = "dd/MM/yyyy HH:mm:ss";

        private readonly string configFile;
        private readonly string configFileAD;
        /// <summary>
        /// Taken from the application's base directory; both config file paths and the logs folder
        /// are built from it.
        /// </summary>
        public string INSTALLATION_PATH;
        public Logger logger;
        public bool LICENSED = false;


        /*
         * Required functional variables that are needed for the application to work properly.
         */
        public string EXECUTE_EVERY_HOURS;
        public string EXECUTE_ONLY_AFTER;
        public string USER_FIRST_NAME;
        public string USER_SUR_NAME;
        public string USER_LOGIN;
        public string USER_DEPARTMENT;
        public string DELETE_OLDER_THAN_DAYS;
        public string LOGGER_LEVEL;
        public string LOG_PULLER_INTERVAL_IN_MIN;
        public string DELTA_TIMER_IN_MIN;

        /// <summary>
        /// Settings with no initializer stay null unless the text file contains their exact key.
        /// </summary>
        public string MQ_AUTH_TYPE;
        public string MQ_USERNAME;
        public string MQ_PASSWORD;
        public string MQ_VIRTUALHOST;
        public string MQ_HOSTNAME;
        public string MQ_PORT;
        /// <summary>
        /// Defaults for the exchange, queue, routing-key and Entra ID values; a matching key in the
        /// text file replaces them.
        /// </summary>
        public string MQ_EXCHANGE_NAME = "ZenrorioHUBExchange";
        public string MQ_SYNCENTRAID_QUEUE_NAME = "ZenrorioHUB_SyncEntraIdQueue";
        public string MQ_SYNCPROXY_QUEUE_NAME = "ZenrorioHUB_SyncProxyQueue";
        public string MQ_LOGPULLER_QUEUE_NAME = "ZenrorioHUB_LogPullerQueue";
        public string MQ_DIRECTORY_QUEUE_NAME = "ZenrorioHUB_DirectoryQueue";
        public string MQ_SYNCENTRAID_ROUTING_KEY = "ZenrorioHUB_SyncEntraId";
        public string MQ_SYNCPROXY_ROUTING_KEY = "ZenrorioHUB_SyncProxy";
        public string MQ_LOGPULLER_ROUTING_KEY = "ZenrorioHUB_LogPuller";
        public string MQ_DIRECTORY_ROUTING_KEY = "ZenrorioHUB_Directory";

        public string ENTRAID_AUTHORITY_HOST = "https://login.microsoftonline.com/";
        public string ENTRAID_GRAPH_URL = "https://graph.microsoft.com/v1.0";

        public string LICENSE;

        /// <summary>
        /// After construction this holds a Dictionary keyed by each connection's NAME, whose inner
        /// dictionary uses the keys name, tenantId, clientId and clientSecret.
        /// </summary>
        public dynamic CONNECTIONS;

        /// <summary>
        /// Order matters: both files are read first, then the Logger is created. Until then logger
        /// is null, so no read failure in the text file gets logged.
        /// </summary>
        public ConfigManager()
        {
            defaultLogFile = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\" + defaultLogFile;
            INSTALLATION_PATH = AppDomain.CurrentDomain.BaseDirectory;
            // The paths are built by plain string joining with a backslash separator.
            configFile = INSTALLATION_PATH + "\\syncad.config";
            configFileAD = INSTALLATION_PATH + "\\adconnection.config";

            OpenFile(configFile, 1);
            // This call has no try/catch, so a missing adconnection.config, invalid JSON or a
            // duplicate connection NAME throws out of the constructor.
            GetADConnection(configFileAD);

            // Initialize logger
            logger = new Logger(INSTALLATION_PATH + "\\logs\\", DELETE_OLDER_THAN_DAYS, VERSION, LOGGER_LEVEL);
            // Runs only when both reads returned without throwing.
            logger.Log("INFO", "ConfigManager initialized successfully", 0);

        }

        /// <summary>
        /// Reads the file line by line and hands each trimmed line to ProcessLine only when
        /// processLineMethod is 1. Any other value reads the lines and discards them.
        /// </summary>
        private void OpenFile(string file, int processLineMethod)
        {
            // Reads configuration file lines and passes them to handle individual config parameters.

            try
            {
                string line;
                using StreamReader sr = new StreamReader(file);
                line = sr.ReadLine();
                while (line != null)
                {
                    // Lines are trimmed here, so ProcessLine never sees leading or trailing
                    // spaces, and indented '#' lines still count as comments.
                    line = line.Trim();

                    // Process line by line
                    if (processLineMethod == 1)
                    {
                        ProcessLine(line);
                    }

                    // Read next line
                    line = sr.ReadLine();
                }
            }
            catch (Exception e)
            {
                // Any exception ends the loop, so keys after a failing line are not applied.
                // During construction logger is null, and the null-conditional call means the
                // failure is not logged at all.
                logger?.Log("ERROR", "When opening configuration file: " + e.Message + " | " + e.StackTrace, 0);
            }
        }

        /// <summary>
        /// Skips blank lines and '#' comments, then assigns the value to the field whose name
        /// matches the key exactly, including case. Unknown keys are ignored, and a key that
        /// appears twice keeps its last value.
        /// </summary>
        private void ProcessLine(string line)
        {
            // Reads a configuration file line and initializes the corresponding class entry.

            if (!line.Equals("") && !line.StartsWith("#"))
            {
                // The split stops at the first '='. For example, "A = b=c" gives key "A" and value
                // "b=c". A non-comment line with no '=' throws at tmpData[1], and that throw
                // aborts the read in OpenFile.
                string[] tmpData = line.Split(new char[] {'=' }, 2);
                string key = tmpData[0];
                string value = tmpData[1];

                key = key.Trim(); // Remove spaces
                value = value.Trim(); // Remove spaces

                switch (key)
                {
                    case "EXECUTE_EVERY_HOURS":
                        EXECUTE_EVERY_HOURS = value;
                        break;
                    case "EXECUTE_ONLY_AFTER":
                        EXECUTE_ONLY_AFTER = value;
                        break;
                    case "USER_FIRST_NAME":
                        USER_FIRST_NAME = value;
                        break;
                    case "USER_SUR_NAME":
                        USER_SUR_NAME = value;
                        break;                    
                    case "USER_LOGIN":
                        USER_LOGIN = value;
                        break;                    
                    case "USER_DEPARTMENT":
                        USER_DEPARTMENT = value;
                        break;
                    case "DELETE_OLDER_THAN_DAYS":
                        DELETE_OLDER_THAN_DAYS = value;
                        break;
                    case "LOGGER_LEVEL":
                        LOGGER_LEVEL = value;
                        break;
                    case "LOG_PULLER_INTERVAL_IN_MIN":
                        LOG_PULLER_INTERVAL_IN_MIN = value;
                        break;
                    case "DELTA_TIMER_IN_MIN":
                        DELTA_TIMER_IN_MIN = value;
                        break;
                    case "MQ_AUTH_TYPE":
                        MQ_AUTH_TYPE = value;
                        break;
                    case "MQ_USERNAME":
                        MQ_USERNAME = value;
                        break;
                    case "MQ_PASSWORD":
                        MQ_PASSWORD = value;
                        break;
                    case "MQ_VIRTUALHOST":
                        MQ_VIRTUALHOST = value;
                        break;
                    case "MQ_HOSTNAME":
                        MQ_HOSTNAME = value;
                        break;
                    case "MQ_PORT":
                        MQ_PORT = value;
                        break;
                    case "MQ_EXCHANGE_NAME":
                        MQ_EXCHANGE_NAME = value;
                        break;
                    case "MQ_SYNCENTRAID_QUEUE_NAME":
                        MQ_SYNCENTRAID_QUEUE_NAME = value;
                        break;
                    case "MQ_LOGPULLER_QUEUE_NAME":
                        MQ_LOGPULLER_QUEUE_NAME = value;
                        break;
                    case "MQ_SYNCPROXY_QUEUE_NAME":
                        MQ_SYNCPROXY_QUEUE_NAME = value;
                        break;
                    case "MQ_DIRECTORY_QUEUE_NAME":
                        MQ_DIRECTORY_QUEUE_NAME = value;
                        break;
                    case "MQ_SYNCENTRAID_ROUTING_KEY":
                        MQ_SYNCENTRAID_ROUTING_KEY = value;
                        break;
                    case "MQ_LOGPULLER_ROUTING_KEY":
                        MQ_LOGPULLER_ROUTING_KEY = value;
                        break;
                    case "MQ_SYNCPROXY_ROUTING_KEY":
                        MQ_SYNCPROXY_ROUTING_KEY = value;
                        break;
                    case "MQ_DIRECTORY_ROUTING_KEY":
                        MQ_DIRECTORY_ROUTING_KEY = value;
                        break;
                    case "ENTRAID_AUTHORITY_HOST":
                        ENTRAID_AUTHORITY_HOST = value;
                        break;
                    case "ENTRAID_GRAPH_URL":
                        ENTRAID_GRAPH_URL = value;
                        break;
                    case "LICENSE":
                        LICENSE = value;
                        break;
                }

            }
        }

        /// <summary>
        /// Reads and deserializes Active Directory connection configuration from adconnection.config file
        /// Parses JSON configuration including client credentials, tenant information, and connection details
        /// Converts raw configuration data into typed dictionary structure for authentication and connection management
        /// </summary>
        /// <param name="pathtext">File path to the adconnection.config file</param>
        private void GetADConnection(string pathtext)
        {
            //Desserializacion del documeto .config
            dynamic parsedData = JsonConvert.DeserializeObject(File.ReadAllText(pathtext));

            //Lectura de las conexiones en el documento config
            Dictionary<string, Dictionary<string, string>> connectionsInfo = new Dictionary<string, Dictionary<string, string>>();
            // The JSON root must have a Connections array. Each entry's NAME, TENANT_ID, CLIENT_ID
            // and CLIENT_SECRET are read.
            foreach (dynamic connection in parsedData.Connections)
            {
                Dictionary<string, string> clientConnection = new Dictionary<string, string>
                {
                    { "name", (string)connection.NAME },
                    { "tenantId", (string)connection.TENANT_ID },
                    { "clientId", (string)connection.CLIENT_ID },
                    { "clientSecret", (string)connection.CLIENT_SECRET }
                };
                // NAME is both the outer key and the inner "name" entry. A repeated NAME makes Add
                // throw.
                connectionsInfo.Add((string)connection.NAME, clientConnection);
            }
            // Held as dynamic, so its readers index the dictionary directly.
            CONNECTIONS = connectionsInfo;
        }



        /// <summary>
        /// Reads file with one line
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public string OpenFileOneLine(string file)
        {
            // Stays "" when opening or reading throws. An empty file makes ReadLine return null,
            // so null is returned instead.
            string toReturn = "";

            try
            {
                string line;
                StreamReader sr = new StreamReader(file);
                // Only the first line is returned, untrimmed; the rest of the file is never read.
                line = sr.ReadLine();

                // Set return value
                toReturn = line;

                sr.Close();
            }
            catch (Exception e)
            {
                // Unlike OpenFile, this uses logger without a null check, so logger must already
                // exist when this runs.
                logger.Log("ERROR", "When opening configuration file: " + e.Message + " | " + e.StackTrace, 0);
            }

            return toReturn;

        }

        /// <summary>
        /// copy file info old file
        /// </summary>
        /// <param name="oldConfigFilePath"></param>
        /// <param name="newConfigFilePath"></param>
        public static void CopyData(string oldConfigFilePath, string newConfigFilePath)
        {
            // Split old file in a dictionary
            string[] oldFileLines = File.ReadAllLines(oldConfigFilePath);
            // Keys come from the old file and values are already trimmed.
            Dictionary<string, string> oldFileDictionary = new Dictionary<string, string>();

            // Old lines are trimmed before the blank and '#' checks, so indented comments and
            // blank lines are skipped. Any other line with no '=' throws IndexOutOfRangeException
            // at tmpData[1]. A key that appears twice makes Add throw ArgumentException.
            foreach (string line in oldFileLines)
            {
                string lineTrimmed = line.Trim();

                if (!lineTrimmed.Equals("") && !lineTrimmed.StartsWith("#"))
                {
                    string[] tmpData = line.Split(new char[] { '=' }, 2);
                    string key = tmpData[0];
                    string value = tmpData[1];

                    key = key.Trim();
                    value = value.Trim();

                    oldFileDictionary.Add(key, value);
                }
            }

            // Write to new file
            List<string> newFileLines = new List<string>();
            // The new file serves as the template. Its line order, comments and key set decide the
            // output, and any key found only in the old file is dropped.
            string[] newFileRead = File.ReadAllLines(newConfigFilePath);

            foreach (string line in newFileRead)
            {
                string lineTrimmed = line.Trim();

                if (lineTrimmed.Equals("") || lineTrimmed.StartsWith("#"))
                {
                    // Blank and comment lines are kept but trimmed, so their indentation is lost.
                    newFileLines.Add(lineTrimmed);
                    continue;
                }

                // A line with no '=' yields the whole trimmed line as its key, and it passes
                // through unchanged unless the old file has that exact key.
                string key = lineTrimmed.Split(new char[] { '=' }, 2)[0];
                key = key.Trim();

                if (oldFileDictionary.ContainsKey(key))
                {
                    // The line is rewritten in the form "key = value". For example, old
                    // "MQ_PORT=5673" against new "MQ_PORT = 5672" writes "MQ_PORT = 5673".
                    newFileLines.Add(key + " = " + oldFileDictionary[key]);
                    continue;
                }

                // Keys the old file lacks keep the new file's default line.
                newFileLines.Add(lineTrimmed);
            }

            // Write to file
            File.WriteAllLines(newConfigFilePath, newFileLines);
        }
        /// <summary>
        /// Retrieves connection data from config
        /// </summary>
        /// <param name="idName">for name of connection</param>
        /// <returns></returns>
        public Dictionary<string, string> GetConnectionData(string idName)
        {
            // Captures idName so each error message names the connection that failed validation.
            void MessageValidate(string missingField)
            {
                logger.Log("ERROR", "Please fill: '" + missingField + "' in adconnection.config for '" + idName + "' to sync.", 0);
            }

            // An idName that is not in CONNECTIONS makes this indexing throw KeyNotFoundException
            // before any validation runs.
            string TENANT_ID = CONNECTIONS[idName]["tenantId"];
            string CLIENT_ID = CONNECTIONS[idName]["clientId"];
            string CLIENT_SECRET = CONNECTIONS[idName]["clientSecret"];

            // The returned keys differ from the stored ones: TENANT_ID, CLIENT_ID and
            // CLIENT_SECRET. Callers must use exactly these spellings.
            Dictionary<string, string> connection = new Dictionary<string, string>();
            
            //Validacion de datos
            if (string.IsNullOrEmpty(TENANT_ID))
            {
                // Fields are checked in the order TENANT_ID, CLIENT_ID, CLIENT_SECRET. Only the
                // first null or empty one is logged before returning null, so fixing one field can
                // reveal the next on a later call.
                MessageValidate("TENANT_ID");
                return null;
            }
            connection.Add("TENANT_ID", TENANT_ID);

            if (string.IsNullOrEmpty(CLIENT_ID))
            {
                MessageValidate("CLIENT_ID");
                return null;
            }
            connection.Add("CLIENT_ID", CLIENT_ID);

            if (string.IsNullOrEmpty(CLIENT_SECRET))
            {
                MessageValidate("CLIENT_SECRET");
                return null;
            }
            connection.Add("CLIENT_SECRET", CLIENT_SECRET);

            // Reached only when all three values are non-empty, and the dictionary then holds
            // exactly those three entries.
            return connection;
        }
    }
}
