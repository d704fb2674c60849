using System;
using System.IO;
using System.Linq;
using System.Timers;
using SyncAD.Core;
using Xunit;

namespace SyncAD.Tests
{
    public class TimerTests : Install
    {
        [Fact]
        public void ReloadCopiesEverySettingButNotTheLicenceState()
        {
            var service = Start();
            var cm = Field<ConfigManager>(service, "_cm");
            cm.LICENSED = true;
            var settings = Path.Combine(Folder, "syncad.config");
            File.WriteAllLines(settings, File.ReadAllLines(settings).Select(l => l.Contains("=") && !l.StartsWith("#") ? l + "9" : l));
            File.WriteAllText(Path.Combine(Folder, "adconnection.config"), "{\"Connections\":[{\"NAME\":\"Fabrikam\",\"TENANT_ID\":\"t\",\"CLIENT_ID\":\"c\",\"CLIENT_SECRET\":\"s\"}]}");

            Raise(service, "TimerManagerElapsed");

            var reread = new ConfigManager();
            Assert.Equal("INFO9", reread.LOGGER_LEVEL);
            foreach (var field in typeof(ConfigManager).GetFields().Where(f => f.FieldType == typeof(string)))
                Assert.True(Equals(field.GetValue(reread), field.GetValue(cm)), field.Name + " was not reloaded");
            Assert.Equal(new[] { "Fabrikam" }, ((System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>)cm.CONNECTIONS).Keys);
            Assert.True(cm.LICENSED);
            Assert.True(Field<Timer>(service, "_timerConfigManager").Enabled);
        }

        [Fact]
        public void PurgeDeletesLogsOlderThanTheSettingAndSurvivesABadSetting()
        {
            var service = Start();
            File.WriteAllText(Path.Combine(Logs, "old.log"), "");
            File.SetLastWriteTime(Path.Combine(Logs, "old.log"), DateTime.Now.AddDays(-31));
            File.WriteAllText(Path.Combine(Logs, "recent.log"), "");
            File.SetLastWriteTime(Path.Combine(Logs, "recent.log"), DateTime.Now.AddDays(-29));

            Raise(service, "TimerLogElapsed");
            Assert.Equal(new[] { "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log", "recent.log" }, Directory.GetFiles(Logs).Select(Path.GetFileName).OrderBy(n => n));

            Settings("DELETE_OLDER_THAN_DAYS = a month");
            service = Start();
            Raise(service, "TimerLogElapsed");
            Assert.Contains("[ERROR]: When log timer elapsed: ", Log());
            Assert.True(Field<Timer>(service, "_timerLogs").Enabled);
        }

        [Fact]
        public void LicenceRecheckRefusesTheKeyAgain()
        {
            var service = Start();
            ClearLog();

            Raise(service, "TimerLicensingElapsed");

            Assert.Contains("[ERROR]: This computer is not licensed", Log());
            Assert.False(Field<ConfigManager>(service, "_cm").LICENSED);
            Assert.True(Field<Timer>(service, "_timerLicensing").Enabled);
        }

        private static double UntilNextHourAt(int minute)
        {
            var now = DateTime.Now;
            return (new DateTime(now.Year, now.Month, now.Day, now.Hour, minute, 10).AddHours(1) - now).TotalMilliseconds;
        }

        [Fact]
        public void HourlyTimerEndsAtTheNextHourAtTheSettingsMinute()
        {
            var latest = UntilNextHourAt(5);
            var service = Start();
            var timer = Field<Timer>(service, "_timerMain");
            Assert.InRange(timer.Interval, UntilNextHourAt(5), latest);

            Settings("DELTA_TIMER_IN_MIN = 40");
            Raise(service, "TimerManagerElapsed");
            latest = UntilNextHourAt(40);
            Raise(service, "TimerMainElapsed");
            Assert.InRange(timer.Interval, UntilNextHourAt(40), latest);
            Assert.True(timer.Enabled);
        }

        [Theory]
        [InlineData("ERROR", "ERROR")]
        [InlineData("INFO", "ERROR INFO")]
        [InlineData("DEBUG", "ERROR INFO DEBUG")]
        [InlineData("OFF", "")]
        [InlineData("LOUD", "LEVEL")]
        public void LoggerKeepsTheLinesItsLevelAllows(string level, string kept)
        {
            var logger = new Logger(Logs + "/", "30", "1.0.1", level);
            foreach (var type in new[] { "ERROR", "INFO", "DEBUG" }) logger.Log(type, "line");

            var lines = Log().Split('\n').Where(l => l != "");
            Assert.Equal(kept.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries),
                lines.Select(l => l.Contains("\"LOGGER_LEVEL\" in the .config is not valid") ? "LEVEL" : l.Split('[', ']')[1]));
        }
    }
}
