using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using RabbitMQ.Client;
using SyncAD.Core;
using SyncAD.Model;
using Xunit;

namespace SyncAD.Tests
{
    public class ServiceTests : Install
    {
        [Fact]
        public void StartDeclaresTheQueuesConsumesAndStopCloses()
        {
            var service = Start();

            Assert.Equal(1u, channel.QueueDeclarePassive("ZenrorioHUB_SyncEntraIdQueue").ConsumerCount);
            foreach (var (queue, key) in Queues.Skip(1).Zip(new[] { "SyncProxy", "LogPuller", "Directory" }, (q, k) => (q, k)))
            {
                channel.BasicPublish("ZenrorioHUBExchange", "ZenrorioHUB_" + key, null, new byte[] { 1 });
                Assert.Single(Receive(queue));
            }
            Assert.Contains("[ERROR]: This computer is not licensed", Log());
            Assert.Contains("Your ONLINE_KEY is not valid", Log());

            service.Stop();
            Assert.Contains("[INFO]: Service Stopped", Log());
            Assert.Equal(0u, channel.QueueDeclarePassive("ZenrorioHUB_SyncEntraIdQueue").ConsumerCount);

            File.Delete(Path.Combine(Folder, "adconnection.config"));
            Assert.IsType<FileNotFoundException>(Assert.ThrowsAny<Exception>(() => Start()));
        }
    
        [Fact]
        public void LicenceCheckThrowsWithNoKeyAndRefusesAnotherComputersKey()
        {
            var cm = new ConfigManager();
            new Licensing.Licensing(cm).ValidateLicense();
            Assert.False(cm.LICENSED);
            Assert.Contains("[ERROR]: This computer is not licensed", Log());

            File.Delete(Path.Combine(Folder, "ADSYNC.key"));
            Assert.ThrowsAny<Exception>(() => new Licensing.Licensing(cm).ValidateLicense());
            ClearLog();
            Assert.ThrowsAny<Exception>(() => Start());
            Assert.Contains("[ERROR]: OnStart Service: ", Log());
            Assert.DoesNotContain("RabbitManager Singleton created", Log());
            Assert.Equal(0u, channel.QueueDeclarePassive("ZenrorioHUB_SyncEntraIdQueue").ConsumerCount);
        }

        [Fact]
        public void HourlyRequestAsksForTheFourSettingsOnlyWhenLicensed()
        {
            var service = Start();
            Raise(service, "TimerMainElapsed");
            Assert.Empty(Receive("ZenrorioHUB_SyncProxyQueue", 1, 2));
            Assert.Contains("[ERROR]: This computer is not licensed Please get a valid license", Log());

            Field<ConfigManager>(service, "_cm").LICENSED = true;
            Raise(service, "TimerMainElapsed");
            var requests = Receive("ZenrorioHUB_SyncProxyQueue", 5, 3).Select(JsonConvert.DeserializeObject<SyncParameters>).ToList();
            Assert.Equal(new[] { "All users of AD group", "Ignore EA group", "Ignore EA user", "Ignore EA user group" }, requests.Select(r => r.Stereotype));
            Assert.All(requests, r => Assert.Equal(Message.Mode.GET_PARAMETERS, r.MessageType));
            Assert.All(requests, r => Assert.Equal(("Is active", "True", "ZenrorioHUB_SyncEntraIdQueue"), (r.TagName, r.TagValue, r.QueueName)));
            var rule = Assert.Single(requests[0].PortRules);
            Assert.Equal("Must be members of EA group", rule.StereotypeSource);
            Assert.All(requests.Skip(1), r => Assert.Empty(r.PortRules));
        }

        [Fact]
        public void LogRequestIsAnsweredWithTheLogsZippedAsHex()
        {
            Start();
            Publish("{\"MessageType\":2,\"ObjectID\":7,\"ProductName\":\"SyncAD\",\"Stereotype\":\"Log puller\"}");

            var answer = JsonConvert.DeserializeObject<LogPullerModel>(Assert.Single(Receive("ZenrorioHUB_LogPullerQueue")));
            Assert.Equal((7, "SyncAD"), (answer.ElementObjID, answer.ModuleName));
            var zipBytes = Enumerable.Range(0, answer.BinContent.Length / 2).Select(i => Convert.ToByte(answer.BinContent.Substring(i * 2, 2), 16)).ToArray();
            using (var zip = new ZipArchive(new MemoryStream(zipBytes)))
            {
                var entry = Assert.Single(zip.Entries);
                Assert.Equal(Path.GetFileName(Directory.GetFiles(Logs).Single()), entry.Name);
                Assert.Contains("Service loading the configuration", new StreamReader(entry.Open()).ReadToEnd());
            }

            Publish("{\"MessageType\":2,\"ObjectID\":7,\"ProductName\":\"../SyncAD\"}");
            WaitForLog("invalid product name for the zip file: ../SyncAD");
            Assert.Empty(Receive("ZenrorioHUB_LogPullerQueue", 1, 1));

            Directory.Delete(Logs, true);
            Publish("{\"MessageType\":2,\"ObjectID\":8,\"ProductName\":\"SyncAD\"}");
            answer = JsonConvert.DeserializeObject<LogPullerModel>(Assert.Single(Receive("ZenrorioHUB_LogPullerQueue")));
            Assert.Equal((8, ""), (answer.ElementObjID, answer.BinContent));
        }

        [Fact]
        public void SettingsLinesFollowTheirRules()
        {
            File.WriteAllLines(Path.Combine(Folder, "syncad.config"), new[]
            {
                "LICENSE = a=b",
                "# MQ_HOSTNAME = commented",
                "  MQ_USERNAME   =   spaced  ",
                "NOT_A_SETTING = x",
                "LOGGER_LEVEL = INFO",
                "LOGGER_LEVEL = ERROR",
                "a line with no equals sign",
                "MQ_PORT = 5672",
            });
            var cm = new ConfigManager();

            Assert.Equal(("a=b", null, "spaced", "ERROR"), (cm.LICENSE, cm.MQ_HOSTNAME, cm.MQ_USERNAME, cm.LOGGER_LEVEL));
            Assert.Null(cm.MQ_PORT);
            Assert.Equal("ZenrorioHUBExchange", cm.MQ_EXCHANGE_NAME);
        }
    }
}
