using System;

#if !EXPORTED
using MeltaTra.SDK;
#endif

namespace MeltaTra.Client
{
	/// <summary>
	/// Summary description for WSFolder.
	/// </summary>
	public class WSFolder : IDisposable
	{
    #region Constructor
		internal WSFolder(Workspace oWorkspace, SDK.TWSFolderInfo tFolderInfo)
		{
			m_oWorkspace = oWorkspace;
			m_tFolderInfo = tFolderInfo;
			m_bDisposed = false;
		}
    #endregion

    #region Destructor
		~WSFolder()
		{
			Dispose(false);
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool bDisposing)
		{
			if (!m_bDisposed)
			{
				// Any dispose processing goes here
				SDK.PCM_ReleaseWSFolder(m_tFolderInfo.ptHandle);
				m_bDisposed = true;
			}
		}

		#endregion
    #endregion

    #region Class methods

		public WSFile FindFile(string strName)
		{
			SDK.TWSFileInfo tFileInfo = new SDK.TWSFileInfo();
			SDK.TPCMReturnCode tRet;

			tRet = SDK.PCM_GetWSFolderFile(m_tFolderInfo.ptHandle, strName, ref tFileInfo);
			m_oWorkspace.Repository.Connection.HandleExceptions();

			if (tRet == SDK.TPCMReturnCode.pcmSuccess)
			{
				return new WSFile(m_oWorkspace, tFileInfo);
			}

			return null;
		}
		#endregion

		#region Private data members

		private Workspace m_oWorkspace;
		internal SDK.TWSFolderInfo m_tFolderInfo;

		private bool m_bDisposed;
		#endregion
	}
}
