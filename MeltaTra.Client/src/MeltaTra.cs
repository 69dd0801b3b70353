using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace MeltaTra.Client
{
	public class ConnectionFactory : IEnumerable, ICollection         // Collection of connections
	{
        [DllImport ("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory (string lpPathName);
        private static bool s_bCheckedForX86onX64 = false;

		// Connection list cache and collection enumeration
		private static List<Connection> s_arrConnections = new List<Connection> ();
		private static bool s_bLoadedConnections = false;

		public int Count
		{
			get { return LoadConnections (); }
		}
		public void	CopyTo( Array array, int index )
		{
			// No-opt.
		}
		public bool IsSynchronized
		{
			get { return true; }
		}
		public object SyncRoot
		{
			get { return s_arrConnections; }
		}
		public IEnumerator GetEnumerator()
		{
			LoadConnections ();
			// A copy, so that a Shutdown or Refresh on another thread does not clear the list
			// under the enumeration.
			lock (s_arrConnections)
				return new List<Connection> (s_arrConnections).GetEnumerator ();
		}
		public static ConnectionFactory All
		{
			get { return new ConnectionFactory (); }
		}
		/// <summary>
		/// Disposes every cached connection and clears the loaded flag. The next member that calls
		/// LoadConnections rebuilds the list from the SDK, so any Connection held by a caller is
		/// stale afterwards.
		/// </summary>
		public static void Shutdown()
		{
			// Dispose off all connections and release caches to allow for re-load.
			lock (s_arrConnections) {

				if (s_bLoadedConnections) {

					foreach (Connection oConnection in s_arrConnections)
						oConnection.Dispose ();
					s_arrConnections.Clear ();
					s_bLoadedConnections = false;
				}
			}
		}
		/// <summary>
		/// Refreshing is the same as shutting down; the reload happens lazily on next access.
		/// </summary>
		public static void Refresh()
		{
			// All refreshes mean refresh the connections which refreshes all the connection caches.
			ConnectionFactory.Shutdown ();
		}
		/// <summary>
		/// Unlike Refresh, this keeps the connection list and only refreshes each repository's
		/// cache, so it loads connections first if they are not yet loaded.
		/// </summary>
		public static void RefreshRepositories()
		{
			// Purpose-specific refresh on the connection -> repository cache.
			// Recurse via  Connection Factory -> Connections -> Repositories and call Repository.Refresh().
			foreach (Connection oConnection in All)
				foreach (Repository oRepository in oConnection.Repositories)
					oRepository.Refresh ();
		}
		public static Connection Default
		{
			// Prefers the connection flagged as default, falls back to the first in SDK order, and
			// returns null when there are no connections.
			get { 
				LoadConnections (); // ensure initialised
				lock (s_arrConnections) // retrieve single item, ensure we don't drop the lock before we have made the check
				{

					// return a connection which is marked as being default.
					foreach (Connection oConnection in s_arrConnections)
						if (oConnection.IsDefault)
							return oConnection;

					// return the first if there is one
					if (s_arrConnections.Count > 0)
						return s_arrConnections [0];
					return null;
				}
			}
		}
		public static Connection ById (uint nId)
		{
			LoadConnections (); // ensure initialised
			lock (s_arrConnections) 
			{
				// return a connection where the id matches 
				foreach (Connection oConnection in s_arrConnections)
					if (oConnection.Id == nId)
						return oConnection;
				
				return null;
			}
		}
		/// <summary>
		/// Uses string.Equals, so the match is ordinal and case-sensitive; returns null when no
		/// server matches.
		/// </summary>
		public static Connection ByServer (string strServer)
		{
			LoadConnections (); // ensure initialised
			lock (s_arrConnections) 
			{
				// return a connection where the server matches 
				foreach (Connection oConnection in s_arrConnections)
					if (oConnection.Server.Equals (strServer))
						return oConnection;

				return null;
			}
		}
		/// <summary>
		/// Walks connections, then repositories, then workspaces in enumeration order and returns
		/// the first workspace that manages the path; if two workspaces both claim it, the one
		/// reached first wins.
		/// </summary>
		public static Workspace WorkspaceForPath (string strPath)
		{
			foreach (Connection oConnection in ConnectionFactory.All)
				foreach (Repository oRepository in oConnection.Repositories)
					foreach (Workspace oWorkspace in oRepository.Workspaces)
						if (oWorkspace.ManagesPath (strPath))
							return oWorkspace;
			return null;
		}
		// Find a managed workspace by its working space unique identity
		public static Workspace WorkspaceForID (uint nIdentity)
		{
			foreach (Connection oConnection in ConnectionFactory.All)
				foreach (Repository oRepository in oConnection.Repositories)
					foreach (Workspace oWorkspace in oRepository.Workspaces)
						if (oWorkspace.Identity == nIdentity)
							return oWorkspace;
			return null; // not found
		}

		// * PRIVATE CACHING LOGIC - performed only when needed

		/*
		 * Lazy load connections on first use.
		 */
		private static int LoadConnections ()
		{ 
			// don't bother if list is up to date and running
			lock (s_arrConnections) 
			{
				// The DLL search folder has to be set before the first SDK call loads the native
				// library, so this runs ahead of any enumeration, inside the same lock.
				CheckForX86onX64 ();
				if (!s_bLoadedConnections) {

					uint nConnectionId = 0;
					SDK.TPCMReturnCode nRet = SDK.PCM_GetFirstConnection (ref nConnectionId);
					// An empty server list leaves the list empty but still marks it loaded, so
					// later calls won't query the SDK again until Shutdown.
					while (nRet == SDK.TPCMReturnCode.pcmSuccess) {

						Connection oConnection = new Connection (nConnectionId);
						s_arrConnections.Add (oConnection);

						nRet = SDK.PCM_GetNextConnection (ref nConnectionId);
					}
					s_bLoadedConnections = true;
				}

				// return count.
				return s_arrConnections.Count;
			}
		}
        /*
         * Called once before the SDK is first used. When running as an x86 process on a 64-bit O/S,
         * the DLL search folder is pointed at the 32-bit client installation.
         */
        internal static void CheckForX86onX64()
        {
            lock (s_arrConnections)
            {
                if (!ConnectionFactory.s_bCheckedForX86onX64)
                {
                    ConnectionFactory.s_bCheckedForX86onX64 = true;
                    // A 4-byte pointer means a 32-bit process. ProgramW6432 is only defined on
                    // 64-bit Windows, so an empty or absent value leaves the default DLL search
                    // untouched.
                    if (IntPtr.Size == 4)
                    {
                        String strProgramW6432;
                        strProgramW6432 = Environment.GetEnvironmentVariable("ProgramW6432");
                        if (strProgramW6432 == null)
                            strProgramW6432 = string.Empty;
                        if (strProgramW6432.Length > 0)
                        {
                            // This is a 64-bit O/S and we are an x86 application, so use the 32-bit SDK folder.
                            string strSDKPath = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                            string strSDKFolder = Path.Combine(Path.Combine(strSDKPath, "meltatra"), "client");
                            // Only redirect when the 32-bit client folder exists; otherwise the
                            // process keeps the normal DLL search path.
                            if (Directory.Exists(strSDKFolder))
                            {
                                SetDllDirectory(strSDKFolder);
                            }
                        }
                    }
                }
            }
        }

    }

	/// <summary>
	/// Cursor over one repository/stream's custom properties. A null m_oCurrent means not started,
	/// so the next MoveNext asks the SDK for the first item; otherwise it asks for the next using
	/// m_nPos, which the SDK advances by reference.
	/// </summary>
	public class CustomPropertyEnum : IEnumerator
	{
		Connection 		m_oConnection;
		uint 			m_nReposId;
		uint			m_nStreamId;
		CustomProperty	m_oCurrent;
		uint			m_nPos;

		public CustomPropertyEnum( Connection oConnect, uint nReposId, uint nStreamId )
		{
			m_oConnection = oConnect;
			m_nReposId = nReposId;
			m_nStreamId = nStreamId;
			m_oCurrent = null;
			m_nPos = 0;
		}

		// IEnumerator implementation

		public object Current
		{
			// Reading Current before MoveNext fetches the first item. Before any item is loaded,
			// Current is null.
			get 
			{
				if (m_oCurrent == null)
					MoveNext ();

				return m_oCurrent;
			}
		}

		public bool MoveNext()
		{
			SDK.TPCMReturnCode nRet;
			SDK.TCustomProperty tCustomProp = new SDK.TCustomProperty();

			if (m_oCurrent == null) {

				// first
				nRet = SDK.PCM_GetFirstCustomProperty( m_oConnection.Handle,  m_nReposId,  m_nStreamId, ref m_nPos, ref tCustomProp );
			}
			else {

				// subsequent
				nRet = SDK.PCM_GetNextCustomProperty( m_oConnection.Handle,  m_nReposId,  m_nStreamId, ref m_nPos, ref tCustomProp );
			}


			// SDK errors are surfaced here before the return code is checked; any non-success
			// code, including end of list, ends the enumeration.
			m_oConnection.HandleExceptions ();

			// flag end if required
			if (nRet == SDK.TPCMReturnCode.pcmSuccess) {

				// wrap the struct data and load the object up with it
				m_oCurrent = new CustomProperty( tCustomProp.strName,  tCustomProp.strValue);
				return true; // stop if loaded
			}
			// After the end, m_oCurrent still holds the last item, so calling MoveNext again asks
			// the SDK for another next item rather than restarting.
			return false; // done mo-items.
		}

		/// <summary>
		/// Clearing m_oCurrent makes the next MoveNext call the get-first function again; m_nPos is
		/// reused as passed in.
		/// </summary>
		public void Reset()
		{
			// Start over again on next movenext ()
			m_oCurrent = null;
		}
	}

	public class CustomProperty
	{
		private string m_strName;
		private string m_strValue;

		public CustomProperty( string strName, string strValue)
		{
			m_strName = strName;
			m_strValue = strValue;
		}

		public string Name
		{
			get { return m_strName; }
		}

		public string Value
		{
			get { return m_strValue; }
		}
	}

	public class CustomProperties : IEnumerable
	{
		/*
		 * Top object operator for custom Properties
		 * This is contained by the project/stream object
		 */

		Connection 	m_oConnection;
		uint 		m_nReposId;
		uint		m_nStreamId;

		public CustomProperties( Connection oConnect, uint nReposId, uint nStreamId )
		{
			m_oConnection = oConnect;
			m_nReposId = nReposId;
			m_nStreamId = nStreamId;
		}

		// Object ptoperties

		public int Count
		{
			// The SDK return code is not checked; if the call fails without HandleExceptions
			// throwing, the count stays 0.
			get { 

				uint nCount = 0;
				SDK.PCM_GetCustomPropertyCount( m_oConnection.Handle,  m_nReposId,  m_nStreamId, ref nCount );

				m_oConnection.HandleExceptions ();
				return (int) nCount; }
		}

		/// <summary>
		/// Linear scan through a fresh enumerator on every call; the name comparison is ordinal and
		/// case-sensitive, and the first match wins.
		/// </summary>
		public CustomProperty ByName( string strName )
		{
			// Find a custom property by its name
			foreach (CustomProperty oCustomProp in this)
				if (oCustomProp.Name == strName)
					return oCustomProp;

			return null; // not found
		}

		// default subscript - look for items by name
		public CustomProperty this [string strName]
		{
			get { return ByName( strName ); }
		}

		// get the enumerator object for the items.
		public IEnumerator GetEnumerator()
		{
			return new CustomPropertyEnum( m_oConnection,  m_nReposId,  m_nStreamId );
		}
	}

	public class EventEnum : IEnumerator
	{
		Connection 	m_oConnection;
		Event		m_oCurrent;
		uint		m_nPos;

		public EventEnum( Connection oConnect )
		{
			m_oConnection = oConnect;
			m_oCurrent = null;
			m_nPos = 0;
		}

		// IEnumerator implementation

		public object Current
		{
			get 
			{
				if (m_oCurrent == null)
					MoveNext ();

				return m_oCurrent;
			}
		}

		public bool MoveNext()
		{
			SDK.TEvent tEvent = new SDK.TEvent ();

			SDK.TPCMReturnCode nRet;
			if (m_oCurrent == null) {

				// first
				nRet = SDK.PCM_GetFirstEvent( m_oConnection.Handle,  ref m_nPos, ref tEvent );
			}
			else {

				// subsequent
				nRet = SDK.PCM_GetNextEvent( m_oConnection.Handle,  ref m_nPos, ref tEvent );
			}

			m_oConnection.HandleExceptions ();

			// flag end if required
			if (nRet == SDK.TPCMReturnCode.pcmSuccess) {

				// wrap the struct data and load the object up with it
				m_oCurrent = new Event( tEvent.strId, tEvent.tDateTime, tEvent.strUser, tEvent.strTitle, tEvent.strType, tEvent.strClient, tEvent.strDescription, tEvent.strRepos );
				return true; // stop if loaded
			}
			return false; // done mo-items.
		}

		public void Reset()
		{
			// Start over again on next movenext ()
			m_oCurrent = null;
		}
	}

	public class Event
	{
		private	string			m_strId;
		private DateTime		m_oDate;
		private	string			m_strUser;
		private	string			m_strTitle;
		private	string			m_strType;
		private	string			m_strClient;
		private	string			m_strDescription;
		private	string			m_strRepos;

		public Event( string strId, SDK.TDateTime tDate, string strUser, string strTitle, string strType, string strClient, string strDescription, string strRepos )
		{
			m_strId = strId;
			// DateTime throws ArgumentOutOfRangeException if the SDK fields are not a valid date,
			// such as a zero month or day, so one bad event stops the enumeration.
			m_oDate = new DateTime( tDate.nYear, tDate.nMonth, tDate.nDay, tDate.nHour, tDate.nMinute, tDate.nSecond );
			m_strUser = strUser;
			m_strTitle = strTitle;
			m_strType = strType;
			m_strClient = strClient;
			m_strDescription = strDescription;
			m_strRepos = strRepos;
		}

		public string Id
		{
			get { return m_strId; }
		}

		public DateTime Date
		{
			get { return m_oDate; }
		}

		public string User
		{
			get { return m_strUser; }
		}

		public string Title
		{
			get { return m_strTitle; }
		}

		public string Type
		{
			get { return m_strType; }
		}

		public string Client
		{
			get { return m_strClient; }
		}

		public string Description
		{
			get { return m_strDescription; }
		}

		public string Repos
		{
			get { return m_strRepos; }
		}

	}

	public class Events : IEnumerable, ICollection
	{
		Connection m_oConnection;

		public Events( Connection oConnect )
		{
			m_oConnection = oConnect;
		}

		// Object ptoperties

		public int Count
		{
			// The SDK return code is ignored; if the call fails without throwing, the count is 0.
			get { 

				uint nCount = 0;
				SDK.PCM_GetEventCount( m_oConnection.Handle, ref nCount );

				m_oConnection.HandleExceptions ();
				return (int) nCount; 
			}
		}
		public void	CopyTo( Array array, int index )
		{
			// Noop.
		}
		public bool IsSynchronized
		{
			get { return true; }
		}
		public object SyncRoot
		{
			get { return null; }
		}
		public IEnumerator GetEnumerator()
		{
			return new EventEnum( m_oConnection );	// this is the iteratable class that works this collection.
		}
	}
	public class Feature : ProjectItem
	{
		internal Feature( SDK.TStreamType tFeature,  ProjectItem oParent ): base( tFeature,  oParent != null ? oParent.Project : null, oParent != null ? oParent.Version : null,  oParent )
		{
			
		}

		/// <summary>
		/// A folder here is an item with no stream of its own (stream id 0) that is also not
		/// flagged to create one.
		/// </summary>
		public bool IsFolder()
		{
			return (this.m_tItem.nStreamId == 0 && !this.m_tItem.bCreateNewStream);
		}
		/// <summary>
		/// Returns failure without calling the SDK when the feature has no stream, no parent, or
		/// shares its parent's stream, since clobbering needs a distinct parent stream to merge
		/// into.
		/// </summary>
		public SDK.TPCMReturnCode CompleteAndMerge()
		{
            if (StreamId == 0)
				return SDK.TPCMReturnCode.pcmFailure;
			if (Parent == null)
				return SDK.TPCMReturnCode.pcmFailure;
			if(Parent.StreamId == StreamId)
				return SDK.TPCMReturnCode.pcmFailure;
			// Complete and merge feature, using the parent's stream for clobber
			// Clobber with no comment.
			SDK.TPCMReturnCode nRet = SDK.PCM_StreamClobber(Repository.Connection.Handle, Repository.Id, Name, StreamId, String.Empty, String.Empty, Parent.StreamId, "", false, this.Id);
			Repository.Connection.HandleExceptions();

			return nRet;
		}
	}
	public class Features : ProjectItems
	{
		protected internal Features( ProjectItem oParent ): base( oParent, 962, 0 )
		{
			// internal - request from branch object
		}
		protected internal Features( ProjectItem oParent, uint nFlags, uint nRecursiveFlags ): base( oParent, nFlags, nRecursiveFlags )
		{
			// internal - request from app object
		}

		/// <summary>
		/// Creates an active feature stream under this collection's parent that inherits its owner.
		/// Returns null if the SDK reports failure; the new Feature is attached to this.Parent.
		/// </summary>
		public Feature AddFeature( string strName )
		{ 
			SDK.TStreamType tStreamType = new SDK.TStreamType();
			tStreamType.pszName = strName;
			tStreamType.nParentId = ParentId;
			tStreamType.tType = SDK.TStreamDataType.pcmStreamTypeFeature;
			tStreamType.bIsActive = true;
			tStreamType.bInheritOwnerFromParent = true;
			tStreamType.bCreateNewStream = true;

			SDK.TPCMReturnCode nRet = SDK.PCM_CreateStreamType( Repository.Connection.Handle, GetQueryHandle (), ref tStreamType );
			Repository.Connection.HandleExceptions ();

			if (nRet == SDK.TPCMReturnCode.pcmSuccess) {

				return new Feature( tStreamType,  this.Parent );
			}
			return null;
		}
	}

	public class FileTypeEnum : IEnumerator
	{
		Connection 		m_oConnection;
		uint			m_nReposId;
		FileType		m_oCurrent;
		/// <summary>
		/// The file type struct is kept as a field and passed by reference to both first and next
		/// calls, so the SDK reads and updates the same buffer across steps.
		/// </summary>
		SDK.TFileType	m_tFileType;

		internal FileTypeEnum( Connection oConnect, uint nReposId )
		{
			m_oConnection = oConnect;
			m_nReposId = nReposId;
			m_oCurrent = null;
			m_tFileType = new SDK.TFileType ();
		}

		// IEnumerator implementation

		public object Current
		{
			get 
			{
				if (m_oCurrent == null)
					MoveNext ();

				return m_oCurrent;
			}
		}

		public bool MoveNext()
		{
			SDK.TPCMReturnCode nRet;
			if (m_oCurrent == null) {

				// first
				nRet = SDK.PCM_GetFirstFileType( m_oConnection.Handle,  m_nReposId, ref m_tFileType);
			}
			else {

				// subsequent
				nRet = SDK.PCM_GetNextFileType( m_oConnection.Handle,  m_nReposId, ref m_tFileType);
			}

			m_oConnection.HandleExceptions ();

			// flag end if required
			if (nRet == SDK.TPCMReturnCode.pcmSuccess) {

				// wrap the struct data and load the object up with it
				m_oCurrent = new FileType( m_tFileType.strType.ToString(), m_tFileType.strDescription.ToString(),  m_tFileType.strFilters.ToString(), m_tFileType.strFlags.ToString() );
				return true; // stop if loaded
			}
			return false; // done mo-items.
		}

		public void Reset()
		{
			// Start over again on next movenext ()
			m_oCurrent = null;
		}
	}
	public class FileType
	{
		private	string		m_strType;
		private	string		m_strDescription;
		private	string		m_strFilters;
		private	string		m_strFlags;

		internal FileType( string strType, string strDescription, string strFilters, string strFlags )
		{
			m_strType = strType;
			m_strDescription = strDescription;
			m_strFilters = strFilters;
			m_strFlags = strFlags;
		}

		public string Type
		{
			get { return m_strType; }
		}

		public string Description
		{
			get { return m_strDescription; }
		}

		public string Filters
		{
			get { return m_strFilters; }
		}

		public bool IsBinary
		{
			// Binary detection is independent of Encoding; "ub" counts as binary here while
			// Encoding still reports UTF-8.
			get { return (m_strFlags.Contains ("b")); }
		}

		/// <summary>
		/// Flags are checked in this order and String.Contains is ordinal, so lowercase "u" and
		/// uppercase "U" are different. For example, flags "ub" give UTF-8, not binary, and "iU"
		/// give ISO-8859-1.
		/// </summary>
		public TEncoding Encoding
		{
			get 
			{
				if (m_strFlags.Contains ("u"))
					return TEncoding.encUTF8;
				else
				if (m_strFlags.Contains ("i"))
					return TEncoding.encISO8859_1;
				else
				if (m_strFlags.Contains ("U"))
					return TEncoding.encUTF16;
				else
				if (m_strFlags.Contains ("b"))
					return TEncoding.encBinary;
				return TEncoding.encUnknown;
			}
		}
	}
	public class FileTypes : IEnumerable, ICollection
	{
		/*
		 * Object for Binary/Text packaging info for a repository, knowledge of what
		 * things are source code etc.
		 */

		Connection 		m_oConnection;
		uint 			m_nReposId;

		internal FileTypes( Connection oConnect, uint nReposId )
		{
			m_oConnection = oConnect;
			m_nReposId = nReposId;
		}

		public int Count
		{
			get { 
				uint nCount = 0;

				SDK.PCM_GetFileTypeCount( m_oConnection.Handle,  m_nReposId, ref nCount );

				m_oConnection.HandleExceptions ();
				return (int) nCount; }
		}
		public void	CopyTo( Array array, int index )
		{
			// No-opt.
		}
		public bool IsSynchronized
		{
			get { return true; }
		}
		public object SyncRoot
		{
			get { return null; }
		}
		/// <summary>
		/// Direct SDK lookup by type name; returns a new instance, or null when the SDK reports
		/// anything other than success.
		/// </summary>
		public FileType GetFileType( string strFileType )
		{
			// Raw instance of file type info.

			SDK.TFileType tFileType = new SDK.TFileType();

			SDK.TPCMReturnCode nRet = SDK.PCM_GetFileType( m_oConnection.Handle, m_nReposId, ref tFileType, strFileType);

			m_oConnection.HandleExceptions ();

			if (nRet == SDK.TPCMReturnCode.pcmSuccess) {

				return new FileType( tFileType.strType, tFileType.strDescription, tFileType.strFilters, tFileType.strFlags );
			}
			return null;
		}

		// For all groups, by default
		public FileType this [string strFileType]
		{
			get { return GetFileType( strFileType ); }
		}
		public IEnumerator GetEnumerator()
		{
			return new FileTypeEnum( m_oConnection,  m_nReposId );
		}
	}

	public class GroupEnum : IEnumerator
	{
		Connection 	m_oConnection;
		UserOrGroup		m_oCurrent;
		uint		m_nPos;



		public GroupEnum( Connection oConnect )
		{
			m_oConnection = oConnect;
			m_oCurrent = null;
			m_nPos = 0;
		}

		// IEnumerator implementation

		public object Current
		{
			get 
			{
				if (m_oCurrent == null)
					MoveNext ();

				return m_oCurrent;
			}
		}

		public bool MoveNext()
		{
			SDK.TGroup tGroup = new SDK.TGroup ();
			SDK.TPCMReturnCode nRet;
			if (m_oCurrent == null) {

				// first
				nRet = SDK.PCM_GetFirstGroup( m_oConnection.Handle,  ref m_nPos, ref tGroup );
			}
			else {

				// subsequent
				nRet = SDK.PCM_GetNextGroup( m_oConnection.Handle,  ref m_nPos, ref tGroup );
			}

			m_oConnection.HandleExceptions ();

			// flag end if required
			if (nRet == SDK.TPCMReturnCode.pcmSuccess) {

				// wrap the struct data and load the object up with it
				m_oCurrent = new UserOrGroup( tGroup.nId, tGroup.strName, tGroup.strDesc, tGroup.tUserType, m_oConnection );
				return true; // stop if loaded
			}
			return false; // done mo-items.
		}

		/* Find the group (if any) corresponding with the given ID.
		 * Defaults with null if none where found.
		 * 
		 * Return new Instance of object. 
		*/
		public UserOrGroup GetById (uint nGroupId)
		{ 
			SDK.TGroup tGroup = new SDK.TGroup();
			SDK.TPCMReturnCode nRet = SDK.PCM_GetGroupById( m_oConnection.Handle, ref tGroup, nGroupId);

			m_oConnection.HandleExceptions ();

			if (nRet == SDK.TPCMReturnCode.pcmSuccess) {
				return new UserOrGroup (tGroup.nId, tGroup.strName, tGroup.strDesc, tGroup.tUserType, m_oConnection);
			}
            return null;
    	}


		public void Reset()
		{
			// Start over again on next movenext ()
			m_oCurrent = null;
		}
	}
	public class Groups : IEnumerable, ICollection
	{
		Connection m_oConnection;

		public Groups( Connection oConnect )
		{
			m_oConnection = oConnect;
		}

		/* Add Group to Groups.
		 *  Calls PCM_AddGroup ().
		 *  Returns containing instance of UserOrGroup.
		 *  Returns null on Failure (e.g. conflict).
		*/
		public UserOrGroup Add (string strName, string strDescription)
		{
			SDK.TPCMReturnCode nRet = SDK.PCM_AddGroup (m_oConnection.Handle, strName, strDescription);
			m_oConnection.HandleExceptions ();

			if (nRet == SDK.TPCMReturnCode.pcmSuccess) 
            {
				// The group is found again by name after it is created, which enumerates every
				// group; if no name matches, null is returned even though the add succeeded.
				return ByName(strName);
            }
			return null;
		}

		// Object ptoperties

		public int Count
		{
			get { 

				uint nCount = 0;
				SDK.PCM_GetGroupCount( m_oConnection.Handle, ref nCount );

				m_oConnection.HandleExceptions ();
				return (int) nCount; 
			}
		}
		public void	CopyTo( Array array, int index )
		{
			// Noop.
		}
		public bool IsSynchronized
		{
			get { return true; }
		}
		public object SyncRoot
		{
			get { return null; }
		}
		/* Find the group with the given ID
		 * Defaults with null if none where found.
		*/
		public UserOrGroup ById (uint nId)
		{ 
			// Enumerates every group on each call rather than using the SDK lookup by id in
			// GroupEnum.GetById.
			foreach (UserOrGroup oGroup in this)
				if (oGroup.Id == nId)
					return oGroup;
			return null; // not found
		}
		public UserOrGroup ByName( string strName )
		{
			// Find a group by its name
			foreach (UserOrGroup oGroup in this)
				if (oGroup.Name == strName)
					return oGroup;

			return null; // not found
		}
		public IEnumerator GetEnumerator()
		{
			return new GroupEnum( m_oConnection );	// this is the iteratable class that works this collection.
		}
	}

	public class IssueActionEnum : IEnumerator
	{
		Connection 		m_oConnection;
		IssueAction		m_oCurrent;
		System.IntPtr	m_nPos;
		uint			m_nIssueType;

		public IssueActionEnum( Connection oConnect, uint nIssueTypeId)
		{
			m_oConnection = oConnect;
			m_nIssueType = nIssueTypeId;
			m_oCurrent = null;
			m_nPos = (IntPtr) 0;
		}

		// IEnumerator implementation

		public object Current
		{
			get 
			{
				if (m_oCurrent == null)
					MoveNext ();

				return m_oCurrent;
			}
		}

		public bool MoveNext()
		{
			SDK.TIssueAction tIssueAction = new SDK.TIssueAction ();

			SDK.TPCMReturnCode nRet;
			if (m_oCurrent == null) {

				// first
				nRet = SDK.PCM_GetFirstIssueAction( m_oConnection.Handle, m_nIssueType,  ref m_nPos, ref tIssueAction );
			}
			else {

				// subsequent
				nRet = SDK.PCM_GetNextIssueAction( m_oConnection.Handle, m_nIssueType, ref m_nPos, ref tIssueAction );
			}

			m_oConnection.HandleExceptions ();

			// flag end if required
			if ((nRet == SDK.TPCMReturnCode.pcmSuccess) || (nRet == SDK.TPCMReturnCode.pcmSuccessButArrayTooSmall)) {
				// wrap the struct data and load the object up with it
				m_oCurrent = new IssueAction (tIssueAction.nId,
					tIssueAction.nType, tIssueAction.strName, tIssueAction.strLabel,
					tIssueAction.nEndState, tIssueAction.tEndUserType, tIssueAction.anValidEndUsers,
					tIssueAction.anValidOperators, tIssueAction.anMandatoryFields, tIssueAction.anNotifiedUsers,
					tIssueAction.bNeedsDescription, tIssueAction.bRejectChanges, tIssueAction.bRequiresChange,
					tIssueAction.bRequiresTime, m_oConnection);
				return true; // stop if loaded
			}
			return false; // done mo-items.
		}
		
		/* Find the issue action (if any) corresponding with the given ID.
		 * Defaults with null if none where found.
		 * 
		 * Returns new Instance of object. 
		*/
		public IssueAction GetById (uint nIssueActionId)
		{ 
			SDK.TIssueAction tIssueAction = new SDK.TIssueAction ();
			SDK.TPCMReturnCode nRet = SDK.PCM_GetIssueActionById (m_oConnection.Handle, ref tIssueAction, nIssueActionId);

			m_oConnection.HandleExceptions ();

			if (nRet == SDK.TPCMReturnCode.pcmSuccess) {
				return new IssueAction (tIssueAction.nId, tIssueAction.nType, 
					tIssueAction.strName, tIssueAction.strLabel, tIssueAction.nEndState,
					tIssueAction.tEndUserType, tIssueAction.anValidEndUsers, tIssueAction.anValidOperators,
					tIssueAction.anMandatoryFields, tIssueAction.anNotifiedUsers, tIssueAction.bNeedsDescription,
					tIssueAction.bRejectChanges, tIssueAction.bRequiresChange, tIssueAction.bRequiresTime, m_oConnection);
			}
			return null;
		}		
		
		public void Reset()
		{
			// Start over again on next movenext ()
			m_oCurrent = null;
		}
	
	}
	public class IssueAction
	{
		private uint m_nId = 0;
		private uint m_nType;
		private string m_strName;
		private string m_strLabel;
		private uint m_nEndState;
		private SDK.TPCMIssueActionEndUserType m_tEndUserType;
		private uint[] m_anValidEndUsers;
		private uint[] m_anValidOperators;
		private uint[] m_anMandatoryFields;
		private uint[] m_anNotifiedUsers;
		private bool m_bNeedsDescription = false;
		private bool m_bRejectChanges = false;
		private bool m_bRequiresChange = false;
		private bool m_bRequiresTime = false;
		private Connection m_oConnection;
        /// <summary>
        /// Sentinel id that ends the user and group id arrays; entries after it are ignored.
        /// Mandatory fields use 0 as their terminator instead.
        /// </summary>
        public uint PCMNoMoreItems = 2000;
        
		public IssueAction(uint nId, uint nType, string strName, string strLabel, 
		                    uint nEndState, SDK.TPCMIssueActionEndUserType tEndUserType, uint[] 
		                    anValidEndUsers, uint [] anValidOperators, uint[] anMandatoryFields, uint []
		                    anNotifiedUsers, bool bNeedsDescription, bool bRejectChanges, bool bRequiresChange,
		                    bool bRequiresTime, Connection oConnection)
		{ 
			m_nId = nId;
			m_nType = nType;
			m_strName = strName;
			m_strLabel = strLabel;
			m_nEndState = nEndState;
			m_tEndUserType = tEndUserType;
			m_anValidEndUsers = anValidEndUsers;
			m_anValidOperators = anValidOperators;
			m_anMandatoryFields = anMandatoryFields;
			m_anNotifiedUsers = anNotifiedUsers;
			m_bNeedsDescription = bNeedsDescription;
			m_bRejectChanges = bRejectChanges;
			m_bRequiresChange = bRequiresChange;
			m_bRequiresTime = bRequiresTime;
			m_oConnection = oConnection;
		}
		public uint Id { 
			get { return m_nId; } 
		}
		public uint Type { 
			get { return m_nType; } 
		}
		public string Name { 
			get { return m_strName; } 
		}
		public string Label { 
			get { return m_strLabel; } 
		}
		/// <summary>
		/// Resolved on every read through a new state enumerator scoped to this action's issue
		/// type.
		/// </summary>
		public IssueState EndState {
			get { 
				IssueStateEnum oStateEnum = new IssueStateEnum(m_oConnection, m_nType);
				return oStateEnum.GetById(m_nEndState);
			} 
		}
		public SDK.TPCMIssueActionEndUserType EndUserType {
			get { return m_tEndUserType; }
		}
		/// <summary>
		/// Each id is looked up as a user first and then as a group; ids that match neither are
		/// dropped, so the list can be shorter than the array.
		/// </summary>
		public List<UserOrGroup> ValidEndUsers {
			get {
				List<UserOrGroup> arrUsers = new List<UserOrGroup> ();
				UserEnum oUserEnum = new UserEnum(m_oConnection);
				GroupEnum oGroupEnum = new GroupEnum(m_oConnection);
				
				// Stops at the sentinel or at the end of the array, whichever comes first. Each
				// entry can cost up to two SDK lookups.
				for (int i = 0; i < m_anValidEndUsers.Length; i++) {
					if (m_anValidEndUsers[i] == PCMNoMoreItems)
						break;
					UserOrGroup oUserOrGroup = oUserEnum.GetById(m_anValidEndUsers[i]);
					if (oUserOrGroup == null) 
						oUserOrGroup = oGroupEnum.GetById( m_anValidEndUsers[i]);
					if (oUserOrGroup != null)
						arrUsers.Add (oUserOrGroup);
				}				
				return arrUsers;
			}
		}
		public List<UserOrGroup> ValidOperators {
			get {
				List<UserOrGroup> arrUsers = new List<UserOrGroup> ();
				UserEnum oUserEnum = new UserEnum(m_oConnection);
				GroupEnum oGroupEnum = new GroupEnum(m_oConnection);
				
				for (int i = 0; i < m_anValidOperators.Length; i++) {
					if (m_anValidOperators[i] == PCMNoMoreItems)
						break;
					UserOrGroup oUserOrGroup = oUserEnum.GetById(m_anValidOperators[i]);
					if (oUserOrGroup == null) 
						oUserOrGroup = oGroupEnum.GetById( m_anValidOperators[i]);
					if (oUserOrGroup != null)
						arrUsers.Add (oUserOrGroup);
				}				
				return arrUsers;
			}
		}
		/// <summary>
		/// Stops at the first 0 id. The result of GetById is added without a null check.
		/// </summary>
		public List<IssueField> MandatoryFields {
			get {
				List<IssueField> arrMandatoryFields = new List<IssueField> ();
				IssueFieldEnum oFieldEnum = new IssueFieldEnum(m_oConnection, m_nType);
				
				for (int i = 0; i < m_anMandatoryFields.Length; i++) {
					if (m_anMandatoryFields[i] == 0)
						break;
					
					arrMandatoryFields.Add (oFieldEnum.GetById(m_anMandatoryFields[i]));
				}				
				return arrMandatoryFields;
			}
		}
		public List<UserOrGroup> NotifiedUsers {
			get {
				List<UserOrGroup> arrUsers = new List<UserOrGroup> ();
				UserEnum oUserEnum = new UserEnum(m_oConnection);
				GroupEnum oGroupEnum = new GroupEnum(m_oConnection);
				
				for (int i = 0; i < m_anNotifiedUsers.Length; i++) {
					if (m_anNotifiedUsers[i] == PCMNoMoreItems)
						break;
					UserOrGroup oUserOrGroup = oUserEnum.GetById(m_anNotifiedUsers[i]);
					if (oUserOrGroup == null) 
						oUserOrGroup = oGroupEnum.GetById( m_anNotifiedUsers[i]);
					if (oUserOrGroup != null)
						arrUsers.Add (oUserOrGroup);
				}				
				return arrUsers;
			}
		}
		public bool NeedsDescription {
			get { return m_bNeedsDescription; }
		}
		public bool RejectChanges {
			get { return m_bRejectChanges; }
		}
		public bool RequiresChanges {
			get { return m_bRequiresChange; }
		}
		public bool RequiresTime {
			get { return m_bRequiresTime; }
		}
	}
	
	public class IssueActions : IEnumerable
	{	
		
		Connection m_oConnection;
		uint m_nIssueType;			            
		
		public IssueActions( Connection oConnect, uint nIssueTypeId ){
			m_oConnection = oConnect;
			m_nIssueType = nIssueTypeId;
		}
		
		// Object ptoperties
		
		public int Count
		{
			get { 
				
				uint nCount = 0;
				// The issue type scopes the count; the return code is ignored, so 0 can mean
				// failure as well as no actions.
				SDK.PCM_GetIssueActionCount( m_oConnection.Handle, m_nIssueType, ref nCount );
				
				m_oConnection.HandleExceptions ();
				return (int) nCount; }
		}
		/// <summary>
		/// Linear scan through a new enumerator on each call; the first action with the id wins,
		/// and null is returned when none matches.
		/// </summary>
		public IssueAction ById( uint nId )
		{
		            
			// Find an issueAction by it's id
			foreach (IssueAction oIssueAction in this)
				if (oIssueAction.Id == nId)
					return oIssueAction;
		            
			return null; // not found
		}
		/// <summary>
		/// Ordinal, case-sensitive name match; the first match in SDK order is returned.
		/// </summary>
		public IssueAction ByName( string strName )
		{
		            
			// Find an issueAction by it's name
			foreach (IssueAction oIssueAction in this)
				if (oIssueAction.Name == strName)
					return oIssueAction;
		            
			return null; // not found
		}
		public IEnumerator GetEnumerator()
		{
			return new IssueActionEnum( m_oConnection, m_nIssueType );	// this is the iteratable class that works this collection.
		}
	}
}
