/*
 * Exercises a workspace end to end: updating and synchronising its folder, changing it through
 * transactions, submitting local changes, and finding or deleting it through ConnectionFactory.
 * Every test loads Seed, whose workspace row puts the workspace folder at ws under the test's
 * folder. OnDisk builds its paths in that same place. Open, OnDisk and SubmitEdit are also used by
 * StreamsTests. Most tests call UpdateToLatest first so the seeded files are on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MeltaTra.Client;
using Xunit;

namespace MeltaTra.Tests
{
    public class WorkspaceTests
    {
        internal const string Seed = @"
server|meltatra-test|7001
connection|1|meltatra-test|7001|alice|secret|1
user|10|alice|secret|Alice||
repos|1|Main|255
filetype|0|text|Text|*.txt|u
stream|1|2|0|Dev|Development
file|1|2|a.txt|alpha
file|1|2|src/b.txt|beta
file|1|2|src/c.txt|gamma
file|1|2|doc/d.txt|delta
file|1|2|old/e.txt|epsilon
workspace|20|1|2|{dir}/ws|Dev workspace
";

        /// <summary>
        /// Returns the first workspace of repository Main, or null if it has none; the seed defines
        /// one.
        /// </summary>
        internal static Workspace Open()
        {
            foreach (Workspace oWorkspace in ConnectionFactory.Default.Repositories.ByName("Main").Workspaces)
            {
                return oWorkspace;
            }
            return null;
        }

        /// <summary>
        /// Maps a workspace-relative path to its absolute location under the workspace folder.
        /// </summary>
        internal static string OnDisk(string strPath)
        {
            return Path.Combine(StandIn.Folder, "ws", strPath);
        }

        // Checks a.txt out, writes it and submits it with the description.
        internal static Changeset SubmitEdit(Workspace oWorkspace, string strContent, string strDescription)
        {
            // The checkout is committed before the file is written, so the new content lands on a
            // checked-out file that the default local changeset then submits.
            using (WorkspaceTxn oTxn = oWorkspace.BeginTransaction())
            {
                Assert.Equal(TWSTxnResult.Success, oTxn.CheckoutFile(OnDisk("a.txt")));
                oTxn.Commit();
            }
            File.WriteAllText(OnDisk("a.txt"), strContent);
            Assert.True(oWorkspace.LocalChangesets.Default.Submit(strDescription));
            // The stream's newest submitted changeset is taken as the one just submitted.
            return oWorkspace.Stream.SubmittedChangesets.GetLast();
        }

        [Fact]
        public void UpdateWritesTheStreamAndSynchroniseBringsTheFolderToAChange()
        {
            StandIn.Load(Seed);
            Workspace oWorkspace = Open();

            // The update writes each seeded file with its seeded content.
            Assert.True(oWorkspace.UpdateToLatest(out _));
            Assert.Equal("alpha", File.ReadAllText(OnDisk("a.txt")));
            Assert.Equal("beta", File.ReadAllText(OnDisk("src/b.txt")));
            Assert.True(oWorkspace.CheckConsistency());
            Changeset oCreation = oWorkspace.IntegratedChangesets.GetLast();
            Assert.True(oCreation.IsStreamCreationChange);
            // The stream's creation change, the last integrated one after the update, lists eight
            // items.
            Assert.Equal(8, oCreation.Items.Count);

            Changeset oSecond = SubmitEdit(oWorkspace, "alpha 2", "second");
            // Synchronising back to the creation change restores a.txt and leaves only that change
            // integrated; synchronising to the second change brings the edit back.
            Assert.True(oWorkspace.Synchronise(oCreation.IdString));
            Assert.Equal("alpha", File.ReadAllText(OnDisk("a.txt")));
            Assert.Single(oWorkspace.IntegratedChangesets);
            Assert.True(oWorkspace.Synchronise(oSecond.IdString));
            Assert.Equal("alpha 2", File.ReadAllText(OnDisk("a.txt")));
            Assert.True(oWorkspace.CheckConsistency());

            // CheckConsistency turns false both when a tracked file's content changes and when the
            // file is deleted.
            File.WriteAllText(OnDisk("src/b.txt"), "changed");
            Assert.False(oWorkspace.CheckConsistency());
            File.Delete(OnDisk("src/b.txt"));
            Assert.False(oWorkspace.CheckConsistency());
        }

        [Fact]
        public void ATransactionChangesTheWorkspaceOnlyWhenCommitted()
        {
            StandIn.Load(Seed);
            Workspace oWorkspace = Open();
            oWorkspace.UpdateToLatest(out _);
            File.WriteAllText(OnDisk("new.txt"), "new");

            // Paths may be absolute, as OnDisk returns them, or relative to the workspace root.
            // Both forms name the same a.txt, so the second checkout reports AlreadyCheckedOut.
            using (WorkspaceTxn oTxn = oWorkspace.BeginTransaction())
            {
                Assert.Equal(TWSTxnResult.Success, oTxn.AddFile(OnDisk("new.txt")));
                Assert.Equal(TWSTxnResult.Success, oTxn.CheckoutFile(OnDisk("a.txt")));
                Assert.Equal(TWSTxnResult.AlreadyCheckedOut, oTxn.CheckoutFile("a.txt"));
                // A file in the test folder but outside ws, and a path with no file, both report
                // NotControlled.
                Assert.Equal(TWSTxnResult.NotControlled, oTxn.CheckoutFile(Path.Combine(StandIn.Folder, "a.txt")));
                Assert.Equal(TWSTxnResult.NotControlled, oTxn.CheckoutFile("missing.txt"));
                Assert.Equal(TWSTxnResult.Success, oTxn.MoveFile("src/b.txt", "src/b2.txt", true));
                Assert.Equal(TWSTxnResult.Success, oTxn.DeleteFile("src/c.txt"));
                Assert.Equal(TWSTxnResult.Success, oTxn.AddFolder("lib"));
                Assert.Equal(TWSTxnResult.Success, oTxn.DeleteFolder("doc"));
                Assert.Equal(TWSTxnResult.Success, oTxn.MoveFolder("old", "new"));
                // Nothing reaches the disk before Commit: the deleted src/c.txt is still there.
                Assert.True(File.Exists(OnDisk("src/c.txt")));
                oTxn.Commit();
            }
            Assert.False(File.Exists(OnDisk("src/b.txt")) || File.Exists(OnDisk("src/c.txt")) || Directory.Exists(OnDisk("doc")));
            Assert.Equal("beta", File.ReadAllText(OnDisk("src/b2.txt")));
            Assert.Equal("epsilon", File.ReadAllText(OnDisk("new/e.txt")));
            Assert.True(Directory.Exists(OnDisk("lib")));

            File.WriteAllText(OnDisk("a.txt"), "edited");
            Assert.True(oWorkspace.RootFolder.FindFile("a.txt").IsCheckedOut);
            Assert.Equal(1u | 256u, oWorkspace.File(OnDisk("a.txt")).StatusFlags);
            Assert.Equal(0u, oWorkspace.Folder("new").FindFile("e.txt").StatusFlags);
            Assert.Equal(16u, oWorkspace.File("new.txt").StatusFlags);
            // After the move, the old path src/b.txt is no longer found in the tree.
            Assert.Null(oWorkspace.RootFolder.FindFile("src/b.txt"));

            var mapItems = new Dictionary<string, SDK.TPCMChangeItemType>();
            foreach (ChangeItem oItem in oWorkspace.LocalChangesets.Default.Items)
            {
                // Keys join a renamed item's old and new paths with '>', so the move of src/b.txt
                // is told apart from a plain edit.
                mapItems[oItem.Path + (oItem.RenamePath.Length > 0 ? ">" + oItem.RenamePath : "")] = oItem.Type;
            }
            Assert.Equal(SDK.TPCMChangeItemType.pcmAdd, mapItems["new.txt"]);
            Assert.Equal(SDK.TPCMChangeItemType.pcmEdit, mapItems["a.txt"]);
            Assert.Equal(SDK.TPCMChangeItemType.pcmEdit, mapItems["src/b.txt>src/b2.txt"]);
            Assert.Equal(SDK.TPCMChangeItemType.pcmDelete, mapItems["doc/d.txt"]);
            // Moving folder old to new is listed under old as a folder delete.
            Assert.Equal(SDK.TPCMChangeItemType.pcmDeleteFolder, mapItems["old"]);
            Assert.Equal(10, mapItems.Count);

            using (WorkspaceTxn oTxn = oWorkspace.BeginTransaction())
            {
                // Reverting a file under the moved folder puts e.txt back under old, as the check
                // below shows.
                Assert.Equal(TWSTxnResult.Success, oTxn.RevertFile("a.txt"));
                Assert.Equal(TWSTxnResult.Success, oTxn.RevertFile("new/e.txt"));
                oTxn.Commit();
                // A call made after Commit in the same block still returns Success but has no
                // effect: src/b2.txt stays not checked out.
                Assert.Equal(TWSTxnResult.Success, oTxn.CheckoutFile("src/b2.txt"));
            }
            Assert.Equal("alpha", File.ReadAllText(OnDisk("a.txt")));
            Assert.Equal("epsilon", File.ReadAllText(OnDisk("old/e.txt")));
            Assert.False(oWorkspace.File("a.txt").IsCheckedOut);
            Assert.False(oWorkspace.File("src/b2.txt").IsCheckedOut);
            // The two reverts leave eight of the ten items.
            Assert.Equal(8, oWorkspace.LocalChangesets.Default.Items.Count);

            // ManagesPath matches whole folder names: wsx begins with ws but is not managed.
            Assert.True(oWorkspace.ManagesPath(OnDisk("src")));
            Assert.False(oWorkspace.ManagesPath(Path.Combine(StandIn.Folder, "wsx")));
        }

        [Fact]
        public void SubmitEmptiesTheLocalChangesetAndAnImportKeepsItsDate()
        {
            StandIn.Load(Seed);
            Workspace oWorkspace = Open();
            oWorkspace.UpdateToLatest(out _);
            // Submitting with no local changes returns false.
            Assert.False(oWorkspace.LocalChangesets.Default.Submit("nothing"));

            using (WorkspaceTxn oTxn = oWorkspace.BeginTransaction())
            {
                foreach (string strPath in new[] { "a.txt", "src/b.txt", "src/c.txt" })
                {
                    oTxn.CheckoutFile(strPath);
                    File.WriteAllText(OnDisk(strPath), "changed");
                }
                // CheckinFile fails on a file that is not checked out. On a checked-out file it
                // takes effect at Commit, giving src/b.txt revision 2.
                Assert.Equal(TWSTxnResult.Failure, oTxn.CheckinFile("doc/d.txt"));
                Assert.Equal(TWSTxnResult.Success, oTxn.CheckinFile("src/b.txt"));
                // UndoCheckoutFile discards the write and restores the seeded content, gamma.
                Assert.Equal(TWSTxnResult.Success, oTxn.UndoCheckoutFile("src/c.txt"));
                oTxn.Commit();
            }
            Assert.NotNull(oWorkspace.Stream.FileByPath("src/b.txt").Revisions.ByRevision(2));
            Assert.Equal("gamma", File.ReadAllText(OnDisk("src/c.txt")));
            DateTime tDate = new DateTime(2020, 1, 2, 3, 4, 5);
            // SubmitAsImport sends the remaining a.txt edit with the given name and date, and the
            // changeset keeps that date as its Timestamp.
            Assert.True(oWorkspace.LocalChangesets.Default.SubmitAsImport("import", "bob", tDate));

            Changeset oLast = oWorkspace.Stream.SubmittedChangesets.GetLast();
            Assert.Equal("import", oLast.Description);
            Assert.Equal(tDate, oLast.Timestamp);
            Assert.Empty(oWorkspace.LocalChangesets.Default.Items);
            Assert.Equal(0u, oWorkspace.File("a.txt").StatusFlags);
            Assert.NotNull(oWorkspace.Stream.FileByPath("a.txt").Revisions.ByRevision(2));
            Assert.True(oWorkspace.CheckConsistency());
        }

        [Fact]
        public void TheFactoryFindsTheWorkspaceUntilItIsDeleted()
        {
            StandIn.Load(Seed);
            // The factory finds the workspace from a path inside it and returns the very same
            // object by id.
            Workspace oWorkspace = ConnectionFactory.WorkspaceForPath(OnDisk("src/b.txt"));
            Assert.Equal(20u, oWorkspace.Identity);
            Assert.Same(oWorkspace, ConnectionFactory.WorkspaceForID(20));
            Assert.Null(ConnectionFactory.WorkspaceForPath(Path.Combine(StandIn.Folder, "elsewhere")));

            oWorkspace.UpdateToLatest(out _);
            Assert.Null(oWorkspace.File("missing/x.txt"));
            // The transaction is begun before the delete, so committing it afterwards throws
            // EClientError.
            WorkspaceTxn oTxn = oWorkspace.BeginTransaction();
            Assert.True(oWorkspace.Delete(true, false));
            Assert.Equal("Invalid workspace", Assert.Throws<EClientError>(() => oTxn.Commit()).Message);
            // With these arguments, Delete also removes the workspace's files and folders from
            // disk.
            Assert.False(File.Exists(OnDisk("a.txt")) || Directory.Exists(OnDisk("src")));
            Assert.Equal("Invalid workspace", Assert.Throws<EClientError>(() => oWorkspace.ManagesPath(OnDisk("a.txt"))).Message);
            ConnectionFactory.RefreshRepositories();
            Assert.Null(ConnectionFactory.WorkspaceForID(20));
        }
    }
}
