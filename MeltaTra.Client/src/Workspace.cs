using System;
#if !EXPORTED
using MeltaTra.SDK;
#endif

namespace MeltaTra.Client
{
  public class Workspace 
  {
    #region Constructor

    internal Workspace(Repository oRepos, SDK.TWorkspace tWorkspace)
    {
      m_oRepository = oRepos;
      m_tWorkspace = tWorkspace;
    }

    ~Workspace()
    {
      // release handle here
      SDK.PCM_ReleaseWorkspace(m_tWorkspace.tHandle);
    }

    #endregion

    #region Class properties

    public uint Identity
    {
      get { return m_tWorkspace.nId; }
    }

    public string Path
    {
      get { return m_tWorkspace.strPath; }
    }

    public string FriendlyPath
    {
      get { return m_tWorkspace.strFriendlyPath; }
    }

    public Repository Repository
    {
      get { return m_oRepository; }
    }

    public Stream Stream
    {
      get { return m_oRepository.Streams.ById(m_tWorkspace.nStreamID); }
    }

    public WSFolder RootFolder
    {
      get 
      {
          SDK.TWSFolderInfo tFolderInfo = new SDK.TWSFolderInfo();
					SDK.TPCMReturnCode tRet;

					tRet = SDK.PCM_GetWSFolder(Handle,
						String.Empty, SDK.TPCMWSPathType.pcmPathTypeFolderOnly,
						ref tFolderInfo);
					Repository.Connection.HandleExceptions();

					if (tRet == SDK.TPCMReturnCode.pcmSuccess)
					{
							return new WSFolder(this, tFolderInfo);
					}

					return null;
      }
    }

    public WSFolder Folder(string strPath)
    {
			SDK.TWSFolderInfo tFolderInfo = new SDK.TWSFolderInfo();
			SDK.TPCMReturnCode tRet;

			tRet = SDK.PCM_GetWSFolder(Handle,
				strPath, SDK.TPCMWSPathType.pcmPathTypeFolderOnly,
				ref tFolderInfo);
			Repository.Connection.HandleExceptions();

			if (tRet == SDK.TPCMReturnCode.pcmSuccess)
			{
					return new WSFolder(this, tFolderInfo);
			}

			return null;
   }

    public WSFile File(string strPath)
    {
      WSFolder oHomeFolder = Folder(strPath);
      if (oHomeFolder == null)
        return null;
		  SDK.TWSFileInfo tFileInfo = new SDK.TWSFileInfo();
		  SDK.TPCMReturnCode tRet;

		  tRet = SDK.PCM_GetWSFolderFile(oHomeFolder.m_tFolderInfo.ptHandle, strPath, ref tFileInfo);
		  oHomeFolder.Dispose();
		  Repository.Connection.HandleExceptions();

		  if (tRet == SDK.TPCMReturnCode.pcmSuccess)
		  {
			  return new WSFile(this, tFileInfo);
		  }

      return null;
    }

    public Changesets LocalChangesets
    {
      get { return new Changesets(this, SDK.TPCMWSChangesType.pcmWSLocalChanges); }
    }

    public Changesets IntegratedChangesets
    {
			get { return new Changesets(this, SDK.TPCMWSChangesType.pcmWSIntegChanges); }
    }

    #endregion

    #region Class methods

    public bool ManagesPath(string strPath)
    {
			SDK.TPCMReturnCode tRet = SDK.PCM_DoesWSManagePath(Handle, strPath);
			Repository.Connection.HandleExceptions();
			switch( tRet )
			{
				case (SDK.TPCMReturnCode.pcmSuccess):
					return true;

				case (SDK.TPCMReturnCode.pcmNotControlled):
					return false;
	            
				default:
					throw new EClientError("Invalid workspace");
			}
    }

    public bool UpdateToLatest(out SDK.TPCMReturnCode tRetCode)
    {
      tRetCode = SDK.PCM_WSUpdateToLatest(Handle);
		  Repository.Connection.HandleExceptions();
      if (tRetCode == SDK.TPCMReturnCode.pcmSuccess)
        return true;
      else
		    return false;
    }

    public bool Synchronise(string strChangeID)
    {
			SDK.TPCMReturnCode tRet = SDK.PCM_WSSynchronise(Handle, strChangeID);
			Repository.Connection.HandleExceptions();
      if (tRet == SDK.TPCMReturnCode.pcmSuccess)
        return true;
      else
    		return false;
		}

    public bool CheckConsistency()
    {
			SDK.TPCMReturnCode tRet = SDK.PCM_CheckConsistency(Handle);
			Repository.Connection.HandleExceptions();
      if (tRet == SDK.TPCMReturnCode.pcmSuccess)
        return true;
      else
		    return false;
    }

    public bool Delete(bool bDeleteFiles, bool bDeleteParentFolders)
    {
			SDK.TPCMReturnCode tRet = SDK.PCM_WSDelete(Handle, bDeleteFiles, bDeleteParentFolders);
			Repository.Connection.HandleExceptions();
      if (tRet == SDK.TPCMReturnCode.pcmSuccess)
        return true;
      else
		    return false;
    }

    public WorkspaceTxn BeginTransaction()
    {
      return new WorkspaceTxn(this);
    }

    #endregion

    #region Private Data Members
    #region Private properties

		public IntPtr Handle
		{
			get { return m_tWorkspace.tHandle; }
    }
		#endregion

		private Repository m_oRepository;
		private SDK.TWorkspace m_tWorkspace;
    #endregion
  }
}
