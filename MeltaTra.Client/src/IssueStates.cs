/*
 * Lists the issue states of one issue type on a connection: Count asks the SDK directly, while
 * ById and ByName walk an IssueStateEnum that GetEnumerator builds fresh for that type, returning
 * the first match or null.
 */
using System.Collections.Generic;
using System.Collections;

namespace MeltaTra.Client
{
    public class IssueStates : IEnumerable
    {
        private Connection m_oConnection;
        private uint m_nIssueType;

        public IssueStates(Connection oConnect, uint nIssueTypeId)
        {
            m_oConnection = oConnect;
            m_nIssueType = nIssueTypeId;
        }

        public int Count
        {
            get
            {
                uint nCount = 0;
                SDK.PCM_GetIssueStateCount(m_oConnection.Handle, m_nIssueType, ref nCount);
                m_oConnection.HandleExceptions();

                // The SDK count is a uint, and in an unchecked context the cast turns any value
                // above int.MaxValue negative.
                return (int)nCount;
            }
        }

        public IssueState ById(uint nId)
        {
            foreach (IssueState oIssueState in this)
            {
                if (oIssueState.Id == nId)
                    return oIssueState;
            }

            return null;
        }

        /// <summary>
        /// Names compare with ==, so matching is ordinal and case-sensitive, and each search starts
        /// enumeration again from the first state.
        /// </summary>
        public IssueState ByName(string strName)
        {
            foreach (IssueState oIssueState in this)
            {
                if (oIssueState.Name == strName)
                    return oIssueState;
            }

            return null;
        }
        

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return new IssueStateEnum(m_oConnection, m_nIssueType);
        }

        #endregion
    }
}
