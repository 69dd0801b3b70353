/*
 * Tests of the issue-tracking client model, run against a pipe-separated seed that StandIn.Load
 * installs before each test reads it through ConnectionFactory.Default. Issue types are read back
 * with their fields, states and actions, and issues are found by id, ref and view. The tests check
 * field validation messages, creating issues from staged values, action permissions and state
 * moves, and linking an issue to the changeset whose description names it. Each test calls
 * StandIn.Load before it touches the connection, so it starts from the seed and not from what an
 * earlier test wrote.
 */
using System.Collections.Generic;
using System.Linq;
using MeltaTra.Client;
using Xunit;

namespace MeltaTra.Tests
{
    public class IssuesTests
    {
        /// <summary>
        /// One record per line, with the first field naming the kind. Issue 43 refers to state 99,
        /// which no state record defines; the Unknown-state checks rely on that.
        /// </summary>
        private const string Seed = @"
server|meltatra-test|7001
connection|1|meltatra-test|7001|alice|secret|1
user|10|alice|secret|Alice||20
user|11|bob|pw|Bob||
user|12|carol|pw|Carol||
group|20|Developers|Developers|0
group|21|Everyone|Everyone|1
repos|1|Main|255
issuetype|1|Bug|BUG-%d|100|2|101|<panel>bug</panel>
issuetype|2|Task|TSK-%d|200|5|0|
field|1|1|Severity|Severity|3|1|0|1|5||0
field|2|1|Summary|Summary||0|10|0|0||0
field|3|1|Kind|Kind|Crash|3|0|0|0|Crash;Hang|0
field|5|2|Title|Title||0|40|0|0||0
state|50|1|Open|Open|1|1|1,2|101,102|0|100
state|51|1|Fixed|Fixed|6|0|2|103|1|101
state|52|1|Closed|Closed|10|0|||0|102
state|60|2|Todo|Todo|0|1|5||0|200
action|100|1|Create|Create|50|0|11,20|21|2|11|0|0
action|101|1|Fix|Fix|51|0|11|11,20|1|10,20|0|0
action|102|1|Close|Close|52|0||21|||0|0
action|103|1|Reopen|Reopen|50|0|10|21|||0|0
action|200|2|Create|Create|60|0|21|21|5||0|0
view|1|30|0|Queues|1|
view|1|31|30|Bugs|0|1
view|1|32|0|Tasks|0|2
issue|1|40|BUG-1|1|50|10|1=3;2=Crash
issue|1|41|BUG-2|1|50|20|2=Hang
issue|1|42|TSK-1|2|60|10|5=Write the guide
issue|1|43|BUG-7|1|99|10|2=Lost
";

        /// <summary>
        /// Keeps enumeration order, so Assert.Equal compares the expected names position by
        /// position.
        /// </summary>
        private static IEnumerable<string> Names(IEnumerable<UserOrGroup> arrUsers)
        {
            return arrUsers.Select(o => o.Name);
        }

        /// <summary>
        /// Cast&lt;Issue&gt; lets LINQ run over the Issues collection; refs come out in the
        /// collection's own order.
        /// </summary>
        private static string[] Refs(Issues oIssues)
        {
            return oIssues.Cast<Issue>().Select(o => o.Ref).ToArray();
        }

        [Fact]
        public void IssueTypesGiveTheirFieldsStatesAndActions()
        {
            StandIn.Load(Seed);
            IssueTypes oTypes = ConnectionFactory.Default.IssueTypes;

            Assert.Equal(2, oTypes.Count);
            Assert.Equal("Task", oTypes.ById(2).Name);
            IssueType oBug = oTypes.ByName("Bug");
            Assert.Equal("<panel>bug</panel>", oBug.XrcString);
            Assert.Equal("Create", oBug.CreationAction.Name);
            Assert.Equal("Summary", oBug.DisplayField.Name);
            // The seed gives Bug fields 1–3, states 50–52 and actions 100–103, which is 3, 3 and
            // 4. Task's field 5, state 60 and action 200 must not be counted.
            Assert.Equal(new[] { 3, 3, 4 }, new[] { oBug.Fields.Count, oBug.States.Count, oBug.Actions.Count });

            IssueState oOpen = oBug.States.ByName("Open");
            // The seed record for Open holds no path, so this value is computed by the client.
            Assert.Equal("Images/IssueInactive1.gif", oOpen.ImagePath);
            // Open's record lists actions 101,102 and fields 1,2, and the names come back in that
            // listed order.
            Assert.Equal(new[] { "Fix", "Close" }, oOpen.ValidActions.Select(o => o.Name));
            Assert.Equal(new[] { "Severity", "Summary" }, oOpen.ModifiableFields.Select(o => o.Name));

            IssueAction oFix = oBug.Actions.ByName("Fix");
            // The users and groups in Fix's record resolve to names: 11 is bob, 20 is Developers
            // and 10 is alice. Fix's end state 51 is Fixed.
            Assert.Equal(new[] { "bob" }, Names(oFix.ValidEndUsers));
            Assert.Equal(new[] { "bob", "Developers" }, Names(oFix.ValidOperators));
            Assert.Equal(new[] { "Severity" }, oFix.MandatoryFields.Select(o => o.Name));
            Assert.Equal(new[] { "alice", "Developers" }, Names(oFix.NotifiedUsers));
            Assert.Equal("Fixed", oFix.EndState.Name);
        }

        [Fact]
        public void AFieldRefusesAValuePastItsLimits()
        {
            StandIn.Load(Seed);
            IssueFields oFields = ConnectionFactory.Default.IssueTypes.ByName("Bug").Fields;
            IssueField oSeverity = oFields.ByName("Severity");
            // Each failing call leaves only its own message in strError, as the asserts below
            // show, so the string is replaced rather than appended to.
            string strError = "";

            // Summary's limit is 10 and "Eleven long" has 11 characters, so it is refused.
            Assert.False(oFields.ByName("Summary").Validate("Eleven long", ref strError));
            Assert.Equal("Field 'Summary' must be shorter than '10' characters\n", strError);
            // For a numeric field, the message names the first character that is not a digit.
            Assert.False(oSeverity.Validate("4x", ref strError));
            Assert.Equal("Numeric Field 'Severity' cannot contain a 'x'\n", strError);
            Assert.False(oSeverity.Validate("6", ref strError));
            Assert.Equal("Field 'Severity' must be between '1' and '5'\n", strError);
            Assert.True(oSeverity.Validate("5", ref strError));
            // An 11-digit value, past the int range, still yields the range message and not an
            // overflow exception.
            Assert.False(oSeverity.Validate("99999999999", ref strError));
            Assert.Equal("Field 'Severity' must be between '1' and '5'\n", strError);
        }

        [Fact]
        public void AnIssueAddedForAValidEndUserIsCreatedWithItsValues()
        {
            StandIn.Load(Seed);
            Connection oConn = ConnectionFactory.Default;
            Repository oMain = oConn.Repositories.ByName("Main");
            IssueActionEvent oEvent = null;
            // The handler only records the event. The loop further down waits for it to arrive.
            oConn.IssueAction += o => oEvent = o;

            // The new issue is owned by user 10 (alice) and has description "Seen at start". Its
            // values are only staged until UpdateIssueValues runs.
            Issue oNew = oMain.Issues.Add(oConn.IssueTypes.ByName("Bug"), oMain, new UserOrGroup(10, oConn), "Seen at start", 0);
            Assert.True(oNew.AddIssueValueForUpdate(new IssueValue(2, "Crash")));
            Assert.True(oNew.AddIssueValueForUpdate(new IssueValue(1, "2")));
            // The two staged values are written together here; only after this call can the issue
            // be found by ref.
            Assert.True(oNew.UpdateIssueValues());

            // The expected ref comes from the BUG-%d pattern in Bug's seed record.
            Issue oRead = oMain.Issues.ByRef("BUG-4");
            Assert.Equal(oNew.Id, oRead.Id);
            Assert.Equal("BUG-4", oMain.Issues[oNew.Id].Ref);
            Assert.Equal(40u, oMain.Issues["BUG-1"].Id);
            // Four seeded issues plus the new one.
            Assert.Equal(5, oMain.Issues.Count);
            Assert.Equal(2, oRead.Values.Count);
            Assert.Equal("2", oRead.FieldByName("Severity", true).Value);
            // Bug's display field is Summary (field 2), which was given "Crash".
            Assert.Equal("Crash", oRead.DisplayField.Value);
            Assert.Equal("alice", oRead.Owner.Name);
            Assert.Equal("Open", oRead.State.Name);

            // The event may arrive after the call that caused it, so up to five WaitForSysEvent
            // calls run before the assert.
            for (int n = 0; n < 5 && oEvent == null; n++)
                oConn.WaitForSysEvent();
            Assert.Equal(oNew.Id, oEvent.Issue.Id);
            Assert.Equal(new[] { "Main", "Bug", "Create" },
                new[] { oEvent.Repository.Name, oEvent.IssueType.Name, oEvent.IssueAction.Name });
        }

        [Fact]
        public void CreatingAndUpdatingKeepToTheCreationActionAndThePendingValues()
        {
            // Adds a Note type whose Create action 300 is used to show that Add can refuse.
            StandIn.Load(Seed + "issuetype|3|Note|NOTE-%d|300|0|0|\naction|300|3|Create|Create|0|0||21|||0|0\n");
            Connection oConn = ConnectionFactory.Default;
            Repository oMain = oConn.Repositories.ByName("Main");
            IssueType oBug = oConn.IssueTypes.ByName("Bug");

            // Carol (12) may not create a Bug, and Add returns null instead of throwing.
            Assert.Null(oMain.Issues.Add(oBug, oMain, new UserOrGroup(12, oConn), "", 0));
            Assert.Null(oMain.Issues.Add(oConn.IssueTypes.ByName("Note"), oMain, null, "", 0));
            // Bob (11) is accepted. The issue is not yet stored: its Id stays 0 until an update
            // succeeds.
            Issue oNew = oMain.Issues.Add(oBug, oMain, new UserOrGroup(11, oConn), "", 0);
            oNew.AddIssueValueForUpdate(new IssueValue(1, "4"));
            // With only Severity staged the update is refused, and the issue is never created.
            Assert.False(oNew.UpdateIssueValues());
            Assert.Equal(0u, oNew.Id);
            oNew.AddIssueValueForUpdate(new IssueValue(2, "Hang"));
            // AbortUpdate drops the staged values, so the next update has nothing valid to write
            // and fails again. The count stays at the seeded 4.
            oNew.AbortUpdate();
            Assert.False(oNew.UpdateIssueValues());
            Assert.Equal(4, oMain.Issues.Count);

            // On an existing issue, the aborted Freeze is discarded and only Severity 5 is
            // written. The seeded Crash is kept, and values stay in field order.
            Issue oBug1 = oMain.Issues.ById(40);
            oBug1.AddIssueValueForUpdate(new IssueValue(2, "Freeze"));
            oBug1.AbortUpdate();
            oBug1.AddIssueValueForUpdate(new IssueValue(1, "5"));
            Assert.True(oBug1.UpdateIssueValues());
            Assert.Equal(new[] { "5", "Crash" }, oBug1.Values.Cast<IssueValue>().Select(o => o.Value));
        }

        [Fact]
        public void AnActionMovesTheIssueOnlyWhenItsStateAllowsIt()
        {
            StandIn.Load(Seed);
            Connection oConn = ConnectionFactory.Default;
            Repository oMain = oConn.Repositories.ByName("Main");
            IssueActions oActions = oConn.IssueTypes.ByName("Bug").Actions;
            // The array holds bob, alice and carol, in that order, and is indexed below.
            UserOrGroup[] arrUsers = { new UserOrGroup(11, oConn), new UserOrGroup(10, oConn), new UserOrGroup(12, oConn) };

            // Alice is admitted to Fix through group 20, which her user record lists. Carol names
            // no group and is refused.
            Assert.Equal(new[] { true, true, false }, arrUsers.Select(o => o.CanPerformAction(oActions.ByName("Fix"))));
            // Carol's record names no group, yet Reopen's group 21 admits her.
            Assert.True(arrUsers[2].CanPerformAction(oActions.ByName("Reopen")));
            Assert.Equal(new[] { true, true, false }, new[] { arrUsers[1].CanModifyIssue(oMain.Issues.ById(40)),
                arrUsers[1].CanModifyIssue(oMain.Issues.ById(41)), arrUsers[2].CanModifyIssue(oMain.Issues.ById(40)) });

            // Fix passes bob as the issue's new owner.
            Assert.True(oMain.Issues.ById(40).PerformAction(oActions.ByName("Fix"), arrUsers[0], "Fixed", 0));
            Issue oFixed = oMain.Issues.ById(40);
            Assert.Equal("Fixed", oFixed.State.Name);
            Assert.Equal("bob", oFixed.Owner.Name);
            // Fixed's record lists only action 103 (Reopen), so Close is refused and the state
            // does not change.
            Assert.False(oFixed.PerformAction(oActions.ByName("Close"), null, "", 0));
            Assert.Equal("Fixed", oMain.Issues.ById(40).State.Name);

            // Close names no end user, so the issue is left without an owner.
            Assert.True(oMain.Issues.ById(41).PerformAction(oActions.ByName("Close"), null, "", 0));
            // The ownerless issue still has an Owner object, named "None", rather than null.
            Assert.Equal("None", oMain.Issues.ById(41).Owner.Name);

            // Because state 99 is undefined, the issue gets an Unknown state that lets all three
            // Bug fields be modified.
            IssueState oUnknown = oMain.Issues.ById(43).State;
            Assert.Equal("Unknown", oUnknown.Name);
            Assert.Equal(3, oUnknown.ModifiableFields.Count);
        }

        [Fact]
        public void AViewListsOnlyTheIssueTypesItShows()
        {
            StandIn.Load(Seed);
            Repository oMain = ConnectionFactory.Default.Repositories.ByName("Main");

            // Only the views with parent 0 are counted: 30 Queues and 32 Tasks. View 31, Bugs,
            // sits under 30 and is reached by path.
            Assert.Equal(2, oMain.IssueViews.Count);
            Issues oBugs = oMain.IssueViews.ByPath("Queues/Bugs").Issues;
            // Bugs shows type 1, so all three BUG issues come back in seed order, including BUG-7
            // with its undefined state.
            Assert.Equal(new[] { "BUG-1", "BUG-2", "BUG-7" }, Refs(oBugs));
            Assert.Equal(3, oBugs.Count);
            Assert.Equal("TSK-1", Assert.Single(Refs(oMain.IssuesByView(32))));
            Assert.Equal(3, oMain.Issues.ByView("Bugs").Count);
            // An unknown view name gives an empty Issues rather than null, and both of its
            // indexers return null.
            Issues oNone = oMain.Issues.ByView("No such view");
            Assert.Empty(oNone);
            Assert.Equal(0, oNone.Count);
            Assert.Null(oNone["BUG-1"]);
            Assert.Null(oNone[40u]);
        }

        [Fact]
        public void AnIssuesChangesetIsTheSubmittedChangeThatNamesIt()
        {
            // Reuses the workspace seed, adding a Bug type and two issues that have no values.
            StandIn.Load(WorkspaceTests.Seed + "issuetype|1|Bug|BUG-%d|0|0|0|\nissue|1|40|BUG-1|1|0|10|\nissue|1|41|BUG-2|1|0|10|\n");
            Workspace oWorkspace = WorkspaceTests.Open();
            oWorkspace.UpdateToLatest(out _);
            // The submitted description names BUG-1, so only BUG-1 links to this changeset. BUG-2
            // is named nowhere and gets null.
            Changeset oChange = WorkspaceTests.SubmitEdit(oWorkspace, "fixed", "Fixes BUG-1");

            Issues oIssues = oWorkspace.Repository.Issues;
            Assert.Equal(oChange.Id, oIssues["BUG-1"].Changeset().Id);
            Assert.Null(oIssues["BUG-2"].Changeset());
        }
    }
}
