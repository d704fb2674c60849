using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SyncAD.Core;
using SyncAD.Model;
using Xunit;

namespace SyncAD.Tests
{
    /// <summary>Against the sign-in and Graph stand-in of stubs/entraid, which .ci/run starts.</summary>
    public class DirectorySyncTests : Install
    {
        private static readonly string ThisHour = DateTime.Now.ToString("HH") + ":00";

        public DirectorySyncTests()
        {
            Settings("ENTRAID_AUTHORITY_HOST = " + StubUrl + "/", "ENTRAID_GRAPH_URL = " + StubUrl + "/v1.0", "EXECUTE_ONLY_AFTER = " + ThisHour);
        }

        private static SecurityConfiguration Element(int id, string name, string stereotype, Dictionary<string, string> tags = null, params string[] eaGroups) =>
            new SecurityConfiguration
            {
                MessageType = Message.Mode.GET_PARAMETERS_RESULT,
                ObjectID = id,
                Guid = "guid-" + id,
                Name = name,
                Stereotype = stereotype,
                TagValues = new Dictionary<string, string>(tags ?? new Dictionary<string, string>()) { ["Last execution at"] = "" },
                Ports = eaGroups.Select(g => new Port { Name = g, Stereotype = "Must be members of EA group" }).ToList(),
            };

        private static SecurityConfiguration Group(int id, string name, string identity, params string[] eaGroups) =>
            Element(id, name, "All users of AD group", new Dictionary<string, string> { ["Identity name"] = identity }, eaGroups);

        private void Publish(params SecurityConfiguration[] elements)
        {
            foreach (var element in elements) Publish(JsonConvert.SerializeObject(element));
        }

        [Fact]
        public void SettingsBecomeOneDirectoryObjectAndTheLastExecutionTimes()
        {
            Start();
            Publish(
                Group(1, "Sales", "Contoso", "EA-Sales"),
                Group(2, "O'Brien Team", "Contoso", "EA-Support"),
                Element(3, "Admins", "Ignore EA group", new Dictionary<string, string> { ["Match type"] = "Exact" }),
                Element(4, "Tmp-", "Ignore EA group", new Dictionary<string, string> { ["Match type"] = "Prefix" }),
                Element(5, "-Old", "Ignore EA group", new Dictionary<string, string> { ["Match type"] = "Suffix" }),
                Element(6, "ben.stone@contoso.example", "Ignore EA user"),
                Element(7, "Cho in support", "Ignore EA user group", new Dictionary<string, string> { ["EA User login"] = "cho.kim@contoso.example", ["EA Group Name"] = "EA-Support" }));

            var directory = JsonConvert.DeserializeObject<EntraIDElement>(Assert.Single(Receive("ZenrorioHUB_DirectoryQueue", 1, 30)));
            var users = directory.EntraIdUsers.ToDictionary(u => u.Login);
            Assert.Equal(4, directory.EntraIdUsers.Count);
            Assert.Equal(new[] { "EA-Sales", "EA-Support" }, users["cho.kim@contoso.example"].Groups);
            Assert.Equal(new[] { "EA-Sales" }, users["ana.lopez@contoso.example"].Groups);
            var dan = users["dan.obrien@contoso.example"];
            Assert.Equal(("Dan", "O'Brien", "Support", "EA-Support"), (dan.FirstName, dan.SurName, dan.Department, dan.Groups.Single()));
            Assert.Equal(("Admins", "Tmp-", "-Old"), (directory.GroupExceptions.Exact.Single(), directory.GroupExceptions.Prefix.Single(), directory.GroupExceptions.Suffix.Single()));
            Assert.Equal("ben.stone@contoso.example", directory.UserExceptions.Single());
            var userGroup = Assert.Single(directory.UserGroupsExceptions);
            Assert.Equal(("cho.kim@contoso.example", "EA-Support"), (userGroup.Login, userGroup.Group));

            var times = Receive("ZenrorioHUB_SyncProxyQueue", 7).Select(JsonConvert.DeserializeObject<SyncParameters>).ToList();
            Assert.Equal(Enumerable.Range(1, 7), times.Select(t => t.ObjectID));
            var hour = DateTime.Now.ToString("dd/MM/yyyy HH") + ":00:00";
            Assert.All(times, t => Assert.Equal((Message.Mode.SET_EXECUTION_TIME, "Last execution at", hour), (t.MessageType, t.TagName, t.TagValue)));
        }

        [Fact]
        public void ConnectionsThatFailAndGroupsNotFoundAreSkipped()
        {
            File.WriteAllText(Path.Combine(Folder, "adconnection.config"), @"{""Connections"":[
                {""NAME"":""Contoso"",""TENANT_ID"":""contoso-tenant"",""CLIENT_ID"":""syncad-client"",""CLIENT_SECRET"":""syncad-secret""},
                {""NAME"":""WrongSecret"",""TENANT_ID"":""contoso-tenant"",""CLIENT_ID"":""syncad-client"",""CLIENT_SECRET"":""wrong""}]}");
            var cm = new ConfigManager();

            var users = new EntraIDManager(cm).GetUsersMapping(new List<SecurityConfiguration>
            {
                Group(1, "No such group", "Contoso"), Group(2, "Sales", "Contoso"),
                Group(3, "Managers", "WrongSecret"), Group(4, "O'Brien Team", "Unknown"),
            });

            Assert.Equal(new[] { "ana.lopez@contoso.example", "ben.stone@contoso.example", "cho.kim@contoso.example" }, users.Select(u => u.Login));
            Assert.Contains("[ERROR]: GetGraphServiceClient Authentication Fail", Log());
            Assert.Contains("GraphServiceClient fail for 'WrongSecret'", Log());
            Assert.Contains("No configuration was found for: Unknown", Log());
        }

        [Fact]
        public void ElementsThatFailTheirChecksAreDroppedAndNoUsersPublishNothing()
        {
            var service = Start();
            Publish(
                Element(1, "No login", "Ignore EA user group", new Dictionary<string, string> { ["EA User login"] = "", ["EA Group Name"] = "EA-Sales" }),
                Group(2, "No such group", "Contoso"));
            var log = WaitForLog("No EntraID users to sync");
            Assert.Contains("Please fill tag value: EA User login", log);
            Assert.Contains("de 1 elementos", log);

            Publish(Element(4, null, "Ignore EA user"));
            Assert.Contains("[ERROR]: BuildFinalObject-Exception: System.NullReferenceException", WaitForLog("BuildFinalObject-Exception"));

            Settings("EXECUTE_ONLY_AFTER = " + DateTime.Now.AddHours(2).ToString("HH") + ":00");
            Raise(service, "TimerManagerElapsed");
            Publish(Group(3, "Sales", "Contoso", "EA-Sales"));
            Assert.Contains("Waiting for valid items", WaitForLog("Waiting for valid items"));

            Assert.Empty(Receive("ZenrorioHUB_DirectoryQueue", 1, 7));
            Assert.Empty(Receive("ZenrorioHUB_SyncProxyQueue", 1, 0));
        }
    }
}
