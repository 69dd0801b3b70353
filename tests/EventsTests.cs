/*
 * Checks that system events reach the handlers of a connected client. Each test loads a seed,
 * connects, attaches handlers and then calls WaitForSysEvent once per expected event. Events come
 * from other connections, from strings posted with StandIn.PostSysEvent, or from a client
 * submitting a change and creating a repository. Handlers attached after Connect still receive the
 * receiving connection's own UserConnected event, so every count of waits includes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using MeltaTra.Client;
using Xunit;

namespace MeltaTra.Tests
{
    public class EventsTests
    {
        /// <summary>
        /// Both users share one password, so the Connect helper needs only a user name.
        /// </summary>
        private const string Seed = @"
server|localhost|7201
serverlog|{dir}/server.log
user|10|alice|secret|Alice||
user|11|bob|secret|Bob||
repos|1|Main|255
";

        private static Connection Connect(string strUser)
        {
            // Connects straight to the seeded host and port rather than through a saved
            // connection, and fails the test at once if the login is refused.
            Connection oConnection = new Connection("localhost", 7201, SDK.TPCMAuthType.pcmauthPassword, strUser, "secret");
            Assert.True(oConnection.Connect());
            return oConnection;
        }

        [Fact]
        public void AHandlerSeesOtherUsersConnectAndDisconnect()
        {
            StandIn.Load(Seed);
            List<UserConnectedEvent> arrConnected = new List<UserConnectedEvent>();
            List<UserDisconnectedEvent> arrDisconnected = new List<UserDisconnectedEvent>();
            using (Connection oAlice = Connect("alice"))
            {
                // Although these handlers are attached after Connect, Alice's own connection event
                // still reaches them through a later WaitForSysEvent.
                oAlice.UserConnected += e => arrConnected.Add(e);
                oAlice.UserDisconnected += e => arrDisconnected.Add(e);
                using (Connection oBob = Connect("bob"))
                {
                    oBob.Disconnect();
                }
                // Three waits cover Alice's own connection, Bob's connection and Bob's
                // disconnection.
                for (int n = 0; n < 3; n++)
                {
                    oAlice.WaitForSysEvent();
                }

                // Alice's own connection, then Bob's.
                Assert.Equal(2, arrConnected.Count);
                // Connection is the receiving connection, not the one that connected, so Bob's
                // event reports oAlice.
                Assert.Same(oAlice, arrConnected[1].Connection);
                Assert.Equal(Dns.GetHostName(), arrConnected[1].Address);
                Assert.False(string.IsNullOrEmpty(arrConnected[1].ClientName));
                Assert.InRange(arrConnected[1].DateAndTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
                Assert.Equal(Dns.GetHostName(), Assert.Single(arrDisconnected).Address);

                oAlice.Disconnect();
                // Once the connection is closed, waiting for an event must throw EClientError.
                Assert.Throws<EClientError>(() => oAlice.WaitForSysEvent());
            }
        }

        [Fact]
        public void EachPostedKindReachesItsHandlerWithItsFields()
        {
            StandIn.Load(Seed);
            Dictionary<string, object> mapSeen = new Dictionary<string, object>();
            // The five project-item kinds are posted with ids 40 to 44 in this order, so the final
            // loop can match each kind to 40 plus its index.
            string[] astrItemKinds = { "ProjectItemCreated", "ProjectItemAssigned", "ProjectItemChangedState", "ProjectItemMoved", "ProjectItemUpdated" };
            using (Connection oAlice = Connect("alice"))
            {
                oAlice.ReviewAssigned += e => mapSeen["ReviewAssigned"] = e;
                oAlice.ReviewAccepted += e => mapSeen["ReviewAccepted"] = e;
                oAlice.ReviewRejected += e => mapSeen["ReviewRejected"] = e;
                oAlice.ReviewFailed += e => mapSeen["ReviewFailed"] = e;
                oAlice.CustomAction += e =>
                {
                    mapSeen["CustomAction"] = e;
                    e.Handled = true;
                    e.Message = "Deploy refused";
                };
                oAlice.AutoMergeFailed += e => mapSeen["AutoMergeFailed"] = e;
                oAlice.ProjectItemCreated += e => mapSeen["ProjectItemCreated"] = e;
                oAlice.ProjectItemAssigned += e => mapSeen["ProjectItemAssigned"] = e;
                oAlice.ProjectItemChangedState += e => mapSeen["ProjectItemChangedState"] = e;
                oAlice.ProjectItemMoved += e => mapSeen["ProjectItemMoved"] = e;
                oAlice.ProjectItemUpdated += e => mapSeen["ProjectItemUpdated"] = e;
                oAlice.StreamDeleted += e => mapSeen["StreamDeleted"] = e;
                oAlice.ReposDeleted += e => mapSeen["ReposDeleted"] = e;
                oAlice.EventCreated += e => mapSeen["EventCreated"] = e;

                StandIn.PostSysEvent("ReviewAssigned|repos=Main|prechangeid=P1|user=bob");
                StandIn.PostSysEvent("ReviewAccepted|repos=Main|prechangeid=P2|user=bob");
                StandIn.PostSysEvent("ReviewRejected|repos=Main|prechangeid=P3|user=bob");
                StandIn.PostSysEvent("ReviewFailed|repos=Main|prechangeid=P4|user=bob");
                // The custom action id arrives as a text field and is expected back as the number
                // 7 from CustomActionID.
                StandIn.PostSysEvent("CustomAction|repos=Main|stream=main|changeid=C3|user=bob|customaction=Deploy|customactionid=7");
                StandIn.PostSysEvent("AutoMergeFailed|repos=Main|stream=main|mergestream=dev|changeid=C3");
                for (int n = 0; n < astrItemKinds.Length; n++)
                {
                    StandIn.PostSysEvent(string.Format("{0}|repos=Main|projectid=2|versionid=3|projectitemid={1}|oldid=5|newid=6", astrItemKinds[n], 40 + n));
                }
                StandIn.PostSysEvent("StreamDeleted|repos=Main|stream=old");
                StandIn.PostSysEvent("ReposDeleted|repos=Gone");
                StandIn.PostSysEvent("EventCreated|eventid=42");
                // Alice's own connection comes first.
                for (int n = 0; n < 15; n++)
                {
                    // Fifteen waits cover Alice's own connection plus the 14 posted events. These
                    // are four reviews, one custom action, one merge failure, five project items,
                    // and one each of stream deletion, repository deletion and event creation.
                    oAlice.WaitForSysEvent();
                }
                // UserConnected has no handler in this test, so Alice's own connection adds no key
                // and the count stays at the 14 posted kinds.
                Assert.Equal(14, mapSeen.Count);
                Assert.Equal("P1", ((ReviewAssignedEvent)mapSeen["ReviewAssigned"]).PreChangeID);
                Assert.Equal("Main", ((ReviewAssignedEvent)mapSeen["ReviewAssigned"]).Repository.Name);
                Assert.Equal("P2", ((ReviewAcceptedEvent)mapSeen["ReviewAccepted"]).PreChangeID);
                // ReviewAccepted is checked through RepositoryName, while the other reviews use
                // the Repository object. Both come from the repos=Main field.
                Assert.Equal("Main", ((ReviewAcceptedEvent)mapSeen["ReviewAccepted"]).RepositoryName);
                Assert.Equal("P3", ((ReviewRejectedEvent)mapSeen["ReviewRejected"]).PreChangeID);
                Assert.Equal("Main", ((ReviewFailedEvent)mapSeen["ReviewFailed"]).Repository.Name);
                Assert.Equal("P4", ((ReviewFailedEvent)mapSeen["ReviewFailed"]).PreChangeID);

                CustomActionEvent oCustom = (CustomActionEvent)mapSeen["CustomAction"];
                Assert.Equal("Deploy", oCustom.Action);
                Assert.Equal(7, oCustom.CustomActionID);
                Assert.Equal("Main", oCustom.Repository.Name);
                // The answer set in the handler goes back to the server, which logs it with the
                // action id and the answering user. Success reads no because the handler never
                // sets it.
                Assert.Contains("Custom action 7 answered by alice: handled yes, success no, message 'Deploy refused'",
                    File.ReadAllText(Path.Combine(StandIn.Folder, "server.log")));

                MergeEvent oMerge = (MergeEvent)mapSeen["AutoMergeFailed"];
                Assert.Equal("Main", oMerge.Repository.Name);
                Assert.InRange(oMerge.DateAndTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

                for (int n = 0; n < astrItemKinds.Length; n++)
                {
                    Assert.Equal(40u + (uint)n, ((ProjectItemEvent)mapSeen[astrItemKinds[n]]).ProjectItemID);
                }
                ProjectItemEvent oMoved = (ProjectItemEvent)mapSeen["ProjectItemMoved"];
                // The projectid, versionid, oldid and newid fields of the posted string arrive as
                // ProjectID, VersionID, OldID and NewID, here 2, 3, 5 and 6.
                Assert.Equal(new uint[] { 2, 3, 5, 6 }, new uint[] { oMoved.ProjectID, oMoved.VersionID, oMoved.OldID, oMoved.NewID });
                Assert.Equal("Main", oMoved.Repository.Name);
                Assert.InRange(oMoved.DateAndTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

                Assert.Equal("old", ((StreamDeletedEvent)mapSeen["StreamDeleted"]).StreamName);
                Assert.Equal("Main", ((StreamDeletedEvent)mapSeen["StreamDeleted"]).Repository.Name);
                // The repository Gone is not in the seed, yet the event still reports its name
                // through Repos.
                Assert.Equal("Gone", ((ReposDeletedEvent)mapSeen["ReposDeleted"]).Repos);
                Assert.Equal(42u, ((EventCreatedEvent)mapSeen["EventCreated"]).EventID);
            }
        }

        [Fact]
        public void SubmittingAChangeAndCreatingARepositoryRaiseTheirEvents()
        {
            // Reuses the workspace tests' seed. The watcher connects on its own, apart from
            // ConnectionFactory.Default, which the workspace calls and CreateNew go through.
            StandIn.Load(WorkspaceTests.Seed);
            ChangeSubmittedEvent oSubmitted = null;
            ReposCreatedEvent oCreated = null;
            UserConnectedEvent oConnected = null;
            using (Connection oWatcher = new Connection("meltatra-test", 7001, SDK.TPCMAuthType.pcmauthPassword, "alice", "secret"))
            {
                Assert.True(oWatcher.Connect());
                oWatcher.ChangeSubmitted += e => oSubmitted = e;
                oWatcher.ReposCreated += e => oCreated = e;
                oWatcher.UserConnected += e => oConnected = e;

                // The default connection connects on first use.
                Workspace oWorkspace = WorkspaceTests.Open();
                oWorkspace.UpdateToLatest(out _);
                Changeset oChange = WorkspaceTests.SubmitEdit(oWorkspace, "alpha 2", "Edit a");
                ConnectionFactory.Default.Repositories.CreateNew("Docs");
                // Waits for at most ten events and stops as soon as the repository creation has
                // been seen, since the number of events before it is not fixed.
                for (int n = 0; n < 10 && oCreated == null; n++)
                {
                    oWatcher.WaitForSysEvent();
                }

                // oConnected holds the last UserConnected event the watcher received before the
                // loop ended.
                Assert.Equal("alice", oConnected.User.Name);
                Assert.Equal(oChange.Id, oSubmitted.Changeset.Id);
                Assert.Equal("Edit a", oSubmitted.Changeset.Description);
                Assert.Equal("Docs", oCreated.RepositoryName);
            }
        }
    }
}
