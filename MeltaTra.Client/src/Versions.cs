using System;
#if !EXPORTED
using MeltaTra.SDK;
#endif

namespace MeltaTra.Client
{
	/// <summary>
	/// Summary description for Versions.
	/// </summary>
	public class Versions : MeltaTra.Client.ProjectItems
	{
		#region Constructors
		protected internal Versions(MeltaTra.Client.ProjectItem oItem) : base(oItem, 976u, SDK.StreamDataRecurseNone)
		{
		}

		protected internal Versions(MeltaTra.Client.ProjectItem oItem, uint nFlags, uint nRecurseFlags) : base(oItem, nFlags, nRecurseFlags)
		{
		}

		#endregion

    #region Class methods

    public Version AddVersion( string strName, Version oParentVersion )
    {
      SDK.TStreamType tStreamData;
      tStreamData = new SDK.TStreamType();
      tStreamData.pszName = strName;
      tStreamData.nParentId = ParentId;
      tStreamData.tType = SDK.TStreamDataType.pcmStreamTypeVersion;
      tStreamData.bIsActive = true;
      tStreamData.bInheritOwnerFromParent = true;
      tStreamData.bCreateNewStream = ( oParentVersion != null );
      if( oParentVersion != null )
      {
        // set the parent stream for cloning.
        tStreamData.nStreamParentId = oParentVersion.Id;
      }
      SDK.TPCMReturnCode tRet = SDK.PCM_CreateStreamType( m_oParent.Repository.Connection.Handle, GetQueryHandle(), ref tStreamData );
      m_oParent.Repository.Connection.HandleExceptions();
      if( tRet == SDK.TPCMReturnCode.pcmSuccess )
      {
        return new Version(tStreamData, m_oParent);
      }
      return null;
    }

    #endregion

  }
}
