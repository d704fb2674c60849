using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using RabbitMQ.Client;
using SyncAD.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncAD.Tests
{
    /// <summary>
    /// The test output folder laid out as the installer lays out the service's folder: the shipped
    /// settings, logs/ and tmp/, and the refused key as ADSYNC.key. Each test starts from it anew.
    /// </summary>
    public abstract class Install : IDisposable
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Logs = Path.Combine(Folder, "logs");
        public const string StubUrl = "https://localhost:9443";

        protected readonly IConnection broker;
        protected readonly IModel channel;
        private readonly List<ADService> services = new List<ADService>();

        protected Install()
        {
            foreach (var name in new[] { "syncad.config", "adconnection.config" })
                File.Copy(Path.Combine(Folder, name + ".shipped"), Path.Combine(Folder, name), true);
            File.Copy(Path.Combine(Folder, "refused.key"), Path.Combine(Folder, "ADSYNC.key"), true);
            if (Directory.Exists(Logs)) Directory.Delete(Logs, true);
            Directory.CreateDirectory(Logs);
            Directory.CreateDirectory(Path.Combine(Folder, "tmp"));

            broker = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
            channel = broker.CreateModel();
            // Declared as RabbitManager declares them, so a new broker has them before the purge.
            foreach (var queue in Queues)
            {
                channel.QueueDeclare(queue, true, false, false, null);
                channel.QueuePurge(queue);
            }
        }

        public static readonly string[] Queues =
        {
            "ZenrorioHUB_SyncEntraIdQueue", "ZenrorioHUB_SyncProxyQueue", "ZenrorioHUB_LogPullerQueue", "ZenrorioHUB_DirectoryQueue"
        };

        /// <summary>Sets these "KEY = value" lines in syncad.config, through the program's own merge.</summary>
        protected static void Settings(params string[] lines)
        {
            var saved = Path.Combine(Folder, "settings.override");
            File.WriteAllLines(saved, lines);
            ConfigManager.CopyData(saved, Path.Combine(Folder, "syncad.config"));
        }

        protected ADService Start()
        {
            var service = new ADService();
            services.Add(service);
            service.OnDebug();
            return service;
        }

        protected static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>Runs a private handler as its timer or InstallUtil would.</summary>
        protected static void Raise(object owner, string handler) =>
            owner.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, new object[] { null, null });

        protected static string Log() =>
            string.Concat(Directory.GetFiles(Logs, "log-*.log").Select(f => File.ReadAllText(f)));

        protected static void ClearLog()
        {
            foreach (var file in Directory.GetFiles(Logs)) File.Delete(file);
        }

        protected void Publish(string json) =>
            channel.BasicPublish("ZenrorioHUBExchange", "ZenrorioHUB_SyncEntraId", null, Encoding.UTF8.GetBytes(json));

        /// <summary>The messages on a queue within the time given, the first waited for.</summary>
        protected List<string> Receive(string queue, int expected = 1, int seconds = 20)
        {
            var messages = new List<string>();
            var until = DateTime.Now.AddSeconds(seconds);
            while (messages.Count < expected && DateTime.Now < until)
            {
                var result = channel.BasicGet(queue, true);
                if (result == null) Thread.Sleep(100);
                else messages.Add(Encoding.UTF8.GetString(result.Body.ToArray()));
            }
            return messages;
        }

        /// <summary>Waits until the log holds the text, for what happens on the service's threads.</summary>
        protected static string WaitForLog(string text, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!Log().Contains(text) && DateTime.Now < until) Thread.Sleep(100);
            return Log();
        }

        public void Dispose()
        {
            foreach (var service in services)
            {
                try { service.Stop(); } catch (Exception) { }
            }
            broker.Close();
        }
    }
}
