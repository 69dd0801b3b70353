/*
 * Forward-only enumerator over the items of one change query; it wraps each SDK record it fetches
 * in a ChangeItem. It holds the handle returned by PCM_CopyChangeQueryHandle and destroys it on
 * Dispose or when finalised. Whether the next fetch is a first or a next call depends on whether a
 * current item exists, so Reset only has to clear it.
 */
using System;
using System.Collections;
using MeltaTra.Client;


namespace MeltaTra.Client
{
	public class ChangeItemEnum : IEnumerator, IDisposable
	{
		private Changeset m_oChangeset;
		private IntPtr m_tChangeQueryHandle;
		private ChangeItem m_oCurrent;
		private bool m_bDisposed;

		protected internal ChangeItemEnum(Changeset oChangeset, IntPtr tChangeQueryHandle)
		{
			m_oChangeset = oChangeset;
			m_tChangeQueryHandle = SDK.PCM_CopyChangeQueryHandle(tChangeQueryHandle);
			m_oCurrent = null;
		}


		~ChangeItemEnum()
		{
			Dispose(false);
		}


		// Implementation for the GC.SuppressFinalize method.
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}


		// C# equivalent of the standard dispose pattern.
		protected virtual void Dispose(bool bDisposing)
		{
			if (!m_bDisposed)
			{
				if (m_tChangeQueryHandle != IntPtr.Zero)
				{
					SDK.PCM_DestroyChangeQueryHandle(m_tChangeQueryHandle);
					m_tChangeQueryHandle = IntPtr.Zero;
				}

				m_bDisposed = true;
			}
		}


		//=========================================================================
		// IEnumerator interface
		public Object Current
		{
			get
			{
				// Reading Current before any MoveNext fetches the first item implicitly.
				if (m_oCurrent == null)
				{
					MoveNext();
				}

				return m_oCurrent;
			}
		}


		public bool MoveNext()
		{
			SDK.TChangeItem tLocalChangeItem = new SDK.TChangeItem();


			SDK.TPCMReturnCode tResult;

			// With no current item the cursor is at the start, so the SDK first call is used.
			// Every later call uses the next call.
			if (m_oCurrent == null)
			{
				tResult = SDK.PCM_GetFirstChangeItem(Connection.Handle, m_tChangeQueryHandle, ref tLocalChangeItem);
			}
			else
			{
				tResult = SDK.PCM_GetNextChangeItem(Connection.Handle, m_tChangeQueryHandle, ref tLocalChangeItem);
			}
			Connection.HandleExceptions();

			if (tResult == SDK.TPCMReturnCode.pcmSuccess)
			{
				m_oCurrent = new ChangeItem(m_oChangeset, tLocalChangeItem);
				return true;
			}

			return false;
		}


		public void Reset()
		{
			m_oCurrent = null;
		}

		//=========================================================================
		// Private

		private Connection Connection
		{
			// Uses the connection of the changeset's stream for submitted changes. For workspace
			// changes it falls back to the workspace's stream.
			get
			{
				Stream oStream = m_oChangeset.Stream;
				if (oStream != null)
				{
					return oStream.Repository.Connection;
				}

				return m_oChangeset.Workspace.Stream.Repository.Connection;
			}
		}
	}
}
