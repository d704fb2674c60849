/*
 * Service installer hooks that move files around the installation folder. After install it creates
 * tmp and logs folders and moves the config, connection and key files from the parent folder into
 * the installation folder. Before uninstall it copies those three files back up to the parent
 * folder. After uninstall it empties the installation folder except for the executable. Both
 * folder paths are derived from the installer's assemblyPath parameter.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;
using SyncAD.Core;
using SyncAD.Properties;

namespace SyncAD
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        /// <summary>
        /// The leading backslash lets each name be appended directly to a folder path that has no
        /// trailing separator; exeName has none because it is compared with FileInfo.Name.
        /// </summary>
        readonly string connectionName = "\\adconnection.config";
        readonly string configName = "\\syncad.config";
        readonly string keyName = "\\ADSYNC.key";
        readonly string exeName = "SyncAD.exe";

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void SyncADInstaller1_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            CreateFolder("tmp");
            CreateFolder("logs");
            CopyConfigFilesFromRootToApp();
        }

        private void SyncADInstaller1_AfterUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            DeleteFilesUninstall();
        }

        private void SyncADInstaller1_BeforeUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            CopyConfigFilesFromAppToRoot();
        }

        private void CopyConfigFilesFromRootToApp()
        {
            string sourceLicense = InstallationRootPath() + keyName;
            string sourceSyncADConfig = InstallationRootPath() + configName;
            string sourceConnection = InstallationRootPath() + connectionName;

            // Each file is optional and is skipped if absent. Each file found is copied and then
            // deleted from the parent folder, so only the installation folder keeps it.
            if (File.Exists(sourceSyncADConfig))
            {
                string targetSyncADConfig = InstallationPath() + configName;
                // Only the config file goes through ConfigManager.CopyData; the other two use
                // File.Copy, which overwrites any existing target.
                ConfigManager.CopyData(sourceSyncADConfig, targetSyncADConfig);
                File.Delete(sourceSyncADConfig);
            }

            if (File.Exists(sourceConnection))
            {
                string targetConnection = InstallationPath() + connectionName;
                File.Copy(sourceConnection, targetConnection, true);
                File.Delete(sourceConnection);
            }

            if (File.Exists(sourceLicense))
            {
                string targetLicense = InstallationPath() + keyName;
                File.Copy(sourceLicense, targetLicense, true);
                File.Delete(sourceLicense);
            }
        }

        /// <summary>
        /// Copies rather than moves: the originals stay until DeleteFilesUninstall runs after
        /// uninstall, and existing copies in the parent folder are overwritten.
        /// </summary>
        private void CopyConfigFilesFromAppToRoot()
        {
            string targetLicense = InstallationRootPath() + keyName;
            string sourceLicense = InstallationPath() + keyName;

            string targetSyncADConfig = InstallationRootPath() + configName;
            string sourceSyncADConfig = InstallationPath() + configName;

            string targetConnection = InstallationRootPath() + connectionName;
            string sourceConnection = InstallationPath() + connectionName;

            if (File.Exists(sourceSyncADConfig))
            {
                File.Copy(sourceSyncADConfig, targetSyncADConfig, true);
            }

            if (File.Exists(sourceConnection))
            {
                File.Copy(sourceConnection, targetConnection, true);
            }

            if (File.Exists(sourceLicense))
            {
                File.Copy(sourceLicense, targetLicense, true);
            }
        }

        private void DeleteFilesUninstall()
        {
            DirectoryInfo di = new DirectoryInfo(InstallationPath());

            foreach (FileInfo file in di.EnumerateFiles())
            {
                // Ordinal, case-sensitive comparison, so only a file named exactly "SyncAD.exe"
                // survives.
                if(file.Name != exeName)
                {
                    file.Delete();
                }
            }
            foreach (DirectoryInfo dir in di.EnumerateDirectories())
            {
                // Recursive delete, so tmp, logs and anything inside them are removed.
                dir.Delete(true);
            }
        }

        private string InstallationPath()
        {
            string Path = Context.Parameters["assemblyPath"];
            // Example: "C:\Apps\SyncAD\SyncAD.exe" gives "C:\Apps\SyncAD".
            return Path.Substring(0, Path.LastIndexOf('\\'));
        }

        private string InstallationRootPath()
        {
            string Path = Context.Parameters["assemblyPath"];
            Path = Path.Substring(0, Path.LastIndexOf('\\'));
            // Example: "C:\Apps\SyncAD\SyncAD.exe" gives "C:\Apps". A path without enough
            // backslashes makes LastIndexOf return -1 and Substring throw.
            return Path.Substring(0, Path.LastIndexOf('\\'));
        }

        private void CreateFolder(string folderName)
        {
            var Path = InstallationPath() + "\\" + folderName;
            // An existing folder and its contents are left untouched.
            if (!Directory.Exists(Path))
            {
                Directory.CreateDirectory(Path);
            }

        }
    }
}
