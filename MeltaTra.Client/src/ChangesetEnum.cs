/*
 * Forward-only enumerator that turns SDK changeset records into Changeset objects. What it
 * produces depends on how the owning collection was built. With no workspace, each record becomes
 * a SubmittedChangeset tied to a stream. With a workspace, each becomes a LocalChangeset or an
 * IntegChangeset according to the change type. For repository-wide queries, it looks up each
 * record's stream by id and caches it for the life of the enumerator. It holds a copied query
 * handle and destroys it on Dispose or when finalised.
 */
using System;
using System.Collections;
using MeltaTra.Client;

using System.Collections.Generic;


namespace MeltaTra.Client
{
	public class ChangesetEnum : IEnumerator, IDisposable
	{
		private Stream m_oStream;
		private Workspace m_oWorkspace;
		private Repository m_oRepository;
		private Changeset m_oCurrent;
		private IntPtr m_tChangesetsQueryHandle;
		private SDK.TPCMWSChangesType m_tType;
		/// <summary>
		/// Maps stream id to Stream so that each id is looked up in the repository at most once per
		/// enumeration. An id that resolves to null is not stored and is looked up again for the
		/// next record that carries it.
		/// </summary>
		private Dictionary<uint, Stream> m_mapStreams;
		private bool m_bDisposed;


		internal ChangesetEnum(Stream oStream, Workspace oWorkspace, Repository oRepos,
								IntPtr tChangesetsQueryHandle, SDK.TPCMWSChangesType tType)
		{
			m_oStream = oStream;
			m_oWorkspace = oWorkspace;
			m_oRepository = oRepos;
			m_tChangesetsQueryHandle = SDK.PCM_CopyChangesetsQueryHandle(tChangesetsQueryHandle);
			m_tType = tType;
			m_oCurrent = null;

			m_mapStreams = new Dictionary<uint, Stream>();
		}


		~ChangesetEnum()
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
				if (m_tChangesetsQueryHandle != IntPtr.Zero)
				{
					SDK.PCM_DestroyChangesetsQueryHandle(m_tChangesetsQueryHandle);
					m_tChangesetsQueryHandle = IntPtr.Zero;
				}

				m_bDisposed = true;
			}
		}


		//=========================================================================
		// IEnumerator interface
		public object Current
		{
			get
			{
				if (m_oCurrent == null)
				{
					MoveNext();
				}
				return m_oCurrent;
			}
		}


		public bool MoveNext()
		{
			SDK.TChangeset tLocalChangeset = new SDK.TChangeset();

			SDK.TPCMReturnCode tResult;
			// A null current changeset marks the start of the cursor. Reset relies on this to
			// restart from the first record.
			if (m_oCurrent == null)
			{
				// Stream
				tResult = SDK.PCM_GetFirstChangeset(Connection.Handle, m_tChangesetsQueryHandle, ref tLocalChangeset);
			}
			else
			{
				// Stream
				tResult = SDK.PCM_GetNextChangeset(Connection.Handle, m_tChangesetsQueryHandle, ref tLocalChangeset);
			}

			Connection.HandleExceptions();

			if (tResult == SDK.TPCMReturnCode.pcmSuccess)
			{
				// Workspace is null for just changes in stream
				if (m_oWorkspace == null)
				{
					// null string for changes for repository
					Stream oStream = m_oStream;
					// Only repository-wide queries lack a fixed stream, so the stream has to come
					// from each record's stream id. If it cannot be found, the SubmittedChangeset
					// gets a null stream.
					if (oStream == null)
					{
						// Check if already cached...
						if (m_mapStreams.ContainsKey(tLocalChangeset.nStreamId))
						{
							oStream = m_mapStreams[tLocalChangeset.nStreamId];
						}
						// Otherwise look it up
						else if (m_oRepository != null)	// Not sure how we could have neither...
						{
							oStream = m_oRepository.Streams.ById(tLocalChangeset.nStreamId);
							if (oStream != null)
							{
								m_mapStreams.Add(tLocalChangeset.nStreamId, oStream);
							}
						}
					}

					m_oCurrent = new SubmittedChangeset(tLocalChangeset, oStream);
				}
				else
				{
					switch (m_tType)
					{
						case SDK.TPCMWSChangesType.pcmWSLocalChanges :

							m_oCurrent = new LocalChangeset(tLocalChangeset, m_oWorkspace);
							break;

						case SDK.TPCMWSChangesType.pcmWSIntegChanges :

							m_oCurrent = new IntegChangeset(tLocalChangeset, m_oWorkspace);
							break;
					}
				}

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
			// Checks stream, then repository, then workspace; returns null when none is set.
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


	}
}
