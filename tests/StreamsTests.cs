/*
 * Checks how a repository's streams and a stream's submitted changesets are read through a
 * connection. The first test loads a seed with two streams, connects, and reads them by
 * enumeration, by id and by name. It then reloads the seed with one more stream to show that the
 * list already fetched does not change until RefreshStreams. The second test reuses the seed and
 * helpers of WorkspaceTests to submit one changeset. It then finds that changeset from the
 * repository by id and by id string, and inspects its items and revisions.
 */
using System.Collections.Generic;
using System.Linq;
using MeltaTra.Client;
using Xunit;

namespace MeltaTra.Tests
{
    public class StreamsTests
    {
        [Fact]
        public void StreamsAreListedFoundAndReloadedOnRefresh()
        {
            const string strSeed = @"
server|meltatra-test|7001
user|10|alice|secret|Alice||
repos|1|Main|255
stream|1|2|0|Dev|Development
stream|1|3|2|Rel|Release
";
            // Load shuts down the factory's cached connections before writing the seed, so this
            // connection is built fresh against it.
            StandIn.Load(strSeed);
            Connection oConnection = new Connection("meltatra-test", 7001, SDK.TPCMAuthType.pcmauthPassword, "alice", "secret");
            Assert.True(oConnection.Connect());
            Repository oRepos = oConnection.Repositories.ByName("Main");
            var arrNames = new List<string>();
            foreach (Stream oStream in oRepos.Streams)
            {
                arrNames.Add(oStream.Name);
            }
            Assert.Equal(new[] { "Dev", "Rel" }, arrNames);
            Assert.Equal("Rel", oRepos.Streams.ById(3).Name);
            Assert.Equal(2u, oRepos.Streams["Dev"].Id);

            // The server gains a stream: the cached list only shows it after RefreshStreams.
            StandIn.Load(strSeed + "stream|1|4|2|Hotfix|\n");
            Assert.True(oConnection.Connect());
            Assert.Null(oRepos.Streams["Hotfix"]);
            oRepos.RefreshStreams();
            Assert.Equal(4u, oRepos.Streams["Hotfix"].Id);
            oConnection.Dispose();
        }

        [Fact]
        public void ASubmittedChangesetIsFoundWithItsItemsAndRevisions()
        {
            StandIn.Load(WorkspaceTests.Seed);
            Workspace oWorkspace = WorkspaceTests.Open();
            // The update puts the seeded files on disk, so SubmitEdit can check out a.txt.
            oWorkspace.UpdateToLatest(out _);
            System.IO.File.WriteAllText(WorkspaceTests.OnDisk("src/new.txt"), "new");
            // The add is committed in its own transaction but goes out with the edit in
            // SubmitEdit's single submit, so the changeset holds two items.
            using (WorkspaceTxn oTxn = oWorkspace.BeginTransaction())
            {
                Assert.Equal(TWSTxnResult.Success, oTxn.AddFile("src/new.txt"));
                oTxn.Commit();
            }
            Changeset oChange = WorkspaceTests.SubmitEdit(oWorkspace, "alpha 2", "text");

            Stream oStream = oWorkspace.Stream;
            Assert.Equal("text", oChange.Description);
            Assert.False(oChange.IsStreamCreationChange);
            // Two changesets: the stream's creation change and the one just submitted.
            Assert.Equal(2, oStream.SubmittedChangesets.Count);
            Assert.Equal(oChange.Id, oWorkspace.Repository.SubmittedChangeset(oChange.IdString).Id);
            Assert.Equal(oChange.IdString, oWorkspace.Repository.SubmittedChangeset(oChange.Id).IdString);
            Assert.Same(oStream, oWorkspace.Repository.SubmittedChangeset(oChange.Id).Stream);
            // An id the server does not know gives null, not an exception.
            Assert.Null(oWorkspace.Repository.SubmittedChangeset("C999"));

            var mapItems = new Dictionary<string, ChangeItem>();
            foreach (ChangeItem oItem in oChange.Items)
            {
                mapItems[oItem.Path] = oItem;
            }
            Assert.Equal(2, mapItems.Count);
            Assert.Equal(SDK.TPCMChangeItemType.pcmAdd, mapItems["src/new.txt"].Type);
            // An added file has no base revision on the server; the edited a.txt goes from
            // revision 1 to 2.
            Assert.Null(mapItems["src/new.txt"].ServerBaseRevision);
            ChangeItem oEdit = mapItems["a.txt"];
            Assert.Equal(SDK.TPCMChangeItemType.pcmEdit, oEdit.Type);
            Assert.Equal(1u, oEdit.ServerBaseRevision.Revision);
            Assert.Equal(2u, oEdit.ServerNewRevision.Revision);
            Assert.Equal("text", oEdit.FileType.Type);
            Assert.Equal(1u, Assert.Single(oStream.FileByPath("src/new.txt").Revisions.Cast<StreamFileRev>()).Revision);
            Assert.Null(oStream.FileByPath("src/none.txt"));
        }
    }
}
