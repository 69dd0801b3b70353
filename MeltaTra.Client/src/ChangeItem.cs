/*
 * Wraps one change-item record from the SDK together with the changeset it came from. It exposes
 * the record's raw fields and builds display values from them. The record is stored once by the
 * constructor, so every property reflects what the SDK returned when the item was enumerated.
 * Server revisions and file type are looked up lazily through the owning changeset's stream and
 * repository. Local revisions, display text and the image path come from the record alone.
 */
using System;
using MeltaTra.Client;


namespace MeltaTra.Client
{
	public class ChangeItem
	{
		/// <summary>
		/// Private numbering that ImagePath uses to pick an icon from the raw nType value. A value
		/// outside 0 to 4 falls through to the default branch there.
		/// </summary>
		private enum TItemType
		{
			itemtypeAdd = 0,
			itemtypeEdit = 1,
			itemtypeAddFolder = 2,
			itemtypeDelete = 3,
			itemtypeDeleteFolder = 4
		};

		/// <summary>
		/// Record that every property reads. Only the constructor assigns it.
		/// </summary>
		private SDK.TChangeItem m_tItem;
		private Changeset m_oChangeset;


		internal ChangeItem(Changeset oChangeset, SDK.TChangeItem tChangeItem)
		{
			m_oChangeset = oChangeset;
			m_tItem = tChangeItem;
		}


		public uint ChangeID
		{
			get
			{
				return m_tItem.nChangeID;
			}
		}

		public string ChangeIDString
		{
			get
			{
				return m_tItem.strChangeID;
			}
		}


		public uint Item
		{
			get
			{
				return m_tItem.nItem;
			}
		}


		public SDK.TPCMChangeItemType Type
		{
			get
			{
				return m_tItem.nType;
			}
		}


		public uint FolderID
		{
			get
			{
				return m_tItem.tFolderID;
			}
		}


		public uint FileID
		{
			get
			{
				return m_tItem.tFileID;
			}
		}


		public string Path
		{
			get
			{
				return m_tItem.strPath;
			}
		}


		public string RenamePath
		{
			get
			{
				return m_tItem.strRenamePath;
			}
		}


		/// <summary>
		/// A server base revision of 0 means there is none, so the getter returns null. Otherwise
		/// it finds the file by path in Changeset.Stream and looks up that revision number in the
		/// file's history. It also returns null when the path is not found. The lookup depends on
		/// the changeset having a stream.
		/// </summary>
		public StreamFileRev ServerBaseRevision
		{
			get
			{
				if (m_tItem.nServerBaseRevision == 0)
				{
					return null;
				}

				StreamFile oFile = Changeset.Stream.FileByPath(m_tItem.strPath);
				if (oFile != null)
				{
					return oFile.Revisions.ByRevision(m_tItem.nServerBaseRevision);
				}

				return null;
			}
		}


		/// <summary>
		/// Same lookup as ServerBaseRevision, but it uses the server new revision number; 0 again
		/// yields null.
		/// </summary>
		public StreamFileRev ServerNewRevision
		{
			get
			{
				if (m_tItem.nServerNewRevision == 0)
				{
					return null;
				}

				StreamFile oFile = Changeset.Stream.FileByPath(m_tItem.strPath);
				if (oFile != null)
				{
					return oFile.Revisions.ByRevision(m_tItem.nServerNewRevision);
				}

				return null;
			}
		}


		public uint LocalBaseRevision
		{
			get
			{
				return m_tItem.nLocalBaseRevision;
			}
		}


		public uint LocalNewRevision
		{
			get
			{
				return m_tItem.nLocalNewRevision;
			}
		}


		/// <summary>
		/// Only file items whose year is above 0 get a real timestamp. Folder items and zero dates
		/// return default(DateTime), whose year is 1.
		/// </summary>
		public DateTime Timestamp
		{
			get
			{
				if (m_tItem.bFileType && m_tItem.oTimestamp.nYear > 0)
				{
					return new DateTime(m_tItem.oTimestamp.nYear,
										m_tItem.oTimestamp.nMonth,
										m_tItem.oTimestamp.nDay,
										m_tItem.oTimestamp.nHour,
										m_tItem.oTimestamp.nMinute,
										m_tItem.oTimestamp.nSecond);
				}

				return new DateTime();
			}
		}


		/// <summary>
		/// Folder items show an empty string. A file item with no date shows the text of
		/// default(DateTime), because that is what Timestamp returns.
		/// </summary>
		public string DisplayTime
		{
			get
			{
				if (m_tItem.bFileType)
				{
					return Timestamp.ToString();
				}

				return String.Empty;
			}
		}


		/// <summary>
		/// An empty MIME type means no file type, so null is returned without asking the
		/// repository.
		/// </summary>
		public FileType FileType
		{
			get
			{
				if (m_tItem.strMIMEType.Length == 0)
				{
					return null;
				}

				return Changeset.Stream.Repository.LookupFileType(m_tItem.strMIMEType);
			}
		}


		public bool Reinstate
		{
			get
			{
				return m_tItem.bReinstate;
			}
		}

		public bool Merge
		{
			get
			{
				return m_tItem.bMerge;
			}
		}


		public uint LockFlags
		{
			get
			{
				return m_tItem.dwLockFlags;
			}
		}


		public bool IsFileType
		{
			get
			{
				return m_tItem.bFileType;
			}
		}


		/// <summary>
		/// Prefers the local new revision, falls back to the local base revision, and treats 0 as
		/// unset. For example, new 0 and base 3 gives "3". A folder item, or one with both
		/// revisions 0, gives an empty string.
		/// </summary>
		public string DisplayRevision
		{
			get
			{
				if (m_tItem.bFileType)
				{
					if (m_tItem.nLocalNewRevision > 0)
					{
						return m_tItem.nLocalNewRevision.ToString();
					}

					if (m_tItem.nLocalBaseRevision > 0)
					{
						return m_tItem.nLocalBaseRevision.ToString();
					}
				}

				return String.Empty;
			}
		}


		/// <summary>
		/// Maps the raw type number to an icon path under images/. Any value not listed gets the
		/// delete-folder icon.
		/// </summary>
		public string ImagePath
		{
			get
			{
				string filename;

				switch ((TItemType)m_tItem.nType)
				{
					case TItemType.itemtypeAdd :

						filename = "images/itemtypeAdd.GIF";
						break;

					case TItemType.itemtypeEdit :

						filename = "images/itemtypeEdit.GIF";
						break;

					case TItemType.itemtypeDelete :

						filename = "images/itemtypeDelete.GIF";
						break;

					case TItemType.itemtypeAddFolder :

						filename = "images/itemtypeAddFolder.GIF";
						break;

					case TItemType.itemtypeDeleteFolder :
					default :

						filename = "images/itemtypeDeleteFolder.GIF";
						break;
				}

				return filename;
			}
		}


		public Changeset Changeset
		{
			get
			{
				return m_oChangeset;
			}
		}
	}
}
