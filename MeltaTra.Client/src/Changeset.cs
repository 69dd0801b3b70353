/*
 * Base type for changesets. It holds the SDK record plus either a stream (submitted changes) or a
 * workspace (local or integration changes), along with the change type. Items picks the query that
 * matches that origin. Connection is reached through whichever of stream or workspace is set.
 */
using System;
using MeltaTra.Client;


namespace MeltaTra.Client
{
	public class Changeset
	{
		/// <summary>
		/// Internal so that LocalChangeset can read fields such as bIsDefault from the same record.
		/// </summary>
		internal SDK.TChangeset m_tChange;
		private SDK.TPCMWSChangesType m_tType;
		private Stream m_oStream;
		private Workspace m_oWorkspace;


		internal Changeset(SDK.TChangeset tChange, Stream oStream, Workspace oWorkspace, SDK.TPCMWSChangesType tType)
		{
			m_tChange = tChange;
			m_oStream = oStream;

			m_oWorkspace = oWorkspace;

			m_tType = tType;
		}


		public uint Id
		{
			get
			{
				return m_tChange.nId;
			}
		}


		public string IdString
		{
			get
			{
				return m_tChange.strId;
			}
		}


		public uint ClientId
		{
			get
			{
				return m_tChange.nClientId;
			}
		}


		public uint RefNo
		{
			get
			{
				return m_tChange.nRefNo;
			}
		}


		public Stream Stream
		{
			get
			{
				return m_oStream;
			}
		}


		public Workspace Workspace
		{
			get
			{
				return m_oWorkspace;
			}
		}


		public DateTime Timestamp
		{
			get
			{
				return new DateTime(m_tChange.oTimestamp.nYear,
									m_tChange.oTimestamp.nMonth,
									m_tChange.oTimestamp.nDay,
									m_tChange.oTimestamp.nHour,
									m_tChange.oTimestamp.nMinute,
									m_tChange.oTimestamp.nSecond);
			}
		}


		public string Description
		{
			get
			{
				return m_tChange.strDescription;
			}
		}


		public string BriefDescription
		{
			get
			{
				return m_tChange.strBriefDescription;
			}
		}


		public string ClientName
		{
			get
			{
				return m_tChange.strClientName;
			}
		}

		// No mapping indicates it is the stream creation change
		public bool IsStreamCreationChange
		{
			get
			{
				return m_tChange.nMappingId == 0;
			}
		}


		public bool IsMergeChange
		{
			get
			{
				return m_tChange.bIsMergeChange;
			}
		}


		public ChangeItems Items
		{
			get
			{
				// Workspace changesets query local changes by the changeset id and integration
				// changes by the reference number; any other type yields null. Without a
				// workspace, the change id string is queried against the stream's repository.
				if (m_oWorkspace != null)
				{
					// Use the ref no if this is an integration change, as
					// there is no master change id
					switch (m_tType)
					{
						case SDK.TPCMWSChangesType.pcmWSLocalChanges :

							return new ChangeItems(this, m_tType, m_tChange.nId);

						case SDK.TPCMWSChangesType.pcmWSIntegChanges :

							return new ChangeItems(this, m_tType, m_tChange.nRefNo);

						default :

							return null;
					}
				}
				else
				{
					return new ChangeItems(this, m_tChange.strId);
				}
			}
		}


		public ProjectItems LinkedProjectItems
		{
			get
			{
				return new ProjectItems(this);
			}
		}


		/// <summary>
		/// The stream takes precedence over the workspace. Returns null only when neither is set.
		/// </summary>
		internal Connection Connection
		{
			get
			{
				if (m_oStream != null)
				{
					return m_oStream.Repository.Connection;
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
