/*
 * Loads a seed, then checks the saved connections, the default connection's repositories, and that
 * a wrong password fails to connect.
 */
using System.Collections.Generic;
using MeltaTra.Client;
using Xunit;

namespace MeltaTra.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// Connection 1 saves a password that differs from bob's user entry, while connection 2
        /// matches alice's. The tests expect connection 2 to be the default.
        /// </summary>
        private const string Seed = @"
server|meltatra-test|7001
connection|1|meltatra-test|7001|bob|wrong|0
connection|2|meltatra-test|7001|alice|secret|1
user|10|alice|secret|Alice||
user|11|bob|right|Bob||
repos|1|Main|255
repos|2|Tools|255
";

        [Fact]
        public void ListsSavedConnectionsAndReadsTheDefaultConnectionsRepositories()
        {
            StandIn.Load(Seed);

            Assert.Equal(2, ConnectionFactory.All.Count);
            Connection oDefault = ConnectionFactory.Default;
            Assert.Equal(2u, oDefault.Id);
            Assert.Equal("meltatra-test", oDefault.Server);

            Repository oTools = oDefault.Repositories.ByName("Tools");
            Assert.Equal(2u, oTools.Id);
            // The uint indexer looks up a repository by id, unlike ByName above.
            Assert.Equal("Main", oDefault.Repositories[1u].Name);
        }

        [Fact]
        public void AConnectionWithTheWrongPasswordFailsToConnect()
        {
            StandIn.Load(Seed);

            Assert.False(ConnectionFactory.ById(1).Connect());
            Assert.True(ConnectionFactory.ById(2).Connect());
        }
    }
}
