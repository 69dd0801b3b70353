using System;

#if !EXPORTED
using MeltaTra.SDK;
#endif

namespace MeltaTra.Client
{
	/// <summary>
	/// Summary description for WSFile.
	/// </summary>
	public class WSFile : IDisposable
	{
  #region Constructor

    internal WSFile( Workspace oWorkspace, SDK.TWSFileInfo tFileInfo)
		{
			m_oWorkspace = oWorkspace;
			m_tFileInfo = tFileInfo;
			m_bDisposed = false;
    }
  #endregion

  #region Destructor

		~WSFile()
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
				SDK.PCM_ReleaseWSFile(m_tFileInfo.ptHandle);
				m_bDisposed = true;
			}
		}

		#endregion
	#endregion

	#region Class properties

		public bool IsCheckedOut
		{
			get { return ((m_tFileInfo.nStatus & (uint)SDK.TPCMFileStates.pcmFileCheckedOut) != 0); }
		}

		public uint StatusFlags
		{
			get { return m_tFileInfo.nStatus; }
		}

	#endregion

	#region Private data members
		internal Workspace m_oWorkspace;
    internal SDK.TWSFileInfo m_tFileInfo;
		private bool m_bDisposed;
	#endregion

	}
}
