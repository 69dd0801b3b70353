/*
 * Tests of the project tree: the seed builds three streams with files and a tree of items, and
 * MainRepository reloads that seed for each test. The checks cover the class chosen for each item,
 * walking up to an item's version and project, and which children a query returns. They also cover
 * MyTasks, adding folders, versions and features, and CompleteAndMerge of a feature into its
 * parent stream.
 */
using System.Collections.Generic;
using MeltaTra.Client;
using Xunit;

namespace MeltaTra.Tests
{
    public class ProjectItemsTests
    {
        // Types: 0 project, 1 version, 2 feature, 3 task, 5 version folder; states: 0 open, 1 completed.
        private const string Seed = @"
server|meltatra-test|7001
connection|1|meltatra-test|7001|alice|secret|1
user|10|alice|secret|Alice||20
user|11|bob|secret|Bob||
group|20|devs|Developers|0
repos|1|Main|255
stream|1|1|0|Product 1.0|
file|1|1|src/app.txt|version one
stream|1|2|1|Login|
file|1|2|src/app.txt|with login
file|1|2|src/login.txt|login page
stream|1|3|0|Loose|
item|1|1|0|5|0|Archive|0|0
item|1|2|1|0|0|Old Product|0|0
item|1|3|0|0|0|Product|10|0
item|1|4|3|1|0|1.0|10|1
item|1|5|3|5|0|Drafts|0|0
item|1|6|4|2|0|Login|10|2
item|1|7|4|2|0|Backlog|10|0
item|1|8|7|3|0|Write tests|10|0
item|1|9|7|3|0|Review|20|0
item|1|10|7|3|1|Released|10|0
item|1|11|7|3|0|Bob's task|11|0
item|1|12|0|2|0|Loose|10|3
item|1|13|4|2|0|Hotfix|10|1
item|1|14|2|1|0|0.9|10|0
item|1|15|14|2|0|Patch|10|0
";

        private static Repository MainRepository()
        {
            StandIn.Load(Seed);
            return ConnectionFactory.Default.Repositories["Main"];
        }

        /// <summary>
        /// Keeps enumeration order, so the asserts check the order of items as well as membership.
        /// </summary>
        private static List<string> Names(ProjectItems oItems)
        {
            List<string> arrNames = new List<string>();
            foreach (ProjectItem oItem in oItems)
            {
                arrNames.Add(oItem.Name);
            }
            return arrNames;
        }

        [Fact]
        public void TheProjectTreeGivesEachItemItsOwnClass()
        {
            Repository oRepos = MainRepository();

            // Archive carries the version-folder type code but sits at the root, and it comes back
            // as a ProjectFolder.
            Assert.Equal(new[] { "Archive" }, Names(oRepos.ProjectFolders));
            Assert.Equal(new[] { "Product" }, Names(oRepos.Projects));
            // Old Product sits under Archive, so only the recursive list finds it.
            Assert.Equal(new[] { "Old Product", "Product" }, Names(oRepos.ProjectsRecursive));
            // Without StreamDataRecurse only item 3's direct children come back. With it, the
            // features under 1.0 appear after 1.0 and before Drafts, while the tasks under Backlog
            // do not.
            Assert.Equal(new[] { "1.0", "Drafts" }, Names(oRepos.ProjectChildren(oRepos.ProjectItemById(3), 976 | 32768, 0)));
            Assert.Equal(new[] { "1.0", "Login", "Backlog", "Hotfix", "Drafts" }, Names(oRepos.ProjectChildren(oRepos.ProjectItemById(3), 976 | 32768 | 2, SDK.StreamDataRecurse)));

            Assert.IsType<ProjectFolder>(oRepos.ProjectItemById(1));
            Assert.IsType<Project>(oRepos.ProjectItemById(2));
            Assert.IsType<VersionFolder>(oRepos.ProjectItemById(5));
            ProjectItem oTask = oRepos.ProjectItemById(8);
            Assert.IsType<MeltaTra.Client.Task>(oTask);
            // Backlog (7) has the feature type but holds tasks, so it comes back as a TaskFolder
            // that reports IsFolder. Login (6) holds no tasks and does not.
            Assert.IsType<TaskFolder>(oTask.Parent);
            Assert.Equal("1.0", oTask.Version.Name);
            Assert.Equal("Product", oTask.Project.Name);
            Assert.True(((Feature)oTask.Parent).IsFolder());
            Assert.False(((Feature)oRepos.ProjectItemById(6)).IsFolder());
            // Patch is under 0.9, which is under Old Product, so Project walks up two levels.
            Assert.Equal("Old Product", oRepos.ProjectItemById(15).Project.Name);
            Assert.Null(oRepos.ProjectItemById(99));
        }

        [Fact]
        public void MyTasksListsTheActiveTasksOfTheUserAndOfItsGroups()
        {
            Repository oRepos = MainRepository();

            // Alice is user 10. Released is completed and Bob's task belongs to user 11, so both
            // are left out. Review, owned by group 20 which alice belongs to, appears only when
            // groups are included.
            Assert.Equal(new[] { "Write tests" }, Names(oRepos.MyTasks(false)));
            Assert.Equal(new[] { "Write tests", "Review" }, Names(oRepos.MyTasks(true)));
        }

        [Fact]
        public void AddedFoldersVersionsAndFeaturesAreFoundAgain()
        {
            Repository oRepos = MainRepository();
            Project oProduct = (Project)oRepos.ProjectItemById(3);

            // Each added item is found again by the Id that its add call returned.
            ProjectFolder oFolder = oRepos.ProjectFolders.AddFolder("Labs");
            Assert.IsType<ProjectFolder>(oRepos.ProjectItemById(oFolder.Id));
            VersionFolder oDrafts = oProduct.VersionFolders.AddFolder("Ideas");
            Assert.IsType<VersionFolder>(oRepos.ProjectItemById(oDrafts.Id));

            Version oPlain = oProduct.Versions.AddVersion("2.0", null);
            // A version added without a base version gets no stream, so its StreamId is 0.
            Assert.Equal(0u, oRepos.ProjectItemById(oPlain.Id).StreamId);
            Version oBranched = oProduct.Versions.AddVersion("1.1", (Version)oRepos.ProjectItemById(4));
            // Streams are refreshed after the branched version was added, so the lookup below can
            // see its new stream.
            oRepos.RefreshStreams();
            Stream oStream = oRepos.Streams.ById(oRepos.ProjectItemById(oBranched.Id).StreamId);
            Assert.Equal("1.1", oStream.Name);
            // Branched from 1.0, the new stream carries 1.0's src/app.txt.
            Assert.NotNull(oStream.FileByPath("src/app.txt"));

            Feature oFeature = oBranched.Features.AddFeature("Search");
            Assert.IsType<Feature>(oRepos.ProjectItemById(oFeature.Id));
            // The new feature gets a stream of its own, and Version walks up to 1.1.
            Assert.NotEqual(0u, oFeature.StreamId);
            Assert.Equal("1.1", oFeature.Version.Name);
        }

        [Fact]
        public void CompleteAndMergePutsTheFeaturesFilesInItsParentsStream()
        {
            Repository oRepos = MainRepository();

            // Backlog holds tasks and Loose has no version above it. These three features report
            // pcmFailure rather than throwing.
            Assert.Equal(SDK.TPCMReturnCode.pcmFailure, ((Feature)oRepos.ProjectItemById(7)).CompleteAndMerge());
            Assert.Equal(SDK.TPCMReturnCode.pcmFailure, ((Feature)oRepos.ProjectItemById(12)).CompleteAndMerge());
            Assert.Equal(SDK.TPCMReturnCode.pcmFailure, ((Feature)oRepos.ProjectItemById(13)).CompleteAndMerge());

            Assert.Equal(SDK.TPCMReturnCode.pcmSuccess, ((Feature)oRepos.ProjectItemById(6)).CompleteAndMerge());
            Stream oParent = oRepos.Streams.ById(1);
            // The merge changeset takes the feature's name as its description and holds both files
            // of the Login stream.
            Changeset oMerge = oParent.SubmittedChangesets.GetLast();
            Assert.Equal("Login", oMerge.Description);
            Assert.Equal(2, oMerge.Items.Count);
            Assert.NotNull(oParent.FileByPath("src/login.txt"));
            // Once completed, Login no longer appears among 1.0's children.
            Assert.DoesNotContain("Login", Names(oRepos.ProjectChildren(oRepos.ProjectItemById(4), 962, 0)));

            Assert.Equal(new[] { "1.0", "Hotfix" }, Names(oMerge.LinkedProjectItems));

            // A feature completed straight after it is added leaves its version's files in place.
            Feature oNew = ((Version)oRepos.ProjectItemById(4)).Features.AddFeature("Telemetry");
            // The new feature has no changes of its own, and completing it still succeeds without
            // removing the merged file.
            Assert.Equal(SDK.TPCMReturnCode.pcmSuccess, oNew.CompleteAndMerge());
            Assert.NotNull(oParent.FileByPath("src/login.txt"));
        }
    }
}
