#if !EXPORTED
using MeltaTra.SDK;
#endif

namespace MeltaTra.Client
{
	/// <summary>
	/// Summary description for VersionFolders.
	/// </summary>
	public class VersionFolders : MeltaTra.Client.ProjectItems
	{
		// Constructor
		protected internal VersionFolders(ProjectItem oParent) : base(oParent, 33728u, SDK.StreamDataRecurseNone)
		{
		}
		
		protected internal VersionFolders(ProjectItem oParent, uint nFlags, uint nRecurseFlags) : base(oParent, nFlags, nRecurseFlags)
		{
		}

    #region Class methods

    public VersionFolder AddFolder( string strName )
    {
      SDK.TStreamType tStreamData;
      tStreamData = new SDK.TStreamType();
      tStreamData.pszName = strName;
      tStreamData.nParentId = ParentId;
      tStreamData.tType = SDK.TStreamDataType.pcmStreamTypeVersionFolder;
      tStreamData.bIsActive = true;
      tStreamData.bInheritOwnerFromParent = true;
      SDK.TPCMReturnCode tRet = SDK.PCM_CreateStreamType( this.Repository.Connection.Handle, GetQueryHandle(), ref tStreamData );
      this.Repository.Connection.HandleExceptions();
      if( tRet == SDK.TPCMReturnCode.pcmSuccess )
      {
        return new VersionFolder(tStreamData, m_oParent);
      }
      return null;
    }
    #endregion

  }
}
