/*
 * Enumerates the users of a connection and, once they run out, its groups, yielding both as
 * UserOrGroup objects. User records come from native first and next calls that share the m_nPos
 * cursor. When those calls stop succeeding, a GroupEnum takes over for the rest. GetById looks up
 * a single user directly and leaves the enumeration state untouched.
 */
using System;
using System.Collections;

namespace MeltaTra.Client
{
    /// <summary>
    /// Walks the users and then the groups of a connection, so that Users finds both.
    /// </summary>
    public class UserEnum : IEnumerator
    {
        private Connection m_oConnection;
        private UserOrGroup m_oCurrent;
        /// <summary>
        /// Passed by reference to every native user call as its position.
        /// </summary>
        private uint m_nPos;
        /// <summary>Set once the users are done; the groups follow through it.</summary>
        private GroupEnum m_oGroupEnum;

        public UserEnum(Connection oConnect)
        {
            m_oConnection = oConnect;
            m_oCurrent = null;
            m_nPos = 0;
            m_oGroupEnum = null;
        }

        #region IEnumerator Members

        public object Current
        {
            get
            {
                // If Current is read before the first MoveNext, it fetches the first entry itself.
                // With no users and no groups it stays null.
                if (m_oCurrent == null)
                    MoveNext();
                return m_oCurrent;
            }
        }

        public bool MoveNext()
        {
            if (m_oGroupEnum == null)
            {
                SDK.TUser tUser = new SDK.TUser();
                SDK.TPCMReturnCode nRet;
                if (m_oCurrent == null)
                    nRet = SDK.PCM_GetFirstUser(m_oConnection.Handle, ref m_nPos, ref tUser);
                else
                    nRet = SDK.PCM_GetNextUser(m_oConnection.Handle, ref m_nPos, ref tUser);

                m_oConnection.HandleExceptions();

                if (nRet == SDK.TPCMReturnCode.pcmSuccess)
                {
                    m_oCurrent = NewUser(tUser);
                    return true;
                }
                // When the users run out, the same call falls through to the groups, so the
                // MoveNext that found no more users already returns the first group.
                m_oGroupEnum = new GroupEnum(m_oConnection);
            }
            if (m_oGroupEnum.MoveNext())
            {
                m_oCurrent = (UserOrGroup)m_oGroupEnum.Current;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the user with the given id; null if there is none.
        /// </summary>
        public UserOrGroup GetById(uint nUserId)
        {
            SDK.TUser tUser = new SDK.TUser();
            SDK.TPCMReturnCode nRet = SDK.PCM_GetUserById(m_oConnection.Handle, ref tUser, nUserId);

            m_oConnection.HandleExceptions();

            if (nRet == SDK.TPCMReturnCode.pcmSuccess)
                return NewUser(tUser);
            return null;
        }

        public void Reset()
        {
            // Clearing m_oGroupEnum sends the next MoveNext back to the user calls, and clearing
            // m_oCurrent makes that call ask for the first user.
            m_oCurrent = null;
            m_oGroupEnum = null;
        }

        #endregion

        private UserOrGroup NewUser(SDK.TUser tUser)
        {
            return new UserOrGroup(tUser.nId, tUser.strName, tUser.strDesc, tUser.strEmail, tUser.strAuth,
                tUser.bPasswordAuth, tUser.strCertCommonName, tUser.strNTCredentials, tUser.bLocked,
                tUser.anGroupId, tUser.tUserType, m_oConnection);
        }
    }
}
