/*
 * Uses the default saved connection to print the server, its repositories, and its users followed
 * by its groups. It then tries CreateNew once per argument and reports each refusal. Main returns
 * 0 when every step runs and 1 when no connection is saved or an EClientError is thrown.
 */
using System;
using MeltaTra.Client;

namespace MeltaTra.Examples
{
    /// <summary>
    /// Prints the default connection's repositories and users, then creates a repository for each
    /// name given on the command line.
    /// </summary>
    public static class ClientExample
    {
        /// <summary>Runs the example; 1 when the server cannot be used.</summary>
        public static int Main(string[] astrNames)
        {
            Connection oConnection = ConnectionFactory.Default;
            if (oConnection == null)
            {
                Console.WriteLine("No saved connection.");
                // This exit comes before the try block, so Shutdown is not called on this path.
                return 1;
            }
            try
            {
                Console.WriteLine("Server " + oConnection.Server);
                foreach (Repository oRepository in oConnection.Repositories)
                {
                    Console.WriteLine("  repository " + oRepository.Id + ": " + oRepository.Name);
                }
                // Users lists the users and then the groups.
                foreach (UserOrGroup oUser in oConnection.Users)
                {
                    Console.WriteLine("  " + (oUser.IsGroup ? "group " : "user ") + oUser.Id + ": " + oUser.Name);
                }
                foreach (string strName in astrNames)
                {
                    Repository oNew = oConnection.Repositories.CreateNew(strName);
                    if (oNew != null)
                    {
                        Console.WriteLine("Created repository " + oNew.Name + " with id " + oNew.Id);
                    }
                    else
                    {
                        // A null from CreateNew only says the repository was refused. Looking the
                        // name up afterwards tells whether a repository of that name already
                        // exists.
                        bool bTaken = oConnection.Repositories.ByName(strName) != null;
                        Console.WriteLine("Refused repository " + strName + (bTaken ? ": the name is taken" : ""));
                    }
                }
                return 0;
            }
            catch (EClientError oError)
            {
                Console.WriteLine("Error: " + oError.Message);
                return 1;
            }
            finally
            {
                // Runs on every exit from the try block, including both returns and any exception
                // other than EClientError, which still propagates after it.
                ConnectionFactory.Shutdown();
            }
        }
    }
}
