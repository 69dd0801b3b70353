/*
 * Exposes the policy sets known to a connection and the policies in each set. PolicySets
 * enumerates sets through PolicySetEnum, which reuses one TPolicySet struct across the SDK's first
 * and next calls; PolicySets can also fetch a single set by id. A PolicySet loads its policies on
 * the first read of PolicyArray and keeps them in a list that later reads reuse. Policies is a
 * thin view over that cached list for enumeration and searching, while its Count goes back to the
 * SDK every time.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace MeltaTra.Client
{

    /// <summary>
    /// Read-only snapshot of one policy, carrying its default both as a bool and as a string.
    /// </summary>
    public class Policy
    {
        private string m_strName;
        private string m_strDescription;
        private string m_strDefault;
        private bool m_bDefault;

        public Policy(string strName, string strDescription, string strDefault, bool bDefault)
        {
            m_strName = strName;
            m_strDescription = strDescription;
            m_bDefault = bDefault;
            m_strDefault = strDefault;
        }

        public string Name
        {
            get
            {
                return m_strName;
            }
        }
        public string Description
        {
            get
            {
                return m_strDescription;
            }
        }

        /// <summary>
        /// DefaultBool and DefaultString are stored side by side, and the class does not derive one
        /// from the other.
        /// </summary>
        public bool DefaultBool
        {
            get
            {
                return m_bDefault;
            }
        }

        public string DefaultString
        {
            get
            {
                return m_strDefault;
            }
        }
    }

    public class Policies : IEnumerable
    {
        private PolicySet m_oPolicySet;

        public Policies(PolicySet oPolicySet)
        {
            m_oPolicySet = oPolicySet;
        }

        /// <summary>
        /// Queried from the SDK on every read rather than counted from the cached list the
        /// enumerator uses.
        /// </summary>
        public int Count
        {
            get
            {

                uint nCount = 0;
                SDK.PCM_GetPolicyCount(m_oPolicySet.Connection.Handle,
                    m_oPolicySet.ID, ref nCount);
                m_oPolicySet.Connection.HandleExceptions();

                return (int)nCount;

            }
        }

        /// <summary>
        /// Both searches scan the cached list in load order and return the first policy whose field
        /// equals the argument under ordinal, case-sensitive ==, or null.
        /// </summary>
        public Policy ByName(string strName)
        {
            foreach (Policy oPolicy in this)
            {
                if (oPolicy.Name == strName)
                    return oPolicy;
            }

            return null;
        }
        public Policy ByDescription(string strDescription)
        {
            foreach (Policy oPolicy in this)
            {
                if (oPolicy.Description == strDescription)
                    return oPolicy;
            }

            return null;
        }


        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            // The first enumeration triggers the load through PolicyArray. The cached items are
            // copied into a new list, so an enumeration in progress is unaffected by later changes
            // to m_arrPolicies.
            List<Policy> oPolicies = new List<Policy>();

            foreach (Policy oPolicy in m_oPolicySet.PolicyArray)
            {
                oPolicies.Add(oPolicy);
            }

            return oPolicies.GetEnumerator();
        }

        #endregion
    }

    public class PolicySetEnum : IEnumerator
    {
        private Connection m_oConnection;
        private PolicySet m_oCurrent;
        /// <summary>
        /// Holds the SDK record between calls; the same struct is passed by reference to
        /// PCM_GetFirstPolicySet and PCM_GetNextPolicySet, and this class keeps no separate
        /// position value.
        /// </summary>
        private SDK.TPolicySet m_tPolicySet;
        

        public PolicySetEnum(Connection oConnect)
        {
            m_oConnection = oConnect;
            m_oCurrent = null;
            m_tPolicySet = new SDK.TPolicySet();
            
        }

        #region IEnumerator Members

        public object Current
        {
            get
            {
                if (m_oCurrent == null)
                    MoveNext();
                return m_oCurrent;
            }
        }

        public bool MoveNext()
        {

            SDK.TPCMReturnCode nRet;

            // A null m_oCurrent, initially or after Reset, restarts with PCM_GetFirstPolicySet;
            // Reset does not clear m_tPolicySet. A failed step returns false and leaves the last
            // set in m_oCurrent.
            if (m_oCurrent == null)
                nRet = SDK.PCM_GetFirstPolicySet(m_oConnection.Handle, ref m_tPolicySet);
            else
            {
                nRet = SDK.PCM_GetNextPolicySet(m_oConnection.Handle, ref m_tPolicySet);
            }

            // Check for any errors
            m_oConnection.HandleExceptions();


            // Create the next policy set
            if (nRet == SDK.TPCMReturnCode.pcmSuccess)
            {
                // Each step builds a new PolicySet whose policy list starts empty and unloaded.
                m_oCurrent = new PolicySet(m_tPolicySet.nID, m_tPolicySet.nReposID, m_tPolicySet.nStreamID,
                 m_tPolicySet.nUserID, m_tPolicySet.strPath, m_tPolicySet.strName,
                 m_tPolicySet.strDescription, m_oConnection);
                return true;
            }
            else
                return false;
        }


        public void Reset()
        {
            m_oCurrent = null;
        }
        #endregion
    }

    public class PolicySet
    {
        private uint m_nID;
        private uint m_nReposID;
        private uint m_nStreamID;
        private uint m_nUserID;
        private string m_strPath;
        private string m_strName;
        private string m_strDescription;
        /// <summary>
        /// Cache filled by LoadPolicies. m_bLoadedPolicies says whether it is valid, and while that
        /// flag is false every read of PolicyArray loads again.
        /// </summary>
        private List<Policy> m_arrPolicies;
        private bool m_bLoadedPolicies;
        private Connection m_oConnection;

        /// <summary>
        /// Stores the record fields and the connection used later to load policies; no SDK call
        /// happens here.
        /// </summary>
        public PolicySet(uint nID, uint nReposID, uint nStreamID, uint nUserID, string strPath, string strName, string strDescription, Connection oConnection)
        {
            m_nID = nID;
            m_nReposID = nReposID;
            m_nStreamID = nStreamID;
            m_nUserID = nUserID;
            m_strPath = strPath;
            m_strName = strName;
            m_strDescription = strDescription;
            m_arrPolicies = new List<Policy>();
            m_bLoadedPolicies = false;
            m_oConnection = oConnection;
        }

        public Connection Connection
        {
            get
            {
                return m_oConnection;
            }
        }

        public uint ID
        {
            get
            {
                return m_nID;
            }
        }

        public uint ReposID
        {
            get
            {
                return m_nReposID;
            }
        }
        public uint StreamID
        {
            get
            {
                return m_nStreamID;
            }
        }
        public uint UserID
        {
            get
            {
                return m_nUserID;
            }
        }
        public string Path
        {
            get
            {
                return m_strPath;
            }
        }
        public string Name
        {
            get
            {
                return m_strName;
            }
        }
        public string Description
        {
            get
            {
                return m_strDescription;
            }
        }

        /// <summary>
        /// Returns a new Policies view on each read, and all of them share this set's cached list.
        /// </summary>
        public Policies Policies
        {
            get
            {
                return new Policies(this);
            }
        }

        protected internal List<Policy> PolicyArray
        {
            get
            {
                // Triggers the load on first access; afterwards the same list instance is
                // returned, so the policies reflect the server only as of that load.
                if (!m_bLoadedPolicies)
                    LoadPolicies();

                return m_arrPolicies;
            }
        }

        /// <summary>
        /// Fills m_arrPolicies afresh; the loaded flag is set only after both checks pass, so an
        /// error leaves it false and a later call loads the list again.
        /// </summary>
        private void LoadPolicies()
        {
            // Clearing first keeps a retry after a failed load from adding the policies twice.
            m_arrPolicies.Clear();
            SDK.TPCMReturnCode nRet;
            SDK.TPolicy tPolicy;
            tPolicy = new SDK.TPolicy();
            uint nPos = 0;

            nRet = SDK.PCM_GetFirstPolicy(m_oConnection.Handle, ID, ref tPolicy, ref nPos);
            // Check for any errors
            m_oConnection.HandleExceptions();

            // Stops at the first code other than pcmSuccess. tPolicy and nPos are reused by
            // reference, and each Policy takes its fields out before the next call overwrites the
            // struct.
            while (nRet == SDK.TPCMReturnCode.pcmSuccess)
            {
                m_arrPolicies.Add(new Policy(tPolicy.strName, tPolicy.strDescription, tPolicy.strDefault, tPolicy.bDefault));
                nRet = SDK.PCM_GetNextPolicy(m_oConnection.Handle, ID, ref tPolicy, ref nPos);
            }

            // Check for any errors
            m_oConnection.HandleExceptions();

            m_bLoadedPolicies = true;
        }
    }

    public class PolicySets : IEnumerable, System.Collections.ICollection
    {
        private Connection m_oConnection;

        public PolicySets(Connection oConnect)
        {
            m_oConnection = oConnect;
        }

        #region ICollection Members

        public int Count
        {
            get
            {

                uint nCount = 0;
                // The return code of PCM_GetPolicySetCount is not inspected, and nCount stays 0
                // unless the SDK writes it.
                SDK.PCM_GetPolicySetCount(m_oConnection.Handle, ref nCount);

                // Check for any errors
                m_oConnection.HandleExceptions();

                return (int)nCount;

            }
        }

        public void CopyTo(Array array, int index)
        {

        }

        public bool IsSynchronized
        {
            get
            {
                return false;
            }
        }

        public object SyncRoot
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Direct fetch by id. Unlike IssueTypeEnum.GetById, it returns null rather than a
        /// placeholder on any non-success code.
        /// </summary>
        public PolicySet GetPolicySet(uint nID)
        {
            SDK.TPolicySet tPolicySet;
            SDK.TPCMReturnCode nRet;

            tPolicySet = new SDK.TPolicySet();

            nRet = SDK.PCM_GetPolicySet(m_oConnection.Handle, ref tPolicySet, nID);
            m_oConnection.HandleExceptions();

            if (nRet == SDK.TPCMReturnCode.pcmSuccess)
            {
                return new PolicySet(tPolicySet.nID, tPolicySet.nReposID, tPolicySet.nStreamID,
                    tPolicySet.nUserID, tPolicySet.strPath, tPolicySet.strName,
                    tPolicySet.strDescription, m_oConnection);
            }
            return null;
        }

        /// <summary>
        /// Indexer form of GetPolicySet, with the same null result on failure.
        /// </summary>
        public PolicySet this[uint nID]
        {
            get
            {
                return GetPolicySet(nID);
            }
        }
        #endregion

        #region IEnumerable Members

        public System.Collections.IEnumerator GetEnumerator()
        {
            return new PolicySetEnum(m_oConnection);
        }

        #endregion
    }
}
