/*
 * A collection of changesets backed by one SDK changesets query handle. The constructor used sets
 * the scope: all changes in a stream, a named change, a change by id in a repository, or a
 * workspace's local or integration changes. Enumeration passes the handle, the scope objects and
 * the change type to a new ChangesetEnum. The lookup helpers are linear scans over that
 * enumeration, while Count asks the SDK directly. Dispose releases the handle, after which
 * enumerating or counting throws ObjectDisposedException.
 */
using System;
using System.Collections;
using MeltaTra.Client;


namespace MeltaTra.Client
{
	public class Changesets : IDisposable, IEnumerable, ICollection
	{
		private Stream m_oStream;
		private Workspace m_oWorkspace;
		private Repository m_oRepository;
		private IntPtr m_tChangesetsQueryHandle;
		private SDK.TPCMWSChangesType m_tType;
		private bool m_bDisposed;

		// Browse
		protected internal Changesets(Stream oStream)
		{
			m_bDisposed = false;
			m_oStream = oStream;
			m_tChangesetsQueryHandle = SDK.PCM_CreateChangesetsQueryHandle(oStream.Repository.Connection.Handle, oStream.Repository.Id, oStream.Id);
      oStream.Repository.Connection.HandleExceptions();
		}


		/// <summary>
		/// Looks the change up by name across the stream's repository, but keeps the stream so that
		/// results are attached to it.
		/// </summary>
		protected internal Changesets(Stream oStream, string strChangeName)
		{
			m_bDisposed = false;
			m_oStream = oStream;
			m_tChangesetsQueryHandle = SDK.PCM_CreateChangesetQueryHandleForName(oStream.Repository.Connection.Handle, oStream.Repository.Id, strChangeName);
      oStream.Repository.Connection.HandleExceptions();
		}


    /// <summary>
    /// With no stream kept, enumeration resolves each result's stream from the stream id in its
    /// record.
    /// </summary>
    protected internal Changesets(Repository oRepos, string strChangeName)
    {
      m_bDisposed = false;
      m_oRepository = oRepos;
      m_tChangesetsQueryHandle = SDK.PCM_CreateChangesetQueryHandleForName(oRepos.Connection.Handle, oRepos.Id, strChangeName);
      oRepos.Connection.HandleExceptions();
    }


    protected internal Changesets(Repository oRepos, uint nChangeId)
    {
      m_bDisposed = false;
      m_oRepository = oRepos;
      m_tChangesetsQueryHandle = SDK.PCM_CreateChangesetQueryHandleForId(oRepos.Connection.Handle, oRepos.Id, nChangeId);
      oRepos.Connection.HandleExceptions();
    }


    // Workspace Changes
		internal Changesets(Workspace oWorkspace, SDK.TPCMWSChangesType tType)
		{
			m_oWorkspace = oWorkspace;
			m_tType = tType;
			m_bDisposed = false;
			m_tChangesetsQueryHandle = SDK.PCM_CreateWSChangesetsQueryHandle(oWorkspace.Stream.Repository.Connection.Handle, oWorkspace.Handle, tType);
			oWorkspace.Stream.Repository.Connection.HandleExceptions();
		}


		~Changesets()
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
				// Destroy the query handle if any
				if (m_tChangesetsQueryHandle != IntPtr.Zero)
				{
					SDK.PCM_DestroyChangesetsQueryHandle(m_tChangesetsQueryHandle);
					m_tChangesetsQueryHandle = IntPtr.Zero;
				}

				m_bDisposed = true;
			}
		}


		//=========================================================================
		// Public Methods
		public Connection Connection
		{
			get
			{
				if (m_oStream != null)
				{
					return m_oStream.Repository.Connection;
				}

				if (m_oRepository != null)
				{
					return m_oRepository.Connection;
				}

				if (m_oWorkspace != null)
				{
					return m_oWorkspace.Stream.Repository.Connection;
				}

				return null;
			}
		}


		/// <summary>
		/// Each lookup enumerates from the first record. The first changeset whose numeric id
		/// matches is returned, or null when none does.
		/// </summary>
		public Changeset ById(uint nId)
		{
			foreach (Changeset oTestItem in this)
			{
				if (oTestItem.Id == nId)
				{
					return oTestItem;
				}
			}

			return null;
		}


		public Changeset ByName(string strName)
		{
			foreach (Changeset oTestItem in this)
			{
				if (oTestItem.IdString == strName)
				{
					return oTestItem;
				}
			}

			return null;
		}


		/// <summary>
		/// Walks the whole query keeping the last item seen. Returns null for an empty set, and
		/// otherwise the item the SDK returns last.
		/// </summary>
		public Changeset GetLast()
		{
			Changeset oResult = null;
			foreach (Changeset oChangeset in this)
			{
				oResult = oChangeset;
			}

			return oResult;
		}


		/// <summary>
		/// foreach casts every element to LocalChangeset, so this only works on a workspace
		/// collection of local changes; any other element type throws InvalidCastException. Returns
		/// the first changeset flagged as default, or null.
		/// </summary>
		public LocalChangeset Default
		{
			get
			{
				foreach (LocalChangeset oTestItem in this)
				{
					if (oTestItem.IsDefault)
					{
						return oTestItem;
					}
				}

				return null;
			}
		}


		//=========================================================================
		// ICollection Implementation
		public int Count
		{
			get
			{
				uint nCount = 0;
				SDK.PCM_GetChangesetCount(Connection.Handle, ChangesetsQueryHandle, ref nCount);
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
			return new ChangesetEnum(m_oStream, m_oWorkspace, m_oRepository, ChangesetsQueryHandle, m_tType);
		}

		//=========================================================================
		// Properties
		private IntPtr ChangesetsQueryHandle
		{
			get
			{
				if (m_bDisposed)
				{
					throw new ObjectDisposedException(this.ToString());
				}

				return m_tChangesetsQueryHandle;
			}

			set
			{
				if (m_bDisposed)
				{
					throw new ObjectDisposedException(this.ToString());
				}

				m_tChangesetsQueryHandle = value;
			}
		}
	}
}
