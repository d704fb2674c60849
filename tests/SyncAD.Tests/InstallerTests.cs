using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace SyncAD.Tests
{
    public class InstallerTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "syncad-install-" + Guid.NewGuid().ToString("N"));
        private string App => Path.Combine(root, "app");

        public void Dispose() => Directory.Delete(root, true);

        /// <summary>Plays InstallUtil's part: raises one of the service installer's events.</summary>
        private static void Raise(ProjectInstaller installer, string onEvent)
        {
            var serviceInstaller = installer.GetType().GetField("SyncADInstaller1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(installer);
            typeof(Installer).GetMethod(onEvent, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(serviceInstaller, new object[] { new Hashtable() });
        }

        private string[] Files(string folder) => Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        [Fact]
        public void ReinstallKeepsTheSettingsAndKey()
        {
            var shipped = File.ReadAllLines(Path.Combine(Install.Folder, "syncad.config.shipped"));
            Directory.CreateDirectory(Path.Combine(App, "logs"));
            File.WriteAllText(Path.Combine(App, "logs", "log-2026-01-01.log"), "old log");
            File.Copy(Path.Combine(Install.Folder, "SyncAD.exe"), Path.Combine(App, "SyncAD.exe"));
            File.WriteAllLines(Path.Combine(App, "syncad.config"), shipped
                .Where(l => !l.StartsWith("ENTRAID_GRAPH_URL"))
                .Select(l => l.StartsWith("LOGGER_LEVEL") ? "  LOGGER_LEVEL=DEBUG" : l.StartsWith("LICENSE") ? "LICENSE = abc" : l)
                .Concat(new[] { "DROPPED_KEY = 1", "  # an indented note", "   " }));
            File.WriteAllText(Path.Combine(App, "adconnection.config"), "{\"Connections\":[]}");
            File.WriteAllText(Path.Combine(App, "ADSYNC.key"), "saved key");

            var installer = new ProjectInstaller { Context = new InstallContext() };
            installer.Context.Parameters["assemblyPath"] = App.Replace('/', '\\') + "\\SyncAD.exe";
            Raise(installer, "OnBeforeUninstall");
            Assert.Equal(new[] { "ADSYNC.key", "adconnection.config", "app", "syncad.config" }, Files(root));

            Raise(installer, "OnAfterUninstall");
            Assert.Equal(new[] { "SyncAD.exe" }, Files(App));

            File.WriteAllLines(Path.Combine(App, "syncad.config"), shipped);
            Raise(installer, "OnAfterInstall");
            Assert.Equal(new[] { "ADSYNC.key", "SyncAD.exe", "adconnection.config", "logs", "syncad.config", "tmp" }, Files(App));
            Assert.Equal(new[] { "app" }, Files(root));
            Assert.Equal("saved key", File.ReadAllText(Path.Combine(App, "ADSYNC.key")));
            Assert.Equal("{\"Connections\":[]}", File.ReadAllText(Path.Combine(App, "adconnection.config")));
            Assert.Equal(shipped.Select(l => l.StartsWith("LOGGER_LEVEL") ? "LOGGER_LEVEL = DEBUG" : l.StartsWith("LICENSE") ? "LICENSE = abc" : l), File.ReadAllLines(Path.Combine(App, "syncad.config")));
        }
    }
}
