/*
 * Tests of server-level reads and writes through the client, all against a seed loaded by StandIn.
 * They cover how ConnectionFactory caches connections, the error raised when a connection is not
 * connected, and creating a repository. They also check the event and session lists, licences and
 * policy sets, file types at global and repository level, and the plug-in id mapping.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using MeltaTra.Client;
using Xunit;

namespace MeltaTra.Tests
{
    public class ServerTests
    {
        private const string Seed = @"
server|meltatra-test|7001
connection|2|meltatra-test|7001|alice|secret|1
user|10|alice|secret|Alice||
user|11|bob|right|Bob||
repos|1|Main|255
filetype|0|text|Text|*.txt;*.md|u
filetype|0|binary|Binary|*.bin|b
filetype|1|text|Main text|*.txt|i
filetype|1|sheet|Sheets|*.csv|i
property|1|0|owner|alice
licence|Team|KEY-1|10|0|9.0|Valid
licence|Build|KEY-2|2|0|9.0|Expired
policyset|30|1|0|0|/|Strict|Strict rules
policyset|31|0|0|0||Loose|Loose rules
policy|30|reviews|Reviews required|yes|1
policy|30|locks|Exclusive locks|no|0
";

        [Fact]
        public void ConnectionsAreFoundByIdAndServerAndReadAfreshAfterShutdown()
        {
            // Adds connection 1 to server backup, next to the seed's connection 2.
            StandIn.Load(Seed + "connection|1|backup|7002|alice|secret|0\n");

            // ById and ByServer return the same cached object, and an unknown server gives null.
            Assert.Same(ConnectionFactory.ById(1), ConnectionFactory.ByServer("backup"));
            Assert.Null(ConnectionFactory.ByServer("elsewhere"));
            Connection oBefore = ConnectionFactory.ById(2);
            // Shutdown drops the cached connections, so the next ById builds a new object. Both
            // connection records are still listed.
            ConnectionFactory.Shutdown();
            Assert.NotSame(oBefore, ConnectionFactory.ById(2));
            Assert.Equal(2, ConnectionFactory.All.Count);
        }

        [Fact]
        public void ACallOnAConnectionThatIsNotConnectedThrowsAnEClientError()
        {
            StandIn.Load(Seed);
            // A newly constructed connection is not connected, so its first server call throws.
            using (Connection oConnection = new Connection("meltatra-test", 7001, SDK.TPCMAuthType.pcmauthPassword, "alice", "secret"))
            {
                Assert.Contains("Not connected", Assert.Throws<EClientError>(() => oConnection.Repositories.Count).Message);
                Assert.True(oConnection.Connect());
                Assert.Equal(1, oConnection.Repositories.Count);
                oConnection.Disconnect();
                // After Disconnect, even a newly built Events over the connection throws on Count.
                Assert.Throws<EClientError>(() => new Events(oConnection).Count);
            }
        }

        [Fact]
        public void CreateNewMakesARepositoryOnceThatTheListThenFinds()
        {
            StandIn.Load(Seed);
            Repositories oRepositories = ConnectionFactory.Default.Repositories;

            // Name, id and indexer lookups all return the very object that CreateNew gave back.
            Repository oDocs = oRepositories.CreateNew("Docs");
            Assert.Equal("Docs", oDocs.Name);
            Assert.Same(oDocs, oRepositories.ByName("Docs"));
            Assert.Same(oDocs, oRepositories[oDocs.Id]);
            Assert.Same(oDocs, oRepositories["Docs"]);
            // A second create with the same name returns null, and the count stays at 2.
            Assert.Null(oRepositories.CreateNew("Docs"));
            Assert.Equal(2, oRepositories.Count);

            Assert.Equal(new[] { "Main", "Docs" }, oRepositories.Cast<Repository>().Select(o => o.Name));
        }

        [Fact]
        public void EventsRecordWhatWasCreatedAndClientConnectionsShowTheSessions()
        {
            StandIn.Load(Seed);
            Connection oConnection = ConnectionFactory.Default;
            oConnection.Repositories.CreateNew("Docs");
            oConnection.Users.Add("carol", "pw", "Carol", "", "", "", true, false);
            new Groups(oConnection).Add("qa", "Testers");

            Event[] arrEvents = new Events(oConnection).Cast<Event>().ToArray();
            // Events come back in creation order, each one recorded against the connected user
            // alice.
            Assert.Equal(new[] { "Created repository Docs", "Added user carol", "Added group qa" }, arrEvents.Select(o => o.Description));
            Assert.Equal("Docs", arrEvents[0].Repos);
            Assert.All(arrEvents, o => Assert.Equal("alice", o.User));
            Assert.Equal(3, new Events(oConnection).Count);

            // Bob's session is opened and closed, so it is listed with a disconnect time while
            // alice's still shows "Connected".
            using (Connection oBob = new Connection("meltatra-test", 7001, SDK.TPCMAuthType.pcmauthPassword, "bob", "right"))
            {
                oBob.Connect();
                oBob.Disconnect();
            }
            ClientConnection[] arrSessions = new ClientConnections(oConnection).Cast<ClientConnection>().ToArray();
            Assert.Equal(new[] { "alice", "bob" }, arrSessions.Select(o => o.Name));
            Assert.Equal(2, new ClientConnections(oConnection).Count);
            Assert.Equal("Connected", arrSessions[0].DiscTimeString);
            Assert.NotEqual("Connected", arrSessions[1].DiscTimeString);
            // The session's IPAddress holds this machine's host name, and Client holds the process
            // name.
            Assert.Equal(Dns.GetHostName(), arrSessions[0].IPAddress);
            Assert.Equal(Process.GetCurrentProcess().ProcessName, arrSessions[0].Client);
        }

        [Fact]
        public void LicencesAndPolicySetsWithTheirPoliciesAreRead()
        {
            StandIn.Load(Seed);
            Connection oConnection = ConnectionFactory.Default;

            Assert.Equal(new[] { "KEY-1", "KEY-2" }, new Licenses(oConnection).Cast<License>().Select(o => o.Key));
            Assert.Equal(2, new Licenses(oConnection).Count);

            PolicySets oSets = new PolicySets(oConnection);
            Assert.Equal(new[] { "Strict", "Loose" }, oSets.Cast<PolicySet>().Select(o => o.Name));
            Assert.Equal(2, oSets.Count);
            // An unknown policy-set id gives null rather than throwing.
            Assert.Null(oSets[99]);
            Policies oPolicies = oSets[30].Policies;
            Assert.Equal(2, oPolicies.Count);
            // The default "yes" reads as true through DefaultBool.
            Assert.True(oPolicies.ByName("reviews").DefaultBool);
            Assert.Equal("no", oPolicies.ByName("locks").DefaultString);
        }

        [Fact]
        public void FileTypesAreGlobalOrPerRepositoryAndTheRepositoryRecordWins()
        {
            StandIn.Load(Seed);
            Connection oConnection = ConnectionFactory.Default;
            Repository oMain = oConnection.Repositories.ByName("Main");

            // The connection lists only the global file types. Main's two records are listed
            // through Main's FileTypes.
            Assert.Equal(new[] { "text", "binary" }, oConnection.FileTypes.Cast<FileType>().Select(o => o.Type));
            Assert.Equal(2, oMain.FileTypes.Count);
            Assert.Equal("Text", oConnection.FileTypes["text"].Description);
            // Main's own list lacks binary, but LookupFileType falls back to the global record. An
            // unknown type gives null.
            Assert.Null(oMain.FileTypes["binary"]);
            // The encoding comes from Main's own text record, which takes precedence over the
            // global one.
            Assert.Equal(TEncoding.encISO8859_1, oMain.LookupFileType("text").Encoding);
            Assert.True(oMain.LookupFileType("binary").IsBinary);
            Assert.Null(oMain.LookupFileType("image"));
            Assert.Equal("alice", oMain.CustomProperties.ByName("owner").Value);
        }

        [Fact]
        public void APluginIdMappingIsReadBackBothWays()
        {
            StandIn.Load(Seed);
            Repository oMain = ConnectionFactory.Default.Repositories.ByName("Main");

            // Sets a mapping for kind 1 from id 500 to plug-in id 9000. Reading it back under kind
            // 2 finds nothing and gives 0.
            oMain.SetMeltaTraPluginID(1, 500, 9000);
            Assert.Equal(9000u, oMain.GetPluginIDFromPureCMID(1, 500));
            Assert.Equal(500u, oMain.GetPureCMIDFromPluginID(1, 9000));
            Assert.Equal(0u, oMain.GetPluginIDFromPureCMID(2, 500));
        }
    }
}
