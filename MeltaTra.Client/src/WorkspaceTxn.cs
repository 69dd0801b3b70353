using System;
#if !EXPORTED
using MeltaTra.SDK;
#endif

namespace MeltaTra.Client
{
    /// <summary>
    /// Summary description for WorkspaceTxn.
    /// </summary>
    public class WorkspaceTxn : IDisposable
    {
      #region Constructor
			internal WorkspaceTxn(Workspace oWS)
			{
				m_oWorkspace = oWS;
				m_tHandle = SDK.PCM_CreateWSTransaction(oWS.Handle);
				oWS.Repository.Connection.HandleExceptions();
				m_bDisposed = false;
			}
      #endregion

      #region Destructor
			~WorkspaceTxn()
			{
				Dispose(false);
			}
      #endregion

      #region Private member methods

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

					// 'Destruct'
					if (m_tHandle != IntPtr.Zero)
					{
						SDK.PCM_DestroyWSTransaction(m_tHandle);
						m_tHandle = IntPtr.Zero;
					}
					m_bDisposed = true;
				}
			}

		#endregion

		#endregion

		#region Class methods
			public TWSTxnResult CheckoutFile(string strFilepath)
			{
					SDK.TPCMReturnCode tRet = SDK.PCM_CheckoutFile(Handle, strFilepath);
					return SDKToTxnResult(tRet);
			}

			public TWSTxnResult UndoCheckoutFile(string strFilepath)
			{
					SDK.TPCMReturnCode tRet = SDK.PCM_UndoCheckoutFile(Handle, strFilepath);
					return SDKToTxnResult(tRet);
			}

			public TWSTxnResult CheckinFile(string strFilepath)
			{
					SDK.TPCMReturnCode tRet = SDK.PCM_CheckinFile(Handle, strFilepath);
					return SDKToTxnResult(tRet);
			}

			public TWSTxnResult AddFile(string strFilepath)
			{
					SDK.TPCMReturnCode tRet = SDK.PCM_AddFile(Handle, strFilepath);

					return SDKToTxnResult(tRet);
			}

			public TWSTxnResult DeleteFile(string strFilepath)
			{
					SDK.TPCMReturnCode tRet = SDK.PCM_DeleteFile(Handle, strFilepath);

					return SDKToTxnResult(tRet);
			}

			public TWSTxnResult RevertFile(string strFilepath)
			{
					SDK.TPCMReturnCode tRet = SDK.PCM_RevertFile(Handle, strFilepath);

					return SDKToTxnResult(tRet);
			}

			// Move File Without Actually Moving The File
			public TWSTxnResult MoveFile(string strFromPath, string strToPath)
			{
				SDK.TPCMReturnCode tRet = SDK.PCM_MoveFile(Handle, strFromPath, strToPath, false);
				return SDKToTxnResult(tRet);
			}

			// Just Move File
			public TWSTxnResult MoveFile(string strFromPath, string strToPath, bool bMoveActualFile)
			{
				SDK.TPCMReturnCode tRet = SDK.PCM_MoveFile(Handle, strFromPath, strToPath, bMoveActualFile);
				return SDKToTxnResult(tRet);
			}

			// Add Folder
			public TWSTxnResult AddFolder(string strFolderpath)
			{
				SDK.TPCMReturnCode tRet = SDK.PCM_AddFolder(Handle, strFolderpath);
				return SDKToTxnResult(tRet);
			}

			// Delete Folder
			public TWSTxnResult DeleteFolder(string strFolderpath)
			{
				SDK.TPCMReturnCode tRet = SDK.PCM_DeleteFolder(Handle, strFolderpath);
				return SDKToTxnResult(tRet);
			}

			// Move Folder
			public TWSTxnResult MoveFolder(string strFromPath, string strToPath)
			{
				SDK.TPCMReturnCode tRet = SDK.PCM_MoveFolder(Handle, strFromPath, strToPath);
				return SDKToTxnResult(tRet);
			}

			internal TWSTxnResult SDKToTxnResult(SDK.TPCMReturnCode tRet)
			{
				switch( tRet )
				{
					case (SDK.TPCMReturnCode.pcmSuccess):
						return TWSTxnResult.Success;

					case (SDK.TPCMReturnCode.pcmFailure):
						return TWSTxnResult.Failure;

					case (SDK.TPCMReturnCode.pcmNotControlled):
						return TWSTxnResult.NotControlled;

					case (SDK.TPCMReturnCode.pcmUnderReview):
						return TWSTxnResult.UnderReview;
            
					case (SDK.TPCMReturnCode.pcmCheckedOutExclusive):
						return TWSTxnResult.CheckedOutExclusive;
           
					case (SDK.TPCMReturnCode.pcmAlreadyCheckedOut):
						return TWSTxnResult.AlreadyCheckedOut;
            
					default:
						return TWSTxnResult.Failure;
				}
			}

			public void Commit()
			{
					SDK.PCM_CommitWSTransaction(Handle);
					m_oWorkspace.Repository.Connection.HandleExceptions();
			}

			#region Class propertes

			internal IntPtr Handle
			{
				get 
				{
					if (m_bDisposed)
					{
						throw new ObjectDisposedException(ToString());
					}
					return m_tHandle; 
				}
    }

			public Workspace Workspace
			{
				get { return m_oWorkspace; }
			}
			#endregion

			#endregion

			#region Private data members
			private Workspace m_oWorkspace;
    
			private IntPtr m_tHandle;
	
			private bool m_bDisposed;
			#endregion
  }
}
