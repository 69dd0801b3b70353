/*
 * Holds the items of one changeset, backed by an SDK change query handle that the constructor
 * creates. Browse changesets query the repository by change id string. Workspace changesets query
 * the workspace by change type and numeric id. Each GetEnumerator call passes the handle to a new
 * ChangeItemEnum, and Count asks the SDK directly. After Dispose the handle is released, and any
 * access through ChangeQueryHandle throws ObjectDisposedException.
 */
using System;
using System.Collections;
using MeltaTra.Client;


namespace MeltaTra.Client
{
	public class ChangeItems : IDisposable, IEnumerable, ICollection
	{
		private Changeset m_oChangeset;
		private IntPtr m_tChangeQueryHandle;
		private bool m_bDisposed;

		// Browse
		internal ChangeItems(Changeset oChangeset, string strChangeId)
		{
			m_oChangeset = oChangeset;
			m_bDisposed = false;

			// The changeset must have a stream here, because the repository id is taken from it.
			m_tChangeQueryHandle = SDK.PCM_CreateChangeQueryHandle(Connection.Handle, m_oChangeset.Stream.Repository.Id, strChangeId);
			Connection.HandleExceptions();
		}


		// Workspace
		internal ChangeItems(Changeset oChangeset, SDK.TPCMWSChangesType tType, uint nChangeID)
		{
			m_oChangeset = oChangeset;
			m_bDisposed = false;

			m_tChangeQueryHandle = SDK.PCM_CreateWSChangeQueryHandle(Connection.Handle, oChangeset.Workspace.Handle, tType, nChangeID);
			Connection.HandleExceptions();
		}


		~ChangeItems()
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
		// Public Methods
		public ChangeItem ById(uint nId)
		{
			// Have to iterate to get the exact one because it may
			// be a folder item.
			// Performance impact will only be if the changeset is huge...

			foreach (ChangeItem oTestItem in this)
			{
				// Linear scan that returns the first item whose Item number equals nId. It returns
				// null when nothing matches or the set is empty. foreach disposes each enumerator
				// it creates.
				if (oTestItem.Item == nId)
				{
					return oTestItem;
				}
			}

			return null;
		}


		//=========================================================================
		// ICollection Implementation
		public int Count
		{
			get
			{
				uint nCount = 0;
				// The count comes from the SDK for the query, not from iterating. It reads through
				// ChangeQueryHandle, so it throws once disposed.
				SDK.PCM_GetChangeItemCount(Connection.Handle, ChangeQueryHandle, ref nCount);
				Connection.HandleExceptions();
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
				return false;
			}
		}


		public Object SyncRoot
		{
			get
			{
				return this;
			}
		}

		//=========================================================================
		// IEnumerable Interface
		public IEnumerator GetEnumerator()
		{
			return new ChangeItemEnum(m_oChangeset, ChangeQueryHandle);
		}

		//=========================================================================
		// Properties
		private Connection Connection
		{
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


		/// <summary>
		/// Blocks every use of the query handle after Dispose. Dispose and the finalizer read the
		/// field directly instead.
		/// </summary>
		private IntPtr ChangeQueryHandle
		{
			get
			{
				if (m_bDisposed)
				{
					throw new ObjectDisposedException(this.ToString());
				}

				return m_tChangeQueryHandle;
			}

			set
			{
				if (m_bDisposed)
				{
					throw new ObjectDisposedException(this.ToString());
				}

				m_tChangeQueryHandle = value;
			}
		}
	}
}
