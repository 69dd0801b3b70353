using System;
using System.Collections;

#if !EXPORTED
using MeltaTra.SDK;
#endif

namespace MeltaTra.Client
{
	/// <summary>
	/// Summary description for Users
	/// </summary>
	public class Users : IEnumerable, ICollection
	{
	#region Constructors

		public Users(Connection oConnect)
		{
		  m_oConnection = oConnect;
		}

    #endregion

    #region Class methods

    public UserOrGroup Add( string strName, string strPassword, string strDescription, string strEmail, string strNTCredentials, string strCertCommonName, bool bPassAuth, bool bUnixAuth )
    {
      SDK.TPCMReturnCode tRet = SDK.PCM_AddUser( m_oConnection.Handle, strName, strPassword, strDescription, strEmail, strNTCredentials, strCertCommonName, bPassAuth, bUnixAuth );
      m_oConnection.HandleExceptions();
      if( tRet == SDK.TPCMReturnCode.pcmSuccess )
      {
        return ByName( strName );
      }
      return null;
    }

    #endregion

  #region ICollection Members

    public int Count
    {
      get 
      {
        uint nCount = 0;
        SDK.PCM_GetUserCount( m_oConnection.Handle, ref nCount );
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
        return true; // all reads are from the database, so we are synched :)
      }
    }

    public object SyncRoot
    {
      get 
      {
        // I don't think we need to use SyncRoot as we are all database connected?
        return null;
      }
    }

  #endregion

	#region IEnumerable Members
		public UserOrGroup ById(uint nId)
		{
			// Rely on this to be enumerating everyone and groups
			foreach (UserOrGroup oUserOrGroup in this)
			{
				if (oUserOrGroup.Id == nId)
				{
					return oUserOrGroup;
				}
			}
			return null;
		}

		public UserOrGroup ByName(string strName)
		{
			// Rely on this to be enumerating everyone and groups
			foreach (UserOrGroup oUserOrGroup in this)
			{
				if (oUserOrGroup.Name == strName)
				{
					return oUserOrGroup;
				}
			}
			return null;
		}

		public IEnumerator GetEnumerator()
		{
			// rely on GetEnum to return us the filter we want - includes both Users AND groups
			return new UserEnum( m_oConnection );
		}
  #endregion

		private Connection m_oConnection;
  }
}
