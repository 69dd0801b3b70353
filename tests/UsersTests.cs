/*
 * Checks user and group management through ConnectionFactory.Default. The seed holds one user,
 * alice, who already belongs to group devs, and a second group, everyone. The tests add users and
 * groups and delete them again, and map a user into and out of a group from either side. They also
 * build a UserOrGroup straight from an id.
 */
using System.Linq;
using MeltaTra.Client;
using Xunit;

namespace MeltaTra.Tests
{
    public class UsersTests
    {
        private const string Seed = @"
server|meltatra-test|7001
connection|1|meltatra-test|7001|alice|secret|1
user|10|alice|secret|Alice|alice@example.org|20
group|20|devs|Developers|0
group|21|everyone|Everyone|1
";

        [Fact]
        public void UsersAndGroupsAreAddedFoundCountedAndDeleted()
        {
            StandIn.Load(Seed);
            Connection oConnection = ConnectionFactory.Default;
            Users oUsers = oConnection.Users;
            Groups oGroups = new Groups(oConnection);

            // Add returns the new entry, or null when the name is taken, as the second bob shows.
            // Count covers users only, so alice and bob give 2.
            UserOrGroup oBob = oUsers.Add("bob", "pw", "Bob", "bob@example.org", "", "", true, false);
            Assert.Equal("bob@example.org", oUsers.ById(oBob.Id).Email);
            Assert.Equal(2, oUsers.Count);
            Assert.Null(oUsers.Add("bob", "other", "", "", "", "", true, false));

            // Groups.Count is 3 here: devs, everyone and qa.
            UserOrGroup oQa = oGroups.Add("qa", "Testers");
            Assert.Equal("Testers", oGroups.ById(oQa.Id).Desc);
            Assert.Equal(3, oGroups.Count);
            Assert.Null(oGroups.Add("qa", "Again"));
            // Users walks the groups after the users.
            Assert.True(oUsers.ByName("qa").IsGroup);

            // Delete returns true once and false when the entry is already gone.
            Assert.True(oBob.Delete());
            Assert.True(oQa.Delete());
            Assert.Null(oUsers.ByName("bob"));
            Assert.Null(oGroups.ByName("qa"));
            Assert.False(oBob.Delete());
        }

        [Fact]
        public void MapUserGroupPutsTheGroupIntoTheUsersGroupsAndTakesItOut()
        {
            StandIn.Load(Seed);
            Connection oConnection = ConnectionFactory.Default;
            UserOrGroup oAlice = oConnection.Users.ByName("alice");
            UserOrGroup oDevs = new Groups(oConnection).ByName("devs");

            // MapUserGroup takes the name of the other side: from alice it names a group, from
            // devs it names a user. As the lists below show, false adds the mapping and true
            // removes it.
            Assert.True(oAlice.MapUserGroup("everyone", false));
            // Groups is read up to its first zero; alice starts in group 20 from the seed and
            // gains 21.
            Assert.Equal(new uint[] { 20, 21 }, oConnection.Users.ByName("alice").Groups.TakeWhile(n => n != 0));
            Assert.True(oDevs.MapUserGroup("alice", true));
            Assert.Equal(new uint[] { 21 }, oConnection.Users.ByName("alice").Groups.TakeWhile(n => n != 0));
            Assert.False(oAlice.MapUserGroup("nobody", false));
        }

        [Fact]
        public void UserOrGroupFromAnIdFillsAUserOrAGroupOrNone()
        {
            StandIn.Load(Seed);
            Connection oConnection = ConnectionFactory.Default;

            UserOrGroup oUser = new UserOrGroup(10, oConnection);
            Assert.Equal("alice", oUser.Name);
            Assert.False(oUser.IsGroup);
            UserOrGroup oGroup = new UserOrGroup(21, oConnection);
            Assert.Equal("everyone", oGroup.Name);
            Assert.Equal(SDK.TPCMUserType.pcmuserEveryone, oGroup.UserType);
            // An id that matches neither a user nor a group yields the name None instead of
            // failing.
            Assert.Equal("None", new UserOrGroup(99, oConnection).Name);
        }
    }
}
