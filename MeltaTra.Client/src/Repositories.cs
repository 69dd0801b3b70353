namespace MeltaTra.Client
{
    using System.Collections;
 
    /// <summary> Represents the collection of repositories available to the connection. </summary>
    public class Repositories : IEnumerable
    {
        Connection m_oConnection;

        /// <summary> Used internally by the Client API. Not for public use. </summary>
        public Repositories(Connection oConnect)
        {
            m_oConnection = oConnect;
        }

        /// <summary> Returns an enumerator for iterating through the members of the collection. </summary>
        public IEnumerator GetEnumerator()
        {
            return m_oConnection.RepositoryArray.GetEnumerator();
        }

        /// <summary> Returns the number of members in this collection. </summary>
        public int Count { 
            get { return m_oConnection.RepositoryArray.Count;  }
        }

        /// <summary> Accesses the Repository with the specified repository ID. </summary>
        public Repository ById(uint nId)
        {
            // Linear scan over the connection's repository list; the first match wins.
            foreach (Repository oRepos in this)
            {
                if (oRepos.Id == nId)
                {
                    return oRepos;
                }
            }
            return null;
        }

        /// <summary> Accesses the Repository with the specified name. </summary>
        public Repository ByName(string strName)
        {
            foreach (Repository oRepos in this)
            {
                // Name matching is exact and case-sensitive, and the first repository with that
                // name is returned.
                if (oRepos.Name == strName)
                {
                    return oRepos;
                }
            }
            return null;
        }

        /// <summary>Creates a new repository and returns the new repository or Null if the operation failed.</summary>
        public Repository CreateNew(string strName)
        {
            SDK.TPCMReturnCode ret = SDK.PCM_CreateRepository(m_oConnection.Handle, strName);
            m_oConnection.HandleExceptions();
            if(ret == SDK.TPCMReturnCode.pcmSuccess)
            {
                // The connection is refreshed so the new repository appears in its list before it
                // is looked up by name.
                m_oConnection.RefreshConnection();
                // If another repository already has this name, the first one found is returned,
                // which may not be the new one.
                return m_oConnection.Repositories.ByName(strName);
            }
            // Null when the server does not return OK, unless HandleExceptions has already thrown.
            return null;
        }

        /// <summary> Returns the repository specified</summary>
        public Repository this[uint nReposId] { 
            get { return ById(nReposId); }
        }
	
        /// <summary> Returns the repository with the specified name</summary>
        public Repository this[string strName] { 
            get { return ByName(strName); }
        }
    }
}
