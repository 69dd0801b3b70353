#if !EXPORTED
using MeltaTra.SDK;
#endif

namespace MeltaTra.Client
{
    /// <summary>
    /// Summary description for UserOrGroup.
    /// </summary>
    public class UserOrGroup
    {
        public UserOrGroup(uint nId, string strName, string strDesc, string strEmail, string strAuth, bool bPasswordAuth, string strCertCommonName, string strNTCredentials, bool bLocked, uint[] anGroupId, SDK.TPCMUserType tUserType, Connection oConnection)
        {
            m_nId = nId;
            m_strName = strName;
            m_strDesc = strDesc;
            m_strEmail = strEmail;
            m_strAuth = strAuth;
            m_bPasswordAuth = bPasswordAuth;
            m_strCertCommonName = strCertCommonName;
            m_strNTCredentials = strNTCredentials;
            m_bLocked = bLocked;
            m_anGroupId = anGroupId;
            m_bGroup = false;
            m_tUserType = tUserType;
            m_oConnection = oConnection;
        }

        public UserOrGroup(uint nId, string strName, string strDesc, SDK.TPCMUserType tUserType, Connection oConnection)
        {
            m_nId = nId;
            m_strName = strName;
            m_strDesc = strDesc;
            m_strEmail = string.Empty;
            m_strAuth = string.Empty;
            m_bPasswordAuth = false;
            m_strCertCommonName = string.Empty;
            m_strNTCredentials = string.Empty;
            m_bLocked = false;
            m_anGroupId = null; // For groups, this will be null
            m_bGroup = true;
            m_tUserType = tUserType;
            m_oConnection = oConnection;
        }

        public UserOrGroup(uint nId, Connection oConnection)
        {
            m_nId = nId;
            m_oConnection = oConnection;
            if( !FillFromId )
            {
                m_strName = "None";
            }
        }

        #region Class properties

        public uint Id
        {
            get { return m_nId; }
        }

        public string Name
        {
            get { return m_strName; }
        }

        public string Desc
        {
            get { return m_strDesc; }
        }

        public string Email
        {
            get { return m_strEmail; }
        }

        public string Auth
        {
            get { return m_strAuth; }
        }
        public bool PasswordAuth
        {
            get { return m_bPasswordAuth; }
        }
        public string CertCommonName
        {
            get { return m_strCertCommonName; }
        }
        public string NTCredentials
        {
            get { return m_strNTCredentials; }
        }

        public bool Locked
        {
            get { return m_bLocked; }
        }

        public uint[] Groups
        {
            get { return m_anGroupId; }
        }

        public bool IsGroup
        {
            get { return m_bGroup; }
        }

        public SDK.TPCMUserType UserType
        {
            get { return m_tUserType; }
        }

        #endregion

        #region Class methods

        public bool CanPerformAction(IssueAction oAction)
        {
            if( oAction == null )
            {
                return false;
            }
            for( int nI = 0; nI < oAction.ValidOperators.Count; nI++ )
            {
                UserOrGroup oUserOrGroup = oAction.ValidOperators[ nI ];
                if( oUserOrGroup == null )
                {
                    continue;
                }
                if( oUserOrGroup.UserType == SDK.TPCMUserType.pcmuserEveryone )
                {
							return true;
                }
                // If the user is this user or is in this group then return success
                UserOrGroup oActionOperator = oAction.ValidOperators[ nI ];
                if( oActionOperator != null )
                {
                    if( IsPartOf( oActionOperator.Id ) )
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool CanModifyIssue(Issue oIssue)
        {
            return IsPartOf(oIssue.OwnerId);
        }

        public bool Delete()
        {
            SDK.TPCMReturnCode tRet = SDK.TPCMReturnCode.pcmFailure;
            if( m_bGroup )
            {
                tRet = SDK.PCM_DeleteGroup( m_oConnection.Handle, m_strName );
            }
            else
            {
                tRet = SDK.PCM_DeleteUser( m_oConnection.Handle, m_strName );
            }
            m_oConnection.HandleExceptions();
            return ( tRet == SDK.TPCMReturnCode.pcmSuccess );
        }

        // Adds the specified use or group to/from this group
        public bool MapUserGroup(string strUserOrGroup, bool bRemove)
        {
            SDK.TPCMReturnCode tRet = SDK.TPCMReturnCode.pcmFailure;
            if( m_bGroup )
            {
                tRet = SDK.PCM_MapGroup( m_oConnection.Handle, strUserOrGroup, m_strName, bRemove );
            }
            else
            {
                tRet = SDK.PCM_MapGroup( m_oConnection.Handle, m_strName, strUserOrGroup, bRemove );
            }
            m_oConnection.HandleExceptions();
            return ( tRet == SDK.TPCMReturnCode.pcmSuccess );
        }

        #endregion

        #region Private Methods

        // Return true if this user or group is equal to the passed user/group or if
        // the passed user/group is in my group membership list
        private bool IsPartOf(uint nUserOrGroupId)
        {
            if (nUserOrGroupId == m_nId)
            {
                return true;
            }
            for (int nI = 0; m_anGroupId != null && nI < m_anGroupId.Length && m_anGroupId[nI] != 0; nI++)
            {
                if (nUserOrGroupId == m_anGroupId[nI])
                {
                    return true;
                }
            }
            return false;
        }

        // make a best attempt to find this user/group on the server from its ID. Use sparingly!!
        private bool FillFromId
        {
            get 
            {
                // Try Users
                UserEnum oUsers = new UserEnum( m_oConnection );
                UserOrGroup oUserOrGroup = oUsers.GetById( m_nId );
                if( oUserOrGroup != null )
                {
                    m_nId = oUserOrGroup.m_nId;
                    m_strName = oUserOrGroup.m_strName;
                    m_strDesc = oUserOrGroup.m_strDesc;
                    m_strEmail = oUserOrGroup.m_strEmail;
                    m_strAuth = oUserOrGroup.m_strAuth;
                    m_bPasswordAuth = oUserOrGroup.m_bPasswordAuth;
                    m_strCertCommonName = oUserOrGroup.m_strCertCommonName;
                    m_strNTCredentials = oUserOrGroup.m_strNTCredentials;
                    m_bLocked = oUserOrGroup.m_bLocked;
                    m_anGroupId = oUserOrGroup.m_anGroupId;
                    m_bGroup = oUserOrGroup.m_bGroup;
                    m_tUserType = oUserOrGroup.m_tUserType;
                    return true;
                }
                // try groups
                GroupEnum oGroups = new GroupEnum( m_oConnection );
                oUserOrGroup = oGroups.GetById( m_nId );
                if( oUserOrGroup != null )
                {
                    m_nId = oUserOrGroup.m_nId;
                    m_strName = oUserOrGroup.m_strName;
                    m_strDesc = oUserOrGroup.m_strDesc;
                    m_bGroup = oUserOrGroup.m_bGroup;
                    m_tUserType = oUserOrGroup.m_tUserType;
                    return true;
                }
                return false; // Couldn't find it
            }
        }
        #endregion

        #region Private Data Members

        private uint m_nId;
        private string m_strName;	// user or group name
        private string m_strDesc;
        private string m_strEmail;
        private string m_strAuth;		// for web
        private bool m_bPasswordAuth; // Set to true to use password authentication
        private string m_strCertCommonName;
        private string m_strNTCredentials;
        private bool m_bLocked;	// can user log in?
        private uint[] m_anGroupId;	// groups that user is in, null terminated
        private bool m_bGroup;
        private SDK.TPCMUserType m_tUserType;
        private Connection m_oConnection;
        #endregion
    }
}
